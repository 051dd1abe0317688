using System;
using System.IO;
using Newtonsoft.Json;

namespace DalviRo.Licensing.Telemetry
{
    /// <summary>
    /// The user's choices about usage and diagnostic data, shared by every Syvonor plug-in on
    /// the machine. Usage statistics are on until the user turns them off; diagnostic reports
    /// are off until the user turns them on. Every change is saved at once, and every read goes to
    /// the file, so the stores of several plug-ins in one Revit never write back stale choices.
    /// </summary>
    public sealed class TelemetryConsentStore
    {
        private const string FileName = "consent.json";

        private readonly string _file;

        /// <param name="folder">Where the choices are kept; null for the user's local application data.</param>
        public TelemetryConsentStore(string folder)
        {
            Folder = folder ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalviRo", "Telemetry");
            _file = Path.Combine(Folder, FileName);
        }

        /// <summary>The folder the choices, and the events they allow, are kept in.</summary>
        public string Folder { get; }

        public bool UsageStatistics
        {
            get => Read(_file).UsageStatistics;
            set => Save(c => c.UsageStatistics = value);
        }

        public bool DiagnosticReports
        {
            get => Read(_file).DiagnosticReports;
            set => Save(c => c.DiagnosticReports = value);
        }

        /// <summary>Whether the one-time first-run notice has been shown.</summary>
        public bool NoticeShown
        {
            get => Read(_file).NoticeShown;
            set => Save(c => c.NoticeShown = value);
        }

        private void Save(Action<Choices> change)
        {
            Choices choices = Read(_file);
            change(choices);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(_file, JsonConvert.SerializeObject(choices, Formatting.Indented));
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
