using System.Runtime.CompilerServices;
using Xunit;

namespace DalviRo.Tests;

/// <summary>
/// Tests that write the licence config beside the licensing DLL, or set the process's
/// time zone, or read the console (where the stand-in TaskDialog prints), run with no other test beside them.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class ProcessWideState
{
    public const string Name = "Process-wide state";

    /// <summary>The temp folder that stands for the user's profile in this run.</summary>
    public static readonly string Profile = Directory.CreateTempSubdirectory("dalviro-profile-").FullName;

    /// <summary>
    /// Before any test runs, points the profile folders the code writes to (application data for
    /// tokens, telemetry, presence files and settings; the desktop for Avatar's log) at
    /// <see cref="Profile"/>, so no run reaches the real profile and no test depends on which ran first.
    /// </summary>
    [ModuleInitializer]
    internal static void RedirectProfile()
    {
        // The folders must exist, or the runtime passes over them.
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"), ("XDG_DESKTOP_DIR", "Desktop") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Profile, folder)).FullName);
    }
}
