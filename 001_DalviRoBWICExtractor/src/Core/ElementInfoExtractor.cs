using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using DalviRo.BWICExtractor.Models;

namespace DalviRo.BWICExtractor.Core;

/// <summary>
/// Extracts storage-agnostic metadata from Revit elements and builds
/// <see cref="IntersectingElementInfo"/> records.
/// </summary>
internal static partial class ElementInfoExtractor
{
    /// <summary>
    /// Builds an <see cref="IntersectingElementInfo"/> from <paramref name="element"/>.
    /// Works with any Revit element generically.
    /// </summary>
    public static IntersectingElementInfo Build(Element element, string source, string? runId = null,
        IReadOnlyCollection<long>? serviceCategoryIds = null)
    {
        // Missing values become "-" rather than null or empty, so the label builders below test
        // against "-".
        return new IntersectingElementInfo
        {
            ElementId       = element.Id,
            CategoryName    = element.Category?.Name ?? "-",
            FamilyName      = GetFamilyName(element),
            TypeName        = TypeNameHelper.GetTypeName(element),
            ElementName     = GetElementName(element),
            Size            = GetSize(element),
            SystemName      = GetSystemName(element),
            LevelName       = GetLevelName(element),
            Mark            = GetStringParam(element, BuiltInParameter.ALL_MODEL_MARK),
            // Source-aware so service-host and bwic-instance rows are never conflated when
            // element.Id values collide across document origins. When runId is supplied use it
            // directly; otherwise fall back to per-Id by source.
            CountGroupKey   = GetCountGroupKey(element, source, runId),
            IsMep           = ServiceCategories.IsService(element.Category, serviceCategoryIds),
            Source          = source,
        };
    }

    /// <summary>
    /// The source prefix keeps equal ids from different documents apart: element 42 from sources
    /// "A" and "B" gives "A|42" and "B|42".
    /// </summary>
    private static string GetCountGroupKey(Element element, string source, string? runId)
    {
        // A run id overrides both the host key and the element key, so every element of one run
        // shares one group per source. For example, source "A" with run "7" gives "A|7".
        if (!string.IsNullOrEmpty(runId))
            return $"{source}|{runId}";

        // For Insulation/Lining: host-keyed so all visible layers of one service share a TotCount.
        if (element is Autodesk.Revit.DB.InsulationLiningBase iBase
            && iBase.HostElementId != ElementId.InvalidElementId)
            return $"{source}|{iBase.HostElementId.Value}";

        // All other categories: keyed by element ID within the source namespace.
        return $"{source}|{element.Id.Value}";
    }

    /// <summary>
    /// Family name from FamilyInstance.Symbol?.Family?.Name, or the
    /// element's type family name, or the category name as last resort.
    /// </summary>
    private static string GetFamilyName(Element element)
    {
        // FamilyInstance has a direct accessor.
        if (element is FamilyInstance fi)
        {
            // An instance without a symbol or family falls through to the type lookup below.
            if (fi.Symbol?.Family is { } family)
            {
                return family.Name;
            }
        }

        // Generic: try the element's type family name via ElementType.
        ElementId typeId = element.GetTypeId();
        // A blank type family name is skipped. The category name is used instead, and "-" is
        // returned when there is no category either.
        if (typeId != ElementId.InvalidElementId
            && element.Document.GetElement(typeId) is ElementType et
            && et.FamilyName is var typeFamilyName
            && !string.IsNullOrWhiteSpace(typeFamilyName))
        {
            return typeFamilyName;
        }

        return element.Category?.Name ?? "-";
    }

    /// <summary>
    /// Richest available category/family/type label for export rows.
    /// </summary>
    private static string GetElementName(Element element)
    {
        // Checked before MEPCurve. A part that yields no label falls through to the later
        // fallbacks.
        if (element is FabricationPart)
        {
            // Try a fabrication-specific composition first (service / size / material).
            var fabricationParts = new List<string>();

            string service = GetNamedParam(element, "Fabrication Service");
            if (service == "-")
                service = GetNamedParam(element, "Fabrication Service Abbreviation");
            // Only real values are joined. For example, service "SA" and size "200x100" give "SA -
            // 200x100".
            if (service != "-")
                fabricationParts.Add(service);

            string size = GetSize(element);
            if (size != "-")
                fabricationParts.Add(size);

            string material = GetNamedParam(element, "Part Material");
            if (material != "-")
                fabricationParts.Add(material);

            if (fabricationParts.Count > 0)
                return string.Join(" - ", fabricationParts);

            // Final fallback for fabrication parts that lack service/size/material:
            // family + type name.
            string ftName = GetFamilyName(element) + " - " + TypeNameHelper.GetTypeName(element);
            // Trimming spaces and dashes rejects labels made only of placeholders, such as "- - -"
            // when both names are "-".
            if (ftName.Trim(' ', '-').Length > 0) return ftName;
        }

        if (element is MEPCurve)
        {
            var curveParts = new List<string>();

            string systemName = GetSystemName(element);
            if (systemName != "-")
                curveParts.Add(systemName);

            string size = GetSize(element);
            if (size != "-")
                curveParts.Add(size);

            string typeName = TypeNameHelper.GetTypeName(element);
            // Blank type names are left out so the joined label has no trailing separator.
            if (!string.IsNullOrWhiteSpace(typeName))
                curveParts.Add(typeName);

            if (curveParts.Count > 0)
                return string.Join(" - ", curveParts);
        }

        // The pattern guarantees Symbol is non-null for the casts on the next line.
        if (element is FamilyInstance { Symbol: not null } && IsMepCategory(element))
            return $"{((FamilyInstance)element).Symbol.Family?.Name} - {((FamilyInstance)element).Symbol.Name}";

        string fallbackName = element.Name;
        if (!string.IsNullOrWhiteSpace(fallbackName)) return fallbackName;

        return "-";
    }

    /// <summary>
    /// Null means neither parameter holds a positive length. When both do, the larger wins: 0.5 and
    /// 0.25 give 0.5, in Revit internal feet.
    /// </summary>
    private static double? LargerLength(Element element, BuiltInParameter first, BuiltInParameter second)
    {
        double? a = ReadLength(element, first);
        double? b = ReadLength(element, second);
        if (a is null) return b;
        if (b is null) return a;
        return Math.Max(a.Value, b.Value);
    }

    private static double? ReadLength(Element element, BuiltInParameter bip)
    {
        Parameter? p = element.get_Parameter(bip);
        // Only set, double-stored parameters count, and zero or negative values are treated as
        // absent.
        if (p is not { HasValue: true, StorageType: StorageType.Double }) return null;
        double v = p.AsDouble();
        return v > 0.0 ? v : null;
    }

    private static string GetNamedParam(Element element, string parameterName)
    {
        Parameter? p = element.LookupParameter(parameterName);
        if (p is null || !p.HasValue) return "-";
        // Non-string parameters use the formatted value string, so units follow the document's
        // display settings.
        string? v = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
        return string.IsNullOrWhiteSpace(v) ? "-" : v;
    }

    private static string GetLevelName(Element element) => LevelNames.ReadOrDash(element.Document, element);

    private static bool IsMepCategory(Element element) => Constants.IsMepCategory(element.Category);

    private static string GetStringParam(Element element, BuiltInParameter bip)
    {
        Parameter? p = element.get_Parameter(bip);
        if (p is null || !p.HasValue) return "-";

        string? v = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
        return string.IsNullOrWhiteSpace(v) ? "-" : v;
    }
}
