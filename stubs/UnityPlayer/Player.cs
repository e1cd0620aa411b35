// Stands in for Unity's player, and plays its part only: it creates a GameObject with the reef's
// App, calls Start, then Update and OnGUI each frame at a fixed frame time with Time advanced,
// until Application.Quit or the given number of seconds, then OnApplicationQuit as Unity does.
// Input comes as lines: "click X Y" (pixels from the top left), "key NAME" (a KeyCode name) and
// "wait SECONDS". It prints what Debug.Log and GUI labels show when they change, and returns
// Application.Quit's code.
using System.Reflection;
using UnityEngine;

namespace UnityPlayer;

public static class Player
{
    const float FrameTime = 1f / 30f;

    /// <summary>The script the last run played, with its objects under it.</summary>
    public static MonoBehaviour Running { get; private set; }

    /// <summary>
    /// Options: --seconds N (how long to run; default 10), --screen WxH (default 1920x150); the
    /// remaining arguments are the reef's command line.
    /// </summary>
    public static int Run(string[] args, TextReader input, TextWriter output)
    {
        var rest = new List<string>(args);
        string Take(string name, string fallback)
        {
            int i = rest.IndexOf(name);
            if (i < 0 || i + 1 >= rest.Count) return fallback;
            var value = rest[i + 1];
            rest.RemoveRange(i, 2);
            return value;
        }
        float seconds = float.Parse(Take("--seconds", "10"), System.Globalization.CultureInfo.InvariantCulture);
        var size = Take("--screen", "1920x150").Split('x');
        Screen.width = int.Parse(size[0]);
        Screen.height = int.Parse(size[1]);
        App.Args = rest;
        Application.QuitCode = null;
        Time.time = 0;
        Time.frameCount = 0;

        var lines = new Queue<string>();
        var reader = new Thread(() => { while (input.ReadLine() is { } line) lock (lines) lines.Enqueue(line); }) { IsBackground = true };
        reader.Start();

        // Each run is a fresh scene: the last one's objects go.
        if (Running != null) UnityEngine.Object.Destroy(Running.gameObject);
        var app = new GameObject("App").AddComponent<App>();
        Running = app;
        Call(app, "Awake");
        Call(app, "Start");
        var shown = new HashSet<string>();
        float waitUntil = 0;
        while (Application.QuitCode == null && Time.time < seconds)
        {
            Input.NextFrame();
            Feed(lines, ref waitUntil, output);
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            Time.frameCount++;
            Call(app, "Update");
            GUI.drawn.Clear();
            Call(app, "OnGUI");
            foreach (var label in GUI.drawn.Where(l => !l.StartsWith("[") && !shown.Contains(l))) output.WriteLine($"[{Time.time:0.00}] {label}");
            shown = new HashSet<string>(GUI.drawn);
            // The first frames wait a moment, so the input reader can queue what is already there.
            if (Time.frameCount < 3) Thread.Sleep(20);
        }
        Call(app, "OnApplicationQuit");
        var code = Application.QuitCode ?? 0;
        output.WriteLine($"[{Time.time:0.00}] exit {code}");
        return code;
    }

    /// <summary>Applies the queued input lines up to the next wait.</summary>
    static void Feed(Queue<string> lines, ref float waitUntil, TextWriter output)
    {
        if (Time.time < waitUntil) return;
        while (true)
        {
            string line;
            lock (lines) { if (lines.Count == 0) return; line = lines.Dequeue(); }
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            switch (words[0])
            {
                case "click" when words.Length == 3:
                    Input.mousePosition = new Vector3(float.Parse(words[1]), Screen.height - float.Parse(words[2]), 0);
                    Input.mouseDown[0] = true;
                    break;
                case "key" when words.Length == 2 && Enum.TryParse<KeyCode>(words[1], true, out var key):
                    Input.down.Add(key);
                    break;
                case "wait" when words.Length == 2:
                    waitUntil = Time.time + float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture);
                    return;
                default:
                    output.WriteLine($"Not understood: {line}");
                    break;
            }
        }
    }

    static void Call(MonoBehaviour script, string message) =>
        script.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(script, null);
}
