/*
 * Pulls solids out of Revit elements and turns them into box solids and axis-aligned bounds for
 * intersection work. GetBwicSolids drives the main path: it calls GetSolids first with the
 * visible-only options and then with the all-geometry options, and keeps a result only when
 * GeometryAgreesWithBoundingBox finds its centre near the element's native bounding box. When
 * neither result agrees, it synthesises a box with CreateSolidFromBoundingBox.
 * ComputeCombinedBoundingBox, CreateProbeSolid and GetWorldAabbOf all take the min and max over
 * the eight corners that GetWorldCorners yields. Lengths are in Revit's internal feet, with
 * millimetre conversions used for the agreement floor and for diagnostic text.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DalviRo.BWICExtractor.Core
{
    /// <summary>
    /// Revit geometry helpers: solid extraction, world-space AABBs and a bounding-box
    /// fallback volume.
    /// </summary>
    internal static class GeometryHelper
    {
        /// <summary>Minimum solid volume (cubic feet) considered real geometry.</summary>
        public const double VolumeTolerance = 1.0e-6;

        /// <summary>
        /// Shared, immutable-by-use options for every visible-only extraction; Fine detail asks for
        /// the most detailed representation, and references are skipped because only volumes and
        /// bounds are needed.
        /// </summary>
        private static readonly Options VisibleGeometryOptions = new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Fine
        };

        /// <summary>
        /// Same settings as the visible options except that non-visible objects are included, so
        /// this pass can return void or hidden family solids as well as the visible ones.
        /// </summary>
        private static readonly Options AllGeometryOptions = new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = true,
            DetailLevel = ViewDetailLevel.Fine
        };

        /// <summary>Extract positive-volume solids from an element, walking nested instances.</summary>
        public static List<Solid> GetSolids(Element element, bool includeNonVisible = false)
        {
            List<Solid> solids = new List<Solid>();

            // The choice of options is the only difference between the two extraction passes made
            // by GetBwicSolids.
            Options options = includeNonVisible ? AllGeometryOptions : VisibleGeometryOptions;
            GeometryElement geometry = null;
            try
            {
                // Any exception from geometry retrieval is swallowed, so a failing element yields
                // an empty list rather than an error.
                geometry = element.get_Geometry(options);
            }
            catch
            {
            }

            if (geometry != null)
            {
                // Identity is the starting transform, so at this level solids are added exactly as
                // Revit returns them.
                CollectSolids(geometry, Transform.Identity, solids);
            }

            return solids;
        }

        private static void CollectSolids(GeometryElement geomElement, Transform transform, List<Solid> solids)
        {
            foreach (GeometryObject geomObject in geomElement)
            {
                if (geomObject is Solid solid)
                {
                    // Solids at or below the 1e-6 cubic-foot tolerance, or with no faces, are
                    // dropped, which filters out empty placeholder solids that Revit often emits.
                    if (solid.Volume > VolumeTolerance && solid.Faces.Size > 0)
                    {
                        // CreateTransformed returns a new solid, so a non-identity transform never
                        // mutates the caller's geometry.
                        solids.Add(transform.IsIdentity ? solid : SolidUtils.CreateTransformed(solid, transform));
                    }
                }
                else if (geomObject is GeometryInstance instance)
                {
                    GeometryElement instanceGeometry = null;
                    try
                    {
                        // GetInstanceGeometry returns the instance's geometry already placed in
                        // model coordinates, which is why the recursion below passes the same
                        // transform rather than composing the instance's own.
                        instanceGeometry = instance.GetInstanceGeometry();
                    }
                    catch
                    {
                    }

                    if (instanceGeometry != null)
                    {
                        // Recursion handles nested family instances to any depth; a failed or null
                        // instance is skipped and does not stop the scan of siblings.
                        CollectSolids(instanceGeometry, transform, solids);
                    }
                }
            }
        }

        #region Probe solid fallback

        /// <summary>
        /// Get an element's solids for intersection work.
        ///
        /// Visible solids are preferred, then non-visible solids, as long as they agree with
        /// the element's native bounding box. When no solid agrees, a <b>bounding-box solid</b>
        /// built from the native box is substituted.
        /// </summary>
        public static List<Solid> GetBwicSolids(Element element, out string strategyUsed)
        {
            // Passing null asks for the model-space box; it may be null, which makes the agreement
            // test pass trivially and disables the box fallback.
            BoundingBoxXYZ nativeBox = element.get_BoundingBox(null);

            // Preferred: visible solids must AGREE with the native bounding box.
            List<Solid> solids = GetSolids(element);
            if (solids.Count > 0 && GeometryAgreesWithBoundingBox(solids, nativeBox))
            {
                strategyUsed = "visible solids";
                return solids;
            }

            // Fallback 1: non-visible (void/family) solids.
            bool hadNonAgreeingSolids = solids.Count > 0;
            // The all-geometry pass returns visible solids too, so this list is a superset of the
            // first and may be rejected for the same reason.
            solids = GetSolids(element, includeNonVisible: true);
            if (solids.Count > 0 && GeometryAgreesWithBoundingBox(solids, nativeBox))
            {
                strategyUsed = "void/non-visible solids";
                return solids;
            }

            // Fallback 2: synthesise a solid from the element's bounding box.
            if (nativeBox != null && CreateSolidFromBoundingBox(nativeBox) is Solid boxSolid)
            {
                // The label only records whether the visible pass found solids; the second pass's
                // outcome does not affect it.
                strategyUsed = hadNonAgreeingSolids
                    ? "bounding box fallback (extracted solids were misplaced)"
                    : "bounding box fallback";
                return new List<Solid> { boxSolid };
            }

            // Callers get an empty list, never null, when all three strategies fail.
            strategyUsed = "no geometry found";
            return new List<Solid>();
        }

        /// <summary>
        /// True when a set of solids agrees with the element's native bounding box, by combined
        /// centre distance.
        ///
        /// The agreement distance scales with the element's own size: the box diagonal, never
        /// less than 500 mm.
        /// </summary>
        private static bool GeometryAgreesWithBoundingBox(IReadOnlyList<Solid> solids, BoundingBoxXYZ nativeBox)
        {
            if (nativeBox == null)
            {
                // With no native box to compare against, any non-empty solid set is accepted as
                // is.
                return true; // nothing to compare against
            }

            // The combined box is world-aligned with an identity transform, so its Min and Max are
            // used directly below.
            BoundingBoxXYZ geomBox = ComputeCombinedBoundingBox(solids);
            if (geomBox == null)
            {
                return false;
            }

            Transform t = nativeBox.Transform;
            // The native box may carry a transform, so its corners are mapped to world space
            // before averaging.
            XYZ nativeCentre = (t.OfPoint(nativeBox.Min) + t.OfPoint(nativeBox.Max)) * 0.5;
            XYZ geomCentre = (geomBox.Min + geomBox.Max) * 0.5;
            double nativeDiag = t.OfPoint(nativeBox.Max).DistanceTo(t.OfPoint(nativeBox.Min));
            // Example: a 1 ft cube has a diagonal of about 1.732 ft, which beats the 500 mm floor
            // of about 1.640 ft; a 100 mm cube's diagonal of 173 mm falls back to the 1.640 ft
            // floor.
            double thresholdFeet = System.Math.Max(nativeDiag, MmToFeet(500.0));
            // Only centre distance is compared, so solids of the wrong size but the right centre
            // still count as agreeing.
            return nativeCentre.DistanceTo(geomCentre) <= thresholdFeet;
        }

        #endregion

        #region Geometry construction

        /// <summary>
        /// Create a solid from a BoundingBoxXYZ (axis-aligned in the box's local frame),
        /// optionally inflated to probe outwards from each face.
        /// </summary>
        public static Solid CreateSolidFromBoundingBox(BoundingBoxXYZ bbox, double inflateFeet = 0.0)
        {
            try
            {
                Transform localToWorld = bbox.Transform;
                XYZ min = bbox.Min;
                XYZ max = bbox.Max;

                // The four base corners sit at the bottom face in the box's local frame, each
                // pushed outward by the inflation before mapping to world.
                XYZ a = localToWorld.OfPoint(new XYZ(min.X - inflateFeet, min.Y - inflateFeet, min.Z - inflateFeet));
                XYZ b = localToWorld.OfPoint(new XYZ(max.X + inflateFeet, min.Y - inflateFeet, min.Z - inflateFeet));
                XYZ c = localToWorld.OfPoint(new XYZ(max.X + inflateFeet, max.Y + inflateFeet, min.Z - inflateFeet));
                XYZ d = localToWorld.OfPoint(new XYZ(min.X - inflateFeet, max.Y + inflateFeet, min.Z - inflateFeet));

                // Example: local Min (0,0,0), Max (2,1,3) and an inflation of 0.5 give a base
                // rectangle from (-0.5,-0.5) to (2.5,1.5) at z = -0.5 and a height of 4.
                double height = (max.Z - min.Z) + 2.0 * inflateFeet;
                if (height <= VolumeTolerance)
                {
                    // A flat or negative-height box yields null instead of a degenerate extrusion.
                    return null;
                }

                CurveLoop baseLoop = CurveLoop.Create(new List<Curve>
                {
                    Line.CreateBound(a, b),
                    Line.CreateBound(b, c),
                    Line.CreateBound(c, d),
                    Line.CreateBound(d, a)
                });

                // Extruding along the frame's Z axis from the base keeps a rotated box rotated
                // instead of snapping it to world axes.
                XYZ direction = localToWorld.BasisZ.Normalize();
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { baseLoop }, direction, height);
            }
            catch
            {
                // Any exception from building lines, the loop or the extrusion becomes null, so
                // callers must test the result.
                return null;
            }
        }

        /// <summary>
        /// World-space axis-aligned bounds of a set of solids, optionally inflated.
        /// </summary>
        public static BoundingBoxXYZ ComputeCombinedBoundingBox(IReadOnlyList<Solid> solids, double inflateFeet = 0.0)
        {
            // Starting from MaxValue and MinValue lets the first corner set every bound; the any
            // flag catches the case where every solid's box throws.
            if (solids.Count == 0)
            {
                return null;
            }

            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;

            foreach (Solid solid in solids)
            {
                BoundingBoxXYZ box;
                try
                {
                    box = solid.GetBoundingBox();
                }
                catch
                {
                    continue;
                }

                // Each solid's box may carry its own transform, so all eight transformed corners
                // are needed to enclose it in world axes.
                foreach (XYZ corner in GetWorldCorners(box))
                {
                    any = true;
                    minX = System.Math.Min(minX, corner.X);
                    maxX = System.Math.Max(maxX, corner.X);
                    minY = System.Math.Min(minY, corner.Y);
                    maxY = System.Math.Max(maxY, corner.Y);
                    minZ = System.Math.Min(minZ, corner.Z);
                    maxZ = System.Math.Max(maxZ, corner.Z);
                }
            }

            if (!any)
            {
                return null;
            }

            // Inflation is applied once to the union, not per solid; the new box keeps the default
            // identity transform.
            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX - inflateFeet, minY - inflateFeet, minZ - inflateFeet),
                Max = new XYZ(maxX + inflateFeet, maxY + inflateFeet, maxZ + inflateFeet)
            };
        }

        /// <summary>
        /// Build a box that covers a set of world-space solids, expressed in the given frame.
        /// The frame's inverse carries the solids' corners into that frame, so the emitted box
        /// solid is aligned with it.
        /// </summary>
        public static Solid CreateProbeSolid(IReadOnlyList<Solid> solids, Transform frame, double inflateFeet)
        {
            if (solids.Count == 0)
            {
                return null;
            }

            // The inverse maps world points into the frame's local coordinates, so the min and max
            // below are measured along the frame's axes.
            Transform toFrame = frame.Inverse;

            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;

            foreach (Solid solid in solids)
            {
                BoundingBoxXYZ box;
                try
                {
                    box = solid.GetBoundingBox();
                }
                catch
                {
                    continue;
                }

                foreach (XYZ corner in GetWorldCorners(box))
                {
                    XYZ local = toFrame.OfPoint(corner);
                    any = true;
                    minX = System.Math.Min(minX, local.X);
                    maxX = System.Math.Max(maxX, local.X);
                    minY = System.Math.Min(minY, local.Y);
                    maxY = System.Math.Max(maxY, local.Y);
                    minZ = System.Math.Min(minZ, local.Z);
                    maxZ = System.Math.Max(maxZ, local.Z);
                }
            }

            if (!any)
            {
                return null;
            }

            // Setting Transform to the frame makes CreateSolidFromBoundingBox map the local
            // corners back to world space and extrude along the frame's Z.
            var localBox = new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ),
                Transform = frame
            };

            // Inflation is added here in the frame's local axes, so it pushes out every face of
            // the aligned box; a null result can also come from a zero-height span.
            return CreateSolidFromBoundingBox(localBox, inflateFeet);
        }

        /// <summary>Axis-aligned world bounds of a solid, if it has geometry.</summary>
        public static (XYZ min, XYZ max)? GetWorldAabb(Solid solid)
        {
            BoundingBoxXYZ box;
            try
            {
                box = solid.GetBoundingBox();
            }
            catch
            {
                return null;
            }

            // A solid whose box cannot be read gives null, as does a box with no corners.
            return GetWorldAabbOf(box);
        }

        /// <summary>Axis-aligned world bounds of a bounding box, honouring its transform.</summary>
        public static (XYZ min, XYZ max)? GetWorldAabbOf(BoundingBoxXYZ box)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;

            // For a rotated box the world AABB is larger than the box; for example, a 2 by 2
            // square turned 45 degrees gives a span of about 2.83 on each axis.
            foreach (XYZ corner in GetWorldCorners(box))
            {
                any = true;
                minX = System.Math.Min(minX, corner.X);
                minY = System.Math.Min(minY, corner.Y);
                minZ = System.Math.Min(minZ, corner.Z);
                maxX = System.Math.Max(maxX, corner.X);
                maxY = System.Math.Max(maxY, corner.Y);
                maxZ = System.Math.Max(maxZ, corner.Z);
            }

            return any ? (new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ)) : ((XYZ, XYZ)?)null;
        }

        /// <summary>True if two AABBs overlap, with optional tolerance.</summary>
        public static bool AabbOverlap((XYZ min, XYZ max) a, (XYZ min, XYZ max) b, double tolerance)
        {
            // The tolerance widens a on every side, and touching faces count as overlap; for
            // example, a.max.X 1.0, b.min.X 1.05 and tolerance 0.1 pass on X because 1.1 >= 1.05.
            return a.min.X - tolerance <= b.max.X && a.max.X + tolerance >= b.min.X
                && a.min.Y - tolerance <= b.max.Y && a.max.Y + tolerance >= b.min.Y
                && a.min.Z - tolerance <= b.max.Z && a.max.Z + tolerance >= b.min.Z;
        }

        /// <summary>
        /// Lazily yields the box's corners in world space after applying its transform.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<XYZ> GetWorldCorners(BoundingBoxXYZ bbox)
        {
            Transform t = bbox.Transform;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick Max over Min for X, Y and Z; for example, i = 5
                // (binary 101) gives (Max.X, Min.Y, Max.Z), so eight values cover every corner
                // once.
                double x = (i & 1) == 0 ? bbox.Min.X : bbox.Max.X;
                double y = (i & 2) == 0 ? bbox.Min.Y : bbox.Max.Y;
                double z = (i & 4) == 0 ? bbox.Min.Z : bbox.Max.Z;
                yield return t.OfPoint(new XYZ(x, y, z));
            }
        }

        /// <summary>Human-readable centre and size of a bounding box, for diagnostics.</summary>
        public static string DescribeBox(BoundingBoxXYZ box)
        {
            if (box == null)
            {
                return "-";
            }

            // Min and Max are read without the box's transform, so the text describes the box in
            // its own frame.
            XYZ centre = (box.Min + box.Max) * 0.5;
            XYZ size = box.Max - box.Min;
            // F0 rounds to whole millimetres; for example, Min (0,0,0) and Max (1,1,1) ft print
            // centre (152, 152, 152) mm and size 305x305x305 mm.
            return $"centre ({FeetToMm(centre.X):F0}, {FeetToMm(centre.Y):F0}, {FeetToMm(centre.Z):F0}) mm, " +
                   $"size {FeetToMm(size.X):F0}x{FeetToMm(size.Y):F0}x{FeetToMm(size.Z):F0} mm";
        }

        #endregion

        #region Unit conversion

        /// <summary>
        /// Converts Revit internal feet to millimetres, where 1 ft is 304.8 mm.
        /// </summary>
        public static double FeetToMm(double feet)
        {
            return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Converts millimetres to internal feet, as used for the 500 mm agreement floor.
        /// </summary>
        public static double MmToFeet(double mm)
        {
            return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
        }

        #endregion
    }
}
