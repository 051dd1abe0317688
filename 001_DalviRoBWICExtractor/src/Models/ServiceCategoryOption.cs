using System.ComponentModel;

namespace DalviRo.BWICExtractor.Models;

/// <summary>A candidate service category offered for inclusion in the MEP reconciler.</summary>
public sealed class ServiceCategoryOption : INotifyPropertyChanged
{
    public required string DisplayName { get; init; }

    /// <summary>ElementId value of the service category.</summary>
    public required long CategoryId { get; init; }

    /// <summary>True when this category is selected by default.</summary>
    public required bool OnByDefault { get; init; }

    /// <summary>
    /// Starts false whatever OnByDefault says, so callers must apply the default themselves.
    /// </summary>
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

    /// <summary>True when this row widens the service scan (category off by default).</summary>
    public bool IsWidening => !OnByDefault;

    public event PropertyChangedEventHandler? PropertyChanged;
}
