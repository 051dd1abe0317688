/*
 * Builds a one-sheet .xlsx by hand. Write opens a zip archive, stores the fixed package parts that
 * ExcelTheme produces, and adds a worksheet whose XML Sheet assembles as one string. The sheet
 * stacks a title band, a subtitle band, a two-row strip of KPI cards from Cards, a header row and
 * one row per clash event, then a provenance footer. The auto-filter, merges and data bars are
 * appended after sheetData in that order, which is the element order the SpreadsheetML worksheet
 * schema expects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using DalviRo.Avatar.Review;

namespace DalviRo.Avatar.Escape
{
    /// <summary>
    /// Escape report as one polished .xlsx: a KPI card band per metric and every clashed
    /// element as a filterable row.
    /// </summary>
    internal static class EscapeExcelExport
    {
        /// <summary>
        /// Order must match the A to M cells written for each clash row below; renaming or
        /// reordering a header without moving its cell mislabels the column.
        /// </summary>
        private static readonly string[] Headers = new[]
        { "#", "Element ID", "Category", "Family", "Type", "Level", "Start (s)", "End (s)",
          "Duration (s)", "X (m)", "Y (m)", "Z (m)", "Link" };
        /// <summary>
        /// One width per header, in the same column order, handed to SheetStart.
        /// </summary>
        private static readonly double[] Widths = new[]
        { 8.0, 13.0, 20.0, 30.0, 30.0, 10.0, 11.0, 11.0, 13.0, 11.0, 11.0, 11.0, 18.0 };

        /// <summary>
        /// Must equal Headers.Length: the last card and the auto-filter range use it to reach
        /// column M.
        /// </summary>
        private const int ColumnCount = 13;
        /// <summary>
        /// Rows 1 to 6 are title, subtitle, spacer, card captions, card values and spacer, so the
        /// header is row 7 and data starts at row 8.
        /// </summary>
        private const int HeaderRow = 7;

        /// <summary>
        /// FileMode.Create overwrites an existing file. A null sim throws before the stream opens,
        /// so no partial file is left behind.
        /// </summary>
        public static void Write(string path, EscapeSimulation sim)
        {
            if (sim == null) throw new ArgumentNullException(nameof(sim));
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                ExcelTheme.Put(zip, "[Content_Types].xml", ExcelTheme.ContentTypes());
                ExcelTheme.Put(zip, "_rels/.rels", ExcelTheme.RootRels());
                ExcelTheme.Put(zip, "xl/workbook.xml", ExcelTheme.Workbook("Escape"));
                ExcelTheme.Put(zip, "xl/_rels/workbook.xml.rels", ExcelTheme.WorkbookRels());
                ExcelTheme.Put(zip, "xl/styles.xml", ExcelTheme.Styles());
                ExcelTheme.Put(zip, "xl/worksheets/sheet1.xml", Sheet(sim));
            }
            // Runs only after both using blocks have disposed, so the archive is complete when
            // this is logged.
            Util.Log.Info("Escape report esportato: " + path + " (" + sim.ClashEventCount + " eventi)");
        }

        /// <summary>
        /// A card shows Text when it is non-null, otherwise Value as a number with two decimals.
        /// </summary>
        private sealed class Card
        {
            public string Caption;
            public string Text;
            public double Value;
            public int ValueStyle;
            public int First, Last;   // grid columns this card spans (1-based)
        }

        /// <summary>
        /// The spans 1-2, 3, 4, 5, 6-7, 8-9, 10-11 and 12-13 cover every column exactly once; a new
        /// card needs the ranges redistributed. ValueStyle numbers are style indexes from
        /// ExcelTheme.Styles.
        /// </summary>
        private static List<Card> Cards(EscapeSimulation sim)
        {
            return new List<Card>(8)
            {
                new Card { Caption = "Distance", Value = sim.DistanceMeters,
                    ValueStyle = 23, First = 1, Last = 2 },
                new Card { Caption = "Travel time", Value = sim.DurationSeconds,
                    ValueStyle = 24, First = 3, Last = 3 },
                new Card { Caption = "Average speed", Value = sim.AverageSpeedMetersPerSecond,
                    ValueStyle = 25, First = 4, Last = 4 },
                new Card { Caption = "Nominal run speed", Value = sim.NominalSpeedMetersPerSecond,
                    ValueStyle = 25, First = 5, Last = 5 },
                new Card { Caption = "Elements crossed", Value = sim.UniqueClashCount,
                    ValueStyle = 26, First = 6, Last = 7 },
                new Card { Caption = "Clash events", Value = sim.ClashEventCount,
                    ValueStyle = 26, First = 8, Last = 9 },
                new Card { Caption = "Movement mode", Text = sim.MovementMode ?? "",
                    ValueStyle = 22, First = 10, Last = 11 },
                new Card { Caption = "Result", Text = sim.Status.ToString(),
                    ValueStyle = 22, First = 12, Last = ColumnCount },
            };
        }

        private static string Sheet(EscapeSimulation sim)
        {
            StringBuilder b = ExcelTheme.SheetStart(HeaderRow, Widths);

            ExcelTheme.Band(b, 1, ColumnCount, 2, "ESCAPE  SIMULATION", 34.0);
            ExcelTheme.Band(b, 2, ColumnCount, 3, Subtitle(sim), 18.0);
            b.Append("<row r=\"3\" ht=\"7\" customHeight=\"1\"/>");

            // Export cards: a label strip above a value strip per card, one or two grid columns wide.
            var cards = Cards(sim);
            var merges = new List<string>(16);
            b.Append("<row r=\"4\" ht=\"17\" customHeight=\"1\">");
            foreach (Card card in cards)
            {
                ExcelTheme.WriteText(b, ExcelTheme.Column(card.First) + "4", 21, card.Caption);
                // Filler cells in a card's extra columns carry the card style, so the merged cell
                // shows its fill and border across the whole span.
                for (int c = card.First + 1; c <= card.Last; c++)
                    ExcelTheme.WriteText(b, ExcelTheme.Column(c) + "4", 21, null);
                if (card.Last > card.First)
                    merges.Add(ExcelTheme.Column(card.First) + "4:" + ExcelTheme.Column(card.Last) + "4");
            }
            b.Append("</row>");
            b.Append("<row r=\"5\" ht=\"26\" customHeight=\"1\">");
            foreach (Card card in cards)
            {
                string r = ExcelTheme.Column(card.First) + "5";
                // MovementMode is coalesced to "" so that card never falls through to the numeric
                // branch.
                if (card.Text != null) ExcelTheme.WriteText(b, r, card.ValueStyle, card.Text);
                else ExcelTheme.WriteNumber(b, r, card.ValueStyle, card.Value, 2);
                for (int c = card.First + 1; c <= card.Last; c++)
                    ExcelTheme.WriteText(b, ExcelTheme.Column(c) + "5", card.ValueStyle, null);
                if (card.Last > card.First)
                    merges.Add(ExcelTheme.Column(card.First) + "5:" + ExcelTheme.Column(card.Last) + "5");
            }
            b.Append("</row>");

            b.Append("<row r=\"6\" ht=\"9\" customHeight=\"1\"/>");

            b.Append("<row r=\"" + HeaderRow + "\" ht=\"26\" customHeight=\"1\">");
            for (int i = 0; i < Headers.Length; i++)
                ExcelTheme.WriteText(b, ExcelTheme.Column(i + 1) + HeaderRow.ToString(CultureInfo.InvariantCulture),
                    5, Headers[i]);
            b.Append("</row>");

            // Holds the next free row; after the loop it is one past the last data row.
            int row = HeaderRow + 1;
            foreach (EscapeClashEvent e in sim.Clashes)
            {
                // A null event is skipped without using a row number, so data rows stay
                // contiguous. Column A shows the event's own index, not its row.
                if (e == null) continue;
                // Banding follows the sheet row: row 8 takes the alternate style, row 9 the plain
                // one, and so on.
                bool alt = row % 2 == 0;
                string r = row.ToString(CultureInfo.InvariantCulture);
                b.Append("<row r=\"" + r + "\">");
                ExcelTheme.WriteNumber(b, "A" + r, ExcelTheme.Alt(12, alt), e.EventIndex);
                ExcelTheme.WriteNumber(b, "B" + r, ExcelTheme.Alt(12, alt), e.ElementId);
                ExcelTheme.WriteText(b, "C" + r, ExcelTheme.Alt(6, alt), Text(e.Category));
                ExcelTheme.WriteText(b, "D" + r, ExcelTheme.Alt(6, alt), Text(e.FamilyName));
                ExcelTheme.WriteText(b, "E" + r, ExcelTheme.Alt(6, alt), Text(e.TypeName));
                ExcelTheme.WriteText(b, "F" + r, ExcelTheme.Alt(6, alt), Text(e.LevelName));
                ExcelTheme.WriteNumber(b, "G" + r, ExcelTheme.Alt(10, alt), e.StartTime, 4);
                ExcelTheme.WriteNumber(b, "H" + r, ExcelTheme.Alt(10, alt), e.EndTime, 4);
                ExcelTheme.WriteNumber(b, "I" + r, ExcelTheme.Alt(10, alt), e.Duration, 4);
                // The coordinate columns are labelled in metres, so each position component goes
                // through AvatarUnits.ToMeters.
                ExcelTheme.WriteNumber(b, "J" + r, ExcelTheme.Alt(10, alt), Core.AvatarUnits.ToMeters(e.Position.X), 4);
                ExcelTheme.WriteNumber(b, "K" + r, ExcelTheme.Alt(10, alt), Core.AvatarUnits.ToMeters(e.Position.Y), 4);
                ExcelTheme.WriteNumber(b, "L" + r, ExcelTheme.Alt(10, alt), Core.AvatarUnits.ToMeters(e.Position.Z), 4);
                ExcelTheme.WriteText(b, "M" + r, ExcelTheme.Alt(6, alt), Text(e.LinkName));
                b.Append("</row>");
                row++;
            }

            // Provenance line, a deliberate gap below the table.
            int footer = row + 1;
            b.Append("<row r=\"" + footer.ToString(CultureInfo.InvariantCulture) + "\">");
            ExcelTheme.WriteText(b, "A" + footer.ToString(CultureInfo.InvariantCulture),
                27, "Generated by Syvonor Avatar");
            b.Append("</row>");

            b.Append("</sheetData>");

            // Added only when at least one event row exists. With three events, rows 8 to 10 are
            // written, row ends at 11, and the filter covers A7:M10 including the header.
            if (row > HeaderRow + 1)
                b.Append("<autoFilter ref=\"A" + HeaderRow + ":" + ExcelTheme.Column(ColumnCount) + (row - 1) + "\"/>");
            if (merges.Count > 0)
            {
                // Both card strips add one merge per multi-column card, so five cards spanning two
                // columns give ten merges.
                b.Append("<mergeCells count=\"" + merges.Count + "\">");
                foreach (string m in merges) b.Append("<mergeCell ref=\"" + m + "\"/>");
                b.Append("</mergeCells>");
            }
            // Bars scale from 0 up to the largest duration in column I.
            if (row > HeaderRow + 1)
            {
                // Data bars on the duration column.
                b.Append("<conditionalFormatting sqref=\"I" + (HeaderRow + 1) + ":I" + (row - 1) + "\">");
                b.Append("<cfRule type=\"dataBar\" priority=\"1\"><dataBar>");
                b.Append("<cfvo type=\"num\" val=\"0\"/><cfvo type=\"max\"/>");
                b.Append("<color rgb=\"FF9EC8EA\"/>");
                b.Append("</dataBar></cfRule></conditionalFormatting>");
            }

            // The print header carries the route only, not the level or date shown in the
            // subtitle.
            ExcelTheme.PageSetup(b, "ESCAPE  SIMULATION - " + SubtitleRoute(sim));
            b.Append("</worksheet>");
            return b.ToString();
        }

        /// <summary>
        /// Level and date are each appended after a dot separator only when non-empty.
        /// </summary>
        private static string Subtitle(EscapeSimulation sim)
        {
            var s = new StringBuilder(120);
            s.Append(SubtitleRoute(sim));
            if (!string.IsNullOrEmpty(sim.LevelName)) s.Append("     ·     ").Append("Level").Append(" ").Append(sim.LevelName);
            if (!string.IsNullOrEmpty(sim.LongDate)) s.Append("     ·     ").Append(sim.LongDate);
            return s.ToString();
        }

        private static string SubtitleRoute(EscapeSimulation sim)
        {
            // The route name is preferred and the route id is the fallback; when both are null the
            // result is "".
            string r = string.IsNullOrEmpty(sim.RouteName) ? sim.RouteId : sim.RouteName;
            return r ?? "";
        }

        /// <summary>
        /// Null, empty and "-" all produce an empty cell, so placeholder dashes never reach the
        /// sheet.
        /// </summary>
        private static string Text(string s)
        {
            return string.IsNullOrEmpty(s) || s == "-" ? "" : s;
        }
    }
}
