/*
 * Keeps the user's preferences as public fields with defaults and moves them to and from a JSON
 * file in a folder under application data. Load starts from the defaults and copies in each key
 * that is present with the right type, clamping or checking some values. A caught exception of the
 * listed kinds leaves every value not yet read at its default. Save rereads the existing file and
 * overwrites only its own keys, so any other keys in it survive.
 */
using System.Collections.Generic;
using System.IO;
using System;
using UnityEngine;

public sealed class ReefSettings
{
    public static string Folder
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaveDive");
    static string FilePath => Path.Combine(Folder, "settings.json");

    // Which edge of the screen the window hangs from.
    public string Edge = "Bottom";
    public int Height = 150;

    public bool KeepOnTop = true;
    public string Surface = "Ocean";    // Ocean | Tank | None
    public int Opacity = 85;            // as a percentage, 30–100
    public string GuideAt = "Left";     // Left | Center | Right
    public int SaverMinutes = 10;
    public bool Breathing = true;
    public Breath Pattern = new(4f, 0f, 6f, 0f);

    public bool MakeRoom;
    public bool Wallpaper;
    public bool Muted;
    public int SoundLevel = 60;       // 0–100
    public int MonitorIndex = -1;
    public int Seed = 7;

    /// <summary>
    /// Muted overrides the level; SoundLevel 60 gives 0.6, and 150 is clamped to 1.
    /// </summary>
    public float Volume => Muted ? 0f : Mathf.Clamp(SoundLevel, 0, 100) / 100f;

    public static ReefSettings Load()
    {
        ReefSettings s = new ReefSettings();
        try
        {
            if (!File.Exists(FilePath)) return s;
            var root = Json.Parse(File.ReadAllText(FilePath)) as List<KeyValuePair<string, object>>;
            // Find returns a default pair when the key is absent, and its Value is null, so every
            // missing key falls back.
            object Get(string key) => root.Find(kv => kv.Key == key).Value;
            // Only a double is accepted; any other value type keeps the fallback.
            float Num(string key, float fallback) => Get(key) is double d ? (float)d : fallback;
            bool Flag(string key, bool fallback) => Get(key) is bool b ? b : fallback;
            // The local functions above run only when called, so this check comes before any
            // lookup on root.
            if (root == null) return s;
            s.Edge = Get("ReefEdge") as string ?? s.Edge;
            s.Height = (int)Num("ReefHeight", s.Height);
            s.MakeRoom = Flag("ReefMakeRoom", s.MakeRoom);
            s.KeepOnTop = Flag("KeepOnTop", s.KeepOnTop);
            s.Wallpaper = Flag("ReefWallpaper", s.Wallpaper);
            s.SaverMinutes = (int)Num("ScreenSaverMinutes", s.SaverMinutes);
            // A stored 20 reads back as 30.
            s.Opacity = Mathf.Clamp((int)Num("ReefOpacity", s.Opacity), 30, 100);
            // Unknown names are ignored, and the default stays.
            if (Get("ReefSurface") is string sf && sf is "Ocean" or "Tank" or "None") s.Surface = sf;
            if (Get("ReefGuideAt") is string ga && ga is "Left" or "Center" or "Right") s.GuideAt = ga;
            s.Breathing = Flag("Breathing", s.Breathing);
            s.Pattern = new Breath(Num("BreathIn", 4f), Num("BreathHold", 0f), Num("BreathOut", 6f), Num("BreathRest", 0f));
            s.Muted = Flag("Muted", s.Muted);
            s.SoundLevel = (int)Num("SoundLevel", s.SoundLevel);
            s.MonitorIndex = (int)Num("MonitorIndex", s.MonitorIndex);
            // 0 counts as unset and keeps the default seed of 7.
            int seed = (int)Num("CaveSeed", 0);
            if (seed != 0) s.Seed = seed;
        }
        catch (Exception e) when (e is IOException or FormatException or IndexOutOfRangeException or ArgumentException or UnauthorizedAccessException)
        { Debug.LogWarning("Settings not read: " + e.Message); }
        return s;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var root = File.Exists(FilePath)
                ? Json.Parse(File.ReadAllText(FilePath)) as List<KeyValuePair<string, object>>
                : null;
            // A file that does not parse to a list of pairs is replaced by a fresh list.
            root ??= new List<KeyValuePair<string, object>>();
            void Set(string key, object value)
            {
                int i = root.FindIndex(kv => kv.Key == key);
                if (i >= 0) root[i] = new KeyValuePair<string, object>(key, value);
                else root.Add(new KeyValuePair<string, object>(key, value));
            }
            Set("ReefEdge", Edge);
            Set("ReefHeight", Height);
            Set("ReefMakeRoom", MakeRoom);
            Set("ReefWallpaper", Wallpaper);
            Set("ReefGuideAt", GuideAt);
            Set("ReefSurface", Surface);
            Set("ReefOpacity", Opacity);
            Set("Breathing", Breathing);
            // Durations are written as double so that Num in Load, which accepts only double,
            // reads them back.
            Set("BreathIn", (double)Pattern.In);
            Set("BreathHold", (double)Pattern.Hold);
            Set("BreathOut", (double)Pattern.Out);
            Set("BreathRest", (double)Pattern.Rest);
            Set("Muted", Muted);
            Set("SoundLevel", SoundLevel);
            Set("MonitorIndex", MonitorIndex);
            string tmp = FilePath + ".tmp";
            // The full text goes to a side file first and is then copied over the settings file.
            File.WriteAllText(tmp, Json.Write(root));
            File.Copy(tmp, FilePath, overwrite: true);
            File.Delete(tmp);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
        { Debug.LogWarning("Settings not saved: " + e.Message); }
    }
}
