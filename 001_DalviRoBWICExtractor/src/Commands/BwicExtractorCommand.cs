using System;
using System.Globalization;
using System.IO;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.BWICExtractor.Core;
using DalviRo.BWICExtractor.Models;
using DalviRo.BWICExtractor.UI;
using DalviRo.Licensing;
using DalviRo.Licensing.Telemetry;

namespace DalviRo.BWICExtractor.Commands;

/// <summary>
/// The BWIC Extractor button: checks the licence, lets the user pick the BWIC openings and the
/// options, finds what crosses them, then writes the names into the openings or exports them to
/// Excel.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class BwicExtractorCommand : IExternalCommand
{
    private const string Title = "Syvonor - BWIC Extractor";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The notice comes before the command, and outside the try, so it is shown even if the
        // command fails.
        TelemetryNotice.ShowIfNeeded(App.Telemetry, "BWIC Extractor", commandData.Application.MainWindowHandle);
        // Records the result and rethrows any exception after logging it, so Revit still sees the
        // failure. App.Telemetry may be null; calls are then skipped.
        try { var r = ExecuteCore(commandData, ref message, elements); App.Telemetry?.Command("BwicExtractor", r.ToString()); return r; }
        catch (Exception ex) { App.Telemetry?.Crash("BwicExtractor", ex); throw; }
    }

    private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Unlike the silent check at start-up, this one may go online, and nothing below runs
        // without a valid licence.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
        LicenseOutcome outcome = new LicenseManager(App.ProductId, version).ValidateLicenseAsync(true).GetAwaiter().GetResult();
        if (!outcome.IsValid)
        {
            TaskDialog.Show(Title, LicenseMessages.ForOutcome(outcome));
            return Result.Cancelled;
        }

        return ShowAndRun(commandData, outcome.Entitlement, ref message);
    }

    /// <summary>The window, then the run it asks for; a cancelled window changes nothing.</summary>
    private static Result ShowAndRun(ExternalCommandData commandData, Entitlement entitlement, ref string message)
    {
        Document doc = commandData.Application.ActiveUIDocument.Document;
        View activeView = doc.ActiveView;

        var viewModel = new MainWindowViewModel(
            BwicInstanceFinder.FindCandidateFamilyInstances(doc, activeView),
            BwicInstanceFinder.FindLinkInstances(doc),
            entitlement,
            activeView);
        var window = new MainWindow(viewModel);
        // Parent to Revit so neither window disappears behind the other.
        new WindowInteropHelper(window).Owner = commandData.Application.MainWindowHandle;
        if (window.ShowDialog() != true)
        {
            return Result.Cancelled;
        }

        return Run(doc, window.Result, entitlement, ref message);
    }

    /// <summary>
    /// Finds the intersections for <paramref name="options"/> and writes them into the BWIC
    /// instances or into the workbook the options name.
    /// </summary>
    internal static Result Run(Document doc, RunOptions options, Entitlement entitlement, ref string message)
    {
        List<BwicIntersectionResult> results = IntersectionEngine.FindIntersections(doc, options);

        if (options.Mode == RunMode.Import)
        {
            int written = 0, notPresent = 0, readOnly = 0;
            using (var tx = new Transaction(doc, "BWIC Extractor"))
            {
                tx.Start();
                ParameterService.EnsureBwicParameters(doc, doc.Application, options.WriteTotalCountParameter);
                foreach (var result in results)
                {
                    var bwic = (FamilyInstance)doc.GetElement(result.BwicInstanceId);
                    var status = ParameterService.WriteValueIfPresent(bwic, Constants.DataExtractParameterName, result.BuildDataExtractValue());
                    if (status == ParameterWrite.Written && options.WriteTotalCountParameter)
                    {
                        status = ParameterService.WriteValueIfPresent(bwic, Constants.MepCountParameterName,
                            result.GetMepCount().ToString(CultureInfo.InvariantCulture));
                    }

                    if (status == ParameterWrite.Written) written++;
                    else if (status == ParameterWrite.NotPresent) notPresent++;
                    else readOnly++;
                }
                tx.Commit();
            }

            // The parameter is bound to Generic Models only, so openings of other categories are
            // counted here rather than failing the whole run.
            string report = $"{written} of {results.Count} BWIC instances written.";
            if (notPresent > 0) report += $"\n{notPresent} have no {Constants.DataExtractParameterName} parameter (it is bound to Generic Models only).";
            if (readOnly > 0) report += $"\n{readOnly} have it read-only.";
            TaskDialog.Show(Title, report);
            return Result.Succeeded;
        }

        // The trial's cap on BWIC families per file: the first ones selected are kept, as the
        // window announced.
        IReadOnlyList<BwicIntersectionResult> rows = entitlement.ExportRowLimit is int limit && results.Count > limit
            ? results.GetRange(0, limit)
            : results;
        try
        {
            ExcelExportService.Export(rows, options.ExportFilePath, options.IncludeTotalsInExport);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An open or locked workbook is the usual cause; the user closes it and runs again.
            message = $"Could not write {options.ExportFilePath}: {ex.Message}";
            return Result.Failed;
        }

        TaskDialog.Show(Title, rows.Count < results.Count
            ? $"Trial: {rows.Count} of {results.Count} BWIC instances exported to {options.ExportFilePath}."
            : $"{rows.Count} BWIC instances exported to {options.ExportFilePath}.");
        return Result.Succeeded;
    }
}
