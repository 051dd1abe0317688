using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DalviRo.BWICExtractor.Core;

/// <summary>
/// One service category entry resolved against the current document.
/// </summary>
internal sealed class ServiceCategoryDefinition
{
    public required string BuiltInName { get; init; }
    public required string DisplayName { get; init; }
    public required long CategoryId { get; init; }
    public required bool OnByDefault { get; init; }
}

/// <summary>
/// The service categories the scanner can walk, and the default set that the
/// MEP-only run uses.
///
/// The catalogue below is a list of NAMES rather than of BuiltInCategory
/// values because not every name is defined in every Revit release. A
/// compile-time reference to a missing value fails the whole build, so each
/// name is resolved with Enum.TryParse at run time and simply dropped if the
/// running release does not know it.
/// </summary>
internal static class ServiceCategories
{
    private static readonly (string Name, string DisplayName)[] Catalogue =
    {
        ("OST_PipeCurves", "Pipes"),
        ("OST_FlexPipeCurves", "Flex Pipes"),
        ("OST_PipeFitting", "Pipe Fittings"),
        ("OST_PipeAccessory", "Pipe Accessories"),
        ("OST_PipeInsulations", "Pipe Insulations"),
        ("OST_PlumbingFixtures", "Plumbing Fixtures"),
        ("OST_Sprinklers", "Sprinklers"),
        ("OST_DuctCurves", "Ducts"),
        ("OST_FlexDuctCurves", "Flex Ducts"),
        ("OST_DuctFitting", "Duct Fittings"),
        ("OST_DuctAccessory", "Duct Accessories"),
        ("OST_DuctTerminal", "Air Terminals"),
        ("OST_DuctInsulations", "Duct Insulations"),
        ("OST_DuctLinings", "Duct Linings"),
        ("OST_CableTray", "Cable Trays"),
        ("OST_CableTrayFitting", "Cable Tray Fittings"),
        ("OST_Conduit", "Conduits"),
        ("OST_ConduitFitting", "Conduit Fittings"),
        ("OST_ElectricalEquipment", "Electrical Equipment"),
        ("OST_ElectricalFixtures", "Electrical Fixtures"),
        ("OST_LightingFixtures", "Lighting Fixtures"),
        ("OST_LightingDevices", "Lighting Devices"),
        ("OST_DataDevices", "Data Devices"),
        ("OST_CommunicationDevices", "Communication Devices"),
        ("OST_FireAlarmDevices", "Fire Alarm Devices"),
        ("OST_SecurityDevices", "Security Devices"),
        ("OST_NurseCallDevices", "Nurse Call Devices"),
        ("OST_TelephoneDevices", "Telephone Devices"),
        ("OST_MechanicalEquipment", "Mechanical Equipment"),
        ("OST_MechanicalControlDevices", "Mechanical Control Devices"),
        ("OST_FabricationPipework", "Fabrication Pipework"),
        ("OST_FabricationDuctwork", "Fabrication Ductwork"),
        ("OST_FabricationContainment", "Fabrication Containment"),
        ("OST_FabricationHangers", "Fabrication Hangers"),
        ("OST_SpecialityEquipment", "Specialty Equipment"),
        ("OST_GenericModel", "Generic Models"),
    };

    /// <summary>
    /// Lazy makes the catalogue build once, on first read of All, and keeps it for the session;
    /// later reads share the same list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ServiceCategoryDefinition>> Resolved =
        new Lazy<IReadOnlyList<ServiceCategoryDefinition>>(BuildCatalogue);

    /// <summary>
    /// Every catalogue entry the running Revit release knows, in catalogue
    /// order. Built on first use, once per session.
    /// </summary>
    public static IReadOnlyList<ServiceCategoryDefinition> All
    {
        get { return Resolved.Value; }
    }

    /// <summary>
    /// The category ids ticked in a fresh session: the MEP categories.
    ///
    /// Taken from Constants.MepCategories, so the default matches the
    /// MEP-only rule.
    /// </summary>
    public static IReadOnlyList<long> DefaultIds
    {
        get
        {
            // A new list on every read, so callers may keep or change the result without touching
            // the catalogue. An empty list when no resolved entry is in the MEP set.
            return All
                .Where(d => d.OnByDefault)
                .Select(d => d.CategoryId)
                .ToList();
        }
    }

    private static IReadOnlyList<ServiceCategoryDefinition> BuildCatalogue()
    {
        // Cast to long so the lookup keys match CategoryId, which is the BuiltInCategory value
        // widened to long.
        var defaults = new HashSet<long>(
            Constants.MepCategories.Select(c => (long)c));

        var seen = new HashSet<long>();
        var result = new List<ServiceCategoryDefinition>();

        foreach (var (name, display) in Catalogue)
        {
            // Enum.TryParse rather than a direct reference: some releases do not
            // define every name in the list, and a failed lookup must drop that
            // one category rather than the whole dialog.
            if (!Enum.TryParse<BuiltInCategory>(name, out var bic))
            {
                continue;
            }

            // Guard against a category appearing twice after resolution.
            long id = (long)bic;
            // HashSet.Add returns false for an id already taken, so the first catalogue entry for
            // a category keeps its name and position and later ones are dropped.
            if (!seen.Add(id))
            {
                continue;
            }

            // OnByDefault is fixed at build time from the MEP set, so DefaultIds and the MEP-only
            // rule agree.
            result.Add(new ServiceCategoryDefinition
            {
                BuiltInName = name,
                DisplayName = display,
                CategoryId = id,
                OnByDefault = defaults.Contains(id),
            });
        }

        return result;
    }

    /// <summary>
    /// True when the element's category is among the analysed service set.
    ///
    /// <paramref name="chosen"/> is the session's choice. When it is null the
    /// MEP-only rule applies.
    /// </summary>
    public static bool IsService(Category? category, IReadOnlyCollection<long>? chosen)
    {
        // An element with no category is never counted as a service.
        if (category == null)
        {
            return false;
        }

        // Null means no session choice; an empty collection is a choice and matches nothing.
        if (chosen == null)
        {
            return Constants.IsMepCategory(category);
        }

        // Compares the category's id value with the chosen ids, so entries must use the same long
        // form as CategoryId.
        return chosen.Contains(category.Id.Value);
    }
}
