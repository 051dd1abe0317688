/*
 * Tests that the token validator accepts only unexpired tokens for this device signed by the
 * expected key, and reads the licence type and trial entitlement from their claims. Each token is
 * built by Token with a fixed issuer and audience and the claims product_id, device_id and
 * license_type. It is then signed RS256 with the RSA key whose public half the shared validator
 * was given. Optional extra claims carry the trial fields.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using DalviRo.Licensing;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace DalviRo.Tests.Licensing;

/// <summary>Tokens are signed here with a key pair made for the test; no key ships with the product.</summary>
// One test sets the process's time zone.
[Collection(ProcessWideState.Name)]
public class TokenValidatorTests
{
    /// <summary>
    /// Created once for the class; the validator below gets its public key as PEM, so only tokens
    /// signed with this key pass.
    /// </summary>
    private static readonly RSA ServerKey = RSA.Create(2048);

    private static readonly TokenValidator Validator =
        new(new LicenseServerConfig { TokenVerificationKeyPem = ServerKey.ExportSubjectPublicKeyInfoPem() });

    private static string Token(DateTime expires, string deviceId = null, RSA key = null, IDictionary<string, object> extra = null)
    {
        var claims = new[]
        {
            new Claim("product_id", "bwic-extractor"),
            new Claim("device_id", deviceId ?? DeviceIdProvider.GetDeviceId()),
            new Claim("license_type", "MultiUser")
        };
        // No notBefore: a token without nbf must verify in any time zone.
        var payload = new JwtPayload("DalviRo.LicenseServer", "DalviRo.RevitPlugins", claims, extra, null, expires, null);
        var header = new JwtHeader(new SigningCredentials(new RsaSecurityKey(key ?? ServerKey), SecurityAlgorithms.RsaSha256));
        return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(header, payload));
    }

    [Fact]
    public void Token_without_nbf_verifies_east_of_utc_and_without_entitlement_claims_is_unlimited_of_its_type()
    {
        var zone = Environment.GetEnvironmentVariable("TZ");
        try
        {
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // Cached local time zone data must be dropped for the TZ change to take effect.
            TimeZoneInfo.ClearCachedData();

            Assert.True(Validator.TryValidate(Token(DateTime.UtcNow.AddDays(30)), out var payload, out var code));
            Assert.Equal(LicenseResultCode.Success, code);
            Assert.Equal(LicenseType.MultiUser, payload.LicenseType);
            Assert.False(payload.Entitlement.IsTrial);
            Assert.False(payload.Entitlement.HasExportLimit);
            Assert.Null(payload.Entitlement.DaysRemaining(DateTimeOffset.UtcNow));
            Assert.Equal(LicenseType.MultiUser, payload.Entitlement.LicenseType);
        }
        finally
        {
            // Restores the variable even when an assertion fails, since the time zone is shared by
            // the whole process.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void Refuses_other_device_expired_and_forged_tokens()
    {
        using var forger = RSA.Create(2048);

        Assert.False(Validator.TryValidate(Token(DateTime.UtcNow.AddDays(30), deviceId: "another-machine"), out _, out var device));
        // Ten minutes past its expiry, this token must fail as expired rather than as invalid.
        Assert.False(Validator.TryValidate(Token(DateTime.UtcNow.AddMinutes(-10)), out _, out var expired));
        // Same claims, but signed with an unrelated key, so the signature check fails.
        Assert.False(Validator.TryValidate(Token(DateTime.UtcNow.AddDays(30), key: forger), out _, out var forged));

        Assert.Equal(LicenseResultCode.DeviceNotAuthorized, device);
        Assert.Equal(LicenseResultCode.TokenExpired, expired);
        Assert.Equal(LicenseResultCode.TokenInvalid, forged);
    }

    [Fact]
    public void Entitlement_reads_a_capped_trial_and_an_ended_one()
    {
        var now = DateTimeOffset.UtcNow;
        var trial = new Dictionary<string, object>
        {
            ["trial_status"] = "active",
            ["trial_ends"] = now.AddDays(4.5).ToUnixTimeSeconds(),
            ["export_row_limit"] = 25
        };

        Assert.True(Validator.TryValidate(Token(DateTime.UtcNow.AddDays(5), extra: trial), out var running, out _));
        trial["trial_status"] = "expired";
        Assert.True(Validator.TryValidate(Token(DateTime.UtcNow.AddDays(5), extra: trial), out var ended, out _));

        Assert.True(running.Entitlement.IsTrial);
        Assert.Equal(25, running.Entitlement.ExportRowLimit);
        // trial_ends lies 4.5 days after now and the expected count is 5, so a part day counts as
        // a whole one.
        Assert.Equal(5, running.Entitlement.DaysRemaining(now));
        Assert.True(running.IsUsable);
        // Both tokens are themselves valid, so usability here turns on trial_status alone.
        Assert.False(ended.IsUsable);
    }
}
