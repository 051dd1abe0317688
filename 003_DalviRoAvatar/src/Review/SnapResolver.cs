using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Scene;

namespace DalviRo.Avatar.Review
{
    internal enum SnapKind { None, Face, Edge, Vertex, Midpoint, Intersection }

    /// <summary>
    /// What a click on the review surface refers to. It is the face hit by the collider's ray, and it
    /// may be snapped to a nearby vertex, midpoint or edge, judged in screen space.
    /// </summary>
    internal sealed class SnapHit
    {
        public bool Valid;
        public SnapKind Kind;
        public XYZ Point;
        public long ElementId;
        public long LinkId;
        public double Distance;
        public int Triangle = -1;
        public string KindLabel
        {
            get
            {
                switch (Kind)
                {
                    case SnapKind.Vertex: return "VERTEX";
                    case SnapKind.Midpoint: return "MIDPOINT";
                    case SnapKind.Edge: return "EDGE";
                    case SnapKind.Face: return "FACE";
                    case SnapKind.Intersection: return "INTERSECTION";
                    // None gives an empty label.
                    default: return "";
                }
            }
        }
    }

    internal sealed class SnapResolver
    {
        private readonly MeshCollider _collider;
        private readonly List<int> _near = new List<int>(256);
        public double PixelRadius = 14;   // how close a corner has to be to override the face point
        public bool Enabled = true;

        public SnapResolver(MeshCollider collider)
        {
            _collider = collider;
        }

        /// <summary>Finds the face hit by a click at the given screen point. The hit is snapped to a
        /// vertex, midpoint or edge of a nearby triangle when one scores within the pixel radius.
        /// Vertices win over midpoints, and midpoints win over edges.</summary>
        public SnapHit Resolve(ViewProjection view, double mouseX, double mouseY, double maxDistance)
        {
            SnapHit result = new SnapHit();
            // Without a collider the hit stays invalid with Kind None.
            if (_collider == null) return result;
            XYZ eye = view.Eye;
            XYZ dir = view.RayThrough(mouseX, mouseY);
            double hit; long element; long link; int tri;
            if (!_collider.Raycast(eye, dir, maxDistance, out hit, out element, out link, out tri)) return result;
            result.Valid = true;
            // RayThrough returns a unit vector, so hit is a distance along the ray.
            result.Point = eye + dir * hit;
            result.ElementId = element;
            result.LinkId = link;
            result.Triangle = tri;
            result.Distance = hit;
            result.Kind = SnapKind.Face;
            if (!Enabled) return result;

            // Candidates come from the triangles around the hit point; a triangle is skipped only when
            // all three of its corners are far from it.
            double near = Math.Max(AvatarUnits.M(0.05), hit * PixelRadius * 0.004);
            _collider.CollectNear(result.Point, near, _near);
            double best = double.MaxValue;
            SnapKind bestKind = SnapKind.Face;
            XYZ bestPoint = null;
            for (int i = 0; i < _near.Count; i++)
            {
                XYZ a, b, c;
                if (!_collider.GetTriangle(_near[i], out a, out b, out c)) continue;
                // A triangle is skipped only when all three corners lie beyond three times the
                // search radius.
                if (a.DistanceTo(result.Point) > near * 3 && b.DistanceTo(result.Point) > near * 3
                    && c.DistanceTo(result.Point) > near * 3) continue;
                // Vertices are tried first, so on an equal score the vertex is kept.
                Consider(view, mouseX, mouseY, a, SnapKind.Vertex, ref best, ref bestKind, ref bestPoint);
                Consider(view, mouseX, mouseY, b, SnapKind.Vertex, ref best, ref bestKind, ref bestPoint);
                Consider(view, mouseX, mouseY, c, SnapKind.Vertex, ref best, ref bestKind, ref bestPoint);
                Consider(view, mouseX, mouseY, Mid(a, b), SnapKind.Midpoint, ref best, ref bestKind, ref bestPoint);
                Consider(view, mouseX, mouseY, Mid(b, c), SnapKind.Midpoint, ref best, ref bestKind, ref bestPoint);
                Consider(view, mouseX, mouseY, Mid(c, a), SnapKind.Midpoint, ref best, ref bestKind, ref bestPoint);
                // Edge candidates are the points on each edge closest to the 3D hit, not to the
                // mouse.
                Consider(view, mouseX, mouseY, ClosestOnSegment(a, b, result.Point), SnapKind.Edge, ref best, ref bestKind, ref bestPoint);
                Consider(view, mouseX, mouseY, ClosestOnSegment(b, c, result.Point), SnapKind.Edge, ref best, ref bestKind, ref bestPoint);
                Consider(view, mouseX, mouseY, ClosestOnSegment(c, a, result.Point), SnapKind.Edge, ref best, ref bestKind, ref bestPoint);
            }
            // best includes the kind penalty, so with the default radius the reach is sqrt(196 -
            // penalty) pixels: 14 for a vertex, about 13 for a midpoint and about 11.7 for an
            // edge.
            if (bestPoint != null && best < PixelRadius * PixelRadius)
            {
                result.Point = bestPoint;
                result.Kind = bestKind;
            }
            return result;
        }

        // A vertex a little farther away on screen than an edge is still the better answer, because
        // corners are what people aim at. Each kind adds a fixed penalty to the squared pixel distance.
        private static double Penalty(SnapKind k)
        {
            switch (k)
            {
                // For example, a vertex 7 px away scores 49 and beats an edge under the cursor at
                // 60, but a vertex 8 px away scores 64 and loses to it.
                case SnapKind.Vertex: return 0;
                case SnapKind.Midpoint: return 26;
                case SnapKind.Edge: return 60;
                default: return 200;
            }
        }

        private void Consider(ViewProjection view, double mx, double my, XYZ p, SnapKind kind,
            ref double bestScore, ref SnapKind bestKind, ref XYZ bestPoint)
        {
            if (p == null) return;
            double sx, sy, depth;
            // Candidates behind the eye are ignored.
            if (!view.Project(p, out sx, out sy, out depth)) return;
            double dx = sx - mx, dy = sy - my;
            double score = dx * dx + dy * dy + Penalty(kind);
            // The comparison is strict, so on an equal score the earlier candidate stays.
            if (score < bestScore) { bestScore = score; bestKind = kind; bestPoint = p; }
        }

        private static XYZ Mid(XYZ a, XYZ b)
        {
            return new XYZ((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
        }

        /// <summary>Closest point to p on segment a-b, clamped to the segment.</summary>
        public static XYZ ClosestOnSegment(XYZ a, XYZ b, XYZ p)
        {
            XYZ ab = b - a;
            double l2 = ab.DotProduct(ab);
            // A zero-length edge collapses to its start point.
            if (l2 < 1e-12) return a;
            double t = (p - a).DotProduct(ab) / l2;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            return a + ab * t;
        }
    }
}
