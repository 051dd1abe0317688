using DalviRo.Licensing.Telemetry;
using Xunit;

namespace DalviRo.Tests.Licensing;

public class TelemetrySessionTests
{
    private static (TelemetrySession Session, string Events) Start(bool usage, bool diagnostics)
    {
        var folder = Directory.CreateTempSubdirectory("dalviro-tel-").FullName;
        var store = new TelemetryConsentStore(folder) { UsageStatistics = usage, DiagnosticReports = diagnostics };
        // A new store over the same folder: the choices must have been saved.
        var session = TelemetrySession.TryCreate("bwic-extractor", "1.0.0", "2027", new TelemetryConsentStore(folder));
        return (session, Path.Combine(folder, "events.jsonl"));
    }

    private static string[] Lines(string file) => File.Exists(file) ? File.ReadAllLines(file) : Array.Empty<string>();

    [Fact]
    public void Events_are_recorded_as_consent_allows()
    {
        var (session, events) = Start(usage: true, diagnostics: true);

        session.Startup();
        session.Command("About", "Succeeded");
        session.Crash("About", new InvalidOperationException("C:\\Projects\\Secret.rvt"));

        var lines = Lines(events);
        Assert.Equal(3, lines.Length);
        Assert.Contains("\"Name\":\"About\"", lines[1]);
        Assert.Contains("System.InvalidOperationException", lines[2]);
        Assert.DoesNotContain("Secret", lines[2]);
    }

    [Fact]
    public void Nothing_is_recorded_without_consent_and_crashes_need_diagnostics()
    {
        var (silent, silentEvents) = Start(usage: false, diagnostics: false);
        var (usageOnly, usageEvents) = Start(usage: true, diagnostics: false);

        silent.Startup();
        silent.Command("About", "Succeeded");
        silent.Crash("About", new InvalidOperationException());
        usageOnly.Crash("About", new InvalidOperationException());

        Assert.Empty(Lines(silentEvents));
        Assert.Empty(Lines(usageEvents));
    }

    [Fact]
    public void Defaults_are_usage_on_diagnostics_off()
    {
        var store = new TelemetryConsentStore(Directory.CreateTempSubdirectory("dalviro-tel-").FullName);

        Assert.True(store.UsageStatistics);
        Assert.False(store.DiagnosticReports);
        Assert.False(store.NoticeShown);
    }
}
