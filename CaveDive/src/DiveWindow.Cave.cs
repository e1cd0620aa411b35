/*
 * Builds and runs the desktop side of a dive. BuildCave turns the work areas of the cave monitors
 * into device-independent rectangles using the primary monitor's DPI, generates a seeded cave and
 * opens one CaveWindow per monitor. Layout redraws the entrance scene only when the root size
 * changes, places the sign and cards, and cuts the water hole with WaterHoleMask. ShowSign fills
 * the board with best times and stars. StartDive rebuilds the cave when needed, resets every
 * per-dive field, sets the target time and HUD text, and starts the Down transit in all cave
 * windows. CaveFish scatters fish along the tunnel segments.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BravoTra.Diagnostics;
using Shape = System.Windows.Shapes.Shape;

namespace CaveDive;

internal sealed partial class DiveWindow : Window
{
    void BuildCave()
    {
        // Old windows are closed before the early return, so with no monitors or no handle the
        // window list is left empty.
        CloseCaveWindows();
        var monitors = Native.Monitors();
        AppLog.Info($"Building the cave across {monitors.Count} monitor(s)");
        if (monitors.Count == 0 || hwnd == IntPtr.Zero) return;
        // A default tuple has a zero handle, so with no primary monitor the first monitor is used.
        var main = monitors.FirstOrDefault(m => m.Info.IsPrimary);
        if (main.Handle == IntPtr.Zero) main = monitors[0];
        var caveMonitors = CaveMonitors(monitors);
        mainScale = Native.Dpi(main.Handle) / 96.0;
        // SceneRect is in physical pixels, so it is converted with the same mainScale as the cave
        // bounds, keeping the panel and tunnels in one coordinate space.
        var hole = SceneRect();
        var panel = new Rect(hole.Left / mainScale, hole.Top / mainScale,
            (hole.Right - hole.Left) / mainScale, (hole.Bottom - hole.Top) / mainScale);
        // The stage point sits at the horizontal centre of the panel, 25 units above its bottom
        // edge.
        var stagePoint = new Point(panel.Left + panel.Width / 2, panel.Bottom - 25);
        var caveBounds = caveMonitors.Select(m => new Rect(
            m.Info.rcWork.Left / mainScale, m.Info.rcWork.Top / mainScale,
            (m.Info.rcWork.Right - m.Info.rcWork.Left) / mainScale, (m.Info.rcWork.Bottom - m.Info.rcWork.Top) / mainScale)).ToList();
        // With one fixed cave, the dive seed is cleared so settings.CaveSeed is used. Otherwise
        // StartDive supplies a seed of at least 1, so the zero test never falls back.
        if (!settings.NewCaveEachDive) diveSeed = 0;
        var seed = diveSeed != 0 ? diveSeed : settings.CaveSeed;
        cave = DiveCave.Generate(caveBounds, panel, stagePoint, seed, caveWreck);
        // A shipwreck cave gets up to 12 more tries with seeds seed+1 to seed+12. If none places a
        // wreck, cave.Wreck stays null and StartDive refuses the dive.
        for (var retry = 1; caveWreck && cave.Wreck == null && retry <= 12; retry++)
            cave = DiveCave.Generate(caveBounds, panel, stagePoint, seed + retry, true);
        // Shorter lamp paths give larger values within 0.15 to 1.5: a LampPath of 3100 gives 0.5,
        // and one of 500 would give 3.1, clamped to 1.5.
        drainScale = Math.Clamp(1550.0 / cave.LampPath, 0.15, 1.5);
        // One flag per unmapped spot. For a Survey dive GoalMet needs every flag, and an empty
        // array counts as met.
        mapped = new bool[cave.Unmapped.Length];
        foreach (var (handle, info) in caveMonitors)
        {
            // Each window gets its own physical work rectangle plus the shared mainScale, and the
            // water colour of the current entrance look.
            var cw = new CaveWindow(cave, handle, info.rcWork, mainScale, lampMask, Entrance.WaterOf(look));
            cw.EscapePressed += Escape;
            cw.Steering += on => steering = on;
            caveWindows.Add(cw);
        }
    }

    Native.RECT SceneRect()
    {
        Native.GetWindowRect(hwnd, out var r);
        // A 16-unit margin converted with the window's own DPI: at 120 dpi, 16 × 1.25 gives 20 px.
        // The bottom edge keeps no margin.
        var inset = (int)Math.Round(16 * Native.GetDpiForWindow(hwnd) / 96.0);
        return new Native.RECT
        {
            Left = r.Left + inset,
            Top = r.Top + inset,
            Right = r.Right - inset,
            Bottom = r.Bottom
        };
    }

    void CloseCaveWindows()
    {
        foreach (var cw in caveWindows) cw.Close();
        caveWindows.Clear();
    }

    void BuildScene(double w, double h)
    {
        floatAt = Entrance.Draw(scene, w, h, look);
        var poolTop = floatAt.Y - 2;
        var mid = w / 2;
        // One predicate is shared by bobber and free diver: in the water means within 42 units of
        // the centre and below 2 units above the float point.
        floater.InWater = freediver.InWater = p => Math.Abs(p.X - mid) < 42 && p.Y > poolTop;
        var holeBottom = h - 70;
        var holeMid = w / 2;
        // The rope station is 50 units left of centre, and the silt streak and the down line both
        // start 8 units right of it.
        var station = holeMid - 50;    // diver and bobber sit on the rope together

        if (ShowLine)
        {
            // A streak of silt on the ground under the hole
            scene.Children.Add(Art.Shape($"M {station + 8},{holeBottom - 26} L {station + 8},{holeBottom - 2}",
                null, Art.B("#FF8A6A45"), 4));
            // A quadratic curve runs from the station down to the bottom centre of the scene, with
            // its control point 10 left of centre and 10 below the hole bottom.
            downLine.Data = Geometry.Parse($"M {station + 8},{holeBottom - 4} Q {holeMid - 10},{holeBottom + 10} {holeMid},{h}");
            scene.Children.Add(downLine);
        }
        // The add order sets the stacking: bobber, then rope, with the free diver drawn on top.
        scene.Children.Add(floater.Root);
        BuildRope(w, h);
        scene.Children.Add(freediver.Root);
    }

    void BuildSign()
    {
        sign.Child = Entrance.Sign(look, signRows, Entrance.SignPlace(look, PanelWidth).Width);
        // The sign is added only once, so its IsVisibleChanged handler is never attached twice;
        // only its content is replaced on each call.
        if (!frame.Children.Contains(sign))
        {
            frame.Children.Add(sign);
            sign.IsVisibleChanged += (_, _) => ShowNews();
        }
        // The previous note is detached from its child and from the frame before a new one
        // replaces it, so only one note exists.
        if (newsNote != null) { newsNote.Child = null; frame.Children.Remove(newsNote); }
        newsNote = Entrance.NewsNote(look, signNews);
        newsNote.Width = 160;
        Canvas.SetRight(newsNote, 24);
        Canvas.SetTop(newsNote, 54);
        Panel.SetZIndex(newsNote, 5);
        // Handled keeps the click from reaching elements beneath. Clearing the text then hides the
        // note through ShowNews.
        newsNote.MouseLeftButtonUp += (_, e) => { e.Handled = true; signNews.Text = ""; ShowNews(); };
        frame.Children.Add(newsNote);
        BuildAdNote();
        ShowNews();
    }

    void PutNewsAway(object sender, EventArgs e)
    {
        // Stopping the timer makes it fire once per news message shown by ShowSign.
        newsAway.Stop();
        if (signNews.Text.Length == 0) return;
        signNews.Text = "";
        ShowNews();
    }

    void ShowNews()
    {
        if (newsNote == null) return;
        var show = sign.IsVisible && signNews.Text.Length > 0;
        // The fade from 0 to 1 over 250 ms runs only when the note goes from hidden to shown, not
        // on every refresh. The animation starts from 0 itself, since the last fade still holds
        // the opacity at 1 over the local value.
        if (show && newsNote.Visibility != Visibility.Visible)
        {
            newsNote.Opacity = 0;
            newsNote.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
        }
        newsNote.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ShowAd();
    }

    void SetLook(int value)
    {
        AppLog.Info($"Entrance: {value}");
        look = value;
        settings.Look = value;
        settings.Save();
        // Resetting sceneSize makes the next Layout redraw the scene in the new look. The cave is
        // rebuilt only between dives, because its windows take the look's water colour.
        sceneSize = default;
        BuildSign();
        if (dive == null) BuildCave();
        if (settingsCard.Visibility == Visibility.Visible)
        {
            Layout();
            ShowSettings();
        }
        else ShowSign(signNews.Text);
    }

    // ------------------------------------------------------------------
    // Sign, dive, results
    // ------------------------------------------------------------------

    void ShowSign(string news)
    {
        HideResults();
        signNews.Text = news;
        newsAway.Stop();
        // Removing the handler before adding it keeps at most one PutNewsAway subscription,
        // however often the sign is shown.
        if (news.Length > 0) { newsAway.Tick -= PutNewsAway; newsAway.Tick += PutNewsAway; newsAway.Start(); }
        ShowNews();
        signRows.Children.Clear();
        signRows.Children.Add(SignRow(Challenge.Treasure, "Treasure dive",
            "Something's waiting in the deepest room, past a squeeze. Find it and bring it up."));
        signRows.Children.Add(SignRow(Challenge.Rescue, "Rescue dive",
            "A diver is waiting in an air bell. Share your air and lead them out."));
        signRows.Children.Add(SignRow(Challenge.Shipwreck, "Shipwreck dive",
            "An old ship lies in a hall deep in the cave. Find the bell, the compass and the spyglass aboard, and bring them up."));
        if (ShowSurvey)
            signRows.Children.Add(SignRow(Challenge.Survey, "Survey",
                "Find the three spots nobody has mapped yet, and come back up."));
        signRows.Children.Add(Entrance.Row(look, "Free dive", "",
            "Breathing practice: one breath, no tank.", OpenFreedive, Treasures.Icon(null), -1));
        signRows.Children.Add(Entrance.Row(look, "Reef", "",
            "A diver explores a sunny reef along your screen. Breathe along.", OpenReef, ReefIcon(), -1));
        if (signFocus >= 0) FocusSign(signFocus);
        sign.Visibility = Visibility.Visible;
        Layout();
    }

    UIElement SignRow(Challenge challenge, string title, string what)
    {
        // Records are keyed by the challenge name. A missing best time shows nothing and missing
        // stars count as 0.
        var best = settings.Best.TryGetValue(challenge.ToString(), out var t) ? "Best " + Clock(t) : "";
        var stars = settings.Stars.TryGetValue(challenge.ToString(), out var n) ? n : 0;
        what += $"\nStars: {stars} of 3 (find it, keep a third of your air, beat the target time)";
        return Entrance.Row(look, title, best, what, () => StartDive(challenge), Treasures.Icon(challenge), stars);
    }

    /// <summary>
    /// Each find takes 5% off: 3 finds give 0.85, the same weight a rescue uses.
    /// </summary>
    static double BagWeight(int finds) => 1 - 0.05 * finds;

    /// <summary>
    /// Survey, and any dive value not listed, needs every mapped flag; Shipwreck needs every aboard
    /// flag.
    /// </summary>
    bool GoalMet => dive switch
    {
        Challenge.Treasure => carrying,
        Challenge.Rescue => rescued,
        Challenge.Shipwreck => aboard.All(a => a),
        _ => mapped.All(m => m)
    };

    /// <summary>
    /// A shipwreck with no wreck falls through to the lamp path at weight 1. With no cave the
    /// target is 0.
    /// </summary>
    double TargetFor(Challenge challenge) => cave == null ? 0 : challenge switch
    {
        Challenge.Treasure => Score.Target(cave.LampPath, Cruise, Treasures.Of(treasure ?? Treasure.Lamp).Weight),
        Challenge.Rescue => Score.Target(cave.BellPath, Cruise, 0.85),
        Challenge.Shipwreck when cave.Wreck != null => Score.Target(cave.Wreck.Path, Cruise, BagWeight(3)),
        _ => Score.Target(cave.LampPath, Cruise, 1)
    };

    void Layout()
    {
        var w = root.ActualWidth;
        var h = root.ActualHeight;
        // Nothing is placed until the root has a real width. The scene is redrawn only when the
        // size differs from the last one drawn.
        if (w <= 0) return;
        if (sceneSize != new Size(w, h))
        {
            sceneSize = new Size(w, h);
            BuildScene(w, h);
        }

        var (left, top, width) = Entrance.SignPlace(look, w);
        sign.Width = width;
        sign.HorizontalAlignment = HorizontalAlignment.Left;
        Canvas.SetLeft(sign, 16 + left);
        Canvas.SetTop(sign, 16 + top);
        root.Clip = new RectangleGeometry(new Rect(0, 0, w, h), 16, 16);
        hud.Width = w - 16;
        freeCard.Width = w - 16;
        resultsCard.Width = w - 24;
        settingsCard.Width = w - 16;
        root.OpacityMask = WaterHoleMask(new Rect(0, 0, w, h), fadeIn: false);
        hint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(hint, (w - hint.DesiredSize.Width) / 2);
        // The hint sits 6 units below whichever is taller, the HUD or the ring plus 14.
        Canvas.SetTop(hint, ContentTop + Math.Max(hud.ActualHeight, RingSize + 14) + 6);
    }

    /// <summary>
    /// With fadeIn false, everything in bounds is opaque except the hole, whose gradient is clear
    /// out to 35% of the radius and opaque at the rim. With fadeIn true, only the area outside the
    /// scene and the hole are drawn, with the gradient inverted and the hole allowed radiusY below
    /// the scene; the rest of the scene is clear.
    /// </summary>
    internal static Brush WaterHoleMask(Rect scene, bool fadeIn, Rect? area = null)
    {
        var bounds = area ?? scene;
        var (center, radiusX, radiusY) = Entrance.WaterHole(scene);
        var mouth = new EllipseGeometry(center, radiusX, radiusY);
        var opaque = Color.FromArgb(255, 0, 0, 0);
        var clear = Color.FromArgb(0, 0, 0, 0);
        var edge = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = center,
            GradientOrigin = center,
            RadiusX = radiusX,
            RadiusY = radiusY,
            GradientStops =
            {
                new GradientStop(fadeIn ? opaque : clear, 0),
                new GradientStop(fadeIn ? opaque : clear, 0.35),
                new GradientStop(fadeIn ? clear : opaque, 1)
            }
        };

        var picture = new DrawingGroup();
        if (fadeIn)
        {
            picture.Children.Add(new GeometryDrawing(Brushes.Black, null,
                new CombinedGeometry(GeometryCombineMode.Exclude,
                    new RectangleGeometry(bounds), new RectangleGeometry(scene))));
            var region = new Rect(scene.Left, scene.Top, scene.Width, scene.Height + radiusY);
            picture.Children.Add(new GeometryDrawing(edge, null,
                new CombinedGeometry(GeometryCombineMode.Intersect, mouth, new RectangleGeometry(region))));
        }
        else
        {
            picture.Children.Add(new GeometryDrawing(Brushes.Black, null,
                new CombinedGeometry(GeometryCombineMode.Exclude,
                    new RectangleGeometry(bounds),
                    new EllipseGeometry(center, radiusX - 2, radiusY - 2))));
            picture.Children.Add(new GeometryDrawing(edge, null, mouth));
        }

        var mask = new DrawingBrush
        {
            Drawing = picture,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = bounds,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = bounds,
            Stretch = Stretch.Fill
        };
        // A frozen brush can no longer change, and can be used from any thread.
        mask.Freeze();
        return mask;
    }

    // ------------------------------------------------------------------
    // One dive: down the rope, along the passage, through the window
    // ------------------------------------------------------------------

    void StartDive(Challenge challenge)
    {
        if (cave == null) return;
        caveWreck = challenge == Challenge.Shipwreck;
        if (settings.NewCaveEachDive)
        {
            // A seed of at least 1 keeps BuildCave from using the stored cave seed.
            diveSeed = Random.Shared.Next(1, int.MaxValue);
            BuildCave();
        }
        else if ((cave.Wreck != null) != caveWreck) BuildCave();
        if (cave == null) return;
        // If every retry failed, the dive is not started and no dive state has been touched yet.
        if (challenge == Challenge.Shipwreck && cave.Wreck == null)
        {
            AppLog.Warn("No room for the wreck in this cave");
            return;
        }
        AppLog.Info($"Dive started: {challenge}");
        dive = challenge;
        air = 100;
        elapsed = 0;
        pos = cave.Entry;
        lostPos = cave.LostDiver;
        vel = default;
        heading = 90;
        tankTaken = carrying = rescued = thirdWarned = steering = paused = false;
        Array.Clear(mapped);
        Array.Clear(aboard);
        // Silt patches are taken off every window before the list is emptied, otherwise their
        // shapes would stay on screen.
        foreach (var p in silt)
            foreach (var cw in caveWindows) cw.RemoveSilt(p.Fill);
        silt.Clear();
        trail.Clear();
        stretch = null;
        if (challenge == Challenge.Treasure)
            treasure = Treasures.Pick(treasure);    // a different thing each dive
        if (challenge == Challenge.Shipwreck)
            floater.Carry(Wrecks.Bag());
        else floater.Carry(treasure ?? Treasure.Lamp);
        foreach (var cw in caveWindows) cw.ResetItems(challenge, treasure ?? Treasure.Lamp);
        MakeCaveFish();
        foreach (var cw in caveWindows) cw.SetFish(caveFish);
        PlanAutopilot();

        // The line starts straight below the entry on the panel's bottom edge, then runs to the
        // entry.
        AddToLine(new Point(cave.Entry.X, cave.Panel.Bottom));
        AddToLine(cave.Entry);
        // This must follow the treasure pick, because a Treasure dive's target uses the picked
        // item's weight.
        diveTarget = TargetFor(challenge);
        ResetHud();
        hudStarText[0].Text = challenge switch
        {
            Challenge.Treasure => "Bring it up",
            Challenge.Rescue => "Bring them out",
            Challenge.Shipwreck => "Bring all three up",
            _ => "Map all three"
        };
        hudStarText[1].Text = "Keep a third of your air";
        hudStarText[2].Text = "Back within " + Clock(diveTarget);
        goalText.Text = challenge switch
        {
            Challenge.Treasure => "Find what's waiting in the deepest room",
            Challenge.Rescue => "Find the diver waiting in the air bell",
            Challenge.Shipwreck => "Find the wreck and the three things aboard",
            _ => $"Find the three unmapped spots (0 of {mapped.Length})"
        };
        sign.Visibility = Visibility.Collapsed;
        hud.Visibility = Visibility.Visible;
        hint.Visibility = Visibility.Visible;
        floater.Carried.Visibility = Visibility.Collapsed;
        downLine.Visibility = ShowLine ? Visibility.Visible : Visibility.Collapsed;
        // The hint stays for NewsSeconds from now.
        hintUntil = clock.Elapsed.TotalSeconds + NewsSeconds;
        Say("", 0, 0);
        Layout();
        Draw(clock.Elapsed.TotalSeconds, 0);

        transit = Transit.Down;           // the dive plays out in every window
        transitStart = clock.Elapsed.TotalSeconds;
        DiveSound(transitStart);
        foreach (var cw in caveWindows)
        {
            cw.Blank();
            cw.Show();
        }
        // Showing the cave windows can take focus, so the main window is activated again to
        // receive keys.
        Activate();
        Focus();
    }

    void MakeCaveFish()
    {
        caveFish.Clear();
        if (cave != null) caveFish.AddRange(CaveFish(cave, fishRng));
    }

    internal static List<SwimmingFish> CaveFish(DiveCave cave, Random fishRng)
    {
        var list = new List<SwimmingFish>();
        var shores = cave.Tunnels.SelectMany(tu => tu.Points.Zip(tu.Points.Skip(1),
            (a, b) => (a, b, width: tu.Width))).ToList();
        // Tunnel segments are pairs of consecutive points, each with its tunnel's width. Without
        // any length there is nowhere to place fish.
        var shoreLength = shores.Sum(s => (s.b - s.a).Length);
        if (shoreLength <= 0) return list;
        // Between 8 and 30 fish, one per 200 of length; a length of 9000 still gives 30.
        // Attempts stop at 20 per wanted fish, so fewer may be returned.
        var want = (int)Math.Clamp(shoreLength / 200, 8, 30);
        for (int spawned = 0, attempts = 0; spawned < want && attempts < want * 20; attempts++)
        {
            // A random distance along all segments is walked down segment by segment. If it runs
            // past the end, the last segment is used and t is clamped to 1.
            var along = fishRng.NextDouble() * shoreLength;
            var (a, b, width) = shores[0];
            foreach (var s in shores)
            {
                a = s.a; b = s.b; width = s.width;
                var length = (b - a).Length;
                if (along <= length) break;
                along -= length;
            }
            var unit = b - a;
            var t = unit.Length > 0 ? Math.Clamp(along / unit.Length, 0, 1) : 0;
            // A zero-length segment uses t 0 and a vertical normal, so no division by zero
            // happens.
            var normal = unit.Length > 0 ? new Vector(-unit.Y, unit.X) / unit.Length : new Vector(0, 1);
            // The fish is shifted across the tunnel by up to a quarter of its width either way.
            var spot = a + unit * t + normal * (fishRng.NextDouble() - 0.5) * width * 0.5;
            var nearMouth = (spot - cave.Entry).Length < 520;
            if ((spot - cave.Entry).Length < 90) continue;    // nothing sits under the bobber
            // Spring fish always appear within 520 units of the entry and have a 25% chance
            // elsewhere. Cave fish fill the rest.
            var kind = nearMouth || fishRng.NextDouble() < 0.25
                ? FishKind.Spring(20 + fishRng.NextDouble() * 12, !nearMouth)
                : FishKind.Cave(14 + fishRng.NextDouble() * 8);
            // The clearance grows with fish size: a length of 20 gives room 11, so the spot needs
            // Inside above 13.
            var room = kind.Length * 0.4 + 3;
            if (cave.Inside(spot) < room + 2) continue;
            var c = cave;
            // The wander target is tried up to 12 times in a box from 100 left of the spot to
            // 100 right, and ±60 vertically, needing clearance room+4; otherwise the fish
            // returns to its spot. The second function keeps the fish where Inside exceeds room.
            list.Add(new SwimmingFish(kind, spot, rng =>
            {
                for (var tries = 0; tries < 12; tries++)
                {
                    var p = spot + new Vector(rng.NextDouble() * 200 - 100, rng.NextDouble() * 120 - 60);
                    if (c.Inside(p) > room + 4) return p;
                }
                return spot;
            }, p => c.Inside(p) > room, fishRng));
            spawned++;
        }
        return list;
    }
}
