/*
 * Turns overlaps between the avatar's body capsule and scene triangles into timed contact events,
 * one per element and link. Each Step asks the collider for nearby triangles, drops those whose
 * bounds miss the body, and tests the rest exactly against a vertical capsule; hits refresh or
 * open entries in the open-contact table. Expire then closes contacts unseen for longer than the
 * grace period into the event list. Finish closes the rest, sorts by start time and renumbers.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Review;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Escape
{
    /// <summary>
    /// Rileva le interpenetrazioni tra l'avatar e gli elementi della scena.
    ///
    /// Per ogni passo di simulazione raccoglie i triangoli vicini al corpo del personaggio e testa contro
    /// di essi una capsula che va da poco sopra i piedi alla testa. Il contatto con lo stesso elemento
    /// (nello stesso link) resta un solo evento finche' si ripete entro un breve margine di tempo; dopo
    /// una pausa piu' lunga diventa un urto distinto.
    /// </summary>
    internal sealed class ClashDetector
    {
        private static readonly double FootClearance = AvatarUnits.M(0.12);
        private static readonly double HeadHeight = AvatarUnits.M(1.7);
        private static readonly double BodyRadius = AvatarController.Radius;
        private static readonly double SearchMargin = AvatarUnits.M(0.4);
        /// <summary>
        /// Grace period in the units of the time passed to Step; a gap of exactly 0.3 still counts
        /// as the same contact.
        /// </summary>
        private const double CloseGrace = 0.3;

        /// <summary>
        /// A contact in progress; Start and LastSeen become the event's start and end times.
        /// </summary>
        private sealed class Open
        {
            public long ElementId;
            public long LinkId;
            public double Start;
            public double LastSeen;
            public Vec3 Position;          // posizione dei piedi al primo contatto
        }

        private readonly MeshCollider _collider;

        public IReadOnlyList<EscapeClashEvent> Events => _events;
        /// <summary>
        /// Closed events plus open contacts; Events alone lists only closed ones until Finish.
        /// </summary>
        public int LiveCount => _events.Count + _open.Count;
        /// <summary>
        /// LastCandidates counts the triangles the collider returned in the latest step, and
        /// LastTested counts those that passed the box test.
        /// </summary>
        public int LastCandidates { get; private set; }
        public int LastTested { get; private set; }

        private readonly List<int> _near = new List<int>(512);
        private readonly Dictionary<long, Open> _open = new Dictionary<long, Open>();
        /// <summary>
        /// Keys already hit in this step, so later triangles of the same element are skipped.
        /// </summary>
        private readonly HashSet<long> _touched = new HashSet<long>();
        private readonly List<long> _expired = new List<long>(16);
        private readonly List<EscapeClashEvent> _events = new List<EscapeClashEvent>();
        private int _nextIndex = 1;

        public ClashDetector(MeshCollider collider)
        {
            _collider = collider;
        }

        /// <summary>Un passo: registra gli elementi i cui triangoli toccano la capsula del corpo.</summary>
        public void Step(double time, XYZ foot)
        {
            if (_collider == null || foot == null) return;

            // The swap keeps z0 below z1. In metres, the axis spans 0.12 to 1.7 above the feet, so
            // halfH is 0.79 and the centre sits 0.91 above them.
            double z0 = foot.Z + FootClearance;
            double z1 = foot.Z + HeadHeight;
            if (z1 < z0) { double t = z0; z0 = z1; z1 = t; }

            double halfH = (z1 - z0) * 0.5;
            XYZ centre = new XYZ(foot.X, foot.Y, z0 + halfH);
            // Half-length plus body radius plus margin, so the search sphere contains the whole
            // capsule.
            double radius = BodyRadius + SearchMargin + halfH;

            _collider.CollectNear(centre, radius, _near);
            LastCandidates = _near.Count;
            LastTested = 0;
            _touched.Clear();

            // Plan box of the body radius around the feet; with z0..z1 it rejects triangles before
            // the costlier capsule test.
            double minX = foot.X - BodyRadius, maxX = foot.X + BodyRadius;
            double minY = foot.Y - BodyRadius, maxY = foot.Y + BodyRadius;

            for (int i = 0; i < _near.Count; i++)
            {
                int tri = _near[i];
                long elementId = _collider.ElementOf(tri);
                // Element id 0 never produces a contact.
                if (elementId == 0) continue;
                long linkId = _collider.LinkOf(tri);
                // Folding the link into the key tracks the same element seen through different
                // links separately.
                long key = elementId * 1000003L + linkId;
                if (_touched.Contains(key)) continue;

                if (!_collider.GetTriangle(tri, out XYZ a, out XYZ b, out XYZ c)) continue;

                if (Math.Min(a.X, Math.Min(b.X, c.X)) > maxX) continue;
                if (Math.Max(a.X, Math.Max(b.X, c.X)) < minX) continue;
                if (Math.Min(a.Y, Math.Min(b.Y, c.Y)) > maxY) continue;
                if (Math.Max(a.Y, Math.Max(b.Y, c.Y)) < minY) continue;
                if (Math.Min(a.Z, Math.Min(b.Z, c.Z)) > z1) continue;
                if (Math.Max(a.Z, Math.Max(b.Z, c.Z)) < z0) continue;

                LastTested++;
                if (!EscapeGeometry.CapsuleHitsTriangle(foot.X, foot.Y, z0, foot.X, foot.Y, z1,
                        BodyRadius, a.X, a.Y, a.Z, b.X, b.Y, b.Z, c.X, c.Y, c.Z))
                    continue;

                _touched.Add(key);
                Mark(key, elementId, linkId, time, foot);
            }

            // Runs after this step's hits are marked, so a contact touched now cannot close in the
            // same step.
            Expire(time);
        }

        private void Mark(long key, long elementId, long linkId, double time, XYZ foot)
        {
            if (_open.TryGetValue(key, out Open? o))
            {
                o.LastSeen = time;
                return;
            }
            _open[key] = new Open
            {
                ElementId = elementId,
                LinkId = linkId,
                Start = time,
                LastSeen = time,
                Position = new Vec3(foot.X, foot.Y, foot.Z)
            };
        }

        /// <summary>
        /// Example: last seen at 1.0, a step at 1.3 keeps it open and one at 1.31 closes it with
        /// end time 1.0. Keys are collected first because the dictionary cannot change while
        /// enumerated.
        /// </summary>
        private void Expire(double time)
        {
            if (_open.Count == 0) return;
            _expired.Clear();
            foreach (KeyValuePair<long, Open> kv in _open)
                if (time - kv.Value.LastSeen > CloseGrace) _expired.Add(kv.Key);
            for (int i = 0; i < _expired.Count; i++)
            {
                Open o = _open[_expired[i]];
                _open.Remove(_expired[i]);
                Close(o);
            }
        }

        private void Close(Open o)
        {
            _events.Add(new EscapeClashEvent
            {
                ElementId = o.ElementId,
                LinkId = o.LinkId,
                StartTime = o.Start,
                EndTime = o.LastSeen,
                Position = o.Position,
                EventIndex = _nextIndex++
            });
        }

        /// <summary>Chiude eventuali contatti ancora aperti e restituisce tutto in ordine di tempo.</summary>
        public List<EscapeClashEvent> Finish()
        {
            // Open contacts close regardless of grace, ending at their last-seen time.
            foreach (KeyValuePair<long, Open> kv in _open) Close(kv.Value);
            _open.Clear();
            // List.Sort is not stable, so equal start times may swap; indices then become 1..n in
            // sorted order, and a copy is returned.
            _events.Sort((x, y) => x.StartTime.CompareTo(y.StartTime));
            for (int i = 0; i < _events.Count; i++) _events[i].EventIndex = i + 1;
            return new List<EscapeClashEvent>(_events);
        }
    }
}
