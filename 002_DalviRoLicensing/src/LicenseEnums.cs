namespace DalviRo.Licensing
{
    /// <summary>
    /// Why a licence request or check ended as it did. Unknown is zero, so a server reply
    /// that carries no code is never read as Success.
    /// </summary>
    public enum LicenseResultCode
    {
        Unknown = 0,
        Success,
        InvalidKey,
        /// <summary>The licence itself (or the trial) has ended, as the server or token says.</summary>
        Expired,
        /// <summary>The signed token held on this machine is past its lifetime.</summary>
        TokenExpired,
        TokenInvalid,
        TokenMissing,
        ActivationLimitExceeded,
        DeviceNotAuthorized,
        NetworkError,
        ServerError
    }

    /// <summary>The plan a licence was sold as. Unknown is the fallback for a plan this build doesn't know.</summary>
    public enum LicenseType
    {
        Unknown = 0,
        Professional,
        MultiUser,
        Unlimited
    }

    /// <summary>Where a Free trial stands, as the server found it when it signed the token.</summary>
    public enum TrialStatus
    {
        /// <summary>Not a trial: a paid licence.</summary>
        None = 0,
        Active,
        Expired
    }
}
