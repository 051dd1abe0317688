/*
 * Checks the shared module registry: registering a product ID a second time, in any letter case,
 * replaces the earlier entry, and the modules come out ordered by display name.
 */
using DalviRo.Licensing;
using Xunit;

namespace DalviRo.Tests.Licensing;

public class RaldaLiaModuleRegistryTests
{
    /// <summary>
    /// The registry is static and shared with other tests, so only entries under this test's prefix
    /// are counted.
    /// </summary>
    private static List<RaldaLiaModule> Mine() =>
        RaldaLiaModuleRegistry.Modules.Where(m => m.ProductId.StartsWith("test.reg.", StringComparison.OrdinalIgnoreCase)).ToList();

    [Fact]
    public void Registering_twice_keeps_the_latest_and_modules_sort_by_display_name()
    {
        RaldaLiaModuleRegistry.Register(new RaldaLiaModule("test.reg.b", "Zeta Tool", null, "1.0", "2027"));
        RaldaLiaModuleRegistry.Register(new RaldaLiaModule("test.reg.a", "Alpha Tool", null, "1.0", "2027"));
        RaldaLiaModuleRegistry.Register(new RaldaLiaModule("TEST.REG.B", "Beta Tool", null, "2.0", "2027"));

        var modules = Mine();

        Assert.Equal(new[] { "Alpha Tool", "Beta Tool" }, modules.Select(m => m.DisplayName));
        Assert.Equal("2.0", modules[1].Version);
    }
}
