using Autodesk.Revit.DB;

namespace DalviRo.BWICExtractor.Models;

/// <summary>
/// One element found crossing an opening; the text fields default to "-" when they are not set.
/// </summary>
public sealed class IntersectingElementInfo
{
    public required ElementId ElementId { get; init; }
    public required string CategoryName { get; init; }
    public required string FamilyName { get; init; }
    public required string TypeName { get; init; }
    public string Size { get; init; } = "-";
    public string SystemName { get; init; } = "-";
    public string LevelName { get; init; } = "-";
    public string Mark { get; init; } = "-";
    public required string ElementName { get; init; }

    // Count-grouping key: elements sharing this key are counted once.
    public required string CountGroupKey { get; init; }

    // True when the element's category counts as a service; only these contribute to the service count.
    public bool IsMep { get; init; }

    // Diagnostic/traceability only - plain English, shown per intersecting element, never parsed for behavior.
    public required string Source { get; init; }
}

public sealed class BwicIntersectionResult
{
    public required ElementId BwicInstanceId { get; init; }
    public required string BwicDisplayName { get; init; }
    public required IReadOnlyList<IntersectingElementInfo> IntersectingElements { get; init; }
    public int CandidatesScanned { get; init; }
    public int HiddenWorksetSkipped { get; init; }

    // Traceability/diagnostics only - plain English, never parsed for behavior.
    // Both "-" when not written by a given caller.
    public string GeometryStrategy { get; init; } = "-";
    public string SearchBoxInfo { get; init; } = "-";

    public string BuildDataExtractValue()
    {
        var names = new List<string>();
        foreach (var element in IntersectingElements)
        {
            // An element with a blank name falls back to its type name; if both are blank it is
            // left out.
            var name = string.IsNullOrWhiteSpace(element.ElementName) ? element.TypeName : element.ElementName;
            // Names are deduplicated ignoring case, keeping the first spelling seen, so "Duct" and
            // "DUCT" give one entry.
            if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                names.Add(name);
            }
        }

        // Each name is wrapped in double quotes with inner quotes doubled, so a name like 6" Pipe
        // becomes "6"" Pipe" and a comma inside a name stays in one field.
        return string.Join(", ", names.Select(n => $"\"{n.Replace("\"", "\"\"")}\""));
    }

    /// <summary>
    /// Counts distinct count groups among service elements only, so two pipes sharing a key count
    /// as 1; no intersecting elements gives 0.
    /// </summary>
    public int GetMepCount() => IntersectingElements
        .Where(el => el.IsMep)
        .Select(el => el.CountGroupKey)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Count();

    /// <summary>
    /// Same grouping as GetMepCount but over every element, so it is never less than the service
    /// count.
    /// </summary>
    public int GetTotalCount() => IntersectingElements
        .Select(el => el.CountGroupKey)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Count();

    /// <summary>
    /// Shows which intersecting elements are counted as services and which aren't, with the reason for each.
    /// Only the first element of each count group is counted; the rule matches GetMepCount.
    /// </summary>
    public IReadOnlyList<(IntersectingElementInfo Element, bool Counted, string Reason)> ExplainCounting()
    {
        var result = new List<(IntersectingElementInfo, bool, string)>();
        var seenGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var element in IntersectingElements)
        {
            if (!element.IsMep)
            {
                result.Add((element, false, $"{element.CategoryName} is not ticked under \"What counts as a service\" - not counted"));
                continue;
            }

            // The key is recorded only for service elements, so a non-service element with the
            // same key never stops a later service element from being counted.
            if (!seenGroups.Add(element.CountGroupKey))
            {
                result.Add((element, false, "grouped with an element already counted (same count group)"));
                continue;
            }

            result.Add((element, true, "counted as a service"));
        }

        return result;
    }
}
