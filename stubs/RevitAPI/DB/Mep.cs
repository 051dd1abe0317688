// Stand-in for Revit's API (MEP elements): only the classes the add-ins name. Each carries its connectors; the
// concrete curves fall in their usual categories when added without one.
namespace Autodesk.Revit.DB
{
    /// <summary>A pipe, duct, cable tray or conduit run.</summary>
    public abstract class MEPCurve : Element
    {
        protected MEPCurve() { ConnectorManager = new ConnectorManager(this); }
        public ConnectorManager ConnectorManager { get; }
    }

    public class FabricationPart : Element
    {
        public FabricationPart() { ConnectorManager = new ConnectorManager(this); }
        public ConnectorManager ConnectorManager { get; }
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_FabricationDuctwork;
    }

    /// <summary>Insulation or lining around a host pipe or duct.</summary>
    public class InsulationLiningBase : Element
    {
        /// <summary>Fill: insulation or lining of the element <paramref name="hostElementId"/>.</summary>
        public InsulationLiningBase(ElementId hostElementId) { HostElementId = hostElementId; }
        public ElementId HostElementId { get; }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve { internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_DuctCurves; }
    public class FlexDuct : MEPCurve { internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_FlexDuctCurves; }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve { internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_PipeCurves; }
    public class FlexPipe : MEPCurve { internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_FlexPipeCurves; }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class CableTray : MEPCurve { internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_CableTray; }
    public class Conduit : MEPCurve { internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Conduit; }
}
