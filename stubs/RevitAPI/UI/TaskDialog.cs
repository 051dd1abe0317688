// Stand-in for Revit's API (TaskDialog): prints the dialog to the console; with nobody to click, it is closed.
namespace Autodesk.Revit.UI;

public enum TaskDialogResult { Close = 8 }

public class TaskDialog
{
    public static TaskDialogResult Show(string title, string mainInstruction)
    {
        Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
        return TaskDialogResult.Close;
    }
}
