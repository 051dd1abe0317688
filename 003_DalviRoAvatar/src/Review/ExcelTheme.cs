using System;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.Review
{
    /// <summary>
    /// The parts of a one-sheet .xlsx written by hand, and the shared look of the exported
    /// workbooks. The writers build the sheet XML themselves and pick cell styles by index:
    ///
    ///  0 default                      14 status Open (amber)
    ///  1 body text, no border         15 status In progress / Assigned (blue)
    ///  2 title band                   16 status Resolved (green)
    ///  3 subtitle band                17 priority Critical (red)
    ///  4 bold body text               18 status Closed (grey)
    ///  5 column header                19/20 bold text cell
    ///  6/7 text cell                  21 card caption
    ///  8/9 wrapped text cell          22 card text value
    ///  10/11 decimal cell             23/24/25 card value in m, s, m/s
    ///  12/13 integer cell             26 card count
    ///                                 27 footnote
    ///
    /// Pairs n/n+1 are the plain and the banded row of the same cell; <see cref="Alt"/> picks one.
    /// </summary>
    internal static class ExcelTheme
    {
        private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        /// <summary>Excel refuses a header or footer longer than 255 characters.</summary>
        private const int HeaderMax = 200;

        /// <summary>Writes one part of the package as UTF-8 without a byte-order mark.</summary>
        public static void Put(ZipArchive zip, string name, string content) => BcfExport.PutText(zip, name, content);

        public static string ContentTypes()
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                   "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                   "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                   "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                   "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                   "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                   "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" +
                   "</Types>";
        }

        public static string RootRels()
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                   "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                   "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                   "</Relationships>";
        }

        /// <summary>The workbook with its single sheet, xl/worksheets/sheet1.xml.</summary>
        public static string Workbook(string sheetName)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                   "<workbook xmlns=\"" + MainNs + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                   "<bookViews><workbookView/></bookViews>" +
                   "<sheets><sheet name=\"" + BcfExport.Escape(sheetName) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets>" +
                   "</workbook>";
        }

        public static string WorkbookRels()
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                   "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                   "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                   "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>" +
                   "</Relationships>";
        }

        /// <summary>
        /// Fonts, fills and borders, then the cell styles in the order of the table at the top of
        /// this class: a cell's s attribute is its position in cellXfs.
        /// </summary>
        public static string Styles()
        {
            var b = new StringBuilder(6 * 1024);
            b.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            b.Append("<styleSheet xmlns=\"" + MainNs + "\">");

            b.Append("<numFmts count=\"4\">");
            b.Append("<numFmt numFmtId=\"164\" formatCode=\"0.00##\"/>");
            b.Append("<numFmt numFmtId=\"165\" formatCode=\"0.00&quot; m&quot;\"/>");
            b.Append("<numFmt numFmtId=\"166\" formatCode=\"0.00&quot; s&quot;\"/>");
            b.Append("<numFmt numFmtId=\"167\" formatCode=\"0.00&quot; m/s&quot;\"/>");
            b.Append("</numFmts>");

            string[] fonts =
            {
                Font(11, "FF1F2937", false, false),   // 0 default
                Font(18, "FFFFFFFF", true, false),    // 1 title
                Font(10, "FFD6E4F0", false, false),   // 2 subtitle
                Font(10, "FFFFFFFF", true, false),    // 3 header
                Font(9, "FF5B6B7F", false, false),    // 4 card caption
                Font(14, "FF0F2A44", true, false),    // 5 card value
                Font(9, "FF8A94A3", false, true),     // 6 footnote
                Font(10, "FF1F2937", true, false),    // 7 bold body
                Font(10, "FF1F2937", false, false),   // 8 body
                Font(10, "FF9B1C1C", true, false),    // 9 critical
            };
            b.Append("<fonts count=\"" + fonts.Length + "\">");
            foreach (string f in fonts) b.Append(f);
            b.Append("</fonts>");

            string[] fills =
            {
                "<fill><patternFill patternType=\"none\"/></fill>",       // 0, required
                "<fill><patternFill patternType=\"gray125\"/></fill>",    // 1, required
                Fill("FF0F2A44"),   // 2 title band
                Fill("FF1F4E79"),   // 3 subtitle band
                Fill("FFF3F6FA"),   // 4 banded row
                Fill("FFEAF1F8"),   // 5 card
                Fill("FF2F5D8A"),   // 6 header
                Fill("FFFFF1D6"),   // 7 open
                Fill("FFDDEBFB"),   // 8 in progress
                Fill("FFDFF3E4"),   // 9 resolved
                Fill("FFFDE0DE"),   // 10 critical
                Fill("FFECEEF1"),   // 11 closed
            };
            b.Append("<fills count=\"" + fills.Length + "\">");
            foreach (string f in fills) b.Append(f);
            b.Append("</fills>");

            b.Append("<borders count=\"3\">");
            b.Append("<border><left/><right/><top/><bottom/><diagonal/></border>");
            b.Append("<border><left/><right/><top/><bottom style=\"thin\"><color rgb=\"FFDDE3EA\"/></bottom><diagonal/></border>");
            b.Append("<border><left style=\"medium\"><color rgb=\"FFFFFFFF\"/></left><right style=\"medium\"><color rgb=\"FFFFFFFF\"/></right><top/><bottom/><diagonal/></border>");
            b.Append("</borders>");

            b.Append("<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>");

            const string Left = "<alignment vertical=\"center\"/>";
            const string Wrap = "<alignment vertical=\"top\" wrapText=\"1\"/>";
            const string Centre = "<alignment horizontal=\"center\" vertical=\"center\"/>";
            const string Band = "<alignment vertical=\"center\" indent=\"1\"/>";
            const string Right = "<alignment horizontal=\"right\" vertical=\"center\"/>";
            string[] xfs =
            {
                Xf(0, 0, 0, 0, null),                 // 0 default
                Xf(0, 8, 0, 0, Left),                 // 1 body text
                Xf(0, 1, 2, 0, Band),                 // 2 title band
                Xf(0, 2, 3, 0, Band),                 // 3 subtitle band
                Xf(0, 7, 0, 0, Left),                 // 4 bold body text
                Xf(0, 3, 6, 0, "<alignment horizontal=\"center\" vertical=\"center\" wrapText=\"1\"/>"), // 5 header
                Xf(0, 8, 0, 1, Left),                 // 6 text
                Xf(0, 8, 4, 1, Left),                 // 7 text, banded
                Xf(0, 8, 0, 1, Wrap),                 // 8 wrapped text
                Xf(0, 8, 4, 1, Wrap),                 // 9 wrapped text, banded
                Xf(164, 8, 0, 1, Right),              // 10 decimal
                Xf(164, 8, 4, 1, Right),              // 11 decimal, banded
                Xf(1, 8, 0, 1, Right),                // 12 integer
                Xf(1, 8, 4, 1, Right),                // 13 integer, banded
                Xf(0, 7, 7, 1, Centre),               // 14 open
                Xf(0, 7, 8, 1, Centre),               // 15 in progress
                Xf(0, 7, 9, 1, Centre),               // 16 resolved
                Xf(0, 9, 10, 1, Centre),              // 17 critical
                Xf(0, 8, 11, 1, Centre),              // 18 closed
                Xf(0, 7, 0, 1, Left),                 // 19 bold text
                Xf(0, 7, 4, 1, Left),                 // 20 bold text, banded
                Xf(0, 4, 5, 2, Centre),               // 21 card caption
                Xf(0, 5, 5, 2, Centre),               // 22 card text value
                Xf(165, 5, 5, 2, Centre),             // 23 card metres
                Xf(166, 5, 5, 2, Centre),             // 24 card seconds
                Xf(167, 5, 5, 2, Centre),             // 25 card metres per second
                Xf(1, 5, 5, 2, Centre),               // 26 card count
                Xf(0, 6, 0, 0, Left),                 // 27 footnote
            };
            b.Append("<cellXfs count=\"" + xfs.Length + "\">");
            foreach (string x in xfs) b.Append(x);
            b.Append("</cellXfs>");

            b.Append("<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>");
            b.Append("<dxfs count=\"0\"/><tableStyles count=\"0\"/>");
            b.Append("</styleSheet>");
            return b.ToString();
        }

        /// <summary>
        /// The sheet's opening up to sheetData: fit to one page wide, no grid lines, rows 1 to
        /// headerRow frozen, and the column widths.
        /// </summary>
        public static StringBuilder SheetStart(int headerRow, double[] widths)
        {
            var b = new StringBuilder(16 * 1024);
            b.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            b.Append("<worksheet xmlns=\"" + MainNs + "\">");
            b.Append("<sheetPr><pageSetUpPr fitToPage=\"1\"/></sheetPr>");
            b.Append("<sheetViews><sheetView showGridLines=\"0\" workbookViewId=\"0\">");
            b.Append("<pane ySplit=\"" + headerRow + "\" topLeftCell=\"A" + (headerRow + 1) +
                     "\" activePane=\"bottomLeft\" state=\"frozen\"/>");
            b.Append("</sheetView></sheetViews>");
            b.Append("<sheetFormatPr defaultRowHeight=\"15\"/>");
            b.Append("<cols>");
            for (int c = 0; c < widths.Length; c++)
                b.Append("<col min=\"" + (c + 1) + "\" max=\"" + (c + 1) + "\" width=\"" +
                         widths[c].ToString(CultureInfo.InvariantCulture) + "\" customWidth=\"1\"/>");
            b.Append("</cols>");
            b.Append("<sheetData>");
            return b;
        }

        /// <summary>
        /// A full-width coloured row: the text in column A, which runs on over the empty styled
        /// cells beside it.
        /// </summary>
        public static void Band(StringBuilder b, int row, int columns, int style, string text, double height)
        {
            string r = row.ToString(CultureInfo.InvariantCulture);
            b.Append("<row r=\"" + r + "\" ht=\"" + height.ToString(CultureInfo.InvariantCulture) + "\" customHeight=\"1\">");
            WriteText(b, "A" + r, style, text);
            for (int c = 2; c <= columns; c++) WriteText(b, Column(c) + r, style, null);
            b.Append("</row>");
        }

        /// <summary>A text cell; null text writes the style alone, as the covered cells of a merge need.</summary>
        public static void WriteText(StringBuilder b, string cell, int style, string text)
        {
            b.Append("<c r=\"").Append(cell).Append("\" s=\"").Append(style.ToString(CultureInfo.InvariantCulture)).Append('"');
            if (text == null) { b.Append("/>"); return; }
            b.Append(" t=\"inlineStr\"><is><t xml:space=\"preserve\">").Append(BcfExport.Escape(text)).Append("</t></is></c>");
        }

        /// <summary>
        /// A number cell, rounded to the given decimals when there are any. A value that is not a
        /// number writes an empty cell, since the file has no way to hold it.
        /// </summary>
        public static void WriteNumber(StringBuilder b, string cell, int style, double value, int decimals = -1)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) { WriteText(b, cell, style, null); return; }
            if (decimals >= 0) value = Math.Round(value, decimals);
            b.Append("<c r=\"").Append(cell).Append("\" s=\"").Append(style.ToString(CultureInfo.InvariantCulture))
             .Append("\"><v>").Append(value.ToString("R", CultureInfo.InvariantCulture)).Append("</v></c>");
        }

        /// <summary>The column letters of a 1-based column: 1 is A, 27 is AA.</summary>
        public static string Column(int index)
        {
            string s = "";
            while (index > 0)
            {
                int rem = (index - 1) % 26;
                s = (char)('A' + rem) + s;
                index = (index - 1) / 26;
            }
            return s;
        }

        /// <summary>The banded twin of a row style on alternate rows.</summary>
        public static int Alt(int style, bool alt) { return alt ? style + 1 : style; }

        /// <summary>
        /// Print settings, written after everything else in the sheet: landscape A4, one page
        /// wide, the title in the header and the page count in the footer.
        /// </summary>
        public static void PageSetup(StringBuilder b, string title)
        {
            string head = (title ?? "").Replace("&", "&&");
            if (head.Length > HeaderMax) head = head.Substring(0, HeaderMax);
            b.Append("<printOptions horizontalCentered=\"1\"/>");
            b.Append("<pageMargins left=\"0.4\" right=\"0.4\" top=\"0.6\" bottom=\"0.6\" header=\"0.3\" footer=\"0.3\"/>");
            b.Append("<pageSetup paperSize=\"9\" orientation=\"landscape\" fitToWidth=\"1\" fitToHeight=\"0\"/>");
            b.Append("<headerFooter>");
            b.Append("<oddHeader>").Append(BcfExport.Escape("&L" + head)).Append("</oddHeader>");
            b.Append("<oddFooter>").Append(BcfExport.Escape("&L" + Strings.ExcelFootnote + "&R" + Strings.ExcelPageOf)).Append("</oddFooter>");
            b.Append("</headerFooter>");
        }

        private static string Font(int size, string rgb, bool bold, bool italic)
        {
            return "<font>" + (bold ? "<b/>" : "") + (italic ? "<i/>" : "") +
                   "<sz val=\"" + size.ToString(CultureInfo.InvariantCulture) + "\"/><color rgb=\"" + rgb + "\"/>" +
                   "<name val=\"Calibri\"/><family val=\"2\"/></font>";
        }

        private static string Fill(string rgb)
        {
            return "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"" + rgb + "\"/><bgColor indexed=\"64\"/></patternFill></fill>";
        }

        private static string Xf(int numFmt, int font, int fill, int border, string alignment)
        {
            return "<xf numFmtId=\"" + numFmt.ToString(CultureInfo.InvariantCulture) +
                   "\" fontId=\"" + font.ToString(CultureInfo.InvariantCulture) +
                   "\" fillId=\"" + fill.ToString(CultureInfo.InvariantCulture) +
                   "\" borderId=\"" + border.ToString(CultureInfo.InvariantCulture) + "\" xfId=\"0\"" +
                   (numFmt != 0 ? " applyNumberFormat=\"1\"" : "") +
                   " applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"" +
                   (alignment != null ? " applyAlignment=\"1\">" + alignment + "</xf>" : "/>");
        }
    }
}
