/*
 * Shows the cave over one monitor's work area in a borderless, transparent, topmost window that
 * does not take focus when shown. The constructor builds a single tree. The cached cave art, the
 * items, specks, fish, silt, the other diver and the beam sit under the lamp mask. That layer sits
 * with the drawn lines, glints and label under the water-hole mask, and the player's diver and
 * grab area lie outside both masks. Fit, or Aim while a tunnel is open, maps world units to pixels
 * through the shared shift and zoom transforms. Each frame the caller passes a View to Draw, which
 * decides through SetNear whether anything is shown and then places the divers, fish, lamplight,
 * grab area and label. The item methods only toggle visibility, so the cached art is never
 * redrawn.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Interop;

namespace CaveDive;

/// <summary>The inside world, shown over a whole monitor: this window floats over whatever
/// the cave is set in. Its one picture is the same picture <see cref="DiveWindow"/> shows
/// through its panel, so wherever the two line up the cave has kept its place; and instead
/// of stopping at the edge of that panel the picture ends where the cave does.</summary>
internal sealed class CaveWindow : Window
{
    /// <summary>
    /// Read only in Fit, as the DPI source when the window's own DPI comes back as zero or less.
    /// </summary>
    private readonly nint monitor;
    /// <summary>
    /// The monitor's work rectangle in pixels; Fit sets the window's bounds to exactly this.
    /// </summary>
    private readonly Native.RECT work;
    /// <summary>
    /// Pixels per world unit in the main window: a work area 2880 pixels wide at 1.5 gives an area
    /// 1920 units wide.
    /// </summary>
    private readonly double mainScale;
    /// <summary>
    /// The work rectangle in world units; it is the clip for the cave art and the base of every
    /// reach and nearness test below.
    /// </summary>
    private readonly Rect area;
    /// <summary>
    /// Zero until OnSourceInitialized, and Fit does nothing until then.
    /// </summary>
    private nint hwnd;

    /// <summary>Everything that is in the cave. Carried as a whole so the waterfront can be
    /// removed and restored in one move rather than node by node.</summary>
    private readonly Canvas world = new();
    /// <summary>
    /// Applied before zoom, so a world point x lands at (x - area.Left) * zoom on screen.
    /// </summary>
    private readonly TranslateTransform shift = new();
    private readonly ScaleTransform zoom = new();

    /// <summary>The cave's picture on its own, over the whole panel: where the cave and the
    /// waterfront lie together the page behind shows through this and it reads as daylight.</summary>
    private readonly Canvas faded = new();

    /// <summary>The cave's own picture, carried by the lamp mask, which reaches through the
    /// hole onto the sea.</summary>
    private readonly Canvas lit = new();

    /// <summary>Everything the cave is made of, drawn as one picture. The picture is cached,
    /// so a frame moves it rather than redrawing it.</summary>
    private readonly Canvas caveArt = new();
    /// <summary>
    /// Stirred-up silt dots, oldest first; AddSilt caps the count and RemoveSilt removes by brush.
    /// </summary>
    private readonly Canvas silt = new() { IsHitTestVisible = false };
    private readonly Canvas fishLayer = new() { IsHitTestVisible = false };
    /// <summary>
    /// Only the fish SetFish found near the area, each paired with the look that draws it.
    /// </summary>
    private readonly List<(SwimmingFish Fish, FishLook Look)> fish = new();
    private readonly Canvas lineLayer = new() { IsHitTestVisible = false };
    /// <summary>
    /// The player's diver: its Root goes straight into world, outside both masks, while only its
    /// Beam goes under the lamp mask.
    /// </summary>
    private readonly Diver me = new(Art.B("#FF1F3550"), Art.B("#FFF5C542"), true);
    /// <summary>
    /// The other diver, drawn entirely inside the lamp-masked layer and collapsed whenever the View
    /// says it is not shown.
    /// </summary>
    private readonly Diver lost = new(Art.B("#FFB5604A"), Art.B("#FFC9CED3"), false);
    /// <summary>Steering outside the lamp's beam still has to move the player: grabbing the
    /// diver is how you pull the rope after the light is gone.</summary>
    private readonly Ellipse grab = new()
    {
        Fill = Art.B("#01FFFFFF"),
        Cursor = Cursors.Cross
    };

    /// <summary>The diver's tank, over his head, together with the rings and the message
    /// that go with him.</summary>
    private readonly Canvas label = new() { IsHitTestVisible = false };
    /// <summary>
    /// Its width is set each frame to 56 * Air / 100, so it fills the 56-wide dark track at full
    /// air.
    /// </summary>
    private readonly Rectangle airFill = new() { Height = 5, RadiusX = 2.5, RadiusY = 2.5 };

    /// <summary>What the game has to say to the player, shown under the diver.</summary>
    private readonly Border messageBox = new() { IsHitTestVisible = false };
    /// <summary>A firm ring drawn around the diver and his carried-tank bar, for the one
    /// thing this game does ask of the player by name: take the next step of the quest.
    /// Drawn from a point so it is a visual signal, never a bright light.</summary>
    private readonly Ellipse diverRing = new()
    {
        Width = 64, Height = 64, Stroke = Art.B("#FF7FE0D0"),
        StrokeThickness = 2.5, Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// At 68 by 15, placed at -34,-45, it frames the 56 by 5 air bar placed at -28,-40 with 6 units
    /// and 5 units to spare.
    /// </summary>
    private readonly Rectangle barRing = new()
    {
        Width = 68, Height = 15, RadiusX = 7, RadiusY = 7,
        Stroke = Art.B("#FF7FE0D0"), StrokeThickness = 2,
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Wraps at 260 units; Draw centres the box from its measured width.
    /// </summary>
    private readonly TextBlock messageText = new()
    {
        FontSize = Art.T(13), Foreground = Brushes.White, TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap, MaxWidth = 260
    };

    /// <summary>The items lying in the cave; each takes its own visibility, so either one
    /// moving is a single show's work rather than a redraw.</summary>
    private readonly UIElement tankShape;
    /// <summary>
    /// Its one child is replaced by ResetItems for each dive's treasure.
    /// </summary>
    private readonly Canvas treasureShape = new() { IsHitTestVisible = false };
    /// <summary>
    /// One marker for each cave.Unmapped point, in the same order, so MapSpot(i) hides the marker
    /// for point i.
    /// </summary>
    private readonly UIElement[] spots;
    /// <summary>The drowned ship's finds, one shape for each kind.</summary>
    private readonly UIElement[] wreckFinds = Array.Empty<UIElement>();

    /// <summary>The water's own motion, through the lens instead of past it: a handful of
    /// faint marks that move as one light, brighter near it, recorded in absolute coordinates
    /// so <see cref="Aim"/> carrying the window along for a tunnel opens does not drag them with it.</summary>
    private const int SpeckCount = 46;
    /// <summary>
    /// Holds every speck, placed above the items and under the fish, silt and divers.
    /// </summary>
    private readonly Canvas speckLayer = new() { IsHitTestVisible = false };
    /// <summary>
    /// Each speck's ellipse, with its size fixed at construction.
    /// </summary>
    private readonly Ellipse[] specks = new Ellipse[SpeckCount];
    /// <summary>
    /// World positions; NaN marks a speck not yet placed, and Lamplight gives it a spot inside the
    /// lamp's reach.
    /// </summary>
    private readonly Point[] speckAt = new Point[SpeckCount];
    /// <summary>
    /// Each speck's own steady drift in units per second.
    /// </summary>
    private readonly Vector[] speckDrift = new Vector[SpeckCount];

    /// <summary>What a coin or a jewel catches in the lamp for an instant, by where the light
    /// passes it; the object itself looks the same by daylight, which is what makes it gold.</summary>
    private readonly List<(UIElement Item, Point At, Canvas Glint, double Phase)> glints = new();
    /// <summary>
    /// Kept in faded rather than in the cached art, so the flashes can change every frame.
    /// </summary>
    private readonly Canvas glintLayer = new() { IsHitTestVisible = false };
    /// <summary>
    /// Queried by Lamplight so that specks are only placed where Inside reaches at least 2.
    /// </summary>
    private readonly DiveCave cave;
    /// <summary>
    /// GameClock time of the last Lamplight run; it starts at 0, so the first step is clamped to
    /// 0.1 seconds.
    /// </summary>
    private double lastSpecks;
    /// <summary>Whether the cave picture is shown at all. The mask already hides it beyond the
    /// diver's reach, so when the whole panel is out of that reach nothing of it is drawn.</summary>
    private bool shown = true;

    /// <summary>
    /// Raised from KeyDown on Escape; the window only gets keys after the grab handler has
    /// activated it.
    /// </summary>
    public event Action? EscapePressed;
    /// <summary>
    /// True when the diver is grabbed, false on any loss of mouse capture, which includes the
    /// button coming up.
    /// </summary>
    public event Action<bool>? Steering;

    public CaveWindow(DiveCave cave, nint monitor, Native.RECT work, double mainScale, Brush lampMask, Entrance.Water water)
    {
        // Only the rock and the water in it swim; the air and the out-of-reach water are fixed.
        double surface = cave.Panel.Bottom - 70 + 2;
        // The surface line lies 68 units above the panel's bottom, so with the panel bottom at 900
        // a point counts as in water only below 832 and where Inside exceeds 3.
        me.InWater = p => cave.Inside(p) > 3 && p.Y > surface;
        this.cave = cave;
        this.monitor = monitor;
        this.work = work;
        this.mainScale = mainScale;
        // The same work rectangle in world units, so the cave's coordinates can be used here
        // unchanged.
        area = new Rect(
            work.Left / mainScale, work.Top / mainScale,
            (work.Right - work.Left) / mainScale, (work.Bottom - work.Top) / mainScale);

        Title = "Cave Dive - cave";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        // Only a starting size; Fit sets the real pixel bounds once the handle exists.
        Width = 200; Height = 200;

        // Everything the diver can see, whole: the rock is opaque, exactly as it is on the
        // waterfront, because the picture of it does not thin anywhere.
        Rect reach = area;
        // Reaching 200 units past the area keeps tunnels and details that straddle the edge; the
        // clip set later trims what spills over.
        reach.Inflate(200, 200);
        // The rock fill covers the whole area; the tunnels are drawn over it.
        caveArt.Children.Add(Art.Rect(area.Left, area.Top, area.Width, area.Height, Art.B("#FF31424F")));
        // A tunnel is kept when any one of its points lies in reach. All full-width strokes go
        // down before all the narrower glow strokes, so no tunnel's outer stroke covers another
        // tunnel's glow.
        var inReach = cave.Tunnels.Where(t => t.Points.Any(reach.Contains)).ToList();
        foreach (var t in inReach) caveArt.Children.Add(Art.TunnelLine(t, t.Width, Art.B(water.Tunnel)));
        foreach (var t in inReach) caveArt.Children.Add(Art.TunnelLine(t, t.Width * 0.55, Art.B(water.TunnelGlow)));
        foreach (var d in cave.Details.Where(d => reach.Contains(d.At))) caveArt.Children.Add(CaveDetails.Draw(d));
        // The bell is drawn in the rock colour, with a curved rim line and a soft glow under it.
        caveArt.Children.Add(Art.Ellipse(cave.Bell.X, cave.Bell.Y - 26, 150, 64, Art.B("#FF31424F")));
        caveArt.Children.Add(Art.Shape(
            $"M {cave.Bell.X - 58},{cave.Bell.Y + 8} Q {cave.Bell.X},{cave.Bell.Y + 3} {cave.Bell.X + 58},{cave.Bell.Y + 8}",
            null, Art.B("#FFC8E8FF"), 2));
        caveArt.Children.Add(Art.Ellipse(cave.Bell.X, cave.Bell.Y + 4, 120, 30,
            Art.Glow(Color.FromRgb(200, 232, 255), 64)));

        // The drowned ship, drawn from its layout when the cave has one within reach.
        if (cave.Wreck is { } wreck && reach.Contains(wreck.Origin))
            DrawWreck(wreck);

        // Clipped to the area itself, so the cached bitmap never extends past this monitor.
        caveArt.Clip = new RectangleGeometry(area);
        // Drawn once and reused: the cave holds still, so redrawing it every frame was most
        // of the work this window did. Its scale is the one it keeps for good.
        caveArt.CacheMode = new BitmapCache(mainScale);
        // The cached art goes first, so everything added to lit afterwards draws over the rock.
        lit.Children.Add(caveArt);
        // The tank is shown on its own, outside the cached art, so TakeTank only collapses it.
        tankShape = Art.TankShape();
        Art.Place(tankShape, cave.Tank);
        lit.Children.Add(tankShape);
        Art.Place(treasureShape, cave.Lamp);
        lit.Children.Add(treasureShape);
        // One marker per unmapped point; their visibility is set later by ResetItems.
        spots = new UIElement[cave.Unmapped.Length];
        for (int i = 0; i < spots.Length; i++)
        {
            spots[i] = Art.UnmappedShape();
            Art.Place(spots[i], cave.Unmapped[i]);
            lit.Children.Add(spots[i]);
        }
        // The finds of the drowned ship, each in its own kind's shape.
        if (cave.Wreck is { } wr)
        {
            // Index i stands for both the WreckFind kind and its place in Finds, so the shape of
            // kind i goes at Finds[i].
            wreckFinds = new UIElement[wr.Finds.Length];
            for (int i = 0; i < wreckFinds.Length; i++)
            {
                wreckFinds[i] = Wrecks.Shape((WreckFind)i, true);
                Art.Place(wreckFinds[i], wr.Finds[i]);
                lit.Children.Add(wreckFinds[i]);
            }
        }
        // The specks, above the rock but under the silt and the diver.
        for (int i = 0; i < SpeckCount; i++)
        {
            // Radius runs from 1.5 to 3.5 units; opacity 0 keeps a speck hidden until Lamplight
            // lights it.
            double r = 1.5 + Random.Shared.NextDouble() * 2;
            specks[i] = new Ellipse { Width = r, Height = r, Fill = Art.B("#FFE8F4F7"), Opacity = 0 };
            // The x drift spans -4.5 to 4.5 and the y drift -5.4 to 3.6 units per second, so most
            // specks rise slowly.
            speckDrift[i] = new Vector(Random.Shared.NextDouble() - 0.5, Random.Shared.NextDouble() - 0.6) * 9;
            speckAt[i] = new Point(double.NaN, double.NaN);
            speckLayer.Children.Add(specks[i]);
        }
        lit.Children.Add(speckLayer);
        // wreckFinds is non-empty only when cave.Wreck was set, so the null-forgiving access on
        // this and the next line always has a wreck.
        Glint(tankShape, cave.Tank);
        Glint(treasureShape, cave.Lamp);
        for (int i = 0; i < wreckFinds.Length; i++) Glint(wreckFinds[i], cave.Wreck!.Finds[i]);
        // Order of adding is drawing order: fish, then silt, then the other diver, with the
        // player's beam on top.
        lit.Children.Add(fishLayer);
        lit.Children.Add(silt);
        lit.Children.Add(lost.Root);
        lit.Children.Add(me.Beam);

        // Everything in lit, including the cached art, shows only where the lamp mask lets it.
        lit.OpacityMask = lampMask;
        // faded holds the lamp-masked layer plus the drawn lines and glints, which lie outside the
        // lamp mask but under the water-hole mask set later.
        world.Children.Add(faded);
        faded.Children.Add(lit);
        faded.Children.Add(lineLayer);
        faded.Children.Add(glintLayer);
        world.Children.Add(me.Root);
        // The diver never takes input itself, or it would catch the mouse without ever being
        // shown, which is the same thing as holding focus over the waterfront.
        me.Root.IsHitTestVisible = false;

        // The grab area is cut away where the panel lies, so that over the panel the main
        // window keeps the mouse.
        var gate = new Canvas();
        // The grab ellipse is resized and moved every frame by Draw.
        gate.Children.Add(grab);
        // With the panel off this monitor, the gate has no clip and the grab works everywhere.
        if (area.IntersectsWith(cave.Panel))
        {
            Rect r = area;
            r.Inflate(400, 400);
            // The cover rectangle is 400 units larger than the area on each side, so a grab
            // ellipse reaching past the edge is still inside it; only the panel is cut out.
            gate.Clip = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(r), new RectangleGeometry(cave.Panel));
        }
        world.Children.Add(gate);

        // The air bar over the diver's head.
        var tag = new Canvas { Width = 56, Height = 5 };
        // The dark 56-wide track behind airFill.
        tag.Children.Add(new Rectangle { Width = 56, Height = 5, RadiusX = 2.5, RadiusY = 2.5, Fill = Art.B("#90000000") });
        tag.Children.Add(airFill);
        // Centres the bar on the diver, 40 units above his origin.
        Canvas.SetLeft(tag, -28); Canvas.SetTop(tag, -40);
        label.Children.Add(tag);
        // The marks drawn about the diver when the player is asked for something, going
        // as the diver does.
        Canvas.SetLeft(diverRing, -32); Canvas.SetTop(diverRing, -32);
        // Placed so the 64-unit ring is centred on the diver's origin.
        label.Children.Add(diverRing);
        Canvas.SetLeft(barRing, -34); Canvas.SetTop(barRing, -45);
        label.Children.Add(barRing);
        messageBox.Background = Art.B("#C00C2B52");
        messageBox.CornerRadius = new CornerRadius(9);
        messageBox.Padding = new Thickness(10, 5, 10, 6);
        // The label sits at the diver's position each frame, so every child here is offset from
        // him.
        messageBox.Child = messageText;
        // Its own measure is what centring it under the diver needs; measured when its
        // text changes rather than before every frame.
        label.Children.Add(messageBox);
        // Kept in faded, so the label is also cut away over the panel.
        faded.Children.Add(label);
        if (area.IntersectsWith(cave.Panel))
        {
            Rect r = area;
            r.Inflate(400, 400);
            // The same grown cover rectangle as the grab gate, so the label, lines and glints also
            // vanish over the panel.
            faded.OpacityMask = DiveWindow.WaterHoleMask(cave.Panel, fadeIn: true, area: r);
        }

        // The world is in the area's own coordinates; the window is where the area is
        // and how large its units are there.
        world.RenderTransform = new TransformGroup { Children = { shift, zoom } };
        // The window clips to its own bounds, so the world beyond the monitor is never shown.
        var layer = new Canvas { ClipToBounds = true };
        layer.Children.Add(world);
        Content = layer;

        // Held until something near wants to be shown.
        SetNear(false);

        // Grabbing the diver is what takes the wheel.
        grab.MouseLeftButtonDown += (_, e) =>
        {
            // Marked handled so the press does not reach anything else; Activate lets KeyDown, and
            // with it Escape, reach this window.
            e.Handled = true;
            Activate();
            // Capture keeps the drag going once the pointer leaves the ellipse.
            grab.CaptureMouse();
            Steering?.Invoke(true);
        };
        grab.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            grab.ReleaseMouseCapture();
        };
        // Fires on release and on any other loss of capture, so steering always ends.
        grab.LostMouseCapture += (_, _) => Steering?.Invoke(false);

        KeyDown += (_, e) =>
        {
            // Only Escape is handled; other keys are left alone.
            if (e.Key == Key.Escape) EscapePressed?.Invoke();
        };
        // the window may be moved to a monitor of a different scale
        DpiChanged += (_, _) => Fit();
    }

    /// <summary>
    /// The handle exists only from here, so the extended style and the first Fit have to wait for
    /// it.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        hwnd = new WindowInteropHelper(this).Handle;
        // One extended-style bit is added to whatever style the window already has.
        Native.SetExStyle(hwnd, Native.GetExStyle(hwnd) | Native.WS_EX_TOOLWINDOW);
        Fit();
    }

    /// <summary>
    /// Places the window over the monitor's work area and resets shift and zoom to the area's full
    /// view.
    /// </summary>
    private void Fit()
    {
        if (hwnd == nint.Zero) return;
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST,
            work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top, Native.SWP_NOACTIVATE);
        // The DPI scale this window is rendered at, checked below for a value that is zero or
        // less.
        double own = Native.GetDpiForWindow(hwnd) / 96.0;
        if (own <= 0) own = Native.Dpi(monitor) / 96.0;
        shift.X = -area.Left;
        shift.Y = -area.Top;
        // Zoom turns units into device-independent units at this window's own scale: with
        // mainScale 1.5 and own 1.25 it is 1.2, and 1.2 * 1.25 gives back 1.5 pixels per unit.
        zoom.ScaleX = zoom.ScaleY = mainScale / own;
    }

    /// <summary>Everything the cave is built out of, taken so the waterfront's portal can be
    /// built from the very same picture: it goes with the window entirely, not a copy of it,
    /// so there is one picture and no way for the two to be a little out of step with each
    /// other. After this the window has no content at all.</summary>
    internal Canvas TakeScene()
    {
        // shift and zoom stay on world's RenderTransform, so Aim and Fit still move the scene
        // after it is taken.
        var scene = (Canvas)Content!;
        Content = null;
        return scene;
    }

    /// <summary>Where the area's top left is and how many pixels a unit takes while a
    /// tunnel is open.</summary>
    internal void Aim(Point topLeft, double pixelsPerUnit)
    {
        // Overrides Fit's values until the next Fit, which a DPI change triggers.
        shift.X = -topLeft.X;
        shift.Y = -topLeft.Y;
        zoom.ScaleX = zoom.ScaleY = pixelsPerUnit;
    }

    /// <summary>Sets the items out for a new dive: the treasure, the wreck's finds or the
    /// survey spots as the challenge asks, the tank back in its place, and the silt and the
    /// drawn lines cleared.</summary>
    public void ResetItems(Challenge challenge, Treasure treasure)
    {
        // The previous treasure's shape is dropped and one for this dive's treasure is added.
        treasureShape.Children.Clear();
        treasureShape.Children.Add(Treasures.Shape(treasure, true));
        // A Shipwreck dive carries the wreck bag; every other dive carries the treasure.
        if (challenge == Challenge.Shipwreck) me.Carry(Wrecks.Bag());
        else me.Carry(treasure);
        // Finds show only in a Shipwreck dive, the treasure only in a Treasure dive, and the spots only in
        // Survey; the tank always returns.
        foreach (var m in wreckFinds) m.Visibility = challenge == Challenge.Shipwreck ? Visibility.Visible : Visibility.Collapsed;
        silt.Children.Clear();
        lineLayer.Children.Clear();
        tankShape.Visibility = Visibility.Visible;
        treasureShape.Visibility = challenge == Challenge.Treasure ? Visibility.Visible : Visibility.Collapsed;
        foreach (var s in spots) s.Visibility = challenge == Challenge.Survey ? Visibility.Visible : Visibility.Collapsed;
        // The carried item stays hidden until TakeTreasure or TakeFind reveals it.
        me.Carried.Visibility = Visibility.Collapsed;
    }

    /// <summary>The tank has been picked up.</summary>
    public void TakeTank() => tankShape.Visibility = Visibility.Collapsed;
    public void TakeTreasure()
    {
        // Picking up the treasure moves it from the cave floor into the diver's hands.
        treasureShape.Visibility = Visibility.Collapsed;
        me.Carried.Visibility = Visibility.Visible;
    }

    /// <summary>One spot mapped: its marker is taken away.</summary>
    public void MapSpot(int i) => spots[i].Visibility = Visibility.Collapsed;

    public void TakeFind(int i)
    {
        // Indexes past the finds are ignored, but the carried item is still shown.
        if (i < wreckFinds.Length) wreckFinds[i].Visibility = Visibility.Collapsed;
        me.Carried.Visibility = Visibility.Visible;
    }

    /// <summary>The drowned ship as the diver finds it, in the cave's own colors: hull, ribs,
    /// cargo, a broken mast and the walls of the shared <see cref="WreckLayout"/>.</summary>
    private void DrawWreck(WreckLayout w)
    {
        // These are layout measures; every point goes through ToWorld before it is drawn.
        double x = w.Length, r = w.Height, baseY = w.Deck;
        // The hull polygon is closed and frozen, so the same geometry serves both as a fill and as
        // a clip.
        var hull = new PathGeometry();
        hull.Figures.Add(new PathFigure(w.Hull[0],
            from q in w.Hull.Skip(1) select (PathSegment)new LineSegment(q, true), true));
        hull.Freeze();
        caveArt.Children.Add(new Path { Data = hull, Fill = Art.B("#40000000") });

        // Ribs and cargo are clipped to the hull, so none of them show outside it.
        var inside = new Canvas { Clip = hull };
        // A rib every 21 units: for a length of 200, fx runs from -86 to 82, which makes nine
        // ribs.
        for (double fx = -x / 2 + 14; fx < x / 2 - 6; fx += 21)
            inside.Children.Add(new Line
            {
                X1 = w.ToWorld(fx, baseY - r).X, Y1 = w.ToWorld(fx, baseY - r).Y,
                X2 = w.ToWorld(fx, baseY + r * 1.2).X, Y2 = w.ToWorld(fx, baseY + r * 1.2).Y,
                Stroke = Art.B("#28C8A070"), StrokeThickness = 3
            });
        // Each pair is a fraction of the length and a scale; a positive fraction gives a 22-unit
        // square with a cross, the others an ellipse 20s by 26s with two bands.
        foreach (var (f, s) in new[] { (-0.13, 1.0), (-0.04, 0.85), (0.07, 1.1) })
        {
            Point cr = w.ToWorld(f * x, baseY + r * 0.8);
            if (f > 0)
            {
                inside.Children.Add(Art.Shape(
                    $"M {cr.X - 11},{cr.Y - 11} L {cr.X + 11},{cr.Y - 11} L {cr.X + 11},{cr.Y + 11} L {cr.X - 11},{cr.Y + 11} Z",
                    Art.B("#FF5E4128"), Art.B("#FF3D2915"), 1.5));
                inside.Children.Add(Art.Shape(
                    $"M {cr.X - 11},{cr.Y - 11} L {cr.X + 11},{cr.Y + 11} M {cr.X + 11},{cr.Y - 11} L {cr.X - 11},{cr.Y + 11}",
                    null, Art.B("#FF3D2915"), 1.2));
            }
            else
            {
                inside.Children.Add(Art.Ellipse(cr.X, cr.Y, 20 * s, 26 * s, Art.B("#FF6E4A2A")));
                inside.Children.Add(Art.Shape(
                    $"M {cr.X - 9 * s},{cr.Y - 6 * s} L {cr.X + 9 * s},{cr.Y - 6 * s} M {cr.X - 9 * s},{cr.Y + 6 * s} L {cr.X + 9 * s},{cr.Y + 6 * s}",
                    null, Art.B("#FF8A8F94"), 1.6));
            }
        }
        // The clipped interior is added after the hull fill, so it draws over it.
        caveArt.Children.Add(inside);
        // A thick line from the deck up and back to p, rounded at the deck end.
        Point st = w.ToWorld(-0.06 * x, baseY), p = w.ToWorld(-0.2 * x, baseY - r * 0.95);
        caveArt.Children.Add(new Line { X1 = st.X, Y1 = st.Y, X2 = p.X, Y2 = p.Y,
            Stroke = Art.B("#FF4E3520"), StrokeThickness = 8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Triangle });
        // A thin curve hung from p's top, pulled through a control point over the middle, down to
        // the deck.
        Point end = w.ToWorld(0.12 * x, baseY), top = w.ToWorld(0, baseY - r * 0.25);
        caveArt.Children.Add(Art.Shape($"M {p.X},{p.Y} Q {top.X},{top.Y} {end.X},{end.Y}",
            null, Art.B("#A09A8A74"), 1.4));
        // Each wall is drawn twice, a thick dark stroke and then a thin light one on top of it.
        foreach (var mast in w.Walls)
        {
            caveArt.Children.Add(new Line { X1 = mast.A.X, Y1 = mast.A.Y, X2 = mast.B.X, Y2 = mast.B.Y,
                Stroke = Art.B("#FF4E3520"), StrokeThickness = 8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            caveArt.Children.Add(new Line { X1 = mast.A.X, Y1 = mast.A.Y, X2 = mast.B.X, Y2 = mast.B.Y,
                Stroke = Art.B("#FF8C6540"), StrokeThickness = 2.2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        }
    }

    /// <summary>
    /// The line drawn by steering is kept over the whole area rather than going with the
    /// diver, as it is on the waterfront.
    /// </summary>
    public void AddLine(PointCollection points)
    {
        // Both polylines share the one point collection: a wide faint stroke under a thin bright
        // one.
        lineLayer.Children.Add(new Polyline
        {
            Points = points, Stroke = Art.B("#30F3E9D2"),
            StrokeThickness = 6, StrokeLineJoin = PenLineJoin.Round
        });
        lineLayer.Children.Add(new Polyline
        {
            Points = points, Stroke = Art.B("#D0F3E9D2"),
            StrokeThickness = 1.4, StrokeLineJoin = PenLineJoin.Round
        });
    }

    /// <summary>What the diver disturbs while he is here, over the whole area like the
    /// drawing: material that stays stirred once he has gone. A particle stirred outside
    /// the area yet near it is still kept.</summary>
    public void AddSilt(Point at, Brush fill)
    {
        // Dots more than 60 units beyond the area are dropped, since no part of them could show
        // here.
        Rect near = area;
        near.Inflate(60, 60);
        if (!near.Contains(at)) return;
        var dot = new Ellipse { Width = 90, Height = 90, Fill = fill, IsHitTestVisible = false };
        Canvas.SetLeft(dot, at.X - 45);
        Canvas.SetTop(dot, at.Y - 45);
        silt.Children.Add(dot);
        // Once there are more than 160 dots, the oldest is removed first.
        if (silt.Children.Count > 160) silt.Children.RemoveAt(0);
    }

    public void RemoveSilt(Brush fill)
    {
        // Walking backwards keeps the remaining indexes valid while removing. Brushes are compared
        // by reference, so only dots made with that same brush instance are removed.
        for (int i = silt.Children.Count - 1; i >= 0; i--)
            if (silt.Children[i] is Ellipse e && e.Fill == fill) silt.Children.RemoveAt(i);
    }

    /// <summary>Which of the world's fish are near enough to mean anything to this window, to
    /// be given a look each; told once rather than asked for.</summary>
    public void SetFish(IEnumerable<SwimmingFish> all)
    {
        // The whole set is replaced; fish missing from all lose their looks.
        fish.Clear();
        fishLayer.Children.Clear();
        Rect near = area;
        near.Inflate(150, 150);
        // A fish more than 150 units outside the area gets no look and is never drawn in this
        // window.
        foreach (var f in all.Where(f => near.Contains(new Point(f.X, f.Y))))
        {
            // The second argument is 0.9 for blind kinds and 0.85 for the rest; each look is shown
            // once straight away, so it has a pose before the first frame.
            var look = new FishLook(f.Kind, f.Kind.Blind ? 0.9 : 0.85);
            look.Show(f);
            fishLayer.Children.Add(look.Root);
            fish.Add((f, look));
        }
    }

    /// <summary>
    /// What the diver looks like this frame: his place, which way he is facing, whether he
    /// is carrying something, where the other diver is and how he moves, how far the lamp
    /// reaches, how full the tank is, and the message he has been given.
    /// </summary>
    public readonly record struct View(
        Point Pos, double Heading, double Speed, bool Carrying,
        bool LostShown, Point LostPos, double LostHeading, double LostSpeed,
        double Radius, double Air, string Message, double MessageOpacity,
        int Ring = 0, double RingStrength = 0);

    /// <summary>
    /// The caller sends a View every frame; Draw returns early, after hiding the picture, when
    /// neither diver is within reach of the area.
    /// </summary>
    public void Draw(in View v)
    {
        // Where the divers are decides whether anything here is shown at all: the mask
        // reaches nothing out of the lamp's range, so nothing is drawn there either.
        Rect reach = area;
        // With the area spanning x from 0 to 1920 and a radius of 200, a diver counts as near
        // anywhere from x = -260 to 2180.
        reach.Inflate(v.Radius + 60, v.Radius + 60);
        bool near = reach.Contains(v.Pos) || (v.LostShown && reach.Contains(v.LostPos));
        SetNear(near);
        if (!near) return;
        // The player's diver is placed before the fish and lamplight, which both measure from
        // v.Pos.
        me.Show(v.Pos, v.Heading, v.Speed, true);
        // Only the few fish near enough to mean anything are looked at.
        double about = v.Radius + 80;
        foreach (var (f, look) in fish)
            if (Math.Abs(f.X - v.Pos.X) < about && Math.Abs(f.Y - v.Pos.Y) < about)
                look.Show(f);
        Lamplight(v);
        if (v.LostShown) lost.Show(v.LostPos, v.LostHeading, v.LostSpeed, false);
        // The other diver is both placed and shown only when LostShown is set.
        lost.Root.Visibility = v.LostShown ? Visibility.Visible : Visibility.Collapsed;
        // A square box 1.6 radii wide centred on the diver: a radius of 200 gives 320 across, with
        // its left edge at x - 160.
        grab.Width = grab.Height = v.Radius * 1.6;
        Canvas.SetLeft(grab, v.Pos.X - v.Radius * 0.8);
        Canvas.SetTop(grab, v.Pos.Y - v.Radius * 0.8);
        // The label's origin follows the diver, and every child of it is offset from that origin.
        Canvas.SetLeft(label, v.Pos.X); Canvas.SetTop(label, v.Pos.Y);
        airFill.Width = 56 * v.Air / 100;
        // Below 34 gets the first colour, below 67 the second, and the rest the third; Air 50
        // gives a width of 28 and the middle colour.
        airFill.Fill = Art.B(v.Air < 34 ? "#FFF27A5A" : v.Air < 67 ? "#FFF2B35A" : "#FF7FE0D0");
        // Measuring only when the text changes keeps the box's DesiredSize, which centring uses
        // every frame.
        if (messageText.Text != v.Message)
        {
            messageText.Text = v.Message;
            messageBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        }
        // Hidden when the message is empty or fully faded, so an empty box is never drawn.
        messageBox.Visibility = v.MessageOpacity > 0 && v.Message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        messageBox.Opacity = v.MessageOpacity;
        Canvas.SetLeft(messageBox, -messageBox.DesiredSize.Width / 2);
        Canvas.SetTop(messageBox, 34);
        // Ring 1 rings the diver, 2 rings the air bar, and any other value shows neither; both use
        // the same strength.
        diverRing.Visibility = v.Ring == 1 ? Visibility.Visible : Visibility.Collapsed;
        barRing.Visibility = v.Ring == 2 ? Visibility.Visible : Visibility.Collapsed;
        diverRing.Opacity = barRing.Opacity = v.RingStrength;
    }

    /// <summary>
    /// Adds a short flash of light over an object this view shows: it reads like a shiny
    /// thing caught for an instant. Kept off the shared art.
    /// </summary>
    private void Glint(UIElement item, Point at)
    {
        // Starts invisible; Lamplight sets its opacity and the scale of this transform.
        var flash = new Canvas { Opacity = 0, RenderTransform = new ScaleTransform(1, 1) };
        flash.Children.Add(new Ellipse
        {
            Width = 26, Height = 26, Fill = Art.Glow(Color.FromRgb(255, 226, 138), 144),
            Margin = new Thickness(-13, -13, 0, 0)
        });
        flash.Children.Add(Art.Shape("M 0,-13 Q 1.2,-1.2 13,0 Q 1.2,1.2 0,13 Q -1.2,1.2 -13,0 Q -1.2,-1.2 0,-13 Z",
            Art.B("#FFFFF6D6")));
        // Set 6 units right of and 7 above the item's point.
        Art.Place(flash, at + new Vector(6, -7));
        glintLayer.Children.Add(flash);
        // The random phase from 0 to 1 spreads the flashes over the cycle.
        glints.Add((item, at, flash, Random.Shared.NextDouble()));
    }

    /// <summary>
    /// Drives the water's own motion, specks spread over the lamp's field and lit by the
    /// beam, and a momentary flash over each lit object. The specks keep absolute
    /// coordinates with a drift of their own: they belong to the water and not to the diver.
    /// </summary>
    private void Lamplight(in View v)
    {
        double now = GameClock.Seconds;
        // Clamped to 0–0.1 seconds, so after a pause the specks jump by at most a tenth of a
        // second's drift.
        double dt = Math.Clamp(now - lastSpecks, 0, 0.1);
        lastSpecks = now;
        // Even a wide lamp spreads specks no more than 260 units out.
        double reach = Math.Min(v.Radius, 260);
        // The heading comes in degrees; ahead is its unit vector.
        double h = v.Heading * Math.PI / 180;
        var ahead = new Vector(Math.Cos(h), Math.Sin(h));
        for (int i = 0; i < SpeckCount; i++)
        {
            Vector d = speckAt[i] - v.Pos;
            // An unplaced speck, or one more than 5% past the reach, is placed again.
            if (double.IsNaN(speckAt[i].X) || d.Length > reach * 1.05)
            {
                // Only a spot the lamp could actually touch is kept; otherwise the speck
                // waits for the next frame.
                var rnd = Random.Shared;
                // A random point in the square around the diver; those outside the circle or where
                // Inside is below 2 are rejected, so about three in four tries succeed.
                Point p = v.Pos + new Vector(rnd.NextDouble() * 2 - 1, rnd.NextDouble() * 2 - 1) * reach;
                if ((p - v.Pos).Length > reach || cave.Inside(p) < 2) { specks[i].Opacity = 0; speckAt[i] = new(double.NaN, double.NaN); continue; }
                speckAt[i] = p;
                d = p - v.Pos;
            }
            // Drift plus a slow wobble of up to 3 units per second; each speck's own index shifts
            // the wobble's phase.
            speckAt[i] += (speckDrift[i] + new Vector(Math.Sin(now * 0.7 + i), Math.Cos(now * 0.5 + i * 1.7)) * 3) * dt;
            // Lit by how nearly ahead of the diver it lies and how near he is: the lamp's own beam lit to look like points rather than one cone.
            double along = d.X * ahead.X + d.Y * ahead.Y, off = Math.Abs(d.X * ahead.Y - d.Y * ahead.X);
            // Lit only from 20 to 170 units ahead, in a band 8 + 0.33 * along wide that fades
            // with distance. With along = 100 and off = 10: (1 - 10/41) * (1 - 100/190) ≈ 0.36,
            // giving an opacity of about 0.52.
            double facing = along > 20 && along < 170
                ? Math.Clamp(1 - off / (8 + along * 0.33), 0, 1) * (1 - along / 190) : 0;
            specks[i].Opacity = 0.25 + 0.75 * facing;
            Canvas.SetLeft(specks[i], speckAt[i].X);
            Canvas.SetTop(specks[i], speckAt[i].Y);
        }
        foreach (var g in glints)
        {
            double d = (g.At - v.Pos).Length;
            // No flash for a hidden item, for one beyond 1.45 radii, or for one within 24 units of
            // the diver.
            if (g.Item.Visibility != Visibility.Visible || !(d < v.Radius * 1.45) || d <= 24)
            {
                if (g.Glint.Opacity != 0) g.Glint.Opacity = 0;
                continue;
            }
            // A short flash in every 2.2 seconds, each at its own point in the cycle, so
            // they never all flash at once and it is never a steady light.
            double u = ((now / 2.2) + g.Phase) % 1;
            // The flash fills the first 18% of the cycle, about 0.4 seconds, rising and falling as
            // half a sine.
            double w = u < 0.18 ? Math.Sin(u / 0.18 * Math.PI) : 0;
            // Dimmer with distance, never below 0.35: at d equal to the radius the factor is 0.6.
            g.Glint.Opacity = w * Math.Clamp(1.6 - d / v.Radius, 0.35, 1);
            var st = (ScaleTransform)g.Glint.RenderTransform;
            // The flash grows from 0.6 to 1.2 times its size at its peak.
            st.ScaleX = st.ScaleY = 0.6 + 0.6 * w;
        }
    }

    /// <summary>Nothing here is under the lamp, so the picture is hidden.</summary>
    public void Blank() => SetNear(false);

    /// <summary>
    /// Acts only on a change. shown starts true, so the constructor's first call really hides
    /// everything; the lines, glints and silt are not switched by this.
    /// </summary>
    private void SetNear(bool near)
    {
        if (near == shown) return;
        shown = near;
        var vis = near ? Visibility.Visible : Visibility.Collapsed;
        // The label and the grab area go with the picture, so nothing can be grabbed while it is
        // hidden.
        lit.Visibility = vis; me.Root.Visibility = vis; grab.Visibility = vis; label.Visibility = vis;
    }
}
