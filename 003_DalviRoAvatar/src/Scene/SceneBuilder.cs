/*
 * Reads the geometry of a Revit document around a centre point into a SceneModel, along with the
 * geometry of its loaded links. The render side is made of batches keyed by colour bucket, x-ray
 * category, glass flag and a square plan chunk. Doors get their own batches and hinge data,
 * lighting fixtures become point lights, and every kept triangle can also enter a flat collision
 * list tagged with element, link and path flags. Build runs the host pass first, then the links
 * under the full budget, then resumes the host where it stopped, and last freezes the
 * accumulators. One Context carries all shared state: the caches, the sinks, the per-element
 * counters that must be reset before each element, and two clocks and two triangle caps that bound
 * the work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Scene
{
    // Scene extraction: pulls visible geometry into a render-batched, chunked scene
    // model, and a flat triangle soup for collision.
    internal static class SceneBuilder
    {
        /// <summary>
        /// Tuning values read by Build and its helpers. Every field ending in Meters is passed
        /// through AvatarUnits.M before it is compared with geometry.
        /// </summary>
        public sealed class BuildOptions
        {
            /// <summary>
            /// At 0 or below the size gate in CollectFrom is off. Above 0, an element whose
            /// bounding-box diagonal is shorter than this is skipped.
            /// </summary>
            public double MinElementSizeMeters = 0.0;
            /// <summary>
            /// Half the side of the square read around the centre. At 0 or below no bounding-box
            /// filter is applied, and the chunk grid is laid over a 500 m half-side instead.
            /// </summary>
            public double RadiusMeters = 60.0;
            /// <summary>
            /// Half-height of the filter box above and below center.Z. Chunking is in plan only and
            /// ignores it.
            /// </summary>
            public double VerticalMeters = 30.0;
            /// <summary>
            /// Handed to the Revit geometry Options as their detail level.
            /// </summary>
            public ViewDetailLevel Detail = ViewDetailLevel.Coarse;
            /// <summary>
            /// Passed to Face.Triangulate, where a value nearer 1 yields finer meshes and more
            /// triangles.
            /// </summary>
            public double LevelOfDetail = 0.2;
            /// <summary>
            /// Scene-wide render triangle budget. When links are loaded the host first gets
            /// HostShare of it (900000 * 0.65 = 585000), and the later phases let the running total
            /// reach the whole figure.
            /// </summary>
            public int MaxTriangles = 900000;
            /// <summary>
            /// Links are read only when this is set and at least one link instance has a loaded
            /// document.
            /// </summary>
            public bool IncludeLinks = true;
            /// <summary>
            /// Compared with Material.Transparency using &gt;=, so with 45 a material at 45 counts
            /// as transparent and one at 44 does not.
            /// </summary>
            public int TransparencyThreshold = 45;
            /// <summary>
            /// Clamped to at least 4 m by Build. With a 60 m radius and 14 m chunks the grid is
            /// ceil(120 / 14) = 9 chunks per side.
            /// </summary>
            public double ChunkSizeMeters = 14.0;
            /// <summary>
            /// An element outside the collision categories keeps its full triangles in collision
            /// only up to this count. Above it the element is boxed, kept under
            /// MaxCollisionTrianglesLarge, or left without collision.
            /// </summary>
            public int MaxCollisionTrianglesPerElement = 200;
            // Per-element triangle cap.
            public int MaxTrianglesPerElement = 120000;
            // Wall-clock watchdog: a hit element is skipped and extraction continues.
            public double MaxSecondsPerElement = 1.0;
            // Whole-extraction ceiling: past this the scene opens partially instead of not
            // opening at all. 0 disables.
            public double MaxSeconds = 90.0;
            // An element above the collision threshold up to this size becomes one box.
            public double MaxBoxedElementMeters = 2.0;
            // Safety net for a whole element when no single category rule applies.
            public int MaxCollisionTrianglesLarge = 6000;
        }

        // A rod: the two smaller of its three extents are thin.
        private static bool IsRodLike(double dx, double dy, double dz)
        {
            // a wall run is long and thin but FLAT, so two of its extents are wide - it
            // stays a real obstacle. A pipe, rail or strut has two small extents.
            double min = dx, mid = dy, max = dz;
            // These three compare-and-swap steps sort the extents so that min <= mid <= max. The
            // test then needs only the middle one: 0.1 x 5 x 0.1 m sorts to 0.1, 0.1, 5, and mid
            // 0.1 <= 0.25 is a rod, while a 0.3 x 5 x 3 m wall has mid 3 and is not.
            if (min > mid) { double t = min; min = mid; mid = t; }
            if (mid > max) { double t = mid; mid = max; max = t; }
            if (min > mid) { double t = min; min = mid; mid = t; }
            // The extents arrive in internal units, so the threshold is converted the same way
            // before comparing.
            return mid <= AvatarUnits.M(RodThicknessMeters);
        }

        /// <summary>
        /// True only for the categories in SeeThroughCategories. A null element or category, or any
        /// exception while reading it, counts as not see-through.
        /// </summary>
        private static bool IsSeeThroughCategory(Element e)
        {
            try
            {
                // The category id's long Value is cast to int so it matches the int keys of the
                // set.
                return e != null && e.Category != null
                    && SeeThroughCategories.Contains((int)e.Category.Id.Value);
            }
            catch { return false; }
        }

        /// <summary>
        /// A null o falls back to default options. A null center puts the grid around the origin
        /// and applies no spatial filter. A null progress is allowed, and exceptions thrown by the
        /// callback are swallowed in Context.Report.
        /// </summary>
        public static SceneModel Build(Document doc, View3D view, XYZ center, BuildOptions o,
            Action<double, string> progress = null)
        {
            if (o == null) o = new BuildOptions();
            // sw only measures BuildSeconds. ctx.Started is the separate timestamp that Expired
            // compares with MaxSeconds, and both are taken before any work starts.
            Stopwatch sw = Stopwatch.StartNew();
            Context ctx = new Context { Options = o, Result = new SceneModel() };
            ctx.Started = Stopwatch.GetTimestamp();

            // side is half the side of the plan square covered by chunks.
            double side = o.RadiusMeters > 0 ? AvatarUnits.M(o.RadiusMeters) : AvatarUnits.M(500.0);
            // A ChunkSizeMeters of 2 becomes 4 m here, which keeps the chunk count from growing
            // without bound.
            ctx.ChunkSize = AvatarUnits.M(Math.Max(4.0, o.ChunkSizeMeters));
            // OriginX and OriginY mark the lower-left corner of the grid, so ChunkIndex counts
            // chunks from there.
            ctx.OriginX = (center != null ? center.X : 0.0) - side;
            ctx.OriginY = (center != null ? center.Y : 0.0) - side;
            // With a 60 m radius and 14 m chunks this gives 9. With radius 0 the side is 500 m, so
            // ceil(1000 / 14) = 72, which is clamped to 64; geometry beyond the grid is pushed
            // into its border chunks by ChunkIndex.
            ctx.ChunksPerSide = Math.Max(1, Math.Min(MaxChunksPerSide,
                (int)Math.Ceiling(2.0 * side / ctx.ChunkSize)));

            // No references are requested, and objects hidden by Revit are left out of the
            // returned geometry.
            Options geomOptions = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                DetailLevel = o.Detail
            };

            // The outline stays null when there is no radius or no centre, and then CollectFrom
            // reads every element of the view.
            Outline outline = null;
            if (o.RadiusMeters > 0 && center != null)
            {
                // r and h are the horizontal and vertical half-sizes of the box that feeds the
                // BoundingBoxIntersectsFilter.
                double r = AvatarUnits.M(o.RadiusMeters);
                double h = AvatarUnits.M(o.VerticalMeters);
                outline = new Outline(new XYZ(center.X - r, center.Y - r, center.Z - h),
                                      new XYZ(center.X + r, center.Y + r, center.Z + h));
            }

            ctx.Progress = progress;
            // Decided once, and this decision sets both the progress split and whether the host is
            // held to its share.
            bool withLinks = o.IncludeLinks && HasLoadedLinks(doc, view);
            ctx.PhaseFrom = 0.0;
            // The host's progress window ends at 0.72 when links follow and at 0.88 otherwise.
            // 0.88 to 0.9 belongs to the resumed host and 0.9 to 1.0 to Finalise.
            ctx.PhaseTo = withLinks ? 0.72 : 0.88;
            // Link geometry gets its own allowance. The host must not be able to spend the
            // whole scene, or a village of linked houses arrives with no street in it.
            ctx.TriangleCap = withLinks
                ? (int)(o.MaxTriangles * HostShare)
                : o.MaxTriangles;
            // The flag is reset at the start of every phase, because CollectFrom stops as soon as
            // it is set.
            ctx.CapReached = false;

            // --- Phase A: the host model, in one bounded pass. ---------------------
            Scan hostScan = new Scan();
            // Passing hostScan makes the pass record its element list and how far it got, which is
            // what lets Phase C resume it. Link id 0 marks host triangles.
            CollectFrom(doc, view, outline, Transform.Identity, 0L, geomOptions, ctx, hostScan);

            // --- Phase B: every LOADED link, each under its own budget. -------------
            // The host reported progress 0..0.72 through its own pass; 0.72..0.88 belongs
            // to the links.
            if (withLinks && !ctx.TimeUp)
            {
                // These three values are captured before the link pass only for the log line that
                // follows it.
                int hostTriangles = ctx.RenderTriangles;
                int hostBudget = ctx.TriangleCap;
                bool hostRanOut = ctx.CapReached;

                ctx.PhaseFrom = 0.72;
                ctx.PhaseTo = 0.88;
                // The cap is the full budget while RenderTriangles already holds the host's count,
                // so the links together get what is left. If the host used 585000 of 900000, the
                // links can add about 315000.
                ctx.TriangleCap = o.MaxTriangles;
                ctx.CapReached = false;
                // CollectLinks splits the 0.72 to 0.88 window into one slice per link.
                CollectLinks(doc, view, outline, geomOptions, ctx);

                // The link figure is the increase in the running total, and the link budget is the
                // full budget minus the host's triangles.
                Log.Info("SceneBuilder: ospite " + hostTriangles.ToString("N0")
                    + " tri su " + hostBudget.ToString("N0") + (hostRanOut ? " [quota esaurita]" : "")
                    + " | collegati " + (ctx.RenderTriangles - hostTriangles).ToString("N0")
                    + " tri su " + (o.MaxTriangles - hostTriangles).ToString("N0")
                    + (ctx.CapReached ? " [quota esaurita]" : ""));
            }

            // --- Phase C: a host that ran out of budget gets its leftovers. ---------
            // The pass carries on where the first one stopped.
            if (!hostScan.Done && !ctx.TimeUp && ctx.RenderTriangles < o.MaxTriangles)
            {
                // hostBefore is only used to report how many triangles the resumed pass added.
                int hostBefore = ctx.RenderTriangles;
                // scan.Next is the index of the first element the host did not process, so it is
                // also the position where this pass starts.
                int fromId = hostScan.Next;
                ctx.PhaseFrom = 0.88;
                ctx.PhaseTo = 0.9;
                ctx.TriangleCap = o.MaxTriangles;
                ctx.CapReached = false;
                // The same hostScan is passed, so its stored Ids list is reused rather than
                // collected again, and indices keep their meaning.
                CollectFrom(doc, view, outline, Transform.Identity, 0L, geomOptions, ctx, hostScan);

                Log.Info("SceneBuilder: ripresa dell'ospite dall'elemento " + fromId.ToString()
                    + " di " + (hostScan.Ids != null ? hostScan.Ids.Count : 0).ToString()
                    + ", " + (ctx.RenderTriangles - hostBefore).ToString("N0") + " tri recuperati"
                    + (hostScan.Done ? " [modello finito]" : " [tetto pieno raggiunto]"));
            }

            // Reported before Finalise because freezing large accumulators can take a noticeable
            // time.
            ctx.Report(0.9, "Preparing geometry");

            // --- Phase D: freeze the accumulators into the model's plain arrays. ----
            Finalise(ctx);

            ctx.Report(1.0, "Preparing geometry");

            sw.Stop();
            // The build time covers every phase, Finalise included.
            ctx.Result.BuildSeconds = sw.Elapsed.TotalSeconds;
            // ChunkCount receives the per-side count, so a 9 x 9 grid stores 9.
            ctx.Result.ChunkCount = ctx.ChunksPerSide;
            // The number of colour buckets actually created, which is at most MaxColorBuckets.
            ctx.Result.ColorCount = ctx.Colors.Count;

            // The summary reflects the counts Finalise wrote into the model.
            Log.Info("SceneBuilder: " + ctx.Result.Summary()
                + " | settori " + ctx.ChunksPerSide + "x" + ctx.ChunksPerSide
                + " da " + AvatarUnits.ToMeters(ctx.ChunkSize).ToString("0") + " m | colori " + ctx.Colors.Count);

            return ctx.Result;
        }

        // --- scene-wide caps ----------------------------------------------- //
        private const int MaxColorBuckets = 32;
        /// <summary>
        /// Colours within a Euclidean RGB distance of 26 share a bucket. (200,200,200) and
        /// (210,215,205) are 100 + 225 + 25 = 350 apart, which is below 676, so they merge.
        /// </summary>
        private const double ColorMergeThresholdSquared = 26.0 * 26.0;
        /// <summary>
        /// 64 x 64 = 4096 chunks, whose index stays below the 65536 multiplier used for the bucket
        /// in the batch key.
        /// </summary>
        private const int MaxChunksPerSide = 64;
        // The host keeps the larger share of the triangle budget when links are loaded;
        // the links get the rest.
        private const double HostShare = 0.65;
        /// <summary>
        /// A rod is an element whose middle extent is at most this.
        /// </summary>
        private const double RodThicknessMeters = 0.25;
        /// <summary>
        /// AppendLight adds no more lights once the list holds this many.
        /// </summary>
        private const int MaxSceneLights = 4096;

        // Finalise: each batch's resizable accumulator list is frozen into the
        // model's plain array; the collision soup likewise. The totals count the
        // stored triangles, door batches included.
        private static void Finalise(Context ctx)
        {
            // The totals stored on the model are recounted from what is stored, apart from
            // ctx.RenderTriangles, which was the running count used for the caps.
            SceneModel r = ctx.Result;
            foreach (KeyValuePair<long, BatchSink> kv in ctx.Batches)
            {
                BatchSink s = kv.Value;
                // A sink with no indices produces no batch.
                if (s.Indices.Count == 0) continue;
                RenderBatch b = new RenderBatch
                {
                    Positions = s.Positions.ToArray(),
                    Normals = s.Normals.ToArray(),
                    Indices = s.Indices.ToArray(),
                    R = s.R, G = s.G, B = s.B, XRay = s.XRay, Glass = s.Glass,
                    MinX = s.MinX, MinY = s.MinY, MinZ = s.MinZ,
                    MaxX = s.MaxX, MaxY = s.MaxY, MaxZ = s.MaxZ
                };
                // Each batch keeps the colour of its bucket, its x-ray category and its glass
                // flag, and the plan-chunk bounds that Track accumulated.
                r.Batches.Add(b);
                r.RenderTriangles += b.TriangleCount;
                r.RenderVertices += b.VertexCount;
            }
            // Door batches were stored directly by AppendDoor, so only their counts are added
            // here.
            foreach (RenderBatch b in r.DoorBatches)
            {
                r.RenderTriangles += b.TriangleCount;
                r.RenderVertices += b.VertexCount;
            }

            // The sink's bounds start at MaxValue and MinValue, so an empty soup reports zeros
            // instead of those extremes.
            CollisionSink col = ctx.Collision;
            r.Collision = new CollisionSoup
            {
                Vertices = col.V.ToArray(),
                ElementIds = col.E.ToArray(),
                LinkIds = col.L.ToArray(),
                Flags = col.F.ToArray(),
                Count = col.Count,
                MinX = col.Count > 0 ? col.MinX : 0.0,
                MinY = col.Count > 0 ? col.MinY : 0.0,
                MinZ = col.Count > 0 ? col.MinZ : 0.0,
                MaxX = col.Count > 0 ? col.MaxX : 0.0,
                MaxY = col.Count > 0 ? col.MaxY : 0.0,
                MaxZ = col.Count > 0 ? col.MaxZ : 0.0
            };
        }

        // --- linked models -------------------------------------------------- //
        private static bool HasLoadedLinks(Document doc, View3D view)
        {
            // Looks only at link instances visible in the view, or in the whole document when view
            // is null. Any failure is logged and treated as no loaded links.
            try
            {
                FilteredElementCollector col = view != null
                    ? new FilteredElementCollector(doc, view.Id)
                    : new FilteredElementCollector(doc);
                foreach (Element e in col.OfClass(typeof(RevitLinkInstance)))
                {
                    RevitLinkInstance link = e as RevitLinkInstance;
                    if (link == null) continue;
                    Document linked = null;
                    // An unloaded link has no link document, and an exception here is treated the
                    // same way.
                    try { linked = link.GetLinkDocument(); } catch { }
                    if (linked != null) return true;
                }
            }
            catch (Exception ex) { Log.Warn("SceneBuilder.HasLoadedLinks: " + ex.Message); }
            return false;
        }

        private static void CollectLinks(Document doc, View3D view, Outline outline,
            Options geomOptions, Context ctx)
        {
            // Uses the same view filter as HasLoadedLinks, so the links read match the decision
            // taken in Build.
            FilteredElementCollector col = view != null
                ? new FilteredElementCollector(doc, view.Id)
                : new FilteredElementCollector(doc);
            // The ids are copied into a list first so the count is known for the progress slices,
            // and each element is then fetched on its own.
            List<ElementId> linkIds = new List<ElementId>(col.OfClass(typeof(RevitLinkInstance)).ToElementIds());

            // One slice of the progress range per link, so the bar moves on every one of them.
            double linksFrom = ctx.PhaseFrom, linksTo = ctx.PhaseTo;
            // Math.Max keeps the division below defined when the view has no link instances at
            // all.
            int linkCount = Math.Max(1, linkIds.Count);
            int linkIndex = 0;

            foreach (ElementId id in linkIds)
            {
                Element e = null;
                try { e = doc.GetElement(id); } catch { }
                // A missing element still advances linkIndex, so the remaining links keep their
                // own slice positions.
                if (e == null) { linkIndex++; continue; }
                // With three links over 0.72 to 0.88 each slice is about 0.053 wide, and the first
                // runs from 0.72 to about 0.773.
                ctx.PhaseFrom = linksFrom + (linksTo - linksFrom) * linkIndex / (double)linkCount;
                ctx.PhaseTo = linksFrom + (linksTo - linksFrom) * (linkIndex + 1) / (double)linkCount;
                linkIndex++;
                RevitLinkInstance link = e as RevitLinkInstance;
                if (link == null) continue;

                Document linkedDoc = null;
                try { linkedDoc = link.GetLinkDocument(); } catch { }
                if (linkedDoc == null) continue;

                // If GetTotalTransform throws, the link is read untransformed.
                Transform xf = Transform.Identity;
                try { xf = link.GetTotalTransform(); } catch { }

                Outline linkedOutline = null;
                if (outline != null)
                {
                    try
                    {
                        // All eight corners are mapped into the link's coordinates and their
                        // per-axis extremes taken, because the inverse transform can rotate the
                        // box. If the inverse fails, linkedOutline stays null and the whole
                        // link is read unfiltered.
                        Transform inv = xf.Inverse;
                        XYZ lo = outline.MinimumPoint, hi = outline.MaximumPoint;
                        double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
                        double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
                        // Bits 0, 1 and 2 of k pick the low or high X, Y and Z, so the eight
                        // values of k visit every corner exactly once.
                        for (int k = 0; k < 8; k++)
                        {
                            XYZ q = inv.OfPoint(new XYZ((k & 1) == 0 ? lo.X : hi.X,
                                (k & 2) == 0 ? lo.Y : hi.Y, (k & 4) == 0 ? lo.Z : hi.Z));
                            x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y); z0 = Math.Min(z0, q.Z);
                            x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y); z1 = Math.Max(z1, q.Z);
                        }
                        // The resulting box is axis-aligned in the link's coordinates and can be
                        // larger than the host box when the link is rotated.
                        linkedOutline = new Outline(new XYZ(x0, y0, z0), new XYZ(x1, y1, z1));
                    }
                    catch { linkedOutline = null; }
                }

                // The link's id becomes part of every part id, so a picked piece can
                // be reported back against the right model.
                CollectFrom(linkedDoc, null, linkedOutline, xf, link.Id.Value, geomOptions, ctx);
                // All links share one clock and one triangle cap: once either is spent,
                // the loop stops too.
                if (ctx.CapReached || ctx.TimeUp) break;
            }
        }

        // --- one model level ------------------------------------------------ //
        // A snapshot of the element list taken at the first pass, kept so a later pass
        // can resume where the previous one stopped.
        private sealed class Scan
        {
            /// <summary>
            /// Filled by the first pass and left unchanged by a resumed pass, so the positions
            /// stored in Next stay valid.
            /// </summary>
            public List<ElementId> Ids;
            /// <summary>
            /// Written before each element is fetched, so an early return leaves it on the first
            /// element that was not processed.
            /// </summary>
            public int Next;        // first element not yet examined
            /// <summary>
            /// Set only when the loop reaches the end of the list.
            /// </summary>
            public bool Done;       // the list was walked to its end
        }

        /// <summary>
        /// Walks the elements of one document, turns each one into face meshes, and routes them to
        /// door, render and collision output. It returns early once the triangle cap is spent or
        /// the extraction clock has run out. Link geometry arrives here with the link's transform
        /// and with a non-zero linkId.
        /// </summary>
        private static void CollectFrom(Document doc, View3D view, Outline outline, Transform xf,
            long linkId, Options geomOptions, Context ctx, Scan scan = null)
        {
            // absMin is in internal units, and 0 turns the size gate off.
            double absMin = ctx.Options.MinElementSizeMeters > 0 ? AvatarUnits.M(ctx.Options.MinElementSizeMeters) : 0.0;
            // The list is reused for every element and cleared before each one.
            List<FaceMesh> pending = new List<FaceMesh>(MaxChunksPerSide);

            int phantoms = 0;
            // When a Scan with an Ids list is given, the element list is not collected again.
            List<ElementId> ids = scan != null ? scan.Ids : null;
            if (ids == null)
            {
                FilteredElementCollector fec = view != null
                    ? new FilteredElementCollector(doc, view.Id)
                    : new FilteredElementCollector(doc);
                // Element types such as family symbols carry no placed geometry, so they are left
                // out.
                fec = fec.WhereElementIsNotElementType();
                if (outline != null)
                    fec = fec.WherePasses(new BoundingBoxIntersectsFilter(outline));
                ids = new List<ElementId>(fec.ToElementIds());
                // The list is stored only when a Scan exists, and link passes pass none.
                if (scan != null) scan.Ids = ids;
            }
            int total = ids.Count;

            // phasePrefix is the progress label, and a non-zero linkId selects the label for
            // linked models.
            string phasePrefix = linkId == 0 ? "Reading the model" : "Reading linked models";

            // Resume from wherever the last one stopped. Zero on a fresh scan.
            int from = scan != null ? scan.Next : 0;
            // from is 0 on a first pass and scan.Next on a resumed one.
            for (int n = from; n < total; n++)
            {
                Element e = null;
                if (scan != null) scan.Next = n;
                try { e = doc.GetElement(ids[n]); }
                catch { }
                if (e == null) continue;

                // Progress is reported on every 64th element, at n = 0, 64, 128 and so on.
                if ((n & 63) == 0 && total > 0)
                    ctx.ReportPhase((double)n / total, phasePrefix + "   " + n + " / " + total + " elements");

                // The check comes after the fetch and after scan.Next = n. When it returns,
                // element n has not been processed, and a resumed pass starts from it.
                if (ctx.CapReached || Expired(ctx)) return;
                // Link instances are skipped here because CollectLinks reads their documents
                // separately.
                if (e is RevitLinkInstance) continue;
                // Views carry no model geometry.
                if (e is View) continue;
                // Rooms, areas and spaces are volumetric bookkeeping, not geometry.
                if (IsPhantom(e)) { phantoms++; continue; }
                // Bit 1 marks stairs, bit 2 see-through parts and bit 4 windows and curtain panels,
                // which the rain's view ray looks through. The rod test below can add bit 2 after
                // the bounds are known.
                byte pathFlags = 0;
                // The flags are rebuilt for each element and copied into CurrentFlags, which every
                // collision triangle of this element is stamped with.
                if (IsStairCategory(e)) pathFlags |= CollisionSoup.FlagStair;
                if (IsSeeThroughCategory(e)) pathFlags |= CollisionSoup.FlagSeeThrough;
                // CurrentXRay becomes part of the batch key in AppendToBatch, so different x-ray
                // categories never share a batch.
                ctx.CurrentXRay = (byte)XRayCategories.Of(e);
                if (ctx.CurrentXRay == (byte)XRayCategory.Windows) pathFlags |= CollisionSoup.FlagWindow;
                ctx.Collision.CurrentFlags = pathFlags;

                // Lights are taken before the geometry checks, so a fixture whose geometry is
                // later skipped still contributes its light.
                AppendLight(e, xf, ctx);

                GeometryElement ge = null;
                try { ge = e.get_Geometry(geomOptions); }
                catch { }
                // An element with no geometry counts as skipped.
                if (ge == null) { ctx.Result.ElementsSkipped++; continue; }

                // These per-element counters must be reset before GatherFaces, because Affordable
                // and Overbudget accumulate into them and ElementStarted restarts the per-element
                // clock.
                pending.Clear();
                ctx.ElementTriangles = 0;
                ctx.ElementOverflow = false;
                ctx.ElementTimedOut = false;
                ctx.ElementStarted = Stopwatch.GetTimestamp();
                try
                {
                    // Faces are gathered with the link transform already applied, so pending holds
                    // host coordinates.
                    GatherFaces(doc, ge, xf, e, ctx, pending);
                }
                catch (Exception ex)
                {
                    // Any exception discards the whole element. ElementsSkipped is incremented
                    // first, so only the first nine failures are logged.
                    ctx.Result.ElementsSkipped++;
                    if (ctx.Result.ElementsSkipped < 10)
                        Log.Warn("Geometria saltata: " + ex.Message);
                    continue;
                }

                // holdSeconds is read right after gathering, so it measures triangulation time
                // only.
                double holdSeconds = ctx.ElementElapsed;
                // An overflow from Affordable or Overbudget discards the faces already gathered
                // too. Nothing of the element is rendered or collided.
                if (ctx.ElementOverflow)
                {
                    ctx.Result.ElementsSkipped++;
                    Log.Warn("Elemento saltato, " + (ctx.ElementTimedOut ? "troppo lento" : "troppi triangoli")
                        + ": " + Describe(e) + "  " + ctx.ElementTriangles.ToString("N0") + " tri  "
                        + holdSeconds.ToString("0.00") + " s");
                    continue;
                }
                // This 1 s logging threshold is fixed and independent of MaxSecondsPerElement.
                if (holdSeconds >= 1.0)
                    Log.Warn("Elemento lento: " + Describe(e) + "  " + ctx.ElementTriangles.ToString("N0")
                        + " tri  " + holdSeconds.ToString("0.00") + " s");

                // Geometry that triangulated to no usable faces counts as skipped.
                if (pending.Count == 0) { ctx.Result.ElementsSkipped++; continue; }

                // Bound for the whole element: the size gate and the rod test read THIS,
                // not the first face.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                // The bounds start inverted so that the first vertex sets them.
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                int elementTris = 0;
                foreach (FaceMesh fm in pending)
                {
                    // Indices hold three entries per triangle, so their length divided by 3 is the
                    // triangle count.
                    elementTris += fm.Indices.Length / 3;
                    for (int i = 0; i < fm.Vertices.Length; i++)
                    {
                        XYZ p = fm.Vertices[i];
                        if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                        if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
                        if (p.Z < minZ) minZ = p.Z; if (p.Z > maxZ) maxZ = p.Z;
                    }
                }
                // With MinElementSizeMeters at 0.1, an element of 0.05 x 0.05 x 0.05 m has a
                // diagonal of about 0.087 m and is skipped.
                if (absMin > 0)
                {
                    double dx = maxX - minX, dy = maxY - minY, dz = maxZ - minZ;
                    double diag = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (diag < absMin) { ctx.Result.ElementsSkipped++; continue; }
                }

                // A thin-and-long element is a rod, whatever its category says - a tube,
                // a rail, a handle. Decided on the whole element.
                if (IsRodLike(maxX - minX, maxY - minY, maxZ - minZ))
                    ctx.Collision.CurrentFlags |= CollisionSoup.FlagSeeThrough;

                // The element id from the element's own document, so in a link it is that link's
                // id.
                long elementId = e.Id.Value;

                // A door is a dynamic object, not adjacent geometry - it is swung.
                if (IsDoor(e))
                {
                    // The door branch renders and collides every face of the door and does not
                    // test TriangleCap, although its triangles are added to RenderTriangles.
                    AppendDoor(ctx, e, pending, elementId, linkId, minX, minY, minZ, maxX, maxY, maxZ);
                    ctx.Result.ElementsProcessed++;
                    continue;
                }

                // Transparent faces render only on curtain panels, in their own
                // see-through batch.
                bool isGlass = IsCurtainPanel(e);

                // Render.
                foreach (FaceMesh fm in pending)
                {
                    // Transparent faces of other elements are left out of rendering only. The
                    // collision step below still receives every face in pending.
                    if (fm.Transparent && !isGlass) continue;
                    // Only curtain panels reach here with Transparent set, so their transparent
                    // faces go to a glass batch and their opaque faces to a normal one.
                    AppendToBatch(ctx, fm, fm.Transparent);
                    // The cap is checked after each face, so the total can exceed it by the last
                    // face. The remaining faces of this element are not rendered, though its
                    // collision below is still added.
                    if (ctx.RenderTriangles > ctx.TriangleCap)
                    {
                        // CapReached makes the check at the top of the loop return before the next
                        // element, and it also stops CollectLinks.
                        ctx.CapReached = true;
                        ctx.Result.TruncatedByLimit = true;
                        break;
                    }
                }

                // Collision. Collision categories keep every triangle; any other element
                // only while it stays within the small threshold.
                if (IsCollisionCategory(e) || elementTris <= ctx.Options.MaxCollisionTrianglesPerElement)
                {
                    // These elements keep every triangle in collision, including faces that were
                    // not rendered.
                    foreach (FaceMesh fm in pending)
                        AppendToCollision(ctx, fm, elementId, linkId);
                }
                else
                {
                    // An element that still fits a room is better as one box than as none
                    // at all. A wider one keeps its triangles up to the large cap.
                    double dx = maxX - minX, dy = maxY - minY, dz = maxZ - minZ;
                    // With the 2 m default, a 0.6 x 0.6 x 0.9 m chair has a diagonal of about 1.23
                    // m and becomes a 12-triangle box.
                    if (Math.Sqrt(dx * dx + dy * dy + dz * dz) <= AvatarUnits.M(ctx.Options.MaxBoxedElementMeters))
                    {
                        // The box spans the element's whole bounds, so openings inside it become
                        // solid for collision.
                        AppendBoxToCollision(ctx, minX, minY, minZ, maxX, maxY, maxZ, elementId, linkId);
                        ctx.Result.ElementsBoxed++;
                    }
                    else if (elementTris <= ctx.Options.MaxCollisionTrianglesLarge)
                    {
                        // An element wider than the box limit keeps its full collision only up to
                        // MaxCollisionTrianglesLarge triangles.
                        foreach (FaceMesh fm in pending)
                            AppendToCollision(ctx, fm, elementId, linkId);
                    }
                    else
                    {
                        // The element is still rendered, but walkers pass through it.
                        ctx.Result.ElementsNoCollision++;
                    }
                }
                // An element counts as processed here even when the cap cut its render faces
                // short.
                ctx.Result.ElementsProcessed++;
            }

            // The pool is spoken for: nothing left to pick up on a later pass.
            if (scan != null) { scan.Next = total; scan.Done = true; }

            // The count of rooms, areas and spaces is logged once per pass instead of once per
            // element.
            if (phantoms > 0)
                Log.Info("Scene: " + phantoms + " elementi spaziali esclusi"
                    + (linkId == 0 ? " (modello ospite)" : " (link " + linkId + ")"));
        }

        // --- phantom geometry ----------------------------------------------- //
        // Category heuristics: cheap, and good enough.
        private static bool IsPhantom(Element e)
        {
            // Rooms, areas and spaces are caught here by type, and boundary lines and other
            // bookkeeping through the category set below.
            if (e is SpatialElement) return true; // rooms, areas, spaces - volumetric bookkeeping
            try
            {
                // An element without a category is not a phantom.
                if (e.Category == null) return false;
                return PhantomCategories.Contains((int)e.Category.Id.Value);
            }
            catch { return false; }
        }

        // --- doors ------------------------------------------------------------ //
        private static bool IsDoor(Element e)
        {
            // Only the door category itself matches, and an exception counts as not a door.
            try { return e.Category != null && (int)e.Category.Id.Value == (int)BuiltInCategory.OST_Doors; }
            catch { return false; }
        }

        /// <summary>
        /// The door gets its own render batch, carrying its colour and its bounds, and a contiguous
        /// run of collision triangles. A DoorInfo then records where both live, together with the
        /// door's plan orientation and hinge point.
        /// </summary>
        private static void AppendDoor(Context ctx, Element e, List<FaceMesh> faces,
            long elementId, long linkId, double bx0, double by0, double bz0, double bx1, double by1, double bz1)
        {
            // Its own render batch so the viewer can move it independently.
            List<float> pos = new List<float>(1024), nrm = new List<float>(1024);
            List<int> idx = new List<int>(1024);
            int baseVert = 0;
            // This starting colour survives only when no face is opaque. Otherwise each opaque
            // face overwrites it, and the batch takes the colour of the last one.
            byte[] chosen = new byte[] { 168, 134, 96 }; // default door colour
            foreach (FaceMesh fm in faces)
            {
                // Transparent faces such as glazing are left out of the door batch but still enter
                // collision further down.
                if (fm.Transparent) continue;
                chosen = fm.Color;
                for (int i = 0; i < fm.Vertices.Length; i++)
                {
                    XYZ p = fm.Vertices[i], nn = fm.Normals[i];
                    pos.Add((float)p.X); pos.Add((float)p.Y); pos.Add((float)p.Z);
                    nrm.Add((float)nn.X); nrm.Add((float)nn.Y); nrm.Add((float)nn.Z);
                }
                // Each face's indices are local to that face, so they are offset by the vertices
                // already written.
                for (int i = 0; i < fm.Indices.Length; i++) idx.Add(baseVert + fm.Indices[i]);
                baseVert += fm.Vertices.Length;
            }

            int batchIndex = -1;
            // A batch is created only if at least one triangle was kept. Otherwise BatchIndex
            // stays -1 in the DoorInfo.
            if (idx.Count >= 3 * 1)
            {
                RenderBatch b = new RenderBatch
                {
                    Positions = pos.ToArray(), Normals = nrm.ToArray(), Indices = idx.ToArray(),
                    R = chosen[0], G = chosen[1], B = chosen[2], XRay = (byte)XRayCategory.Doors,
                    ElementId = elementId, MinX = bx0, MinY = by0, MinZ = bz0, MaxX = bx1, MaxY = by1, MaxZ = bz1
                };
                ctx.Result.DoorBatches.Add(b);
                // BatchIndex points into DoorBatches, not into Batches.
                batchIndex = ctx.Result.DoorBatches.Count - 1;
                // Door triangles count toward the running total, but this branch does not set
                // CapReached.
                ctx.RenderTriangles += b.TriangleCount;
            }

            // Collision (full - a closed door must block even off the hinge side).
            int colStart = ctx.Collision.Count;
            foreach (FaceMesh fm in faces) AppendToCollision(ctx, fm, elementId, linkId);
            int colCount = ctx.Collision.Count - colStart;

            // Facing/hand orientation and hinge.
            XYZ forward = new XYZ(0, 1, 0), right = new XYZ(1, 0, 0);
            try
            {
                // Only family instances have facing and hand orientations. Other elements keep the
                // +Y forward and +X right defaults.
                FamilyInstance fi = e as FamilyInstance;
                if (fi != null)
                {
                    XYZ f = fi.FacingOrientation, h = fi.HandOrientation;
                    // The vectors are flattened onto the plan before normalising, because the
                    // hinge and the facing are used in X and Y only.
                    if (f != null && f.GetLength() > 1e-6) forward = new XYZ(f.X, f.Y, 0);
                    if (h != null && h.GetLength() > 1e-6) right = new XYZ(h.X, h.Y, 0);
                    if (forward.GetLength() > 1e-6) forward = forward.Normalize();
                    if (right.GetLength() > 1e-6) right = right.Normalize();
                }
            }
            catch { }

            // Width = the box's extent along the hand direction; the hinge sits half a
            // width from the centre, against the hand direction.
            double cx = (bx0 + bx1) * 0.5, cy = (by0 + by1) * 0.5, cz = (bz0 + bz1) * 0.5;
            // The four plan corners of the box are projected onto the hand direction, and the
            // spread of those projections is the width. For a 1 x 0.2 m box with right along +X,
            // the projections are -0.5 and +0.5, so the width is 1 m.
            double minRight = double.MaxValue, maxRight = double.MinValue;
            for (int c = 0; c < 4; c++)
            {
                double cu = (c & 1) == 0 ? bx0 : bx1;
                double cv = (c & 2) == 0 ? by0 : by1;
                double rdot = (cu - cx) * right.X + (cv - cy) * right.Y;
                if (rdot < minRight) minRight = rdot;
                if (rdot > maxRight) maxRight = rdot;
            }
            // The width never drops below 0.4 m, whatever the box gives.
            double width = Math.Max(AvatarUnits.M(0.4), maxRight - minRight);
            // The hinge sits half a width from the centre against the hand direction. In the
            // example above it lands 0.5 m toward -X.
            double hx = cx - right.X * (width * 0.5), hy = cy - right.Y * (width * 0.5);

            ctx.Result.Doors.Add(new DoorInfo
            {
                ElementId = elementId, LinkId = linkId, BatchIndex = batchIndex,
                CollisionStart = colStart, CollisionCount = colCount,
                HingeX = hx, HingeY = hy, FacingX = forward.X, FacingY = forward.Y,
                CenterX = cx, CenterY = cy, CenterZ = cz, Width = width
            });
        }

        // --- curtain panels --------------------------------------------------- //
        private static bool IsCurtainPanel(Element e)
        {
            // Compares the category with the curtain wall panel category, and any exception counts
            // as not a panel.
            try
            {
                if (e.Category == null) return false;
                return (int)e.Category.Id.Value == (int)BuiltInCategory.OST_CurtainWallPanels;
            }
            catch { return false; }
        }

        // --- collision categories ---------------------------------------- //
        // Walls, floors, roofs, ceilings, stairs, ramps, railings, structure and site:
        // the surfaces a walker is stopped by or stands on. Every other category
        // collides only while it stays within the small threshold.
        private static bool IsCollisionCategory(Element e)
        {
            // Membership in CollisionCategories decides whether an element keeps every triangle in
            // collision, whatever its triangle count.
            try
            {
                if (e.Category == null) return false;
                return CollisionCategories.Contains((int)e.Category.Id.Value);
            }
            catch { return false; }
        }

        // --- extracted light sources ---------------------------------- //
        private static void AppendLight(Element e, Transform xf, Context ctx)
        {
            // Adds one point light for each lighting fixture, placed at its location point or,
            // when it has none, at the centre of its bounding box.
            try
            {
                if (e.Category == null) return;
                if ((int)e.Category.Id.Value != (int)BuiltInCategory.OST_LightingFixtures) return;
                // Fixtures beyond the cap are ignored without any log.
                if (ctx.Result.Lights.Count >= MaxSceneLights) return;

                XYZ pos = null;
                LocationPoint loc = e.Location as LocationPoint;
                if (loc != null) pos = loc.Point;
                if (pos == null)
                {
                    // get_BoundingBox(null) returns the model bounding box, not one clipped to a
                    // view.
                    BoundingBoxXYZ bb = e.get_BoundingBox(null);
                    if (bb == null) return;
                    pos = (bb.Min + bb.Max) * 0.5;
                }
                // The position is mapped into host coordinates when the fixture comes from a link.
                if (xf != null && !xf.IsIdentity) pos = xf.OfPoint(pos);

                // A fixture missing either value gets 0 here, and defaults are applied below.
                double lumens = Photometric(e, LumenNames, 0.0);
                double kelvin = Photometric(e, KelvinNames, 0.0);
                // intensity is the square root of lumens / 800, so 3200 lm gives 2 and 200 lm
                // gives 0.5. When no flux is found the intensity is 1.
                double intensity = lumens > 1.0
                    ? Math.Sqrt(lumens / 800.0) // 800 lm ~ a 60 W incandescent, unit intensity
                    : 1.0;
                // The result is kept within 0.4 to 3.0.
                if (intensity < 0.4) intensity = 0.4;
                else if (intensity > 3.0) intensity = 3.0;

                double r, g, b;
                // A temperature outside 1500 to 10000 K, or a missing one, is replaced by 2900 K.
                Kelvin(kelvin >= 1500.0 && kelvin <= 10000.0 ? kelvin : 2900.0, out r, out g, out b);

                // The range is 4 m per unit of intensity, kept within 2.5 to 12 m. Intensity 1
                // gives 4 m, and 3 gives 12 m.
                double range = AvatarUnits.M(Math.Min(12.0, Math.Max(2.5, 4.0 * intensity)));
                ctx.Result.Lights.Add(new SceneLight
                {
                    X = pos.X, Y = pos.Y, Z = pos.Z,
                    R = r * intensity, G = g * intensity, B = b * intensity,
                    Range = range
                });
            }
            catch { }
        }

        /// <summary>
        /// The instance's own parameters are tried first and then those of its type. Only a
        /// positive value counts as found.
        /// </summary>
        private static double Photometric(Element e, string[] names, double fallback)
        {
            double v = Lookup(e, names);
            if (v > 0) return v;
            try
            {
                // Reaching the type goes through GetTypeId, so an element without a type falls
                // through to the fallback.
                Element type = e.Document.GetElement(e.GetTypeId());
                if (type != null) { v = Lookup(type, names); if (v > 0) return v; }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Returns the first positive, finite double parameter whose lower-cased name contains any
        /// of the given substrings, in the order the parameters are enumerated. It returns 0 when
        /// nothing matches.
        /// </summary>
        private static double Lookup(Element e, string[] names)
        {
            try
            {
                foreach (Parameter p in e.Parameters)
                {
                    if (p == null || !p.HasValue || p.StorageType != StorageType.Double) continue;
                    if (p.Definition == null || p.Definition.Name == null) continue;
                    // Names are lower-cased so that the lower-case entries of LumenNames and
                    // KelvinNames match regardless of case.
                    string n = p.Definition.Name.ToLowerInvariant();
                    bool hit = false;
                    for (int i = 0; i < names.Length && !hit; i++) hit = n.Contains(names[i]);
                    if (!hit) continue;
                    // The raw AsDouble value is used with no unit conversion.
                    double v = p.AsDouble();
                    if (!double.IsNaN(v) && !double.IsInfinity(v) && v > 0) return v;
                }
            }
            catch { }
            return 0.0;
        }

        // A common 1000 K - 40 000 K approximation of a blackbody
        // radiator, normalised so the brightest channel is 1.
        private static void Kelvin(double k, out double r, out double g, out double b)
        {
            // t is the temperature in hundreds of kelvin, clamped to 10..400. For 2900 K, t = 29.
            double t = Math.Min(40000.0, Math.Max(1000.0, k)) / 100.0;
            // At t = 29, red is 255.
            r = t <= 66.0 ? 255.0 : 329.698727446 * Math.Pow(t - 60.0, -0.1332047592);
            // At t = 29, green is 99.47 * ln 29 - 161.12, which is about 173.8.
            g = t <= 66.0
                ? 99.4708025861 * Math.Log(t) - 161.1195681661
                : 288.1221695283 * Math.Pow(t - 60.0, -0.0755148492);
            // At t = 29, blue is 138.52 * ln 19 - 305.04, which is about 102.8. For t of 19 and
            // below blue is 0, and from 66 up it is 255.
            b = t >= 66.0 ? 255.0
                : t <= 19.0 ? 0.0
                : 138.5177312231 * Math.Log(t - 10.0) - 305.0447927307;

            // After clamping, the 2900 K example gives about 1.0, 0.68 and 0.40.
            r = Clamp01(r / 255.0);
            g = Clamp01(g / 255.0);
            b = Clamp01(b / 255.0);
            // Dividing by the largest channel makes the brightest one exactly 1. The 0.001 floor
            // keeps the division defined.
            double m = Math.Max(0.001, Math.Max(r, Math.Max(g, b)));
            r /= m; g /= m; b /= m;
        }

        /// <summary>
        /// Limits v to 0..1.
        /// </summary>
        private static double Clamp01(double v) { return v < 0 ? 0 : v > 1 ? 1 : v; }

        // Light-source geometry inside a lighting fixture: identified by its graphics
        // style and left out of the scene.
        private static bool IsLightSource(Document doc, GeometryObject go)
        {
            // Geometry whose graphics style belongs to the lighting fixture source subcategory is
            // identified here so that GatherFaces can leave it out. Any failure counts as not a
            // source.
            try
            {
                ElementId styleId = go.GraphicsStyleId;
                if (styleId == null || styleId == ElementId.InvalidElementId) return false;
                GraphicsStyle style = doc.GetElement(styleId) as GraphicsStyle;
                if (style == null || style.GraphicsStyleCategory == null) return false;
                return (int)style.GraphicsStyleCategory.Id.Value == (int)BuiltInCategory.OST_LightingFixtureSource;
            }
            catch { return false; }
        }

        // --- geometry gathering ------------------------------------------- //
        private static void GatherFaces(Document doc, GeometryElement ge, Transform xf, Element owner,
            Context ctx, List<FaceMesh> into)
        {
            // Walks solids, nested instances and loose meshes, turning each face or mesh into a
            // FaceMesh in host coordinates. Curves and other geometry are ignored. The walk stops
            // at once when the element's triangle budget or per-element clock is exceeded.
            foreach (GeometryObject go in ge)
            {
                // Set by Affordable or Overbudget, possibly during a recursive call for nested
                // instance geometry.
                if (ctx.ElementOverflow) return;
                if (IsLightSource(doc, go)) continue;
                Solid solid = go as Solid;
                if (solid != null)
                {
                    if (solid.Faces.Size == 0) continue;
                    // If reading Volume throws, the solid is processed anyway.
                    try { if (solid.Volume <= 1e-9) continue; } catch { } // zero-volume: unsafe to triangulate
                    foreach (Face face in solid.Faces)
                    {
                        // The per-element clock is checked before each face, so one slow face can
                        // run past the limit before it is noticed.
                        if (Overbudget(ctx)) return;
                        Mesh m = null;
                        // A face that fails to triangulate is skipped, and the rest of the solid
                        // continues.
                        try { m = face.Triangulate(ctx.Options.LevelOfDetail); }
                        catch { }
                        if (m == null) continue;
                        // Affordable adds the mesh's triangles to the element total. A false
                        // return stops gathering, and CollectFrom then discards the element.
                        if (!Affordable(ctx, m)) return;
                        // Colour and transparency come from each face's own material, which can
                        // differ across the faces of one element.
                        byte[] col = ResolveColor(doc, face.MaterialElementId, owner, ctx);
                        bool transp = IsTransparent(doc, face.MaterialElementId, ctx);
                        FaceMesh fm = Convert(m, xf, col, transp);
                        if (fm != null) into.Add(fm);
                    }
                    continue;
                }

                GeometryInstance inst = go as GeometryInstance;
                if (inst != null)
                {
                    GeometryElement instGeom = null;
                    try { instGeom = inst.GetInstanceGeometry(); }
                    catch { }
                    // Instance geometry comes back already placed by the instance, so only the
                    // link transform xf is still applied further down.
                    if (instGeom != null) GatherFaces(doc, instGeom, xf, owner, ctx, into);
                    continue;
                }

                // A loose mesh passes the same clock and budget checks as a face, but it is used
                // as it is, with no triangulation step.
                Mesh meshObj = go as Mesh;
                if (meshObj != null)
                {
                    if (Overbudget(ctx)) return;
                    if (!Affordable(ctx, meshObj)) return;
                    byte[] col = ResolveColor(doc, meshObj.MaterialElementId, owner, ctx);
                    FaceMesh fm = Convert(meshObj, xf, col,
                        IsTransparent(doc, meshObj.MaterialElementId, ctx));
                    if (fm != null) into.Add(fm);
                }
            }
        }

        // A single element explodes into faces. This is the dam on it.
        private static bool Affordable(Context ctx, Mesh m)
        {
            // Adds the mesh's triangles to the element total and reports whether that total still
            // fits MaxTrianglesPerElement.
            int n;
            // A mesh whose count cannot be read is allowed without being counted.
            try { n = m.NumTriangles; }
            catch { return true; }
            // With a cap of 120000, a total of 119000 plus a 2000-triangle mesh gives 121000,
            // which overflows.
            if (ctx.ElementTriangles + n <= ctx.Options.MaxTrianglesPerElement)
            {
                ctx.ElementTriangles += n;
                return true;
            }
            ctx.ElementTriangles += n; // counted anyway, for the log
            ctx.ElementOverflow = true;
            return false;
        }

        // The whole-extraction clock, read from the framework's timestamp counter.
        private static bool Expired(Context ctx)
        {
            // Once TimeUp is set it stays set, which also stops the link loop and prevents Phases
            // B and C from starting.
            if (ctx.TimeUp) return true;
            // A MaxSeconds of 0 or below disables the whole-extraction limit.
            if (ctx.Options.MaxSeconds <= 0) return false;
            if (ctx.Elapsed < ctx.Options.MaxSeconds) return false;
            // Setting TruncatedByLimit tells the model's consumer that the scene is partial.
            ctx.TimeUp = true;
            ctx.Result.TruncatedByLimit = true;
            Log.Warn("Estrazione interrotta dal tetto di tempo: " + ctx.Elapsed.ToString("0.0")
                + " s (tetto " + ctx.Options.MaxSeconds.ToString("0") + " s), " + ctx.RenderTriangles.ToString("N0")
                + " triangoli letti. La scena si apre parziale invece di non aprirsi.");
            return true;
        }

        // Wall clock for one element's processing. A blown triangle budget catches the
        // elements that are huge to DRAW. This one catches the elements that are slow to
        // COMPUTE - a complex extrusion, a nested family - and which therefore cannot
        // announce themselves by how much they produce.
        private static bool Overbudget(Context ctx)
        {
            // A MaxSecondsPerElement of 0 or below disables the per-element clock.
            if (ctx.Options.MaxSecondsPerElement <= 0) return false;
            // With the 1 s default, an element still gathering after one second is flagged here.
            if (ctx.ElementElapsed < ctx.Options.MaxSecondsPerElement) return false;
            ctx.ElementOverflow = true;
            ctx.ElementTimedOut = true;
            return true;
        }

        // Names only, resolved for the warnings: the happy path never pays
        // for them. The id is the one that goes into the bug report.
        private static string Describe(Element e)
        {
            // Each piece is read in its own try so that a failure in one still leaves the others
            // in the text.
            string cat = "?";
            string name = "";
            try { if (e.Category != null) cat = e.Category.Name; }
            catch { }
            try { name = e.Name ?? ""; }
            catch { }
            // The id is appended last and dropped if reading it throws.
            try { return cat + " '" + name + "' id " + e.Id.Value; }
            catch { return cat + " '" + name + "'"; }
        }

        // --- triangulated mesh -> one render face ------------------------- //
        private static FaceMesh Convert(Mesh m, Transform xf, byte[] color, bool transparent)
        {
            // Turns a Revit mesh into a FaceMesh: vertices transformed into host coordinates,
            // degenerate and out-of-range triangles dropped, and per-vertex normals averaged from
            // the adjacent triangles. It returns null when no triangle survives.
            int nv = m.Vertices.Count, nt = m.NumTriangles;
            if (nv < 3 || nt < 1) return null;

            // Skipping the transform for identity avoids one OfPoint call per vertex.
            bool identity = (xf == null) || xf.IsIdentity;
            XYZ[] verts = new XYZ[nv];
            for (int i = 0; i < nv; i++)
            {
                XYZ p = m.Vertices[i];
                verts[i] = identity ? p : xf.OfPoint(p);
            }

            // tris is sized for every triangle and trimmed later to the triangles actually kept.
            int[] tris = new int[nt * 3];
            // One accumulator per vertex collects the unit normals of the triangles that use it.
            double[] accX = new double[nv], accY = new double[nv], accZ = new double[nv];

            int outTris = 0;
            for (int t = 0; t < nt; t++)
            {
                MeshTriangle tri = m.get_Triangle(t);
                int a = (int)tri.get_Index(0);
                int b = (int)tri.get_Index(1);
                int c = (int)tri.get_Index(2);
                // Triangles with indices outside the vertex list are dropped, so the kept indices
                // are always valid.
                if (a < 0 || b < 0 || c < 0 || a >= nv || b >= nv || c >= nv) continue;

                XYZ pa = verts[a], pb = verts[b], pc = verts[c];
                // The cross product's length is twice the triangle's area, which is why a
                // near-zero length marks a degenerate triangle.
                XYZ cr = (pb - pa).CrossProduct(pc - pa);
                double len = cr.GetLength();
                if (len < 1e-12) continue; // degenerate - drop, keeps every kept index in range

                // Normalising first gives every adjacent triangle equal weight in the vertex
                // normal, whatever its size.
                cr = cr / len;
                tris[outTris++] = a;
                tris[outTris++] = b;
                tris[outTris++] = c;

                accX[a] += cr.X; accY[a] += cr.Y; accZ[a] += cr.Z;
                accX[b] += cr.X; accY[b] += cr.Y; accZ[b] += cr.Z;
                accX[c] += cr.X; accY[c] += cr.Y; accZ[c] += cr.Z;
            }

            // outTris counts indices, so a value below 3 means no triangle was kept.
            if (outTris < 3) return null;
            if (outTris != tris.Length) Array.Resize(ref tris, outTris);

            XYZ[] norms = new XYZ[nv];
            double sumX = 0.0, sumY = 0.0;
            for (int i = 0; i < nv; i++)
            {
                // A vertex used only by dropped triangles, or one whose adjacent normals cancel
                // out, gets +Z as its normal.
                double len = Math.Sqrt(accX[i] * accX[i] + accY[i] * accY[i] + accZ[i] * accZ[i]);
                norms[i] = len < 1e-12 ? XYZ.BasisZ : new XYZ(accX[i] / len, accY[i] / len, accZ[i] / len);
                // Cx and Cy average all vertices, including any not referenced by a kept triangle,
                // and ChunkIndex uses them to pick the chunk.
                sumX += verts[i].X;
                sumY += verts[i].Y;
            }

            return new FaceMesh
            {
                Vertices = verts,
                Normals = norms,
                Indices = tris,
                Color = color,
                Transparent = transparent,
                Cx = sumX / nv,
                Cy = sumY / nv
            };
        }

        // --- batch sink ---------------------------------------------------- //
        private static void AppendToBatch(Context ctx, FaceMesh fm, bool glass = false)
        {
            // Snaps the face colour to a palette bucket, possibly creating a new bucket.
            int bucket = ResolveColorBucket(ctx, fm.Color);
            // The whole face goes into the chunk that holds its centroid, even when it crosses a
            // chunk boundary.
            int chunk = ChunkIndex(ctx, fm.Cx, fm.Cy);
            // The key packs the chunk below 65536, the bucket in multiples of 65536, the x-ray
            // category in multiples of 2^24, and glass at bit 32. For x-ray 2, bucket 5 and chunk
            // 40 that is 33554432 + 327680 + 40 = 33882152.
            long key = (glass ? (1L << 32) : 0L) + ctx.CurrentXRay * 16777216L + bucket * 65536L + chunk;

            BatchSink sink;
            if (!ctx.Batches.TryGetValue(key, out sink))
            {
                // The sink takes the bucket's representative colour, not the colour of the face
                // that created it.
                byte[] col = ctx.Colors[bucket];
                sink = new BatchSink { R = col[0], G = col[1], B = col[2], XRay = ctx.CurrentXRay, Glass = glass };
                ctx.Batches[key] = sink;
            }

            // The face's indices are offset by the vertices the sink already holds.
            int baseVert = sink.VertexCount;
            for (int i = 0; i < fm.Vertices.Length; i++)
            {
                XYZ p = fm.Vertices[i], nn = fm.Normals[i];
                sink.Positions.Add((float)p.X); sink.Positions.Add((float)p.Y); sink.Positions.Add((float)p.Z);
                sink.Normals.Add((float)nn.X); sink.Normals.Add((float)nn.Y); sink.Normals.Add((float)nn.Z);
                // Track widens the sink's bounds, which become the batch's bounding box.
                sink.Track(p);
            }
            sink.VertexCount += fm.Vertices.Length;
            for (int i = 0; i < fm.Indices.Length; i++) sink.Indices.Add(baseVert + fm.Indices[i]);

            // RenderTriangles is the running total that CollectFrom compares with TriangleCap.
            ctx.RenderTriangles += fm.Indices.Length / 3;
        }

        // Stairs, runs, landings and ramps: their collision triangles carry the stair flag.
        private static bool IsStairCategory(Element e)
        {
            // True for stairs, runs, landings and ramps. Their collision triangles carry
            // FlagStair.
            try
            {
                if (e == null || e.Category == null) return false;
                int c = (int)e.Category.Id.Value;
                return c == (int)BuiltInCategory.OST_Stairs
                    || c == (int)BuiltInCategory.OST_StairsRuns
                    || c == (int)BuiltInCategory.OST_StairsLandings
                    || c == (int)BuiltInCategory.OST_Ramps;
            }
            catch { return false; }
        }

        // Collision is fed separately from the render batches.
        private static void AppendToCollision(Context ctx, FaceMesh fm, long elementId, long linkId)
        {
            // Each triangle is copied by value into the sink and stamped with the sink's
            // CurrentFlags, which the caller set for this element. The i + 2 bound ignores a
            // trailing partial triple.
            for (int i = 0; i + 2 < fm.Indices.Length; i += 3)
                ctx.Collision.Add(fm.Vertices[fm.Indices[i]], fm.Vertices[fm.Indices[i + 1]],
                                  fm.Vertices[fm.Indices[i + 2]], elementId, linkId);
        }

        private static void AppendBoxToCollision(Context ctx, double x0, double y0, double z0,
            double x1, double y1, double z1, long elementId, long linkId)
        {
            // a to d are the bottom corners taken around from the minimum corner, and e to h the
            // top corners directly above them.
            XYZ a = new XYZ(x0, y0, z0), b = new XYZ(x1, y0, z0), c = new XYZ(x1, y1, z0), d = new XYZ(x0, y1, z0);
            XYZ e = new XYZ(x0, y0, z1), f = new XYZ(x1, y0, z1), g = new XYZ(x1, y1, z1), h = new XYZ(x0, y1, z1);
            // Six quads of two triangles each, so a box adds 12 triangles to collision.
            Quad(ctx, a, d, c, b, elementId, linkId); // bottom
            Quad(ctx, e, f, g, h, elementId, linkId); // top
            Quad(ctx, a, b, f, e, elementId, linkId);
            Quad(ctx, d, h, g, c, elementId, linkId);
            Quad(ctx, a, e, h, d, elementId, linkId);
            Quad(ctx, b, c, g, f, elementId, linkId);
        }

        private static void Quad(Context ctx, XYZ a, XYZ b, XYZ c, XYZ d, long elementId, long linkId)
        {
            // The quad is split along its a to c diagonal.
            ctx.Collision.Add(a, b, c, elementId, linkId);
            ctx.Collision.Add(a, c, d, elementId, linkId);
        }

        // --- chunking ------------------------------------------------------ //
        private static int ChunkIndex(Context ctx, double x, double y)
        {
            // Casting to int truncates, so a coordinate inside the grid lands in the chunk that
            // contains it.
            int cx = (int)((x - ctx.OriginX) / ctx.ChunkSize);
            int cy = (int)((y - ctx.OriginY) / ctx.ChunkSize);
            // Coordinates outside the grid are clamped into the border row or column instead of
            // being rejected.
            if (cx < 0) cx = 0; else if (cx >= ctx.ChunksPerSide) cx = ctx.ChunksPerSide - 1;
            if (cy < 0) cy = 0; else if (cy >= ctx.ChunksPerSide) cy = ctx.ChunksPerSide - 1;
            // Chunks are numbered row by row: in a 9-wide grid, column 4 of row 2 is 2 * 9 + 4 =
            // 22.
            return cy * ctx.ChunksPerSide + cx;
        }

        // --- colors ---------------------------------------------------------- //
        private static readonly byte[] DefaultColor = new byte[] { 214, 211, 205 }; // building grey

        // Category fallback colors, used when a face's material has no valid color.
        private static readonly Dictionary<int, byte[]> CategoryPalette = new Dictionary<int, byte[]>
        {
            { (int)BuiltInCategory.OST_Walls, new byte[] { 226, 223, 216 } },
            { (int)BuiltInCategory.OST_Floors, new byte[] { 198, 192, 182 } },
            { (int)BuiltInCategory.OST_Ceilings, new byte[] { 238, 238, 236 } },
            { (int)BuiltInCategory.OST_Roofs, new byte[] { 150, 142, 130 } },
            { (int)BuiltInCategory.OST_Stairs, new byte[] { 176, 170, 160 } },
            { (int)BuiltInCategory.OST_StairsRuns, new byte[] { 176, 170, 160 } },
            { (int)BuiltInCategory.OST_StairsLandings, new byte[] { 176, 170, 160 } },
            { (int)BuiltInCategory.OST_StairsRailing, new byte[] { 120, 124, 130 } },
            { (int)BuiltInCategory.OST_Doors, new byte[] { 168, 134, 96 } },
            { (int)BuiltInCategory.OST_Windows, new byte[] { 190, 205, 214 } },
            { (int)BuiltInCategory.OST_Columns, new byte[] { 208, 204, 196 } },
            { (int)BuiltInCategory.OST_StructuralColumns, new byte[] { 172, 172, 176 } },
            { (int)BuiltInCategory.OST_StructuralFraming, new byte[] { 164, 164, 170 } },
            { (int)BuiltInCategory.OST_Furniture, new byte[] { 156, 132, 110 } },
            { (int)BuiltInCategory.OST_Casework, new byte[] { 164, 140, 116 } },
            { (int)BuiltInCategory.OST_PlumbingFixtures, new byte[] { 236, 238, 240 } },
            { (int)BuiltInCategory.OST_CurtainWallPanels, new byte[] { 190, 205, 214 } },
            { (int)BuiltInCategory.OST_CurtainWallMullions, new byte[] { 96, 100, 106 } },
        };

        // Categories whose every triangle goes into collision.
        private static readonly HashSet<int> CollisionCategories = new HashSet<int>
        {
            (int)BuiltInCategory.OST_Walls,
            (int)BuiltInCategory.OST_Floors,
            (int)BuiltInCategory.OST_Roofs,
            (int)BuiltInCategory.OST_Ceilings,
            (int)BuiltInCategory.OST_Stairs,
            (int)BuiltInCategory.OST_StairsRuns,
            (int)BuiltInCategory.OST_StairsLandings,
            (int)BuiltInCategory.OST_Ramps,
            (int)BuiltInCategory.OST_StairsRailing,
            -2000175, // railing parts
            -2000947,
            -2000946,
            -2000948,
            -2000949,
            (int)BuiltInCategory.OST_Columns,
            (int)BuiltInCategory.OST_StructuralColumns,
            (int)BuiltInCategory.OST_StructuralFraming,
            (int)BuiltInCategory.OST_StructuralFoundation,
            (int)BuiltInCategory.OST_CurtainWallPanels,
            (int)BuiltInCategory.OST_CurtainWallMullions,
            (int)BuiltInCategory.OST_Mass,
            (int)BuiltInCategory.OST_Topography,
            -2001079,
            -2001263,
            (int)BuiltInCategory.OST_Site,
            (int)BuiltInCategory.OST_Roads,
        };

        // Thin parts the player can see through: railings and mullions.
        private static readonly HashSet<int> SeeThroughCategories = new HashSet<int>
        {
            (int)BuiltInCategory.OST_StairsRailing,
            -2000175, // railing parts
            -2000947,
            -2000946,
            -2000948,
            -2000949,
            (int)BuiltInCategory.OST_CurtainWallMullions,
        };

        // Rooms, spaces, areas and their boundary lines: bookkeeping, never walking surfaces.
        private static readonly HashSet<int> PhantomCategories = new HashSet<int>
        {
            (int)BuiltInCategory.OST_Rooms,
            (int)BuiltInCategory.OST_MEPSpaces,
            (int)BuiltInCategory.OST_Areas,
            (int)BuiltInCategory.OST_RoomSeparationLines,
            -2000079,
        };

        /// <summary>
        /// Lower-case substrings in English and Italian, matched against lower-cased parameter
        /// names.
        /// </summary>
        private static readonly string[] LumenNames = new string[] { "luminous flux", "flusso luminoso", "initial intensity", "lumen" };
        /// <summary>
        /// A name that merely contains "kelvin" also matches.
        /// </summary>
        private static readonly string[] KelvinNames = new string[] { "color temperature", "colour temperature", "temperatura di colore", "kelvin" };

        /// <summary>
        /// Returns the index of the nearest bucket by squared RGB distance. A new bucket is added
        /// when none exists yet, or when the nearest is farther than 26 and there are fewer than 32
        /// buckets. Once 32 exist, every colour goes to its nearest bucket, however far away it is.
        /// </summary>
        private static int ResolveColorBucket(Context ctx, byte[] color)
        {
            int best = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < ctx.Colors.Count; i++)
            {
                byte[] c = ctx.Colors[i];
                double dr = c[0] - color[0], dg = c[1] - color[1], db = c[2] - color[2];
                double d = dr * dr + dg * dg + db * db;
                if (d < bestDist) { bestDist = d; best = i; }
            }
            if (best < 0 || (bestDist > ColorMergeThresholdSquared && ctx.Colors.Count < MaxColorBuckets))
            {
                // The first colour that opens a bucket becomes its representative, and it is never
                // averaged with later colours.
                ctx.Colors.Add(color);
                return ctx.Colors.Count - 1;
            }
            return best;
        }

        // Geometry is resolved through its MaterialElementId; the material's authored
        // color identifies the surface on screen. Texture images are not resolved back
        // to pixels - the owning category color stands in for them.
        private static byte[] ResolveColor(Document doc, ElementId materialId, Element owner, Context ctx)
        {
            // Material colours are cached by material id in ctx.MaterialColors, including the
            // category fallback used when a material has no valid colour. Later elements that
            // share that material therefore get the first owner's category colour.
            try
            {
                if (materialId != null && materialId != ElementId.InvalidElementId)
                {
                    long id = materialId.Value;
                    byte[] cached;
                    // A cache hit skips the document lookup.
                    if (ctx.MaterialColors.TryGetValue(id, out cached)) return cached;

                    // An id that does not resolve to a Material is not cached, and it falls
                    // through to the owner's category colour.
                    Material mat = doc.GetElement(materialId) as Material;
                    if (mat != null)
                    {
                        Color c = mat.Color;
                        byte[] result = c != null && c.IsValid
                            ? new byte[] { c.Red, c.Green, c.Blue }
                            : CategoryColor(owner);
                        ctx.MaterialColors[id] = result;
                        return result;
                    }
                }
            }
            catch { }
            // Reached when there is no material id, when the id is not a material, or when
            // something threw.
            return CategoryColor(owner);
        }

        /// <summary>
        /// Tries the fixed CategoryPalette first, then the colour of the category's own material,
        /// then DefaultColor.
        /// </summary>
        private static byte[] CategoryColor(Element owner)
        {
            try
            {
                if (owner != null && owner.Category != null)
                {
                    byte[] c;
                    int cat = (int)owner.Category.Id.Value;
                    // The returned array is the palette's own instance, shared by every face that
                    // uses it.
                    if (CategoryPalette.TryGetValue(cat, out c)) return c;
                    Material catMat = owner.Category.Material;
                    if (catMat != null && catMat.Color != null && catMat.Color.IsValid)
                        return new byte[] { catMat.Color.Red, catMat.Color.Green, catMat.Color.Blue };
                }
            }
            catch { }
            return DefaultColor;
        }

        private static bool IsTransparent(Document doc, ElementId materialId, Context ctx)
        {
            try
            {
                // Faces without a material are opaque.
                if (materialId == null || materialId == ElementId.InvalidElementId) return false;
                long id = materialId.Value;
                bool cached;
                // Results are cached per material id, including false, so each material is read
                // once per build.
                if (ctx.MaterialTransparency.TryGetValue(id, out cached)) return cached;

                Material mat = doc.GetElement(materialId) as Material;
                // A material id that does not resolve to a Material is treated as opaque.
                bool transp = mat != null && mat.Transparency >= ctx.Options.TransparencyThreshold;
                ctx.MaterialTransparency[id] = transp;
                return transp;
            }
            catch { return false; }
        }

        // --- mutable build state, discarded when Build returns ------------ //
        private sealed class Context
        {
            /// <summary>
            /// Options holds the settings the caller passed, or defaults when none were given.
            /// </summary>
            public BuildOptions Options;
            /// <summary>
            /// Result is the model that Build returns. Door batches, lights and the counters are
            /// written into it directly during the walk.
            /// </summary>
            public SceneModel Result;

            /// <summary>
            /// OriginX and OriginY are the plan position of the grid's lower-left corner, in
            /// internal units.
            /// </summary>
            public double OriginX, OriginY;
            /// <summary>
            /// ChunkSize is the side of one chunk in internal units.
            /// </summary>
            public double ChunkSize;
            /// <summary>
            /// ChunksPerSide is the grid's width and height in chunks, from 1 to 64.
            /// </summary>
            public int ChunksPerSide;
            /// <summary>
            /// Running render total across every phase, door triangles included.
            /// </summary>
            public int RenderTriangles;
            /// <summary>
            /// The cap for the current phase, reassigned by Build before each phase.
            /// </summary>
            public int TriangleCap;
            /// <summary>
            /// Set by CollectFrom when the cap is exceeded, and reset by Build between phases.
            /// </summary>
            public bool CapReached;
            /// <summary>
            /// Triangles gathered for the current element, counted even when the element overflows.
            /// </summary>
            public int ElementTriangles;
            /// <summary>
            /// Set by Affordable or Overbudget, and it causes the current element to be discarded.
            /// </summary>
            public bool ElementOverflow;
            /// <summary>
            /// Distinguishes a slow element from one with too many triangles in the skip log.
            /// </summary>
            public bool ElementTimedOut;
            /// <summary>
            /// Timestamp taken just before each element's GatherFaces.
            /// </summary>
            public long ElementStarted;
            // Timestamp at the start of the extraction.
            public long Started;
            /// <summary>
            /// TimeUp stays set once Expired sees the limit passed.
            /// </summary>
            public bool TimeUp;
            /// <summary>
            /// Shared by the host and every link, so collision triangles from all models end up in
            /// one list.
            /// </summary>
            public CollisionSink Collision = new CollisionSink();
            /// <summary>
            /// Keyed by the packed value built in AppendToBatch.
            /// </summary>
            public Dictionary<long, BatchSink> Batches = new Dictionary<long, BatchSink>();
            /// <summary>
            /// Bucket representatives, where the bucket number is the index in this list.
            /// </summary>
            public List<byte[]> Colors = new List<byte[]>();
            /// <summary>
            /// Caches keyed by material id. They span the host and the links, since ids are only
            /// looked up as long values.
            /// </summary>
            public Dictionary<long, byte[]> MaterialColors = new Dictionary<long, byte[]>();
            public Dictionary<long, bool> MaterialTransparency = new Dictionary<long, bool>();
            /// <summary>
            /// The x-ray category of the element being processed, set in CollectFrom before its
            /// faces are appended.
            /// </summary>
            public byte CurrentXRay;

            /// <summary>
            /// Seconds since Started, from raw Stopwatch ticks.
            /// </summary>
            public double Elapsed { get { return (double)(Stopwatch.GetTimestamp() - Started) / Stopwatch.Frequency; } }
            public double ElementElapsed { get { return (double)(Stopwatch.GetTimestamp() - ElementStarted) / Stopwatch.Frequency; } }

            // "280 / 612 elements", across both model levels. 0..1.
            public Action<double, string> Progress;
            /// <summary>
            /// The slice of the overall 0..1 progress given to the current pass.
            /// </summary>
            public double PhaseFrom, PhaseTo;
            /// <summary>
            /// Any exception thrown by the callback is swallowed, so a faulty progress handler
            /// cannot end the build.
            /// </summary>
            public void Report(double fraction, string label)
            {
                Action<double, string> p = Progress;
                if (p == null) return;
                try { p(fraction, label); }
                catch { }
            }

            // One model's worth of progress, already contained inside this model's window.
            public void ReportPhase(double withinPhase, string label)
            {
                if (withinPhase < 0) withinPhase = 0; else if (withinPhase > 1) withinPhase = 1;
                // With PhaseFrom 0.72 and PhaseTo 0.88, halfway through the phase reports 0.80.
                Report(PhaseFrom + (PhaseTo - PhaseFrom) * withinPhase, label);
            }
        }

        /// <summary>
        /// One triangulated face or mesh, already in host coordinates, waiting in CollectFrom until
        /// the element is accepted.
        /// </summary>
        private sealed class FaceMesh
        {
            /// <summary>
            /// One entry per mesh vertex, including vertices no kept triangle uses.
            /// </summary>
            public XYZ[] Vertices;
            /// <summary>
            /// Same length as Vertices, and each normal is unit length.
            /// </summary>
            public XYZ[] Normals;
            /// <summary>
            /// Three indices per triangle, all within Vertices.
            /// </summary>
            public int[] Indices;
            /// <summary>
            /// The array can be the same instance held by the material cache, the category palette
            /// or the bucket list.
            /// </summary>
            public byte[] Color;
            public bool Transparent;
            /// <summary>
            /// The mean plan position of the vertices, used to choose the chunk.
            /// </summary>
            public double Cx, Cy;
        }

        // Positions, Normals and Indices grow by Add and are frozen into arrays by Finalise.
        private sealed class BatchSink
        {
            /// <summary>
            /// Three floats per vertex, in the same order as Normals.
            /// </summary>
            public readonly List<float> Positions = new List<float>(4096);
            public readonly List<float> Normals = new List<float>(4096);
            /// <summary>
            /// Indices are global within the sink, offset when each face is appended.
            /// </summary>
            public readonly List<int> Indices = new List<int>(4096);
            public byte R, G, B, XRay;
            public bool Glass;
            /// <summary>
            /// Kept equal to Positions.Count / 3, and used as the offset for the next face's
            /// indices.
            /// </summary>
            public int VertexCount;
            /// <summary>
            /// Bounds start inverted, so the first Track call sets them.
            /// </summary>
            public double MinX = double.MaxValue, MinY = double.MaxValue, MinZ = double.MaxValue;
            public double MaxX = double.MinValue, MaxY = double.MinValue, MaxZ = double.MinValue;

            public void Track(XYZ p)
            {
                if (p.X < MinX) MinX = p.X; if (p.X > MaxX) MaxX = p.X;
                if (p.Y < MinY) MinY = p.Y; if (p.Y > MaxY) MaxY = p.Y;
                if (p.Z < MinZ) MinZ = p.Z; if (p.Z > MaxZ) MaxZ = p.Z;
            }
        }

        // One per extraction, shared by the host walk and every link.
        private sealed class CollisionSink
        {
            /// <summary>
            /// Nine floats per triangle, three vertices of three coordinates each.
            /// </summary>
            public readonly List<float> V = new List<float>(262144);
            /// <summary>
            /// E, L and F hold one entry per triangle, at the same index as the triangle's vertices
            /// in V.
            /// </summary>
            public readonly List<long> E = new List<long>(32768);
            public readonly List<long> L = new List<long>(32768);
            public readonly List<byte> F = new List<byte>(32768);
            /// <summary>
            /// The number of triangles added, which equals E.Count.
            /// </summary>
            public int Count;
            // Path kind bits OR'd onto every triangle tagged until the next element.
            public byte CurrentFlags;
            /// <summary>
            /// Bounds over every collision vertex. They stay inverted while the sink is empty,
            /// which is why Finalise tests Count before copying them.
            /// </summary>
            public double MinX = double.MaxValue, MinY = double.MaxValue, MinZ = double.MaxValue;
            public double MaxX = double.MinValue, MaxY = double.MinValue, MaxZ = double.MinValue;

            /// <summary>
            /// Stores one triangle with its element id, its link id (0 for the host) and the flags
            /// current at the time of the call.
            /// </summary>
            public void Add(XYZ a, XYZ b, XYZ c, long elementId, long linkId)
            {
                V.Add((float)a.X); V.Add((float)a.Y); V.Add((float)a.Z);
                V.Add((float)b.X); V.Add((float)b.Y); V.Add((float)b.Z);
                V.Add((float)c.X); V.Add((float)c.Y); V.Add((float)c.Z);
                E.Add(elementId); L.Add(linkId); F.Add(CurrentFlags);
                Count++;
                // The bounds are widened by all three vertices after they are stored.
                Track(a); Track(b); Track(c);
            }

            /// <summary>
            /// Widens the sink's bounds to include p, one axis at a time.
            /// </summary>
            private void Track(XYZ p)
            {
                if (p.X < MinX) MinX = p.X; if (p.X > MaxX) MaxX = p.X;
                if (p.Y < MinY) MinY = p.Y; if (p.Y > MaxY) MaxY = p.Y;
                if (p.Z < MinZ) MinZ = p.Z; if (p.Z > MaxZ) MaxZ = p.Z;
            }
        }
    }
}
