/*
 * The reef's start: the MonoBehaviour that Unity creates. Start loads the settings and builds the
 * reef, its bubbles and two buddy divers (one with a camera) in front of the camera. On the
 * Windows player it attaches the strip window, places it along its edge (or covers every screen
 * as the saver), reveals it at the settings' opacity and keeps it placed each frame, hidden behind
 * full-screen programs. Each frame a press sends a diver there, or photographs the turtle when it
 * lands on the turtle; the divers breathe with the settings' pattern when Breathing is on; the
 * divers, the reef and the bubbles step. OnGUI draws the icon, the divers' caption, the breathing
 * guide and what was photographed. Keys change the reef's own settings, which are saved at once;
 * Escape goes back to the panel (exit code 10), Q quits both. The window never has the keyboard on
 * Windows, so a press on the icon opens a menu that does the same by mouse. Whichever way the
 * player quits, the settings are saved and the window let go. As the saver (--saver) it ends on
 * the first input; in the strip it becomes the saver after SaverMinutes idle, under the panel's
 * conditions, and comes back on input. Args is the command line; Ceiling the highest a swimmer's
 * centre may go at a place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class App : MonoBehaviour
{
    /// The command line, without the program's own path.
    public static IEnumerable<string> Args { get; set; } = Environment.GetCommandLineArgs().Skip(1);

    /// <summary>
    /// The highest centre height at (x, z) for a body reaching reach above its centre: nothing in
    /// the reef hangs over open water (walls and crowns stand on the floor, which FloorAt gives),
    /// so the limit is top, kept no lower than floor.
    /// </summary>
    public static float Ceiling(float x, float z, float floor, float top, float reach) => Mathf.Max(floor, top);

    /// <summary>The exit code that asks the panel to come back.</summary>
    public const int BackToPanel = 10;
    private const float CameraY = -0.15f, CameraBack = 7f;
    /// <summary>The menu's entries run down from MenuTop in rows, in columns as wide as MenuColumn.</summary>
    private const float MenuLeft = 56f, MenuTop = 8f, MenuColumn = 180f, MenuRow = 22f;
    private static readonly Rect IconAt = new Rect(8, 8, 40, 40);

    private ReefSettings settings;
    private StripWindow strip;
    private Camera view;
    private Transform stage;
    private ReefWorld world;
    private Bubbles bubbles;
    private readonly List<DiverBrain> divers = new();
    private System.Random rng;
    private bool saverOnly, covering, placed, menuOpen, letGo;
    private float builtAspect, snapUntil, inputMark;
    private string snapped = "";
    private Vector3 mouseMark;
    private uint lastInput;

    private static readonly DiverLook[] Looks =
    {
        new DiverLook { Suit = Part.Hex("#1F3550"), Panel = Part.Hex("#2E9BB8"), Tank = Part.Hex("#F5C542"), Skin = Part.Hex("#E8B48F"),
                        Mask = Part.Hex("#22282E"), Hair = Part.Hex("#3A2A1E"), Fins = Part.Hex("#F0C020"), Camera = true },
        new DiverLook { Suit = Part.Hex("#2B2B33"), Panel = Part.Hex("#E0603A"), Tank = Part.Hex("#C9CED3"), Skin = Part.Hex("#C68A64"),
                        Mask = Part.Hex("#30363C"), Hair = Part.Hex("#1A1410"), Fins = Part.Hex("#2E9BB8") },
    };

    private bool OnWindows => Application.platform == RuntimePlatform.WindowsPlayer;

    private void Start()
    {
        settings = ReefSettings.Load();
        saverOnly = covering = Args.Contains("--saver");
        Application.runInBackground = true;
        view = new GameObject("Main Camera").AddComponent<Camera>();
        view.transform.SetParent(transform, false);
        view.clearFlags = CameraClearFlags.SolidColor;
        view.backgroundColor = Part.Hex("#0E4F7A");
        stage = new GameObject("Stage").transform;
        stage.SetParent(transform, false);
        if (OnWindows) strip = new StripWindow();
        AudioListener.volume = settings.Volume;
        Build();
        MarkInput();
    }

    /// <summary>The reef at the window's aspect: the strip's own height, or the saver's taller one.</summary>
    private void Build()
    {
        if (world != null) Destroy(world.Root.gameObject);
        divers.Clear();
        float height = covering ? ReefWorld.SaverHeight : ReefWorld.ViewHeight;
        builtAspect = (float)Screen.width / Mathf.Max(1, Screen.height);
        world = new ReefWorld(height * builtAspect, settings.Seed, stage, height, CameraY);
        // The camera sits before the reef, looking along +z, tilted up a little as the view is.
        view.transform.localPosition = new Vector3(0, CameraY, -CameraBack);
        view.transform.localRotation = Quaternion.Euler(-Mathf.PI / 120f * Mathf.Rad2Deg, 0, 0);
        view.fieldOfView = 2f * Mathf.Atan(height / 2f / CameraBack) * Mathf.Rad2Deg;
        rng = new System.Random(settings.Seed);
        bubbles = new Bubbles(world, rng);
        for (int i = 0; i < Looks.Length; i++)
        {
            var start = new Vector3(world.Left + world.Width * (0.3f + 0.4f * i), world.FloorAt(0) + 0.5f, 0.3f);
            var brain = new DiverBrain(world, bubbles, Looks[i], rng, start);
            brain.Snapped += sight => { snapped = "Photo: the " + sight.Kind; snapUntil = Time.time + 4f; };
            divers.Add(brain);
        }
        divers[0].Buddy = divers[1];
        divers[1].Buddy = divers[0];
        if (settings.Surface != "None")
        {
            // The water's surface: a sheet across the top of the view.
            var sheet = Part.Flat(new List<Vector2> { new(world.Left, 0), new(world.Right, 0), new(world.Right, 0.4f), new(world.Left, 0.4f) }, _ => Color.white);
            Mats.Show(sheet.ToMesh("surface"), Mats.Surface(settings.Surface == "Tank", builtAspect), world.Root, "Surface")
                .transform.localPosition = new Vector3(0, world.Height / 2f - 0.2f, -0.5f);
        }
        world.ShowRays(true);
    }

    private void Update()
    {
        float t = Time.time, dt = Time.deltaTime;
        if (strip != null) KeepWindow();
        bool input = Moved();
        // As the panel's saver: not with CAVEDIVE_SAVER=0, over a locked session, while something
        // keeps the screen on (a film) or while a program runs full screen.
        if (!covering && settings.SaverMinutes > 0 && IdleFor() >= settings.SaverMinutes * 60f
            && Environment.GetEnvironmentVariable("CAVEDIVE_SAVER") != "0"
            && (!OnWindows || (!StripWindow.Locked() && !StripWindow.ScreenKeptOn() && !StripWindow.SomethingFullScreen()))) { covering = true; placed = false; Build(); }
        else if (covering && input)
        {
            // Any input ends the saver: the screen saver quits, the strip goes back to its edge.
            if (saverOnly) { Quit(0); return; }
            covering = false;
            placed = false;
            Build();
        }
        if (Input.GetKeyDown(KeyCode.Escape)) { Quit(BackToPanel); return; }
        if (Input.GetKeyDown(KeyCode.Q)) { Quit(0); return; }
        ChangeSettings();
        Press();

        // The world follows the window's shape once it has been placed.
        if (Mathf.Abs((float)Screen.width / Mathf.Max(1, Screen.height) - builtAspect) > builtAspect * 0.05f) Build();

        var breath = settings.Breathing ? Breathing(t) : ((float, float)?)null;
        foreach (var d in divers) d.Step(dt, t, breath);
        world.Step(dt, t, divers.Select(d => d.At).ToList());
        bubbles.Step(dt, t);
    }

    /// <summary>Attaches the strip window until it is found, then places it or covers the screens.</summary>
    private void KeepWindow()
    {
        if (!strip.Ready)
        {
            strip.Attach();
            if (!strip.Ready) return;
        }
        if (!placed)
        {
            if (covering) strip.Cover(); else strip.Place(settings, force: true);
            strip.Reveal();
            strip.Opacity(settings.Opacity / 100f);
            placed = true;
        }
        strip.WatchFullScreen();
        if (covering) strip.KeepCovering(); else strip.Place(settings);
    }

    /// <summary>
    /// A press on the reef: the icon opens or closes the menu, and an open menu takes the press;
    /// otherwise the turtle gets photographed, anywhere else a diver swims there.
    /// </summary>
    private void Press()
    {
        Vector2 at;
        if (strip != null && strip.InWallpaper)
        {
            var (position, _, pressed) = strip.Pointer();
            if (!pressed) return;
            at = position;
        }
        else
        {
            if (!Input.GetMouseButtonDown(0)) return;
            at = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        }
        if (IconAt.Contains(at)) { menuOpen = !menuOpen; return; }
        if (menuOpen)
        {
            // An entry does what it names; a press beside the menu closes it.
            var entries = Menu();
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = MenuEntryAt(i);
                if (entry.Contains(at)) { entries[i].press((at.x - entry.x) / entry.width); return; }
            }
            menuOpen = false;
            return;
        }
        var diver = divers.OrderBy(d => Mathf.Abs(d.At.x - ToWorld(at).x)).First();
        if (world.Turtle.At is Vector3 turtle && (ToScreen(turtle) - at).magnitude < Screen.height * 0.25f && diver.PhotoTurtle()) return;
        diver.GoTo(ToWorld(at));
    }

    /// <summary>A point on the swimmers' plane (z 0) under a screen pixel, y down from the top.</summary>
    private Vector3 ToWorld(Vector2 pixel)
    {
        float middle = CameraY + CameraBack * Mathf.Tan(Mathf.PI / 120f);
        return new Vector3((pixel.x / Screen.width - 0.5f) * world.Width, middle + (0.5f - pixel.y / Screen.height) * world.Height, 0);
    }

    /// <summary>Where a point of the reef shows on the screen, in pixels, y down from the top.</summary>
    private Vector2 ToScreen(Vector3 p)
    {
        float k = (p.z + CameraBack) / CameraBack, middle = CameraY + (p.z + CameraBack) * Mathf.Tan(Mathf.PI / 120f);
        return new Vector2((p.x / (world.Width * k) + 0.5f) * Screen.width, (0.5f - (p.y - middle) / (world.Height * k)) * Screen.height);
    }

    /// <summary>The breathing pattern at time t: the fin's rise and fall, and a count that changes at each out-breath.</summary>
    private (float fin, float exhale) Breathing(float t)
    {
        var b = settings.Pattern;
        float cycle = Cycle(b), s = t % cycle;
        float fin = s < b.In ? s / Mathf.Max(0.01f, b.In)
                  : s < b.In + b.Hold ? 1f
                  : s < b.In + b.Hold + b.Out ? 1f - (s - b.In - b.Hold) / Mathf.Max(0.01f, b.Out) : 0f;
        return (fin, Mathf.Floor((t - b.In - b.Hold) / cycle) + 1);
    }

    private static float Cycle(Breath b) => Mathf.Max(0.5f, b.In + b.Hold + b.Out + b.Rest);

    private string Phase(float t)
    {
        var b = settings.Pattern;
        float s = t % Cycle(b);
        return s < b.In ? "Breathe in" : s < b.In + b.Hold ? "Hold" : s < b.In + b.Hold + b.Out ? "Breathe out" : "Rest";
    }

    /// <summary>The reef's own settings, from the keyboard or the menu's key, saved at once.</summary>
    private void ChangeSettings(KeyCode? pressed = null)
    {
        bool Down(KeyCode key) => pressed == null ? Input.GetKeyDown(key) : pressed == key;
        bool changed = true;
        if (Down(KeyCode.B)) settings.Breathing = !settings.Breathing;
        else if (Down(KeyCode.G)) settings.GuideAt = Next(settings.GuideAt, "Left", "Center", "Right");
        else if (Down(KeyCode.S)) { settings.Surface = Next(settings.Surface, "Ocean", "Tank", "None"); Build(); }
        else if (Down(KeyCode.E)) { settings.Edge = settings.Edge == "Bottom" ? "Top" : "Bottom"; placed = false; }
        else if (Down(KeyCode.W)) { settings.Wallpaper = !settings.Wallpaper; placed = false; }
        else if (Down(KeyCode.R)) { settings.MakeRoom = !settings.MakeRoom; placed = false; }
        else if (Down(KeyCode.M)) settings.Muted = !settings.Muted;
        else if (Down(KeyCode.UpArrow)) settings.SoundLevel = Mathf.Min(100, settings.SoundLevel + 10);
        else if (Down(KeyCode.DownArrow)) settings.SoundLevel = Mathf.Max(0, settings.SoundLevel - 10);
        else if (Down(KeyCode.O)) { settings.Opacity = settings.Opacity >= 100 ? 30 : Mathf.Min(100, settings.Opacity + 10); strip?.Opacity(settings.Opacity / 100f); }
        else changed = false;
        if (!changed) return;
        AudioListener.volume = settings.Volume;
        settings.Save();
    }

    private static string Next(string now, params string[] all) => all[(Array.IndexOf(all, now) + 1) % all.Length];

    private static string OnOff(bool on) => on ? "On" : "Off";

    /// <summary>
    /// The icon's menu: what each entry shows, with the setting's value now, and what a press on
    /// it does, given how far across the entry it landed (0 to 1). The settings do what their keys do.
    /// </summary>
    private List<(string text, Action<float> press)> Menu() => new List<(string, Action<float>)>
    {
        ("Back to Cave Dive", _ => Quit(BackToPanel)),
        ("Quit", _ => Quit(0)),
        ("Breathing: " + OnOff(settings.Breathing), _ => ChangeSettings(KeyCode.B)),
        ("Guide: " + settings.GuideAt, _ => ChangeSettings(KeyCode.G)),
        ("Surface: " + settings.Surface, _ => ChangeSettings(KeyCode.S)),
        ("Edge: " + settings.Edge, _ => ChangeSettings(KeyCode.E)),
        ("Wallpaper: " + OnOff(settings.Wallpaper), _ => ChangeSettings(KeyCode.W)),
        ("Make room: " + OnOff(settings.MakeRoom), _ => ChangeSettings(KeyCode.R)),
        ("Sound: " + (settings.Muted ? "Muted" : "On"), _ => ChangeSettings(KeyCode.M)),
        // The minus stands early in the label and the plus past the value.
        ($"Volume: - {settings.SoundLevel}% +", across => ChangeSettings(across < 0.4f ? KeyCode.DownArrow : KeyCode.UpArrow)),
        ($"Opacity: {settings.Opacity}%", _ => ChangeSettings(KeyCode.O)),
    };

    /// <summary>Where menu entry i lies: down a column as far as the strip's height allows, then the next column.</summary>
    private static Rect MenuEntryAt(int i)
    {
        int rows = Mathf.Max(1, (int)((Screen.height - MenuTop) / MenuRow));
        return new Rect(MenuLeft + i / rows * MenuColumn, MenuTop + i % rows * MenuRow, MenuColumn, MenuRow);
    }

    private void OnGUI()
    {
        float t = Time.time, h = Screen.height;
        GUI.color = Color.white;
        IconMotion.Draw(IconAt, Color.white, t);
        if (menuOpen)
        {
            // The open menu stands in place of the caption, the photo and the guide.
            var entries = Menu();
            for (int i = 0; i < entries.Count; i++) GUI.Label(MenuEntryAt(i), entries[i].text);
            return;
        }
        foreach (var d in divers.Where(d => d.Signing != Diver3D.Signal.None && d.SignShown > 0.5f).Take(1))
        {
            var (name, meaning) = DiverBrain.Meaning(d.Signing);
            GUI.Label(new Rect(56, 8, 600, 40), $"{name}: {meaning}");
        }
        if (settings.Breathing)
        {
            float x = settings.GuideAt == "Left" ? 8 : settings.GuideAt == "Center" ? Screen.width / 2f - 60 : Screen.width - 128;
            GUI.Label(new Rect(x, h - 32, 120, 24), Phase(t));
        }
        if (t < snapUntil) GUI.Label(new Rect(56, 32, 300, 24), snapped);
    }

    /// <summary>Seconds since the last input: the system's on Windows, the player's own elsewhere.</summary>
    private float IdleFor() => OnWindows ? StripWindow.IdleSeconds() : Time.time - inputMark;

    private void MarkInput()
    {
        inputMark = Time.time;
        mouseMark = Input.mousePosition;
        if (OnWindows) lastInput = StripWindow.LastInput();
    }

    /// <summary>Whether any input came since MarkInput.</summary>
    private bool Moved()
    {
        bool any = OnWindows ? StripWindow.LastInput() != lastInput
            : Input.anyKeyDown || (Input.mousePosition - mouseMark).sqrMagnitude > 25f;
        if (!any) return false;
        MarkInput();
        return true;
    }

    /// <summary>Back to the panel (BackToPanel) or quit both (0): the settings saved, the window let go.</summary>
    private void Quit(int code)
    {
        strip?.Leaving(code);
        LetGo();
        Application.Quit(code);
    }

    /// <summary>Unity quits the player: after Quit, or when the panel closes the window as it closes, or at sign-out.</summary>
    private void OnApplicationQuit() => LetGo();

    /// <summary>Saves the settings and lets the window go (the app bar's room given back, the wallpaper left), once.</summary>
    private void LetGo()
    {
        if (letGo) return;
        letGo = true;
        settings.Save();
        strip?.Release();
    }
}
