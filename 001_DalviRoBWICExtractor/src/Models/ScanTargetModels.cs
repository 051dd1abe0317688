/*
 * Carries the settings for one extraction run: which BWIC instances to process, the run mode and
 * scope, and the scan roles for the active document and for each link instance listed in
 * LinkRoles.
 */
using Autodesk.Revit.DB;

namespace DalviRo.BWICExtractor.Models;

/// <summary>
/// Pairs one link instance with the roles it plays in the scan.
/// </summary>
public sealed class LinkScanRequest
{
    public required ElementId LinkInstanceId { get; init; }
    public required ScanRoles Roles { get; init; }
}

public sealed class RunOptions
{
    public required IReadOnlyList<ElementId> SelectedBwicInstanceIds { get; init; }
    public required RunMode Mode { get; init; }
    public ScanScope ScanScope { get; init; }
    public ElementId? ActiveViewId { get; init; }
    public IntersectionMode IntersectionMode { get; init; }
    public ScanRoles ActiveDocumentRoles { get; init; } = ScanRoles.Both;
    /// <summary>
    /// Empty rather than null by default.
    /// </summary>
    public IReadOnlyList<LinkScanRequest> LinkRoles { get; init; } = Array.Empty<LinkScanRequest>();
    public double ToleranceMm { get; init; } = 10;
    public bool ExcludeRooms { get; init; } = true;
    public string FamilyNameFilter { get; init; } = string.Empty;
    public bool RequireSolidGeometry { get; init; } = true;
    public bool WriteTotalCountParameter { get; init; }
    /// <summary>
    /// Null when no set of service category ids is supplied.
    /// </summary>
    public IReadOnlyCollection<long>? ServiceCategoryIds { get; init; }
    public bool IncludeTotalsInExport { get; init; } = true;
    public string? ExportFilePath { get; init; }
}
