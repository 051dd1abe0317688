using Autodesk.Revit.DB;

namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// The Level row: the element's own level, else the first level parameter that names one,
    /// else its host's level; "-" when none does.
    /// </summary>
    internal static partial class ElementInspector
    {
        /// <summary>
        /// Order matters: the first parameter that resolves to a non-blank name wins.
        /// </summary>
        static readonly BuiltInParameter[] LevelParameters =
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

        static string ResolveLevel(Document doc, Element e)
        {
            string name = null;
            try
            {
                if (e.LevelId != ElementId.InvalidElementId)
                    name = doc.GetElement(e.LevelId)?.Name;

                foreach (BuiltInParameter bip in LevelParameters)
                {
                    if (!string.IsNullOrWhiteSpace(name)) break;
                    name = LevelFrom(doc, e.get_Parameter(bip));
                }

                // Last resort for hosted instances (a door in its wall).
                if (string.IsNullOrWhiteSpace(name) && e is FamilyInstance fi && fi.Host != null
                    && fi.Host.LevelId != ElementId.InvalidElementId)
                    name = doc.GetElement(fi.Host.LevelId)?.Name;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { name = null; }

            // Null, empty and whitespace-only names all display as a single dash.
            return string.IsNullOrWhiteSpace(name) ? "-" : name;
        }

        static string LevelFrom(Document doc, Parameter p)
        {
            if (p == null || !p.HasValue) return null;
            if (p.StorageType == StorageType.ElementId)
            {
                ElementId id = p.AsElementId();
                return id != ElementId.InvalidElementId ? doc.GetElement(id)?.Name : null;
            }
            // String-stored parameters are taken as their text; other storage types name no level.
            return p.StorageType == StorageType.String ? p.AsString() : null;
        }
    }
}
