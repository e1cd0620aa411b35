/*
 * Draws the layered app icon with IMGUI at a given rect and time. Textures load once on first use;
 * without the mask nothing is drawn, and the bubble and snorkel layers are optional. The bubble
 * puff runs twice per three-second loop while the mask heaves once, and both stop at their
 * zero-time pose when the system animation setting is off.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

/// The app mark drawn in layers with IMGUI: a mask that bobs gently with a snorkel on
/// top, and bubbles that rise from it now and then.
public static class IconMotion
{
    private const float Loop = 3f;
    /// <summary>
    /// Positions and sizes are fractions of the icon side, given in 1024ths.
    /// </summary>
    private const float BubblesX = 880f / 1024f;
    private static readonly float BubblesY = (170f + 163.84f * (1f - Mathf.Pow(0.64705884f, 3f))) / 1024f;
    private const float BubblesSide = 300f / 1024f;
    private const float Rise = 0.16f;
    private const float Phase = 0.3f;
    private static Texture2D bubbles, mask, snorkel;
    private static bool loaded, still;

    public static void Draw(Rect at, Color tint, float seconds)
    {
        if (!loaded)
        {
            // Set before loading, so missing textures are not looked up again on later calls.
            loaded = true;
            bubbles = Resources.Load<Texture2D>("IconLayers/bubbles");
            mask = Resources.Load<Texture2D>("IconLayers/mask");
            snorkel = Resources.Load<Texture2D>("IconLayers/snorkel");
            still = !AnimationsOn();
        }
        if (mask == null) return;
        if (still) seconds = 0f;

        float s = at.width;
        var colour = GUI.color;
        // Bubbles grow as they form, rise and fade out again.
        float u = Frac(2f * seconds / Loop - (1f - Phase));
        float burst = Window(u, 0f, 0.12f);
        float rise = 1f - Mathf.Pow(1f - Window(u, 0f, 0.85f), 3f);
        float grow = 1f - Mathf.Pow(1f - burst, 3f);
        // Full until u reaches 0.55, gone by 0.85 and until the next cycle begins.
        float visible = burst * (1 - Window(u, 0.55f, 0.85f));
        if (bubbles != null && visible > 0)
        {
            float bubble = s * BubblesSide * grow;
            var bubblesAt = new Vector2(at.x + s * BubblesX, at.y + s * (BubblesY - Rise * rise));
            GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * visible);
            GUI.DrawTexture(new Rect(bubblesAt.x - bubble / 2, bubblesAt.y - bubble / 2, bubble, bubble),
                            bubbles, ScaleMode.StretchToFill);
        }

        // Peak heave is 1.68% of the side, about 4.3 px on a 256 px icon.
        float heave = s * 0.14f * 0.12f * Mathf.Sin(2f * Mathf.PI * Frac(seconds / Loop));
        var icon = new Rect(at.x, at.y + heave, s, s);
        GUI.color = tint;
        GUI.DrawTexture(icon, mask, ScaleMode.StretchToFill);
        if (snorkel != null) GUI.DrawTexture(icon, snorkel, ScaleMode.StretchToFill);
        // Restores the caller's GUI colour changed above.
        GUI.color = colour;
    }

    /// How far u is through the stretch from start to end, clamped to 0..1.
    private static float Window(float u, float start, float end) =>
        Mathf.Clamp01((u - start) / (end - start));

    private static float Frac(float x) => x - Mathf.Floor(x);

    /// Follows Windows' client-area animation setting, so the icon stays still when it is off.
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
    private static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint flags);

    private static bool AnimationsOn()
    {
        // A failed call counts as animations on, and so does any exception from the call.
        try { return !SystemParametersInfo(0x1042, 0, out var on, 0) || on; }
        catch (Exception) { return true; }
    }
}
