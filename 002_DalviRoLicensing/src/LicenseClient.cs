using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DalviRo.Licensing
{
    /// <summary>
    /// Talks to the licence server: one JSON POST per request, to the config's BaseUrl plus
    /// the endpoint. Every call continues off the caller's context, because the dialogs block
    /// on the result from the UI thread.
    /// </summary>
    public sealed class LicenseClient
    {
        private readonly LicenseServerConfig _config;
        private readonly HttpClient _http;

        public LicenseClient(LicenseServerConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(config.RequestTimeoutSeconds) };
        }

        public Task<LicenseResponse> ActivateLicenseAsync(string productId, string licenseKey, string pluginVersion) =>
            PostAsync(_config.ActivateEndpoint, Request(productId, licenseKey, pluginVersion, null), Failure);

        public Task<LicenseResponse> ValidateLicenseAsync(string productId, string licenseKey, string pluginVersion) =>
            PostAsync(_config.ValidateEndpoint, Request(productId, licenseKey, pluginVersion, null), Failure);

        public Task<LicenseResponse> RequestTrialAsync(TrialRequest request) =>
            PostAsync("/trial", request, Failure);

        /// <summary>Frees the seat held by <paramref name="deviceId"/>; null means this machine.</summary>
        public Task<LicenseResponse> ReleaseDeviceAsync(string productId, string licenseKey, string deviceId) =>
            PostAsync("/release", Request(productId, licenseKey, string.Empty, deviceId), Failure);

        public Task<DeviceListResponse> ListDevicesAsync(string productId, string licenseKey) =>
            PostAsync("/devices", Request(productId, licenseKey, string.Empty, null),
                (_, message) => new DeviceListResponse { Success = false, Message = message });

        private static LicenseRequest Request(string productId, string licenseKey, string pluginVersion, string deviceId) =>
            new LicenseRequest
            {
                ProductId = productId ?? string.Empty,
                LicenseKey = licenseKey ?? string.Empty,
                DeviceId = deviceId ?? DeviceIdProvider.GetDeviceId(),
                PluginVersion = pluginVersion ?? string.Empty,
                MachineName = Environment.MachineName
            };

        private static LicenseResponse Failure(LicenseResultCode code, string message) =>
            new LicenseResponse { Success = false, ResultCode = code, Message = message };

        /// <summary>
        /// A server that cannot be reached, or does not answer in time, gives a NetworkError
        /// reply and an HTTP 5xx a ServerError one; any other answer carries the server's own
        /// verdict in its body, refusals included.
        /// </summary>
        private async Task<T> PostAsync<T>(string endpoint, object body, Func<LicenseResultCode, string, T> failure)
            where T : class
        {
            var url = _config.BaseUrl.TrimEnd('/') + endpoint;
            string json;
            try
            {
                using (var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"))
                using (var reply = await _http.PostAsync(url, content).ConfigureAwait(false))
                {
                    if ((int)reply.StatusCode >= 500)
                    {
                        return failure(LicenseResultCode.ServerError,
                            $"The licence server reported an error (HTTP {(int)reply.StatusCode}).");
                    }

                    json = await reply.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (HttpRequestException ex)
            {
                return failure(LicenseResultCode.NetworkError, "Could not reach the licence server: " + ex.Message);
            }
            catch (TaskCanceledException)
            {
                return failure(LicenseResultCode.NetworkError, "The licence server did not answer in time.");
            }

            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
