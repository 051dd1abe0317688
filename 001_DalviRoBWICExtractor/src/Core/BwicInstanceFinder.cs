using Autodesk.Revit.DB;
using DalviRo.BWICExtractor.Models;

namespace DalviRo.BWICExtractor.Core;

/// <summary>
/// Finds candidate BWIC family instances in a Revit document for the pre-scan selection UI.
/// A candidate is any <see cref="FamilyInstance"/> with a non-empty family name placed on a
/// category in <see cref="Constants.AllowedBwicCategories"/>.
/// </summary>
internal static class BwicInstanceFinder
{
    /// <summary>
    /// Returns all placed BWIC family instances, sorted by category, family, then type.
    /// Returns an empty list when <paramref name="doc"/> contains no matching instances.
    /// </summary>
    public static IReadOnlyList<BWICInstanceInfo> FindCandidateFamilyInstances(
        Document doc, View? activeView = null)
    {
        var results = new List<BWICInstanceInfo>();

        // Collect the ids of allowed BWIC instances visible in the active view, once, before
        // the per-instance loop. Passing the active view's Id into the
        // FilteredElementCollector restricts the set to elements present in that view.
        // View templates, sheets, schedules and legends are skipped (see CanScanView).
        HashSet<long>? visibleInActiveView = null;
        // A null set (no view, an unsupported view, or a collector failure) leaves
        // VisibleInActiveView false on every row.
        if (activeView is not null && CanScanView(activeView))
        {
            try
            {
                visibleInActiveView = new FilteredElementCollector(doc, activeView.Id)
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(new ElementMulticategoryFilter(Constants.AllowedBwicCategories))
                    .WhereElementIsNotElementType()
                    .ToElementIds()
                    .Select(id => id.Value)
                    .ToHashSet();
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // View type not supported by the element collector — treat no
                // instance as visible in the active view.
                visibleInActiveView = null;
            }
        }

        var collector = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilyInstance))
            .WherePasses(new ElementMulticategoryFilter(Constants.AllowedBwicCategories))
            .WhereElementIsNotElementType();

        foreach (FamilyInstance inst in collector.Cast<FamilyInstance>())
        {
            // CategoryName is read from the category below, so instances without a category are
            // dropped.
            if (inst.Category is null) continue;

            string familyName = inst.Symbol?.Family?.Name ?? string.Empty;
            // Names that are only whitespace also count as empty and are excluded.
            if (string.IsNullOrWhiteSpace(familyName)) continue;

            string levelName = LevelNames.ReadOrDash(doc, inst);

            results.Add(new BWICInstanceInfo
            {
                ElementId       = inst.Id,
                FamilyName      = familyName,
                TypeName        = inst.Symbol?.Name ?? inst.Name,
                LevelName       = levelName,
                CategoryName    = inst.Category.Name,
                VisibleInActiveView = visibleInActiveView?.Contains(inst.Id.Value) == true,
            });
        }

        // Ordinal case-insensitive keys keep the order independent of culture. OrderBy is stable,
        // so rows with equal keys keep collector order.
        return results
            .OrderBy(r => r.CategoryName,  StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.FamilyName,     StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.TypeName,       StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Whether the active view supports the visible-instance filter.
    /// View templates, table views (schedules), sheets and legends are not supported;
    /// neither is a null view.
    /// </summary>
    public static bool CanScanView(View view)
    {
        // Guards callers that pass null despite the non-nullable parameter.
        if (view is null) return false;

        if (view.IsTemplate)                              return false;          // templates — meaningless
        if (view is TableView or ViewSheet)               return false;          // schedules / sheets — meaningless
        if (view.ViewType == ViewType.Legend)             return false;          // legends

        return true;
    }

    /// <summary>
    /// Returns all placed Revit link instances in the document as selectable
    /// <see cref="LinkOption"/> objects. <see cref="LinkOption.IsLoaded"/> is
    /// <see langword="false"/> for links whose source file is unloaded, missing, or moved.
    /// Sorted by display name.
    /// </summary>
    public static IReadOnlyList<LinkOption> FindLinkInstances(Document doc)
    {
        var results = new List<LinkOption>();

        var collector = new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkInstance));

        foreach (RevitLinkInstance link in collector.Cast<RevitLinkInstance>())
        {
            // GetLinkDocument returns null when the link is not loaded, and that is the only
            // loaded test used.
            Document? linkDoc = link.GetLinkDocument();
            results.Add(new LinkOption
            {
                LinkInstanceId = link.Id,
                LinkName       = link.Name,
                IsLoaded       = linkDoc is not null,
            });
        }

        // Sorted by the raw link name, not by DisplayName.
        return results.OrderBy(r => r.LinkName, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
