using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB;
using DalviRo.BWICExtractor.Models;

namespace DalviRo.BWICExtractor.Core
{
    internal static class IntersectionEngine
    {
        private const double FlushContactMm = 0.5;

        public static List<BwicIntersectionResult> FindIntersections(Document doc, RunOptions options)
        {
            var results = new List<BwicIntersectionResult>();

            var useBoundingBox = options.IntersectionMode == IntersectionMode.BoundingBox;
            double toleranceFeet = GeometryHelper.MmToFeet(options.ToleranceMm);
            // Only BoundingBox mode inflates, and never by less than FlushContactMm, so services
            // stopping flush against the BWIC still touch the probe. For example, a 0 mm tolerance
            // gives a 0.5 mm inflation and a 10 mm tolerance gives 10 mm. Element mode uses 0.
            double probeInflateFeet = useBoundingBox ? Math.Max(toleranceFeet, GeometryHelper.MmToFeet(FlushContactMm)) : 0;

            var targets = ResolveTargets(doc, options);
            // Ids of every selected BWIC, so that no selected BWIC is reported as a clash of
            // another in the active model.
            var selectedIds = new HashSet<long>(options.SelectedBwicInstanceIds.Select(id => id.Value));

            foreach (var bwicId in options.SelectedBwicInstanceIds)
            {
                // Ids that no longer resolve to a family instance get no result entry at all.
                if (doc.GetElement(bwicId) is not FamilyInstance bwicInstance)
                    continue;

                var solids = GeometryHelper.GetBwicSolids(bwicInstance, out var strategy);

                var merged = new List<IntersectingElementInfo>();
                int candidatesScanned = 0;
                int hiddenWorksetSkipped = 0;
                // Extents are in host coordinates and include the probe inflation; they are only
                // reported as text.
                string modelExtents = GeometryHelper.DescribeBox(GeometryHelper.ComputeCombinedBoundingBox(solids, probeInflateFeet));

                // A BWIC with no solids still gets a result, with zero clashes and zero
                // candidates.
                if (solids.Count > 0)
                {
                    Transform? bwicFrame = GetInstanceFrame(bwicInstance);
                    // The probe is built in the BWIC's own frame, so the inflation follows a
                    // rotated BWIC rather than the world axes.
                    Solid? probe = useBoundingBox
                        ? GeometryHelper.CreateProbeSolid(solids, bwicFrame, probeInflateFeet)
                        : null;

                    // Every scan target is checked independently — a BWIC overlapping the active model's
                    // ductwork AND a linked mechanical model's ductwork reports both clashes.
                    foreach (var target in targets)
                    {
                        merged.AddRange(ScanTargetForBwic(target, bwicInstance, solids, probe, options,
                            probeInflateFeet, selectedIds, ref candidatesScanned, ref hiddenWorksetSkipped));
                    }
                }

                // De-duplicate a service that clashes with several probe solids (per source).
                merged = merged
                    .GroupBy(m => (m.ElementId.Value, m.Source))
                    .Select(g => g.First())
                    .ToList();

                results.Add(new BwicIntersectionResult
                {
                    BwicInstanceId = bwicId,
                    BwicDisplayName = $"{bwicInstance.Symbol?.Family?.Name} : {bwicInstance.Symbol?.Name} (Id {bwicInstance.Id.Value})",
                    IntersectingElements = merged,
                    GeometryStrategy = strategy,
                    CandidatesScanned = candidatesScanned,
                    HiddenWorksetSkipped = hiddenWorksetSkipped,
                    SearchBoxInfo = modelExtents,
                });
            }

            return results;
        }

        /// <summary>
        /// The BWIC's own coordinate frame, or identity when it can't be read or isn't conformal.
        /// </summary>
        private static Transform GetInstanceFrame(FamilyInstance instance)
        {
            try
            {
                var frame = instance.GetTransform();
                // A non-conformal frame (scaled or skewed) or a failure to read it falls back to
                // identity.
                return frame != null && frame.IsConformal ? frame : Transform.Identity;
            }
            catch {  return Transform.Identity; }
        }

        private static List<ScanTarget> ResolveTargets(Document doc, RunOptions options)
        {
            var targets = new List<ScanTarget>();

            // The active model is scanned only when at least one role is chosen for it; links are
            // handled separately below.
            if (options.ActiveDocumentRoles != ScanRoles.None)
            {
                targets.Add(new ScanTarget
                {
                    Document = doc,
                    SourceLabel = "Active Document",
                    HostToTarget = null,
                    ViewId = options.ScanScope == ScanScope.ActiveView ? options.ActiveViewId : null,
                    Roles = options.ActiveDocumentRoles,
                    Worksets = GetWorksetTable(doc),
                });
            }

            // One target per link, with the UNION of the selected roles — a link is scanned
            // once even when several roles are selected for it.
            var roleByLink = new Dictionary<ElementId, ScanRoles>();
            foreach (var request in options.LinkRoles)
            {
                if (request.Roles == ScanRoles.None)
                    continue;

                // Repeated requests for one link are OR-combined, so the link gets one target, one
                // collector pass and one set of caches.
                roleByLink[request.LinkInstanceId] = roleByLink.TryGetValue(request.LinkInstanceId, out var existing)
                    ? existing | request.Roles
                    : request.Roles;
            }

            foreach (var (linkId, roles) in roleByLink)
            {
                AddLinkTarget(doc, linkId, roles, targets);
            }

            return targets;
        }

        private static void AddLinkTarget(Document doc, ElementId linkId, ScanRoles roles,
            List<ScanTarget> targets)
        {
            if (doc.GetElement(linkId) is not RevitLinkInstance linkInstance)
                return;

            var linkDoc = linkInstance.GetLinkDocument();
            if (linkDoc == null)
                return; // Unloaded.

            // The link transform maps link coordinates into the host, so its inverse carries the
            // BWIC solids into the link's own coordinates.
            var mapping = linkInstance.GetTransform();

            targets.Add(new ScanTarget
            {
                Document = linkDoc,
                SourceLabel = linkInstance.Name,
                HostToTarget = mapping.Inverse,
                Roles = roles,
                Worksets = GetWorksetTable(linkDoc),
            });
        }

        /// <summary>
        /// The open model's workset table, or null when the document isn't workshared — no element
        /// has a user workset then, so there's nothing to gate and calls on the table would only fail.
        /// </summary>
        private static WorksetTable? GetWorksetTable(Document doc)
        {
            if (!doc.IsWorkshared)
                return null;

            try { return doc.GetWorksetTable(); }
            catch {  return null; }
        }

        private static bool IsInVisibleWorkset(Element element, ScanTarget target)
        {
            if (target.Worksets == null)
                return true;

            // Verdicts are keyed by workset id, so each workset's table lookup happens once per
            // target.
            int key = element.WorksetId.IntegerValue;
            if (target.WorksetVerdicts.TryGetValue(key, out bool cached))
                return cached;

            bool visible = true;
            try
            {
                var workset = target.Worksets.GetWorkset(element.WorksetId);
                // Only user worksets are gated; elements in any other kind of workset, or with no
                // readable workset, count as visible.
                if (workset != null && workset.Kind == WorksetKind.UserWorkset)
                    visible = workset.IsOpen && workset.IsVisibleByDefault;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { /* Couldn't read the workset table — treat as visible rather than hide geometry unaudited. */ }

            target.WorksetVerdicts[key] = visible;
            return visible;
        }

        /// <summary>
        /// Scans one model (the active document, or one link) for elements that clash with one BWIC:
        /// bounding-box pre-select in that model's own coordinates (active-view scope narrows here),
        /// exact solid tests per BWIC solid and against the probe, a hidden-workset gate, a
        /// bounding-box fallback for elements without solids, and service-run grouping of what is kept.
        /// Runs per target (per BWIC); returns that BWIC's clashes from this target.
        /// </summary>
        private static List<IntersectingElementInfo> ScanTargetForBwic(
            ScanTarget target,
            FamilyInstance bwicInstance,
            IReadOnlyList<Solid> bwicSolidsHost,
            Solid? probeHost,
            RunOptions options,
            double probeInflateFeet,
            HashSet<long> selectedBwicIds,
            ref int candidatesScanned,
            ref int hiddenWorksetSkipped)
        {
            var found = new List<IntersectingElementInfo>();

            // BWIC solids are moved into this target's coordinates; a solid that fails to
            // transform is dropped. If every solid fails, the target yields nothing.
            var bwicSolids = TransformSolids(bwicSolidsHost, target.HostToTarget);
            if (bwicSolids.Count == 0)
                return found;

            Solid? probe = probeHost == null ? null : TransformSolid(probeHost, target.HostToTarget);

            // This box also carries the probe inflation, so the cheap pre-select never excludes an
            // element that the probe would catch.
            BoundingBoxXYZ aabb = GeometryHelper.ComputeCombinedBoundingBox(bwicSolids, probeInflateFeet);
            if (aabb == null)
                return found;

            var outline = new Outline(aabb.Min, aabb.Max);

            // The pre-select applies the active-view scope too, because BuildCollector reads
            // ViewId; only the active document ever has one.
            var narrowed = BuildCollector(target, outline).ToElementIds();

            if (narrowed.Count == 0)
                return found;

            // Exact solid intersection per BWIC solid. In BoundingBox mode the inflated probe also
            // catches services that stop flush against the BWIC.
            var solidHits = new HashSet<long>();

            // Each solid is tested separately, and hits accumulate by element id, so a service
            // crossing several BWIC solids is counted once here.
            foreach (var solid in bwicSolids)
                CollectIntersecting(target, outline, solid, solidHits);

            var probeHits = new HashSet<long>();

            // Probe hits are kept apart from true solid hits because they only count under the
            // rule applied below.
            if (probe != null && options.IntersectionMode == IntersectionMode.BoundingBox)
                CollectIntersecting(target, outline, probe, probeHits);

            bool anyTolerance = options.ToleranceMm > 0;

            var selected = new List<Element>();

            // Order matters: eligibility, then the workset gate, then counting. CandidatesScanned
            // therefore counts only elements that passed both filters.
            foreach (var id in narrowed)
            {
                var element = target.Document.GetElement(id);
                if (element == null)
                    continue;

                // A BWIC never reports itself; only in the active model do ids match the BWIC's own.
                if (target.HostToTarget == null && element.Id == bwicInstance.Id)
                    continue;

                if (!IsEligible(element, target, options, selectedBwicIds))
                    continue;

                if (!IsInVisibleWorkset(element, target))
                {
                    hiddenWorksetSkipped++;
                    continue;
                }

                candidatesScanned++;

                long hid = id.Value;
                // A real solid intersection always clashes. A probe-only touch (flush contact or
                // within tolerance) clashes only when a tolerance is set or the element is a
                // cuttable host category.
                bool isClash = solidHits.Contains(hid)
                    || (probeHits.Contains(hid) && (anyTolerance || Constants.IsCuttableHostCategory(element.Category)));

                // The bounding-box fallback runs only for elements that are not already clashes
                // and have no solid geometry. Elements that have solids but missed are never
                // rescued by their box.
                if (!isClash && !HasSolidGeometry(element, target))
                {
                    // No geometry to test — fall back to a bounding-box overlap check (tolerance too).
                    isClash = FallbackBoxIntersects(element, bwicSolids, options, probeInflateFeet);
                }

                if (isClash)
                    selected.Add(element);
            }

            // Group the kept elements into service runs; the run summary only labels the results.
            var runs = ServiceRuns.Identify(selected);

            foreach (var element in selected)
            {
                // Insulation and lining take their host's run summary.
                long keyId = element is InsulationLiningBase lining &&
                             lining.HostElementId != ElementId.InvalidElementId
                    ? lining.HostElementId.Value
                    : element.Id.Value;

                // Elements outside any identified run get a null summary.
                runs.TryGetValue(keyId, out var summary);

                found.Add(ElementInfoExtractor.Build(element, target.SourceLabel, summary, options.ServiceCategoryIds));
            }

            return found;
        }

        private static FilteredElementCollector BuildCollector(ScanTarget target, Outline outline)
        {
            // A view-scoped collector is used only when a view id is set, which happens only for
            // the active document under the Active View scope.
            var collector = target.ViewId != null
                ? new FilteredElementCollector(target.Document, target.ViewId)
                : new FilteredElementCollector(target.Document);

            return collector
                .WherePasses(new BoundingBoxIntersectsFilter(outline))
                .WhereElementIsNotElementType();
        }

        private static void CollectIntersecting(ScanTarget target, Outline outline, Solid solid, HashSet<long> into)
        {
            try
            {
                var hits = BuildCollector(target, outline)
                    .WherePasses(new ElementIntersectsSolidFilter(solid))
                    .ToElementIds();

                foreach (var id in hits)
                    into.Add(id.Value);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) {  }
            catch (System.ArgumentException) {  }
        }

        /// <summary>Maps host-model solids into the target document's coords; null mapping = identity.</summary>
        private static List<Solid> TransformSolids(IReadOnlyList<Solid> solids, Transform? transform)
        {
            // With no mapping the same solid objects are returned in a new list.
            if (transform == null)
                return solids.ToList();

            var mapped = new List<Solid>();
            foreach (var solid in solids)
            {
                var transformed = TransformSolid(solid, transform);
                if (transformed != null)
                    mapped.Add(transformed);
            }
            return mapped;
        }

        private static Solid? TransformSolid(Solid solid, Transform? transform)
        {
            if (transform == null)
                return solid;

            try
            {
                // A failed transform yields null, which callers drop or treat as no probe.
                return SolidUtils.CreateTransformed(solid, transform);
            }
            catch {  return null; }
        }

        /// <summary>
        /// Memoized geometry probe. A BWIC's bounding box usually overlaps dozens of services that have no
        /// solid geometry; their verdict is identical for every BWIC, so it's computed once per scan target.
        /// </summary>
        private static bool HasSolidGeometry(Element element, ScanTarget target)
        {
            long key = element.Id.Value;
            if (target.HasSolidsCache.TryGetValue(key, out bool cached))
                return cached;

            // Visible geometry is checked first; non-visible geometry is read only when the
            // visible pass finds no solids.
            bool has = GeometryHelper.GetSolids(element, includeNonVisible: false).Count > 0
                    || GeometryHelper.GetSolids(element, includeNonVisible: true).Count > 0;

            target.HasSolidsCache[key] = has;
            return has;
        }

        /// <summary>
        /// Bounding-box overlap test for candidates that have no solid geometry to test.
        /// <para>When <see cref="RunOptions.RequireSolidGeometry"/> is set, an element of a non-physical
        /// category is never accepted just because bounding boxes overlap.</para>
        /// </summary>
        private static bool FallbackBoxIntersects(Element element, IReadOnlyList<Solid> bwicSolids, RunOptions options, double probeInflateFeet)
        {
            // Non-physical categories are refused before any box work when solid geometry is
            // required.
            if (options.RequireSolidGeometry && !Constants.IsPhysicalCategory(element.Category))
                return false;

            try
            {
                // A null view means the model bounding box, not a view-cropped one.
                BoundingBoxXYZ bb = element.get_BoundingBox(null);
                if (bb == null)
                    return false;

                (XYZ Min, XYZ Max)? w = GeometryHelper.GetWorldAabbOf(bb);
                if (w == null)
                    return false;

                foreach (var solid in bwicSolids)
                {
                    (XYZ Min, XYZ Max)? sb = GeometryHelper.GetWorldAabb(solid);
                    if (sb == null)
                        continue;

                    // Box overlap uses the same inflation as the probe, which is 0 in Element
                    // mode, so the fallback honours the tolerance only in BoundingBox mode.
                    if (GeometryHelper.AabbOverlap(sb.Value, w.Value, probeInflateFeet))
                        return true;
                }

                return false;
            }
            catch {  return false; }
        }

        private static bool IsEligible(Element element, ScanTarget target, RunOptions options, HashSet<long> selectedBwicIds)
        {
            var category = element.Category;

            if (category == null)
                return false;

            long catKey = category.Id.Value;
            // Category verdicts are cached per target, because the target's roles change the
            // answer.
            if (!target.CategoryVerdicts.TryGetValue(catKey, out bool catOk))
            {
                catOk = IsEligibleCategory(category, options, target.Roles);
                target.CategoryVerdicts[catKey] = catOk;
            }
            if (!catOk)
                return false;

            // Active model only: a selected BWIC is never reported as a clash.
            if (target.HostToTarget == null && selectedBwicIds.Contains(element.Id.Value))
                return false;

            // Instances whose family name contains the filter text, compared case-insensitively,
            // are excluded, not kept.
            if (!string.IsNullOrWhiteSpace(options.FamilyNameFilter) &&
                element is FamilyInstance familyInstance &&
                familyInstance.Symbol?.Family?.Name?.IndexOf(options.FamilyNameFilter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            // Model, detail and symbolic lines (all CurveElements) and reference planes never clash.
            if (element is CurveElement or ReferencePlane)
                return false;

            return true;
        }

        /// <summary>
        /// Category rules: model categories only, limited to the target's roles; lines, reference
        /// planes, datums, dimensions and similar never count, nor centre-line categories, and
        /// rooms, areas and spaces are dropped when the options exclude rooms.
        /// </summary>
        private static bool IsEligibleCategory(Category category, RunOptions options, ScanRoles roles)
        {
            // Only model categories can clash.
            if (category.CategoryType != CategoryType.Model)
                return false;

            // Limit the categories to the target's role(s); no role means nothing is eligible.
            if (roles != ScanRoles.Both)
            {
                if (roles == ScanRoles.None)
                    return false;

                // Host categories are matched by display name, case-insensitively, while services
                // are matched by category id.
                if (roles == ScanRoles.Hosts &&
                    !Constants.HostCategoryDisplayNames.Contains(category.Name, StringComparer.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (roles == ScanRoles.Services &&
                    !ServiceCategories.IsService(category, options.ServiceCategoryIds))
                {
                    return false;
                }
            }

            // Links, datums, annotations and sketch categories are always refused, whatever the
            // roles.
            switch ((BuiltInCategory)category.Id.Value)
            {
                case BuiltInCategory.OST_RvtLinks:
                case (BuiltInCategory)(-2001272):
                case (BuiltInCategory)(-2001271):
                case BuiltInCategory.OST_ReferencePoints:
                case BuiltInCategory.OST_Cameras:
                case BuiltInCategory.OST_SectionBox:
                case BuiltInCategory.OST_Constraints:
                case BuiltInCategory.OST_Dimensions:
                case BuiltInCategory.OST_Levels:
                case BuiltInCategory.OST_Grids:
                case BuiltInCategory.OST_CLines:
                case BuiltInCategory.OST_Lines:
                case BuiltInCategory.OST_SketchLines:
                    return false;
            }

            string name = category.Name ?? string.Empty;
            // All three spellings are tested so that centre-line categories are refused whichever
            // name form the category uses.
            if (name.IndexOf("Center Line", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Centre Line", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Centerline", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            // Spaces, areas and rooms are dropped together when rooms are excluded.
            if (options.ExcludeRooms &&
                ((BuiltInCategory)category.Id.Value == BuiltInCategory.OST_MEPSpaces ||
                 (BuiltInCategory)category.Id.Value == BuiltInCategory.OST_Areas ||
                 (BuiltInCategory)category.Id.Value == BuiltInCategory.OST_Rooms))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// One model to scan: the active document (when the active document role is on) and every
        /// scanned link get one, each scanned independently. Category, geometry and workset verdicts
        /// are cached per target, not worked out again for every scanned element.
        /// </summary>
        private sealed class ScanTarget
        {
            public required Document Document { get; init; }
            public required string SourceLabel { get; init; }

            /// <summary>Host → target coordinates. null = identity (the active document).</summary>
            public Transform? HostToTarget { get; init; }

            /// <summary>Null = whole model (link scans, and the Whole Model scope).</summary>
            public ElementId? ViewId { get; init; }

            /// <summary>Which element groups run against THIS model: the union of the requested
            /// roles for links, the chosen document role(s) for the active document.</summary>
            public ScanRoles Roles { get; init; } = ScanRoles.Both;

            public Dictionary<long, bool> CategoryVerdicts { get; } = new();
            public Dictionary<long, bool> HasSolidsCache { get; } = new();

            /// <summary>The model's workset table, read once per scan; null when not workshared.</summary>
            public WorksetTable? Worksets { get; init; }

            /// <summary>Per-workset visibility, memoized — elements cluster in a few worksets.</summary>
            public Dictionary<int, bool> WorksetVerdicts { get; } = new();
        }
    }
}
