using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Avatar;
using DalviRo.Avatar.Commands;
using DalviRo.Avatar.Core;
using DalviRo.Licensing;
using DalviRo.Tests.Licensing;
using Xunit;

namespace DalviRo.Tests.Avatar;

/// <summary>The Avatar add-in as Revit starts it, and its licence check in front of the commands.</summary>
[Collection(ProcessWideState.Name)]
public class AvatarAppTests
{
    [Fact]
    public void Startup_puts_each_command_once_on_the_shared_tab()
    {
        var ui = new UIControlledApplication();
        // Another Syvonor add-in started first and made the tab.
        ui.CreateRibbonTab("Syvonor");

        Assert.Equal(Result.Succeeded, new AvatarApp().OnStartup(ui));
        Assert.Equal(Result.Succeeded, new AvatarApp().OnStartup(ui));

        RibbonPanel panel = Assert.Single(ui.GetRibbonPanels("Syvonor"));
        Assert.Equal("Avatar", panel.Name);
        var buttons = panel.GetItems().Cast<PushButton>().ToList();
        Assert.Equal(new[] { "Walk 3D", "Room Finder", "Escape Sim", "Markups", "X-Ray", "Settings", "Help" },
            buttons.Select(b => b.ItemText.Replace('\n', ' ')));
        // Each button names a command of the add-in's own assembly, which the host can create.
        Assert.All(buttons, b => Assert.Equal(typeof(AvatarApp).Assembly.Location, b.AssemblyName));
        Assert.All(buttons, b => Assert.IsAssignableFrom<IExternalCommand>(
            Activator.CreateInstance(typeof(AvatarApp).Assembly.GetType(b.ClassName, throwOnError: true))));
        Assert.Contains(RaldaLiaModuleRegistry.Modules, m => m.ProductId == "avatar" && m.DisplayName == "Syvonor Avatar");
    }

    [Fact]
    public void Refused_by_the_licence_check_walk_3d_tells_the_user_and_goes_no_further()
    {
        var model = new AvatarModel();
        model.Doc.ActiveView = model.View;
        var data = new ExternalCommandData(new UIApplication(model.Doc.Application) { ActiveUIDocument = new UIDocument(model.Doc) });
        // No key is kept on this machine (keys are kept with Windows' data protection), and the
        // only server the check could ask is the refusing stand-in.
        string message = string.Empty;

        // Past the check, the command's first look at the session reaches its window, which throws
        // here (WPF can't load on this machine), and the command would fail.
        var (result, printed) = LicensingHost.Run(LicensingHost.Config(), () => new CmdWalk3D().Execute(data, ref message, new ElementSet()));

        Assert.Equal(Result.Cancelled, result);
        Assert.Equal(string.Empty, message);
        Assert.Contains("[TaskDialog] Syvonor Avatar: Licence expired or not present on this device.", printed);
    }

    [Fact]
    public void An_unreadable_licence_config_is_told_as_an_installation_problem()
    {
        var (valid, printed) = LicensingHost.Run("{ not json", () => AvatarLicense.EnsureValid(new UIApplication(new Autodesk.Revit.ApplicationServices.Application())));

        Assert.False(valid);
        Assert.Contains("[TaskDialog] Syvonor Avatar: " + Strings.LicenseConfigMissing, printed);
    }
}
