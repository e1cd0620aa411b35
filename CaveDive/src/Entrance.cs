/*
 * Draws one of three layered canvas scenes for a look index (1 sinkhole, 2 grotto, anything else
 * the forest spring), and builds the menu signboard, its rows and the news note in the matching
 * style. Each scene is painted back to front by small piece helpers, and later shapes cover
 * earlier ones. While drawing, the animated pieces register closures in moves and bird records in
 * birds. Animate(t) then replays both each tick, so Draw must run before Animate does anything,
 * and every Draw throws away the previous scene's animations. All of this state is static, so only
 * one scene animates at a time. Sign, Row and NewsNote don't depend on Draw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace CaveDive;


/// <summary>
/// The three entrances drawn behind the menu, the sign that hangs on them, and the news note.
/// </summary>
internal static class Entrance
{
    /// <summary>
    /// Indexed by look: 0 is the forest spring drawn by the default case, 1 the sinkhole, 2 the
    /// grotto, in the same order as the switches in Draw, Sign and WaterOf.
    /// </summary>
    public static readonly string[] Names = { "Forest spring", "Sinkhole", "Grotto" };

    /// <summary>Where the sign sits for each entrance.</summary>
    public static (double X, double Y, double Width) SignPlace(int look, double w) => look switch
    {
        1 => (-12, 38, 210),
        2 => (-12, 38, 208),
        _ => (-12, 38, double.NaN)
    };

    /// <summary>The water hole at the bottom middle of the scene, with its two sizes.</summary>
    public static (Point At, double Width, double Height) WaterHole(Rect scene) =>
        (new Point(scene.Left + scene.Width / 2, scene.Bottom), 56, 60);

    /// <summary>
    /// Fade is the pool's half-width about the middle: every scene sets fl and fr to mid ∓ 50, so
    /// the opening is 100 wide. Ground is the depth of the band under the ground line: gy = h − 70.
    /// </summary>
    public const double Fade = 50, HoleClear = 0.35, Ground = 70;
    /// <summary>
    /// The title text that every sign style shows.
    /// </summary>
    public const string SpringName = "DESKTOP SPRINGS";
    private const double Overhang = 12;
    /// <summary>
    /// Closures that pieces register while drawing; each takes the time t and sets its own
    /// transforms. Draw empties the list and Animate runs every entry in order.
    /// </summary>
    private static readonly List<Action<double>> moves = new();
    /// <summary>
    /// Birds are kept apart from moves because their horizontal wrap needs sceneWidth. The list's
    /// count when a bird is added also sets that bird's speed and phase.
    /// </summary>
    private static readonly List<FlyingBird> birds = new();
    /// <summary>How wide the scene was when it last drew, so the birds know the sky's left and right.</summary>
    private static double sceneWidth;

    /// <summary>
    /// Draws the entrance for the chosen look.
    /// Returns where the ball should start, standing just above the hole.
    /// </summary>
    public static Point Draw(Canvas c, double w, double h, int look)
    {
        // The lists are cleared together with the canvas. Otherwise closures from the old scene
        // would keep driving transforms of elements that are gone, and new birds would take their
        // phases from the old count.
        c.Children.Clear();
        birds.Clear();
        moves.Clear();
        // Also switches Animate on, since it returns early while sceneWidth is 0 or less.
        sceneWidth = w;   // so the birds know how wide the sky is
        // gy is the ground line's y, with y growing downward; with h = 400, gy = 330, and the
        // pool, tunnel and bank are all placed from it.
        double gy = h - Ground;
        switch (look)
        {
            case 1: Sinkhole(c, w, h, gy); break;
            case 2: Grotto(c, w, h, gy); break;
            // Any look other than 1 or 2, negatives included, falls back to the forest.
            default: Forest(c, w, h, gy); break;
        }
        // The start point is the horizontal middle, 6 below the ground line and so inside the pool
        // opening; with w = 800 and h = 400 it is (400, 336).
        return new Point(w / 2, gy + 6);
    }

    // ===================== Forest spring: grassy bank, pine-like trees =====================
    private static void Forest(Canvas c, double w, double h, double gy)
    {
        // fl and fr are the pool's left and right edges; with w = 800 they are 350 and 450. Bank
        // pieces are offset from them, so the art stays centred on the pool at any width.
        double mid = w / 2, fl = mid - Fade, fr = mid + Fade;

        // sky and land
        c.Children.Add(Art.Rect(0, 0, w, gy, Gradient("#FF8CCBE6", "#FFD8F0EC")));
        // Far hill: its curve points scale with w while its heights are fixed offsets above gy,
        // and it closes down to the ground line, where the grass strip drawn later covers the
        // seam.
        c.Children.Add(Art.Shape($"M 0,{gy - 70} Q {w * .25},{gy - 120} {w * .5},{gy - 80} Q {w * .8},{gy - 125} {w},{gy - 85} L {w},{gy} L 0,{gy} Z", Art.B("#FF9CC7A4")));
        // Nearer hill; its right end sits 50 above the ground line.
        c.Children.Add(Art.Shape($"M 0,{gy - 40} Q {w * .3},{gy - 85} {w * .6},{gy - 45} Q {w * .85},{gy - 75} {w},{gy - 50} L {w},{gy} L 0,{gy} Z", Art.B("#FF7DB08A")));

        // a few pine-like evergreens in the distance
        foreach (var (fx, tall) in new[] { (0.62, 70.0), (0.74, 92.0), (0.86, 80.0), (0.97, 100.0) })
            c.Children.Add(Pine(w * fx, gy - 8, tall));

        // birds high in the sky, small V strokes
        Bird(c, w * 0.66, 30, 7);
        // Call order matters: each Bird appends to birds, so the first gets speed 7 and phase 0,
        // the second speed 7.4 and phase 0.9.
        Bird(c, w * 0.74, 42, 5);

        // Grass goes in before the pool, so the pool fill and rock walls cover the strip's lower 6
        // at the middle.
        Grass(c, w, gy);
        // Look 0 gets the default palette, the same one any unknown look gets.
        Pool(c, w, h, gy, WaterOf(0));

        // lily pads floating on the pool, one with a flower
        Lily(c, fl + 22, gy + 6, 11, flower: true);
        // Lilies are added after Pool so they lie on the water; with w = 800 the flowered pad sits
        // at x 372 and the plain one at 432.
        Lily(c, fr - 18, gy + 9, 8, flower: false);

        // the bank: boulders behind and either side, ferns, flowers
        // Boulder takes centre x, base y, width and height.
        Boulder(c, fl - 14, gy + 4, 50, 34);
        Boulder(c, fl - 46, gy - 2, 34, 22);
        Boulder(c, fr + 22, gy + 6, 58, 40);
        // Fern takes the root point, the frond length and a spread factor; 0.9 narrows the spray
        // slightly.
        Fern(c, fl - 60, gy - 6, 30, 0.9);
        Fern(c, 22, gy - 8, 26, 1);
        Fern(c, fr + 58, gy - 4, 26, 1);
        // reeds and yellow flowers at the pool's edge
        Reeds(c, fr + 70, gy - 2);
        // Two of these points are measured from w, so they stay in the right corner at any width.
        Flowers(c, new[] { (fl - 80, gy - 10), (fl - 90, gy - 6), (w - 20, gy - 8), (w - 32, gy - 12) }, "#FFF7E38A");

        // a heron by the pool, and a dragonfly hovering above the water
        Heron(c, fr + 24, gy - 30);
        // The dragonfly's closure moves it about this base point, at most 22 sideways and 8 up or
        // down plus a small wobble.
        Dragonfly(c, mid + 10, gy - 26);

        // a post at the left
        c.Children.Add(Art.Rect(26, 30, 8, gy - 30, Gradient("#FF7A5534", "#FF5E3F25")));
    }

    // ===================== The sign =====================
    /// <summary>
    /// Puts the rows on a board with the title, in the entrance's style,
    /// taking them off wherever they hung before.
    /// </summary>
    public static UIElement Sign(int look, Panel rows, double width)
    {
        // A WPF element can have only one parent, so rows is detached from whatever Panel or
        // Decorator held it before it goes on a new board. This lets the same rows be re-hung when
        // the look changes, instead of throwing on the add.
        if (rows.Parent is Panel parent) parent.Children.Remove(rows);
        else if (rows.Parent is Decorator deco) deco.Child = null;

        // width is read only by look 2, to place the right strap; the other looks size themselves
        // to their content.
        switch (look)
        {
            case 1:
                {
                    // a stone slab
                    var b = new Border
                    {
                        Background = Gradient("#FFD4CDBC", "#FFA99F8A"),
                        BorderBrush = Art.B("#FF7D735F"), BorderThickness = new Thickness(2),
                        CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 6, 10, 6)
                    };
                    var p = new StackPanel();
                    // Title size and gap differ per look: 12 with 3 below on the stone slab.
                    p.Children.Add(Title(SpringName, "#FF4A463E", 12, 3));
                    p.Children.Add(rows);
                    b.Child = p;
                    return b;
                }
            case 2:
                {
                    // a wide painted board
                    var b = new Border
                    {
                        Background = Gradient("#FF9C6B3F", "#FF7A4E2C"),
                        BorderBrush = Art.B("#FF4E3018"), BorderThickness = new Thickness(2),
                        CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 5, 8, 5)
                    };
                    var p = new StackPanel();
                    p.Children.Add(Title(SpringName, "#FFF6E7C2", 11.5, 3));
                    p.Children.Add(rows);
                    b.Child = p;
                    // A zero-height Canvas doesn't clip, so the straps drawn from y −26 show above
                    // the board's top edge without adding to its size. The right strap is at width
                    // − 22, so width should match the board's rendered width.
                    var straps = new Canvas { Height = 0, VerticalAlignment = VerticalAlignment.Top };
                    // two straps over the corners
                    straps.Children.Add(Art.Shape("M 22,-26 L 22,2", null, Art.B("#FFC9B48A"), 2));
                    straps.Children.Add(Art.Shape($"M {width - 22},-26 L {width - 22},2", null, Art.B("#FFC9B48A"), 2));
                    // Both children share one Grid cell, so the straps lie over the board instead
                    // of stacking after it.
                    return new Grid
                    {
                        Children =
                        {
                            b,
                            straps
                        }
                    };
                }
            default:
                {
                    // a small plaque above the rows
                    var b = new Border
                    {
                        Background = Gradient("#FF8A5A32", "#FF6A4224"),
                        BorderBrush = Art.B("#FF3E2614"), BorderThickness = new Thickness(1.5),
                        CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 2, 8, 3),
                        Margin = new Thickness(0, 0, 0, 5), HorizontalAlignment = HorizontalAlignment.Left
                    };
                    // below is 0 because the plaque's own bottom margin of 5 already gives the gap
                    // to the rows.
                    b.Child = Title(SpringName, "#FFF3E2B8", 10.5, below: 0);
                    // Left alignment keeps the plaque at the top-left over the rows instead of
                    // stretching or centring it.
                    var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
                    sp.Children.Add(b);
                    sp.Children.Add(rows);
                    return sp;
                }
        }
    }

    /// <summary>
    /// The news note, dressed as the same kind of paper as the sign.
    /// </summary>
    public static Border NewsNote(int look, TextBlock news)
    {
        // Font, alignment, wrapping, margin, line height and colour are all overwritten, so
        // whatever the caller set on news is lost. news then becomes the Border's child, so it
        // must not still have another parent.
        news.FontSize = Art.T(11);
        news.TextAlignment = TextAlignment.Left;
        news.TextWrapping = TextWrapping.Wrap;
        news.Margin = new Thickness(0);
        news.LineHeight = Art.T(14.5);
        // Colours come from NotePaper, so the note matches the sign for the same look.
        var (paper, ink, text) = NotePaper(look);
        news.Foreground = Art.B(text);
        // The hand cursor and tooltip invite a click, but no click handler is attached here; the
        // caller adds it.
        return new Border
        {
            Background = Art.B(paper),
            BorderBrush = Art.B(ink),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(9, 5, 9, 6),
            Child = news,
            Cursor = Cursors.Hand,
            ToolTip = "Click to put it away",
            Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1.5, Opacity = 0.25 }
        };
    }

    /// <returns>The paper, the inked border, and the ink text, as hex.</returns>
    public static (string Paper, string Ink, string Text) NotePaper(int look) => look switch
    {
        1 => ("#F2D4CDBC", "#FF7D735F", "#FF3A3A34"),
        2 => ("#F2F3E2B8", "#FF9C6B3F", "#FF4A3A26"),
        _ => ("#F2F7F0DC", "#FFC9B48A", "#FF4A3A26")
    };

    /// One of the signboard's lines: the dive's name, with an optional icon and stars,
    /// that lights up on hover and starts the dive on click.
    public static UIElement Row(int look, string title, string best, string what,
        Action dive, FrameworkElement? icon = null, int stars = -1)
    {
        // the tooltip adds the best result, if there is one
        if (best.Length > 0) what += "\nYour best: " + best.Replace("Best ", "");

        // puts the icon before the label and the stars after it, when there are any
        FrameworkElement Dress(TextBlock label)
        {
            // With no icon and stars below 0 (the default −1), the bare label is used.
            if (icon == null && stars < 0) return label;
            var margin = label.Margin;
            // The label's margin moves onto the wrapping line, so the spacing is applied once, not
            // twice.
            label.Margin = new Thickness(0);
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = margin, VerticalAlignment = VerticalAlignment.Center };
            // The icon is added as a child, so the element passed in must not already have a
            // parent.
            if (icon != null) line.Children.Add(icon);
            line.Children.Add(label);
            // stars 0 still draws three empty stars. Star i is filled while i < stars, so 2 fills
            // the first two and anything from 3 up fills all three.
            if (stars >= 0)
            {
                var starRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                for (int i = 0; i < 3; i++)
                    starRow.Children.Add(Art.Star(Art.T(9.5), i < stars, look == 1 ? "#A02E2C27" : "#C0FFF4DA"));
                line.Children.Add(starRow);
            }
            // The line takes over the label's grid column, so it lands where the label would have.
            Grid.SetColumn(line, Grid.GetColumn(label));
            return line;
        }

        // Each case below sets both hover and wrap. hover is then captured by the mouse handlers
        // and the SignChoice.
        Action<bool> hover = null!;
        UIElement wrap;
        switch (look)
        {
            case 1:
            {
                // a stone slab with the name; hover deepens the shadow
                Border slab = null!;
                // H captures slab, which is assigned just after. By the time a mouse event calls
                // H, it sees the finished Border.
                var c = new Grid();
                c.Children.Add(Dress(Label(title, "#FF2E2C27", 0, false)));
                void H(bool on) => slab.Background = Art.B(on ? "#48000000" : "#26000000");
                slab = new Border
                {
                    Background = Art.B("#26000000"), CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(8, 2, 6, 2), Margin = new Thickness(0, 0, 0, 2), Child = c
                };
                // Hover on the slab changes only its background brush; padding and size stay put,
                // so rows don't shift.
                hover = H; wrap = slab; break;
            }
            case 2:
            {
                // a long painted plank
                Border plank = null!;
                var c = new Grid();
                c.Children.Add(Dress(Label(title, "#FFFFF4DA", 0, false)));
                // The plank works the same way: hover raises the background's opacity and leaves
                // the layout alone.
                void H(bool on) => plank.Background = Art.B(on ? "#60FFE9C0" : "#30FFE9C0");
                plank = new Border
                {
                    Background = Art.B("#30FFE9C0"), BorderBrush = Art.B("#504E3018"),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 0, 2),
                    Child = c
                };
                hover = H; wrap = plank; break;
            }
            default:
            {
                // strips with a notched point at the right edge, like a carved sign
                var p = new Path
                {
                    Data = Geometry.Parse("M 0,0 L 0.88,0 L 1,0.5 L 0.88,1 L 0,1 Z"),
                    Stretch = Stretch.Fill,
                    Fill = Gradient("#FFA8723F", "#FF84562E"),
                    Stroke = Art.B("#FF4E3018"), StrokeThickness = 1.2
                };
                // Hover swaps both gradient stops, building a new frozen brush through Gradient on
                // each change.
                void H(bool on) => p.Fill = Gradient(on ? "#FFC08A50" : "#FFA8723F", on ? "#FF9C6A3C" : "#FF84562E");
                hover = H;
                // The path is in the cell first, so it sits behind the label. Stretch.Fill
                // stretches its unit-square geometry to the label's size, so the notch scales with
                // the text; on a 150-wide row the point starts at 132.
                var g = new Grid { Margin = new Thickness(0, 0, 0, 2) };
                g.Children.Add(p);
                // a wider inset on the right so the text clears the carved point
                g.Children.Add(Dress(Label(title, "#FFFFF4DA", 0, false, new Thickness(8, 1, 22, 1))));
                wrap = g; break;
            }
        }

        // Every case yields a Border or Grid, so this cast always holds.
        var fe = (FrameworkElement)wrap;
        // Tag carries the hover and dive actions, so code holding only the element can highlight
        // the row or start its dive without the mouse.
        fe.Tag = new SignChoice(hover, dive);
        fe.Cursor = Cursors.Hand;
        fe.ToolTip = what;
        fe.MouseEnter += (_, _) => hover(true);
        fe.MouseLeave += (_, _) => hover(false);
        // Marking the click handled stops it bubbling further up the tree, so containers don't
        // also react to the click that started the dive.
        fe.MouseLeftButtonUp += (_, a) => { a.Handled = true; dive(); };
        return wrap;
    }

    /// <summary>
    /// Centred bold heading; below is its bottom margin, the gap to whatever follows.
    /// </summary>
    private static TextBlock Title(string text, string color, double size = 13.5, double below = 3) => new TextBlock
    {
        Text = text,
        FontSize = Art.T(size),
        FontWeight = FontWeights.Bold,
        Foreground = Art.B(color),
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 0, 0, below)
    };

    /// <summary>
    /// small gives 10.5, normal weight and a left inset of 6; otherwise 12, semibold and no inset.
    /// An explicit margin replaces either inset.
    /// </summary>
    private static TextBlock Label(string text, string color, int column, bool small = false, Thickness? margin = null)
    {
        var t = new TextBlock { Text = text };
        t.FontSize = Art.T(small ? 10.5 : 12);
        t.FontWeight = small ? FontWeights.Normal : FontWeights.SemiBold;
        t.Foreground = Art.B(color);
        t.VerticalAlignment = VerticalAlignment.Center;
        t.Margin = margin ?? new Thickness(small ? 6 : 0, 0, 0, 0);
        Grid.SetColumn(t, column);
        return t;
    }

    /// <summary>
    /// An angle of 90 runs the gradient from top to bottom. Freezing makes the brush unmodifiable
    /// and cheaper to render, so one brush can be shared, like rock on both sinkhole walls.
    /// </summary>
    private static LinearGradientBrush Gradient(string top, string bottom)
    {
        var brush = new LinearGradientBrush(Art.B(top).Color, Art.B(bottom).Color, 90);
        brush.Freeze();
        return brush;
    }

    /// <summary>A colour fading to transparent downward.</summary>
    private static LinearGradientBrush Glow(string color)
    {
        var from = Art.B(color).Color;
        // Keeps the colour's channels and drops only alpha to 0 at the bottom, so the fade doesn't
        // shift hue.
        var brush = new LinearGradientBrush(from, Color.FromArgb(0, from.R, from.G, from.B), 90);
        brush.Freeze();
        return brush;
    }

    // ===================== Sinkhole: a shaft with a vent =====================
    private static void Sinkhole(Canvas c, double w, double h, double gy)
    {
        double mid = w / 2, fl = mid - Fade, fr = mid + Fade;

        c.Children.Add(Art.Rect(0, 0, w, gy, Gradient("#FF9AD3EA", "#FFE3F3EE")));
        // light beams down the shaft
        c.Children.Add(Art.Shape($"M {mid - 70},0 L {mid - 20},0 L {fr - 10},{gy} L {fl},{gy} Z", Glow("#30FFF6D0")));
        // The second beam is narrower; both beams meet the ground inside or near the pool opening.
        c.Children.Add(Art.Shape($"M {mid + 20},0 L {mid + 45},0 L {fr + 10},{gy} L {fr - 20},{gy} Z", Glow("#22FFF6D0")));
        // the sky above, birds crossing it high over the opening
        Bird(c, mid - 20, 26, 7);
        Bird(c, mid + 6, 36, 5);

        // the cliff walls, left and right, with an uneven profile
        var rock = Gradient("#FFB3A88F", "#FF7D735F");
        // Each wall has a fixed-pixel profile near its edge that curves in to the pool edge at gy
        // − 4, then drops straight to h. This frames the shaft on the pool at any width: the left
        // wall reaches fl − 4, the right fr + 4.
        c.Children.Add(Art.Shape(
            $"M 0,0 L 92,0 Q 70,30 84,58 Q 98,92 78,124 Q 66,160 {fl - 4},{gy - 4} L {fl + 2},{h} L 0,{h} Z",
            rock, Art.B("#FF6A6150"), 1.5));
        c.Children.Add(Art.Shape(
            $"M {w},0 L {w - 86},0 Q {w - 64},34 {w - 80},66 Q {w - 96},100 {w - 74},132 Q {w - 64},166 {fr + 4},{gy - 4} L {fr - 2},{h} L {w},{h} Z",
            rock, Art.B("#FF6A6150"), 1.5));

        // rock layers, faint curves following the walls
        foreach (double yy in new[] { 40.0, 78, 112, 150, 186 })
        {
            // For the two lowest layers (150 and 186, past 140) the end point moves 10 further
            // into the shaft: 88 instead of 78 on the left, w − 86 instead of w − 76 on the right.
            // The right-hand lines sit 8 lower.
            c.Children.Add(Art.Shape($"M 0,{yy} Q 40,{yy - 6} {78 - (yy > 140 ? -10 : 0)},{yy + 2}", null, Art.B("#606A6150"), 1.5));
            c.Children.Add(Art.Shape($"M {w},{yy + 8} Q {w - 40},{yy + 2} {w - 76 + (yy > 140 ? -10 : 0)},{yy + 10}", null, Art.B("#606A6150"), 1.5));
        }

        // grass tufts at both openings
        c.Children.Add(Art.Shape("M 0,0 L 96,0 Q 90,8 76,10 L 0,12 Z", Art.B("#FF6FA35C")));
        c.Children.Add(Art.Shape($"M {w},0 L {w - 90},0 Q {w - 84},8 {w - 70},10 L {w},12 Z", Art.B("#FF6FA35C")));

        // bushes, vines and roots on the walls
        Bush(c, 70, 6, 18);
        Bush(c, w - 64, 6, 20);
        // side +1 or −1 sets which way a vine's waves bulge and where its first leaf falls.
        Vine(c, 84, 8, 120, 1); Vine(c, 62, 10, 80, -1);
        Vine(c, w - 76, 8, 140, -1); Vine(c, w - 54, 10, 70, 1);
        Roots(c, 40, 12, 60); Roots(c, w - 30, 12, 50);
        // ferns on the walls and at the foot
        Fern(c, 74, 126, 22, 1);
        Fern(c, w - 76, 134, 22, 1);
        Fern(c, fl - 10, gy - 6, 18, 0.8);
        Fern(c, fr + 12, gy - 6, 20, 0.8);

        // The pool is drawn after the walls, so its rock edges and water lie over the walls' lower
        // ends.
        Pool(c, w, h, gy, WaterOf(1));

        // a couple of fish swimming slowly in the pool
        Fish(c, mid - 20, gy + 30, left: false);
        // left only sets the first frame's facing and shifts the seed; the closure then resets the
        // facing from the fish's motion.
        Fish(c, mid + 16, gy + 44, left: true);
        // a butterfly drifting in the shaft
        Butterfly(c, w - 110, 160);
    }

    // ===================== Grotto: under a cliff, with a stream =====================
    private static void Grotto(Canvas c, double w, double h, double gy)
    {
        double mx = w / 2, fl = mx - Fade, fr = mx + Fade;

        c.Children.Add(Art.Rect(0, 0, w, gy, Gradient("#FF86C6E4", "#FFDFF1EA")));
        // the hills behind, and the cliff above
        c.Children.Add(Art.Shape($"M 0,{gy - 60} Q {w * .3},{gy - 100} {w * .55},{gy - 66} Q {w * .8},{gy - 96} {w},{gy - 70} L {w},{gy} L 0,{gy} Z", Art.B("#FF94C29C")));
        var cliff = Gradient("#FFA39A86", "#FF6C6455");
        // The cliff spans from fl − 50, 100 left of the middle, to fr + 52. It closes along the
        // ground line, so the dark mouth drawn next sits on its face.
        c.Children.Add(Art.Shape(
            $"M {fl - 50},{gy} Q {fl - 56},{gy - 70} {mx - 30},{gy - 98} Q {mx + 10},{gy - 116} {fr + 30},{gy - 88} Q {fr + 60},{gy - 60} {fr + 52},{gy} Z",
            cliff, Art.B("#FF5E5648"), 1.5));
        // a line across the cliff face
        c.Children.Add(Art.Shape($"M {fl - 30},{gy - 40} Q {mx - 20},{gy - 70} {fr + 10},{gy - 56}", null, Art.B("#507A705E"), 2));
        // the mouth, with its rim
        c.Children.Add(Art.Shape($"M {fl + 6},{gy} Q {fl + 4},{gy - 52} {mx},{gy - 58} Q {fr - 4},{gy - 52} {fr - 6},{gy} Z", Gradient("#FF141C22", "#FF2A3A44")));
        // Same outline as the mouth but left open, so the rim stroke doesn't run along the ground
        // line.
        c.Children.Add(Art.Shape($"M {fl + 6},{gy} Q {fl + 4},{gy - 52} {mx},{gy - 58} Q {fr - 4},{gy - 52} {fr - 6},{gy}", null, Art.B("#FF57503F"), 3));
        // green over the cliff top, with ferns on it
        c.Children.Add(Art.Shape($"M {mx - 40},{gy - 100} Q {mx},{gy - 120} {fr + 20},{gy - 94} Q {mx + 10},{gy - 104} {mx - 40},{gy - 100} Z", Art.B("#FF6E9E58")));
        Fern(c, mx - 36, gy - 98, 18, 0.9);
        Fern(c, fr + 24, gy - 88, 16, 0.9);

        // vines climbing the cliff either side
        Vine(c, fl + 14, gy - 50, 30, 1);
        Vine(c, fr - 10, gy - 52, 36, -1);

        // a crooked tree with hanging branches at the left
        c.Children.Add(Art.Shape($"M 34,{gy} Q 30,{gy - 60} 46,{gy - 110}", null, Art.B("#FF6B4C33"), 7));
        // Each pair is a branch's x and its drop from gy − 128; the 120 branch reaches gy − 8.
        foreach (var (fx, r) in new (double fx, double r)[] { (10, 90), (24, 110), (40, 120), (56, 104), (70, 84), (82, 64) })
            c.Children.Add(Art.Shape($"M {fx + 6},{gy - 128} Q {fx - 4},{gy - 128 + r * 0.5} {fx},{gy - 128 + r}", null, Art.B("#FF7FB565"), 3));
        // The canopy is drawn after the branches so their tops disappear under it.
        c.Children.Add(Art.Ellipse(46, gy - 128, 96, 40, Art.B("#FF8CC070")));
        // Grass and pool come after the tree, so the grass strip covers the trunk's foot.
        Grass(c, w, gy);
        Pool(c, w, h, gy, WaterOf(2));
        // the stream in, over a stone into the pool
        c.Children.Add(Art.Shape($"M {fl - 6},{gy + 10} L {fl + 34},{gy + 4}", null, Art.B("#FF7A5A3E"), 8));   // stream bed
        c.Children.Add(Art.Ellipse(fl + 34, gy + 4, 7, 8, Art.B("#FF9C7A56")));                                 // pour over a stone
        // pond life: a turtle at the near bank, a fish under the surface
        Turtle(c, fl + 16, gy + 2);
        Fish(c, mx + 18, gy + 30, left: true);
        // flowers at the mouth's sides and along the cliff base either side
        Flowers(c, new[] { (fr + 40, gy - 8), (fr + 52, gy - 12), (fr + 64, gy - 7), (fl - 70, gy - 9), (fl - 82, gy - 6) }, "#FFF29BC4");
        Flowers(c, new[] { (fr + 46, gy - 4), (fl - 76, gy - 3), (w - 18, gy - 8) }, "#FFF7E38A");
        Reeds(c, fr + 6, gy + 2);
        // a butterfly among the wildflowers
        Butterfly(c, fr + 70, gy - 40);
    }

    // ===================== pieces =====================

    public sealed record Water(string PoolTop, string PoolBottom, string Tunnel, string TunnelGlow, string FreeTop, string FreeMid, string FreeBottom, string BackTop, string BackBottom);

    /// <summary>
    /// Speed is in units per second along x, and Phase offsets the bob and the wing-beat cycle.
    /// Wings and At are the transforms Animate writes to.
    /// </summary>
    private sealed record FlyingBird(double StartX, double Y, double Size, double Speed, double Phase, ScaleTransform Wings, TranslateTransform At);

    /// <summary>
    /// The water colours for each entrance.
    /// </summary>
    public static Water WaterOf(int look) => look switch
    {
        1 => new Water("#FF1C4766", "#FF040A14", "#FF0A1828", "#0C7FA8D0", "#E0245478", "#EC0A1A30", "#F402060C", "#8C0C1A2A", "#B402050A"),
        2 => new Water("#FF2C6A4A", "#FF061C12", "#FF0C2E1E", "#0E8FC8A0", "#E0286A4C", "#EC0C2E1E", "#F4030E08", "#8C0A2218", "#B4030C07"),
        _ => new Water("#FF4FB0C4", "#FF14485E", "#FF175069", "#14A9D6E0", "#E03FA6C2", "#E8165A7A", "#F0061E33", "#8C123A4C", "#B0061420"),
    };

    /// <summary>
    /// Draws the pool water, then rock walls that step in from the pool edges to a tunnel, then
    /// shading and the water line on top.
    /// </summary>
    private static void Pool(Canvas c, double w, double h, double gy, Water water)
    {
        double mid = w / 2, fl = mid - Fade, fr = mid + Fade;

        // the hole: the water, and a rock wall on each side narrowing into the tunnel
        double tunnelW = 48;   // half the tunnel's width

        // The fill reaches 4 past each pool edge, so the walls overlap it and leave no gap.
        c.Children.Add(Art.Rect(fl - 4, gy, fr - fl + 8, h - gy, Gradient(water.PoolTop, water.PoolBottom)));
        var rock = Gradient("#FF8E8574", "#FF31424F");
        // The left wall runs from the scene's left edge to the pool edge, then steps inward down
        // to the tunnel edge at mid − 48; with w = 800 the tunnel spans 352 to 448.
        c.Children.Add(Art.Shape($"M 0,{gy + 2} L {fl + 2},{gy + 2} L {fl + 8},{gy + 18} L {fl + 2},{gy + 30} L {mid - tunnelW + 10},{gy + 42} L {mid - tunnelW + 4},{gy + 56} L {mid - tunnelW},{h} L 0,{h} Z", rock));
        c.Children.Add(Art.Shape($"M {w},{gy + 2} L {fr - 2},{gy + 2} L {fr - 10},{gy + 14} L {fr - 4},{gy + 28} L {mid + tunnelW - 8},{gy + 40} L {mid + tunnelW - 2},{gy + 58} L {mid + tunnelW},{h} L {w},{h} Z", rock));

        // cracks on the walls, and the tunnel darkening downward
        c.Children.Add(Art.Shape($"M {fl + 4},{gy + 22} L {fl - 20},{gy + 26} M {fr - 6},{gy + 20} L {fr + 22},{gy + 24} M {mid - tunnelW + 6},{gy + 50} L {fl - 30},{gy + 54}", null, Art.B("#40232B33"), 1.5));
        // Draw always makes h − gy equal to Ground (70), so this darkening band is 30 tall and
        // covers the bottom of the tunnel.
        c.Children.Add(Art.Rect(mid - tunnelW, gy + 40, tunnelW * 2, h - gy - 40, Gradient("#00000000", "#90081820")));
        // the brighter water line
        c.Children.Add(Art.Shape($"M {fl},{gy} L {fr},{gy}", null, Art.B("#C0E6FAFF"), 2));
    }

    /// <summary>
    /// The strip spans gy − 14 to gy + 6. Blades start at x 4 and repeat every 9 until w.
    /// </summary>
    private static void Grass(Canvas c, double w, double gy)
    {
        c.Children.Add(Art.Rect(0, gy - 14, w, 20, Gradient("#FF79A95E", "#FF5F8A4C")));
        c.Children.Add(Art.Shape($"M 0,{gy - 14} L {w},{gy - 14}", null, Art.B("#FF94C274"), 4));
        for (double x = 4; x < w; x += 9)
            c.Children.Add(Art.Shape($"M {x},{gy - 12} L {x + 2},{gy - 19}", null, Art.B("#FF94C274"), 1.5));
    }

    private static Canvas Pine(double x, double ground, double height)
    {
        // Not hit-testable, so trees never catch mouse events meant for the menu.
        var g = new Canvas { IsHitTestVisible = false };
        g.Children.Add(Art.Shape($"M {x},{ground} L {x},{ground - height * .2}", null, Art.B("#FF6B4C33"), 4));
        // three stacked triangles
        for (int i = 0; i < 3; i++)
        {
            // Tiers move down and widen as i grows: for height 100, the tops are 100, 78 and 56
            // above the ground and the half-widths 18, 25 and 32, so each tier overlaps the one
            // above it.
            double top = ground - height * (1 - i * .22);
            double bot = ground - height * (.45 - i * .12);
            double half = height * (.18 + i * .07);
            g.Children.Add(Art.Shape($"M {x},{top} L {x + half},{bot} L {x - half},{bot} Z", Art.B(i % 2 == 0 ? "#FF3F7A55" : "#FF4A8A60")));
        }
        return g;
    }

    private static void Fern(Canvas c, double x, double y, double size, double spread)
    {
        // a 140-degree spray of fronds, reaching up
        const int fronds = 7;
        for (int i = 0; i < fronds; i++)
        {
            // Angles run from −160° to −20° in six steps of about 23.3°, centred on −90°, which is
            // straight up since y grows downward. spread scales each angle's distance from −90°,
            // so 0.8 gives −146° to −34°.
            double ang = (-160 + i * 140 / (double)(fronds - 1)) * Math.PI / 180;
            ang = -Math.PI / 2 + (ang + Math.PI / 2) * spread;
            double ex = x + Math.Cos(ang) * size;
            double ey = y + Math.Sin(ang) * size * .9;
            // The control point sits 0.6 along the frond and is lifted a quarter of size, so each
            // frond arches up before it bends.
            double cx = x + Math.Cos(ang) * size * .6, cy = y + Math.Sin(ang) * size * .6 - size * .25;
            int shade = i % 2;
            c.Children.Add(Art.Shape($"M {x},{y} Q {cx},{cy} {ex},{ey}", null, Art.B(shade == 0 ? "#FF4E8F45" : "#FF63A852"), 3.2));
            // a highlight along each frond
            c.Children.Add(Art.Shape($"M {x},{y} Q {cx},{cy} {ex},{ey}", null, Art.B("#5090D070"), 1));
        }
    }

    private static void Bush(Canvas c, double x, double y, double r)
    {
        // three overlapping rounded bumps, lit from the front
        c.Children.Add(Art.Ellipse(x - r * .6, y, r * 1.4, r, Art.B("#FF4F8A45")));
        c.Children.Add(Art.Ellipse(x + r * .5, y + 2, r * 1.3, r * .9, Art.B("#FF5E9C50")));
        c.Children.Add(Art.Ellipse(x, y - r * .3, r * 1.2, r * .9, Art.B("#FF6EAD5C")));
    }

    /// <summary>
    /// The base is at y and the crown near y − h; the right side drops to y − 0.3h before going
    /// straight down.
    /// </summary>
    private static void Boulder(Canvas c, double x, double y, double w, double h)
    {
        // a rounded mass rising from the ground, with a dark edge
        c.Children.Add(Art.Shape($"M {x - w / 2},{y} Q {x - w / 2 - 2},{y - h * .8} {x - w * .1},{y - h} Q {x + w * .4},{y - h * 1.02} {x + w / 2},{y - h * .3} L {x + w / 2},{y} Z",
            Gradient("#FFA8A08E", "#FF6F6857"), Art.B("#FF5E5848"), 1));
        c.Children.Add(Art.Shape($"M {x - w * .42},{y - h * .7} Q {x - w * .1},{y - h * 1.08} {x + w * .38},{y - h * .62} Q {x},{y - h * .8} {x - w * .42},{y - h * .7} Z",
            Art.B("#FF6FA052")));   // mossy cap
    }

    private static void Reeds(Canvas c, double x, double y)
    {
        // Each tuple is offset, height and lean; the lean moves the tip sideways and a third of it
        // moves the curve's middle.
        foreach (var (xo, h, lean) in new[] { (0.0, 40.0, -4.0), (6.0, 48.0, 2.0), (12.0, 36.0, 6.0), (-6.0, 30.0, -8.0) })
        {
            double bx = x + xo;
            c.Children.Add(Art.Shape($"M {bx},{y} Q {bx + lean * .3},{y - h * .5} {bx + lean},{y - h}", null, Art.B("#FF6E9A4A"), 2));
            // Only reeds taller than 34 get a head, so the 30-tall one doesn't.
            if (h > 34)
                c.Children.Add(Art.Ellipse(bx + lean * .9, y - h + 8, 4.5, 11, Art.B("#FF7A5232")));
        }
    }

    private static void Lily(Canvas c, double x, double y, double r, bool flower)
    {
        // A large arc from the right edge back near the start leaves a narrow wedge open between
        // the centre and the rim, the pad's notch.
        c.Children.Add(Art.Shape($"M {x},{y} L {x + r},{y - r * .15} A {r},{r * .4} 0 1 1 {x + r * .95},{y + r * .2} Z", Art.B("#FF5E9E4E")));
        if (flower)
        {
            c.Children.Add(Art.Ellipse(x - 2, y - 3, 7, 5, Art.B("#FFF6C6DA")));
            c.Children.Add(Art.Ellipse(x + 2, y - 3, 7, 5, Art.B("#FFF0B0CA")));
            c.Children.Add(Art.Ellipse(x, y - 4, 3, 3, Art.B("#FFF7E38A")));
        }
    }

    private static void Flowers(Canvas c, IEnumerable<(double X, double Y)> at, string color)
    {
        // Each stem runs from 8 below the point up to the flower head.
        foreach (var (x, y) in at)
        {
            c.Children.Add(Art.Shape($"M {x},{y + 8} L {x},{y}", null, Art.B("#FF5E8F45"), 1.2));
            c.Children.Add(Art.Ellipse(x, y, 5, 5, Art.B(color)));
        }
    }

    private static void Vine(Canvas c, double x, double y, double length, int side)
    {
        string d = $"M {x},{y}";
        // One wave per full 20 of length; a length of 70 gives three waves ending 60 below the
        // start.
        for (double yy = 20; yy <= length; yy += 20)
            d += $" Q {x + side * 7},{y + yy - 10} {x},{y + yy}";
        c.Children.Add(Art.Shape(d, null, Art.B("#FF4F7F3E"), 1.8));
        for (double yy = 12; yy < length; yy += 14)
            c.Children.Add(Art.Ellipse(x + side * (((yy / 14) % 2 < 1) ? 4 : -4), y + yy, 7, 4.5, Art.B("#FF67A653")));
    }

    private static void Roots(Canvas c, double x, double y, double length)
    {
        c.Children.Add(Art.Shape($"M {x},{y} Q {x - 6},{y + length * .5} {x + 3},{y + length}", null, Art.B("#FF7A5A3E"), 1.6));
        c.Children.Add(Art.Shape($"M {x + 6},{y} Q {x + 12},{y + length * .4} {x + 6},{y + length * .7}", null, Art.B("#FF7A5A3E"), 1.3));
    }

    private static void Heron(Canvas c, double x, double y)
    {
        // two long legs going down into the water
        c.Children.Add(Art.Shape($"M {x - 2},{y + 4} L {x - 4},{y + 20} M {x + 4},{y + 4} L {x + 5},{y + 20}", null, Art.B("#FF5A5A52"), 1.4));
        // body
        var lean = new RotateTransform(0, x, y + 4);   // animated: the body bows
        // The body turns about the legs' top, (x, y + 4), so the bow pivots over the legs.
        var body = Art.Shape($"M {x - 12},{y - 2} Q {x - 4},{y - 12} {x + 10},{y - 6} Q {x + 6},{y + 6} {x - 6},{y + 4} L {x - 16},{y + 8} Z", Art.B("#FF8FA3B0"));
        body.RenderTransform = lean;
        c.Children.Add(body);
        // neck and head, turning on their own and bowing with the body
        var head = new Canvas();
        // In the group the head's own turn about the neck base is applied first, then the shared
        // lean, so the head turns on its own and still follows the body's bow.
        head.RenderTransform = new TransformGroup { Children = { new RotateTransform(0, x + 6, y - 6), lean } };
        head.Children.Add(Art.Shape($"M {x + 6},{y - 6} Q {x + 2},{y - 18} {x - 4},{y - 22} Q {x - 10},{y - 28} {x - 4},{y - 32}", null, Art.B("#FFC8D2D8"), 3));
        head.Children.Add(Art.Ellipse(x - 5, y - 32, 7, 6, Art.B("#FFDCE3E7")));
        // the beak, and the eye
        head.Children.Add(Art.Shape($"M {x - 8},{y - 32} L {x - 20},{y - 29}", null, Art.B("#FFE0B040"), 1.6));
        head.Children.Add(Art.Shape($"M {x - 3},{y - 34} L {x + 6},{y - 36}", null, Art.B("#FF2E3338"), 1.2));
        c.Children.Add(head);
        // turn is the group's first child, the head's own rotation.
        var turn = (RotateTransform)((TransformGroup)head.RenderTransform).Children[0];
        // sways gently, then every 12 s bows down over the water and back
        moves.Add(t =>
        {
            // p is the place in a 12 s cycle: rest until 8.6, ease down over 0.8 s, hold until
            // 10.2, ease back up by 11, rest again. At p = 9.0, e = Ease(0.5) = 0.5.
            double p = t % 12.0; double e = p < 8.6 ? 0 : p < 9.4 ? Ease((p - 8.6) / .8) : p < 10.2 ? 1 : p < 11 ? 1 - Ease((p - 10.2) / .8) : 0;
            // At the full bow the sway weight is 0 and the head holds at −46°.
            turn.Angle = Math.Sin(t * .7) * 3 * (1 - e) - 46 * e;   // the head turns down as it bows
            lean.Angle = -8 * e;   // the bow: whole body dips forward over the water
        });
    }
    /// <summary>
    /// Smoothstep for k in 0 to 1: maps 0, 0.5 and 1 to themselves with a flat slope at both ends,
    /// so moves start and stop without a jolt.
    /// </summary>
    private static double Ease(double k) => k * k * (3 - 2 * k);

    private static void Dragonfly(Canvas c, double x, double y)
    {
        var g = new Canvas { IsHitTestVisible = false };
        // The wings scale about the dragonfly's own point (x, y), so beating doesn't shift them.
        var wings = new ScaleTransform(1, 1, x, y);
        var f = new Canvas { RenderTransform = wings };
        f.Children.Add(Art.Ellipse(x - 5, y - 3, 10, 4, Art.B("#7FD8F0FF")));
        f.Children.Add(Art.Ellipse(x + 5, y - 3, 10, 4, Art.B("#7FD8F0FF")));
        f.Children.Add(Art.Ellipse(x - 4, y + 2, 9, 3.5, Art.B("#6FD8F0FF")));
        f.Children.Add(Art.Ellipse(x + 4, y + 2, 9, 3.5, Art.B("#6FD8F0FF")));
        g.Children.Add(f);
        g.Children.Add(Art.Shape($"M {x},{y - 3} L {x},{y + 12}", null, Art.B("#FF2B8C9C"), 2));
        var at = new TranslateTransform();   // darts between hover points, one leg per 3.2 s
        g.RenderTransform = at;
        c.Children.Add(g);
        moves.Add(t =>
        {
            // A new leg starts every 3.2 s. frac reaches 1 after a twelfth of the leg, about 0.27
            // s, so the dragonfly darts and then hovers: at t = 3.3, frac is 0.375.
            double s = t / 3.2, leg = Math.Floor(s);
            double frac = Math.Min(1, (s - leg) * 12);
            var (x0, y0) = Wander(leg);
            var (x1, y1) = Wander(leg + 1);
            double e = Ease(frac);
            at.X = x0 + (x1 - x0) * e + Math.Sin(t * 3.1) * .8;   // the hover: small wobbles on top
            at.Y = y0 + (y1 - y0) * e + Math.Sin(t * 4.3) * 1.2;
            // The wing height swings between 0.65 and 1.
            wings.ScaleY = .65 + .35 * Math.Abs(Math.Sin(t * 26));
        });
    }

    /// <summary>Hover points for the dragonfly, dashed between.</summary>
    internal static (double X, double Y) Wander(double n) => (Math.Sin(n * 2.4) * 22, Math.Cos(n * 1.7) * 8);

    /// <summary>
    /// A bird crossing the sky: a little V that drifts along and flaps its wings,
    /// moved by <see cref="Animate"/>.
    /// </summary>
    private static void Bird(Canvas c, double x, double y, double s)
    {
        // The V is drawn about the origin. The group applies the wing scale first and then the
        // move, so flaps squash about the bird's own centre.
        var wings = new ScaleTransform(1, 1);
        var at = new TranslateTransform(x, y);
        // the wings, like a gull's silhouette at a glance
        var mark = Art.Shape($"M {-s},0 Q {-s / 2},{-s * .6} 0,0 Q {s / 2},{-s * .6} {s},0", null, Art.B("#FF3D4A52"), 1.5);
        mark.RenderTransform = new TransformGroup { Children = { wings, at } };
        c.Children.Add(mark);
        // Birds alternate speed 7 and 7.4 by the list's count, and each new bird's phase is 0.9
        // more than the last.
        birds.Add(new FlyingBird(x, y, s, Speed: 7 + birds.Count % 2 * .4, Phase: birds.Count * .9, wings, at));
    }

    /// <summary>Moves everything in the entrance to time t.</summary>
    public static void Animate(double t)
    {
        // Does nothing until Draw has recorded a width.
        if (sceneWidth <= 0) return;
        foreach (var m in moves) m(t);
        // Birds wrap over the width plus 200, so they fly off past the right edge before coming
        // back in from the left.
        double span = sceneWidth + 200;
        foreach (var b in birds)
        {
            // With w = 800 the span is 1000, so x stays from −20 to 980. A bird starting at x 528
            // with speed 7 at t = 100 gives (548 + 700) % 1000 − 20 = 228.
            double x = (b.StartX + 20 + b.Speed * t) % span - 20;
            b.At.X = x;
            b.At.Y = b.Y + Math.Sin(t * .45 + b.Phase) * 3;
            // a burst of wing-beats, then a glide
            double beat = (t + b.Phase * 1.7) % 6;
            // For the first 1.1 s the wings flap at 3.2 beats per second, with ScaleY from −0.6 to
            // 1.1 (negative flips the V); after that they glide at 0.47 to 0.63.
            b.Wings.ScaleY = beat < 1.1 ? .25 + .85 * Math.Cos(beat * 2 * Math.PI * 3.2) : .55 + .08 * Math.Sin(t * 1.5 + b.Phase);
        }
    }

    /// <summary>A butterfly: a bobbing drift, its wings folding in and out.</summary>
    private static void Butterfly(Canvas c, double x, double y)
    {
        var g = new Canvas { IsHitTestVisible = false };
        var flap = new ScaleTransform(1, 1, x, y);
        var wings = new Canvas { RenderTransform = flap };
        // two pairs of orange wings
        wings.Children.Add(Art.Ellipse(x - 4, y - 2, 7, 6, Art.B("#FFF2A541")));
        wings.Children.Add(Art.Ellipse(x + 4, y - 2, 7, 6, Art.B("#FFF2A541")));
        wings.Children.Add(Art.Ellipse(x - 3, y + 3, 5, 4, Art.B("#FFE08A2E")));
        wings.Children.Add(Art.Ellipse(x + 3, y + 3, 5, 4, Art.B("#FFE08A2E")));
        g.Children.Add(wings);
        g.Children.Add(Art.Shape($"M {x},{y - 4} L {x},{y + 5}", null, Art.B("#FF3D3328"), 1.2));   // the body
        var at = new TranslateTransform(); g.RenderTransform = at;
        c.Children.Add(g);
        // a slow loop in the air, with a quick flap
        double seed = x * .37;   // no two butterflies drift in step
        moves.Add(t =>
        {
            // seed comes from the start x, so butterflies at different places drift out of step.
            // The drift stays within about 23 sideways and 10.5 up or down.
            at.X = Math.Sin(t * .31 + seed) * 18 + Math.Sin(t * .83) * 5;
            at.Y = Math.Sin(t * .47 + seed) * 9 + Math.Sin(t * 5.5) * 1.5;
            // ScaleX runs from 0.25 to 1 about the body, so the wings fold in and open out.
            flap.ScaleX = .25 + .75 * Math.Abs(Math.Cos(t * 7));
        });
    }

    /// <summary>A turtle at the near bank: head, shell and shell lines.</summary>
    private static void Turtle(Canvas c, double x, double y)
    {
        c.Children.Add(Art.Ellipse(x + 13, y - 1, 7, 5, Art.B("#FF6E8A4A")));   // the head
        // The shell is a half-ellipse on the line y + 2, closed flat along its base.
        c.Children.Add(Art.Shape($"M {x - 11},{y + 2} A 11,8 0 0 1 {x + 11},{y + 2} Z", Art.B("#FF5E7A3E"), Art.B("#FF3F5428"), 1));   // the shell
        c.Children.Add(Art.Shape($"M {x - 4},{y - 4} L {x + 4},{y - 4} M {x},{y - 6} L {x},{y + 1}", null, Art.B("#FF7E9A58"), 1));   // the carapace lines
    }

    /// <summary>
    /// A small fish swimming slowly out and back, turning to face where it goes.
    /// </summary>
    private static void Fish(Canvas c, double x, double y, bool left)
    {
        var g = new Canvas { IsHitTestVisible = false };
        // Body and tail are drawn about the origin, so the facing flip mirrors the fish in place
        // before it is moved to its spot.
        g.Children.Add(Art.Ellipse(0, 0, 12, 5, Art.B("#C0F29A55")));
        g.Children.Add(Art.Shape("M -5,0 L -10,-3 L -10,3 Z", Art.B("#C0F29A55")));
        var face = new ScaleTransform(left ? -1 : 1, 1);
        var at = new TranslateTransform(x, y);
        g.RenderTransform = new TransformGroup { Children = { face, at } };
        c.Children.Add(g);
        // The seed offsets the swim so fish don't move in step; left adds 2 to it.
        double seed = x * .13 + (left ? 2 : 0);
        moves.Add(t =>
        {
            double p = t * .35 + seed;           // slow
            double dx = Math.Sin(p) * 14;        // out and back
            at.X = x + dx;
            at.Y = y + Math.Sin(t * .9 + seed) * 1.5;
            // cos(p) has the sign of the change in sin(p), so the fish faces right while dx grows
            // and left while it shrinks.
            face.ScaleX = Math.Cos(p) >= 0 ? 1 : -1;   // turns to face where it is going
        });
    }
}
