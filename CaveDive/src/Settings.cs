/*
 * Holds the game's preferences, dive counters, best times and star counts as public properties
 * that System.Text.Json round-trips. Load reads settings.json from the CaveDive folder under
 * LocalAppData, migrates two older save shapes, and falls back to defaults on a read or parse
 * failure. Save writes the whole object back as indented JSON, creating the folder first. Both
 * methods log and swallow their expected failures instead of throwing.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CaveDive;

/// <summary>
/// Session state, persisted under LocalAppData as plain JSON.
/// </summary>
internal sealed class Settings
{
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaveDive");

    private static string FilePath => Path.Combine(DataFolder, "settings.json");

    /// <summary>
    /// The initializers supply the defaults: the serializer builds the object first and overwrites
    /// only the properties present in the file, so keys missing from an older file keep these
    /// values.
    /// </summary>
    public string Dock { get; set; } = "Right";
    public bool KeepOnTop { get; set; } = true;
    public int CaveSeed { get; set; }
    public int Dives { get; set; }
    public int MonitorIndex { get; set; } = -1;
    /// <summary>
    /// Best and Stars are keyed by name; Load moves a "Lamp" entry in Best to "Treasure".
    /// </summary>
    public Dictionary<string, double> Best { get; set; } = new();
    public Dictionary<string, int> Stars { get; set; } = new();
    public int Look { get; set; }
    public bool NewCaveEachDive { get; set; } = true;
    public int FreediveSeconds { get; set; } = 45;
    public bool Muted { get; set; }
    public int SoundLevel { get; set; } = 60;
    public bool Onboarded { get; set; }
    public List<string> Screens { get; set; } = new();
    public bool CheckForUpdates { get; set; } = true;
    public int ScreenSaverMinutes { get; set; } = 10;
    public bool AutoSendReports { get; set; }

    public bool Breathing { get; set; } = true;
    public double BreathIn { get; set; } = 4;
    public double BreathOut { get; set; } = 6;
    public double BreathHold { get; set; }
    public double BreathRest { get; set; }

    // ---- commercial break -------------------------------------------------------------------

    public int AdIndex { get; set; } = -1;
    public bool AdsMuted { get; set; }
    public DateTime? NextCommercial { get; set; }

    // ---- the dive-site reef -----------------------------------------------------------------

    public bool ReefOpen { get; set; }
    public bool ReefMakeRoom { get; set; }
    public bool ReefWallpaper { get; set; }
    public string ReefEdge { get; set; } = "Bottom";
    public int ReefHeight { get; set; } = 150;
    public string ReefGuideAt { get; set; } = "Left";
    public string ReefSurface { get; set; } = "Ocean";
    public int ReefOpacity { get; set; } = 85;

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding the JSON literal null deserializes to null, which is replaced by
                // a default object.
                var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();

                // The lamp's best time carries over to the treasure.
                if (settings.Best.Remove("Lamp", out var lamp) && !settings.Best.ContainsKey("Treasure"))
                    settings.Best["Treasure"] = lamp;

                // Older saves kept a three-step Volume and a SoundOn switch.
                using (var doc = JsonDocument.Parse(File.ReadAllText(FilePath)))
                {
                    // The file is parsed a second time as a raw document because the typed object
                    // can't tell a missing SoundLevel from the default 60.
                    var root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Object && !root.TryGetProperty("SoundLevel", out _)
                        && root.TryGetProperty("Volume", out var volume) && volume.TryGetInt32(out var step))
                    {
                        // Old step 0 becomes 30, step 2 becomes 100 and any other value 60; for
                        // example, a saved Volume of 1 loads as SoundLevel 60.
                        settings.SoundLevel = step switch { 0 => 30, 2 => 100, _ => 60 };
                        // Muted is set only when SoundOn is literally false; a missing or
                        // non-boolean SoundOn leaves sound on.
                        settings.Muted = root.TryGetProperty("SoundOn", out var on) && on.ValueKind == JsonValueKind.False;
                    }
                }
                return settings;
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only these three exception types are caught here; a bad file is logged and a default
            // object is returned, and the file itself is left untouched.
            BravoTra.Diagnostics.AppLog.Warn("Settings couldn't be read; starting fresh", e);
        }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so this works the same
            // on the first save and on later ones.
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed save is logged and dropped, and the in-memory settings stay as they are.
            BravoTra.Diagnostics.AppLog.Warn("Settings couldn't be saved", e);
        }
    }
}
