using Autodesk.Revit.DB;

namespace DalviRo.Avatar.Scene
{
    /// <summary>
    /// Categorie dell'X-ray: muri, pavimenti, soffitti, porte e finestre.
    /// </summary>
    internal static class XRayCategories
    {
        public const byte All        = 31;
        public const byte Everything = 32;
        /// <summary>
        /// Mask is All | Everything (31 | 32 = 63). Everything shares no bit with All.
        /// </summary>
        public const byte Mask       = 63;

        /// <summary>Categoria di un elemento: senza, l'elemento non e' tra
        /// quelli sottoposti allo X-ray.</summary>
        public static XRayCategory Of(Element e)
        {
            // Any failure while reading the category gives None rather than an exception.
            try
            {
                if (e == null || e.Category == null) return XRayCategory.None;
                // Only built-in category ids can match the table below. Any other id gives None.
                return Of((int)e.Category.Id.Value);
            }
            catch { return XRayCategory.None; }
        }

        /// <summary>Stessa tabella di <see cref="Of(Element)"/>, per chi ha solo l'id.</summary>
        public static XRayCategory Of(int builtInCategoryId)
        {
            // Mullions go with walls and curtain panels with windows, so curtain walls follow the
            // same two switches.
            if (builtInCategoryId == (int)BuiltInCategory.OST_Walls || builtInCategoryId == (int)BuiltInCategory.OST_CurtainWallMullions)
                return XRayCategory.Walls;
            if (builtInCategoryId == (int)BuiltInCategory.OST_Floors)   return XRayCategory.Floors;
            if (builtInCategoryId == (int)BuiltInCategory.OST_Ceilings) return XRayCategory.Ceilings;
            if (builtInCategoryId == (int)BuiltInCategory.OST_Doors)    return XRayCategory.Doors;
            if (builtInCategoryId == (int)BuiltInCategory.OST_Windows || builtInCategoryId == (int)BuiltInCategory.OST_CurtainWallPanels)
                return XRayCategory.Windows;
            return XRayCategory.None;
        }

        /// <summary>Ordine in cui l'utente trova le categorie.</summary>
        public static readonly XRayCategory[] Order =
        {
            XRayCategory.Walls, XRayCategory.Floors, XRayCategory.Ceilings, XRayCategory.Doors, XRayCategory.Windows,
        };
    }
}
