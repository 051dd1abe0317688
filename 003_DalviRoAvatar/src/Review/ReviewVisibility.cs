using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Scene;

namespace DalviRo.Avatar.Review
{
    /// <summary>
    /// Per-frame occlusion test for on-screen labels. A label is drawn only when the point it belongs
    /// to can be seen from the eye, and a ray through the model's collider decides this. Verdicts are
    /// cached per key and slot. Stale verdicts are re-raycast in a rotating window
    /// (<see cref="RefreshBudget"/> per frame). First sights are capped per frame
    /// (<see cref="FirstSightBudget"/>) and report visible until their turn comes. Points outside the
    /// screen margin skip both.
    ///
    /// The eye is compared every frame. Any move or turn bumps the generation, so every verdict is
    /// redone.
    /// </summary>
    internal sealed class ReviewVisibility
    {
        /// <summary>
        /// Stale verdicts refreshed per frame. Points beyond this window keep their previous
        /// verdict until the window reaches them.
        /// </summary>
        private const int RefreshBudget = 8;
        private const int FirstSightBudget = 24;
        private const double MaxAgeSeconds = 0.35;
        private const double ScreenMargin = 160;
        private const int Slots = 2;

        private sealed class Entry
        {
            public readonly bool[] Visible = new bool[Slots];
            public readonly bool[] Known = new bool[Slots];
            public readonly int[] Stamp = new int[Slots];
            public readonly double[] Time = new double[Slots];
        }

        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly MeshCollider _collider;
        private XYZ _lastEye = XYZ.Zero;
        private XYZ _lastForward = XYZ.BasisY;
        /// <summary>
        /// Starts at 1 and only grows. Any change fails the stamp check for every cached verdict at
        /// once.
        /// </summary>
        private int _stamp = 1;
        private double _now;
        private int _firstSightLeft;
        private int _cursor;
        private int _staleSeen;
        private int _lastStaleCount;

        public bool Enabled = true;
        public int RaysLastFrame { get; private set; }

        public ReviewVisibility(MeshCollider collider)
        {
            _collider = collider;
        }

        public void Reset()
        {
            _entries.Clear();
            // The cache is already empty, so every key becomes a first sight under
            // FirstSightBudget.
            _stamp++;
        }

        /// <summary>Call once per frame, before any <see cref="Visible"/> query. The cache is dropped
        /// once it holds more than 512 keys.</summary>
        public void BeginFrame(ViewProjection view, double nowSeconds)
        {
            _now = nowSeconds;
            RaysLastFrame = 0;
            _firstSightLeft = FirstSightBudget;
            // This frame's stale count is only known after its queries, so last frame's count
            // sizes this frame's refresh window.
            _lastStaleCount = _staleSeen;
            _staleSeen = 0;
            int population = _lastStaleCount > 0 ? _lastStaleCount : 1;
            // The window advances by RefreshBudget and wraps on last frame's count. With 20 stale
            // queries and the cursor at 16, this frame refreshes indices 4 to 11.
            _cursor = (_cursor + RefreshBudget) % population;
            XYZ eye = view.Eye;
            XYZ forward = view.Forward;
            // A move beyond AvatarUnits.M(0.05), or a turn past about 0.57 degrees (acos 0.99995
            // is about 0.01 rad), starts a new generation.
            if (eye.DistanceTo(_lastEye) > AvatarUnits.M(0.05) || forward.DotProduct(_lastForward) < 0.99995)
            {
                _lastEye = eye;
                _lastForward = forward;
                _stamp++;
            }
            // After a clear every key is a first sight again, so at most FirstSightBudget of them
            // are raycast per frame.
            if (_entries.Count > 512) _entries.Clear();
        }

        /// <summary>Whether the point can be seen from the view. A null point, an empty key or a point
        /// behind the eye gives false. A point off screen gives true, so the caller's own cull keeps its
        /// meaning, and so does any point while the test is disabled.</summary>
        public bool Visible(ViewProjection view, string key, int slot, XYZ point)
        {
            if (point == null || string.IsNullOrEmpty(key)) return false;
            // An out-of-range slot falls back to slot 0 and shares its verdict.
            if (slot < 0 || slot >= Slots) slot = 0;
            double sx, sy, depth;
            if (!view.Project(point, out sx, out sy, out depth)) return false;
            // This is checked after projection, so a point behind the eye stays false even while
            // the test is disabled.
            if (!Enabled || _collider == null) return true;
            if (!view.OnScreen(sx, sy, ScreenMargin)) return true;

            Entry entry;
            if (!_entries.TryGetValue(key, out entry)) { entry = new Entry(); _entries[key] = entry; }
            bool cached = entry.Known[slot];
            // A verdict is reused only within the same generation and while younger than
            // MaxAgeSeconds.
            if (cached && entry.Stamp[slot] == _stamp && _now - entry.Time[slot] < MaxAgeSeconds)
                return entry.Visible[slot];

            if (!cached)
            {
                // Over budget, the point reports visible and nothing is stored, so it counts as a
                // first sight again next frame.
                if (_firstSightLeft <= 0) return true;
                _firstSightLeft--;
            }
            else
            {
                // _staleSeen numbers stale queries in call order, so the rotating window relies on
                // the same query order from frame to frame.
                if (!MyTurn(_staleSeen++)) return entry.Visible[slot];
            }
            bool answer = Clear(view.Eye, point);
            entry.Visible[slot] = answer;
            entry.Known[slot] = true;
            entry.Stamp[slot] = _stamp;
            entry.Time[slot] = _now;
            return answer;
        }

        private bool MyTurn(int index)
        {
            int population = _lastStaleCount > 0 ? _lastStaleCount : 1;
            if (population <= RefreshBudget) return true;
            int distance = index - _cursor;
            if (distance < 0) distance += population;
            return distance < RefreshBudget;
        }

        private bool Clear(XYZ eye, XYZ point)
        {
            XYZ toPoint = point - eye;
            double distance = toPoint.GetLength();
            // A point at the eye counts as visible.
            if (distance < 1e-9) return true;
            XYZ dir = toPoint / distance;
            // Start past the eye's own surround and stop short of the label itself: a wall the
            // element is embedded in should not hide it, loose geometry in front still does.
            double start = AvatarUnits.M(0.3);
            // The skipped end grows with distance: at 100 units it is 0.1, unless
            // AvatarUnits.M(0.03) is larger.
            double span = Math.Max(AvatarUnits.M(0.03), distance * 0.001);
            double length = distance - start - span;
            // Points closer than the start plus the skipped end are never raycast and always count
            // as visible.
            if (length <= 0) return true;
            RaysLastFrame++;
            double hit;
            return !_collider.Raycast(eye + dir * start, dir, length, out hit);
        }
    }
}
