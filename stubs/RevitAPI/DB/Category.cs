// Stand-in for Revit's API (Category, Categories, Settings): each document holds one Category object per built-in
// category it is asked for, named as Revit names it in English.
namespace Autodesk.Revit.DB;

public enum CategoryType { Model, Annotation, Internal }

public class Category
{
    internal Category(BuiltInCategory builtInCategory)
    {
        BuiltInCategory = builtInCategory;
        Id = new ElementId(builtInCategory);
        (Name, CategoryType) = Describe(builtInCategory);
    }

    public ElementId Id { get; }
    public string Name { get; }
    public CategoryType CategoryType { get; }
    public BuiltInCategory BuiltInCategory { get; }

    /// <summary>The category's default material; a test may set it, as Revit's settings dialog does.</summary>
    public Material Material { get; set; }

    private static (string, CategoryType) Describe(BuiltInCategory c)
    {
        switch (c)
        {
            case BuiltInCategory.OST_Levels: return ("Levels", CategoryType.Annotation);
            case BuiltInCategory.OST_Grids: return ("Grids", CategoryType.Annotation);
            case BuiltInCategory.OST_Dimensions: return ("Dimensions", CategoryType.Annotation);
            case BuiltInCategory.OST_PipeTags: return ("Pipe Tags", CategoryType.Annotation);
            case BuiltInCategory.OST_CLines: return ("Reference Planes", CategoryType.Annotation);
            case BuiltInCategory.OST_Cameras: return ("Cameras", CategoryType.Annotation);
            case BuiltInCategory.OST_SectionBox: return ("Section Boxes", CategoryType.Annotation);
            case BuiltInCategory.OST_Constraints: return ("Constraints", CategoryType.Annotation);
            case BuiltInCategory.OST_SketchLines: return ("Sketch Lines", CategoryType.Internal);
        }
        // A category missing from both lists falls back to its enum name without the OST_ prefix
        // and the Model type, so OST_DoorTags gives "DoorTags", a model category, unlike Revit,
        // where Door Tags is an annotation category.
        return (Names.TryGetValue(c, out var name) ? name : c.ToString().Replace("OST_", ""), CategoryType.Model);
    }

    private static readonly Dictionary<BuiltInCategory, string> Names = new()
    {
        [BuiltInCategory.OST_Walls] = "Walls", [BuiltInCategory.OST_Windows] = "Windows", [BuiltInCategory.OST_Doors] = "Doors",
        [BuiltInCategory.OST_Floors] = "Floors", [BuiltInCategory.OST_Roofs] = "Roofs", [BuiltInCategory.OST_Ceilings] = "Ceilings",
        [BuiltInCategory.OST_Lines] = "Lines", [BuiltInCategory.OST_RoomSeparationLines] = "Room Separation",
        [BuiltInCategory.OST_AreaSchemeLines] = "Area Boundary", [BuiltInCategory.OST_Furniture] = "Furniture",
        [BuiltInCategory.OST_Columns] = "Columns", [BuiltInCategory.OST_Stairs] = "Stairs", [BuiltInCategory.OST_StairsRailing] = "Railings",
        [BuiltInCategory.OST_GenericModel] = "Generic Models", [BuiltInCategory.OST_Rooms] = "Rooms",
        [BuiltInCategory.OST_CurtainWallPanels] = "Curtain Panels", [BuiltInCategory.OST_CurtainWallMullions] = "Curtain Wall Mullions",
        [BuiltInCategory.OST_Ramps] = "Ramps", [BuiltInCategory.OST_ReferencePoints] = "Reference Points",
        [BuiltInCategory.OST_StairsRuns] = "Runs", [BuiltInCategory.OST_StairsLandings] = "Landings", [BuiltInCategory.OST_Casework] = "Casework",
        [BuiltInCategory.OST_ElectricalEquipment] = "Electrical Equipment", [BuiltInCategory.OST_ElectricalFixtures] = "Electrical Fixtures",
        [BuiltInCategory.OST_LightingFixtures] = "Lighting Fixtures", [BuiltInCategory.OST_LightingFixtureSource] = "Light Source",
        [BuiltInCategory.OST_MechanicalEquipment] = "Mechanical Equipment", [BuiltInCategory.OST_MechanicalEquipmentSet] = "Mechanical Equipment Sets",
        [BuiltInCategory.OST_PlumbingFixtures] = "Plumbing Fixtures", [BuiltInCategory.OST_Roads] = "Roads", [BuiltInCategory.OST_Site] = "Site",
        [BuiltInCategory.OST_StructuralFoundation] = "Structural Foundations", [BuiltInCategory.OST_StructuralFraming] = "Structural Framing",
        [BuiltInCategory.OST_StructuralColumns] = "Structural Columns", [BuiltInCategory.OST_Topography] = "Topography",
        [BuiltInCategory.OST_SpecialityEquipment] = "Specialty Equipment", [BuiltInCategory.OST_RvtLinks] = "RVT Links",
        [BuiltInCategory.OST_Areas] = "Areas", [BuiltInCategory.OST_Mass] = "Mass", [BuiltInCategory.OST_MEPSpaces] = "Spaces",
        [BuiltInCategory.OST_VolumeOfInterest] = "Scope Boxes", [BuiltInCategory.OST_DuctCurves] = "Ducts",
        [BuiltInCategory.OST_DuctFitting] = "Duct Fittings", [BuiltInCategory.OST_DuctTerminal] = "Air Terminals",
        [BuiltInCategory.OST_DuctSystem] = "Duct Systems", [BuiltInCategory.OST_DuctAccessory] = "Duct Accessories",
        [BuiltInCategory.OST_FlexDuctCurves] = "Flex Ducts", [BuiltInCategory.OST_ElectricalCircuit] = "Electrical Circuits",
        [BuiltInCategory.OST_Wire] = "Wires", [BuiltInCategory.OST_PipeSystem] = "Piping Systems", [BuiltInCategory.OST_PipeCurves] = "Pipes",
        [BuiltInCategory.OST_PipeFitting] = "Pipe Fittings", [BuiltInCategory.OST_FlexPipeCurves] = "Flex Pipes",
        [BuiltInCategory.OST_PipeAccessory] = "Pipe Accessories", [BuiltInCategory.OST_TelephoneDevices] = "Telephone Devices",
        [BuiltInCategory.OST_NurseCallDevices] = "Nurse Call Devices", [BuiltInCategory.OST_SecurityDevices] = "Security Devices",
        [BuiltInCategory.OST_CommunicationDevices] = "Communication Devices", [BuiltInCategory.OST_DataDevices] = "Data Devices",
        [BuiltInCategory.OST_FireAlarmDevices] = "Fire Alarm Devices", [BuiltInCategory.OST_LightingDevices] = "Lighting Devices",
        [BuiltInCategory.OST_Sprinklers] = "Sprinklers", [BuiltInCategory.OST_HVAC_Zones] = "HVAC Zones",
        [BuiltInCategory.OST_PipeInsulations] = "Pipe Insulations", [BuiltInCategory.OST_DuctInsulations] = "Duct Insulations",
        [BuiltInCategory.OST_CableTrayFitting] = "Cable Tray Fittings", [BuiltInCategory.OST_ConduitFitting] = "Conduit Fittings",
        [BuiltInCategory.OST_CableTray] = "Cable Trays", [BuiltInCategory.OST_Conduit] = "Conduits", [BuiltInCategory.OST_DuctLinings] = "Duct Linings",
        [BuiltInCategory.OST_FabricationDuctwork] = "MEP Fabrication Ductwork", [BuiltInCategory.OST_FabricationHangers] = "MEP Fabrication Hangers",
        [BuiltInCategory.OST_FabricationPipework] = "MEP Fabrication Pipework", [BuiltInCategory.OST_FabricationContainment] = "MEP Fabrication Containment",
        [BuiltInCategory.OST_AudioVisualDevices] = "Audio Visual Devices", [BuiltInCategory.OST_MedicalEquipment] = "Medical Equipment",
        [BuiltInCategory.OST_FireProtection] = "Fire Protection", [BuiltInCategory.OST_MechanicalControlDevices] = "Mechanical Control Devices",
        [BuiltInCategory.OST_MechanicalFixtures] = "Mechanical Fixtures",
    };
}

/// <summary>A document's categories, created on first request.</summary>
public class Categories
{
    private readonly Dictionary<BuiltInCategory, Category> _items = new();

    /// <summary>The category, or null for INVALID.</summary>
    public Category get_Item(BuiltInCategory builtInCategory)
    {
        if (builtInCategory == BuiltInCategory.INVALID) return null;
        if (!_items.TryGetValue(builtInCategory, out var c))
            _items[builtInCategory] = c = new Category(builtInCategory);
        return c;
    }
}

public class Settings
{
    public Categories Categories { get; } = new Categories();
}
