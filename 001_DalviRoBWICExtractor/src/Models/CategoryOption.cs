/*
 * Holds one category row and its instance count for a checklist. Only IsSelected changes after
 * creation, and it notifies bound controls only when the value actually flips.
 */
using System.ComponentModel;

namespace DalviRo.BWICExtractor.Models;

/// <summary>A candidate family-instance category offered for inclusion in the scan.</summary>
public sealed class CategoryOption : INotifyPropertyChanged
{
    public required string CategoryName { get; init; }
    public required int InstanceCount { get; init; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    /// <summary>
    /// For example, Walls with 12 instances shows as "Walls (12)".
    /// </summary>
    public string DisplayName => $"{CategoryName} ({InstanceCount})";

    public event PropertyChangedEventHandler? PropertyChanged;
}
