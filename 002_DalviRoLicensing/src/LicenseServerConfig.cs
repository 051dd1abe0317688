namespace DalviRo.Licensing
{
    /// <summary>
    /// Configuration for the Syvonor licence server, loaded from the licence config
    /// file. It holds only the RSA public key used to verify tokens; the private key
    /// belongs on the server.
    /// </summary>
    public sealed class LicenseServerConfig
    {
        /// <summary>Base address of the licence server.</summary>
        public string BaseUrl { get; set; } = string.Empty;

        /// <summary>Path appended to BaseUrl for activation. Defaults to /activate.</summary>
        public string ActivateEndpoint { get; set; } = "/activate";

        /// <summary>Path appended to BaseUrl for validation. Defaults to /validate.</summary>
        public string ValidateEndpoint { get; set; } = "/validate";

        /// <summary>The product id reported to the server for BWiC-family plug-ins.</summary>
        public string ProductIdBwic { get; set; } = string.Empty;

        /// <summary>The product id reported to the server for Parameter Exchange.</summary>
        public string ProductIdParameterExchange { get; set; } = string.Empty;

        /// <summary>
        /// PEM-encoded RSA PUBLIC key, used by TokenValidator to verify a signed token
        /// arriving from the server - this is the counterpart to the RSA private key the
        /// server itself holds. Never put the private key here; that belongs on the
        /// server only.
        /// </summary>
        public string TokenVerificationKeyPem { get; set; } = string.Empty;

        /// <summary>Only RS256 is supported in this version.</summary>
        public string TokenAlgorithm { get; set; } = "RS256";

        /// <summary>Per-request timeout, in seconds.</summary>
        public int RequestTimeoutSeconds { get; set; } = 15;
    }
}
