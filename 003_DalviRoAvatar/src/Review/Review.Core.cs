/*
 * Turns the review data into JSON text and back, and keeps that text inside the Revit model. The
 * Json reader walks one shared index passed by ref through the text and builds a tree of Value
 * nodes, skipping malformed parts instead of throwing. The Writer appends indented JSON through
 * Begin/End calls that the caller must pair. MarkupStorage saves by serializing a ReviewStore,
 * cutting the text into fixed-size chunks and writing them as a string array field of an
 * ExtensibleStorage entity on a DataStorage element inside a transaction. Loading finds that
 * element, joins the chunks in order and hands the text to the store, and failures are logged and
 * turned into an empty store or a false result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace DalviRo.Avatar.Review
{
    /// <summary>
    /// Minimal JSON reader/writer - no external dependencies.
    /// Strict on the writing side, tolerant on the reading side.
    /// </summary>
    internal static class Json
    {
        // ---------------------------------------------------------------- read

        public static Value Parse(string text)
        {
            // Only the first top-level value is read and any text after it is ignored; empty or
            // whitespace-only input yields Value.Empty.
            int i = 0;
            return ParseValue(text, ref i) ?? Value.Empty;
        }

        /// <summary>
        /// Skips only the four JSON whitespace characters; since every parser moves the same ref
        /// index, this leaves it on the next significant character.
        /// </summary>
        private static void SkipWhite(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        private static Value ParseValue(string s, ref int i)
        {
            SkipWhite(s, ref i);
            // Running out of text gives the shared Empty node, which reads the same as a literal
            // null.
            if (i >= s.Length) return Value.Empty;
            char c = s[i];
            if (c == '{') return ParseObject(s, ref i);
            if (c == '[') return ParseArray(s, ref i);
            if (c == '"') return new Value { Text = ParseString(s, ref i) };
            // Match checks bounds first, so a truncated "tru" at the end of the text falls through
            // to the number scan instead of indexing past the end.
            if (c == 't' && Match(s, i, "true")) { i += 4; return new Value { IsBool = true, Bool = true }; }
            if (c == 'f' && Match(s, i, "false")) { i += 5; return new Value { IsBool = true, Bool = false }; }
            if (c == 'n' && Match(s, i, "null")) { i += 4; return new Value { IsNull = true }; }
            // Numbers are taken loosely: any run of sign, dot, exponent and digit characters is
            // consumed and double.TryParse decides, so "1.5e3" gives 1500 while "1-2" is consumed
            // but yields Empty.
            int start = i;
            while (i < s.Length && "+-.eE0123456789".IndexOf(s[i]) >= 0) i++;
            double d;
            if (double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return new Value { IsNumber = true, Number = d };
            // When the character starts nothing known (for example 'x') nothing was consumed, so
            // one character is stepped over; the object and array loops depend on this to keep
            // moving.
            if (i == start) i++;                                                     // never loop forever on garbage
            return Value.Empty;
        }

        private static bool Match(string s, int i, string word)
        {
            // Ordinal comparison, so the keywords are case-sensitive and "True" is not a boolean.
            return i + word.Length <= s.Length && string.CompareOrdinal(s, i, word, 0, word.Length) == 0;
        }

        private static Value ParseObject(string s, ref int i)
        {
            // Keys compare ordinally, and a repeated key keeps the last value because the
            // assignment below overwrites it.
            var obj = new Dictionary<string, Value>(StringComparer.Ordinal);
            i++;                                                                    // {
            while (i < s.Length)
            {
                SkipWhite(s, ref i);
                if (i >= s.Length) break;
                // Commas are skipped without checking their position, and any character that
                // cannot start a quoted key is dropped, so {a:1} reads as an empty object.
                if (s[i] == '}') { i++; break; }
                if (s[i] == ',') { i++; continue; }
                if (s[i] != '"') { i++; continue; }
                string key = ParseString(s, ref i);
                SkipWhite(s, ref i);
                // A missing colon is tolerated and the value is parsed straight after the key.
                if (i < s.Length && s[i] == ':') i++;
                obj[key] = ParseValue(s, ref i) ?? Value.Empty;
            }
            // An object left unclosed at the end of the text still returns the members read so
            // far.
            return new Value { Object = obj };
        }

        private static Value ParseArray(string s, ref int i)
        {
            var list = new List<Value>();
            i++;                                                                    // [
            while (i < s.Length)
            {
                SkipWhite(s, ref i);
                if (i >= s.Length) break;
                if (s[i] == ']') { i++; break; }
                if (s[i] == ',') { i++; continue; }
                // Anything other than a comma or the closing bracket is parsed as an element;
                // unreadable characters still advance through ParseValue's one-character step.
                list.Add(ParseValue(s, ref i) ?? Value.Empty);
            }
            return new Value { Array = list };
        }

        private static string ParseString(string s, ref int i)
        {
            var sb = new StringBuilder();
            // Callers only call this with i on the opening quote; an unterminated string runs to
            // the end of the text.
            i++;                                                                    // opening quote
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') break;
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character ends the string without adding anything.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        // Exactly four characters are read as hex: if they are not hex nothing is
                        // added but they are still skipped; if fewer than four remain, nothing is
                        // skipped and they are read as ordinary text. Surrogate pairs arrive as
                        // two escapes, each appended as its own char.
                        if (i + 4 <= s.Length)
                        {
                            int code;
                            if (int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                sb.Append((char)code);
                            i += 4;
                        }
                        break;
                    // Covers \", \\ and \/, and also turns any unknown escape into the character
                    // itself, so \q becomes q.
                    default: sb.Append(e); break;
                }
            }
            return sb.ToString();
        }

        // --------------------------------------------------------------- write

        internal sealed class Writer
        {
            /// <summary>
            /// The whole document is built in memory; ToString returns it, and the text starts with
            /// a newline because every element is placed on a fresh line.
            /// </summary>
            private readonly StringBuilder _sb = new StringBuilder(16 * 1024);
            private int _depth;
            /// <summary>
            /// True once a sibling has been written at the current level; Begin calls reset it so
            /// the first child gets no comma, End calls set it so the next sibling does.
            /// </summary>
            private bool _needComma;

            public override string ToString() { return _sb.ToString(); }

            private void Indent()
            {
                _sb.Append('\n');
                for (int i = 0; i < _depth; i++) _sb.Append("  ");
            }

            /// <summary>
            /// Every element, named or not, goes on a new line indented two spaces per open level,
            /// preceded by a comma when a sibling came before it.
            /// </summary>
            private void Separate()
            {
                if (_needComma) _sb.Append(',');
                Indent();
                _needComma = true;
            }

            /// <summary>
            /// A null name writes an anonymous object, for the root or an array item; each call
            /// must be matched by EndObject, and nothing checks the nesting.
            /// </summary>
            public Writer BeginObject(string name = null)
            {
                Separate();
                if (name != null) { WriteString(name); _sb.Append(": "); }
                _sb.Append('{');
                _depth++;
                _needComma = false;
                return this;
            }

            public Writer EndObject()
            {
                // Depth drops before indenting so the closing brace lines up with the line that
                // opened the object.
                _depth--;
                Indent();
                _sb.Append('}');
                _needComma = true;
                return this;
            }

            /// <summary>
            /// Arrays always carry a name, so they can only be members of an object; their items
            /// come from StringItem or BeginObject with no name.
            /// </summary>
            public Writer BeginArray(string name)
            {
                Separate();
                WriteString(name);
                _sb.Append(": [");
                _depth++;
                _needComma = false;
                return this;
            }

            public Writer EndArray()
            {
                _depth--;
                Indent();
                _sb.Append(']');
                _needComma = true;
                return this;
            }

            public Writer Prop(string name, string value)
            {
                Separate();
                WriteString(name);
                _sb.Append(": ");
                WriteString(value ?? "");
                return this;
            }

            public Writer Prop(string name, double value)
            {
                Separate();
                WriteString(name);
                _sb.Append(": ");
                // "0.######" keeps at most six decimals and drops trailing zeros: 2.5 is written
                // as 2.5, 3.0 as 3 and 1.0000004 as 1.
                _sb.Append(value.ToString("0.######", CultureInfo.InvariantCulture));
                return this;
            }

            public Writer Prop(string name, long value)
            {
                Separate();
                WriteString(name);
                _sb.Append(": ");
                _sb.Append(value.ToString(CultureInfo.InvariantCulture));
                return this;
            }

            public Writer Prop(string name, bool value)
            {
                Separate();
                WriteString(name);
                _sb.Append(": ").Append(value ? "true" : "false");
                return this;
            }

            /// <summary>
            /// Writes a named object with x, y and z numbers, the shape Value.AsVec reads back.
            /// </summary>
            public Writer Vec(string name, Vec3 v)
            {
                BeginObject(name);
                Prop("x", v.X);
                Prop("y", v.Y);
                Prop("z", v.Z);
                EndObject();
                return this;
            }

            public Writer StringItem(string value)
            {
                Separate();
                WriteString(value ?? "");
                return this;
            }

            private void WriteString(string s)
            {
                _sb.Append('"');
                foreach (char c in s)
                {
                    switch (c)
                    {
                        case '"': _sb.Append("\\\""); break;
                        case '\\': _sb.Append("\\\\"); break;
                        case '\n': _sb.Append("\\n"); break;
                        case '\r': _sb.Append("\\r"); break;
                        case '\t': _sb.Append("\\t"); break;
                        default:
                            if (c < 0x20) _sb.Append("\\u").Append(((int)c).ToString("x4"));
                            else _sb.Append(c);
                            break;
                    }
                }
                _sb.Append('"');
            }
        }

        // ------------------------------------------------------------- values

        internal sealed class Value
        {
            /// <summary>
            /// The one node returned for every missing or unreadable value; since it is shared,
            /// changing its fields would change every such lookup.
            /// </summary>
            public static readonly Value Empty = new Value { IsNull = true };
            /// <summary>
            /// A node's kind is given by which of these is set: Object, Array or Text non-null, or
            /// one of the Is flags; the parser sets exactly one per node.
            /// </summary>
            public Dictionary<string, Value> Object;
            public List<Value> Array;
            public string Text;
            public double Number;
            public bool Bool;
            public bool IsNumber, IsBool, IsNull;

            public bool IsObject { get { return Object != null; } }
            public bool IsArray { get { return Array != null; } }

            public Value this[string key]
            {
                get
                {
                    Value v;
                    // Returns null for a missing key or when the node is not an object; Get wraps
                    // this with Empty.
                    return Object != null && Object.TryGetValue(key, out v) ? v : null;
                }
            }

            public string Str(string fallback = "")
            {
                // Numbers are turned into text with the same six-decimal format the Writer uses;
                // booleans and nulls give the fallback.
                if (Text != null) return Text;
                if (IsNumber) return Number.ToString("0.######", CultureInfo.InvariantCulture);
                return fallback;
            }

            public double Num(double fallback = 0.0)
            {
                if (IsNumber) return Number;
                double d;
                // Numeric text is accepted too, so "12.5" reads as 12.5, while booleans and nulls
                // give the fallback.
                if (Text != null && double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                return fallback;
            }

            public long Int64(long fallback = 0)
            {
                // Math.Round rounds halves to even, so 2.5 reads as 2 and 3.5 as 4; text must be a
                // whole number, so "12.5" gives the fallback.
                if (IsNumber) return (long)Math.Round(Number);
                long l;
                if (Text != null && long.TryParse(Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
                return fallback;
            }

            /// <summary>
            /// Only real JSON booleans count; the string "true" gives the fallback.
            /// </summary>
            public bool Flag(bool fallback = false) { return IsBool ? Bool : fallback; }

            /// <summary>
            /// Non-arrays yield a new empty list, so callers can loop without a null check, but
            /// anything added to it is lost.
            /// </summary>
            public List<Value> Items { get { return Array ?? new List<Value>(); } }

            public Vec3 AsVec()
            {
                // A non-object gives the zero vector, and a missing or non-numeric component reads
                // as 0.
                return Object == null
                    ? default(Vec3)
                    : new Vec3(Get("x").Num(), Get("y").Num(), Get("z").Num());
            }

            /// <summary>
            /// Never returns null, so lookups can be chained, e.g. v.Get("a").Get("b").Num() on a
            /// document without "a" gives 0.
            /// </summary>
            public Value Get(string key) { return this[key] ?? Empty; }
        }
    }

    /// <summary>
    /// Persistence of the review: the whole <see cref="ReviewStore"/> serialized as JSON and stored in the
    /// model itself, split into string chunks in an <c>ExtensibleStorage</c> entity on a <c>DataStorage</c> element.
    /// </summary>
    internal static class MarkupStorage
    {
        /// <summary>
        /// The schema is identified by this GUID; Lookup and FindHolder rely on it alone to find
        /// stored data, so a different GUID would not see data already saved.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("9F2C6B18-4E7A-4D31-95C6-1B3A7E8D2F04");
        private const string SchemaName = "RaldaLiaAvatarReview";
        private const string FieldName = "ReviewJson";
        private const string VendorId = "SYVONOR";
        private const string HolderName = "Syvonor Avatar - Review";
        /// <summary>
        /// Maximum characters per array element: a 40000-character JSON is stored as three chunks
        /// of 16384, 16384 and 7232.
        /// </summary>
        private const int ChunkSize = 16384;

        private static Schema GetOrCreateSchema()
        {
            // An already registered schema with this GUID is reused and a new one is built only
            // when none exists; read and write access are public.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema != null) return schema;
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetVendorId(VendorId);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetDocumentation("Syvonor - Avatar Walk Mode review data (JSON).");
            builder.AddArrayField(FieldName, typeof(string)).SetDocumentation("Review document as JSON, split into chunks.");
            return builder.Finish();
        }

        /// <summary>
        /// Returns the first DataStorage carrying a valid entity of the schema, ignoring any
        /// others; without the schema, or on an error (which is logged), it returns null.
        /// </summary>
        private static DataStorage FindHolder(Document doc)
        {
            try
            {
                var schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return null;
                foreach (var ds in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>())
                {
                    var e = ds.GetEntity(schema);
                    if (e != null && e.IsValid()) return ds;
                }
            }
            catch (Exception ex) { Util.Log.Warn("MarkupStorage.FindHolder: " + ex.Message); }
            return null;
        }

        /// <summary>Everything that is stored in the model, or an empty store.</summary>
        public static ReviewStore Load(Document doc)
        {
            // Never returns null: model and project names are filled even when the model holds no
            // review data or reading fails.
            var store = new ReviewStore();
            if (doc == null) return store;
            store.ModelName = SafeTitle(doc);
            store.ProjectName = SafeProjectName(doc);
            try
            {
                var schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return store;
                DataStorage holder = FindHolder(doc);
                if (holder == null) return store;
                var entity = holder.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return store;

                var chunks = entity.Get<IList<string>>(FieldName);
                if (chunks == null || chunks.Count == 0) return store;
                var sb = new StringBuilder();
                // Chunks are joined in list order, the order Save wrote them, which restores the
                // original JSON text.
                foreach (var c in chunks) sb.Append(c);
                string json = sb.ToString();
                if (string.IsNullOrEmpty(json)) return store;

                var r = store.LoadJson(json);
                if (!r.Ok)
                {
                    Util.Log.Warn("MarkupStorage: lettura fallita (" + r.Error + ")");
                    // On a parse failure a new store holding only the names is returned instead of
                    // the one LoadJson may have partly filled.
                    return new ReviewStore { ModelName = SafeTitle(doc), ProjectName = SafeProjectName(doc) };
                }
                Util.Log.Info("MarkupStorage: letti " + store.Markups.Count + " markup dal modello");
            }
            catch (Exception ex) { Util.Log.Warn("MarkupStorage.Load: " + ex.Message); }
            return store;
        }

        /// <summary>Number of markups stored in the model; 0 when the model holds nothing yet.</summary>
        public static int Count(Document doc)
        {
            // Performs a full Load and JSON parse just to count, so its cost grows with the stored
            // review.
            try { return Load(doc).Markups.Count; }
            catch { return 0; }
        }

        /// <summary>Writes the store into the model, in a transaction of its own.</summary>
        public static bool Save(Document doc, ReviewStore store)
        {
            if (doc == null || store == null) return false;
            // Checked before any transaction starts, so a read-only model returns false without
            // touching it.
            if (doc.IsReadOnly)
            {
                Util.Log.Warn("MarkupStorage.Save: documento in sola lettura");
                return false;
            }
            try
            {
                string json = store.ToJson();
                var chunks = new List<string>();
                // Math.Min makes the last chunk as long as whatever remains.
                for (int i = 0; i < json.Length; i += ChunkSize)
                    chunks.Add(json.Substring(i, Math.Min(ChunkSize, json.Length - i)));
                // An empty JSON is still stored as one empty chunk; Load treats empty joined text
                // as nothing stored.
                if (chunks.Count == 0) chunks.Add(string.Empty);

                // Save opens its own transaction, so calling it while another transaction is
                // active on the document throws inside Start, which is logged and returns false.
                using (var t = new Transaction(doc, "Syvonor - save review"))
                {
                    t.Start();
                    var schema = GetOrCreateSchema();
                    DataStorage holder = FindHolder(doc);
                    if (holder == null)
                    {
                        holder = DataStorage.Create(doc);
                        // Failing to name the new element is ignored; FindHolder locates it by its
                        // entity, not its name.
                        try { holder.Name = HolderName; } catch { }
                    }
                    // A new entity replaces whatever entity of this schema the holder had, so
                    // chunks from an earlier, longer save do not remain.
                    var entity = new Entity(schema);
                    entity.Set<IList<string>>(FieldName, chunks);
                    holder.SetEntity(entity);
                    t.Commit();
                }
                Util.Log.Info("MarkupStorage: salvati " + store.Markups.Count + " markup nel modello ("
                              + json.Length + " caratteri in " + chunks.Count + " pezzi)");
                return true;
            }
            catch (Exception ex)
            {
                Util.Log.Error("MarkupStorage.Save", ex);
                return false;
            }
        }

        /// <summary>
        /// Both helpers return an empty string when the value is null or reading it throws.
        /// </summary>
        private static string SafeTitle(Document doc) { try { return doc.Title ?? ""; } catch { return ""; } }

        private static string SafeProjectName(Document doc)
        {
            try { var p = doc.ProjectInformation; return p == null ? "" : p.Name ?? ""; } catch { return ""; }
        }
    }
}
