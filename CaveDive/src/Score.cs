/*
 * Computes a dive's target in seconds, rounded up to a multiple of 5. It then gives an unfinished
 * dive 0 stars and a finished one 1, plus one each for keeping a third of the air and for beating
 * the target.
 */
namespace CaveDive;

/// <summary>
/// What a run is scored against. Pure, so testable.
/// </summary>
internal static class Score
{
    public const double ThirdOfAir = 100.0 / 3;
    public const double Slack = 2.0;

    public static double Target(double path, double cruise, double back)
        => Math.Ceiling(((path / cruise + path / (cruise * Math.Max(0.1, back))) * Slack + 6) / 5) * 5;

    public static int Stars(bool done, double airLeft, double seconds, double target)
        => done ? 1 + (airLeft >= ThirdOfAir ? 1 : 0) + (seconds <= target ? 1 : 0) : 0;
}
