using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

namespace DalviRo.BWICExtractor.Core;

/// <summary>
/// The size and system readings of <see cref="ElementInfoExtractor"/>, which the MEP labels are
/// built from.
/// </summary>
internal static partial class ElementInfoExtractor
{
    /// <summary>
    /// Revit's own size text, for instance "300x200" or "150ø". A duct without one gives its
    /// diameter, or else the larger of its width and height, in millimetres: "400 mm". "-" when
    /// none of these is found.
    /// </summary>
    private static string GetSize(Element element)
    {
        string size = GetStringParam(element, BuiltInParameter.RBS_CALCULATED_SIZE);
        if (size != "-") return size;

        if (element is Duct or FlexDuct)
        {
            double? feet = ReadLength(element, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)
                ?? LargerLength(element, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            if (feet is double f)
                return GeometryHelper.FeetToMm(f).ToString("0", CultureInfo.InvariantCulture) + " mm";
        }

        return "-";
    }

    /// <summary>
    /// The name of the system the element belongs to, for instance "Supply Air 1"; "-" when it is
    /// in none.
    /// </summary>
    private static string GetSystemName(Element element) =>
        GetStringParam(element, BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
}
