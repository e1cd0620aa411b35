/*
 * The animation clock: running seconds since the game started, unless Fixed pins it (the trailer
 * sets it for each frame it renders).
 */
using System.Diagnostics;

namespace CaveDive;

internal static class GameClock
{
    static readonly Stopwatch Running = Stopwatch.StartNew();

    /// <summary>When set, the time Seconds gives; null lets the clock run.</summary>
    public static double? Fixed { get; set; }

    public static double Seconds => Fixed ?? Running.Elapsed.TotalSeconds;
}
