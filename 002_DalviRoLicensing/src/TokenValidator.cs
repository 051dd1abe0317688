/*
 * Checks an activation JWT offline and turns it into a LicenseTokenPayload. TryValidate picks a
 * verification key and one allowed signing algorithm from the configured algorithm. It lets
 * JwtSecurityTokenHandler check the signature, the fixed issuer and audience, and the lifetime,
 * then copies the claims into the payload. The payload is rejected unless its device_id equals
 * this machine's id. Failures come back through the out error code rather than as exceptions, with
 * expiry reported apart from the other failures.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace DalviRo.Licensing
{
    /// <summary>Verifies activation JWTs offline against the server's public key.</summary>
    public sealed class TokenValidator
    {
        private readonly LicenseServerConfig _config;

        public TokenValidator(LicenseServerConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Returns true only with a non-null payload and Success. On false, payload is null and
        /// error is TokenInvalid, TokenExpired or DeviceNotAuthorized.
        /// </summary>
        public bool TryValidate(string jwt, [NotNullWhen(true)] out LicenseTokenPayload payload, out LicenseResultCode error)
        {
            payload = null;
            error = LicenseResultCode.TokenInvalid;

            if (string.IsNullOrWhiteSpace(jwt))
            {
                return false;
            }

            try
            {
                var handler = new JwtSecurityTokenHandler();

                SecurityKey signingKey;
                string[] allowedAlgorithms;

                // Any configured algorithm other than HS256 (compared case-insensitively) goes to
                // the RSA branch. Each branch admits exactly one algorithm, so a token signed with
                // the other one fails validation.
                if (string.Equals(_config.TokenAlgorithm, "HS256", StringComparison.OrdinalIgnoreCase))
                {
                    // For HS256 the configured verification key is the shared
                    // symmetric secret itself, used as raw UTF-8 bytes.
                    byte[] keyBytes = Encoding.UTF8.GetBytes(_config.TokenVerificationKeyPem);
                    signingKey = new SymmetricSecurityKey(keyBytes);
                    allowedAlgorithms = new[] { SecurityAlgorithms.HmacSha256 };
                }
                else
                {
                    // Only the exported public parameters are kept, so the RSA instance can be
                    // disposed at the end of the using block while the key stays usable.
                    using (var rsa = CryptoCompat.CreateRsaFromPublicKeyPem(_config.TokenVerificationKeyPem))
                    {
                        signingKey = new RsaSecurityKey(rsa.ExportParameters(includePrivateParameters: false));
                    }
                    allowedAlgorithms = new[] { SecurityAlgorithms.RsaSha256 };
                }

                // With a two-minute ClockSkew, a token whose exp passed 90 seconds ago still
                // validates. Three minutes past exp, ValidateToken throws
                // SecurityTokenExpiredException.
                var parameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = signingKey,
                    ValidAlgorithms = allowedAlgorithms,
                    ValidateIssuer = true,
                    ValidIssuer = "DalviRo.LicenseServer",
                    ValidateAudience = true,
                    ValidAudience = "DalviRo.RevitPlugins",
                    ValidateLifetime = true,
                    ClockSkew = TimeSpan.FromMinutes(2)
                };

                ClaimsPrincipal principal = handler.ValidateToken(jwt, parameters, out Microsoft.IdentityModel.Tokens.SecurityToken securityToken);
                // The raw JWT payload is needed here because Entitlement.Read takes it rather than
                // the claims principal.
                var jwtToken = (JwtSecurityToken)securityToken;

                // Missing product_id or device_id claims become empty strings, and an unrecognised
                // or absent license_type becomes LicenseType.Unknown. A signed but incomplete
                // token therefore still produces a payload.
                var parsedPayload = new LicenseTokenPayload
                {
                    ProductId = principal.FindFirst("product_id")?.Value ?? string.Empty,
                    DeviceId = principal.FindFirst("device_id")?.Value ?? string.Empty,
                    LicenseType = Enum.TryParse(principal.FindFirst("license_type")?.Value, ignoreCase: true, out LicenseType licenseType)
                        ? licenseType
                        : LicenseType.Unknown,
                    IssuedAtUtc = DateTime.SpecifyKind(securityToken.ValidFrom, DateTimeKind.Utc),
                    ExpiresAtUtc = securityToken.ValidTo,
                    Entitlement = Entitlement.Read(jwtToken.Payload)
                };

                // The ordinal, case-sensitive comparison binds the token to this machine: a
                // signature-valid token copied from another device ends with DeviceNotAuthorized.
                if (!string.Equals(parsedPayload.DeviceId, DeviceIdProvider.GetDeviceId(), StringComparison.Ordinal))
                {
                    error = LicenseResultCode.DeviceNotAuthorized;
                    payload = null;
                    return false;
                }

                payload = parsedPayload;
                error = LicenseResultCode.Success;
                return true;
            }
            catch (SecurityTokenExpiredException)
            {
                // This handler must stay ahead of the general catch, because expiry is the only
                // validation failure reported with its own code.
                error = LicenseResultCode.TokenExpired;
                return false;
            }
            catch (Exception)
            {
                error = LicenseResultCode.TokenInvalid;
                return false;
            }
        }
    }
}
