using System;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;

namespace DalviRo.Licensing
{
    /// <summary>
    /// What a signed token allows beyond "licensed or not": whether it is a trial, how that
    /// trial stands and when it ends, and the trial's cap on rows per exported Excel file.
    /// Read from the token's own claims, so the client gates on the same evidence the server signed.
    /// </summary>
    public sealed class Entitlement
    {
        private const string TrialStatusClaim = "trial_status";
        private const string TrialEndsClaim = "trial_ends";
        private const string ExportRowLimitClaim = "export_row_limit";

        private readonly DateTimeOffset? _trialEndsUtc;

        private Entitlement(LicenseType licenseType, TrialStatus trialStatus, DateTimeOffset? trialEndsUtc, int? exportRowLimit)
        {
            LicenseType = licenseType;
            TrialStatus = trialStatus;
            _trialEndsUtc = trialEndsUtc;
            ExportRowLimit = exportRowLimit;
        }

        public LicenseType LicenseType { get; }

        public TrialStatus TrialStatus { get; }

        /// <summary>True for a trial whether it is running or has ended; the ended one is refused by IsUsable.</summary>
        public bool IsTrial => TrialStatus != TrialStatus.None;

        /// <summary>Most rows one exported Excel file may hold, or null when exports are not capped.</summary>
        public int? ExportRowLimit { get; }

        public bool HasExportLimit => ExportRowLimit.HasValue;

        /// <summary>
        /// Whole days left in the trial, a part day counted as a day; null when the token
        /// names no trial end.
        /// </summary>
        public int? DaysRemaining(DateTimeOffset now)
        {
            if (!_trialEndsUtc.HasValue)
            {
                return null;
            }

            return Math.Max(0, (int)Math.Ceiling((_trialEndsUtc.Value - now).TotalDays));
        }

        /// <summary>A paid licence of the given plan: no trial, no cap.</summary>
        public static Entitlement Unlimited(LicenseType licenseType) =>
            new Entitlement(licenseType, TrialStatus.None, null, null);

        /// <summary>
        /// Reads the entitlement claims of a verified token. A token with none of them is a
        /// paid licence of its license_type.
        /// </summary>
        public static Entitlement Read(JwtPayload payload)
        {
            var licenseType = Enum.TryParse(Claim(payload, "license_type"), ignoreCase: true, out LicenseType parsedType)
                ? parsedType
                : LicenseType.Unknown;

            var status = Claim(payload, TrialStatusClaim);
            var trialEnds = long.TryParse(Claim(payload, TrialEndsClaim), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : (DateTimeOffset?)null;
            var rowLimit = int.TryParse(Claim(payload, ExportRowLimitClaim), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rows)
                ? rows
                : (int?)null;

            // A trial state this build does not know is not taken as a paid licence: it reads
            // as an ended trial, which the server can only lift by signing a known state.
            var trialStatus = status == null
                ? TrialStatus.None
                : Enum.TryParse(status, ignoreCase: true, out TrialStatus parsedStatus) && Enum.IsDefined(parsedStatus)
                    ? parsedStatus
                    : TrialStatus.Expired;

            return new Entitlement(licenseType, trialStatus, trialEnds, rowLimit);
        }

        private static string Claim(JwtPayload payload, string name) =>
            payload != null && payload.TryGetValue(name, out var value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture)
                : null;
    }
}
