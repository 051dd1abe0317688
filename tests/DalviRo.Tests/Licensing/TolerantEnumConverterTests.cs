using DalviRo.Licensing;
using Newtonsoft.Json;
using Xunit;

namespace DalviRo.Tests.Licensing;

public class TolerantEnumConverterTests
{
    [Theory]
    [InlineData("{\"ResultCode\":\"SomethingNewer\",\"LicenseType\":\"Enterprise\"}")]
    [InlineData("{\"ResultCode\":99,\"LicenseType\":42}")]
    [InlineData("{\"ResultCode\":\"99\",\"LicenseType\":1.5}")]
    public void Unknown_values_read_as_the_fallback(string json)
    {
        var response = JsonConvert.DeserializeObject<LicenseResponse>(json);

        Assert.Equal(LicenseResultCode.Unknown, response.ResultCode);
        Assert.Equal(LicenseType.Unknown, response.LicenseType);
    }

    [Fact]
    public void Known_values_read_by_name_or_number_and_null_stays_null()
    {
        var byName = JsonConvert.DeserializeObject<LicenseResponse>("{\"ResultCode\":\"activationlimitexceeded\",\"LicenseType\":null}");
        var byNumber = JsonConvert.DeserializeObject<LicenseResponse>("{\"ResultCode\":2,\"LicenseType\":2}");

        Assert.Equal(LicenseResultCode.ActivationLimitExceeded, byName.ResultCode);
        Assert.Null(byName.LicenseType);
        Assert.Equal(LicenseResultCode.InvalidKey, byNumber.ResultCode);
        Assert.Equal(LicenseType.MultiUser, byNumber.LicenseType);
    }
}
