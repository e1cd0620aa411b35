/*
 * Checks that Settings saves and loads back its values and carries older save shapes over to
 * current keys. It also checks that a file that cannot be read gives the defaults, and that AppLog
 * keeps lines in memory until Init and writes them to a log file after it. The tests overwrite the
 * shared settings.json and the log folder, so they sit in the "Files" collection.
 */
using BravoTra.Diagnostics;

namespace CaveDive.Tests;

[Collection("Files")]
public class SettingsTests
{
    static string FilePath => Path.Combine(Settings.DataFolder, "settings.json");

    /// <summary>
    /// Writes raw text over the file before loading, so each case starts from exactly that text.
    /// </summary>
    static Settings LoadFrom(string json)
    {
        Directory.CreateDirectory(Settings.DataFolder);
        File.WriteAllText(FilePath, json);
        return Settings.Load();
    }

    [Fact]
    public void SavesAndLoadsBack()
    {
        var s = new Settings { Look = 3, SoundLevel = 45, Screens = ["\\\\.\\DISPLAY2"] };
        s.Best["Rescue"] = 81.5;
        s.Save();
        var back = Settings.Load();
        Assert.Equal(3, back.Look);
        Assert.Equal(45, back.SoundLevel);
        Assert.Equal(81.5, back.Best["Rescue"]);
        Assert.Equal(["\\\\.\\DISPLAY2"], back.Screens);
    }

    [Fact]
    public void OlderSaveShapesAreCarriedOver()
    {
        // An old "Lamp" best moves to "Treasure". Volume 0 with SoundOn false gives level 30 and
        // Muted, and when SoundLevel is also present it wins over Volume and Muted stays false.
        var lamp = LoadFrom("""{"Best":{"Lamp":120}}""");
        Assert.Equal(120, lamp.Best["Treasure"]);
        Assert.False(lamp.Best.ContainsKey("Lamp"));
        var volume = LoadFrom("""{"Volume":0,"SoundOn":false}""");
        Assert.Equal(30, volume.SoundLevel);
        Assert.True(volume.Muted);
        var both = LoadFrom("""{"Volume":2,"SoundLevel":70}""");
        Assert.Equal(70, both.SoundLevel);
        Assert.False(both.Muted);
    }

    [Fact]
    public void ABadFileGivesTheDefaults()
    {
        // Text that cannot be parsed and a literal null both fall back to the defaults, SoundLevel
        // 60 and Dock "Right".
        var s = LoadFrom("{ not json");
        Assert.Equal(60, s.SoundLevel);
        Assert.Equal("Right", s.Dock);
        Assert.Equal(60, LoadFrom("null").SoundLevel);
    }
}

[Collection("Files")]
public class AppLogTests
{
    [Fact]
    public void KeepsLinesInMemoryBeforeInitAndInFilesAfter()
    {
        // Before Init, Tail still returns lines that are held in memory. After it, Folder lies
        // under TestData.Home and holds a single log-*.txt file.
        AppLog.Info("before init " + Guid.NewGuid());
        Assert.Contains("before init", AppLog.Tail());
        AppLog.Init("CaveDiveLogTest");
        Assert.StartsWith(TestData.Home, AppLog.Folder);
        var mark = "after init " + Guid.NewGuid();
        AppLog.Warn(mark, new InvalidOperationException("boom"));
        var tail = AppLog.Tail();
        Assert.Contains(mark, tail);
        Assert.Contains("boom", tail);
        Assert.Single(Directory.GetFiles(AppLog.Folder, "log-*.txt"));
    }
}
