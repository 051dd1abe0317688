/*
 * Reads a BCF ZIP into a BcfFile. Read scans the archive's entries in order: a bcf.version entry
 * sets the version, and each markup.bcf becomes one topic through ReadTopic, which finds that
 * topic's viewpoint part in the same folder and fills the camera and selection through
 * ReadViewpoint. Every XML part goes through Parse, which builds a small tree of Node objects.
 * Lookups on that tree match names case-insensitively and return "" or null instead of throwing,
 * so absent elements simply leave defaults in place. A markup part that fails to read is recorded
 * in Problems and the scan moves on; an oversized or malformed version part throws out of Read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace DalviRo.Avatar.Review
{
    /// <summary>Reader for the BCF archives the rest of the industry writes.</summary>
    ///
    /// <remarks>
    /// Parsed with an XmlReader that prohibits DTDs and resolves nothing external. Elements
    /// and attributes are matched on their LocalName, so namespaces and prefixes do not
    /// matter, and whatever the reader cannot use is ignored.
    /// </remarks>
    internal static class BcfImport
    {
        /// <summary>
        /// Upper limit on an entry's uncompressed length. Text refuses any larger part before
        /// decompressing it.
        /// </summary>
        private const int MaxPartBytes = 8 * 1024 * 1024;
        private const int MaxTopics = 5000;

        /// <summary>Reads every topic in the archive.</summary>
        public static BcfFile Read(string path)
        {
            BcfFile file = new BcfFile();

            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Entries are matched by file name only, so a bcf.version or markup.bcf in any
                    // folder counts. If there are several bcf.version entries, the last one read
                    // wins.
                    if (string.Equals(entry.Name, "bcf.version", StringComparison.OrdinalIgnoreCase))
                    {
                        file.Version = VersionOf(Text(entry));
                    }
                    else if (string.Equals(entry.Name, "markup.bcf", StringComparison.OrdinalIgnoreCase))
                    {
                        // A file with more topics than any real design uses is malformed at
                        // best, assembled to exhaust memory at worst.
                        if (file.Topics.Count >= MaxTopics)
                        {
                            file.Problems.Add("More than " + MaxTopics
                                + " topics: the rest were skipped.");
                            // The break ends the whole scan, so no later entries are looked at,
                            // including a bcf.version that comes after this point.
                            break;
                        }

                        // For example, "abc/markup.bcf" gives the folder "abc"; a markup at the
                        // archive root gives "".
                        string folder = FolderOf(entry.FullName);

                        try
                        {
                            // Text, Parse and ReadTopic may throw, for example on an oversized
                            // part, malformed XML or a missing Topic element. The catch below
                            // turns any of these into a problem line.
                            BcfTopicRead topic = ReadTopic(zip, folder, Text(entry));
                            if (topic != null) file.Topics.Add(topic);
                        }
                        catch (Exception ex)
                        {
                            // One bad topic stops that topic only: the rest are still read.
                            file.Problems.Add((folder.Length > 0 ? folder : "a topic")
                                + ": " + ex.Message);
                        }
                    }
                }
            }

            // Problems are logged only as a count; the messages stay in the returned BcfFile.
            Util.Log.Info("BCF letto: " + path + " (" + file.Topics.Count + " topic, "
                + file.Problems.Count + " problemi)");
            return file;
        }

        private static string FolderOf(string fullName)
        {
            int cut = (fullName ?? "").LastIndexOf('/');
            // A slash at position 0, or no slash, gives ""; only a cut after the first character
            // yields a folder.
            return cut > 0 ? fullName.Substring(0, cut) : "";
        }

        // --- parts ---------------------------------------------------------

        private static string Text(ZipArchiveEntry entry)
        {
            // Length is the uncompressed size recorded in the archive, so the check happens before
            // any data is inflated.
            if (entry.Length > MaxPartBytes)
                throw new InvalidDataException("The part " + entry.FullName
                    + " is too large to read.");

            using (Stream stream = entry.Open())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                return reader.ReadToEnd();
        }

        /// <summary>The member of the archive at the given folder and name, if present.</summary>
        ///
        /// <remarks>
        /// Resolved case-insensitively against the names actually present.
        /// </remarks>
        private static ZipArchiveEntry Find(ZipArchive zip, string folder, string name)
        {
            // Parts at the root are looked up without a leading slash, matching how FolderOf
            // returns "" for them.
            string wanted = (folder.Length > 0 ? folder + "/" : "") + name;

            // A linear scan of every entry, run once per topic, so the cost grows with the number
            // of topics times the number of entries.
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                if (string.Equals(entry.FullName, wanted, StringComparison.OrdinalIgnoreCase))
                    return entry;
            }
            return null;
        }

        // --- markup --------------------------------------------------------

        private static BcfTopicRead ReadTopic(ZipArchive zip, string folder, string xml)
        {
            Node root = Parse(xml);
            // An empty part yields null here, and Read then simply adds no topic.
            if (root == null) return null;

            Node topic = root.Child("Topic");
            if (topic == null) throw new InvalidDataException("no Topic element.");

            BcfTopicRead t = new BcfTopicRead();
            // Attr returns null for an absent attribute, so TopicType and TopicStatus may end up
            // null. Value always returns a trimmed string, never null.
            t.Guid = topic.Attr("Guid");
            t.TopicType = topic.Attr("TopicType");
            t.TopicStatus = topic.Attr("TopicStatus");
            t.Title = topic.Value("Title");
            t.Priority = topic.Value("Priority");
            t.Description = topic.Value("Description");
            t.CreationDate = topic.Value("CreationDate");
            t.CreationAuthor = topic.Value("CreationAuthor");
            t.ModifiedDate = topic.Value("ModifiedDate");
            t.ModifiedAuthor = topic.Value("ModifiedAuthor");

            // The XSD requires Guid, so a topic without one still has to be shown: fall back
            // to a stable one.
            if (string.IsNullOrEmpty(t.Guid))
                t.Guid = BcfExport.TopicGuid(folder, t.Title, "no-guid");

            // Comments, in the order they were written.
            List<string> comments = new List<string>();
            // Only Comment elements directly under the root are read. Each one's text comes from
            // its own child element, also named Comment.
            foreach (Node c in root.All("Comment"))
            {
                string text = c.Value("Comment");
                if (string.IsNullOrEmpty(text)) continue;

                string author = c.Value("Author");
                string date = Day(c.Value("Date"));

                string line = author;
                // Builds "author, yyyy-MM-dd: text" when both are known, "author: text" or
                // "yyyy-MM-dd: text" when only one is, and just the text when neither is.
                if (date.Length > 0) line = line.Length > 0 ? line + ", " + date : date;
                comments.Add(line.Length > 0 ? line + ": " + text : text);
            }
            t.Comments = comments;

            // Viewpoints/Viewpoint holds the bcfv file name for one viewpoint
            string viewpoint = null;
            // The first Viewpoints element with a non-empty Viewpoint name wins; later ones are
            // ignored.
            foreach (Node vp in root.All("Viewpoints"))
            {
                string name = vp.Value("Viewpoint");
                if (!string.IsNullOrEmpty(name)) { viewpoint = name; break; }
            }

            // Without a named viewpoint, the fixed name the exporter writes is tried. A missing
            // viewpoint part leaves the topic with no camera and no components.
            ZipArchiveEntry vpEntry = Find(zip, folder, viewpoint ?? "viewpoint.bcfv");
            if (vpEntry != null) ReadViewpoint(t, Text(vpEntry));

            return t;
        }

        // --- viewpoint ------------------------------------------------------

        private static void ReadViewpoint(BcfTopicRead t, string xml)
        {
            Node root = Parse(xml);
            if (root == null) return;

            // The camera: perspective first, orthogonal otherwise.
            Node cam = root.Child("PerspectiveCamera");
            // A perspective camera is preferred when both are present. Only that kind carries a
            // FieldOfView.
            bool perspective = cam != null;
            if (cam == null) cam = root.Child("OrthogonalCamera");

            if (cam != null)
            {
                double[] eye = Vector(cam.Child("CameraViewPoint"));
                double[] dir = Vector(cam.Child("CameraDirection"));
                double[] up = Vector(cam.Child("CameraUpVector"));

                // A camera needs both a position and a direction that parse; otherwise HasCamera
                // stays false and the fields keep their defaults.
                if (eye != null && dir != null)
                {
                    t.HasCamera = true;
                    t.EyeX = eye[0]; t.EyeY = eye[1]; t.EyeZ = eye[2];
                    t.DirX = dir[0]; t.DirY = dir[1]; t.DirZ = dir[2];
                    if (up != null)
                    {
                        t.UpX = up[0]; t.UpY = up[1]; t.UpZ = up[2];
                    }
                    else
                    {
                        // A missing or unparseable up vector defaults to +Z.
                        t.UpX = 0.0; t.UpY = 0.0; t.UpZ = 1.0;
                    }

                    // An absent or unparseable FieldOfView falls back to 55, as does any
                    // orthogonal camera. The value is not clamped here.
                    t.FieldOfView = perspective
                        ? Number(cam.Value("FieldOfView"), 55.0)
                        : 55.0;
                }
            }

            // Components under Selection are what the reviewer picked.
            Node components = root.Child("Components");
            if (components == null) return;

            Node selection = components.Child("Selection");
            if (selection == null) return;

            foreach (Node comp in selection.All("Component"))
            {
                BcfComponent c = new BcfComponent();
                // The ?? keeps IfcGuid non-null for the length test below; Value already returns
                // "" for a missing AuthoringToolId.
                c.IfcGuid = comp.Attr("IfcGuid") ?? "";
                c.AuthoringToolId = comp.Value("AuthoringToolId");
                // Components are kept if they have either identifier, unlike the exporter, which
                // requires an IfcGuid.
                if (c.IfcGuid.Length == 0 && c.AuthoringToolId.Length == 0) continue;
                t.Components.Add(c);
            }
        }

        /// <summary>
        /// Returns X, Y and Z, or null if the node is missing or any coordinate fails to parse.
        /// </summary>
        private static double[] Vector(Node n)
        {
            if (n == null) return null;

            double x, y, z;
            if (!TryNumber(n.Value("X"), out x)) return null;
            if (!TryNumber(n.Value("Y"), out y)) return null;
            if (!TryNumber(n.Value("Z"), out z)) return null;
            return new double[] { x, y, z };
        }

        // --- XML -----------------------------------------------------------

        /// <summary>Parses a document into a tree of elements, namespace-agnostic.</summary>
        ///
        /// <remarks>
        /// Elements and attributes are stored by LocalName, so prefixed and unprefixed
        /// names are found alike.
        /// </remarks>
        private static Node Parse(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return null;

            XmlReaderSettings settings = new XmlReaderSettings();
            // Prohibiting DTDs and setting no resolver stop entity expansion and external fetches.
            // A document that declares a DTD makes the reader throw.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            settings.IgnoreWhitespace = true;
            settings.CloseInput = true;

            using (StringReader source = new StringReader(xml))
            using (XmlReader reader = XmlReader.Create(source, settings))
            {
                Node root = null;
                Stack<Node> stack = new Stack<Node>();

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        // Each element becomes a Node attached to the element currently open on
                        // the stack. The first element becomes the root, and any later top-level
                        // element is dropped.
                        case XmlNodeType.Element:
                            Node node = new Node();
                            node.Name = reader.LocalName;

                            if (reader.HasAttributes)
                            {
                                while (reader.MoveToNextAttribute())
                                    node.Attributes[reader.LocalName] = reader.Value;
                                reader.MoveToElement();
                            }

                            if (stack.Count > 0) stack.Peek().Children.Add(node);
                            else root = node;

                            // An empty element such as <X/> produces no EndElement, so pushing it
                            // would leave the stack one level too deep.
                            if (!reader.IsEmptyElement) stack.Push(node);
                            break;

                        case XmlNodeType.EndElement:
                            if (stack.Count > 0) stack.Pop();
                            break;

                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                        case XmlNodeType.SignificantWhitespace:
                            // Text split by child elements or CDATA is concatenated into the open
                            // element's Text. For example, <a>1<b/>2</a> gives a Text of "12".
                            if (stack.Count > 0) stack.Peek().Text += reader.Value;
                            break;
                    }
                }

                return root;
            }
        }

        /// <summary>
        /// Returns the VersionId attribute of the root if it is present, otherwise the
        /// DetailedVersion text, otherwise "".
        /// </summary>
        private static string VersionOf(string xml)
        {
            Node root = Parse(xml);
            if (root == null) return "";

            string id = root.Attr("VersionId");
            if (!string.IsNullOrEmpty(id)) return id;

            return root.Value("DetailedVersion");
        }

        // --- scalars -------------------------------------------------------

        private static double Number(string text, double fallback)
        {
            double value;
            return TryNumber(text, out value) ? value : fallback;
        }

        private static bool TryNumber(string text, out double value)
        {
            // NumberStyles.Float with the invariant culture accepts a sign, a '.' decimal point,
            // an exponent and surrounding spaces, but not thousands separators. "1,5" therefore
            // fails to parse.
            return double.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value);
        }

        private static string Day(string iso)
        {
            DateTime moment;
            // A time with an offset is converted to UTC before the day is taken, so the day can
            // shift. For example, 23:30 at -02:00 becomes 01:30 UTC on the next day. Unparseable
            // text gives "".
            if (string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out moment))
                return "";
            return moment.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // --- tree ----------------------------------------------------------

        private sealed class Node
        {
            /// <summary>
            /// Holds the element's LocalName, with any prefix removed.
            /// </summary>
            public string Name = "";
            public string Text = "";
            public readonly Dictionary<string, string> Attributes =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<Node> Children = new List<Node>();

            /// <summary>
            /// Returns the first direct child with that name, ignoring case, or null. Grandchildren
            /// are not searched.
            /// </summary>
            public Node Child(string name)
            {
                foreach (Node c in Children)
                    if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return c;
                return null;
            }

            /// <summary>
            /// Lazy and limited to direct children, in document order.
            /// </summary>
            public IEnumerable<Node> All(string name)
            {
                foreach (Node c in Children)
                    if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) yield return c;
            }

            public string Value(string name)
            {
                Node c = Child(name);
                // Returns "" when the child is absent, so callers can test Length without checking
                // for null.
                return c != null ? (c.Text ?? "").Trim() : "";
            }

            public string Attr(string name)
            {
                string value;
                // Returns null rather than "" when the attribute is absent, which is why ReadTopic
                // and ReadViewpoint check for null or use ??.
                return Attributes.TryGetValue(name, out value) ? value : null;
            }
        }
    }

    /// <summary>What one BCF file contained.</summary>
    internal sealed class BcfFile
    {
        /// <summary>
        /// Remains "" when the archive has no bcf.version part.
        /// </summary>
        public string Version = "";
        public readonly List<BcfTopicRead> Topics = new List<BcfTopicRead>();
        /// <summary>
        /// One line per markup part that could not be read, plus one if the topic limit was
        /// reached.
        /// </summary>
        public readonly List<string> Problems = new List<string>();
    }

    /// <summary>One topic as the importer reads it, rather than as the exporter writes it.</summary>
    internal sealed class BcfTopicRead
    {
        /// <summary>
        /// Filled from the markup. When the markup has none, it is replaced by a hash of the folder
        /// and title.
        /// </summary>
        public string Guid = "";
        public string Title = "";
        public string Description = "";
        public string TopicType = "";
        public string TopicStatus = "";
        public string Priority = "";
        public string CreationDate = "";
        public string CreationAuthor = "";
        public string ModifiedDate = "";
        public string ModifiedAuthor = "";

        // Comment text in order
        public List<string> Comments = new List<string>();

        public bool HasCamera;
        public double EyeX, EyeY, EyeZ;
        public double DirX, DirY, DirZ;
        public double UpX, UpY, UpZ;
        /// <summary>
        /// Matches the fallback used for orthogonal cameras and unreadable values.
        /// </summary>
        public double FieldOfView = 55.0;

        public readonly List<BcfComponent> Components = new List<BcfComponent>();
    }
}
