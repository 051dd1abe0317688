/*
 * Writes an escape report and a markups workbook into a folder made for each instance, then
 * reopens both with ClosedXML. The tests read fixed cells: the title, the summary line, the card
 * values, the header row, one data row per clash or markup, a merged card label and the autofilter
 * range. The cell addresses checked here are the layout that the exporters must keep.
 */
using ClosedXML.Excel;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Review;
using Xunit;

namespace DalviRo.Tests.Avatar;

/// <summary>The two hand-written workbooks, opened by ClosedXML as Excel would open them.</summary>
public class EscapeExcelTests
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dalviro-xlsx-").FullName;

    [Fact]
    public void Escape_report_opens_with_its_cards_and_one_row_per_clash()
    {
        // The distance and speed are given in feet, converted from metres, and the report shows
        // them in metres again. The two clashes have the same element id, 812, but the second one
        // lies in link 7.
        var sim = new EscapeSimulation
        {
            RouteId = "ER-001", RouteName = "Office -> Stair", LevelName = "Level 1", StartedAt = "2025-03-12T10:00:00Z",
            DurationSeconds = 10, DistanceFeet = AvatarUnits.M(25), NominalSpeedFeetPerSecond = AvatarUnits.M(3.7),
            MovementMode = "RUN", Status = EscapeStatus.Completed,
            Clashes =
            {
                new EscapeClashEvent { ElementId = 812, Category = "Walls", FamilyName = "Basic Wall", StartTime = 1.25, EndTime = 2, EventIndex = 1, Position = new Vec3(AvatarUnits.M(2), 0, 0) },
                new EscapeClashEvent { ElementId = 812, LinkId = 7, LinkName = "MEP.rvt", Category = "-", StartTime = 4, EndTime = 4.5, EventIndex = 2 },
            }
        };
        string path = Path.Combine(_folder, "escape.xlsx");

        EscapeExcelExport.Write(path, sim);

        using var book = new XLWorkbook(path);
        IXLWorksheet sheet = book.Worksheet("Escape");
        Assert.Equal("ESCAPE  SIMULATION", sheet.Cell("A1").GetString());
        Assert.StartsWith("Office -> Stair     ·     Level Level 1", sheet.Cell("A2").GetString());
        Assert.Equal(("Distance", 25.0), (sheet.Cell("A4").GetString(), sheet.Cell("A5").GetDouble()));
        // 2.5 matches 25 m covered in 10 s.
        Assert.Equal(2.5, sheet.Cell("D5").GetDouble());
        Assert.Equal(2.0, sheet.Cell("F5").GetDouble());        // elements crossed: the same id in two models
        Assert.Equal(2.0, sheet.Cell("H5").GetDouble());        // clash events
        Assert.Equal("Completed", sheet.Cell("L5").GetString());
        Assert.Equal("Element ID", sheet.Cell("B7").GetString());
        Assert.Equal((1.0, 812.0, "Walls", 0.75, 2.0), (sheet.Cell("A8").GetDouble(), sheet.Cell("B8").GetDouble(),
            sheet.Cell("C8").GetString(), sheet.Cell("I8").GetDouble(), sheet.Cell("J8").GetDouble()));
        // The second clash's category, "-", is written as an empty cell, and its link's name fills
        // column M.
        Assert.Equal(("", "MEP.rvt"), (sheet.Cell("C9").GetString(), sheet.Cell("M9").GetString()));
        Assert.True(sheet.Range("A4:B4").IsMerged());
        // The filter covers the header in row 7 and the two clash rows below it.
        Assert.Equal("A7:M9", sheet.AutoFilter.Range.RangeAddress.ToString());
    }

    [Fact]
    public void Markups_workbook_opens_with_one_row_per_markup()
    {
        // The first title contains < and &, which must come back unchanged from the sheet.
        var markups = new List<Markup>
        {
            new Markup
            {
                Id = "MK-001", Kind = MarkupKind.RedLine, Status = MarkupStatus.InProgress, Priority = MarkupPriority.Critical,
                Title = "Duct < beam & slab", Comment = "Clearance 1.9 m",
                Element = new ElementRef { ElementId = 88, Category = "Ducts", Name = "Round duct", LinkName = "MEP.rvt" },
            },
            new Markup { Id = "MK-002", Status = MarkupStatus.Resolved, Title = "Free note" },
        };
        string path = Path.Combine(_folder, "markups.xlsx");

        ExcelExport.Write(path, markups, "Tower");

        using var book = new XLWorkbook(path);
        IXLWorksheet sheet = book.Worksheet(Strings.ExcelMarkupsSheet);
        Assert.Equal(Strings.ExcelMarkupsTitle, sheet.Cell("A1").GetString());
        // The counts come from the two markups: one in progress and critical, one resolved, and
        // none open.
        Assert.StartsWith("Tower     ·     2 markups  ·  0 open  ·  1 in progress  ·  1 resolved  ·  1 critical", sheet.Cell("A2").GetString());
        Assert.Equal(Strings.MarkupsColElement, sheet.Cell("G4").GetString());
        Assert.Equal(new[] { "MK-001", "Red line", "Critical", "In progress", "Duct < beam & slab", "Clearance 1.9 m", "Ducts - Round duct (id 88)  in MEP.rvt" },
            sheet.Range("A5:G5").Cells().Select(c => c.GetString()));
        // The second markup sets no kind, so it reads as "Issue". With no element, it shows the
        // no-element text.
        Assert.Equal(("MK-002", "Issue", "Resolved", Strings.MarkupNoElement),
            (sheet.Cell("A6").GetString(), sheet.Cell("B6").GetString(), sheet.Cell("D6").GetString(), sheet.Cell("G6").GetString()));
        // The header is in row 4, columns A to H, and the two markups fill rows 5 and 6.
        Assert.Equal("A4:H6", sheet.AutoFilter.Range.RangeAddress.ToString());
    }
}
