/*
 * Describes a placed wreck with its hull outline and walls in the wreck's own coordinates, maps
 * them into the cave by mirroring, rotating and moving, and tests points against the hull polygon.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using BravoTra.Diagnostics;

namespace CaveDive;

// Where a wreck lies in the cave and the shape of its hull.
internal sealed record WreckLayout(
    Point Origin, double Tilt, bool Flip, double Length, double Height, double Deck,
    WreckLayout.Wall[] Walls, Point[] Hull, Point[] Finds, string Name, int Year, double Path)
{
    public const double HalfThickness = 3.0;

    // A wall of the wreck, from one point to another.
    public sealed record Wall(Point A, Point B);

    // Where a point in the wreck's own coordinates lands in the cave: mirrored along x
    // when `Flip` is set, rotated `Tilt` degrees and moved to `Origin`.
    public Point ToWorld(double x, double y) => ToWorld(Origin, Tilt, Flip, x, y);

    // The same transform for callers that hold the values rather than a layout.
    public static Point ToWorld(Point origin, double tilt, bool flip, double x, double y)
    {
        // Mirroring comes before rotation: with Tilt 90 and origin (0,0), the point (1,0) lands at
        // about (0,1) unflipped and at about (0,-1) flipped.
        if (flip)
        {
            x = -x;
        }

        var a = tilt * Math.PI / 180;
        var c = Math.Cos(a);
        var s = Math.Sin(a);

        return new Point(origin.X + x * c - y * s, origin.Y + x * s + y * c);
    }

    // Whether a point lies inside the hull outline, by the even-odd rule.
    public bool InHull(Point p)
    {
        var inside = false;

        // Each edge runs from the previous vertex to this one, wrapping to the last vertex when i
        // is 0; an empty Hull gives false.
        for (var i = 0; i < Hull.Length; ++i)
        {
            var a = Hull[i];
            var b = Hull[(i + Hull.Length - 1) % Hull.Length];

            // The first test keeps only edges that straddle the point's height, which also skips
            // horizontal edges so the division never meets zero; the second asks whether the edge
            // crosses to the right of the point.
            if (((a.Y > p.Y) != (b.Y > p.Y)) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }
}
