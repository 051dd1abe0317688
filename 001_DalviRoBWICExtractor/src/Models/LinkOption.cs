using System.ComponentModel;
using Autodesk.Revit.DB;

namespace DalviRo.BWICExtractor.Models;

/// <summary>A placed Revit link instance that the user may select for host / service roles.</summary>
public sealed class LinkOption : INotifyPropertyChanged
{
    public required ElementId LinkInstanceId { get; init; }
    public required string   LinkName        { get; init; }

    /// <summary>
    /// <see langword="true"/> when the link document is currently loaded and available for scanning.
    /// <see langword="false"/> when the link is unloaded, missing, or its source file has been moved.
    /// </summary>
    public bool IsLoaded { get; init; }

    /// <summary>
    /// Host and service roles are independent flags, so one link may have both set.
    /// </summary>
    private bool _useAsHost;
    public bool UseAsHost
    {
        get => _useAsHost;
        set
        {
            if (_useAsHost == value) return;
            _useAsHost = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseAsHost)));
        }
    }

    private bool _useAsService;
    public bool UseAsService
    {
        get => _useAsService;
        set
        {
            if (_useAsService == value) return;
            _useAsService = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseAsService)));
        }
    }

    /// <summary>
    /// A loaded link shows its bare name; an unloaded one shows, for example, "Arch (not loaded)".
    /// </summary>
    public string DisplayName => IsLoaded ? LinkName : $"{LinkName} (not loaded)";

    /// <summary>Unloaded links are disabled in the dialog — they cannot be scanned.</summary>
    public bool IsSelectable => IsLoaded;

    public event PropertyChangedEventHandler? PropertyChanged;
}
