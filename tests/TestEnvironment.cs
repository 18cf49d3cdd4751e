using System.Runtime.CompilerServices;

namespace RalneVex.Desktop.Tests;

static class TestEnvironment
{
    /// <summary>Settings, logs and the agent's data go to a folder of this run, not the user's.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Path.Combine(Path.GetTempPath(), "ralnevex-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }
}
