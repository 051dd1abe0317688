using DalviRo.Avatar.Escape;
using Autodesk.Revit.DB;

namespace DalviRo.Avatar.Core;

/// <summary>Una stanza scegliibile come estremo di un percorso Auto.</summary>
internal sealed class RoomTarget
{
    public long    Id;
    public string  Number = "";
    public string  Name = "";
    public string  LevelName = "";
    public string  AreaText = "";
    /// <summary>Punto all'interno della stanza, nel sistema di Revit.</summary>
    public XYZ?    Point;
    /// <summary>Dimensione della stanza, in piedi.</summary>
    public double  SpanFeet;
    /// <summary>Quota del livello.</summary>
    public double  LevelElevation;

    public string Display
    {
        get
        {
            // Example: Number "101", Name "Office", Level "L1" gives "101 - Office   (L1)". With
            // no number or name, "Unnamed room" is used.
            string n = Number.Length > 0 && Name.Length > 0 ? Number + " - " + Name
                     : Number.Length > 0 ? Number
                     : Name.Length > 0 ? Name
                     : "Unnamed room";
            if (LevelName.Length > 0) n += "   (" + LevelName + ")";
            return n;
        }
    }

    public string Detail
    {
        get
        {
            string s = LevelName.Length > 0 ? "Level " + LevelName : "";
            if (AreaText.Length > 0)
                s = s.Length > 0 ? s + "     Area " + AreaText : "Area " + AreaText;
            // With no level and no area, only the id remains, for example "ID 42".
            if (s.Length == 0) return "ID " + Id;
            return s + "     ID " + Id;
        }
    }
}
