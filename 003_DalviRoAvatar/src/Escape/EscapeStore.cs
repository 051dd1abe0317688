/*
 * Holds the routes and simulation runs of one model in memory and converts them to and from the
 * JSON text that EscapeStorage keeps in the document. Edits go through Add and Remove, which fill
 * in missing ids, timestamps and authors and raise Changed so listeners can refresh. Ids are built
 * from a prefix, a dash and an at-least-three-digit counter. The counters advance in NextRouteId
 * and NextSimulationId and are reset from the highest loaded number after LoadJson, so new ids
 * stay above those in the file. ToJson and LoadJson mirror each other field by field, and LoadJson
 * rejects text whose major format version is not 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DalviRo.Avatar.Review;
using static DalviRo.Avatar.Review.Json;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Escape
{
    /// <summary>
    /// The escape data of one project: the routes drawn in it and the simulations already run.
    /// </summary>
    internal sealed class EscapeStore
    {
        /// <summary>Format version written into the file. Bump the major part when a change is incompatible.</summary>
        public const string CurrentFormatVersion = "1.0";

        /// <summary>
        /// Add keeps simulations newest first. LoadJson keeps the order found in the file, which
        /// ToJson wrote from this same list.
        /// </summary>
        private readonly List<EscapeRoute> _routes = new List<EscapeRoute>();
        private readonly List<EscapeSimulation> _simulations = new List<EscapeSimulation>();

        /// <summary>
        /// Next number to try for a new id. It only ever increases during edits, and LoadJson sets
        /// it from the highest loaded id.
        /// </summary>
        private int _nextRoute = 1;
        private int _nextSimulation = 1;

        public string ModelName = "";
        public string ProjectName = "";
        /// <summary>
        /// Author stamped by Add on routes and simulations that arrive without one.
        /// </summary>
        public string Author = Environment.UserName;

        public IReadOnlyList<EscapeRoute> Routes { get { return _routes; } }
        public IReadOnlyList<EscapeSimulation> Simulations { get { return _simulations; } }

        /// <summary>Raised after anything in the store changes, so the window can refresh its lists.</summary>
        public event Action Changed;

        /// <summary>
        /// Copies the delegate to a local before testing it, so an unsubscribe between the test and
        /// the call cannot leave a null. A handler exception is logged and swallowed so an edit
        /// never fails because of a listener, but handlers after the throwing one in the invocation
        /// list are not called.
        /// </summary>
        private void Raise()
        {
            Action handler = Changed;
            if (handler == null) return;
            try { handler(); } catch (Exception ex) { Log.Warn("EscapeStore.Changed: " + ex.Message); }
        }

        // ---------------------------------------------------------------- queries

        public string NextRouteId()
        {
            // Loops until the candidate is unused, and FindRoute ignores case, so an existing
            // "er-004" also blocks "ER-004". The counter moves past every candidate tried: with
            // ER-001 and ER-002 present and the counter at 1, the call returns ER-003 and leaves
            // the counter at 4. Numbers above 999 simply gain a fourth digit.
            string id;
            do { id = "ER-" + _nextRoute.ToString("000", CultureInfo.InvariantCulture); _nextRoute++; }
            while (FindRoute(id) != null);
            return id;
        }

        public string NextSimulationId()
        {
            string id;
            do { id = "ES-" + _nextSimulation.ToString("000", CultureInfo.InvariantCulture); _nextSimulation++; }
            while (FindSimulation(id) != null);
            return id;
        }

        /// <summary>
        /// Linear, case-insensitive search that returns the first match; a null or empty id gives
        /// null. FindSimulation works the same way on the simulation list.
        /// </summary>
        public EscapeRoute FindRoute(string id)
        {
            if (String.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < _routes.Count; i++)
                if (String.Equals(_routes[i].Id, id, StringComparison.OrdinalIgnoreCase)) return _routes[i];
            return null;
        }

        public EscapeSimulation FindSimulation(string id)
        {
            if (String.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < _simulations.Count; i++)
                if (String.Equals(_simulations[i].Id, id, StringComparison.OrdinalIgnoreCase)) return _simulations[i];
            return null;
        }

        // ---------------------------------------------------------------- edits

        public void Add(EscapeRoute route)
        {
            if (route == null) return;
            // An id the caller already set is kept as given; only a missing one is generated.
            if (String.IsNullOrEmpty(route.Id)) route.Id = NextRouteId();
            if (String.IsNullOrEmpty(route.CreatedAt)) route.CreatedAt = EscapeSimulation.UtcNow();
            if (String.IsNullOrEmpty(route.CreatedBy)) route.CreatedBy = Author;

            _routes.Add(route);
            Raise();
        }

        public void Add(EscapeSimulation sim)
        {
            if (sim == null) return;
            if (String.IsNullOrEmpty(sim.Id)) sim.Id = NextSimulationId();
            if (String.IsNullOrEmpty(sim.StartedAt)) sim.StartedAt = EscapeSimulation.UtcNow();
            if (String.IsNullOrEmpty(sim.RunBy)) sim.RunBy = Author;

            _simulations.Insert(0, sim); // newest first
            Raise();
        }

        public void Remove(EscapeRoute route)
        {
            if (route == null) return;
            // Changed is raised only when this exact instance was in the list.
            if (_routes.Remove(route)) Raise();
        }

        public void Remove(EscapeSimulation sim)
        {
            if (sim == null) return;
            if (_simulations.Remove(sim)) Raise();
        }

        // ---------------------------------------------------------------- json

        public string ToJson()
        {
            // The header fields are written before the two arrays. savedAt records the moment of
            // serialising, not the moment of the last edit.
            Writer w = new Writer();
            w.BeginObject(null);
            w.Prop("formatVersion", CurrentFormatVersion);
            w.Prop("generator", "RaldaLia Avatar - Escape");
            w.Prop("project", ProjectName);
            w.Prop("model", ModelName);
            w.Prop("savedAt", EscapeSimulation.UtcNow());
            w.Prop("units", "feet");

            w.BeginArray("routes");
            foreach (EscapeRoute r in _routes) WriteRoute(w, r);
            w.EndArray();

            w.BeginArray("simulations");
            foreach (EscapeSimulation s in _simulations) WriteSimulation(w, s);
            w.EndArray();

            w.EndObject();
            return w.ToString();
        }

        private static void WriteRoute(Writer w, EscapeRoute r)
        {
            w.BeginObject(null);
            w.Prop("id", r.Id);
            w.Prop("name", r.Name);
            w.Prop("levelName", r.LevelName);
            w.Prop("levelId", r.LevelId);
            w.Prop("startLabel", r.StartLabel);
            w.Prop("exitLabel", r.ExitLabel);
            w.Prop("createdAt", r.CreatedAt);
            w.Prop("createdBy", r.CreatedBy);
            w.Prop("auto", r.Auto);
            w.BeginArray("points");
            foreach (Vec3 p in r.Points)
            {
                w.BeginObject(null);
                w.Prop("x", p.X); w.Prop("y", p.Y); w.Prop("z", p.Z);
                w.EndObject();
            }
            w.EndArray();
            w.EndObject();
        }

        private static void WriteSimulation(Writer w, EscapeSimulation s)
        {
            w.BeginObject(null);
            w.Prop("id", s.Id);
            w.Prop("routeId", s.RouteId);
            w.Prop("routeName", s.RouteName);
            w.Prop("levelName", s.LevelName);
            w.Prop("model", s.ModelName);
            w.Prop("runBy", s.RunBy);
            w.Prop("startedAt", s.StartedAt);
            w.Prop("duration", s.DurationSeconds);
            w.Prop("distance", s.DistanceFeet);
            w.Prop("nominalSpeed", s.NominalSpeedFeetPerSecond);
            w.Prop("movementMode", s.MovementMode);
            w.Prop("status", s.Status.ToString());
            w.BeginArray("clashes");
            foreach (EscapeClashEvent c in s.Clashes)
            {
                w.BeginObject(null);
                w.Prop("elementId", c.ElementId);
                // Link fields are written only for clashes with a nonzero link id. ReadSimulation
                // falls back to 0 for a missing linkId, so the value survives a round trip.
                if (c.LinkId != 0)
                {
                    w.Prop("linkId", c.LinkId);
                    w.Prop("linkName", c.LinkName);
                }
                w.Prop("category", c.Category);
                w.Prop("family", c.FamilyName);
                w.Prop("type", c.TypeName);
                w.Prop("name", c.ElementName);
                w.Prop("level", c.LevelName);
                w.Prop("start", c.StartTime);
                w.Prop("end", c.EndTime);
                w.Prop("index", c.EventIndex);
                w.Vec("position", c.Position);
                w.EndObject();
            }
            w.EndArray();
            w.EndObject();
        }

        public LoadResult LoadJson(string text)
        {
            LoadResult result = new LoadResult();
            try
            {
                // Empty text counts as success with nothing loaded, and the current contents are
                // left as they are.
                if (String.IsNullOrEmpty(text)) { result.Ok = true; return result; }

                Value root = Json.Parse(text);
                if (!root.IsObject)
                {
                    result.Error = "The escape data in this model could not be read.";
                    return result;
                }

                string version = root.Get("formatVersion").Str("");
                if (String.IsNullOrEmpty(version))
                {
                    result.Error = "The escape data in this model could not be read.";
                    return result;
                }
                // Only the major part of the version is checked: "1.0" and "1.7" load, "2.0" is
                // rejected, and a bare "1" also passes.
                string[] parts = version.Split('.');
                if (parts[0] != "1")
                {
                    result.Error = "Unsupported escape data version " + version;
                    return result;
                }

                // The lists are cleared only after the header checks, so a rejected file leaves
                // the existing data untouched. An exception after this point leaves the lists
                // partly filled.
                _routes.Clear();
                _simulations.Clear();

                foreach (Value v in root.Get("routes").Items)
                {
                    EscapeRoute r = ReadRoute(v);
                    if (r != null) { _routes.Add(r); result.RoutesLoaded++; }
                }
                foreach (Value v in root.Get("simulations").Items)
                {
                    EscapeSimulation s = ReadSimulation(v);
                    if (s != null) { _simulations.Add(s); result.SimulationsLoaded++; }
                }

                // Keep the id counters above anything already in the file.
                _nextRoute = HighestNumber(_routes.ConvertAll(delegate(EscapeRoute x) { return x.Id; })) + 1;
                _nextSimulation = HighestNumber(_simulations.ConvertAll(delegate(EscapeSimulation x) { return x.Id; })) + 1;

                result.Ok = true;
                // Changed is raised once for the whole load rather than once per item.
                Raise();
            }
            catch (Exception ex)
            {
                // Any exception thrown while parsing or reading becomes a failed result carrying
                // its message instead of propagating to the caller.
                result.Ok = false;
                result.Error = ex.Message;
                Log.Warn("EscapeStore.LoadJson: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Parses the digits after the last dash of each id and returns the largest, or 0 when none
        /// parse. For ER-007, ER-012 and "X-abc" it returns 12, so the next new route becomes
        /// ER-013. Ids with no dash, or with nothing after it, are skipped.
        /// </summary>
        private static int HighestNumber(List<string> ids)
        {
            int best = 0;
            foreach (string id in ids)
            {
                if (String.IsNullOrEmpty(id)) continue;
                int dash = id.LastIndexOf('-');
                int n;
                if (dash >= 0 && dash + 1 < id.Length
                    && Int32.TryParse(id.Substring(dash + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
                    && n > best) best = n;
            }
            return best;
        }

        private static EscapeRoute ReadRoute(Value v)
        {
            // Entries that are not objects, have no id or carry no points are dropped and are not
            // counted in RoutesLoaded.
            if (!v.IsObject) return null;
            EscapeRoute r = new EscapeRoute
            {
                Id = v.Get("id").Str(""),
                Name = v.Get("name").Str(""),
                LevelName = v.Get("levelName").Str(""),
                LevelId = v.Get("levelId").Int64(0),
                StartLabel = v.Get("startLabel").Str(""),
                ExitLabel = v.Get("exitLabel").Str(""),
                CreatedAt = v.Get("createdAt").Str(""),
                CreatedBy = v.Get("createdBy").Str(""),
                Auto = v.Get("auto").Flag(false)
            };
            if (String.IsNullOrEmpty(r.Id)) return null;

            // Each coordinate is read with 0 as its fallback value.
            foreach (Value p in v.Get("points").Items)
                r.Points.Add(new Vec3(p.Get("x").Num(0), p.Get("y").Num(0), p.Get("z").Num(0)));
            if (r.Points.Count <= 0) return null;

            return r;
        }

        private static EscapeSimulation ReadSimulation(Value v)
        {
            // A simulation without an id is dropped. Clash entries that are not objects are
            // skipped one by one, so a run can load with fewer clashes than were saved.
            if (!v.IsObject) return null;
            // Missing values take the fallbacks given here, for example movement mode RUN and,
            // through ParseStatus, the Completed status.
            EscapeSimulation s = new EscapeSimulation
            {
                Id = v.Get("id").Str(""),
                RouteId = v.Get("routeId").Str(""),
                RouteName = v.Get("routeName").Str(""),
                LevelName = v.Get("levelName").Str(""),
                ModelName = v.Get("model").Str(""),
                RunBy = v.Get("runBy").Str(""),
                StartedAt = v.Get("startedAt").Str(""),
                DurationSeconds = v.Get("duration").Num(0),
                DistanceFeet = v.Get("distance").Num(0),
                NominalSpeedFeetPerSecond = v.Get("nominalSpeed").Num(0),
                MovementMode = v.Get("movementMode").Str("RUN"),
                Status = ParseStatus(v.Get("status").Str(""))
            };
            if (String.IsNullOrEmpty(s.Id)) return null;

            foreach (Value c in v.Get("clashes").Items)
            {
                if (!c.IsObject) continue;
                s.Clashes.Add(new EscapeClashEvent
                {
                    ElementId = c.Get("elementId").Int64(0),
                    LinkId = c.Get("linkId").Int64(0),
                    LinkName = c.Get("linkName").Str(""),
                    Category = c.Get("category").Str(""),
                    FamilyName = c.Get("family").Str(""),
                    TypeName = c.Get("type").Str(""),
                    ElementName = c.Get("name").Str(""),
                    LevelName = c.Get("level").Str(""),
                    StartTime = c.Get("start").Num(0),
                    EndTime = c.Get("end").Num(0),
                    EventIndex = (int)c.Get("index").Int64(0),
                    Position = c.Get("position").AsVec()
                });
            }
            return s;
        }

        /// <summary>
        /// Removes spaces and matches enum names ignoring case, so "in progress" would match a
        /// member named InProgress. Empty or unrecognised text falls back to Completed.
        /// </summary>
        private static EscapeStatus ParseStatus(string text)
        {
            if (String.IsNullOrEmpty(text)) return EscapeStatus.Completed;
            EscapeStatus st;
            if (Enum.TryParse(text.Replace(" ", ""), true, out st)) return st;
            return EscapeStatus.Completed;
        }

        /// <summary>Counts of what a load brought in, for the result line.</summary>
        internal sealed class LoadResult
        {
            /// <summary>
            /// Ok set with a null Error means success. On failure Error holds the message, and the
            /// counts show how many items were read before the failure.
            /// </summary>
            public bool Ok;
            public string Error;
            public int RoutesLoaded;
            public int SimulationsLoaded;
        }
    }
}
