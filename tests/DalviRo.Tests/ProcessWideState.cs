using Xunit;

namespace DalviRo.Tests;

/// <summary>
/// Tests that set the process's current directory (where the licence config is looked for first) or its
/// time zone, or read the console (where the stand-in TaskDialog prints), run with no other test beside them.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class ProcessWideState
{
    public const string Name = "Process-wide state";
}
