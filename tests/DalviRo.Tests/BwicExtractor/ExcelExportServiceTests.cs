/*
 * Exports two openings, one crossed by a duct and a wall and one with nothing through it, then
 * reads back both sheets the command writes. Cells are compared as strings, so numbers are checked
 * in the form Excel shows them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using DalviRo.BWICExtractor.Commands;
using DalviRo.BWICExtractor.Models;
using DalviRo.Licensing;
using Xunit;

namespace DalviRo.Tests.BwicExtractor;

public class ExcelExportServiceTests
{
    [Fact]
    public void The_workbook_holds_a_row_per_crossing_with_its_counting_and_the_summary_totals()
    {
        var model = new BwicModel();
        var bwic = model.Place(model.Opening);
        // Placed 20 ft away, clear of the duct and the wall, to give the opening-with-no-crossings
        // row.
        var empty = model.Place(model.Opening, x: 20);
        model.Run(new Duct(), y: 0).AddParameter(BuiltInParameter.RBS_CALCULATED_SIZE, "300x200");
        model.Box(new Element { Name = "Basic Wall" }, new XYZ(-0.2, -5, -5), new XYZ(0.2, 5, 5), BuiltInCategory.OST_Walls);
        string path = Path.Combine(Directory.CreateTempSubdirectory("dalviro-xlsx-").FullName, "BWIC_DataExtract.xlsx");

        string message = string.Empty;
        var options = new RunOptions { SelectedBwicInstanceIds = new[] { bwic.Id, empty.Id }, Mode = RunMode.Export, ExportFilePath = path };
        Assert.Equal(Result.Succeeded, BwicExtractorCommand.Run(model.Doc, options, Entitlement.Unlimited(LicenseType.Professional), ref message));

        using var workbook = new XLWorkbook(path);
        var detail = workbook.Worksheet("BWIC Extract");
        // Row reads cells 1 to last of a row as strings. The indices used below are zero-based, so
        // index 12 is column 13.
        string[] Row(IXLWorksheet sheet, int row, int last) => Enumerable.Range(1, last).Select(c => sheet.Cell(row, c).GetString()).ToArray();
        // The last four of the 16 header columns hold the counting fields.
        Assert.Equal(new[] { "Counted", "Count Reason", "Total Intersecting", "MEP Count" }, Row(detail, 1, 16)[12..]);
        // Duct row: category, the size as its name, Yes, the reason, then the opening's totals 2
        // and 1 repeated on each of its rows.
        Assert.Equal(new[] { "Ducts", "300x200", "Yes", "counted as a service", "2", "1" }, Row(detail, 2, 16).Where((_, i) => i is 4 or 7 or 12 or 13 or 14 or 15));
        // The wall is listed but not counted, and its reason names the category that would have to
        // be ticked.
        Assert.Equal(new[] { "Walls", "Basic Wall", "No", "Walls is not ticked under \"What counts as a service\" - not counted" },
            Row(detail, 3, 14).Where((_, i) => i is 4 or 7 or 12 or 13));
        // An opening with no crossings still gets one row, with zero counts.
        Assert.Equal(new[] { "(no intersecting elements found)", "0", "0" }, Row(detail, 4, 16).Where((_, i) => i is 7 or 14 or 15));

        var summary = workbook.Worksheet("Summary");
        // Summary columns 3 to 5 hold the total, the MEP count and the same quoted list the
        // parameter receives.
        Assert.Equal(new[] { "2", "1", "\"300x200\", \"Basic Wall\"" }, Row(summary, 2, 5)[2..]);
        Assert.Equal(new[] { "0", "0", "" }, Row(summary, 3, 5)[2..]);
        // Row 4 is left blank. Row 5 sums the per-opening totals: 2 + 0 and 1 + 0.
        Assert.Equal(new[] { "GRAND TOTAL", "", "2", "1" }, Row(summary, 5, 4));
    }
}
