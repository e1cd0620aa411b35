/*
 * Maps each Treasure value to its display name, its found and surfaced messages and a weight,
 * draws it as a WPF vector glyph, and supplies HUD icons for dive missions. Of and Pick are pure
 * lookups: Pick chooses the next treasure and Of supplies its text. Shape builds a fresh Canvas on
 * every call, so each caller owns its own element tree. Shape draws around (0,0) from path data
 * strings and ellipses, and each child added later paints over the ones before it. Icon reuses
 * Shape without the halo and scales a 32 by 32 canvas down to 17 pixels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CaveDive;

/// <summary>
/// Random treasure collectibles.
/// </summary>
static class Treasures
{
    /// <summary>
    /// Name already carries its article, as in "the chest", so it can be used mid-sentence as is.
    /// </summary>
    public sealed record Info(string Name, string Found, string Up, double Weight);

    /// <summary>
    /// The discard arm covers Treasure.Ammonite and any other value, so an unlisted member falls
    /// back to the ammonite text rather than throwing.
    /// </summary>
    public static Info Of(Treasure t) => t switch
    {
        Treasure.Chest => new("the chest", "A sunken chest! It's heavy, so take it slow", "The chest is up!", 0.65),
        Treasure.Lamp => new("the lamp", "An old brass lamp! Now get it to the surface", "The lamp is up!", 0.72),
        Treasure.Gems => new("the gemstones", "Gemstones, glittering in your light!", "The gemstones are up!", 0.85),
        Treasure.CavePearls => new("the cave pearls", "Cave pearls! Stones the dripping water polished round", "The cave pearls are up!", 0.95),
        Treasure.SharkTooth => new("the tooth", "A megalodon tooth! From a giant shark, millions of years ago", "The megalodon tooth is up!", 0.9),
        Treasure.ClayJar => new("the clay jar", "An old clay jar, hundreds of years old", "The clay jar is up!", 0.8),
        Treasure.GoldCoins => new("the gold coins", "Gold coins! Someone lost these long ago", "The gold coins are up!", 0.8),
        _ => new("the ammonite", "An ammonite: a sea creature turned to stone", "The ammonite is up!", 0.85),
    };

    /// <summary>
    /// Choices are uniform over the remaining values: if the enum has n members and last is set,
    /// each of the other n−1 has chance 1/(n−1); with last null each of the n has 1/n.
    /// </summary>
    public static Treasure Pick(Treasure? last)
    {
        // The comparison lifts to Treasure?, so a null last never equals any member and every
        // value stays in.
        var opts = Enum.GetValues<Treasure>().Where(t => t != last).ToArray();
        // Next(n) returns 0 to n−1, so the index stays within opts.
        return opts[Random.Shared.Next(opts.Length)];
    }

    /// <summary>
    /// The treasure as a Canvas, centered on (0,0). <paramref name="glow"/> is the
    /// soft halo a floating find shows; pass false at icon size.
    /// </summary>
    public static Canvas Shape(Treasure t, bool glow = true)
    {
        // Hit testing is off, so the glyph never intercepts mouse input meant for elements beneath
        // it.
        var glyph = new Canvas { IsHitTestVisible = false };
        if (glow)
        {
            // The halo tint follows the material: violet for gems, near white for pearls, pale
            // bone for the tooth, jar and ammonite, and warm gold for everything else.
            var halo = t switch
            {
                Treasure.Gems => Color.FromRgb(0xC8, 0xA8, 0xFF),
                Treasure.CavePearls => Color.FromRgb(0xF0, 0xF0, 0xFF),
                Treasure.SharkTooth or Treasure.ClayJar or Treasure.Ammonite
                    => Color.FromRgb(0xF0, 0xD8, 0xB0),
                _ => Color.FromRgb(0xFF, 0xD2, 0x7A),
            };
            // The 58 by 58 ellipse is shifted 29 left and 32 up, so its centre lands at (0,-3),
            // slightly above the origin where most of the art sits.
            glyph.Children.Add(new Ellipse { Width = 58, Height = 58, Fill = Art.Glow(halo, 85), Margin = new Thickness(-29, -32, 0, 0) });
        }

        // Only the lamp's highlight stroke uses this brush.
        var shine = Art.B("#C0FFF6D8");

        switch (t)
        {
            case Treasure.Chest:
                // Chest layers go body, domed lid, brass straps, lid seam, lock plate and keyhole,
                // two coins peeking at the seam, then a highlight; reordering them changes what
                // covers what.
                glyph.Children.Add(Art.Shape("M -13,-4 L 13,-4 L 13,7 L -13,7 Z", Art.B("#FF8A5A2B"), Art.B("#FF4E3018"), 1));
                glyph.Children.Add(Art.Shape("M -13,-4 L -13,-9 Q 0,-16 13,-9 L 13,-4 Z", Art.B("#FFA06C37"), Art.B("#FF4E3018"), 1));
                glyph.Children.Add(Art.Shape("M -8,-12 L -8,7 M 8,-12 L 8,7", null, Art.B("#FFD9A441"), 2));
                glyph.Children.Add(Art.Shape("M -13,-4 L 13,-4", null, Art.B("#FFD9A441"), 1.6));
                glyph.Children.Add(Art.Shape("M -2.6,-7 L 2.6,-7 L 2.6,0 L -2.6,0 Z", Art.B("#FFE2B04A"), Art.B("#FF8A6A2B"), 0.8));
                glyph.Children.Add(Art.Shape("M 0,-5 L 0,-2.5", null, Art.B("#FF3A2A14"), 1.2));
                glyph.Children.Add(new Path { Data = new EllipseGeometry(new Point(-4.5, -4.6), 2.4, 1.1), Fill = Art.B("#FFF2C94A") });
                glyph.Children.Add(new Path { Data = new EllipseGeometry(new Point(4.8, -4.4), 2.2, 1.0), Fill = Art.B("#FFF2C94A") });
                glyph.Children.Add(Art.Shape("M -10,-10 Q -4,-13.5 3,-13", null, Art.B("#60FFE8C0"), 1.1));
                break;
            case Treasure.Lamp:
                glyph.Children.Add(Art.Shape("M -10,4 Q -12,-8 0,-8 Q 12,-8 10,4 Z", Art.B("#FFD9A441"), Art.B("#FF8A6A2B"), 1));
                glyph.Children.Add(Art.Shape("M 9,-2 Q 16,-4 19,-9", null, Art.B("#FFD9A441"), 2.5));
                glyph.Children.Add(Art.Shape("M -10,-3 Q -17,-3 -15,3", null, Art.B("#FFB8862E"), 2));
                glyph.Children.Add(Art.Shape("M -4,-9 L 0,-13 L 4,-9", Art.B("#FFB8862E"), null, 0));
                glyph.Children.Add(Art.Shape("M -5,-4 Q -2,-6 1,-5", null, shine, 1.2));
                break;
            case Treasure.Gems:
                glyph.Children.Add(Art.Shape("M -14,6 Q -14,0 -6,1 L 8,0 Q 15,1 14,6 Z", Art.B("#FF5A5650"), Art.B("#FF3A3632"), 0.8));
                Crystal(glyph, -7, 2, -16, 4.2, "#FF9B6BD6", "#FFC9A8F2");
                Crystal(glyph, 1, 1, -12, 3.8, "#FF3FAF7F", "#FF8EE0B8");
                Crystal(glyph, 8, 2, -8, 3.4, "#FF4F98E0", "#FFA8D4FA");
                Crystal(glyph, -1, 2, -6, 2.6, "#FFD65A7A", "#FFF2A8BC");
                break;
            case Treasure.CavePearls:
                glyph.Children.Add(Art.Shape("M -14,0 Q -13,7 0,7 Q 13,7 14,0 Q 0,4 -14,0 Z", Art.B("#FFB8AA92"), Art.B("#FF7E725E"), 0.8));
                // Each tuple is a pearl centre and radius; a gradient origin of (0.35,0.3) puts
                // each pearl's bright spot up and to the left, like the highlights on the other
                // glyphs.
                foreach (var (x, y, r) in new[] { (-7.5, -1.5, 3.4), (-1.5, -3.2, 3.8), (5.0, -1.8, 3.2), (-4.0, 1.0, 2.8), (2.5, 1.2, 3.0), (9.0, 0.4, 2.4) })
                    glyph.Children.Add(new Path
                    {
                        Data = new EllipseGeometry(new Point(x, y), r, r),
                        Fill = new RadialGradientBrush(Color.FromRgb(0xFF, 0xFC, 0xF2), Color.FromRgb(0xD8, 0xCF, 0xBE)) { GradientOrigin = new Point(0.35, 0.3) },
                        Stroke = Art.B("#80998E7A"),
                        StrokeThickness = 0.5,
                    });
                break;
            case Treasure.SharkTooth:
                // At angle 90 the gradient runs top to bottom, so the lighter grey sits at the tip
                // and the darker grey at the root.
                glyph.Children.Add(Art.Shape("M -13,2 Q -6,-4 -1,-16 Q 0,-17.5 1,-16 Q 6,-4 13,2 Q 0,-1 -13,2 Z",
                    new LinearGradientBrush(Color.FromRgb(0x6A, 0x70, 0x76), Color.FromRgb(0x3A, 0x3E, 0x42), 90), Art.B("#FF2A2C2E"), 0.8));
                glyph.Children.Add(Art.Shape("M -13,2 Q 0,-1 13,2 L 12,6 Q 6,5 0,8.5 Q -6,5 -12,6 Z", Art.B("#FF8A7660"), Art.B("#FF5A4A3A"), 0.8));
                // These zigzags trace the serrated edges, and the next line mirrors them in x.
                glyph.Children.Add(Art.Shape("M -11,0.5 L -10,-0.5 L -9.6,-1.6 L -8.6,-2.4 L -8.2,-3.6 L -7.2,-4.4 L -6.8,-5.8 L -5.8,-6.6 L -5.4,-8 L -4.4,-8.8", null, Art.B("#FF8A9096"), 0.7));
                glyph.Children.Add(Art.Shape("M 11,0.5 L 10,-0.5 L 9.6,-1.6 L 8.6,-2.4 L 8.2,-3.6 L 7.2,-4.4 L 6.8,-5.8 L 5.8,-6.6 L 5.4,-8 L 4.4,-8.8", null, Art.B("#FF8A9096"), 0.7));
                glyph.Children.Add(Art.Shape("M -3,-6 Q -1,-11 0,-13", null, Art.B("#70D8DEE2"), 1.2));
                break;
            case Treasure.ClayJar:
                glyph.Children.Add(Art.Shape("M -5,-11 Q -12,-7 -11,0 Q -10,7 0,7 Q 10,7 11,0 Q 12,-7 5,-11 Z", Art.B("#FFB8643A"), Art.B("#FF6E3A1E"), 1));
                glyph.Children.Add(Art.Shape("M -5,-11 L -5,-14 L 5,-14 L 5,-11", Art.B("#FFA85A32"), Art.B("#FF6E3A1E"), 1));
                glyph.Children.Add(Art.Shape("M -6,-14.5 L 6,-14.5", null, Art.B("#FF8A4A28"), 1.6));
                glyph.Children.Add(Art.Shape("M -5,-10 Q -10,-10 -9,-4 M 5,-10 Q 10,-10 9,-4", null, Art.B("#FF8A4A28"), 1.6));
                glyph.Children.Add(Art.Shape("M -10.5,-2 Q 0,1 10.5,-2", null, Art.B("#FF5A2E18"), 1.4));
                glyph.Children.Add(Art.Shape("M -9,1 L -6,-1 L -3,1 L 0,-1 L 3,1 L 6,-1 L 9,1", null, Art.B("#FF5A2E18"), 0.8));
                glyph.Children.Add(Art.Shape("M 2,-14.5 L 3.5,-12.5 L 5,-14.5", Art.B("#FF6E3A1E"), null, 0));
                glyph.Children.Add(Art.Shape("M -6,-6 Q -7,-2 -5,2", null, Art.B("#50FFE8D0"), 1.4));
                break;
            case Treasure.GoldCoins:
                // The loose coins are added first, so the stacks drawn after them sit in front.
                foreach (var (x, y) in new[] { (-9.0, 4.5), (8.5, 5.0), (-1.0, 5.5), (12.0, 2.5) })
                    Coin(glyph, x, y);
                // Each step raises the next coin by 2.2 and draws it over the previous one,
                // building a stack: at x=-3 the coins sit at y 3, 0.8, -1.4 and -3.6, and the
                // stack at x=5 has three coins.
                for (int i = 0; i < 4; i++) Coin(glyph, -3, 3 - i * 2.2);
                for (int i = 0; i < 3; i++) Coin(glyph, 5, 3.5 - i * 2.2);
                Coin(glyph, -9.5, 1.5);
                break;
            default: // a spiral shell
                glyph.Children.Add(new Path
                {
                    Data = new EllipseGeometry(new Point(0, -3), 11, 10.5),
                    Fill = Art.B("#FFC9B48E"),
                    Stroke = Art.B("#FF7E6A4A"),
                    StrokeThickness = 1,
                });
                // The spiral starts at (0,-3), the same centre as the shell's body ellipse.
                var spiral = new System.Text.StringBuilder("M 0,-3");
                // The radius grows linearly with angle (rr = 0.648·θ). θ steps by 0.25 up to 4.4π
                // ≈ 13.82, so the last point is at θ = 13.75 with a radius of about 8.9, just
                // inside the body's 10.5.
                for (double th = 0; th <= 4.4 * Math.PI; th += 0.25)
                {
                    double rr = 0.9 * th * 0.72;
                    spiral.Append($" L {Math.Cos(th) * rr:0.##},{-3 + Math.Sin(th) * rr:0.##}");
                }
                glyph.Children.Add(Art.Shape(spiral.ToString(), null, Art.B("#FF7E6A4A"), 1.2));
                // Steps of π/9 give 18 ribs, each a radial tick from radius 7.6 to 10.6 about
                // (0,-3), so they reach out to the body's rim.
                for (double th = 0; th < 2 * Math.PI; th += Math.PI / 9)
                {
                    double inner = 7.6;
                    double outer = 10.6;
                    glyph.Children.Add(Art.Shape(
                        $"M {Math.Cos(th) * inner:0.##},{-3 + Math.Sin(th) * inner:0.##} L {Math.Cos(th) * outer:0.##},{-3 + Math.Sin(th) * outer:0.##}",
                        null, Art.B("#A07E6A4A"), 0.8));
                }
                glyph.Children.Add(Art.Shape("M -6,-10 Q -2,-13 4,-12", null, Art.B("#60FFF4DC"), 1.2));
                break;
        }
        return glyph;
    }

    /// <summary>
    /// Draws one gem standing on bottom with its point at top, where half is half its width. For
    /// example, Crystal(glyph,-7,2,-16,4.2) has sides at x -11.2 and -2.8 from y 2 up to the
    /// shoulders at -11.8, meeting at the point (-7,-16). Because y grows downward, top must be the
    /// smaller value.
    /// </summary>
    static void Crystal(Canvas c, double x, double bottom, double top, double half, string color, string light)
    {
        // A hexagonal gem, faceted, with a glint.
        c.Children.Add(Art.Shape(
            $"M {x - half},{bottom} L {x - half},{top + half} L {x},{top} L {x + half},{top + half} L {x + half},{bottom} Z",
            Art.B(color), Art.B("#60000000"), 0.6));
        // The lighter facet is a narrower copy, spanning 0.3·half left to 0.35·half right of the
        // axis, and it shares the same apex.
        c.Children.Add(Art.Shape(
            $"M {x - half * 0.3},{bottom} L {x - half * 0.3},{top + half * 0.9} L {x},{top} L {x + half * 0.35},{top + half * 0.9} L {x + half * 0.35},{bottom} Z",
            Art.B(light), null, 0));
        // The glint runs from 2 above bottom to 1.3·half below top, so it stops short of both ends
        // on the left face.
        c.Children.Add(Art.Shape($"M {x - half * 0.7},{bottom - 2} L {x - half * 0.7},{top + half * 1.3}", null, Art.B("#A0FFFFFF"), 0.7));
    }

    static void Coin(Canvas c, double x, double y)
    {
        // A darker copy 0.8 lower shows as the coin's edge under the face; the third, unfilled
        // ellipse draws the inner rim.
        c.Children.Add(new Path { Data = new EllipseGeometry(new Point(x, y + 0.8), 4, 1.8), Fill = Art.B("#FFB8862E") });
        c.Children.Add(new Path { Data = new EllipseGeometry(new Point(x, y), 4, 1.8), Fill = Art.B("#FFF2C94A"), Stroke = Art.B("#FFB8862E"), StrokeThickness = 0.5 });
        c.Children.Add(new Path { Data = new EllipseGeometry(new Point(x, y), 2.2, 0.9), Stroke = Art.B("#90B8862E"), StrokeThickness = 0.5 });
    }

    /// <summary>
    /// The dive's mission as a small icon for the HUD; null is a plain cruise.
    /// </summary>
    public static FrameworkElement Icon(Challenge? dive)
    {
        // This is a fixed 32 by 32 drawing space, which the Viewbox at the end scales down
        // uniformly.
        var c = new Canvas { Width = 32, Height = 32 };
        switch (dive)
        {
            // This returns its own Viewbox with the same size, alignment and margin as the shared
            // one at the end, so every mission icon lines up alike.
            case Challenge.Shipwreck:
                return new Viewbox
                {
                    Width = 17,
                    Height = 17,
                    Child = Wrecks.Icon(),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 5, 0),
                };
            case Challenge.Treasure:
                var chest = Shape(Treasure.Chest, glow: false);
                // Shape draws around (0,0), reaching about 13 above and 7 below it, so translating
                // to (16,20) centres the chest horizontally and places it at roughly y 7 to 27
                // inside the canvas.
                chest.RenderTransform = new TranslateTransform(16, 20);
                c.Children.Add(chest);
                break;
            case Challenge.Rescue:
                // A margin of 3 centres the 26 ring in the 32 canvas; the red ring goes first, so
                // red shows through the gaps of the dashed white ring laid over it.
                c.Children.Add(new Ellipse { Width = 26, Height = 26, Stroke = Art.B("#FFE0483A"), StrokeThickness = 7, Margin = new Thickness(3) });
                double seg = 1.0658975074679655; // the ring's circumference in stroke widths, split into eight bands
                // An Ellipse keeps its stroke inside its bounds, so the stroke's centre line has
                // diameter 26 − 7 = 19 and length 19π ≈ 59.7, which is about 8.53 stroke widths.
                // Dividing that by eight gives seg, so dashes and gaps of seg alternate four white
                // and four red bands. The half-band offset shifts where the bands start.
                c.Children.Add(new Ellipse
                {
                    Width = 26,
                    Height = 26,
                    Stroke = Art.B("#FFF8F4EC"),
                    StrokeThickness = 7,
                    Margin = new Thickness(3),
                    StrokeDashArray = new DoubleCollection { seg, seg },
                    StrokeDashOffset = seg / 2,
                });
                // A 7 stroke inside a 26 ring leaves a 12 hole, which margin 10 centres; these
                // thin dark circles outline the ring's outer edge and that hole.
                c.Children.Add(new Ellipse { Width = 26, Height = 26, Stroke = Art.B("#FF8A2A20"), StrokeThickness = 0.8, Margin = new Thickness(3) });
                c.Children.Add(new Ellipse { Width = 12, Height = 12, Stroke = Art.B("#FF8A2A20"), StrokeThickness = 0.8, Margin = new Thickness(10) });
                break;
            default:
                // Null and any other mission land here: a strap stub on each side, the mask body,
                // two lenses, glints, then a snorkel tube up the right edge.
                c.Children.Add(Art.Shape("M 3,14 L 1,14 M 29,14 L 31,14", null, Art.B("#FF1E2A31"), 3));
                c.Children.Add(Art.Shape("M 3,12 Q 3,7 9,7 L 23,7 Q 29,7 29,12 L 29,17 Q 29,22 24,22 Q 19,22 16,18.5 Q 13,22 8,22 Q 3,22 3,17 Z", Art.B("#FF26333B"), null, 0));
                c.Children.Add(Art.Shape("M 5.5,12 Q 5.5,9.5 9,9.5 L 14.5,9.5 L 14.5,17.5 Q 12,19.8 8.5,19.8 Q 5.5,19.8 5.5,16.5 Z", Art.B("#FFA8ECF5"), null, 0));
                c.Children.Add(Art.Shape("M 17.5,9.5 L 23,9.5 Q 26.5,9.5 26.5,12 L 26.5,16.5 Q 26.5,19.8 23.5,19.8 Q 20,19.8 17.5,17.5 Z", Art.B("#FFA8ECF5"), null, 0));
                c.Children.Add(Art.Shape("M 7.5,11.5 L 10,11.5 M 19.5,11.5 L 22,11.5", null, Art.B("#E0FFFFFF"), 1.2));
                c.Children.Add(Art.Shape("M 30,22 L 30,4 Q 30,1 27,1", null, Art.B("#FFF2A541"), 2.6));
                break;
        }

        // The Viewbox scales the 32 canvas by 17/32 ≈ 0.53, and the right margin of 5 spaces the
        // icon from whatever follows it.
        return new Viewbox { Width = 17, Height = 17, Child = c, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
    }
}
