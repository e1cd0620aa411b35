/*
 * Renders each requested shot to its own folder of numbered PNG frames, plus a JSON file of timed
 * events beside it. Run picks the shot and pins GameClock.Fixed to each frame's time, so the
 * game's visuals animate on a fixed 30fps clock. The cave shots choose a cave by seed and plan
 * legs with Route. Follow then eases along each leg, calling the local Step once per frame to move
 * the diver, update air, fish and camera, and render through Save. The freedive shot scripts depth
 * and angle against time and pans a scaled canvas over the scene instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BravoTra.Diagnostics;

namespace CaveDive;

/// <summary>
/// Renders the trailer's footage as PNG sequences, drawn through the game's own visuals on a
/// fixed clock at 30fps, with a JSON log of each shot's timed events beside its frames.
/// </summary>
internal static class Trailer
{
    /// <summary>
    /// Width and Height are the output frame size in pixels. Swim is the cave speed in px/s, and
    /// DiverRadius is the clearance the diver keeps from the rock.
    /// </summary>
    private const int Width = 1920, Height = 1080, Fps = 30;
    private const double CaveZoom = 1.3;
    private const double BigLamp = 170, Swim = 150;
    private const double DiverRadius = 12;
    private const int Beyond = 480;
    /// <summary>
    /// Screen is the cave bounds passed to Generate and the area Route searches when no other is
    /// given.
    /// </summary>
    private static readonly Rect Screen = new(0, 0, 1920, 1080);
    private static readonly Rect Panel = new(1020.4000000000001, -300, 340, 264);

    /// <summary>
    /// An empty shot list renders all three shots in order. An unknown name throws, but only after
    /// any earlier shots are already written.
    /// </summary>
    public static void Run(string folder, IReadOnlyCollection<string> shots)
    {
        Directory.CreateDirectory(folder);
        foreach (var shot in shots.Count == 0 ? ["rescue", "wreck", "free"] : shots)
        {
            AppLog.Info($"Trailer: rendering {shot}");
            // Each shot restarts the fixed clock at zero, so its event times and its GameClock
            // both begin at 0.
            GameClock.Fixed = 0;
            switch (shot)
            {
                case "rescue": Cave(folder, shot, Challenge.Rescue); break;
                case "wreck": Cave(folder, shot, Challenge.Shipwreck); break;
                case "free": Free(folder, shot); break;
                default: throw new ArgumentException($"No trailer shot called {shot}");
            }
        }
        GameClock.Fixed = null;
    }

    /// <summary>--trailer-seed N, to pick a cave by hand when footage needs retaking.</summary>
    private static int SeedArg(int fallback)
    {
        // Falls back when the flag is absent, is the last argument or is not followed by an
        // integer. An explicit 0 acts like no seed, because Cave treats 0 as "search".
        var at = Array.IndexOf(App.Args, "--trailer-seed");
        return at >= 0 && at + 1 < App.Args.Length && int.TryParse(App.Args[at + 1], out var seed)
            ? seed : fallback;
    }

    /// <summary>
    /// One dive with the lamp: on a rescue, swim to the lost diver and bring her back;
    /// on the wreck dive, visit the three crates nearest-first.
    /// </summary>
    private static void Cave(string folder, string shot, Challenge dive)
    {
        // The entrance is centred across Panel, 25px above its bottom edge.
        var entrance = new Point(Panel.Left + Panel.Width / 2, Panel.Bottom - 25);
        var wreck = dive == Challenge.Shipwreck;
        var seed = SeedArg(0);
        DiveCave cave = null!;
        // A seed given by hand is used without the length check. Otherwise seeds 1 to 399 are
        // tried in turn, and if none fits, the last cave generated is kept with its seed, 399.
        if (seed != 0)
            cave = DiveCave.Generate([Screen], Panel, entrance, seed, wreck);
        else for (seed = 1; seed < 400; seed++)
        {
            cave = DiveCave.Generate([Screen], Panel, entrance, seed, wreck);
            // A shot needs a journey of some seconds: a bell 950 to 1,300px off, or a wreck
            // 500 to 900px from the entrance.
            var enough = !wreck
                ? cave.BellPath is > 950 and < 1300
                : cave.Wreck is not null && (cave.Wreck.Origin - entrance).Length is > 500 and < 900;
            if (enough || seed == 399) break;
        }
        AppLog.Info($"Trailer: {shot} in the cave of seed {seed}");

        // The lamp's reach: opaque at the centre, fading to nothing at the rim.
        var lampMask = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute };
        lampMask.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0));
        lampMask.GradientStops.Add(new GradientStop(Color.FromArgb(240, 0, 0, 0), 0.5));
        lampMask.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1));
        // The window's rectangle reaches Beyond pixels past the screen on the left, the right and
        // the bottom.
        var window = new CaveWindow(cave, 0, new Native.RECT { Left = -Beyond, Top = 0, Right = 1920 + Beyond, Bottom = 1080 + Beyond },
            1.0, lampMask, Entrance.WaterOf(0));
        var scene = window.TakeScene();
        window.ResetItems(dive, Treasure.Lamp);
        // Seeding with the cave's seed makes the fish and their motion repeat for a retake of the
        // same cave.
        var rng = new Random(seed);
        var fish = DiveWindow.CaveFish(cave, rng);
        window.SetFish(fish);

        var targets = new List<Point>();
        if (dive == Challenge.Rescue)
        {
            targets.Add(cave.LostDiver);
        }
        else
        {
            // Visit the crates nearest-first, each from the one before.
            var from = entrance;
            // Greedy nearest-neighbour ordering over the three finds: each pick is the closest
            // remaining crate to the last one chosen.
            var left = new List<int> { 0, 1, 2 };
            while (left.Count > 0)
            {
                var best = left.OrderBy(i => (cave.Wreck!.Finds[i] - from).Length).First();
                targets.Add(cave.Wreck!.Finds[best]);
                from = cave.Wreck!.Finds[best];
                left.Remove(best);
            }
        }

        // A rescue gets one extra leg for the return, so legs can outnumber targets; the check
        // after Follow relies on this.
        var legs = new List<List<Point>>();
        var via = entrance;
        foreach (var target in targets)
        {
            legs.Add(Route(cave, via, target));
            via = target;
        }
        // A rescue swims the found diver back to the entrance.
        if (dive == Challenge.Rescue) legs.Add(Route(cave, via, entrance));

        var events = new List<object>();
        // The trail gains a point only after the diver has moved more than 14px, which gives the
        // rescued diver a spaced path to follow.
        var trail = new List<Point> { entrance };
        // The rescue diver follows only once found.
        var pos = entrance;
        var lostPos = cave.LostDiver;
        var vel = new Vector();
        double heading = 90, t = 0, air = 100, messageUntil = -1;
        var message = "";
        var rescued = false;
        var tankTaken = false;
        var carrying = false;
        var camera = Clamp(entrance);
        var frame = 0;
        var frames = Path.Combine(folder, shot);
        Directory.CreateDirectory(frames);
        // Clears old frames so that a shorter retake leaves no leftover PNGs at the end of the
        // sequence.
        foreach (var stale in Directory.GetFiles(frames, "*.png")) File.Delete(stale);

        events.Add(new { t = 0.0, name = "start" });
        for (var leg = 0; leg < legs.Count; leg++)
        {
            // Once rescued, the return leg runs at 127.5 px/s, which is 85% of Swim.
            Follow(legs[leg], Step, rescued ? 127.5 : Swim);
            // Only legs that end at a target announce an arrival; the rescue's return leg falls
            // through here.
            if (leg >= targets.Count) continue;
            if (dive == Challenge.Rescue)
            {
                rescued = true;
                Announce("Found them! They're low on air, so you're sharing yours", 4, "found");
            }
            else
            {
                var i = Array.IndexOf(cave.Wreck!.Finds, targets[leg]);
                window.TakeFind(i);
                carrying = true;
                Announce(Wrecks.Found((WreckFind)i, cave.Wreck), 3.5, "found");
            }
            // Holds one second at the target; speed 0 marks the diver as stopped.
            for (var hold = 0; hold < Fps; hold++) Step(targets[leg], 0);
        }
        // Holds a final second where the diver stopped, so the end event comes 30 frames after the
        // last arrival.
        for (var hold = 0; hold < Fps; hold++) Step(pos, 0);
        events.Add(new { t = Math.Round(t, 3), name = "end" });
        // frame now equals the number of PNGs written.
        WriteEvents(folder, shot, frame, events);

        void Announce(string text, double seconds, string name)
        {
            message = text;
            // The message stays at full strength until its last half second; the fade is worked
            // out in Step.
            messageUntil = t + seconds;
            events.Add(new { t = Math.Round(t, 3), name });
        }

        // One frame: ease the diver toward the target, play the game's state forward and render.
        void Step(Point target, double speed)
        {
            const double step = 1.0 / Fps;
            // Time advances before rendering, so frame 0 shows the state at 1/30 s.
            t += step;
            GameClock.Fixed = t;
            var before = pos;
            // Closes min(1, 7/30) ≈ 23% of the gap to the target each frame, an exponential ease.
            pos += (target - pos) * Math.Min(1, step * 7);
            // A move is undone only when it would take the diver from clear water to within
            // DiverRadius of the rock. A diver already too close may still move, and so can work
            // free.
            if (cave.Inside(pos) < DiverRadius && cave.Inside(before) >= DiverRadius) pos = before;
            // Velocity is smoothed at 6/30 = 20% per frame, so the heading and the swim speed
            // passed to the view don't jitter.
            vel += ((pos - before) / step - vel) * Math.Min(1, step * 6);
            if (vel.Length > 12) heading = Math.Atan2(vel.Y, vel.X) * 180 / Math.PI;
            // At full speed the drain is 1.1 × 0.6 = 0.66 air per second, and half that below 20
            // px/s. Rescued, it is ×1.6, e.g. 1.056 per second. Air never drops below 0.
            air = Math.Max(0, air - (vel.Length < 20 ? 0.55 : 1.1) * (rescued ? 1.6 : 1) * 0.6 * step);

            // Only fish within a 700px box around the diver are stepped.
            foreach (var f in fish)
                if (Math.Abs(f.X - pos.X) < 700 && Math.Abs(f.Y - pos.Y) < 700) f.Step(step, pos, rng);
            if ((pos - trail[^1]).Length > 14) trail.Add(pos);
            // The rescued diver eases at 2/30 per frame toward the fourth-last trail point,
            // trailing a few points behind. While the trail has four points or fewer, it heads for
            // the diver directly.
            if (rescued) lostPos += ((trail.Count <= 4 ? pos : trail[^4]) - lostPos) * Math.Min(1.0, step * 2);
            // Reach the tank and the game takes it, as the player would.
            if (!tankTaken && (cave.Tank - pos).Length < 20 + 12)
            {
                tankTaken = true;
                window.TakeTank();
                air = Math.Min(100, air + 45);
                Announce("A spare tank, left by an earlier dive: +45% air", 3.5, "tank");
            }

            // The camera eases at 2.2/30 per frame toward the clamped view corner for the diver.
            camera += (Clamp(pos) - camera) * Math.Min(1, step * 2.2);
            window.Aim(camera, CaveZoom);
            lampMask.Center = lampMask.GradientOrigin = pos;
            lampMask.RadiusX = lampMask.RadiusY = BigLamp;
            var toward = pos - lostPos;
            // Fade is 1 until the last half second of the message, then falls linearly. For
            // example, 0.25 s left gives 0.5.
            var fade = t < messageUntil ? Math.Min(1.0, (messageUntil - t) * 2) : 0;
            // Once rescued and more than 4px apart, the angle from the lost diver toward the diver
            // is passed; otherwise 180.
            var view = new CaveWindow.View(pos, heading, vel.Length, carrying, dive == Challenge.Rescue, lostPos,
                rescued && toward.Length > 4 ? Math.Atan2(toward.Y, toward.X) * 180 / Math.PI : 180,
                rescued ? 60 : 4, BigLamp,
                air, fade > 0 ? message : "", fade, 0, 0.0);
            window.Draw(in view);
            Save(scene, Path.Combine(frames, $"f{frame++:00000}.png"));
        }
    }

    /// <summary>
    /// Walks the route at up to the given speed, picking up speed from rest and slowing
    /// toward the route's end, one step per frame.
    /// </summary>
    private static void Follow(List<Point> route, Action<Point, double> step, double speed)
    {
        // A route of one point, or one with zero length, produces no frames.
        double length = 0;
        for (var i = 1; i < route.Count; i++) length += (route[i] - route[i - 1]).Length;
        double distance = 0, current = 0;
        while (distance < length)
        {
            // sqrt(2 × 220 × remaining) is the speed from which braking at 220 px/s² stops exactly
            // at the end; acceleration uses the same 220 px/s². For example, 20px left allows
            // about 93.8 px/s. The 25 px/s floor keeps the walk finishing.
            var slowForEnd = Math.Sqrt(440 * Math.Max(0, length - distance));
            current = Math.Min(Math.Min(speed, current + 220.0 / Fps),
                Math.Max(25, slowForEnd));
            // Clamping distance to length makes the last step land exactly on the route's end and
            // ends the loop.
            distance = Math.Min(length, distance + current / Fps);
            step(PointAt(route, distance), current);
        }
    }

    /// <summary>
    /// Walks the segments, subtracting each length from s. Zero-length segments return their start,
    /// and an s past the end returns the last point.
    /// </summary>
    private static Point PointAt(List<Point> route, double s)
    {
        for (var i = 1; i < route.Count; i++)
        {
            var length = (route[i] - route[i - 1]).Length;
            if (s <= length) return route[i - 1] + (route[i] - route[i - 1]) * (length > 0 ? s / length : 0);
            s -= length;
        }
        return route[^1];
    }

    /// <summary>
    /// A search over a 6px grid of the cave, kept clear of the walls and weighted away from
    /// them, then smoothed, so the footage follows the passages rather than cutting the rock.
    /// </summary>
    internal static List<Point> Route(DiveCave cave, Point from, Point to,
        Rect? over = null)
    {
        const int CourseLead = 6;
        const double Cell = 6, WallFear = 40, NearWall = 14, NearObstacle = 4;
        Rect area = over ?? Screen;
        double ox = area.Left, oy = area.Top;
        // Over Screen this is 321 × 181 grid points.
        int cols = (int)(area.Width / Cell) + 1, rows = (int)(area.Height / Cell) + 1;

        // How far inside the cave each grid point lies.
        var clearance = new double[cols, rows];
        for (var col = 0; col < cols; col++)
            for (var row = 0; row < rows; row++)
                clearance[col, row] = cave.Inside(new Point(ox + col * Cell, oy + row * Cell));
        var start = CellOf(from);
        var destination = CellOf(to);

        // A* over 8-neighbour moves, with the straight-line distance in pixels as the estimate.
        // Every step costs at least its own length, so the estimate never exceeds the true cost.
        var cost = new Dictionary<(int, int), double> { [start] = 0 };
        var came = new Dictionary<(int, int), (int, int)>();
        var queue = new PriorityQueue<(int, int), double>();
        queue.Enqueue(start, 0);
        while (queue.TryDequeue(out var at, out _) && at != destination)
        {
            for (var dc = -1; dc <= 1; dc++)
            for (var dr = -1; dr <= 1; dr++)
            {
                if (dc == 0 && dr == 0) continue;
                var next = (at.Item1 + dc, at.Item2 + dr);
                if (next.Item1 < 0 || next.Item2 < 0 || next.Item1 >= cols
                    || next.Item2 >= rows) continue;
                // Within Manhattan distance 6 cells of either end, a cell needs only 4px of
                // clearance instead of 14, so endpoints close to rock stay reachable.
                var nearEnd = next == destination
                    || Math.Abs(next.Item1 - destination.Item1) + Math.Abs(next.Item2 - destination.Item2) < CourseLead
                    || Math.Abs(next.Item1 - start.Item1) + Math.Abs(next.Item2 - start.Item2) < CourseLead;
                var wall = clearance[next.Item1, next.Item2];
                if (wall < (nearEnd ? NearObstacle : NearWall)) continue;
                // The step costs more the closer it runs to a wall.
                var grow = Cell * Math.Sqrt(dc * dc + dr * dr) * (1 + WallFear / Math.Max(wall, 1));
                var total = cost[at] + grow;
                if (cost.TryGetValue(next, out var known) && known <= total) continue;
                cost[next] = total;
                came[next] = at;
                queue.Enqueue(next, total + Math.Sqrt(Math.Pow(next.Item1 - destination.Item1, 2)
                    + Math.Pow(next.Item2 - destination.Item2, 2)) * Cell);
            }
        }
        // Throws when the target cell is unreachable, and also when from and to fall in the same
        // cell, since came is then empty.
        if (!came.ContainsKey(destination)) throw new InvalidOperationException("No way through the cave for the trailer");

        // Walks back through came from the target, then puts in the exact from point, reverses the
        // list and swaps the last cell centre for the exact to point.
        var route = new List<Point>();
        var walk = destination;
        while (walk != start)
        {
            route.Add(new Point(ox + walk.Item1 * Cell, oy + walk.Item2 * Cell));
            walk = came[walk];
        }
        route.Add(from);
        route.Reverse();
        route[^1] = to;

        // Smooth the grid's stairsteps: six passes of a seven-point average, each point moved
        // only where the diver still fits.
        for (var pass = 0; pass < 6; pass++)
        {
            var next = new List<Point>(route);
            // The first and last three points never move, so routes shorter than seven points come
            // back unsmoothed. Each average reads the previous pass's points, not this pass's
            // edits.
            for (var i = 3; i < route.Count - 3; i++)
            {
                var mid = new Point(0, 0);
                for (var w = -3; w <= 3; w++)
                    mid = new Point(mid.X + route[i + w].X / 7, mid.Y + route[i + w].Y / 7);
                if (cave.Inside(mid) >= DiverRadius) next[i] = mid;
            }
            route = next;
        }
        return route;

        (int, int) CellOf(Point p) => (
            (int)Math.Clamp(Math.Round((p.X - ox) / Cell), 0, cols - 1),
            (int)Math.Clamp(Math.Round((p.Y - oy) / Cell), 0, rows - 1));
    }

    /// <summary>
    /// A freedive: hold at the surface, descend to the bottom, turn and resurface, with the
    /// view easing after the diver down the shaft.
    /// </summary>
    private static void Free(string folder, string shot)
    {
        const double width = 1280, height = 720;
        var boat = new Size(340, 760);
        var window = new FreediveWindow(new Native.RECT(), Entrance.WaterOf(0));
        var scene = window.TakeScene(boat);
        window.SetDepth(30);
        const double top = 25;
        // Converts depth into scene pixels: (760 − 25 − 40) / 34.5 ≈ 20.1 px per unit of below.
        var pixels = (boat.Height - top - 40) / Math.Max(10, 34.5);

        var frame = new Canvas { Width = 1920, Height = 1080, ClipToBounds = true };
        frame.Children.Add(scene);
        var translate = new TranslateTransform();
        // The translation is applied before the 1.5× scale, so translate offsets are in unscaled
        // scene units.
        scene.RenderTransform = new TransformGroup
        {
            Children = { translate, new ScaleTransform(1.5, 1.5) }
        };

        var frames = Path.Combine(folder, shot);
        Directory.CreateDirectory(frames);
        foreach (var stale in Directory.GetFiles(frames, "*.png")) File.Delete(stale);

        var events = new List<object> { new { t = 0.0, name = "start" } };
        // The phases add up to 16 s; the remaining 0.8 s of the 16.8 s shot holds at the surface.
        const double hold = 0.8, descend = 7.5, airtime = 1.2, resurface = 6.5;
        const double surface = 0.4, depth = 29.4, bottom = 29.8;
        const double seconds = 16.8;
        double aim = 0;
        var frameCount = (int)(seconds * Fps);
        for (var i = 0; i < frameCount; i++)
        {
            var now = i / (double)Fps;
            GameClock.Fixed = now;
            var clock = now - hold;
            double below, angle, speed;
            // Halfway down, at clock 3.75, Ease gives 0.5 and below = 0.4 + 14.7 = 15.1. During
            // the turn, the angle eases from 90 to −90.
            if (clock < 0) (below, angle, speed) = (surface, 90, 10);
            else if (clock < descend) (below, angle, speed) = (surface + depth * Ease(clock / descend), 90, 60);
            else if (clock < descend + airtime) (below, angle, speed) = (bottom, 90 - 180 * Ease((clock - descend) / airtime), 10);
            else (below, angle, speed) = (Math.Max(surface, bottom - depth * Ease((clock - descend - airtime) / resurface)), -90, 60);
            // The diver reaches the bottom on this frame.
            if (i == 249) events.Add(new { t = Math.Round(now, 3), name = "bottom" });
            window.Diver(below, angle, speed, true);
            // Keeps the diver about 45% down the 720px view, clamped so the view stays inside the
            // boat scene. Near the surface this gives 0.
            var clamp = Math.Clamp(top + below * pixels - height * 0.45, 0, boat.Height - height);
            // The first frame snaps to the target, and later frames ease 12% of the way each
            // frame.
            aim = i == 0 ? clamp : aim + (clamp - aim) * 0.12;
            // Centres the boat horizontally: (1280 − 340) / 2 = 470.
            translate.X = (width - boat.Width) / 2;
            translate.Y = -aim;
            Save(frame, Path.Combine(frames, $"f{i:00000}.png"));
        }
        events.Add(new { t = Math.Round(seconds, 3), name = "end" });
        WriteEvents(folder, shot, frameCount, events);
    }

    /// <summary>
    /// A cosine ease from 0 to 1 with its input clamped, e.g. Ease(0.5) = 0.5.
    /// </summary>
    private static double Ease(double x) => 0.5 - 0.5 * Math.Cos(Math.Clamp(x, 0, 1) * Math.PI);

    /// <summary>
    /// The scene is laid out by hand at 1920 × 1080 before rendering, and 96 dpi makes one layout
    /// unit one output pixel.
    /// </summary>
    private static void Save(FrameworkElement scene, string file)
    {
        scene.SetValue(TextElement.FontFamilyProperty, Art.Font);
        scene.Measure(new Size(Width, Height));
        scene.Arrange(new Rect(0, 0, Width, Height));
        scene.UpdateLayout();
        var bitmap = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(scene);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(file);
        encoder.Save(stream);
    }

    /// <summary>
    /// The log holds fps, the frame count and the events, with times in seconds rounded to
    /// milliseconds.
    /// </summary>
    private static void WriteEvents(string folder, string shot, int frames, List<object> events)
            => File.WriteAllText(Path.Combine(folder, shot + ".json"), JsonSerializer.Serialize(
                new { fps = Fps, frames, events }, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Returns the top-left corner of the zoomed view (about 1477 × 831) with the diver centred
    /// across it and 48% down it, clamped inside the screen. A diver at (100, 100) gives (0, 0).
    /// </summary>
    private static Point Clamp(Point center)
    {
        var w = Width / CaveZoom;
        var h = Height / CaveZoom;
        return new(Math.Clamp(center.X - w / 2, 0, Width - w),
            Math.Clamp(center.Y - h * 0.48, 0, Height - h));
    }
}
