/*
 * Keeps a review session's markups and measurements in insertion order, gives them ids such as
 * MK-001 and M-001, and raises Changed after each mutation. ToJson and Save write the whole
 * session; Load and LoadJson merge a file into the current lists instead of replacing them. On
 * import, measurements are read before markups so that any measurement renumbered because of an id
 * clash can be remapped inside the markups that reference it. Items with no id, or measurements
 * with fewer than two points, are skipped on read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Review
{
    // =================================================================
    // STORE — markups + measurements + JSON round-trip
    //
    // Owns the review session. Markups carry BCF-style fields (topic
    // guid, camera, status, author).
    // =================================================================
    internal sealed class ReviewStore
    {
        readonly List<Markup> _markups = new List<Markup>();
        readonly List<Measurement> _measurements = new List<Measurement>();
        /// <summary>
        /// Counters start at 1 and only ever increase; ClearAll does not reset them, so ids keep
        /// climbing across clears.
        /// </summary>
        int _nextMarkup = 1;
        int _nextMeasure = 1;

        public string ProjectName = "";
        public string ModelName = "";
        /// <summary>
        /// Default author written into markups added without one and into the file header.
        /// </summary>
        public string Author = Environment.UserName;

        /// <summary>
        /// Raised after every add, remove, clear, successful import and Touch.
        /// </summary>
        public event Action Changed;

        void Raise() { if (Changed != null) Changed(); }

        /// <summary>
        /// These return the live lists behind a read-only interface, not copies.
        /// </summary>
        public IReadOnlyList<Markup> Markups { get { return _markups; } }
        public IReadOnlyList<Measurement> Measurements { get { return _measurements; } }

        public string NextMarkupId()
        {
            string id;
            // The "000" format pads to three digits (7 gives MK-007) and widens past 999; the loop
            // skips ids already taken, e.g. with MK-002 imported and the counter at 2, the result
            // is MK-003.
            do { id = "MK-" + (_nextMarkup++).ToString("000", CultureInfo.InvariantCulture); }
            while (FindMarkup(id) != null);
            return id;
        }

        public string NextMeasurementId()
        {
            string id;
            do { id = "M-" + (_nextMeasure++).ToString("000", CultureInfo.InvariantCulture); }
            while (FindMeasurement(id) != null);
            return id;
        }

        public Markup FindMarkup(string id)
        {
            for (int i = 0; i < _markups.Count; i++)
                if (string.Equals(_markups[i].Id, id, StringComparison.OrdinalIgnoreCase)) return _markups[i];
            return null;
        }

        public Markup FindByBcfTopic(string topicGuid)
        {
            // An empty guid returns null at once, so it never matches markups whose topic guid is
            // empty.
            if (string.IsNullOrEmpty(topicGuid)) return null;
            for (int i = 0; i < _markups.Count; i++)
                if (string.Equals(_markups[i].BcfTopicGuid, topicGuid, StringComparison.OrdinalIgnoreCase)) return _markups[i];
            return null;
        }

        public Measurement FindMeasurement(string id)
        {
            for (int i = 0; i < _measurements.Count; i++)
                if (string.Equals(_measurements[i].Id, id, StringComparison.OrdinalIgnoreCase)) return _measurements[i];
            return null;
        }

        public void Add(Markup m)
        {
            if (m == null) return;
            // Only empty fields are filled in; a supplied Id, CreatedAt or Author is kept as
            // given.
            if (string.IsNullOrEmpty(m.Id)) m.Id = NextMarkupId();
            if (string.IsNullOrEmpty(m.CreatedAt)) m.CreatedAt = ReviewDocument.UtcNow();
            if (string.IsNullOrEmpty(m.Author)) m.Author = Author;
            _markups.Add(m);
            Raise();
        }

        public void Add(Measurement m)
        {
            if (m == null) return;
            // Measurements get an id and timestamp but no author.
            if (string.IsNullOrEmpty(m.Id)) m.Id = NextMeasurementId();
            if (string.IsNullOrEmpty(m.CreatedAt)) m.CreatedAt = ReviewDocument.UtcNow();
            _measurements.Add(m);
            Raise();
        }

        public void Touch()
        {
            // A markup's content may have changed after it was added;
            // this notifies listeners.
            Raise();
        }

        public void Remove(Markup m)
        {
            // Changed is raised only when the item was actually in the list.
            if (_markups.Remove(m)) Raise();
        }

        public void Remove(Measurement m)
        {
            if (_measurements.Remove(m)) Raise();
        }

        public void ClearMeasurements()
        {
            // Markups' MeasurementIds are left unchanged when measurements are cleared.
            if (_measurements.Count == 0) return;
            _measurements.Clear();
            Raise();
        }

        public void ClearAll()
        {
            // Clearing an already empty store raises no event.
            if (_markups.Count == 0 && _measurements.Count == 0) return;
            _markups.Clear();
            _measurements.Clear();
            Raise();
        }

        // ----- JSON ------------------------------------------------
        public string ToJson()
        {
            // The writer calls must nest: every Begin is matched by an End in reverse order.
            Json.Writer w = new Json.Writer();
            w.BeginObject(null);
            w.Prop("formatVersion", "1.0");
            w.Prop("generator", "RaldaLia Avatar");
            w.Prop("project", ProjectName);
            w.Prop("model", ModelName);
            w.Prop("createdBy", Author);
            // createdAt is the export time, not the session start.
            w.Prop("createdAt", ReviewDocument.UtcNow());
            // Coordinates are written exactly as stored, under the unit declared here.
            w.Prop("units", "feet");

            w.BeginArray("markups");
            foreach (Markup m in _markups) WriteMarkup(w, m);
            w.EndArray();

            w.BeginArray("measurements");
            foreach (Measurement m in _measurements) WriteMeasurement(w, m);
            w.EndArray();

            w.EndObject();
            return w.ToString();
        }

        static void WriteMarkup(Json.Writer w, Markup m)
        {
            w.BeginObject(null);
            w.Prop("id", m.Id);
            w.Prop("type", m.Kind.ToString());
            w.Prop("title", m.Title);
            w.Prop("comment", m.Comment);
            w.Prop("priority", m.Priority.ToString());
            w.Prop("status", m.Status.ToString());
            w.Prop("author", m.Author);
            w.Prop("createdAt", m.CreatedAt);
            // Optional fields are omitted when empty; ReadMarkup reads an absent field back as an
            // empty string, so round trips match.
            if (!string.IsNullOrEmpty(m.Snapshot)) w.Prop("snapshot", m.Snapshot);
            if (!string.IsNullOrEmpty(m.BcfTopicGuid)) w.Prop("bcfTopicGuid", m.BcfTopicGuid);

            w.Vec("position", m.Position);

            if (m.Element != null && !m.Element.IsEmpty)
            {
                w.BeginObject("element");
                w.Prop("elementId", m.Element.ElementId);
                w.Prop("uniqueId", m.Element.UniqueId);
                // Link id and link name are written only for a nonzero LinkId; ReadMarkup defaults
                // the id to 0 when absent.
                if (m.Element.LinkId != 0)
                {
                    w.Prop("linkId", m.Element.LinkId);
                    w.Prop("linkName", m.Element.LinkName);
                }
                w.Prop("category", m.Element.Category);
                w.Prop("name", m.Element.Name);
                w.EndObject();
            }

            WriteCamera(w, m.Camera);

            // The measurements array is omitted when empty; ReadMarkup yields an empty list either
            // way.
            if (m.MeasurementIds.Count > 0)
            {
                w.BeginArray("measurements");
                foreach (string id in m.MeasurementIds) w.StringItem(id);
                w.EndArray();
            }
            w.EndObject();
        }

        static void WriteCamera(Json.Writer w, CameraState c)
        {
            // A null camera writes nothing, and ReadMarkup then leaves Camera unset.
            if (c == null) return;
            w.BeginObject("camera");
            w.Vec("position", c.Eye);
            w.Vec("target", c.Target);
            w.Vec("up", c.Up);
            w.Prop("fov", c.FovDegrees);
            // The rig object appears only when HasRig is set; on read its presence alone sets
            // HasRig back to true.
            if (c.HasRig)
            {
                w.BeginObject("rig");
                w.Vec("avatar", c.AvatarPosition);
                w.Prop("yaw", c.Yaw);
                w.Prop("pitch", c.Pitch);
                w.Prop("distance", c.Distance);
                w.EndObject();
            }
            w.EndObject();
        }

        static void WriteMeasurement(Json.Writer w, Measurement m)
        {
            w.BeginObject(null);
            w.Prop("id", m.Id);
            w.Prop("type", m.Kind.ToString());
            w.Prop("value", m.Value);
            w.Prop("label", m.Label);
            w.Prop("createdAt", m.CreatedAt);
            // Each point is written as an object with x, y and z, which AsVec reads back on
            // import.
            w.BeginArray("points");
            foreach (Vec3 p in m.Points)
            {
                w.BeginObject(null);
                w.Prop("x", p.X);
                w.Prop("y", p.Y);
                w.Prop("z", p.Z);
                w.EndObject();
            }
            w.EndArray();
            // Element references in measurements carry only ids, not category, name or link name.
            if (m.ElementA != null && !m.ElementA.IsEmpty)
            {
                w.BeginObject("elementA");
                w.Prop("elementId", m.ElementA.ElementId);
                w.Prop("uniqueId", m.ElementA.UniqueId);
                if (m.ElementA.LinkId != 0) w.Prop("linkId", m.ElementA.LinkId);
                w.EndObject();
            }
            if (m.ElementB != null && !m.ElementB.IsEmpty)
            {
                w.BeginObject("elementB");
                w.Prop("elementId", m.ElementB.ElementId);
                w.Prop("uniqueId", m.ElementB.UniqueId);
                if (m.ElementB.LinkId != 0) w.Prop("linkId", m.ElementB.LinkId);
                w.EndObject();
            }
            w.EndObject();
        }

        public void Save(string path)
        {
            // UTF8Encoding(false) writes UTF-8 without a byte-order mark; an existing file is
            // overwritten.
            File.WriteAllText(path, ToJson(), new UTF8Encoding(false));
            Log.Info("Review exported: " + path + " (" + _markups.Count + " markups, " + _measurements.Count + " measurements)");
        }

        // Load returns counts, including how many duplicate ids were
        // renumbered.
        internal sealed class ImportResult
        {
            /// <summary>
            /// Ok is true only when the whole parse finished; otherwise Error holds the reason.
            /// </summary>
            public bool Ok;
            public string Error;
            public string FormatVersion;
            public int MarkupsAdded;
            public int MeasurementsAdded;
            public int Renumbered;
        }

        public ImportResult Load(string path)
        {
            // ReadAllText runs outside LoadJson's try block, so a read error reaches the caller as
            // an exception, not as an ImportResult.
            if (!File.Exists(path)) return new ImportResult { Error = "File not found." };
            string text = File.ReadAllText(path);
            return LoadJson(text);
        }

        public ImportResult LoadJson(string text)
        {
            ImportResult r = new ImportResult();
            try
            {
                if (string.IsNullOrEmpty(text)) { r.Error = "The file is empty."; return r; }
                Json.Value root = Json.Parse(text);
                if (!root.IsObject) { r.Error = "Not a valid review file."; return r; }

                r.FormatVersion = root.Get("formatVersion").Str("");
                if (string.IsNullOrEmpty(r.FormatVersion))
                {
                    r.Error = "Missing formatVersion: this is not a review file.";
                    return r;
                }
                // Only the part before the first dot is checked: "1.4" and "1" pass, while "10.0"
                // yields "10" and is rejected.
                string major = r.FormatVersion.Split('.')[0];
                if (major != "1")
                {
                    r.Error = "Unsupported format version " + r.FormatVersion + ". This build reads version 1.x.";
                    return r;
                }

                // Maps each clashing measurement id from the file to the id it received here,
                // ignoring case.
                Dictionary<string, string> measMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // Measurements come first so the map is complete before any markup's references
                // are rewritten.
                foreach (Json.Value mv in root.Get("measurements").Items)
                {
                    Measurement m = ReadMeasurement(mv);
                    if (m == null) continue;
                    // Clashes count against everything already in the store, including items added
                    // earlier from this same file, so a repeated "M-001" in one file is renumbered
                    // too.
                    if (FindMeasurement(m.Id) != null)
                    {
                        string old = m.Id;
                        m.Id = NextMeasurementId();
                        measMap[old] = m.Id;
                        r.Renumbered++;
                    }
                    _measurements.Add(m);
                    r.MeasurementsAdded++;
                }

                foreach (Json.Value mv in root.Get("markups").Items)
                {
                    Markup m = ReadMarkup(mv);
                    if (m == null) continue;
                    if (FindMarkup(m.Id) != null)
                    {
                        // Nothing references markup ids, so a renumbered markup needs no map.
                        m.Id = NextMarkupId();
                        r.Renumbered++;
                    }
                    for (int i = 0; i < m.MeasurementIds.Count; i++)
                    {
                        string mapped;
                        // References with no mapping are kept as written, whether or not such a
                        // measurement exists.
                        if (measMap.TryGetValue(m.MeasurementIds[i], out mapped)) m.MeasurementIds[i] = mapped;
                    }
                    _markups.Add(m);
                    r.MarkupsAdded++;
                }

                r.Ok = true;
                Raise();
                Log.Info("Review letta: " + r.MarkupsAdded + " markups, " + r.MeasurementsAdded + " measurements, " + r.Renumbered + " renumbered");
            }
            catch (Exception ex)
            {
                // Items appended before the exception stay in the lists, and Changed is not raised
                // on this path.
                r.Ok = false;
                r.Error = ex.Message;
                Log.Warn("Review import failed: " + ex.Message);
            }
            return r;
        }

        static Markup ReadMarkup(Json.Value v)
        {
            if (!v.IsObject) return null;
            Markup m = new Markup();
            m.Id = v.Get("id").Str("");
            // Missing text fields become empty strings and unknown enum text falls back to Issue,
            // Medium and Open.
            if (string.IsNullOrEmpty(m.Id)) return null; // unaddressable markup is unusable
            m.Kind = ParseEnum(v.Get("type").Str(""), MarkupKind.Issue);
            m.Title = v.Get("title").Str("");
            m.Comment = v.Get("comment").Str("");
            m.Priority = ParseEnum(v.Get("priority").Str(""), MarkupPriority.Medium);
            m.Status = ParseEnum(v.Get("status").Str(""), MarkupStatus.Open);
            m.Author = v.Get("author").Str("");
            m.CreatedAt = v.Get("createdAt").Str("");
            m.BcfTopicGuid = v.Get("bcfTopicGuid").Str("");
            m.Snapshot = v.Get("snapshot").Str("");
            m.Position = v.Get("position").AsVec();

            Json.Value el = v.Get("element");
            if (el.IsObject)
            {
                m.Element = new ElementRef();
                m.Element.ElementId = el.Get("elementId").Int64(0);
                m.Element.UniqueId = el.Get("uniqueId").Str("");
                m.Element.LinkId = el.Get("linkId").Int64(0);
                m.Element.LinkName = el.Get("linkName").Str("");
                m.Element.Category = el.Get("category").Str("");
                m.Element.Name = el.Get("name").Str("");
            }

            Json.Value cam = v.Get("camera");
            if (cam.IsObject)
            {
                m.Camera = new CameraState();
                m.Camera.Eye = cam.Get("position").AsVec();
                m.Camera.Target = cam.Get("target").AsVec();
                m.Camera.Up = cam.Get("up").AsVec();
                // Absent camera and rig numbers fall back to the literal defaults given here.
                m.Camera.FovDegrees = cam.Get("fov").Num(55);
                Json.Value rig = cam.Get("rig");
                if (rig.IsObject)
                {
                    m.Camera.HasRig = true;
                    m.Camera.AvatarPosition = rig.Get("avatar").AsVec();
                    m.Camera.Yaw = rig.Get("yaw").Num(0);
                    m.Camera.Pitch = rig.Get("pitch").Num(0);
                    m.Camera.Distance = rig.Get("distance").Num(9.8);
                }
            }

            foreach (Json.Value id in v.Get("measurements").Items)
            {
                string s = id.Str("");
                // Empty or non-string entries are dropped from the reference list.
                if (s.Length > 0) m.MeasurementIds.Add(s);
            }
            return m;
        }

        static Measurement ReadMeasurement(Json.Value v)
        {
            if (!v.IsObject) return null;
            Measurement m = new Measurement();
            m.Id = v.Get("id").Str("");
            if (string.IsNullOrEmpty(m.Id)) return null;
            m.Kind = ParseEnum(v.Get("type").Str(""), MeasureKind.PointToPoint);
            m.Value = v.Get("value").Num(0);
            m.Label = v.Get("label").Str("");
            m.CreatedAt = v.Get("createdAt").Str("");
            foreach (Json.Value p in v.Get("points").Items) m.Points.Add(p.AsVec());
            // Fewer than two points returns null, so LoadJson skips it without counting it.
            if (m.Points.Count < 2) return null;

            Json.Value a = v.Get("elementA");
            if (a.IsObject)
            {
                m.ElementA = new ElementRef();
                m.ElementA.ElementId = a.Get("elementId").Int64(0);
                m.ElementA.UniqueId = a.Get("uniqueId").Str("");
                m.ElementA.LinkId = a.Get("linkId").Int64(0);
            }
            Json.Value b = v.Get("elementB");
            if (b.IsObject)
            {
                m.ElementB = new ElementRef();
                m.ElementB.ElementId = b.Get("elementId").Int64(0);
                m.ElementB.UniqueId = b.Get("uniqueId").Str("");
                m.ElementB.LinkId = b.Get("linkId").Int64(0);
            }
            return m;
        }

        static T ParseEnum<T>(string text, T fallback) where T : struct
        {
            if (string.IsNullOrEmpty(text)) return fallback;
            try
            {
                T v;
                // Spaces are removed and case is ignored, so "point to point" parses as
                // PointToPoint; Enum.TryParse also accepts numeric text, and any other failure
                // returns the fallback.
                if (Enum.TryParse(text.Replace(" ", ""), true, out v)) return v;
            }
            catch { }
            return fallback;
        }
    }
}
