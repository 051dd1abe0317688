using System;
using System.Threading.Tasks;

namespace DalviRo.Licensing
{
    /// <summary>
    /// The single entry point an add-in uses for all licence work.
    /// 
    /// One instance is created per plug-in process at start-up, with the plug-in's own
    /// ProductId. It then loads the licence config, HTTP client, token verifier
    /// and its own token cache, and from then on is the only object the add-in talks to -
    /// on activation, on every task, on the activation dialog, or about page.
    /// </summary>
    public sealed class LicenseManager
    {
        private readonly LicenseServerConfig _config;
        private readonly LicenseClient _client;
        private readonly TokenValidator _validator;
        private readonly TokenStorage _storage;
        private readonly string _productId;
        private readonly string _pluginVersion;

        /// <summary>The product id this plug-in was constructed for.</summary>
        public string ProductId => _productId;

        /// <param name="productId">The backend product id, e.g. "dm.bwic".</param>
        /// <param name="pluginVersion">This plug-in's own version, reported to the server.</param>
        public LicenseManager(string productId, string pluginVersion)
        {
            _productId = productId;
            _pluginVersion = pluginVersion;
            // The config is loaded by file name alone and looked for beside the licensing DLL;
            // every product in the process reads the same file.
            _config = LicenseConfigLoader.Load("raldalia-license-config.json");
            _client = new LicenseClient(_config);
            _validator = new TokenValidator(_config);
            _storage = new TokenStorage();
        }

        /// <summary>
        /// Activate this product using the licence key the customer entered.
        /// 
        /// The key is never saved if the server refuses it, or if the token the server
        /// sends back does not verify locally, so a bad or tampered key cannot strand the
        /// user in a broken state.
        /// </summary>
        public async Task<LicenseOutcome> ActivateLicenseAsync(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return LicenseOutcome.Fail(LicenseResultCode.InvalidKey, "Please enter a licence key.");
            }

            var trimmedKey = licenseKey.Trim();
            // Unlike ValidateWithKeyAsync, exceptions from the client are not caught here, so they
            // reach the caller of ActivateLicenseAsync and StartTrialAsync.
            var response = await _client.ActivateLicenseAsync(_productId, trimmedKey, _pluginVersion)
                                         .ConfigureAwait(false);

            if (!response.Success || string.IsNullOrWhiteSpace(response.SignedToken))
            {
                return LicenseOutcome.Fail(response.ResultCode, response.Message);
            }

            if (!_validator.TryValidate(response.SignedToken, out var payload, out var localError))
            {
                return LicenseOutcome.Fail(localError, "The token received from the server is not valid.");
            }

            // Only once the token is proven good do we persist anything, so a key is never
            // stored for a failed or forged activation.
            _storage.SaveToken(_productId, response.SignedToken);
            // The hash and the plain key are both stored: MatchesStoredKey compares against one,
            // and silent refresh needs the other.
            _storage.SaveLicenseKeyHash(_productId, trimmedKey);
            _storage.SaveLicenseKey(_productId, trimmedKey);
            // Marking the server as seen right after activation means the first validation is
            // Fresh and does not go online again.
            _storage.MarkServerSeen(_productId);

            return LicenseOutcome.Ok(payload);
        }

        /// <summary>
        /// Validate this product's licence, which is the main local check before any
        /// feature runs.
        /// 
        /// Order of checks:
        ///   1. Load the token already saved for this product and validate it locally
        ///      (signature, expiry, product id) - no network needed.
        ///   2. If it validates and the server confirmed it recently, the app is allowed
        ///      straight away; otherwise a silent re-check refreshes it and confirms the
        ///      activation is still live on the server. How recent is recent enough is
        ///      governed in <see cref="EvaluateGrace"/>.
        ///   3. If there is no token, no usable token, or it has expired, try ONE online
        ///      re-validation using the stored key before telling the user to activate.
        /// 
        /// Pass <c>allowOnlineRevalidation</c> as false for use cases where the plug-in
        /// must not block on a network call before/while running; the local check alone
        /// still runs.
        /// </summary>
        public async Task<LicenseOutcome> ValidateLicenseAsync(bool allowOnlineRevalidation = true)
        {
            var token = _storage.LoadToken(_productId);
            LicenseTokenPayload localPayload = null;
            LicenseResultCode localError = LicenseResultCode.TokenMissing;

            if (token != null)
            {
                // The return value is ignored on purpose: a null payload is what signals failure
                // below, and localError keeps the validator's reason for the final fallback.
                _validator.TryValidate(token, out localPayload, out localError);
            }

            // A token that verifies but has expired, or carries an ended trial, falls through to
            // the online retry and then to the expiry messages rather than the grace logic.
            if (localPayload != null && localPayload.IsUsable)
            {
                var state = EvaluateGrace(localPayload);

                // Fresh allows the work straight away, without making the user wait on
                // the network at every task.
                if (state == GraceState.Fresh)
                {
                    return LicenseOutcome.Ok(localPayload);
                }

                if (!allowOnlineRevalidation)
                {
                    // No network call is permitted here. Still use the held token rather
                    // than stranding a working offline user, and only refuse once the
                    // grace is gone.
                    return state == GraceState.WithinGrace
                        ? LicenseOutcome.Ok(localPayload)
                        : LicenseOutcome.Fail(LicenseResultCode.NetworkError,
                            "This licence has not been verified with the Syvonor server recently. " +
                            "Connect to the internet and open the plug-in again.");
                }

                // The refresh is attempted even in WithinGrace, so a reachable server always gets
                // the chance to renew the last-seen time or revoke the licence.
                var refresh = await TryRefreshSilentlyAsync().ConfigureAwait(false);

                // A successful refresh decides it either way: valid, or definitively bad.
                if (refresh != null && refresh.IsValid)
                {
                    // A failed refresh that carries a definitive refusal still falls through here,
                    // so inside the grace window the held token wins and the refusal is only
                    // returned once grace has run out.
                    return refresh;
                }

                if (state == GraceState.WithinGrace)
                {
                    // Offline, but still inside the grace window. Allow, and say so.
                    return LicenseOutcome.Ok(localPayload);
                }

                // Either the refresh could not be completed, or the server said no and the
                // grace window has run out.
                return refresh
                       ?? LicenseOutcome.Fail(LicenseResultCode.NetworkError,
                           "Could not reach the Syvonor licence server, and this licence has not been " +
                           "verified for too long to keep working offline.");
            }

            // Nothing usable held locally (never activated on this machine, or the token
            // has expired): attempt one online re-validation before giving up.
            if (allowOnlineRevalidation)
            {
                var refreshed = await TryRefreshSilentlyAsync().ConfigureAwait(false);
                // Any non-null result, including a network failure, is returned as is, so the
                // expiry messages below only appear when no key is stored or online checks are
                // disabled.
                if (refreshed != null)
                {
                    return refreshed;
                }
            }

            if (localPayload != null && !localPayload.IsUsable)
            {
                // A trial ending is not a lapsed licence, and must not read as one.
                return localPayload.Entitlement.TrialStatus == TrialStatus.Expired
                    ? LicenseOutcome.Fail(LicenseResultCode.Expired, TrialEndedMessage())
                    : LicenseOutcome.Fail(LicenseResultCode.TokenExpired, "Your licence has expired.");
            }

            // With online checks disabled, TokenMissing is reported even when a token existed but
            // failed verification.
            return LicenseOutcome.Fail(
                allowOnlineRevalidation ? localError : LicenseResultCode.TokenMissing,
                "Licence expired or not present on this device.");
        }

        /// <summary>
        /// How long a device may go without a successful server check. Two windows, not
        /// one: each is sized to the licence it is gating - see <see cref="EvaluateGrace"/>.
        /// </summary>
        public static readonly TimeSpan PaidOfflineGrace = TimeSpan.FromDays(14);
        public static readonly TimeSpan TrialOfflineGrace = TimeSpan.FromDays(3);

        private enum GraceState { Fresh, WithinGrace, Stale }

        /// <summary>
        /// Classifies the held licence by how long ago the server last confirmed it,
        /// against the offline grace window.
        /// </summary>
        /// <remarks>
        /// The grace window is sized to the LICENCE, not a fixed constant: a trial gets
        /// the short trial window, a paid licence the longer paid window.
        ///
        /// Deliberately NOT a function of the token's own <c>ExpiresAtUtc</c>: moving
        /// that expiry alone must never widen or narrow the window on its own.
        ///
        /// States:
        ///   Fresh       - confirmed recently (within the first quarter of the window);
        ///                  skip going online entirely.
        ///   WithinGrace - stale, but still inside the window; allow offline while also
        ///                  attempting a silent refresh.
        ///   Stale       - either the server has never confirmed this install yet (no
        ///                  stored timestamp - refusing is the safe default), or the last
        ///                  confirmation is older than the whole window.
        /// </remarks>
        private GraceState EvaluateGrace(LicenseTokenPayload payload)
        {
            // IsTrial picks the window, while IsUsable looks at TrialStatus, so an active trial
            // and an ended one both get the short window here.
            var grace = payload.Entitlement.IsTrial
                ? TrialOfflineGrace
                : PaidOfflineGrace;
            var lastSeen = _storage.LoadServerLastSeen(_productId);
            var now = DateTimeOffset.UtcNow;

            if (!lastSeen.HasValue)
            {
                return GraceState.Stale;
            }

            // Clock went backwards - treat the stored timestamp as unreliable rather than
            // granting unlimited "fresh" time.
            if (now < lastSeen.Value)
            {
                return GraceState.Stale;
            }

            var sinceLastSeen = now - lastSeen.Value;

            // The Fresh threshold is a quarter of the window: 14 days gives 3.5 days, 3 days gives
            // 18 hours. Integer tick division truncates, which only matters at sub-tick precision.
            if (sinceLastSeen <= TimeSpan.FromTicks(grace.Ticks / 4))
            {
                return GraceState.Fresh;
            }

            // Exactly equal to the window still counts as WithinGrace; only strictly older is
            // Stale.
            if (sinceLastSeen > grace)
            {
                return GraceState.Stale;
            }

            return GraceState.WithinGrace;
        }

        /// <summary>
        /// One silent online re-validation attempt, using the key already saved on this
        /// device. Returns null when that is not possible (no key saved), so the caller
        /// can decide whether to fall back to the local result or the grace window.
        /// Also rewrites the saved token and the server-last-seen timestamp on success.
        /// </summary>
        private async Task<LicenseOutcome> TryRefreshSilentlyAsync()
        {
            var storedKey = _storage.LoadLicenseKey(_productId);
            if (string.IsNullOrWhiteSpace(storedKey))
            {
                return null;
            }

            return await ValidateWithKeyAsync(storedKey.Trim()).ConfigureAwait(false);
        }

        /// <summary>
        /// Validate a licence key against the server, then persist the refreshed token +
        /// server-last-seen timestamp back into this product's own token cache. Shared by
        /// the foreground <see cref="RevalidateWithKeyAsync"/> (which first checks the key
        /// matches the one stored on this device) and the silent
        /// <see cref="TryRefreshSilentlyAsync"/> attempt.
        /// </summary>
        private async Task<LicenseOutcome> ValidateWithKeyAsync(string licenseKey)
        {
            LicenseResponse response;
            try
            {
                response = await _client.ValidateLicenseAsync(_productId, licenseKey, _pluginVersion)
                                        .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Mapping to NetworkError keeps the last-seen time untouched, so the caller's
                // grace window still applies.
                return LicenseOutcome.Fail(LicenseResultCode.NetworkError, ex.Message);
            }

            if (!response.Success || string.IsNullOrWhiteSpace(response.SignedToken))
            {
                // Only a definitive server answer refreshes the server-last-seen timestamp;
                // network/server failures leave it untouched so the caller's grace
                // window still applies.
                if (response.ResultCode != LicenseResultCode.NetworkError &&
                    response.ResultCode != LicenseResultCode.ServerError)
                {
                    _storage.MarkServerSeen(_productId);
                }

                return LicenseOutcome.Fail(response.ResultCode, response.Message);
            }

            if (!_validator.TryValidate(response.SignedToken, out var payload, out var localError))
            {
                // A token that does not verify never overwrites anything and does not
                // mark the server as seen, so it cannot extend the grace window.
                return LicenseOutcome.Fail(localError, "The token received from the server is not valid.");
            }

            _storage.SaveToken(_productId, response.SignedToken);
            // The key hash is not rewritten here, unlike activation; the key passed in already
            // matches the stored one, or is the stored key itself.
            _storage.SaveLicenseKey(_productId, licenseKey);
            _storage.MarkServerSeen(_productId);

            // The token is stored before the usability check, so an expired or ended-trial token
            // from the server still replaces the old one and later local checks see it too.
            if (!payload.IsUsable)
            {
                return payload.Entitlement.TrialStatus == TrialStatus.Expired
                    ? LicenseOutcome.Fail(LicenseResultCode.Expired, TrialEndedMessage())
                    : LicenseOutcome.Fail(LicenseResultCode.TokenExpired, "Your licence has expired.");
            }

            return LicenseOutcome.Ok(payload);
        }

        /// <summary>
        /// The one sentence the user sees when a Free trial stops working. Kept in one
        /// place, and deliberately worded as a trial ending rather than "invalid".
        /// </summary>
        private static string TrialEndedMessage() =>
            "Your free trial has ended. Purchase a licence to continue using the full " +
            "version. Contact info@syvonor.example.";

        /// <summary>
        /// Start (or resume) the Free trial for this product. No key is involved: the
        /// email is the identity.
        ///
        /// On success the returned key is the trial's, and it is handed straight to the
        /// same activation path a paid key takes - so the signed token is still what the
        /// caller gates on.
        /// </summary>
        public async Task<LicenseOutcome> StartTrialAsync(string email, string fullName, string companyName)
        {
            var request = new TrialRequest
            {
                ProductId = _productId,
                Email = (email ?? string.Empty).Trim(),
                HardwareId = DeviceIdProvider.GetHardwareId(),
                FullName = (fullName ?? string.Empty).Trim(),
                CompanyName = (companyName ?? string.Empty).Trim(),
                PluginVersion = _pluginVersion
            };

            var response = await _client.RequestTrialAsync(request).ConfigureAwait(false);

            if (!response.Success || string.IsNullOrWhiteSpace(response.LicenseKey))
            {
                // Unknown is raised to ServerError so the caller never gets an unclassified
                // failure from a trial request.
                return LicenseOutcome.Fail(
                    response.ResultCode == LicenseResultCode.Unknown
                        ? LicenseResultCode.ServerError
                        : response.ResultCode,
                    string.IsNullOrWhiteSpace(response.Message) ? "The free trial could not be started." : response.Message);
            }

            // From here it is the same contract as a paid key: verify the token it came
            // with, and refuse anything that does not check out.
            return await ActivateLicenseAsync(response.LicenseKey).ConfigureAwait(false);
        }

        /// <summary>
        /// Verify a licence key the caller has just typed (e.g. a dialog's re-verify
        /// prompt) against the activation recorded on this device. Deliberately refuses
        /// a key that does not match what this device holds rather than quietly
        /// validating a different one in its place - that would let a wrong key appear
        /// to succeed.
        /// </summary>
        public async Task<LicenseOutcome> RevalidateWithKeyAsync(string licenseKey)
        {
            // The key is trimmed for the match check, as it was when its hash was stored, and is
            // sent to the server trimmed too.
            if (!_storage.MatchesStoredKey(_productId, licenseKey?.Trim()))
            {
                return LicenseOutcome.Fail(LicenseResultCode.InvalidKey,
                    "This key does not match the one activated on this device.");
            }

            return await ValidateWithKeyAsync(licenseKey.Trim()).ConfigureAwait(false);
        }

        /// <summary>
        /// Re-validate right now, regardless of how recently it was last checked. Falls
        /// back to the local check when no key is stored.
        /// </summary>
        public async Task<LicenseOutcome> RefreshAsync()
        {
            // Without a stored key this falls back to the local-only check, so RefreshAsync never
            // fails just because no key was kept.
            return await TryRefreshSilentlyAsync().ConfigureAwait(false)
                   ?? await ValidateLicenseAsync(allowOnlineRevalidation: false).ConfigureAwait(false);
        }

        /// <summary>
        /// Delete this product's saved token and the copy of the licence key kept for
        /// silent re-validation, but leave every other RaldaLia product on the machine
        /// untouched, and without releasing the seat on the server. See
        /// <see cref="DeactivateAsync"/> for the full deactivation instead.
        /// </summary>
        public void DeactivateLocalLicense()
        {
            _storage.DeleteToken(_productId);
            _storage.DeleteLicenseKey(_productId);
        }

        /// <summary>
        /// Release this device's seat on the server AND clear this product's saved token
        /// and silent-revalidation copy on this machine - the real "this computer is no
        /// longer using this Syvonor product" deactivation. The key itself stays valid;
        /// only this one machine stops counting against its seat limit.
        /// 
        /// Returns false if this machine never had the key or the server refused, but
        /// the local clear always runs.
        /// </summary>
        public async Task<bool> DeactivateAsync()
        {
            var key = _storage.LoadLicenseKey(_productId);
            var released = false;

            if (!string.IsNullOrWhiteSpace(key))
            {
                try
                {
                    // A null device id is what this path uses to release this machine;
                    // ReleaseDeviceAsync passes a specific id instead.
                    var response = await _client.ReleaseDeviceAsync(_productId, key.Trim(), null)
                                                .ConfigureAwait(false);
                    released = response.Success;
                }
                catch
                {
                    released = false;
                }
            }

            // This runs whether or not the release succeeded, so a failed release can leave a seat
            // held on the server with no local key left to free it.
            DeactivateLocalLicense();
            return released;
        }

        /// <summary>
        /// Release one SPECIFIC device's seat, by its device id - which is what frees it
        /// up to be used elsewhere.
        ///
        /// Deliberately NOT the local clear <see cref="DeactivateAsync"/> performs:
        /// releasing some OTHER machine's seat must never wipe this one's token.
        /// </summary>
        public async Task<LicenseResponse> ReleaseDeviceAsync(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return Refused("No device was selected.");
            }

            var key = _storage.LoadLicenseKey(_productId);
            if (string.IsNullOrWhiteSpace(key))
            {
                return Refused("There is no licence on this machine.");
            }

            try
            {
                return await _client.ReleaseDeviceAsync(_productId, key.Trim(), deviceId.Trim())
                                    .ConfigureAwait(false);
            }
            catch
            {
                return Refused("Could not reach the licence server. Try again when you are online.");
            }
        }

        /// <summary>
        /// What is currently holding one of this licence's seats, as the server reports it.
        ///
        /// Listing the devices is always a call to the server, so a failed call is
        /// worded as "cannot reach the server" rather than as a bad answer.
        /// </summary>
        public async Task<DeviceListResponse> ListDevicesAsync()
        {
            var key = _storage.LoadLicenseKey(_productId);
            if (string.IsNullOrWhiteSpace(key))
            {
                return new DeviceListResponse
                {
                    Success = false,
                    Message = "There is no licence on this machine."
                };
            }

            try
            {
                return await _client.ListDevicesAsync(_productId, key.Trim()).ConfigureAwait(false);
            }
            catch
            {
                return new DeviceListResponse
                {
                    Success = false,
                    Message = "Could not reach the licence server. Try again when you are online."
                };
            }
        }

        /// <summary>
        /// This machine's own device id, so the Devices dialog can name which row in the
        /// list is the one it is running on.
        /// </summary>
        public static string CurrentDeviceId => DeviceIdProvider.GetDeviceId();

        /// <summary>
        /// Every local refusal is reported as ServerError, including an empty selection and having
        /// no licence on this machine.
        /// </summary>
        private static LicenseResponse Refused(string message)
        {
            return new LicenseResponse
            {
                Success = false,
                ResultCode = LicenseResultCode.ServerError,
                Message = message
            };
        }
    }
}
