using System;

namespace DalviRo.Avatar.Scene
{
    /// <summary>
    /// Una categoria dello X-ray, un bit ciascuna: la maschera delle impostazioni e quella dei
    /// lotti della scena sono somme di questi bit (vedi <see cref="XRayCategories.All"/>).
    /// </summary>
    [Flags]
    internal enum XRayCategory : byte
    {
        None     = 0,
        Walls    = 1,
        Floors   = 2,
        Ceilings = 4,
        Doors    = 8,
        Windows  = 16,
    }
}
