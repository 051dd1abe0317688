/*
 * Drives BwicExtractorCommand end to end, once through Execute with no licence token and twice
 * through the static Run with a given Entitlement and RunOptions in export mode. The licence case
 * goes through LicensingHost.Run, which swaps the licence config file and captures console output
 * for the length of the call. The class is therefore in the ProcessWideState collection, which
 * keeps it from running in parallel with other tests that share that file and the console. The
 * export cases read the written workbook back with ClosedXML.
 */
using System.IdentityModel.Tokens.Jwt;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using DalviRo.BWICExtractor.Commands;
using DalviRo.BWICExtractor.Models;
using DalviRo.Licensing;
using DalviRo.Tests.Licensing;
using Xunit;

namespace DalviRo.Tests.BwicExtractor;

// Reads the console, where the stand-in TaskDialog prints, and writes the licence config.
[Collection(ProcessWideState.Name)]
public class BwicExtractorCommandTests
{
    [Fact]
    public void Without_a_licence_the_command_tells_the_user_and_stops_before_its_window()
    {
        // Token files are looked for under the redirected profile, where this product has none.
        Assert.False(File.Exists(Path.Combine(LicensingHost.LicensesFolder, "bwic-extractor.token")));
        var model = new BwicModel();
        // One placed opening gives the command something it could act on if the licence check let
        // it through.
        model.Place(model.Opening);
        var data = new ExternalCommandData(new UIApplication(model.Doc.Application) { ActiveUIDocument = new UIDocument(model.Doc) });

        string message = string.Empty;

        // Reaching the window would throw here: WPF can't load on this machine.
        var (result, printed) = LicensingHost.Run(LicensingHost.Config(), () => new BwicExtractorCommand().Execute(data, ref message, new ElementSet()));

        // Cancelled rather than Failed: a missing licence ends the command quietly after the
        // dialog.
        Assert.Equal(Result.Cancelled, result);
        Assert.Contains("[TaskDialog] Syvonor - BWIC Extractor: Licence expired or not present on this device.", printed);
        // The document has no parameter bindings afterwards, so the licence check ran before
        // anything was written to it.
        Assert.False(model.Doc.ParameterBindings.ForwardIterator().MoveNext());
    }

    [Fact]
    public void A_trial_export_holds_only_the_first_openings_up_to_its_limit()
    {
        var model = new BwicModel();
        var first = model.Place(model.Opening);
        var second = model.Place(model.Opening, x: 20);
        model.Run(new Duct(), y: 0);
        // The trial entitlement is read from a JWT payload: an active trial with an export row
        // limit of 1, so only one of the two selected openings may reach the workbook.
        var trial = Entitlement.Read(new JwtPayload { { "trial_status", "active" }, { "export_row_limit", "1" } });
        // Each test writes into its own new temp folder, so workbooks never collide.
        string path = Path.Combine(Directory.CreateTempSubdirectory("dalviro-xlsx-").FullName, "trial.xlsx");

        string message = string.Empty;
        var options = new RunOptions { SelectedBwicInstanceIds = new[] { first.Id, second.Id }, Mode = RunMode.Export, ExportFilePath = path };
        Assert.Equal(Result.Succeeded, BwicExtractorCommand.Run(model.Doc, options, trial, ref message));

        using var workbook = new XLWorkbook(path);
        // Column 2 of Summary holds each opening's element id below a header row, which Skip(1)
        // drops. With a limit of 1, only first.Id, the first selected, remains.
        Assert.Equal(new[] { first.Id.Value }, workbook.Worksheet("Summary").Column(2).CellsUsed().Skip(1).Select(c => (long)c.GetDouble()));
    }

    [Fact]
    public void A_workbook_that_cannot_be_written_fails_the_command_with_its_path()
    {
        var model = new BwicModel();
        var bwic = model.Place(model.Opening);
        // A folder stands where the file should go.
        string path = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("dalviro-xlsx-").FullName, "taken.xlsx")).FullName;

        string message = string.Empty;
        var options = new RunOptions { SelectedBwicInstanceIds = new[] { bwic.Id }, Mode = RunMode.Export, ExportFilePath = path };
        // An unlimited Professional entitlement keeps licensing out of the way, so the only cause
        // of the failure is the write.
        Assert.Equal(Result.Failed, BwicExtractorCommand.Run(model.Doc, options, Entitlement.Unlimited(LicenseType.Professional), ref message));
        // The message has to begin with the attempted path, so the user can see which file could
        // not be written.
        Assert.StartsWith("Could not write " + path, message);
    }
}
