using Newtonsoft.Json;

namespace DalviRo.Licensing
{
    /// <summary>
    /// The request body the server's activation and validation endpoints expect.
    /// </summary>
    public sealed class LicenseRequest
    {
        public string ProductId { get; set; } = string.Empty;
        public string LicenseKey { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string PluginVersion { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
    }

    /// <summary>
    /// One machine that is holding one of this licence's seats, as the server reports
    /// it.
    /// </summary>
    public sealed class ActivationInfo
    {
        public string DeviceId { get; set; } = string.Empty;
        public string MachineName { get; set; }
        public string ActivatedAt { get; set; }
        public string PluginVersion { get; set; }
    }

    /// <summary>
    /// The server's answer to a list-devices request. The counts are nullable so an
    /// unlimited value can arrive as null and be rendered as "Unlimited" rather than
    /// as 0.
    /// </summary>
    public sealed class DeviceListResponse
    {
        public bool Success { get; set; }
        public int? ActivationsUsed { get; set; }
        public int? ActivationsAllowed { get; set; }
        public int? Seats { get; set; }
        public string Message { get; set; } = string.Empty;
        public int? ReleasesLeft { get; set; }
        public System.Collections.Generic.List<ActivationInfo> Devices { get; set; }
            = new System.Collections.Generic.List<ActivationInfo>();
    }

    /// <summary>
    /// The request body the server's Free trial endpoint expects.
    ///
    /// There is deliberately no licence key here - the trial is started by the email
    /// alone.
    /// </summary>
    public sealed class TrialRequest
    {
        public string ProductId { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string HardwareId { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string PluginVersion { get; set; } = string.Empty;
    }

    /// <summary>
    /// The payload section of a validated signed token - the parts a caller actually
    /// checks (which product, which device, when it expires).
    /// 
    /// The <see cref="Entitlement"/> section lets the client refuse an ended trial on
    /// the same evidence the server uses.
    /// </summary>
    public sealed class LicenseTokenPayload
    {
        public string ProductId { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public LicenseType LicenseType { get; set; }
        public System.DateTimeOffset IssuedAtUtc { get; set; }
        public System.DateTimeOffset ExpiresAtUtc { get; set; }
        /// <summary>
        /// The default is an unlimited Professional entitlement, so a token without an entitlement
        /// section is treated as a paid, non-trial licence.
        /// </summary>
        public Entitlement Entitlement { get; set; } = DalviRo.Licensing.Entitlement.Unlimited(LicenseType.Professional);

        /// <summary>True if <see cref="ExpiresAtUtc"/> is already in the past.</summary>
        public bool IsExpired => System.DateTimeOffset.UtcNow >= ExpiresAtUtc;

        /// <summary>
        /// Whether this token may be ACTED ON right now - the single question every
        /// caller should be asking instead of re-reading <see cref="IsExpired"/> alone.
        ///
        /// False for a lapsed licence and for an ended trial alike. <c>TrialStatus</c>
        /// is the SERVER'S finding, so honouring it client-side is not the client
        /// deciding the window is over.
        /// </summary>
        public bool IsUsable => !IsExpired && Entitlement.TrialStatus != TrialStatus.Expired;
    }
}
