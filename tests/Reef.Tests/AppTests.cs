using UnityPlayer;

namespace Reef.Tests;

/// <summary>The reef's start, run by the player stand-in as Unity would run it.</summary>
[Collection("Args")]
public class AppTests
{
    static string SettingsFile => Path.Combine(ReefSettings.Folder, "settings.json");

    /// <summary>Runs the reef on a 1920×150 screen with the given input lines; returns the exit code and what it printed.</summary>
    static (int Code, string Shown) Play(string input, params string[] args)
    {
        var output = new StringWriter();
        var code = Player.Run(["--screen", "1920x150", .. args], new StringReader(input), output);
        App.Args = [];
        return (code, output.ToString());
    }

    static void FreshSettings(string json = "{}")
    {
        Directory.CreateDirectory(ReefSettings.Folder);
        File.WriteAllText(SettingsFile, json);
    }

    static List<Transform> Divers()
    {
        var stage = TestData.Named(Player.Running.transform, "Stage")[0];
        return TestData.Named(TestData.Named(stage, "Reef")[0], "Diver");
    }

    [Fact]
    public void TheReefIsBuiltAndTheDiversGreetWithACaption()
    {
        FreshSettings();
        var (code, shown) = Play("", "--seconds", "10", "--greet");
        Assert.Equal(0, code);
        Assert.Contains("OK: All good.", shown);
        Assert.Equal(2, Divers().Count);
        Assert.True(Camera.main.fieldOfView < 15);
    }

    [Fact]
    public void AClickSendsTheNearestDiverThere()
    {
        FreshSettings("""{"Breathing": false}""");
        // x 1700 of 1920 lies 3.45 right of the middle on a reef 16.64 wide.
        var (code, _) = Play("wait 1\nclick 1700 90\n", "--seconds", "12");
        Assert.Equal(0, code);
        var x = (1700 / 1920f - 0.5f) * 1.3f * 1920 / 150;
        // Near a sight the diver stops beside it to look it over, so within a sight's reach.
        Assert.Contains(Divers(), d => Mathf.Abs(d.localPosition.x - x) < 0.8f);
        Assert.DoesNotContain(Divers(), d => Mathf.Abs(d.localPosition.x - 3.33f) < 0.05f);
    }

    [Fact]
    public void AClickOnTheTurtlePhotographsIt()
    {
        FreshSettings();
        // With --turtle it sets off from the left after a second; at 8 s it is near x 290.
        var (_, shown) = Play("wait 8\nclick 290 85\n", "--seconds", "30", "--turtle");
        Assert.Contains("Photo: the turtle", shown);
        var (_, missed) = Play("wait 8\nclick 1600 85\n", "--seconds", "30", "--turtle");
        Assert.DoesNotContain("Photo: the turtle", missed);
    }

    [Fact]
    public void TheGuideBreathesWithThePattern()
    {
        FreshSettings("""{"BreathIn": 2.0, "BreathHold": 1.0, "BreathOut": 3.0, "BreathRest": 0.0}""");
        var (_, shown) = Play("", "--seconds", "7");
        Assert.Contains("[0.03] Breathe in", shown);
        Assert.Contains("[2.03] Hold", shown);
        Assert.Contains("[3.03] Breathe out", shown);
        Assert.Matches(@"\[6\.0\d\] Breathe in", shown);
    }

    [Fact]
    public void AChangedSettingIsSavedToTheSharedFile()
    {
        FreshSettings("""{"Dock": "Left", "ReefSurface": "Ocean", "Breathing": true}""");
        var (_, shown) = Play("wait 1\nkey S\nwait 0.1\nkey B\n", "--seconds", "3");
        var saved = File.ReadAllText(SettingsFile);
        Assert.Contains("\"ReefSurface\": \"Tank\"", saved);
        Assert.Contains("\"Breathing\": false", saved);
        Assert.Contains("\"Dock\": \"Left\"", saved);
        Assert.DoesNotContain("[2.", shown);
    }

    [Fact]
    public void EscapeGoesBackToThePanelAndQQuitsBoth()
    {
        FreshSettings();
        Assert.Equal(App.BackToPanel, Play("wait 1\nkey Escape\n", "--seconds", "5").Code);
        Assert.Equal(0, Play("wait 1\nkey Q\n", "--seconds", "5").Code);
    }

    [Fact]
    public void TheIconsMenuSavesASettingAndGoesBackToThePanelWithoutSendingADiver()
    {
        FreshSettings("""{"Breathing": true}""");
        // The icon, then the menu's third entry (Breathing, y 52 to 74) and its first (Back to Cave Dive).
        var (code, shown) = Play("wait 1\nclick 28 28\nwait 0.5\nclick 100 60\nwait 10\nclick 100 20\n", "--seconds", "15");
        Assert.Equal(App.BackToPanel, code);
        Assert.Contains("Back to Cave Dive", shown);
        Assert.Contains("Breathing: Off", shown);
        Assert.Contains("\"Breathing\": false", File.ReadAllText(SettingsFile));
        // Those presses lie over the reef's left end, some 7.5 left of the middle: no diver went.
        Assert.DoesNotContain(Divers(), d => d.localPosition.x < -6.5f);
    }

    [Fact]
    public void TheSaverBuildsTheTallerReefAndEndsOnInput()
    {
        FreshSettings();
        var (code, shown) = Play("wait 2\nclick 100 100\n", "--seconds", "10", "--saver");
        Assert.Equal(0, code);
        Assert.Contains("[2.0", shown.Split('\n').Last(l => l.Contains("exit")));
        Assert.True(Camera.main.fieldOfView > 30);
    }

    [Fact]
    public void TheStripBecomesTheSaverWhenIdleAndComesBackOnInput()
    {
        FreshSettings("""{"ScreenSaverMinutes": 1.0}""");
        Environment.SetEnvironmentVariable("CAVEDIVE_SAVER", "0");
        try
        {
            Play("", "--seconds", "62");
            Assert.True(Camera.main.fieldOfView < 15);
        }
        finally { Environment.SetEnvironmentVariable("CAVEDIVE_SAVER", null); }
        var (code, _) = Play("wait 61\nclick 100 100\nwait 1\nkey Escape\n", "--seconds", "70");
        Assert.Equal(App.BackToPanel, code);
        Assert.True(Camera.main.fieldOfView < 15);
    }
}
