using Autodesk.Revit.DB;

namespace DalviRo.BWICExtractor.Core;

/// <summary>
/// Resolves a human-readable type name for an element, falling back through
/// progressively less specific options.
/// </summary>
/// <remarks>
/// Fabrication Parts surface their user-visible type through the
/// ALL_MODEL_TYPE_NAME parameter, not through the element's <c>Name</c>
/// property.
/// </remarks>
internal static class TypeNameHelper
{
    /// <summary>
    /// Returns a display-friendly type name for any element Revit can store.
    /// </summary>
    /// <param name="element">The element to resolve.</param>
    /// <returns>The best available type name.</returns>
    public static string GetTypeName(Element element)
    {
        // Fabrication Part type name (e.g. "Domestic Cold Water Service - Copper (NYA) - Soldered Joints")
        var fabParam = element.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME);
        // This parameter comes first because a Fabrication Part's useful type name is held here,
        // not in Name.
        if (fabParam != null && fabParam.HasValue)
        {
            var fabTypeName = fabParam.AsString();
            // A blank or whitespace value falls through to the element's type.
            if (!string.IsNullOrWhiteSpace(fabTypeName))
                return fabTypeName;
        }

        // Try to get the type name from the element's type
        var doc = element.Document;
        var typeId = element.GetTypeId();
        // Elements with no type skip to the instance name.
        if (typeId != ElementId.InvalidElementId)
        {
            var type = doc.GetElement(typeId) as ElementType;
            // A type id that does not resolve to an ElementType also falls through to the instance
            // name.
            if (type != null)
                return type.Name;
        }

        // Final fallback to instance name
        return element.Name;
    }
}
