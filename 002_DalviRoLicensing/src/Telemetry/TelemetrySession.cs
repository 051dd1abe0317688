using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace DalviRo.Licensing.Telemetry
{
    /// <summary>
    /// One plug-in's telemetry for one Revit session. Events are recorded locally, one JSON
    /// line each in a file beside the consent store, and only as far as the user's consent
    /// allows: start-ups and commands under usage statistics, crashes under diagnostic reports.
    /// No event names a file, a project or a person; a crash records only the exception's type.
    /// </summary>
    public sealed class TelemetrySession
    {
        private const string EventsFileName = "events.jsonl";
        private static readonly object Gate = new object();

        private readonly string _productId;
        private readonly string _pluginVersion;
        private readonly string _revitVersion;

        private TelemetrySession(string productId, string pluginVersion, string revitVersion, TelemetryConsentStore store)
        {
            _productId = productId;
            _pluginVersion = pluginVersion;
            _revitVersion = revitVersion;
            Store = store;
        }

        /// <summary>The consent this session obeys, also what the first-run notice is recorded in.</summary>
        public TelemetryConsentStore Store { get; }

        /// <summary>
        /// Starts a session, or returns null when it cannot; never throws, so telemetry can
        /// never keep a plug-in from loading.
        /// </summary>
        /// <param name="store">The consent to obey; null for the default store.</param>
        public static TelemetrySession TryCreate(string productId, string pluginVersion, string revitVersion, TelemetryConsentStore store)
        {
            try
            {
                return new TelemetrySession(productId, pluginVersion, revitVersion, store ?? new TelemetryConsentStore(null));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Startup()
        {
            if (Store.UsageStatistics)
            {
                Record("startup", string.Empty, string.Empty);
            }
        }

        public void Command(string name, string result)
        {
            if (Store.UsageStatistics)
            {
                Record("command", name, result);
            }
        }

        public void Crash(string name, Exception exception)
        {
            if (Store.DiagnosticReports)
            {
                Record("crash", name, exception?.GetType().FullName ?? string.Empty);
            }
        }

        private void Record(string kind, string name, string result)
        {
            try
            {
                var line = JsonConvert.SerializeObject(new
                {
                    Time = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    Product = _productId,
                    Version = _pluginVersion,
                    Revit = _revitVersion,
                    Kind = kind,
                    Name = name,
                    Result = result
                });
                lock (Gate)
                {
                    Directory.CreateDirectory(Store.Folder);
                    File.AppendAllText(Path.Combine(Store.Folder, EventsFileName), line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // Telemetry is best-effort: a full disk must not fail the command it describes.
            }
        }
    }
}
