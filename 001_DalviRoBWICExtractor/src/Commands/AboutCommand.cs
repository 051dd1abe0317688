/*
 * Opens the add-in's help window as a modal dialog owned by Revit's main window. Execute wraps
 * ExecuteCore so each run records its Result name under "About", and any exception that escapes is
 * recorded as a crash and then rethrown.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Licensing.Telemetry;
using DalviRo.Licensing.UI;

namespace DalviRo.BWICExtractor.Commands;

[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
public class AboutCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        TelemetryNotice.ShowIfNeeded(App.Telemetry, "BWIC Extractor", commandData.Application.MainWindowHandle);
        // The null-conditional means a missing telemetry client skips recording but still runs the
        // command.
        try { var r = ExecuteCore(commandData, ref message, elements); App.Telemetry?.Command("About", r.ToString()); return r; }
        catch (Exception ex) { App.Telemetry?.Crash("About", ex); throw; }
    }

    private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var help = new HelpWindow("bwic-extractor");
            // Parent to Revit so neither window disappears behind the other
            // when the user switches away.
            new WindowInteropHelper(help).Owner = commandData.Application.MainWindowHandle;
            help.ShowDialog();
            return Result.Succeeded;
        }
        catch (System.Exception ex)
        {
            // Revit shows message to the user when Failed is returned, and Execute logs this as a
            // "Failed" command rather than a crash.
            message = ex.Message;
            return Result.Failed;
        }
    }
}
