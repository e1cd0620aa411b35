/*
 * Builds one WPF Canvas of vector paths for a cave detail and makes the same Detail always produce
 * the same drawing. Draw seeds a Random from d.Seed and picks a drawing branch by d.Kind; each
 * branch takes random values in a fixed order, so adding, removing or reordering calls changes the
 * output for every existing seed. Shapes are laid out around a local origin and mostly scaled by
 * d.Size, and then the whole canvas is rotated and moved into place. Blob supplies irregular
 * closed outlines from the caller's Random, and Lighter derives tinted colors with a chosen alpha.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CaveDive;

internal static class CaveDetails
{
    /// <summary>
    /// Returns a new Canvas on every call and turns hit testing off, so the drawing never takes
    /// mouse input. Most lengths scale with d.Size, but many stroke widths and dot radii are fixed,
    /// so they do not grow with s.
    /// </summary>
    public static Canvas Draw(DiveCave.Detail d)
    {
        var c = new Canvas { IsHitTestVisible = false };
        // A seeded Random gives a repeatable sequence, and every rng call below depends on the
        // calls before it, including the calls made inside Blob.
        var rng = new Random(d.Seed);
        double s = d.Size;
        switch (d.Kind)
        {
            case DiveCave.DetailKind.Roots:
            {
                // Next(3) returns 0 to 2, which gives 2 to 4 roots.
                int n = 2 + rng.Next(3);
                for (int i = 0; i < n; i++)
                {
                    var sb = new StringBuilder();
                    // Each root starts within ±11·s of the center at y = -3 and hangs 16 to 46
                    // units times s; with s = 1 and a draw of 0.5, len is 31.
                    double x = (rng.NextDouble() - 0.5) * 22 * s, y = -3, len = (16 + rng.NextDouble() * 30) * s;
                    sb.Append($"M {x:0.#},{y}");
                    var pts = new List<Point>();
                    // t takes the values 0.25, 0.5, 0.75 and 1.0, and the 1e-6 tolerance keeps the
                    // final step. That gives four quadratic segments, each ending at -3 + len·t
                    // with its control point at the middle height and a jittered x.
                    for (double t = 0.25; t <= 1.0 + 1e-6; t += 0.25)
                    {
                        // The sideways drift of ±4 per step does not scale with s.
                        x += (rng.NextDouble() - 0.5) * 8;
                        var yy = -3 + len * t;
                        sb.Append($" Q {x + (rng.NextDouble() - 0.5) * 6:0.#},{(y + yy) / 2:0.#} {x:0.#},{yy:0.#}");
                        y = yy;
                        pts.Add(new Point(x, y));
                    }
                    c.Children.Add(Art.Shape(sb.ToString(), null, Art.B("#C05E432E"), 1.8 * s));
                    // Only the first three of the four bend points get a rootlet, so the tip stays
                    // bare.
                    foreach (var p in pts.Take(3))
                    {
                        // Maps Next(2), which is 0 or 1, to -1 or +1, so the rootlet curls left or
                        // right.
                        var dir = rng.Next(2) * 2 - 1;
                        c.Children.Add(Art.Shape($"M {p.X:0.#},{p.Y:0.#} Q {p.X + dir * 4:0.#},{p.Y + 3:0.#} {p.X + dir * (5 + rng.NextDouble() * 5):0.#},{p.Y + 7 + rng.NextDouble() * 5:0.#}", null, Art.B("#A0735438"), 0.8));
                    }
                }
                break;
            }
            case DiveCave.DetailKind.Crust:
            case DiveCave.DetailKind.Turf:
            {
                // turf is true only for Turf; it picks the first palette and adds hanging strands,
                // while Crust gets dots instead.
                bool turf = d.Kind == DiveCave.DetailKind.Turf;
                string[] cols = turf
                    ? new[] { "#3E6A36", "#4E7A3E", "#2F5A34", "#5E7032", "#4A5A2A" }
                    : new[] { "#3E5E32", "#4A6A36", "#5A6A30", "#5C4630", "#4A3826", "#6A5232", "#7A6A38" };
                // 3 to 6 patches.
                int n = 3 + rng.Next(4);
                for (int i = 0; i < n; i++)
                {
                    // ColorConverter returns object, so it is cast; the palette holds only fixed
                    // strings.
                    var baseCol = (Color)ColorConverter.ConvertFromString(cols[rng.Next(cols.Length)])!;
                    double cx = (rng.NextDouble() - 0.5) * 22 * s, w = (3.5 + rng.NextDouble() * 5) * s;
                    // top runs from 2 to 5.2 times s, and y = top·0.35 - 1 sets the blob center
                    // near the origin; with top = 4, y is 0.4.
                    double top = (2 + rng.NextDouble() * 3.2) * s, y = top * 0.35 - 1;
                    // An angle of 90 runs the gradient vertically, from a brighter tint (factor
                    // 1.18, alpha 216) to a darker one (0.78, alpha 200).
                    var br = new LinearGradientBrush(Lighter(baseCol, 1.18, 216), Lighter(baseCol, 0.78, 200), 90);
                    br.Freeze();
                    c.Children.Add(new Path { Data = Blob(cx, y, w, top, rng), Fill = br });
                    if (turf)
                        for (int k = 0; k < 3; k++)
                        {
                            double ox = cx + (rng.NextDouble() - 0.5) * w * 1.4;
                            // Three strands per patch start on the blob's center line within
                            // ±0.7·w and hang 2 to 5 units past its lower extent.
                            c.Children.Add(Art.Shape($"M {ox:0.#},{y:0.#} Q {ox + 1:0.#},{y + top:0.#} {ox + (rng.NextDouble() - 0.5) * 3:0.#},{y + top + 2 + rng.NextDouble() * 3:0.#}",
                                null, new SolidColorBrush(Lighter(baseCol, 1.25, 176)), 0.7));
                        }
                    else
                        for (int k = 0; k < 2 + rng.Next(3); k++)
                            c.Children.Add(new Path
                            {
                                Data = new EllipseGeometry(new Point(cx + (rng.NextDouble() - 0.5) * w, y + (rng.NextDouble() - 0.3) * top), 0.6 * s, 0.6 * s),
                                Fill = new SolidColorBrush(Lighter(baseCol, 0.55, 192)),
                            });
                }
                // shared sparkle
                for (int i = 0; i < 4 + rng.Next(5); i++)
                    c.Children.Add(new Path
                    {
                        Data = new EllipseGeometry(new Point((rng.NextDouble() - 0.5) * 26 * s, (rng.NextDouble() - 0.2) * 5 * s), 0.5, 0.5),
                        Fill = Art.B("#70C8C4A8"),
                    });
                break;
            }
            case DiveCave.DetailKind.Drapery:
            {
                // 1 to 3 drapes.
                int n = 1 + rng.Next(3);
                for (int i = 0; i < n; i++)
                {
                    double cx = (rng.NextDouble() - 0.5) * 18 * s, h = (6 + rng.NextDouble() * 9) * s, w = (3 + rng.NextDouble() * 2.5) * s;
                    // A closed outline of width 2w hangs from y = -3; two cubic curves meet at the
                    // lowest point (cx, h).
                    c.Children.Add(Art.Shape($"M {cx - w:0.#},-3 C {cx - w:0.#},{h * 0.6:0.#} {cx - w * 0.6:0.#},{h:0.#} {cx:0.#},{h:0.#} C {cx + w * 0.6:0.#},{h:0.#} {cx + w:0.#},{h * 0.6:0.#} {cx + w:0.#},-3 Z", Art.B("#FF4A3C2C"), null, 0));
                    c.Children.Add(Art.Shape($"M {cx - w * 0.5:0.#},0 Q {cx - w * 0.45:0.#},{h * 0.6:0.#} {cx:0.#},{h * 0.9:0.#}", null, Art.B("#506E5A40"), 1));
                    string lc = rng.Next(3) switch { 0 => "#4A6A36", 1 => "#5C4630", _ => "#5E7032" };
                    var patchColour = (Color)ColorConverter.ConvertFromString(lc)!;
                    // Each drape gets a patch centered at 55% of its height, half as wide as the
                    // drape.
                    c.Children.Add(new Path { Data = Blob(cx + (rng.NextDouble() - 0.5) * w, h * 0.55, w * 0.55, h * 0.25, rng), Fill = new SolidColorBrush(Lighter(patchColour, 1, 176)) });
                }
                break;
            }
            case DiveCave.DetailKind.Boulder:
            {
                // r is 7 to 13 times s and h is 4.5 to 7.5 times s; the blob's vertical radius is
                // h around a center at 0.7·h.
                double r = (7 + rng.NextDouble() * 6) * s, h = (4.5 + rng.NextDouble() * 3) * s;
                var col = new LinearGradientBrush(Color.FromRgb(94, 76, 54), Color.FromRgb(58, 46, 34), 90);
                col.Freeze();
                c.Children.Add(new Path { Data = Blob(0, h * 0.7, r, h, rng), Fill = col });
                // Next(3) > 0 holds for two of its three results, so about two boulders in three
                // get a patch.
                if (rng.Next(3) > 0)
                {
                    string lc = rng.Next(4) switch { 0 => "#3E6A36", 1 => "#5E7032", 2 => "#5C4630", _ => "#4A3826" };
                    var patchColour = (Color)ColorConverter.ConvertFromString(lc)!;
                    // The patch sits at 1.25·h, low on the boulder, and is offset sideways by up
                    // to ±0.3·r.
                    c.Children.Add(new Path { Data = Blob((rng.NextDouble() - 0.5) * r * 0.6, h * 1.25, r * 0.55, h * 0.35, rng), Fill = new SolidColorBrush(Lighter(patchColour, 1, 200)) });
                }
                break;
            }
            case DiveCave.DetailKind.Fan:
            {
                string cs = rng.Next(3) switch { 0 => "#6A5A34", 1 => "#4E6A3A", _ => "#7A5A3A" };
                var col = (Color)ColorConverter.ConvertFromString(cs)!;
                var line = new SolidColorBrush(Lighter(col, 1, 200));
                var wash = new SolidColorBrush(Lighter(col, 1, 44));
                double len = (16 + rng.NextDouble() * 14) * s;
                var tips = new List<Point>();
                // Angles are measured from the +Y axis (X uses sin, Y uses cos), so angle 0 points
                // straight down the screen. Levels 0 to 2 split into 2 children, or into 3 with a
                // 0.3 chance; the children fan out 0.55 rad apart with ±0.125 jitter and keep 70
                // to 85% of the parent's length. Level-3 ends are collected in tips.
                void FanBranch(Point from, double angle, double length, int level)
                {
                    var tip = new Point(from.X + Math.Sin(angle) * length, from.Y + Math.Cos(angle) * length);
                    // Stroke width is 1.8 minus 0.4 per level, with a floor of 0.5, which gives
                    // 1.8, 1.4, 1.0 and 0.6 for levels 0 to 3.
                    c.Children.Add(Art.Shape($"M {from.X:0.#},{from.Y:0.#} Q {(from.X + tip.X) / 2 + (rng.NextDouble() - 0.5) * 2:0.#},{(from.Y + tip.Y) / 2:0.#} {tip.X:0.#},{tip.Y:0.#}", null, line, Math.Max(0.5, 1.8 - level * 0.4)));
                    if (level >= 3) { tips.Add(tip); return; }
                    int b = 2 + (rng.NextDouble() < 0.3 ? 1 : 0);
                    for (int i = 0; i < b; i++)
                        FanBranch(tip, angle + (i - (b - 1) / 2.0) * 0.55 + (rng.NextDouble() - 0.5) * 0.25, length * (0.7 + rng.NextDouble() * 0.15), level + 1);
                }
                // The trunk starts just above the origin, leans at most ±0.15 rad, and has 30% of
                // the total length.
                FanBranch(new Point(0, -2), (rng.NextDouble() - 0.5) * 0.3, len * 0.3, 0);
                if (tips.Count > 2)
                {
                    // Sorts the tips by their angle from the origin, using the same sin/cos
                    // convention as FanBranch, so the wash polygon visits them in sweep order.
                    var ordered = tips.OrderBy(p => Math.Atan2(p.X, p.Y)).Select(p => $"{p.X:0.#},{p.Y:0.#}");
                    // Inserting at index 0 puts the wash behind the branches that were already
                    // added.
                    c.Children.Insert(0, Art.Shape("M 0,-2 L " + string.Join(" L ", ordered) + " Z", wash, null, 0));
                }
                break;
            }
            case DiveCave.DetailKind.Feather:
            {
                string cs = rng.Next(3) switch { 0 => "#6E8A4A", 1 => "#7A6440", _ => "#8A9058" };
                var col = (Color)ColorConverter.ConvertFromString(cs)!;
                var main = new SolidColorBrush(Lighter(col, 0.85, 192));
                var bar = new SolidColorBrush(Lighter(col, 1.1, 144));
                for (int i = 0, n = 1 + rng.Next(3); i < n; i++)
                {
                    double x0 = (rng.NextDouble() - 0.5) * 12 * s, len = (14 + rng.NextDouble() * 16) * s, bend = (rng.NextDouble() - 0.5) * 12;
                    // y grows linearly with k, but the x offset grows with k², so the stem bends
                    // more toward its end; At(1) is (x0 + bend, len - 2).
                    Point At(double k) => new(x0 + bend * k * k, -2 + len * k);
                    c.Children.Add(Art.Shape($"M {x0:0.#},-2 Q {x0 + bend * 0.25:0.#},{len * 0.5:0.#} {At(1).X:0.#},{At(1).Y:0.#}", null, main, 1));
                    // k takes the values 0.15, 0.22, up to 0.92, which gives 12 barbs per stem.
                    for (double k = 0.15; k < 0.98; k += 0.07)
                    {
                        var p = At(k);
                        // Barb half-width narrows from 5·s toward 2·s along the stem; at k = 0.15
                        // it is 4.55·s.
                        var w = (1 - k * 0.6) * 5 * s;
                        // Each barb is a V that meets at the stem point, with both arms reaching
                        // 0.7·w below it.
                        c.Children.Add(Art.Shape($"M {p.X - w:0.#},{p.Y + w * 0.7:0.#} L {p.X:0.#},{p.Y:0.#} L {p.X + w:0.#},{p.Y + w * 0.7:0.#}", null, bar, 0.6));
                    }
                }
                break;
            }
            case DiveCave.DetailKind.Moss:
            {
                // 4 to 8 overlapping ellipses form the cushion, each centered at 0.35·h.
                for (int i = 0, n = 4 + rng.Next(5); i < n; i++)
                {
                    double x = (rng.NextDouble() - 0.5) * 26 * s, w = (5 + rng.NextDouble() * 6) * s, h = (2.5 + rng.NextDouble() * 3) * s;
                    string cs = rng.Next(3) switch { 0 => "#B04E7A44", 1 => "#A0638F4E", _ => "#9040663A" };
                    c.Children.Add(new Path { Data = new EllipseGeometry(new Point(x, h * 0.35), w / 2, h / 2), Fill = Art.B(cs) });
                }
                // Always five strands, so the strand count does not vary with the seed.
                for (int i = 0; i < 5; i++)
                {
                    double x = (rng.NextDouble() - 0.5) * 22 * s;
                    c.Children.Add(Art.Shape($"M {x:0.#},1 Q {x + 1.5:0.#},{3 * s:0.#} {x + (rng.NextDouble() - 0.5) * 3:0.#},{(5 + rng.NextDouble() * 4) * s:0.#}", null, Art.B("#90709E58"), 0.8));
                }
                break;
            }
            case DiveCave.DetailKind.Leaves:
            {
                for (int i = 0, n = 3 + rng.Next(4); i < n; i++)
                {
                    double x = (rng.NextDouble() - 0.5) * 30 * s, y = 1 + rng.NextDouble() * 2, sz = (4 + rng.NextDouble() * 3) * s;
                    string cs = rng.Next(4) switch { 0 => "#D08A5A2B", 1 => "#C0A0702F", 2 => "#C06E5A3A", _ => "#B07A4A2A" };
                    var leafFill = Art.B(cs);
                    // The leaf outline is built around the origin, spanning -sz to sz, so the
                    // transform alone places it.
                    var leaf = Art.Shape($"M {-sz:0.#},0 Q 0,{-sz * 0.55:0.#} {sz:0.#},0 Q 0,{sz * 0.55:0.#} {-sz:0.#},0 Z", leafFill, null, 0);
                    var vein = Art.Shape($"M {-sz:0.#},0 L {sz:0.#},0", null, Art.B("#50301A0A"), 0.5);
                    var grp = new TransformGroup();
                    // The tilt is within ±25 degrees; it is added before the translation, so the
                    // leaf turns about its own center before it is moved.
                    grp.Children.Add(new RotateTransform((rng.NextDouble() - 0.5) * 50));
                    grp.Children.Add(new TranslateTransform(x, y));
                    // Leaf and vein share one TransformGroup, which keeps the vein on the leaf's
                    // axis.
                    leaf.RenderTransform = grp; vein.RenderTransform = grp;
                    c.Children.Add(leaf); c.Children.Add(vein);
                }
                break;
            }
            case DiveCave.DetailKind.Branch:
            {
                double len = (16 + rng.NextDouble() * 14) * s, tilt = (rng.NextDouble() - 0.5) * 3;
                // tilt of up to ±1.5 lifts one end and lowers the other; the stroke width scales
                // with s.
                c.Children.Add(Art.Shape($"M {-len:0.#},{2 + tilt:0.#} Q 0,{1:0.#} {len:0.#},{2 - tilt:0.#}", null, Art.B("#D05A4430"), 2.6 * s));
                // Three twigs share one path by using separate M moves.
                c.Children.Add(Art.Shape($"M {-len * 0.3:0.#},1.6 L {-len * 0.5:0.#},{6 * s:0.#} M {len * 0.35:0.#},1.6 L {len * 0.6:0.#},{-1:0.#} M {len * 0.1:0.#},1.5 L {len * 0.25:0.#},{5 * s:0.#}", null, Art.B("#B0644C34"), 1.1));
                break;
            }
            case DiveCave.DetailKind.Mat:
            {
                // red is true with chance 0.45 and selects the first pair of colors for both fill
                // and lines.
                bool red = rng.NextDouble() < 0.45;
                string cs = red ? "#806A5030" : "#70A0A888", ln = red ? "#A07A6040" : "#90B0B894";
                for (int i = 0; i < 3; i++)
                {
                    double x = (rng.NextDouble() - 0.5) * 18 * s;
                    c.Children.Add(new Path { Data = new EllipseGeometry(new Point(x, 1), (5 + rng.NextDouble() * 5) * s, (2 + rng.NextDouble() * 2) * s), Fill = Art.B(cs) });
                }
                // 4 to 8 filaments rise from y = 1, each 6 to 20 times s tall and leaning up to
                // ±4.
                for (int i = 0, n = 4 + rng.Next(5); i < n; i++)
                {
                    double x = (rng.NextDouble() - 0.5) * 20 * s, h = (6 + rng.NextDouble() * 14) * s, lean = (rng.NextDouble() - 0.5) * 8;
                    c.Children.Add(Art.Shape($"M {x:0.#},1 Q {x + lean:0.#},{h * 0.5:0.#} {x + lean * 0.4:0.#},{h:0.#}", null, Art.B(ln), 0.9));
                }
                break;
            }
            case DiveCave.DetailKind.Bones:
            {
                // This branch never calls rng, so its drawing depends only on s.
                var bone = Art.B("#C8D6CCB2");
                double L = 11 * s;
                c.Children.Add(Art.Shape($"M {-L:0.#},2 L {L:0.#},4", null, bone, 2.2));
                c.Children.Add(Art.Shape($"M {-L * 0.6:0.#},5.5 L {L * 0.9:0.#},1", null, bone, 1.8));
                // The knob centers repeat the two line ends exactly, so changing a line endpoint
                // requires changing this table too.
                foreach (var (ex, ey) in new[] { (-L, 2.0), (L, 4.0), (-L * 0.6, 5.5), (L * 0.9, 1.0) })
                    c.Children.Add(new Path { Data = new EllipseGeometry(new Point(ex, ey), 1.8, 1.8), Fill = bone });
                // Three ellipses in a row past the right end, at L + 5, L + 8.6 and L + 12.2.
                for (int i = 0; i < 3; i++)
                    c.Children.Add(new Path { Data = new EllipseGeometry(new Point(L + 5 + i * 3.6, 3), 1.5, 2.2), Fill = bone });
                break;
            }
            default:
            {
                var pale = Art.B("#E0E6D6CC");
                var lip = Art.B("#B0D8C4B8");
                double k = 0.8 * s;
                // The transforms apply in order: a random horizontal mirror about x = 0 (scale -1
                // or 1), a uniform scale of 0.8·s, then a shift down by 3.5·s.
                var grp = new Canvas { RenderTransform = new TransformGroup { Children = {
                    new ScaleTransform(rng.Next(2) * 2 - 1, 1),
                    new ScaleTransform(k, k),
                    new TranslateTransform(0, 3.5 * s),
                } } };
                // The coordinates are fixed and unscaled; the group transform alone sets the size.
                grp.Children.Add(Art.Shape("M -10,0 Q -13,1 -14,3 Q -11,3.5 -9,2", lip));
                grp.Children.Add(Art.Shape("M -9,-0.5 Q -4,-3 0,-2 L 0,2 Q -5,2.5 -9,2 Z", pale));
                grp.Children.Add(Art.Shape("M 0,-2.5 Q 6,-3.5 8,0 Q 6,2.5 0,2 Z", pale));
                grp.Children.Add(Art.Shape("M 8,-0.5 Q 16,-6 24,-4 M 8,0 Q 15,-2 22,1", null, lip, 0.5));
                grp.Children.Add(Art.Shape("M 5,1 Q 9,4 13,3 M 13,3 Q 15,1.5 14,4.5", null, lip, 1.1));
                grp.Children.Add(Art.Shape("M -3,2 L -4,4 M -1,2 L -1.5,4.2 M 1,2 L 1.5,4.2 M 3,2 L 4,4", null, lip, 0.6));
                c.Children.Add(grp);
                break;
            }
        }
        // The rotation by d.Angle degrees turns the drawing about its local origin before the
        // translation moves that origin to d.At.
        c.RenderTransform = new TransformGroup { Children = {
            new RotateTransform(d.Angle),
            new TranslateTransform(d.At.X, d.At.Y),
        } };
        return c;
    }

    /// <summary>
    /// Places nine points around an ellipse, starting at a random angle, with each radius scaled by
    /// 0.82 to 1.12. Each point is used as a control point between the midpoints of its neighbors,
    /// which gives a smooth closed outline with no corners. Each call takes ten values from rng.
    /// </summary>
    private static Geometry Blob(double cx, double cy, double rx, double ry, Random rng)
    {
        var pts = new Point[9];
        double a0 = rng.NextDouble() * Math.PI * 2;
        for (int i = 0; i < 9; i++)
        {
            double a = a0 + i * Math.PI * 2 / 9, k = 0.82 + rng.NextDouble() * 0.3;
            pts[i] = new Point(cx + Math.Cos(a) * rx * k, cy + Math.Sin(a) * ry * k);
        }
        // Returns the midpoint between point h and the next point, wrapping with % 9 so point 8
        // pairs with point 0.
        Point Mid(int h) => new((pts[h % 9].X + pts[(h + 1) % 9].X) / 2, (pts[h % 9].Y + pts[(h + 1) % 9].Y) / 2);
        var f = new PathFigure { StartPoint = Mid(0), IsClosed = true, IsFilled = true };
        // The last segment, i = 9, uses pts[0] as its control and ends at Mid(9), which equals
        // Mid(0), the start point, so the outline closes without a kink.
        for (int i = 1; i <= 9; i++) f.Segments.Add(new QuadraticBezierSegment(pts[i % 9], Mid(i), true));
        var g = new PathGeometry(); g.Figures.Add(f); g.Freeze(); return g;
    }

    /// <summary>
    /// Multiplies each channel by f and clamps the result to 0–255 before the byte cast truncates
    /// it, so a factor below 1 darkens the color. For example, 94 × 0.78 = 73.32 becomes 73, and
    /// 240 × 1.18 = 283.2 is clamped to 255. The alpha is replaced, not scaled.
    /// </summary>
    private static Color Lighter(Color c, double f, byte alpha) => Color.FromArgb(alpha,
        (byte)Math.Clamp(c.R * f, 0, 255), (byte)Math.Clamp(c.G * f, 0, 255), (byte)Math.Clamp(c.B * f, 0, 255));
}
