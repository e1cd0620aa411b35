// Stands in for Unity's engine (Debug, Application, Screen, Input, GUI): what the player
// stand-in (stubs/UnityPlayer) fills in each frame. Nothing is drawn: GUI calls are kept for the
// frame so the player can print the labels. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static bool isFocused { get; internal set; } = true;

        /// <summary>Asks the player to end after this frame with the given exit code.</summary>
        public static void Quit(int exitCode = 0) { QuitCode ??= exitCode; }

        internal static int? QuitCode;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 150;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly bool[] mouseDown = new bool[3];

        /// <summary>In pixels from the screen's bottom-left corner, as in Unity.</summary>
        public static Vector3 mousePosition { get; internal set; }
        public static bool anyKeyDown => down.Count > 0 || Array.IndexOf(mouseDown, true) >= 0;
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && mouseDown[button];

        internal static void NextFrame() { down.Clear(); Array.Clear(mouseDown); }
    }

    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public static class GUI
    {
        /// <summary>What was drawn this frame: labels by their text, textures by their name.</summary>
        internal static readonly List<string> drawn = new List<string>();

        public static Color color { get; set; } = Color.white;

        public static void Label(Rect at, string text) { if (!string.IsNullOrEmpty(text)) drawn.Add(text); }
        public static void DrawTexture(Rect at, Texture image, ScaleMode mode) { if (image != null) drawn.Add("[" + image.name + "]"); }
    }
}

namespace UnityEngine
{
    public static class AudioListener
    {
        /// <summary>The master volume, 0 to 1; nothing is played.</summary>
        public static float volume { get; set; } = 1f;
    }
}
