/*
 * Turns a picked element id, which may sit inside a linked model, into an ElementInfo and then
 * into aligned text. Describe(Document, ...) chooses the source document. BuildInfo reads the
 * category, the type and family names, the level, the mark and the comments from it.
 * Describe(ElementInfo) formats the result for display. Revit calls that may throw are wrapped, so
 * a failure ends as null, an empty string or a dash rather than an exception.
 */
using System;
using System.Text;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// Read-only inspection: resolves the picked element (by id, cross-document)
    /// and produces a human-readable summary. Nothing here modifies the model.
    /// </summary>
    internal static partial class ElementInspector
    {
        internal static readonly double MaxPickDistance = AvatarUnits.M(60); // ignore beams hitting empty sky (feet)

        /// <summary>
        /// An elementId of zero means nothing was picked and returns null. A linkInstanceId of zero
        /// means the element lives in the host document. Any exception is logged as a warning and
        /// also yields null.
        /// </summary>
        public static ElementInfo Describe(Document hostDoc, long elementId, long linkInstanceId,
                                            double distanceMeters)
        {
            try
            {
                if (hostDoc == null || elementId == 0) return null;

                Document src = hostDoc;
                // If the link instance cannot be found or its document is not loaded, src stays
                // the host document, so the id is then looked up there.
                if (linkInstanceId != 0)
                {
                    var li = hostDoc.GetElement(new ElementId(linkInstanceId)) as RevitLinkInstance;
                    Document linked = li != null ? li.GetLinkDocument() : null;
                    if (linked != null) src = linked;
                }

                Element e = src.GetElement(new ElementId(elementId));
                if (e == null) return null;

                return BuildInfo(hostDoc, src, e, distanceMeters);
            }
            catch (Exception ex) { Log.Warn("ElementInspector.Describe: " + ex.Message); return null; }
        }

        static ElementInfo BuildInfo(Document hostDoc, Document sourceDoc, Element e, double distanceMeters)
        {
            // DocumentName is set only when the source differs from the host, and the text
            // formatter relies on it being empty to omit the Link row.
            var info = new ElementInfo
            {
                DistanceMeters = distanceMeters,
                ElementId = e.Id.ToString(),
                DocumentName = (sourceDoc != hostDoc) ? SafeDocTitle(sourceDoc) : "",
            };

            if (e.Category != null) info.Category = e.Category.Name;

            // Type / family — element types carry the family name; resolve via
            // the element's type id (works for most element kinds).
            ElementType type = null;
            try
            {
                ElementId tid = e.GetTypeId();
                if (tid != null && tid != ElementId.InvalidElementId)
                    type = sourceDoc.GetElement(tid) as ElementType;
            }
            catch { /* no type (system families, some samples) */ }

            if (type != null)
            {
                if (!string.IsNullOrEmpty(type.FamilyName)) info.Family = type.FamilyName;
                if (!string.IsNullOrEmpty(type.Name))       info.TypeName = type.Name;
            }
            else
            {
                // Without a resolvable type, TypeName falls back to the element's own name and
                // Family stays unset.
                info.TypeName = SafeName(e);
            }

            info.Level    = ResolveLevel(sourceDoc, e);
            info.Mark     = GetParam(e, BuiltInParameter.ALL_MODEL_MARK);
            info.Comments = GetParam(e, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            return info;
        }

        static string GetParam(Element e, BuiltInParameter bip)
        {
            try
            {
                Parameter p = e.get_Parameter(bip);
                if (p == null || !p.HasValue) return "";
                // Text parameters return AsString and others fall back to their formatted display
                // value. When neither is available the result is an empty string, so the formatter
                // skips that row.
                return p.AsString() ?? p.AsValueString() ?? "";
            }
            catch { return ""; }
        }

        static string SafeName(Element e) { try { return e.Name ?? "-"; } catch { return "-"; } }
        static string SafeDocTitle(Document d) { try { return d.Title ?? ""; } catch { return ""; } }

        /// <summary>Aligned key/value text block for the window (monospace-friendly).</summary>
        public static string Describe(ElementInfo i)
        {
            if (i == null) return "";
            var sb = new StringBuilder();
            Row(sb, "Category", i.Category);
            Row(sb, "Family",   i.Family);
            Row(sb, "Type",     i.TypeName);
            Row(sb, "Level",    i.Level);
            Row(sb, "Element ID", i.ElementId);
            if (!string.IsNullOrEmpty(i.Mark))     Row(sb, "Mark", i.Mark);
            if (!string.IsNullOrEmpty(i.Comments)) Row(sb, "Comments", i.Comments);
            if (!string.IsNullOrEmpty(i.DocumentName)) Row(sb, "Link", i.DocumentName);
            // Distance is always the last row, with two decimals in the current culture and no
            // trailing newline; for example, 3.456 becomes 3.46 m.
            sb.Append("Distance".PadRight(11)).Append(": ").Append(i.DistanceMeters.ToString("0.00")).Append(" m");
            return sb.ToString();
        }

        static void Row(StringBuilder sb, string label, string value)
        {
            // Padding to 11 fits the longest label, Element ID at 10 characters, so every colon
            // lands in the same column in a monospace font.
            sb.Append(label.PadRight(11)).Append(": ").AppendLine(value);
        }
    }
}
