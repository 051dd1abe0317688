/*
 * Builds a BCF ZIP archive from a list of topics. Write creates the target file and adds the
 * version part first. For each non-null topic it then adds a markup part, a viewpoint part and,
 * when bytes are present, a PNG snapshot, all under a folder named by the topic's Guid. MarkupFile
 * and ViewpointFile build the XML by string concatenation: free text goes through Escape and
 * numbers through Num, so the output does not depend on the current culture. The markup part
 * refers to viewpoint.bcfv and snapshot.png, the same fixed names Write gives the entries, so
 * these names must change together. IfcGuid and TopicGuid are standalone helpers that produce
 * identifiers for callers to put into topics and components.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace DalviRo.Avatar.Review
{
    /// <summary>BCF 2.1 writer with no dependency beyond what the add-in already targets.</summary>
    ///
    /// <remarks>
    /// A BCF file is a ZIP carrying one markup and one viewpoint (the camera and which
    /// components are selected) per topic, plus the bcf.version marker.
    /// </remarks>
    internal static class BcfExport
    {
        /// <summary>
        /// Written both as the VersionId attribute and as the DetailedVersion text of the version
        /// part.
        /// </summary>
        public const string Version = "2.1";
        /// <summary>
        /// Appended without escaping into every selected component, so it must stay free of XML
        /// special characters.
        /// </summary>
        public const string OriginatingSystem = "Syvonor Avatar";

        private const string VersionFileName = "bcf.version";
        private const string UnknownAuthor = "unknown";

        /// <summary>Writes the topics to a BCF zip.</summary>
        public static void Write(string path, IList<BcfTopic> topics)
        {
            // The check covers only the list; null entries inside it are skipped in the loop.
            if (topics == null)
                throw new ArgumentNullException("topics");

            // FileMode.Create truncates an existing file at path. Disposing the ZipArchive before
            // the FileStream writes the central directory, which is why the using blocks are
            // nested in this order.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // The version marker is the first entry, ahead of every topic folder.
                PutText(zip, VersionFileName, VersionFile());

                foreach (BcfTopic topic in topics)
                {
                    if (topic == null) continue;

                    // The topic Guid is used unescaped as the folder name. Two topics with the
                    // same Guid would put their parts in the same folder.
                    PutText(zip, topic.Guid + "/markup.bcf", MarkupFile(topic));
                    PutText(zip, topic.Guid + "/viewpoint.bcfv", ViewpointFile(topic));

                    // The snapshot entry is added under the same condition that MarkupFile uses to
                    // emit its Snapshot element, so the markup never refers to an image that is
                    // not there.
                    if (topic.Snapshot != null && topic.Snapshot.Length > 0)
                        PutBytes(zip, topic.Guid + "/snapshot.png", topic.Snapshot);
                }
            }

            Util.Log.Info("Markup esportati in BCF: " + path + " (" + topics.Count + " topic)");
        }

        private static string VersionFile()
        {
            return Head()
                + "<Version VersionId=\"" + Version + "\">"
                + "<DetailedVersion>" + Version + "</DetailedVersion>"
                + "</Version>";
        }

        /// <summary>
        /// Returns the markup XML for one topic: a Topic element with its optional attributes and
        /// children, followed by a Viewpoints element that points at the fixed part names.
        /// </summary>
        private static string MarkupFile(BcfTopic t)
        {
            StringBuilder sb = new StringBuilder(512);
            sb.Append(Head());
            sb.Append("<Markup>");

            // The Guid is appended raw, like the ViewpointGuid below; the other attribute values
            // pass through Escape.
            sb.Append("<Topic Guid=\"").Append(t.Guid).Append("\"");
            if (!string.IsNullOrEmpty(t.TopicType)) sb.Append(" TopicType=\"").Append(Escape(t.TopicType)).Append("\"");
            if (!string.IsNullOrEmpty(t.TopicStatus)) sb.Append(" TopicStatus=\"").Append(Escape(t.TopicStatus)).Append("\"");
            sb.Append(">");

            // An empty title falls back to the topic Id. For example, Title "" and Id "M12" give a
            // Title of "M12". If both are empty, the Title element is written empty.
            sb.Append("<Title>").Append(Escape(Fallback(t.Title, t.Id))).Append("</Title>");
            if (!string.IsNullOrEmpty(t.Priority))
                sb.Append("<Priority>").Append(Escape(t.Priority)).Append("</Priority>");
            // Zero and negative indexes leave the element out altogether.
            if (t.Index > 0)
                sb.Append("<Index>").Append(t.Index.ToString(CultureInfo.InvariantCulture)).Append("</Index>");
            // CreationDate is always written, even when it is empty; Escape turns null into "".
            sb.Append("<CreationDate>").Append(Escape(t.CreationDate)).Append("</CreationDate>");
            // A missing author is written as "unknown".
            sb.Append("<CreationAuthor>").Append(Escape(Fallback(t.CreationAuthor, UnknownAuthor))).Append("</CreationAuthor>");
            if (!string.IsNullOrEmpty(t.Description))
                sb.Append("<Description>").Append(Escape(t.Description)).Append("</Description>");
            sb.Append("</Topic>");

            sb.Append("<Viewpoints Guid=\"").Append(t.ViewpointGuid).Append("\">");
            sb.Append("<Viewpoint>viewpoint.bcfv</Viewpoint>");
            if (t.Snapshot != null && t.Snapshot.Length > 0)
                sb.Append("<Snapshot>snapshot.png</Snapshot>");
            sb.Append("</Viewpoints>");

            sb.Append("</Markup>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the viewpoint XML: the component selection, a default-visible Visibility
        /// element, and a perspective camera only when HasCamera is set.
        /// </summary>
        private static string ViewpointFile(BcfTopic t)
        {
            StringBuilder sb = new StringBuilder(512);
            sb.Append(Head());
            sb.Append("<VisualizationInfo Guid=\"").Append(t.ViewpointGuid).Append("\">");

            sb.Append("<Components>");
            // A non-empty list always opens a Selection element, even if every entry in it is then
            // skipped, which leaves the Selection empty.
            if (t.Components != null && t.Components.Count > 0)
            {
                sb.Append("<Selection>");
                foreach (BcfComponent c in t.Components)
                {
                    // Components without an IfcGuid are dropped, even when they carry an
                    // AuthoringToolId.
                    if (c == null || string.IsNullOrEmpty(c.IfcGuid)) continue;

                    sb.Append("<Component IfcGuid=\"").Append(Escape(c.IfcGuid)).Append("\">");
                    sb.Append("<OriginatingSystem>").Append(OriginatingSystem).Append("</OriginatingSystem>");
                    if (!string.IsNullOrEmpty(c.AuthoringToolId))
                    {
                        sb.Append("<AuthoringToolId>")
                          .Append(Escape(c.AuthoringToolId))
                          .Append("</AuthoringToolId>");
                    }
                    sb.Append("</Component>");
                }
                sb.Append("</Selection>");
            }
            sb.Append("<Visibility DefaultVisibility=\"true\"/>");
            sb.Append("</Components>");

            if (t.HasCamera)
            {
                sb.Append("<PerspectiveCamera>");
                Point(sb, "CameraViewPoint", t.EyeX, t.EyeY, t.EyeZ);
                Point(sb, "CameraDirection", t.DirX, t.DirY, t.DirZ);
                Point(sb, "CameraUpVector", t.UpX, t.UpY, t.UpZ);

                // FieldOfView has constraints in BCF 2.1
                double fov = Clamp(t.FieldOfView, 45.0, 60.0);
                sb.Append("<FieldOfView>").Append(Num(fov)).Append("</FieldOfView>");
                sb.Append("</PerspectiveCamera>");
            }
            sb.Append("</VisualizationInfo>");

            return sb.ToString();
        }

        /// <summary>
        /// Writes one element named tag with X, Y and Z children, each formatted by Num.
        /// </summary>
        private static void Point(StringBuilder sb, string tag, double x, double y, double z)
        {
            sb.Append("<").Append(tag).Append(">");
            sb.Append("<X>").Append(Num(x)).Append("</X>");
            sb.Append("<Y>").Append(Num(y)).Append("</Y>");
            sb.Append("<Z>").Append(Num(z)).Append("</Z>");
            sb.Append("</").Append(tag).Append(">");
        }

        /// <summary>A Revit unique id compressed to the 22-character IFC GUID.</summary>
        public static string IfcGuid(Guid guid)
        {
            // The 64 symbols are indexed by a 6-bit value, so every index computed below stays in
            // range.
            const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

            // The 128 bits a GUID carries, split into two 64-bit halves
            string hex = guid.ToString("N");
            // The "N" format gives 32 hex digits with no dashes. The first 16 digits become the
            // high half and the last 16 the low half.
            ulong high = ulong.Parse(hex.Substring(0, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            ulong low = ulong.Parse(hex.Substring(16, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

            // 128 = 2 + 21 * 6, so the first of the 22 symbols takes two bits and the rest six
            char[] symbols = new char[22];
            for (int i = 0; i < 22; i++)
            {
                // Symbol i reads the bits starting at 6*(21-i). For example, i=1 starts at bit 120
                // and i=21 at bit 0, so the symbols run from the most significant bits to the
                // least.
                int shift = 6 * (21 - i);
                int bits = 6;

                if (i == 0)
                {
                    bits = 2; // 2 leftover bits
                }

                // The mask keeps 2 bits for the first symbol and 6 for the others. The first index
                // is therefore 0 to 3 and the rest 0 to 63.
                symbols[i] = Alphabet[(int)(BitsAt(high, low, shift) & (ulong)((1 << bits) - 1))];
            }

            return new string(symbols);
        }

        /// <summary>The 128-bit value shifted right by the given count, low 64 bits.</summary>
        private static ulong BitsAt(ulong high, ulong low, int shift)
        {
            // Shifts of 64 and more reach only the high half. For example, shift 126 gives high >>
            // 62, which is the top two bits.
            if (shift >= 64)
                return high >> (shift - 64);

            ulong lowPart = low >> shift;
            // Below 64, the bits shifted out of low are refilled from high. For example, shift 60
            // gives low >> 60 | high << 4. A shift of 0 is special-cased because high << 64 is
            // taken mod 64 in C# and would return high unchanged.
            ulong highPart = shift == 0 ? 0UL : high << (64 - shift);
            return lowPart | highPart;
        }

        /// <summary>BCF topic guid, stable for one model and one markup.</summary>
        public static string TopicGuid(string modelName, string markupId, string salt)
        {
            // The same three strings always hash to the same value, so the guid is repeatable. A
            // null part concatenates as an empty string, and the "|" separators keep shifted
            // splits such as "a|bc" and "ab|c" apart.
            string seed = modelName + "|" + markupId + "|" + salt;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
                // A UUID shaped string, so any BCF reader takes it
                StringBuilder sb = new StringBuilder(36);
                // Only the first 16 of the 32 hash bytes are used, grouped 4-2-2-2-6 to give 36
                // lowercase characters.
                for (int i = 0; i < 16; i++)
                {
                    if (i == 4 || i == 6 || i == 8 || i == 10) sb.Append('-');
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        internal static void PutText(ZipArchive zip, string name, string xml)
        {
            // The XML parts are compressed; PutBytes stores the snapshot uncompressed instead.
            ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            using (Stream stream = entry.Open())
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(xml);
            }
        }

        private static void PutBytes(ZipArchive zip, string name, byte[] data)
        {
            // Stored with NoCompression, since PNG data is already compressed.
            ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.NoCompression);
            using (Stream stream = entry.Open())
                stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// The declaration says UTF-8, which matches the encoding PutText uses.
        /// </summary>
        private static string Head()
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
        }

        private static string Num(double v)
        {
            // NaN and infinities are written as 0, so the output always contains a parseable
            // number.
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0.0;
            // Rounds to six decimals and drops trailing zeros. For example, 1.23456789 gives
            // "1.234568", 2.0 gives "2", and 0.5 gives "0.5".
            return Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture);
        }

        private static double Clamp(double v, double min, double max)
        {
            if (double.IsNaN(v)) return min;
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        private static string Fallback(string value, string other)
        {
            // Only null and "" trigger the fallback; a string of spaces is kept. A null fallback
            // yields "".
            return string.IsNullOrEmpty(value) ? (other ?? "") : value;
        }

        internal static string Escape(string s)
        {
            // Null and empty input both return "", so callers never append null.
            if (string.IsNullOrEmpty(s)) return "";

            StringBuilder sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    case '\'': sb.Append("&apos;"); break;
                    default:
                        // Control characters below 0x20 other than tab, newline and carriage
                        // return are dropped, because XML 1.0 does not allow them in content.
                        if (c >= 0x20 || c == '\t' || c == '\n' || c == '\r')
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

    }
}
