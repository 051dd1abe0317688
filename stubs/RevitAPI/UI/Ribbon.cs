// Stand-in for Revit's API (UIControlledApplication and the ribbon): records the tabs, panels and buttons an
// add-in creates, with Revit's refusals (a tab or panel twice, a button name twice in a panel).
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.UI;

public class UIControlledApplication
{
    private readonly Dictionary<string, List<RibbonPanel>> _tabs = new();

    /// <summary>Fill: the session as the host hands it to each add-in's OnStartup.</summary>
    public ControlledApplication ControlledApplication { get; } = new ControlledApplication();

    /// <summary>Fill: the tabs created so far, in order, for the host to print.</summary>
    public IReadOnlyCollection<string> RibbonTabs => _tabs.Keys.ToList();

    public void CreateRibbonTab(string tabName)
    {
        if (string.IsNullOrEmpty(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(tabName));
        if (_tabs.ContainsKey(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Tab " + tabName + " already exists.");
        _tabs[tabName] = new List<RibbonPanel>();
    }

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        List<RibbonPanel> panels = Panels(tabName);
        if (panels.Any(p => p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Panel " + panelName + " already exists in tab " + tabName + ".");
        var panel = new RibbonPanel(panelName);
        panels.Add(panel);
        return panel;
    }

    public List<RibbonPanel> GetRibbonPanels(string tabName) => Panels(tabName).ToList();

    private List<RibbonPanel> Panels(string tabName) =>
        _tabs.TryGetValue(tabName ?? string.Empty, out var panels) ? panels
        : throw new Autodesk.Revit.Exceptions.ArgumentException("Tab " + tabName + " does not exist.");
}

public class RibbonPanel
{
    private readonly List<RibbonItem> _items = new();
    internal RibbonPanel(string name) { Name = name; }

    public string Name { get; }

    public RibbonItem AddItem(RibbonItemData itemData)
    {
        if (_items.Any(i => i.Name == itemData.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("An item named " + itemData.Name + " already exists in the panel.");
        RibbonItem item = itemData.CreateItem();
        _items.Add(item);
        return item;
    }

    public IList<RibbonItem> GetItems() => _items.ToList();
}

public abstract class RibbonItemData
{
    protected RibbonItemData(string name) { Name = name; }
    public string Name { get; }
    public string ToolTip { get; set; }
    public string LongDescription { get; set; }
    internal abstract RibbonItem CreateItem();
}

public class PushButtonData : RibbonItemData
{
    public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
    {
        Text = text;
        AssemblyName = assemblyName;
        ClassName = className;
    }

    public string Text { get; set; }
    public string AssemblyName { get; set; }
    public string ClassName { get; set; }
    public ImageSource Image { get; set; }
    public ImageSource LargeImage { get; set; }

    internal override RibbonItem CreateItem() => new PushButton(this);
}

public class RibbonItem
{
    internal RibbonItem(RibbonItemData data) { Name = data.Name; }
    public string Name { get; }
    public string ItemText { get; set; }
}

/// <summary>A button that runs an IExternalCommand: AssemblyName and ClassName tell the host which.</summary>
public class PushButton : RibbonItem
{
    internal PushButton(PushButtonData data) : base(data)
    {
        ItemText = data.Text;
        AssemblyName = data.AssemblyName;
        ClassName = data.ClassName;
    }
    public string AssemblyName { get; }
    public string ClassName { get; }
}
