/*
 * Builds a randomly shaped shipwreck, words for its finds, and small WPF drawings of the finds, a
 * net bag and a menu icon. Build lays out the hull, deck, cabin and bulkheads in local
 * coordinates. Seg cuts each wall around its doorways and portholes, and every point passes
 * through WreckLayout.ToWorld with one tilt and mirror before it is stored. Build draws from rng
 * in a fixed order: tilt, flip, porthole choice, porthole position, two doorways, name, year.
 * Reordering these draws changes the wreck a given seed produces.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CaveDive;

/// <summary>
/// The wreck that holds the finds, the words for those finds, and the little shapes of them all.
/// </summary>
static class Wrecks
{
    /// <summary>
    /// Build picks one of these names uniformly with rng.Next(Names.Length).
    /// </summary>
    static readonly string[] Names = { "Marigold", "Albatross", "Morning Star",
        "Kestrel", "Juniper", "Halcyon", "Wren", "Bonaventure", "Lark", "Calliope",
        "Fair Wind", "Osprey", "Good Hope", "Nightingale", "Golden Plover",
        "Sea Swallow", "Clementine", "Pelican", "Silver Fern", "Evening Tide" };

    /// <summary>
    /// Any value other than Bell or Compass falls through to the spyglass, as in every switch
    /// below.
    /// </summary>
    public static string Name(WreckFind f) => f switch
    {
        WreckFind.Bell => "the ship's bell",
        WreckFind.Compass => "the compass",
        _ => "the spyglass"
    };

    /// <summary>"the bell, the compass and the spyglass", given which were read.</summary>
    public static string List(IEnumerable<WreckFind> finds, bool capital = false)
    {
        var parts = finds.Select(f => f switch
        {
            WreckFind.Bell => "the bell",
            WreckFind.Compass => "the compass",
            _ => "the spyglass"
        }).ToList();
        // Three finds give "the bell, the compass and the spyglass", two give "the bell and the
        // spyglass", and none gives an empty string.
        var s = parts.Count switch
        {
            0 => "",
            1 => parts[0],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1]
        };
        // Only the first character is raised, and the length check keeps an empty list from being
        // indexed.
        return capital && s.Length > 0 ? char.ToUpper(s[0]) + s[1..] : s;
    }

    /// <summary>"Bell and spyglass", without the "the"—for a heading.</summary>
    public static string Short(IEnumerable<WreckFind> finds)
    {
        // The words come from the enum member names, lowercased, so Bell becomes "bell".
        var parts = finds.Select(f => f.ToString().ToLowerInvariant()).ToList();
        // Only exactly two finds get "and"; three are joined by commas alone, as "Bell, compass,
        // spyglass", and one stands by itself.
        var s = parts.Count == 2 ? parts[0] + " and " + parts[1] : string.Join(", ", parts);
        return s.Length > 0 ? char.ToUpper(s[0]) + s[1..] : s;
    }

    /// <summary>
    /// Only the bell message draws on the wreck, showing its name in capitals and its year.
    /// </summary>
    public static string Found(WreckFind f, WreckLayout wreck) => f switch
    {
        WreckFind.Bell => $"The ship's bell! Cast on it: {wreck.Name.ToUpperInvariant()} {wreck.Year}",
        WreckFind.Compass => "The captain's brass compass, still pointing north",
        _ => "A spyglass, its lenses still whole"
    };

    /// <summary>
    /// The wreck at <paramref name="at"/>: a hull, a deck with portholes and two bulkheads
    /// with doorways, tilted a little and sometimes mirrored, with a random name and year.
    /// </summary>
    public static WreckLayout Build(Point at, double width, double deck,
        double pathToHall, Random rng)
    {
        // f is the hull length, 6% longer than width; sh is the depth of the hull, capped by the
        // space left beside the deck. For width 400 and deck 100, 144 is capped to 400/2 − 100 −
        // 10 = 90.
        double f = width * 1.06, sh = Math.Min(width * 0.36, width / 2 - deck - 10);
        // The hull is centred on x = 0, with the cabin's left wall 30% in from the left end and
        // its right wall 34% in from the right end. For f = 424 these are −84.8 and 67.84.
        double d = deck, l = -f / 2, r = f / 2, lTop = l + 0.30 * f, rTop = r - 0.34 * f;
        // With d = 100 and sh = 90, sideBot is 73 and stair, the bottom of the hull, is 190.
        double sideBot = d - 0.30 * sh, stair = d + sh;

        // tilt is uniform between −7 and 7, and the wreck is mirrored half the time.
        double tilt = (rng.NextDouble() - 0.5) * 14, flip = rng.NextDouble() < 0.5 ? -1 : 1;
        // Walls, outline and bag points all go through this one mapping, so they share the same
        // tilt and mirror.
        Point W(double x, double y) => WreckLayout.ToWorld(at, tilt, flip < 0, x, y);
        var walls = new List<WreckLayout.Wall>();
        // Each gap is a centre, as a fraction along the wall, and a length in the same units as
        // the coordinates.
        void Seg(double ax, double ay, double bx, double by, params (double at, double span)[] gaps)
        {
            // The length turns each gap's size into a fraction of the wall.
            double len = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));   // where doors and portholes cut a wall
            double from = 0;
            // Gaps are taken in order along the wall so that from only moves forward.
            foreach (var (gatAt, gapLen) in gaps.OrderBy(g => g.at))
            {
                // On a 200-long wall, a gap of 44 at 0.5 spans 0.39 to 0.61; ends are clamped to
                // the wall.
                double s = Math.Max(0, gatAt - gapLen / 2 / len),
                    e = Math.Min(1, gatAt + gapLen / 2 / len);
                // A piece is added only when some wall is left before the gap, so a gap at an end
                // leaves no empty wall.
                if (s > from) walls.Add(new WreckLayout.Wall(W(ax + (bx - ax) * from, ay + (by - ay) * from),
                    W(ax + (bx - ax) * s, ay + (by - ay) * s)));
                from = e;
            }
            // With no gaps, the whole wall becomes a single segment.
            if (from < 1) walls.Add(new WreckLayout.Wall(W(ax + (bx - ax) * from, ay + (by - ay) * from), W(bx, by)));
        }

        // The hull, end to end.
        var side = new[] { (l, d), (l + 0.06 * f, d + 0.45 * sh), (l + 0.16 * f, d + 0.85 * sh),
            (l + 0.28 * f, stair), (r - 0.2 * f, stair), (r - 0.06 * f, d + 0.75 * sh),
            (r, d + 0.2 * sh), (r, sideBot) };
        // Eight outline points give seven solid walls, with no gaps.
        for (int i = 0; i + 1 < side.Length; i++)
            Seg(side[i].Item1, side[i].Item2, side[i + 1].Item1, side[i + 1].Item2);
        // 2 shuts the right deck porthole, 1 the cabin porthole and 0 the left one; −1 keeps all
        // three.
        int view = rng.NextDouble() < 0.5 ? rng.Next(3) : -1;   // sometimes one porthole stays shut
        // Only the cabin porthole moves, anywhere from 0.35 to 0.65 along its wall.
        double viewAt = 0.5 + (rng.NextDouble() - 0.5) * 0.3;

        // The deck and the raised cabin, with their portholes.
        Seg(r, sideBot, rTop, sideBot, view == 2 ? Array.Empty<(double, double)>() : new[] { (0.5, 44.0) });
        // The cabin's right wall, from deck height down to d, has no opening.
        Seg(rTop, sideBot, rTop, d);
        Seg(rTop, d, lTop, d, view == 1 ? Array.Empty<(double, double)>() : new[] { (viewAt, 44.0) });
        Seg(lTop, d, l, d, view == 0 ? Array.Empty<(double, double)>() : new[] { (0.5, 44.0) });

        // The bulkheads down to the bottom, each with a doorway somewhere along it.
        Seg(lTop, d, lTop, stair, (0.35 + rng.NextDouble() * 0.4, 42));
        // Like the left bulkhead, this one gets a 42-wide doorway centred 35% to 75% along its
        // length, drawn from its own random value.
        Seg(rTop, d, rTop, stair, (0.35 + rng.NextDouble() * 0.4, 42));

        // The three spots where the finds lie: one in the left hold, one low and one near deck
        // height in the right part.
        var bag = new[] { W(l + 0.17 * f, d + 0.5 * sh), W(rTop + 0.32 * (r - rTop), d + 0.55 * sh), W(rTop + 0.68 * (r - rTop), d - 0.02 * sh) };
        // The outline is the hull points plus the cabin's two right corners. The year runs from
        // 1690 to 1869. The last argument lengthens the path by 1.1 × f.
        return new WreckLayout(at, tilt, flip < 0, f, sh, d, walls.ToArray(),
            side.Select(p => W(p.Item1, p.Item2)).Concat(new[] { W(rTop, sideBot), W(rTop, d) }).ToArray(),
            bag, Names[rng.Next(Names.Length)], 1690 + rng.Next(180),
            pathToHall + f * 1.1);
    }

    /// <summary>One of the finds, drawn small, with a glow behind it if asked.</summary>
    public static Canvas Shape(WreckFind f, bool glow = true)
    {
        // Clicks pass through the drawing. Every part is placed around (0,0), so the canvas origin
        // is the centre of the find.
        var c = new Canvas { IsHitTestVisible = false };
        // A negative half-size margin centres the glow on the origin.
        if (glow) c.Children.Add(new System.Windows.Shapes.Ellipse { Width = 58, Height = 58,
            Fill = Art.Glow(Color.FromRgb(255, 210, 122), 85), Margin = new Thickness(-29, -29, 0, 0) });
        switch (f)
        {
            case WreckFind.Bell:   // a ship's bell hanging by its yoke
                c.Children.Add(Art.Shape("M -3,-13 L 3,-13 L 3,-10 L -3,-10 Z", Art.B("#FF8C6512")));
                c.Children.Add(Art.Shape("M -10,9 C -10,-2 -8,-10 0,-10 C 8,-10 10,-2 10,9 L 12,11 L -12,11 Z",
                    Art.B("#FFD9A441"), Art.B("#FF7A5410"), 1.2));
                c.Children.Add(Art.Shape("M -6,-4 C -5,-7 -3,-8 -1,-8", null, Art.B("#C0FFF1C4"), 1.6));
                // Centred across, and hung just under the bell's lip at y = 11.
                c.Children.Add(new System.Windows.Shapes.Ellipse { Width = 5, Height = 5, Fill = Art.B("#FF7A5410"),
                    Margin = new Thickness(-2.5, 10, 0, 0) });   // the clapper
                break;
            case WreckFind.Compass:   // the brass box of it, needle north
                c.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 26, Height = 26, Fill = Art.B("#FFB8862E"), Stroke = Art.B("#FF6E4A12"),
                    StrokeThickness = 1.2, Margin = new Thickness(-13, -13, 0, 0)
                });
                c.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 19, Height = 19, Fill = Art.B("#FFF5EEDC"), Margin = new Thickness(-9.5, -9.5, 0, 0)
                });
                c.Children.Add(Art.Shape("M 0,-8 L 2.6,0 L -2.6,0 Z", Art.B("#FFC2412B")));
                c.Children.Add(Art.Shape("M 0,8 L 2.6,0 L -2.6,0 Z", Art.B("#FF46525C")));
                c.Children.Add(new System.Windows.Shapes.Ellipse { Width = 3, Height = 3, Fill = Art.B("#FF6E4A12"),
                    Margin = new Thickness(-1.5, -1.5, 0, 0) });
                break;
            default:   // a spyglass, tilted a little
                // The spyglass sits in its own canvas, so the rotation turns it and not the glow.
                var s = new Canvas { RenderTransform = new RotateTransform(-18) };
                s.Children.Add(Art.Shape("M -14,-3 L 4,-4 L 4,4 L -14,3 Z", Art.B("#FF8A5A2B"), Art.B("#FF4E3018"), 1));
                s.Children.Add(Art.Shape("M 4,-5 L 14,-5.5 L 14,5.5 L 4,5 Z", Art.B("#FFD9A441"), Art.B("#FF7A5410"), 1));
                s.Children.Add(Art.Shape("M -10,-3.4 L -10,3.4 M -2,-3.8 L -2,3.8", null, Art.B("#FFD9A441"), 1.6));
                s.Children.Add(new System.Windows.Shapes.Ellipse { Width = 3, Height = 9, Fill = Art.B("#FFBFE3F5"),
                    Margin = new Thickness(13, -4.5, 0, 0) });
                c.Children.Add(s);
                break;
        }
        return c;
    }

    /// <summary>A net bag to carry the finds in.</summary>
    public static Canvas Bag()
    {
        // Drawn around (0,0) like the finds, and ignores clicks.
        var c = new Canvas { IsHitTestVisible = false };
        c.Children.Add(Art.Shape("M -9,-4 L 9,-4 L 11,9 Q 0,14 -11,9 Z", Art.B("#C02E3A40"), Art.B("#FFF2B233"), 1.4));
        c.Children.Add(Art.Shape("M -9,1 L 10,1 M -10,6 L 11,6 M -4,-4 L -6,11 M 3,-4 L 4,12", null, Art.B("#A0F2B233"), 0.9));
        c.Children.Add(Art.Shape("M -9,-4 L 9,-4", null, Art.B("#FF9AA3A8"), 2.2));   // the cord she's tied with
        return c;
    }

    /// <summary>An icon for the menu: a sailing boat on a wave.</summary>
    public static FrameworkElement Icon()
    {
        // Unlike the other drawings, the icon has a fixed 32 by 32 size, with its coordinates
        // inside that box, so a menu can lay it out.
        var c = new Canvas { Width = 32, Height = 32 };
        c.Children.Add(Art.Shape("M 3,19 L 29,19 L 25,27 L 7,27 Z", Art.B("#FF6B4526"), Art.B("#FF3E2814"), 1));
        c.Children.Add(Art.Shape("M 15,4 L 15,19", null, Art.B("#FF3E2814"), 1.8));
        c.Children.Add(Art.Shape("M 16,5 L 25,16 L 16,16 Z", Art.B("#FFF8F1E0"), Art.B("#FF9A8A74"), 0.8));
        c.Children.Add(Art.Shape("M 14,7 L 7,16 L 14,16 Z", Art.B("#FFEDE3CC"), Art.B("#FF9A8A74"), 0.8));
        c.Children.Add(Art.Shape("M 2,28 Q 9,25 16,28 T 30,28", null, Art.B("#FF4FA8D8"), 1.6));
        return c;
    }
}
