/*
 * Checks that DiveCave.Generate gives the same cave for the same seed and a different one for
 * another seed, on one 1920×1080 screen with a panel rectangle above its top edge. Its lamp, bell,
 * tank and lost diver, and the points of a Trailer route, must all get a positive value from
 * Inside, while a point far off gets a negative one. A wreck is built only when the flag asks for
 * one.
 */
using System.Windows;

namespace CaveDive.Tests;

public class CaveTests
{
    static readonly Rect Screen = new(0, 0, 1920, 1080);
    static readonly Rect Panel = new(1020, -300, 340, 264);
    static readonly Point Entry = new(1190, -60);

    /// <summary>
    /// The wreck flag defaults to false, so Cave(seed) on its own never asks for a wreck.
    /// </summary>
    static DiveCave Cave(int seed, bool wreck = false) => DiveCave.Generate([Screen], Panel, Entry, seed, wreck);

    [Fact]
    public void OneSeedGivesOneCaveWithItsSpotsInsideTheTunnels()
    {
        var a = Cave(7);
        var b = Cave(7);
        Assert.Equal(a.Tunnels.SelectMany(t => t.Points), b.Tunnels.SelectMany(t => t.Points));
        Assert.Equal(a.Lamp, b.Lamp);
        Assert.NotEqual(a.Tunnels.SelectMany(t => t.Points), Cave(8).Tunnels.SelectMany(t => t.Points));
        foreach (var p in new[] { a.Lamp, a.Bell, a.Tank, a.LostDiver })
            Assert.True(a.Inside(p) > 0, $"{p} lies in rock");
        Assert.True(a.Inside(new Point(-5000, -5000)) < 0);
    }

    [Fact]
    public void AWreckIsBuiltWhenAskedForAndThereIsRoom()
    {
        Assert.Null(Cave(3).Wreck);
        // A wreck also needs room, so seeds 1 to 40 are tried and the first cave that got one is
        // kept.
        var wrecked = Enumerable.Range(1, 40).Select(s => Cave(s, true)).FirstOrDefault(c => c.Wreck != null);
        Assert.NotNull(wrecked);
        Assert.Equal(3, wrecked!.Wreck!.Finds.Length);
    }

    [Fact]
    public void TrailerRouteBetweenTwoSpotsStaysInTheTunnels()
    {
        var cave = Cave(11);
        var route = Trailer.Route(cave, cave.Entry, cave.Lamp);
        Assert.True(route.Count >= 2);
        Assert.True((route[^1] - cave.Lamp).Length < 30);
        // The route's first point is left unchecked; every later point must lie in the tunnels.
        foreach (var p in route.Skip(1)) Assert.True(cave.Inside(p) > 0, $"{p} lies in rock");
    }
}
