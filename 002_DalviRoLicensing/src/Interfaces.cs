/*
 * Two data shapes for licensing: LicenseResponse is a mutable object filled from server JSON, with
 * custom converters on its enum fields, and LicenseOutcome is the application-facing result that
 * callers can only create through the Ok or Fail factories. A successful outcome carries a
 * verified token payload, while a failed one carries only a code and message.
 */
using System;

namespace DalviRo.Licensing
{
    /// <summary>The server's response to a validate or activate request.</summary>
    public sealed class LicenseResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Read through a custom converter instead of Newtonsoft's default enum handling.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(TolerantLicenseResultCodeConverter))]
        public LicenseResultCode ResultCode { get; set; }
        public string? SignedToken { get; set; }
        public string? LicenseKey { get; set; }
        public DateTimeOffset? ExpiresAtUtc { get; set; }
        [Newtonsoft.Json.JsonConverter(typeof(TolerantLicenseTypeConverter))]
        public LicenseType? LicenseType { get; set; }
        public int? ActivationsUsed { get; set; }
        public int? ActivationsAllowed { get; set; }
        /// <summary>
        /// Stays empty rather than null when the JSON omits the field.
        /// </summary>
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Final result of validation as seen by the application.
    /// Contains the typed payload from a successfully-verified token.
    /// </summary>
    public sealed class LicenseOutcome
    {
        /// <summary>
        /// Private setters mean these values are set only by Ok or Fail.
        /// </summary>
        public bool IsValid { get; private set; }
        public LicenseResultCode ResultCode { get; private set; }
        public LicenseTokenPayload? Payload { get; private set; }
        public string Message { get; private set; } = string.Empty;

        /// <summary>
        /// Convenience when IsValid==true; returns an Unlimited entitlement otherwise.
        /// </summary>
        public Entitlement Entitlement => Payload?.Entitlement ?? DalviRo.Licensing.Entitlement.Unlimited(LicenseType.Unknown);

        public static LicenseOutcome Ok(LicenseTokenPayload payload)
        {
            return new LicenseOutcome
            {
                IsValid = true,
                ResultCode = LicenseResultCode.Success,
                Payload = payload,
                Message = "Licence valid."
            };
        }

        /// <summary>
        /// Leaves Payload null, so Entitlement falls back to Unlimited with an Unknown licence
        /// type.
        /// </summary>
        public static LicenseOutcome Fail(LicenseResultCode code, string message)
        {
            return new LicenseOutcome
            {
                IsValid = false,
                ResultCode = code,
                Message = message
            };
        }
    }
}
