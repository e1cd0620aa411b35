/*
 * Draws and refreshes the dive HUD, runs the first-dive lesson card and sets up the self-closing
 * results card, all as children of the root canvas. BuildHud, BuildLesson and BuildResults each
 * build their part once, and the HUD and lesson positions follow the HUD's size through
 * SizeChanged handlers. UpdateHud is called repeatedly and only writes a readout when its rounded
 * value differs from the cached shown value. ResetHud clears those caches, so the next update
 * rewrites everything. The coach object drives the lesson: its Changed event calls ShowLesson, and
 * FinishLesson clears it and records that onboarding is done.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace CaveDive;

// HUD: compass and readouts, the goal panel, and the hint.
// First-dive lesson (r25): a coach walks through one dive, showing the keys for each step.
// Results card (r25): the dive result on ruled paper. It closes itself when the away timer
// ticks; hovering pauses that.
internal sealed partial class DiveWindow
{
    void BuildHud()
    {
        // Compass at the left edge; the air arc rides on top of the dial.
        var ring = new Grid { Width = RingSize, Height = RingSize, VerticalAlignment = VerticalAlignment.Center };
        ring.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Stroke = Art.B("#FF1C3A3C"),
            StrokeThickness = 6,
            Margin = new Thickness(2.5)
        });
        ring.Children.Add(airArc);
        // A short needle at the rim, turned about the centre.
        var needle = new System.Windows.Shapes.Line
        {
            X1 = 25, Y1 = -1, X2 = 25, Y2 = 8,
            Stroke = Art.B("#FFFF7A2E"), StrokeThickness = 2.5,
            RenderTransform = new RotateTransform(240, 25, 25)
        };
        ring.Children.Add(new Canvas { Children = { needle } });
        ring.Children.Add(ringText);

        hudAirRing.RadiusX = hudAirRing.RadiusY = 30;
        ring.Children.Add(hudAirRing);

        // Right of the compass: air %, the clock, and the depth under it.
        var readout = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(9, 0, 2, 0)
        };
        // Two auto-width columns: the caption goes in column 0 and its value in column 1, one row
        // per entry.
        readout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        readout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        airText.FontSize = Art.T(10.5);
        airText.FontWeight = FontWeights.Bold;
        airText.Foreground = Art.B(Lcd);
        airText.Margin = new Thickness(0, 0, 0, 1);

        // The tuple array fixes both the row order and the caption text, so adding a readout here
        // also adds its grid row.
        var labels = new (string Caption, TextBlock Value)[] { ("AIR", airText), ("TIME", timeText), ("DEPTH", depthText) };
        for (int i = 0; i < labels.Length; i++)
        {
            // A row is added per entry, so row i exists before the caption and the value are
            // placed in it.
            readout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var caption = new TextBlock
            {
                Text = labels[i].Caption,
                FontSize = Art.T(9),
                FontWeight = FontWeights.Bold,
                Foreground = Art.B(LcdDim),
                Margin = new Thickness(0, 0, 8, 1),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(caption, i);
            Grid.SetRow(labels[i].Value, i);
            Grid.SetColumn(labels[i].Value, 1);
            readout.Children.Add(caption);
            readout.Children.Add(labels[i].Value);
        }

        var panel = new Border
        {
            Background = Art.B("#FF0B1F22"),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(8, 7, 8, 7),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { ring, readout } }
        };
        var cue = new Border
        {
            Background = Art.B("#FF15191E"),
            BorderBrush = Art.B("#FF2A3038"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(5),
            VerticalAlignment = VerticalAlignment.Top,
            Child = panel,
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 3, Opacity = 0.35 }
        };

        // Goal panel: what the next try is for, and which stars it checks. r20: no scores.
        goalText.FontSize = Art.T(10.5);
        goalText.FontWeight = FontWeights.ExtraBold;
        goalText.Foreground = Art.B(SlateInk);
        goalText.Margin = new Thickness(0, 0, 0, 4);

        var goal = new StackPanel();
        goal.Children.Add(goalText);
        for (int i = 0; i < 3; i++)
        {
            hudStars[i] = Art.Star(Art.T(10.5), false, SlateStarEmpty);
            hudStars[i].Margin = new Thickness(0, 0, 5, 0);
            hudStars[i].VerticalAlignment = VerticalAlignment.Center;
            hudStarText[i] = new TextBlock
            {
                FontSize = Art.T(9.5), Foreground = Art.B("#FF46525C"),
                VerticalAlignment = VerticalAlignment.Center
            };
            goal.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 1, 0, 0),
                Children = { hudStars[i], hudStarText[i] }
            });
        }
        var info = new Border
        {
            Background = Art.B("#FFF4F6F2"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 6, 8, 7),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = goal,
            Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 2, Opacity = 0.25 }
        };
        // Column 1 is the star-width column of the wrap grid, so the goal panel takes whatever
        // width remains after the compass cue.
        Grid.SetColumn(info, 1);

        var wrap = new Grid();
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        wrap.Children.Add(cue);
        wrap.Children.Add(info);
        hud.IsHitTestVisible = false;   // clicks pass through to settings if it is open
        hud.Child = wrap;
        Canvas.SetLeft(hud, 8);
        // Only the top is set here; the hint's top is derived from the HUD's height in the
        // SizeChanged handler below.
        Canvas.SetTop(hud, ContentTop);
        root.Children.Add(hud);

        hint.Background = Art.B("#D00C2B52");
        hint.CornerRadius = new CornerRadius(11);
        hint.Padding = new Thickness(12, 7, 12, 8);
        hint.Child = new TextBlock
        {
            FontSize = Art.T(11.5),
            Foreground = Brushes.White,
            LineHeight = Art.T(15),
            TextAlignment = TextAlignment.Center,
            Text = HintText()
        };
        root.Children.Add(hint);

        // The hint sits 6 pixels under the HUD's actual height, so it moves whenever the HUD grows
        // or shrinks, for example when goal text wraps.
        hud.SizeChanged += (_, _) =>
            Canvas.SetTop(hint, ContentTop + hud.ActualHeight + 6);

        // Sets every cached value to its sentinel so the first UpdateHud writes all readouts and
        // stars.
        ResetHud();
    }

    void ResetHud()
    {
        // -1 never equals a real percent, second count, depth or band, so each comparison in
        // UpdateHud fails once and forces a write.
        shownAir = shownSeconds = shownDepth = airShade = -1;
        // Null matches neither true nor false in HudStar, so each star is set on its next call
        // whatever its state.
        Array.Fill(hudStarOn, null);
    }

    // maintenance: avoid redundant updates
    void UpdateHud()
    {
        // Air is clamped to 0..100 and then rounded, so 99.6 shows 100% and a full ring, and a
        // negative reading shows 0%.
        int percent = (int)Math.Round(Math.Clamp(air, 0, 100));
        if (percent != shownAir)
        {
            shownAir = percent;
            airText.Text = $"{percent}%";
            ringText.Text = percent.ToString();
            airArc.Data = Arc(percent / 100.0);
            // The band reads the unrounded air, so air 33.6 shows 34% yet stays in band 0. It is
            // only rechecked when the rounded percent changes.
            int band = air < 34 ? 0 : air < 67 ? 1 : 2;
            if (band != airShade)
            {
                airShade = band;
                airArc.Stroke = Art.B(band == 0 ? "#FFF27A5A" : band == 1 ? "#FFF2B35A" : Lcd);
            }
        }

        // The cast truncates, so the clock advances once per whole second of elapsed time.
        int seconds = (int)elapsed;
        if (seconds != shownSeconds)
        {
            shownSeconds = seconds;
            timeText.Text = Clock(seconds);
        }

        int depth = Depth();
        if (depth != shownDepth)
        {
            shownDepth = depth;
            depthText.Text = $"{depth} m";
        }

        // Star 0 follows GoalMet, star 1 holds while at least a third of the air remains, and star
        // 2 holds while elapsed time is within diveTarget.
        HudStar(0, GoalMet);
        HudStar(1, air >= Score.ThirdOfAir);
        HudStar(2, elapsed <= diveTarget);
    }

    // Vertical distance below the cave panel, twenty pixels to the metre.
    int Depth() => cave == null
        ? 0
        : (int)Math.Max(0, (pos.Y - cave.Panel.Bottom) / 20.0);

    // Circular gauge in arc space: starts at 12 o'clock, sweeps clockwise. The path is
    // empty at zero and a full circle at the top.
    static Geometry? Arc(double full)
    {
        // Percent is an integer, so 0 gives no path and 100 gives the full ellipse; 1% (0.01)
        // already draws a short arc.
        if (full <= 0.001) return null;
        const double r = 22, c = RingSize / 2;
        if (full >= 0.999) return new EllipseGeometry(new Point(c, c), r, r);
        // The end point is measured from 12 o'clock: full 0.25 gives a = π/2 and ends at (c + 22,
        // c), the 3 o'clock point.
        double a = full * 2 * Math.PI;
        var end = new Point(c + r * Math.Sin(a), c - r * Math.Cos(a));
        var figure = new PathFigure { StartPoint = new Point(c, c - r) };
        // The large-arc flag is set past half: at 0.75 the end is (c - 22, c) and the long
        // clockwise way round is taken.
        figure.Segments.Add(new ArcSegment(end, new Size(r, r), 0,
            full > 0.5, SweepDirection.Clockwise, true));
        var g = new PathGeometry();
        g.Figures.Add(figure);
        // Freezing makes the geometry read-only, and UpdateHud builds a new one whenever the
        // percent changes.
        g.Freeze();
        return g;
    }

    void HudStar(int i, bool on)
    {
        // Skips the restyle when the star already shows this state; a null entry from ResetHud
        // never matches.
        if (hudStarOn[i] == on) return;
        hudStarOn[i] = on;
        Art.SetStar(hudStars[i], on, SlateStarEmpty);
    }

    /// <summary>
    /// True until settings record onboarding, or on every run started with the --tutorial argument.
    /// </summary>
    bool LessonWanted =>
        !settings.Onboarded || App.Args.Contains("--tutorial");

    void BuildLesson()
    {
        lessonCard.Background = Art.B("#E00C2B52");
        lessonCard.CornerRadius = new CornerRadius(11);
        lessonCard.Padding = new Thickness(12, 6, 8, 6);

        // Skip calls FinishLesson directly, so the lesson can end at any step. The card's only
        // control is this pill.
        var skip = Pill("Skip", FinishLesson);
        skip.Margin = new Thickness(8, 0, 0, 0);
        skip.VerticalAlignment = VerticalAlignment.Center;
        // Docked right and added before lessonLine, so with LastChildFill the line takes the
        // remaining width.
        DockPanel.SetDock(skip, Dock.Right);

        var body = new DockPanel { LastChildFill = true };
        body.Children.Add(skip);
        body.Children.Add(lessonLine);

        lessonCard.Child = new StackPanel { Children = { lessonKeys, body } };
        // Z-index 5 keeps the card above default-layer children; the results card at 7 draws over
        // it.
        Panel.SetZIndex(lessonCard, 5);
        root.Children.Add(lessonCard);

        // Both size handlers re-place the card, because its top depends on the HUD's height and
        // its own size can change as text changes.
        hud.SizeChanged += (_, _) => PlaceLesson();
        lessonCard.SizeChanged += (_, _) => PlaceLesson();
    }

    void PlaceLesson()
    {
        // Under the HUD, centred across the playable width.
        double w = root.ActualWidth;
        // Before layout the root width is 0, so placement waits for a later size change.
        if (w <= 0) return;
        // The card spans the root less 16 pixels, so the left works out to 8: a root 800 wide
        // gives width 784 at left 8.
        lessonCard.Width = w - 16;
        Canvas.SetLeft(lessonCard, (w - lessonCard.Width) / 2);
        // The HUD height is floored at 64, so the card never rides up under a HUD that has not
        // measured yet.
        Canvas.SetTop(lessonCard, ContentTop + Math.Max(hud.ActualHeight, 64) + 6);
    }

    // --- the coach -------------------------------------------------------

    void StartLesson()
    {
        // A lesson needs a loaded cave and no dive in progress; otherwise the call does nothing.
        if (cave == null || dive != null) return;
        if (free != Free.None) CloseFreedive();
        if (settingsCard.Visibility == Visibility.Visible) CloseSettings();

        BravoTra.Diagnostics.AppLog.Info("Lesson started");
        coach = new Coach();
        // ShowLesson redraws the card every time the coach reports a step change.
        coach.Changed += ShowLesson;
        // The lesson always runs as a Treasure dive, which matches the default step's instruction
        // to find and bring up the treasure.
        StartDive(Challenge.Treasure);
        hintUntil = 0;                   // the coach speaks now, not the caption
        hint.Visibility = Visibility.Collapsed;
        lessonCard.Visibility = Visibility.Visible;
        ShowLesson();
        PlaceLesson();
    }

    void ShowLesson()
    {
        if (coach == null) return;
        // The coach's last step hands off to FinishLesson, so the card closes and onboarding is
        // saved without a Skip press.
        if (coach.IsDone) { FinishLesson(); return; }

        // Key caps are rebuilt on every call, and the pad branch is chosen afresh, so connecting a
        // pad mid-step changes the caps at the next change.
        lessonKeys.Children.Clear();
        switch (coach.Step)
        {
            case Coach.Steps.Swim:
                if (pad.Connected)
                {
                    lessonKeys.Children.Add(KeyCap("Left stick", wide: true));
                    lessonLine.Text = "Swim, or press in the light and drag";
                }
                else
                {
                    foreach (var key in new[] { "←", "↑", "↓", "→" })
                        lessonKeys.Children.Add(KeyCap(key));
                    lessonKeys.Children.Add(new TextBlock
                    {
                        Text = "or", FontSize = Art.T(11.5), Foreground = Art.B("#FFBFD6E2"),
                        Margin = new Thickness(4, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center
                    });
                    foreach (var key in new[] { "W", "A", "S", "D" })
                        lessonKeys.Children.Add(KeyCap(key));
                    lessonLine.Text = "Swim, or press in the light and drag";
                }
                break;
            case Coach.Steps.Faster:
                if (pad.Connected)
                {
                    lessonKeys.Children.Add(KeyCap("A"));
                    lessonLine.Text = "Hold A to go faster";
                }
                else
                {
                    lessonKeys.Children.Add(KeyCap("Shift", wide: true));
                    lessonLine.Text = "Hold Shift to go faster";
                }
                break;
            case Coach.Steps.Air:
                lessonLine.Text = "Watch your air. Turn back by the mark";
                break;
            default:
                lessonLine.Text = "Find the treasure and bring it up";
                break;
        }
        // The Air and default steps add no caps, so the key row collapses and only the line shows.
        lessonKeys.Visibility = lessonKeys.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        lessonKeys.Margin = new Thickness(0, 0, 0, 4);

        // The hatch bar shows only while the coach is at the air step.
        hudAirRing.Visibility =
            coach.Step == Coach.Steps.Air ? Visibility.Visible : Visibility.Collapsed;
    }

    void FinishLesson()
    {
        // The null guard makes a second call harmless, for example Skip pressed after the coach
        // has already finished.
        if (coach == null) return;
        // The log tells a completed lesson from a skipped one, and names the step where the player
        // left.
        BravoTra.Diagnostics.AppLog.Info(coach.IsDone ? "Lesson finished" : $"Lesson skipped at {coach.Step}");
        coach = null;
        lessonCard.Visibility = Visibility.Collapsed;
        hudAirRing.Visibility = Visibility.Collapsed;
        // Saving Onboarded makes LessonWanted false on later runs unless --tutorial is passed.
        settings.Onboarded = true;
        settings.Save();
    }

    // Returns the colour index and opacity of the lesson ring for this frame.
    (int ColourIndex, double Opacity) LessonRing(double t)
    {
        // Index 2 at the air step, 1 while swimming or sprinting, and 0 otherwise, including when
        // there is no coach.
        int colour = coach?.Step switch
        {
            Coach.Steps.Air => 2,
            Coach.Steps.Swim or Coach.Steps.Faster => 1,
            _ => 0
        };
        // When the system's client-area animation setting is off, the opacity stays at 1 instead
        // of pulsing with sin(4t).
        double opacity = SystemParameters.ClientAreaAnimation
            ? 0.55 + 0.45 * Math.Sin(t * 4)
            : 1;
        // Only the air step applies the pulse to hudAirRing; the other indices only return it to
        // the caller.
        if (colour == 2) hudAirRing.Opacity = opacity;
        return (colour, opacity);
    }

    /// <summary>
    /// Wide caps hold word labels such as Shift or Left stick, and the narrow 24-pixel minimum fits
    /// single symbols.
    /// </summary>
    static Border KeyCap(string key, bool wide = false) => new()
    {
        MinWidth = wide ? 52 : 24, Height = 24,
        Margin = new Thickness(2, 0, 2, 0),
        CornerRadius = new CornerRadius(5),
        Background = Art.B("#30FFFFFF"),
        BorderBrush = Art.B("#A0FFFFFF"), BorderThickness = new Thickness(1, 1, 1, 2.5),
        Padding = new Thickness(5, 0, 5, 0),
        Child = new TextBlock
        {
            Text = key, FontSize = Art.T(11.5), FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        }
    };

    void BuildResults()
    {
        resultsCard.CornerRadius = new CornerRadius(7);
        resultsCard.Padding = new Thickness(14, 9, 14, 11);
        resultsCard.Background = RuledPaper();
        resultsCard.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.35 };
        Canvas.SetLeft(resultsCard, 12);
        Canvas.SetTop(resultsCard, ContentTop);
        Panel.SetZIndex(resultsCard, 7);
        // Hovering stops the away timer, so the card stays up while the pointer is over it.
        resultsCard.MouseEnter += (_, _) => resultsAway.Stop();
        // The timer restarts on leave only while the card is still visible, so leaving a card that
        // has already closed does not schedule a second close.
        resultsCard.MouseLeave += (_, _) => { if (resultsCard.IsVisible) resultsAway.Start(); };
        resultsAway.Tick += (_, _) => CloseResults();
        root.Children.Add(resultsCard);
    }

    bool ResultsShown => resultsCard.Visibility == Visibility.Visible;

    /// <summary>
    /// The card after a dive: what it earned against its target, the air left and the stars, which
    /// light one by one. It closes by itself after ResultsSeconds. A preview, from the launch
    /// switches, leaves the saved settings alone. The find's picture is always the one the line
    /// names (the lamp before any dive, the bag with the wreck's finds).
    /// </summary>
    void ShowResults(Challenge dive, string title, string text, string? line, double seconds, double target,
        double air, int stars, bool record = false, bool preview = false)
    {
        resultsFor = dive;
        if (!preview) { settings.Dives++; settings.Save(); }
        sign.Visibility = Visibility.Collapsed;
        TextBlock Text(string s, double size, string colour = Ink, bool bold = false) => new()
        {
            Text = s, FontSize = Art.T(size), Foreground = Art.B(colour), TextWrapping = TextWrapping.Wrap,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Margin = new Thickness(0, 0, 0, 3)
        };
        var panel = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        head.Children.Add(Treasures.Icon(dive));
        head.Children.Add(Text(title, 14, bold: true));
        panel.Children.Add(head);
        panel.Children.Add(Text(text, 11.5));
        if (line != null)
        {
            // What came up, with its picture.
            var find = dive switch
            {
                Challenge.Treasure => Treasures.Shape(treasure ?? Treasure.Lamp, glow: false),
                Challenge.Shipwreck => Wrecks.Bag(),
                _ => null
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 4) };
            if (find != null) row.Children.Add(new Border { Width = 30, Height = 26, Child = new Canvas { Children = { find }, RenderTransform = new TranslateTransform(15, 16) } });
            row.Children.Add(Text("Brought up: " + line, 11, InkSoft, bold: true));
            panel.Children.Add(row);
        }
        panel.Children.Add(Text($"Time {Clock(seconds)}, target {Clock(target)}{(record ? "  New best time!" : "")}", 11, record ? Teal : InkSoft));
        panel.Children.Add(Text($"Air left {Math.Round(Math.Clamp(air, 0, 100))}%", 11, InkSoft));
        var starRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 4) };
        var earned = new System.Windows.Shapes.Path[3];
        for (int i = 0; i < 3; i++)
        {
            earned[i] = Art.Star(Art.T(16), false);
            earned[i].Margin = new Thickness(0, 0, 6, 0);
            starRow.Children.Add(earned[i]);
        }
        starRow.Children.Add(Text($"{stars} of 3", 11, InkSoft));
        panel.Children.Add(starRow);
        var again = Pill("Dive again", DiveAgain);
        var ok = Pill("OK", CloseResults);
        ok.Margin = new Thickness(8, 0, 0, 0);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { again, ok } });
        resultsCard.Child = panel;

        // The earned stars light one at a time.
        resultsCount?.Stop();
        int lit = 0;
        resultsCount = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        resultsCount.Tick += (_, _) =>
        {
            if (lit >= stars) { resultsCount.Stop(); return; }
            Art.SetStar(earned[lit++], true);
        };
        resultsCount.Start();
        resultsCard.Visibility = Visibility.Visible;
        resultsAway.Stop();
        resultsAway.Start();
        Layout();
    }

    /// <summary>Takes the card away and shows the sign again.</summary>
    void CloseResults()
    {
        if (!ResultsShown) return;
        ShowSign("");
    }

    /// <summary>Takes the card away without touching the sign: ShowSign calls this first.</summary>
    void HideResults()
    {
        resultsAway.Stop();
        resultsCount?.Stop();
        resultsCard.Visibility = Visibility.Collapsed;
    }

    /// <summary>The same dive again, from the card.</summary>
    void DiveAgain()
    {
        HideResults();
        StartDive(resultsFor);
        // A dive that couldn't start (no room for the wreck) brings the sign back.
        if (dive == null) ShowSign("");
    }

    static Brush RuledPaper()
    {
        var ruling = new DrawingGroup();
        // One 10×20 tile: a paper-filled cell whose bottom pixel row (y 19 to 20) is overdrawn as
        // the rule.
        ruling.Children.Add(new GeometryDrawing(Art.B(Paper), null, new RectangleGeometry(new Rect(0, 0, 10, 20))));
        ruling.Children.Add(new GeometryDrawing(Art.B("#FFE6DECB"), null, new RectangleGeometry(new Rect(0, 19, 10, 1))));
        // Absolute tiling with no stretch keeps the rules 20 pixels apart whatever size the card
        // takes.
        var brush = new DrawingBrush(ruling)
        {
            TileMode = TileMode.Tile, Stretch = Stretch.None,
            Viewport = new Rect(0, 0, 10, 20), ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, 10, 20), ViewboxUnits = BrushMappingMode.Absolute
        };
        brush.Freeze();
        return brush;
    }
}
