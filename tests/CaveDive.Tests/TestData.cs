using System.Runtime.CompilerServices;

namespace CaveDive.Tests;

/// <summary>Points LocalApplicationData (settings, logs) at a fresh folder before any test runs.</summary>
static class TestData
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "cavedive-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }
}
