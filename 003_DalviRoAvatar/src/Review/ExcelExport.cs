using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Review
{
    /// <summary>
    /// The markups of a model as one .xlsx, written through <see cref="ExcelTheme"/>: a title
    /// band, a summary line, and one filterable row per markup with its type, priority, status,
    /// title, comment and element.
    /// </summary>
    internal static class ExcelExport
    {
        /// <summary>
        /// Headers and Widths describe the same 8 columns, A to H, in the order the rows write
        /// them.
        /// </summary>
        private static readonly string[] Headers =
        {
            Strings.MarkupsColId, Strings.MarkupsColType, Strings.MarkupsColPriority, Strings.MarkupsColStatus,
            Strings.MarkupsColTitle, Strings.MarkupsColComment, Strings.MarkupsColElement, Strings.MarkupsColCreated
        };
        private static readonly double[] Widths = { 10.0, 13.0, 11.0, 13.0, 34.0, 52.0, 40.0, 18.0 };

        /// <summary>Title, summary and a spacer above the headers, so data starts on row 5.</summary>
        private const int HeaderRow = 4;

        /// <summary>
        /// The word for a kind, in the table and as a BCF topic type. BcfBuilder reads Comment,
        /// Question, Warning and Note back to the same kind; every other word comes back as Issue.
        /// </summary>
        public static string Label(MarkupKind kind)
        {
            switch (kind)
            {
                case MarkupKind.Viewpoint: return "Viewpoint";
                case MarkupKind.RedLine: return "Red line";
                case MarkupKind.Question: return "Question";
                case MarkupKind.Approved: return "Approved";
                case MarkupKind.Comment: return "Comment";
                case MarkupKind.Warning: return "Warning";
                case MarkupKind.Note: return "Note";
                default: return "Issue";
            }
        }

        /// <summary>Writes the workbook, replacing any file at the same path.</summary>
        public static void Write(string path, IList<Markup> markups, string modelName)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                ExcelTheme.Put(zip, "[Content_Types].xml", ExcelTheme.ContentTypes());
                ExcelTheme.Put(zip, "_rels/.rels", ExcelTheme.RootRels());
                ExcelTheme.Put(zip, "xl/workbook.xml", ExcelTheme.Workbook(Strings.ExcelMarkupsSheet));
                ExcelTheme.Put(zip, "xl/_rels/workbook.xml.rels", ExcelTheme.WorkbookRels());
                ExcelTheme.Put(zip, "xl/styles.xml", ExcelTheme.Styles());
                ExcelTheme.Put(zip, "xl/worksheets/sheet1.xml", Sheet(markups, modelName));
            }
            Log.Info("Markups esportati in Excel: " + path + " (" + markups.Count + " markup)");
        }

        /// <summary>Children in the order SpreadsheetML requires, as in the escape report.</summary>
        private static string Sheet(IList<Markup> markups, string modelName)
        {
            int columns = Headers.Length;
            StringBuilder b = ExcelTheme.SheetStart(HeaderRow, Widths);

            ExcelTheme.Band(b, 1, columns, 2, Strings.ExcelMarkupsTitle, 34.0);
            ExcelTheme.Band(b, 2, columns, 3, Summary(markups, modelName), 18.0);
            b.Append("<row r=\"3\" ht=\"7\" customHeight=\"1\"/>");

            b.Append("<row r=\"" + HeaderRow + "\" ht=\"26\" customHeight=\"1\">");
            for (int i = 0; i < columns; i++)
                ExcelTheme.WriteText(b, ExcelTheme.Column(i + 1) + HeaderRow.ToString(CultureInfo.InvariantCulture), 5, Headers[i]);
            b.Append("</row>");

            int row = HeaderRow + 1;
            foreach (Markup m in markups)
            {
                bool alt = row % 2 == 0;
                string r = row.ToString(CultureInfo.InvariantCulture);
                b.Append("<row r=\"" + r + "\">");
                ExcelTheme.WriteText(b, "A" + r, ExcelTheme.Alt(6, alt), m.Id ?? "");
                ExcelTheme.WriteText(b, "B" + r, ExcelTheme.Alt(6, alt), Label(m.Kind));
                ExcelTheme.WriteText(b, "C" + r, m.Priority == MarkupPriority.Critical ? 17 : ExcelTheme.Alt(6, alt), m.Priority.ToString());
                ExcelTheme.WriteText(b, "D" + r, StatusStyle(m.Status), StatusText(m.Status));
                ExcelTheme.WriteText(b, "E" + r, ExcelTheme.Alt(19, alt), m.Title ?? "");
                ExcelTheme.WriteText(b, "F" + r, ExcelTheme.Alt(8, alt), m.Comment ?? "");
                ExcelTheme.WriteText(b, "G" + r, ExcelTheme.Alt(8, alt), ElementText(m.Element));
                ExcelTheme.WriteText(b, "H" + r, ExcelTheme.Alt(6, alt), LocalTime(m.CreatedAt));
                b.Append("</row>");
                row++;
            }

            int footer = row + 1;
            b.Append("<row r=\"" + footer.ToString(CultureInfo.InvariantCulture) + "\">");
            ExcelTheme.WriteText(b, "A" + footer.ToString(CultureInfo.InvariantCulture), 27, Strings.ExcelFootnote);
            b.Append("</row>");
            b.Append("</sheetData>");

            if (row > HeaderRow + 1)
                b.Append("<autoFilter ref=\"A" + HeaderRow + ":" + ExcelTheme.Column(columns) + (row - 1) + "\"/>");

            ExcelTheme.PageSetup(b, Strings.ExcelMarkupsTitle + (string.IsNullOrEmpty(modelName) ? "" : " - " + modelName));
            b.Append("</worksheet>");
            return b.ToString();
        }

        /// <summary>
        /// "Model     ·     12 markups  ·  5 open  ·  2 in progress  ·  4 resolved  ·  1 critical
        /// ·  exported 3 March 2025, 14:20". Assigned counts as in progress and Closed as resolved,
        /// as BCF reads them.
        /// </summary>
        private static string Summary(IList<Markup> markups, string modelName)
        {
            int total = 0, open = 0, progress = 0, resolved = 0, critical = 0;
            foreach (Markup m in markups)
            {
                total++;
                if (m.Status == MarkupStatus.Open) open++;
                else if (m.Status == MarkupStatus.InProgress || m.Status == MarkupStatus.Assigned) progress++;
                else resolved++;
                if (m.Priority == MarkupPriority.Critical) critical++;
            }
            var s = new StringBuilder(160);
            if (!string.IsNullOrEmpty(modelName)) s.Append(modelName).Append("     ·     ");
            s.Append(total).Append(' ').Append(Strings.ExcelMarkupsWord);
            s.Append("  ·  ").Append(open).Append(' ').Append(Strings.ExcelOpenWord);
            s.Append("  ·  ").Append(progress).Append(' ').Append(Strings.ExcelInProgressWord);
            s.Append("  ·  ").Append(resolved).Append(' ').Append(Strings.ExcelResolvedWord);
            s.Append("  ·  ").Append(critical).Append(' ').Append(Strings.ExcelCriticalWord);
            s.Append("     ·     ").Append(Strings.ExcelExportedWord).Append(' ')
             .Append(DateTime.Now.ToString("d MMMM yyyy, HH:mm", CultureInfo.InvariantCulture));
            return s.ToString();
        }

        internal static string StatusText(MarkupStatus status)
        {
            return status == MarkupStatus.InProgress ? "In progress" : status.ToString();
        }

        private static int StatusStyle(MarkupStatus status)
        {
            switch (status)
            {
                case MarkupStatus.Open: return 14;
                case MarkupStatus.InProgress:
                case MarkupStatus.Assigned: return 15;
                case MarkupStatus.Resolved: return 16;
                default: return 18;
            }
        }

        /// <summary>
        /// Category and name, the id, and the link it lives in; the free-point text for a markup
        /// placed on no element.
        /// </summary>
        internal static string ElementText(ElementRef e)
        {
            if (e == null || e.IsEmpty) return Strings.MarkupNoElement;
            string s = string.IsNullOrEmpty(e.Category) ? (e.Name ?? "")
                : string.IsNullOrEmpty(e.Name) ? e.Category : e.Category + " - " + e.Name;
            if (e.ElementId != 0) s += " (id " + e.ElementId.ToString(CultureInfo.InvariantCulture) + ")";
            if (!string.IsNullOrEmpty(e.LinkName)) s += "  in " + e.LinkName;
            s = s.Trim();
            return e.Missing ? (Strings.ElementMissing + " " + s).Trim() : s;
        }

        /// <summary>A stored UTC time shown in local time; text that does not parse is shown as stored.</summary>
        internal static string LocalTime(string iso, string format = "yyyy-MM-dd HH:mm")
        {
            DateTime when;
            if (string.IsNullOrEmpty(iso)) return "";
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out when))
                return iso;
            return when.ToLocalTime().ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
