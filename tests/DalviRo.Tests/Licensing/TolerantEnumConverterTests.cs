/*
 * Tests that LicenseResponse reads ResultCode and LicenseType leniently. A known member matches by
 * name in any letter case, or by number. An unknown name, an unknown number, a numeric string or a
 * non-integer number becomes Unknown instead of failing.
 */
using DalviRo.Licensing;
using Newtonsoft.Json;
using Xunit;

namespace DalviRo.Tests.Licensing;

public class TolerantEnumConverterTests
{
    private static LicenseResponse Read(string json) => JsonConvert.DeserializeObject<LicenseResponse>(json);

    [Fact]
    public void Known_values_read_by_name_or_number_and_anything_else_as_the_fallback()
    {
        // An unknown name, an unknown number, a numeric string and a float: each its own branch.
        foreach (var unknown in new[]
                 {
                     Read("{\"ResultCode\":\"SomethingNewer\",\"LicenseType\":\"Enterprise\"}"),
                     Read("{\"ResultCode\":99,\"LicenseType\":42}"),
                     Read("{\"ResultCode\":\"99\",\"LicenseType\":1.5}"),
                 })
        {
            Assert.Equal(LicenseResultCode.Unknown, unknown.ResultCode);
            Assert.Equal(LicenseType.Unknown, unknown.LicenseType);
        }

        var byName = Read("{\"ResultCode\":\"activationlimitexceeded\",\"LicenseType\":null}");
        var byNumber = Read("{\"ResultCode\":2,\"LicenseType\":2}");

        Assert.Equal(LicenseResultCode.ActivationLimitExceeded, byName.ResultCode);
        // A JSON null stays null rather than becoming Unknown.
        Assert.Null(byName.LicenseType);
        Assert.Equal(LicenseResultCode.InvalidKey, byNumber.ResultCode);
        // The number 2 maps to InvalidKey in one enum and MultiUser in the other.
        Assert.Equal(LicenseType.MultiUser, byNumber.LicenseType);
    }
}
