using Autodesk.Revit.DB;

namespace DalviRo.BWICExtractor.Core;

/// <summary>
/// Configurable constants for the BWIC Extractor intersection scan.
/// </summary>
internal static class Constants
{
    // ── Delivery / extraction behaviour ──────────────────────────────────────

    /// <summary>Default family name filter for candidate BWIC family instances.</summary>
    public const string DefaultFamilyNameFilter = "BWIC";

    /// <summary>Default Revit category name for BWIC family instances.</summary>
    public const string DefaultCategoryName = "Generic Models";

    /// <summary>
    /// Built-in categories that may host BWIC family instances. The enum-based
    /// category check is language-independent.
    /// </summary>
    public static readonly BuiltInCategory[] AllowedBwicCategories =
    {
        BuiltInCategory.OST_GenericModel,
        BuiltInCategory.OST_MechanicalEquipment,
        BuiltInCategory.OST_ElectricalEquipment,
        BuiltInCategory.OST_ElectricalFixtures,
        BuiltInCategory.OST_FabricationHangers,
        BuiltInCategory.OST_PipeAccessory,
        BuiltInCategory.OST_DuctAccessory,
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_DataDevices,
        BuiltInCategory.OST_FireAlarmDevices,
        BuiltInCategory.OST_NurseCallDevices,
        BuiltInCategory.OST_SecurityDevices,
        BuiltInCategory.OST_TelephoneDevices,
        BuiltInCategory.OST_MechanicalFixtures,
        BuiltInCategory.OST_PlumbingFixtures,
        BuiltInCategory.OST_Sprinklers,
        BuiltInCategory.OST_ElectricalCircuit,
    };

    /// <summary>User-facing display names shown in the pre-scan selection dialog.</summary>
    public static readonly string[] AllowedCategoryDisplayNames =
    {
        "Generic Models",
        "Mechanical Equipment",
        "Electrical Equipment",
        "Electrical Fixtures",
        "Fabrication Hangers",
        "Pipe Accessories",
        "Duct Accessories",
        "Structural Framing",
        "Structural Columns",
        "Data Devices",
        "Fire Alarm Devices",
        "Nurse Call Devices",
        "Security Devices",
        "Telephone Devices",
        "Mechanical Fixtures",
        "Plumbing Fixtures",
        "Sprinklers",
        "Circuits",
    };

    // ── Host-candidate selector ─────────────────────────────────────────────

    /// <summary>Display names shown in the multi-select host-candidate dialog.</summary>
    public static readonly string[] HostCategoryDisplayNames =
    {
        "Walls",
        "Floors",
        "Roofs",
        "Ceilings",
        "Structural Framing",
        "Structural Columns",
    };

    /// <summary>Built-in categories scanned for cuttable hosts.</summary>
    public static readonly BuiltInCategory[] CuttableHostCategories =
    {
        BuiltInCategory.OST_Walls,
        BuiltInCategory.OST_Floors,
        BuiltInCategory.OST_Roofs,
        BuiltInCategory.OST_Ceilings,
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralColumns,
    };

    /// <summary>
    /// Lookup compares category.Id.Value with the enum's numeric value, so no name matching is
    /// involved. The set is built once at type initialisation, so later changes to the public array
    /// are not seen here.
    /// </summary>
    private static readonly HashSet<long> CuttableHostCategoryIds = CuttableHostCategories
        .Select(c => (long)c).ToHashSet();

    /// <summary>
    /// True for categories eligible to receive cuts.
    /// </summary>
    public static bool IsCuttableHostCategory(Category? category)
        => category is not null && CuttableHostCategoryIds.Contains(category.Id.Value);

    /// <summary>
    /// Returns true when the element's category is a physical, modelable, cuttable Revit category.
    /// Uses Autodesk.Revit.DB.CategoryType as the primary filter and explicitly excludes
    /// non-physical built-in categories (rooms, spaces, scope boxes, etc.).
    /// </summary>
    public static bool IsPhysicalCategory(Category? category)
    {
        // Three checks in order: the category type must be Model, the id must not be in
        // NonPhysicalModelCategories, and the name must contain none of the fragments. Failing any
        // one returns false.
        if (category is null) return false;

        // Primary filter — Autodesk.Revit.DB.CategoryType.
        if (category.CategoryType != CategoryType.Model) return false;

        // Belt-and-suspenders explicit exclusions for built-in non-physical categories.
        if (NonPhysicalModelCategories.Contains((BuiltInCategory)category.Id.Value)) return false;

        // Category-name substring exclusions for annotation/analytical categories whose
        // BuiltInCategory is not in the NonPhysicalModelCategories list.
        string catName = category.Name ?? string.Empty;
        // Unlike the checks above, this depends on the category name Revit reports. The substrings
        // are broad: "Detail" matches "Detail Items" and "Tag" matches any name containing it,
        // such as "Pipe Tags".
        if (NonPhysicalCategoryNameFragments.Any(f =>
                catName.Contains(f, StringComparison.OrdinalIgnoreCase)))
            return false;

        return true;
    }

    /// <summary>Built-in categories that carry model-category semantics in Revit but are
    /// not physical host elements (rooms, spaces, annotations, etc.).</summary>
    public static readonly BuiltInCategory[] NonPhysicalModelCategories =
    {
        BuiltInCategory.OST_Rooms,
        BuiltInCategory.OST_MEPSpaces,
        BuiltInCategory.OST_HVAC_Zones,       // HVAC Zone (abstract MEP zone — not physical host)
        BuiltInCategory.OST_Areas,
        BuiltInCategory.OST_AreaSchemeLines,
        BuiltInCategory.OST_VolumeOfInterest, // scope boxes
        BuiltInCategory.OST_RoomSeparationLines,
    };

    // ── Category-name substring exclusion list ────────────────────────────────

    /// <summary>Substring fragments matched (case-insensitive) against <c>category.Name</c>.
    /// Any category whose name contains one of these fragments is treated as non-physical.</summary>
    private static readonly string[] NonPhysicalCategoryNameFragments =
    {
        "Analytical",
        "Annotation",
        "Detail",
        "Generic tag",
        "Tag",
        "HVAC Zone",
        "Space Type",
    };

    // ── MEP / output delivery ────────────────────────────────────────────────

    /// <summary>Parameter on MEP model elements to write cut-volume counts to.</summary>
    public const string DataExtractParameterName = "BWIC_DataExtract";

    /// <summary>Separate parameter for the MEP-host count.</summary>
    public const string MepCountParameterName    = "BWIC_DataExtract_MEPTotCounts";

    /// <summary>Earlier name of the total-count parameter.</summary>
    public const string LegacyTotalCountParameterName = "BWIC_DataExtract_TotCounts";

    /// <summary>
    /// Built-in categories whose instances are treated as MEP/service host elements.
    /// </summary>
    public static readonly BuiltInCategory[] MepCategories =
    {
        BuiltInCategory.OST_DuctCurves,
        BuiltInCategory.OST_FlexDuctCurves,
        BuiltInCategory.OST_PipeCurves,
        BuiltInCategory.OST_FlexPipeCurves,
        BuiltInCategory.OST_FabricationDuctwork,
        BuiltInCategory.OST_FabricationPipework,
        BuiltInCategory.OST_FabricationHangers,
        // MEP equipment.
        BuiltInCategory.OST_MechanicalEquipment,
        BuiltInCategory.OST_ElectricalEquipment,
        BuiltInCategory.OST_ElectricalFixtures,
        BuiltInCategory.OST_PipeAccessory,
        BuiltInCategory.OST_DuctAccessory,
        BuiltInCategory.OST_DuctFitting,
        BuiltInCategory.OST_PipeFitting,
        BuiltInCategory.OST_MechanicalFixtures,
        BuiltInCategory.OST_PlumbingFixtures,
        BuiltInCategory.OST_Sprinklers,
        BuiltInCategory.OST_AudioVisualDevices,
        BuiltInCategory.OST_CableTray,
        BuiltInCategory.OST_CableTrayFitting,
        BuiltInCategory.OST_Conduit,
        BuiltInCategory.OST_ConduitFitting,
        BuiltInCategory.OST_DataDevices,
        BuiltInCategory.OST_DuctSystem,
        BuiltInCategory.OST_DuctTerminal,
        BuiltInCategory.OST_ElectricalCircuit,
        BuiltInCategory.OST_FabricationHangers,
        BuiltInCategory.OST_FireAlarmDevices,
        BuiltInCategory.OST_FireProtection,
        BuiltInCategory.OST_FlexDuctCurves,
        BuiltInCategory.OST_FlexPipeCurves,
        BuiltInCategory.OST_MechanicalEquipmentSet,
        BuiltInCategory.OST_MedicalEquipment,
        BuiltInCategory.OST_NurseCallDevices,
        BuiltInCategory.OST_PipeSystem,
        BuiltInCategory.OST_PipeTags,
        BuiltInCategory.OST_SecurityDevices,
        BuiltInCategory.OST_TelephoneDevices,
        BuiltInCategory.OST_TelephoneDevices,
        BuiltInCategory.OST_Wire,
    };

    /// <summary>
    /// Numeric lookup as for cuttable hosts, so the order of MepCategories and any repeated entries
    /// have no effect. Categories also listed in AllowedBwicCategories, such as
    /// OST_MechanicalEquipment, make a BWIC instance pass IsMepCategory too.
    /// </summary>
    private static readonly HashSet<long> MepCategoryIds = MepCategories
        .Select(c => (long)c)
        .ToHashSet();

    /// <summary>True when <paramref name="category"/> is one of the configured MEP categories.</summary>
    public static bool IsMepCategory(Category? category)
        => category is not null && MepCategoryIds.Contains(category.Id.Value);

    /// <summary>Shared-parameter group name.</summary>
    public const string SharedParameterGroupName = "RaldaLia";

    // ── Ribbon / UI ──────────────────────────────────────────────────────────

    /// <summary>Ribbon tab name for BWIC tooling.</summary>
    public const string RibbonTabName = "Syvonor";

    /// <summary>Ribbon panel name for BWIC command buttons.</summary>
    public const string RibbonPanelName = "Syvonor Tools";
}
