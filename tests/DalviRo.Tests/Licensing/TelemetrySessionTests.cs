/*
 * Tests that a telemetry session writes one JSON line per event to events.jsonl in its consent
 * folder, and only as the saved consent allows. Each test starts from a fresh temp folder, saves
 * its choices through one consent store, then builds the session over a second store on that same
 * folder.
 */
using DalviRo.Licensing.Telemetry;
using Xunit;

namespace DalviRo.Tests.Licensing;

public class TelemetrySessionTests
{
    /// <summary>A session over a new consent folder, with <paramref name="choose"/> made there first (none: the defaults).</summary>
    private static (TelemetrySession Session, string Folder) Start(Action<TelemetryConsentStore> choose = null)
    {
        // A new temp folder per call keeps each session's file and consent apart from other tests.
        var folder = Directory.CreateTempSubdirectory("dalviro-tel-").FullName;
        choose?.Invoke(new TelemetryConsentStore(folder));
        // A new store over the same folder: the choices must have been saved.
        var session = TelemetrySession.TryCreate("bwic-extractor", "1.0.0", "2027", new TelemetryConsentStore(folder));
        return (session, folder);
    }

    private static string[] Lines(string folder)
    {
        var file = Path.Combine(folder, "events.jsonl");
        // No file means nothing was recorded, so it reads as no lines.
        return File.Exists(file) ? File.ReadAllLines(file) : Array.Empty<string>();
    }

    [Fact]
    public void Events_are_recorded_as_consent_allows()
    {
        var (session, folder) = Start(store => store.DiagnosticReports = true);

        session.Startup();
        session.Command("About", "Succeeded");
        // The exception message holds a path: the crash line must name the exception type but not
        // carry the message.
        session.Crash("About", new InvalidOperationException("C:\\Projects\\Secret.rvt"));

        var lines = Lines(folder);
        Assert.Equal(3, lines.Length);
        Assert.Contains("\"Name\":\"About\"", lines[1]);
        Assert.Contains("System.InvalidOperationException", lines[2]);
        Assert.DoesNotContain("Secret", lines[2]);
    }

    [Fact]
    public void Nothing_is_recorded_without_consent_and_by_default_usage_is_but_crashes_are_not()
    {
        var (silent, silentFolder) = Start(store => (store.UsageStatistics, store.DiagnosticReports) = (false, false));
        // With no choice made, every consent setting stays at its default.
        var (byDefault, defaultFolder) = Start();

        silent.Startup();
        silent.Command("About", "Succeeded");
        silent.Crash("About", new InvalidOperationException());
        byDefault.Command("About", "Succeeded");
        byDefault.Crash("About", new InvalidOperationException());

        Assert.Empty(Lines(silentFolder));
        Assert.Contains("\"Name\":\"About\"", Assert.Single(Lines(defaultFolder)));
        // The first-run notice is still to be shown.
        Assert.False(new TelemetryConsentStore(defaultFolder).NoticeShown);
    }
}
