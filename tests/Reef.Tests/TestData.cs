using System.Runtime.CompilerServices;

namespace Reef.Tests;

/// <summary>Points LocalApplicationData (the shared settings file) at a fresh folder before any test runs.</summary>
static class TestData
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "reef-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        App.Args = [];
    }

    public static List<Transform> Named(Transform root, string name)
    {
        var all = new List<Transform>();
        foreach (Transform t in root) if (t.name == name) all.Add(t);
        return all;
    }
}
