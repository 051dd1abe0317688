namespace DalviRo.Avatar.Scene;

using System.Collections.Generic;
using DalviRo.Avatar.Core;

/// <summary>
/// The building's 2D plan, read straight from the Revit model: walls, stairs
/// and room outlines, grouped by level, plus the level list. Read only - the
/// model is never modified.
/// 
/// Walls and stairs are storeys-high volumes, not flat slabs, so each element
/// is filed under EVERY level it spans. Rooms are horizontal, so each is drawn
/// on its own level.
/// </summary>
internal sealed class PlanMap
{
    public readonly List<PlanLevel> Levels = new List<PlanLevel>();

    /// <summary>Segments held across all the levels, for the overlay's budget.</summary>
    public int TotalSegments;

    public double ReadSeconds;

    /// <summary>Diagnostics for the status bar: walls whose level could not be
    /// read (filed by their own height instead), plus what was seen and what
    /// yielded no drawable curve.</summary>
    public int WallsWithoutLevel, WallsSeen, WallsNoCurve;

    /// <summary>Walls filed on more than one storey.</summary>
    public int WallsSpanning;

    /// <summary>
    /// A map with no levels at all counts as empty.
    /// </summary>
    public bool IsEmpty
    {
        get
        {
            for (int i = 0; i < Levels.Count; i++)
            {
                if (!Levels[i].IsEmpty) return false;
            }
            return true;
        }
    }

    /// <summary>The level the viewer stands at: the highest one at or just
    /// below the given height, with half a metre of slack so a point slightly
    /// under its level still counts as on it. Clamped to the lowest level.</summary>
    public PlanLevel At(double z)
    {
        // PlanReader always adds at least one level, so null only comes from a map built some
        // other way.
        if (Levels.Count == 0) return null;

        // Levels are sorted by rising elevation, so the scan can stop at the first one above the
        // reach. With levels at 0 and 3 m and z = 2.6 m, the reach is 3.1 m and the viewer is
        // placed on the 3 m level.
        double reach = z + AvatarUnits.M(0.5);
        PlanLevel here = Levels[0];

        for (int i = 0; i < Levels.Count; i++)
        {
            if (Levels[i].Elevation > reach) break;
            here = Levels[i];
        }

        return here;
    }

    public string Summary()
    {
        int active = 0;
        for (int i = 0; i < Levels.Count; i++)
        {
            if (!Levels[i].IsEmpty) active++;
        }

        // Per-level wall and room counts show whether the model's elements
        // actually arrive split across the storeys.
        System.Text.StringBuilder perLevel = new System.Text.StringBuilder();

        for (int i = 0; i < Levels.Count; i++)
        {
            PlanLevel l = Levels[i];
            // Four floats per segment (x0, y0, x1, y1), so this counts segments, stair edges
            // included.
            int walls = l.Walls != null ? l.Walls.Length / 4 : 0;
            int rooms = l.Rooms != null ? l.Rooms.Count : 0;

            if (walls == 0 && rooms == 0) continue;

            if (perLevel.Length > 0) perLevel.Append(", ");

            perLevel.Append(l.Name).Append(' ').Append(walls).Append("m/").Append(rooms).Append('s');
        }

        // The size estimate assumes 16 bytes per segment, four floats. Integer division truncates,
        // so 1,000 segments show as 15 KB.
        return TotalSegments.ToString("N0") + " segmenti su " + active + " piani ("
            + Levels.Count + " livelli), " + (TotalSegments * 16 / 1024) + " KB, "
            + ReadSeconds.ToString("0.00") + " s"
            + (WallsWithoutLevel > 0 ? ", " + WallsWithoutLevel + " senza livello (piano dedotto dalla quota)" : "")
            + ", muri letti " + WallsSeen + (WallsNoCurve > 0 ? " (" + WallsNoCurve + " senza curva)" : "")
            + (WallsSpanning > 0 ? ", " + WallsSpanning + " su piu' piani" : "")
            + (perLevel.Length > 0 ? "  |  muri/stanze per piano: " + perLevel : "");
    }
}
