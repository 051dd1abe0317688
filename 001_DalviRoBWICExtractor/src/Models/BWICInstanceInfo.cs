/*
 * Holds one selectable family-instance row for a list UI. Identity and labels are fixed at
 * creation through required init-only properties. IsSelected is the only mutable state, and it
 * raises PropertyChanged so bound controls refresh.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace DalviRo.BWICExtractor.Models;

/// <summary>
/// Lightweight view-model for a selectable BWIC family instance in the document.
/// </summary>
public sealed class BWICInstanceInfo : INotifyPropertyChanged
{
    public required ElementId ElementId { get; init; }
    public required string FamilyName { get; init; }
    public required string TypeName { get; init; }
    public required string LevelName { get; init; }
    public required string CategoryName { get; init; }
    public bool VisibleInActiveView { get; init; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Unchanged assignments return early, so a binding write-back raises no redundant
            // notification.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    /// <summary>
    /// Example: family Sleeve, type 100mm, Id 42, Generic Models on L1 gives "Sleeve : 100mm  (Id
    /// 42)  [Generic Models - L1]".
    /// </summary>
    public string DisplayName => $"{FamilyName} : {TypeName}  (Id {ElementId.Value})  [{CategoryName} - {LevelName}]";

    /// <summary>Combined filter string searched by UserInputForm.</summary>
    public string SearchText => $"{FamilyName} {TypeName} {LevelName} {CategoryName} {ElementId.Value}";

    public event PropertyChangedEventHandler? PropertyChanged;
}
