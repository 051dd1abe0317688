/*
 * Finds the name of the level a Revit element belongs to. It tries, in order, the element's own
 * level, then a fixed list of level parameters, then the level of a family instance's host. Any
 * Revit API exception gives no name instead of being thrown. ReadOrDash gives "-" whenever no
 * non-blank name is found.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace DalviRo.BWICExtractor.Core;

internal static class LevelNames
{
    /// <summary>
    /// The first parameter in this array that yields a non-blank name is used, so earlier entries
    /// take priority.
    /// </summary>
    private static readonly BuiltInParameter[] LevelParameters =
    {
        BuiltInParameter.SCHEDULE_LEVEL_PARAM,
        BuiltInParameter.RBS_START_LEVEL_PARAM,
        BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
        BuiltInParameter.WALL_BASE_CONSTRAINT,
        BuiltInParameter.FAMILY_LEVEL_PARAM,
        BuiltInParameter.ROOF_BASE_LEVEL_PARAM,
        BuiltInParameter.FLOOR_LEVEL_PARAM,
        BuiltInParameter.LEVEL_PARAM
    };

    public static string? Read(Document document, Element element)
    {
        try
        {
            if (element.LevelId != ElementId.InvalidElementId)
            {
                string? levelName = document.GetElement(element.LevelId)?.Name;
                if (!string.IsNullOrWhiteSpace(levelName))
                    return levelName;
            }

            foreach (BuiltInParameter parameterId in LevelParameters)
            {
                string? value = From(document, element.get_Parameter(parameterId));
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }

            // The host's level name is returned as is, even when it is null or blank, and no
            // further fallback is tried.
            if (element is FamilyInstance familyInstance && familyInstance.Host is not null)
            {
                Element host = familyInstance.Host;
                if (host.LevelId != ElementId.InvalidElementId)
                    return document.GetElement(host.LevelId)?.Name;
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }

        return null;
    }

    public static string ReadOrDash(Document document, Element element)
    {
        string? value = Read(document, element);
        return string.IsNullOrWhiteSpace(value) ? "-" : value;
    }

    private static string? From(Document document, Parameter? parameter)
    {
        if (parameter is null || !parameter.HasValue)
            return null;

        // ElementId parameters are looked up in the document and give the name of the element they
        // point to; an invalid id or a blank name gives null.
        if (parameter.StorageType == StorageType.ElementId)
        {
            ElementId levelId = parameter.AsElementId();
            if (levelId != ElementId.InvalidElementId)
            {
                string? levelName = document.GetElement(levelId)?.Name;
                if (!string.IsNullOrWhiteSpace(levelName))
                    return levelName;
            }

            return null;
        }

        // String parameters return their raw text; integer and double parameters give null.
        return parameter.StorageType == StorageType.String ? parameter.AsString() : null;
    }
}
