using DalviRo.Licensing;
using Xunit;

namespace DalviRo.Tests.Licensing;

// Each manager reads its config from beside the licensing DLL.
[Collection(ProcessWideState.Name)]
public class LicenseManagerTests
{
    [Fact]
    public async Task Validate_with_nothing_saved_is_not_activated()
    {
        var manager = LicensingHost.Manager("test.validate");

        // As the add-ins call it at start-up and in the Help and About windows.
        var outcome = await manager.ValidateLicenseAsync(false);

        Assert.False(outcome.IsValid);
        Assert.Equal(LicenseResultCode.TokenMissing, outcome.ResultCode);
        Assert.Equal("Licence expired or not present on this device.", LicenseMessages.ForOutcome(outcome));
    }

    [Fact]
    public async Task Activation_refused_by_the_server_saves_nothing()
    {
        var manager = LicensingHost.Manager("test.activate");

        var outcome = await manager.ActivateLicenseAsync("  ABCD-EFGH-IJKL  ");

        Assert.False(outcome.IsValid);
        Assert.Equal(LicenseResultCode.InvalidKey, outcome.ResultCode);
        Assert.Contains("test.activate", outcome.Message);
        Assert.Empty(Directory.GetFiles(LicensingHost.LicensesFolder, "test.activate.*"));
        Assert.Equal("There is no licence on this machine.", (await manager.ListDevicesAsync()).Message);
    }

    [Fact]
    public async Task Empty_key_is_refused_without_a_request_and_no_server_is_a_network_error()
    {
        // Nothing listens on this port, so any request would come back as NetworkError.
        var manager = LicensingHost.Manager("test.offline", LicensingHost.FreePort());

        var empty = await manager.ActivateLicenseAsync("   ");
        var unreachable = await manager.ActivateLicenseAsync("ABCD-EFGH-IJKL");

        Assert.Equal(LicenseResultCode.InvalidKey, empty.ResultCode);
        Assert.Equal(LicenseResultCode.NetworkError, unreachable.ResultCode);
    }

    [Fact]
    public async Task Revalidating_matches_a_pasted_key_by_its_trimmed_form()
    {
        var manager = LicensingHost.Manager("test.revalidate", LicensingHost.FreePort());
        new TokenStorage().SaveLicenseKeyHash("test.revalidate", "ABCD-EFGH-IJKL");

        var pasted = await manager.RevalidateWithKeyAsync(" ABCD-EFGH-IJKL\n");
        var other = await manager.RevalidateWithKeyAsync("WXYZ-EFGH-IJKL");

        // The pasted key passes the match and goes on to the (unreachable) server.
        Assert.Equal(LicenseResultCode.NetworkError, pasted.ResultCode);
        Assert.Equal(LicenseResultCode.InvalidKey, other.ResultCode);
    }
}
