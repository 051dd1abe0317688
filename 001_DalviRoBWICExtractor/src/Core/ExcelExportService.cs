/*
 * Builds an Excel workbook from BWIC intersection results and saves it to a path. Export always
 * writes a detail sheet with one row per intersecting element, or a single placeholder row for a
 * BWIC with none. When totals are requested, it also adds two per-BWIC count columns to the detail
 * sheet and a second summary sheet ending in a grand total row. Counts and the counted/not-counted
 * verdicts come from the result objects themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using DalviRo.BWICExtractor.Models;

namespace DalviRo.BWICExtractor.Core
{
    /// <summary>
    /// Writes intersection results to a .xlsx file using ClosedXML.
    /// No Excel installation required — ClosedXML is pure .NET.
    ///
    /// NuGet: ClosedXML (https://www.nuget.org/packages/ClosedXML/)
    ///   dotnet add package ClosedXML
    ///   OR Install-Package ClosedXML
    ///
    /// Output format:
    ///   "BWIC Extract"  — one row per intersecting element per BWIC item
    ///   "Summary"       — one row per BWIC with totals (only when totals are included)
    /// </summary>
    internal static class ExcelExportService
    {
        public static void Export(
            IReadOnlyList<BwicIntersectionResult> results,
            string filePath,
            bool includeTotals)
        {
            // The workbook is disposed when Export returns, after SaveAs has written the file.
            using var workbook = new XLWorkbook();
            // Sheets appear in the order they are added, so the detail sheet is always the first
            // tab.
            WriteDetailSheet(workbook, results, includeTotals);

            if (includeTotals)
                WriteSummarySheet(workbook, results);

            workbook.SaveAs(filePath);
        }

        // ── Detail sheet ──────────────────────────────────────────────

        private static void WriteDetailSheet(
            XLWorkbook workbook,
            IReadOnlyList<BwicIntersectionResult> results,
            bool includeTotals)
        {
            var ws = workbook.Worksheets.Add("BWIC Extract");
            var headers = new List<string>
    {
        "BWIC Instance", "BWIC Element Id",
        "Source",
        "Element Id", "Category", "Family", "Type Name",
        "Element Name", "Size", "System", "Level", "Mark",
        "Counted", "Count Reason"
    };
            // These two headers become columns 15 and 16, the only columns written beyond 14 in
            // the data rows below.
            if (includeTotals)
            {
                headers.Add("Total Intersecting");
                headers.Add("MEP Count");
            }

            // Header row
            for (int i = 0; i < headers.Count; i++)
            {
                var cell = ws.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.LightGray;
            }

            // Data starts on row 2 because row 1 holds the headers.
            int row = 2;
            foreach (var result in results)
            {
                // Both counts are computed once per BWIC and repeated on every element row of that
                // BWIC.
                int total = result.GetTotalCount();
                int mepCount = result.GetMepCount();

                // A BWIC with no intersecting elements still gets exactly one row, so it is not
                // silently missing from the sheet.
                if (result.IntersectingElements.Count == 0)
                {
                    ws.Cell(row, 1).Value = result.BwicDisplayName;
                    ws.Cell(row, 2).Value = result.BwicInstanceId.Value;
                    for (int c = 3; c <= 14; c++)
                        ws.Cell(row, c).Value = "-";
                    // This overwrites the "-" just written to column 8, putting the message under
                    // Element Name.
                    ws.Cell(row, 8).Value = "(no intersecting elements found)";
                    if (includeTotals)
                    {
                        ws.Cell(row, 15).Value = 0;
                        ws.Cell(row, 16).Value = 0;
                    }
                    row++; continue;
                }

                // Each tuple pairs an element with whether it was counted and the reason. The
                // detail rows therefore show both counted and excluded elements.
                foreach (var (elem, include, reason) in result.ExplainCounting())
                {
                    ws.Cell(row, 1).Value = result.BwicDisplayName;
                    ws.Cell(row, 2).Value = result.BwicInstanceId.Value;
                    ws.Cell(row, 3).Value = elem.Source;
                    ws.Cell(row, 4).Value = elem.ElementId.Value;
                    ws.Cell(row, 5).Value = elem.CategoryName;
                    ws.Cell(row, 6).Value = elem.FamilyName;
                    ws.Cell(row, 7).Value = elem.TypeName;
                    ws.Cell(row, 8).Value = elem.ElementName;
                    ws.Cell(row, 9).Value = elem.Size;
                    ws.Cell(row, 10).Value = elem.SystemName;
                    ws.Cell(row, 11).Value = elem.LevelName;
                    ws.Cell(row, 12).Value = elem.Mark;
                    ws.Cell(row, 13).Value = include ? "Yes" : "No";
                    ws.Cell(row, 14).Value = reason;

                    // Dim rows that weren't counted
                    if (!include)
                    {
                        // Only columns 1 to 14 are greyed, so the total columns keep their normal
                        // colour.
                        ws.Range(row, 1, row, 14).Style.Font.FontColor =
                            XLColor.Gray;
                    }

                    if (includeTotals)
                    {
                        ws.Cell(row, 15).Value = total;
                        ws.Cell(row, 16).Value = mepCount;
                    }
                    row++;
                }
            }

            ws.SheetView.FreezeRows(1);
            // The filter spans the header and all data rows. The null check covers a sheet with no
            // used range.
            ws.RangeUsed()?.SetAutoFilter();
            ws.Columns().AdjustToContents();
        }

        // ── Summary sheet ─────────────────────────────────────────────

        private static void WriteSummarySheet(
            XLWorkbook workbook,
            IReadOnlyList<BwicIntersectionResult> results)
        {
            var ws = workbook.Worksheets.Add("Summary");

            // There are five columns here; headers.Length is reused below to size the grand total
            // fill.
            string[] headers = { "BWIC Instance", "BWIC Element Id",
                                 "Total Intersecting", "MEP Count",
                                 "Element Names" };

            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.LightGray;
            }

            int row = 2;
            // One row per BWIC, written whether or not it has intersecting elements.
            foreach (var r in results)
            {
                ws.Cell(row, 1).Value = r.BwicDisplayName;
                ws.Cell(row, 2).Value = r.BwicInstanceId.Value;
                ws.Cell(row, 3).Value = r.GetTotalCount();
                ws.Cell(row, 4).Value = r.GetMepCount();
                ws.Cell(row, 5).Value = r.BuildDataExtractValue();
                row++;
            }

            // Grand total row
            int totalRow = row + 1;
            ws.Cell(totalRow, 1).Value = "GRAND TOTAL";
            ws.Cell(totalRow, 1).Style.Font.Bold = true;
            // The grand totals are recomputed from the results rather than summed from the sheet
            // cells.
            ws.Cell(totalRow, 3).Value = results.Sum(r => r.GetTotalCount());
            ws.Cell(totalRow, 4).Value = results.Sum(r => r.GetMepCount());
            ws.Cell(totalRow, 3).Style.Font.Bold = true;
            ws.Cell(totalRow, 4).Style.Font.Bold = true;
            ws.Range(totalRow, 1, totalRow, headers.Length)
              .Style.Fill.BackgroundColor = XLColor.LightYellow;

            ws.SheetView.FreezeRows(1);
            ws.Columns().AdjustToContents();
            // After auto-fitting, the Element Names column is capped at 80, so a long joined list
            // does not produce an extremely wide column.
            ws.Column(5).Width = Math.Min(ws.Column(5).Width, 80);
        }
    }
}
