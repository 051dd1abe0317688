using System;
using System.IO;
using Newtonsoft.Json;

namespace DalviRo.Licensing.Telemetry
{
    /// <summary>
    /// The user's choices about usage and diagnostic data, shared by every Syvonor plug-in on
    /// the machine. Usage statistics are on until the user turns them off; diagnostic reports
    /// are off until the user turns them on. Every change is saved at once.
    /// </summary>
    public sealed class TelemetryConsentStore
    {
        private const string FileName = "consent.json";

        private readonly string _file;
        private Choices _choices;

        /// <param name="folder">Where the choices are kept; null for the user's local application data.</param>
        public TelemetryConsentStore(string folder)
        {
            Folder = folder ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalviRo", "Telemetry");
            _file = Path.Combine(Folder, FileName);
            _choices = Read(_file);
        }

        /// <summary>The folder the choices, and the events they allow, are kept in.</summary>
        public string Folder { get; }

        public bool UsageStatistics
        {
            get => _choices.UsageStatistics;
            set { _choices.UsageStatistics = value; Save(); }
        }

        public bool DiagnosticReports
        {
            get => _choices.DiagnosticReports;
            set { _choices.DiagnosticReports = value; Save(); }
        }

        /// <summary>Whether the one-time first-run notice has been shown.</summary>
        public bool NoticeShown
        {
            get => _choices.NoticeShown;
            set { _choices.NoticeShown = value; Save(); }
        }

        private void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(_file, JsonConvert.SerializeObject(_choices, Formatting.Indented));
        }

        private static Choices Read(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    return JsonConvert.DeserializeObject<Choices>(File.ReadAllText(file)) ?? new Choices();
                }
            }
            catch (Exception)
            {
                // An unreadable file falls back to the defaults rather than stopping the plug-in.
            }

            return new Choices();
        }

        private sealed class Choices
        {
            public bool UsageStatistics { get; set; } = true;
            public bool DiagnosticReports { get; set; }
            public bool NoticeShown { get; set; }
        }
    }
}
