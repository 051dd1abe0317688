namespace DalviRo.Licensing
{
    /// <summary>
    /// Shared user-facing wording every RaldaLia plug-in's licence dialogs/messages
    /// use, so no plug-in needs to hard-code its own licence text.
    /// </summary>
    public static class LicenseMessages
    {
        /// <summary>Centralised Syvonor support address - change here, not in every plug-in.</summary>
        public const string SupportEmail = "info@syvonor.example";

        /// <summary>
        /// Short, user-facing explanation for a licence outcome, ready to hand to a
        /// message box or dialog. Never exposes local file paths, tokens or keys.
        /// </summary>
        public static string ForOutcome(LicenseOutcome outcome)
        {
            if (outcome.IsValid && outcome.Payload != null)
            {
                var payload = outcome.Payload;
                // A successful result does not consult ResultCode, and the date is shown in the
                // machine's local time zone.
                return $"{payload.LicenseType} licence activated successfully. " +
                       $"Valid until {payload.ExpiresAtUtc.ToLocalTime():dd/MM/yyyy}.";
            }

            switch (outcome.ResultCode)
            {
                case LicenseResultCode.InvalidKey:
                    return "Invalid licence key. Check that it was copied correctly, or contact Syvonor at " +
                           SupportEmail + ".";

                case LicenseResultCode.Expired:
                case LicenseResultCode.TokenExpired:
                    return "Your Syvonor licence has expired. Contact " + SupportEmail + " to renew it.";

                case LicenseResultCode.ActivationLimitExceeded:
                    return "This licence has reached its maximum number of activations. Contact " +
                           SupportEmail + " to free up a device or upgrade your plan.";

                case LicenseResultCode.DeviceNotAuthorized:
                    return "This licence is not activated for this device. Contact " + SupportEmail +
                           " if you need it moved to this machine.";

                case LicenseResultCode.NetworkError:
                    return "Could not reach the Syvonor licence server. Check your internet connection and try again.";

                case LicenseResultCode.TokenInvalid:
                    return "The local licence token is invalid or has been tampered with. Please activate the licence " +
                           "again, or contact " + SupportEmail + " if the problem persists.";

                default:
                    // Codes without their own case show the server's or caller's message, with
                    // generic text only when that message is null.
                    return outcome.Message
                           ?? "Something went wrong while checking your Syvonor licence. Contact " +
                              SupportEmail + " if it keeps happening.";
            }
        }

        /// <summary>Short message to show during an active free trial window.</summary>
        public static string TrialWelcome(int daysRemaining) =>
            $"You are using Syvonor in trial mode ({daysRemaining} days remaining). " +
            "Contact " + SupportEmail + " to activate a full licence and continue beyond the trial period.";
    }
}
