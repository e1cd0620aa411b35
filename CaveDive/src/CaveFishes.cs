/*
 * Simulates and draws fish that idle, wander between picked points in kick-and-glide bursts and
 * bolt from the diver. SwimmingFish.Step advances position, facing, pitch and body-bend angles
 * each frame from its private motion state. FishLook builds a jointed shape once, and Show copies
 * those public fields onto its transforms. Each frame, Step should run before Show. The caller's
 * pick function supplies new targets, and allowed gates every move.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
namespace CaveDive;
/// <summary>
/// A lone fish: it idles in a spot, picks a new one, swims to it in bursts
/// of kicks, and bolts away when the diver comes close.
/// </summary>
internal sealed class SwimmingFish
{
    public readonly FishKind Kind;
    /// <summary>
    /// Position in the same coordinates that pick returns and allowed tests; Show uses it as the
    /// translation.
    /// </summary>
    public double X;
    public double Y;
    /// <summary>Which way the fish faces, swinging between 1 and −1.</summary>
    public double Turn = 1;
    /// <summary>The angle the fish lays itself out at, by how it rises and dives.</summary>
    public double PitchAngle;
    /// <summary>The beat of the body, and the swings of it and the tail.</summary>
    public double Beat;
    public double FrontAngle, RearAngle, TailAngle;

    /// <summary>
    /// pick is asked for a fresh target on arrival, after a rest and after a refused move; allowed
    /// vets each proposed position before it is taken.
    /// </summary>
    private readonly Func<Random, Point> pick;
    private readonly Func<Point, bool> allowed;
    private readonly double cruise;
    /// <summary>
    /// hover counts down seconds of rest, kickTimer counts down to the next kick/glide flip, and
    /// startled counts down from 1.2 s after the last fright.
    /// </summary>
    private double vx, vy, targetX, targetY, hover, kickTimer, startled;
    private bool kicking;

    public SwimmingFish(FishKind kind, Point at, Func<Random, Point> pick, Func<Point, bool> allowed, Random rng)
    {
        Kind = kind;
        this.pick = pick;
        this.allowed = allowed;
        X = at.X;
        Y = at.Y;
        // A fish of length 20 cruises at 7 + 6 = 13 units per second.
        cruise = 7 + kind.Length * 0.3;
        Beat = rng.NextDouble() * 6;
        kickTimer = rng.NextDouble();
        // About half the fish start out resting for 1 to 4 seconds.
        hover = rng.NextDouble() < 0.5 ? 1 + rng.NextDouble() * 3 : 0;
        // Next(2) gives 0 or 1, so the fish starts facing −1 or 1.
        Turn = rng.Next(2) * 2 - 1;
        NewTarget(rng);
    }

    public void Step(double dt, Point? diver, Random rng)
    {
        // the diver’s touch: a quick sideways bolt, and off in a new direction.
        double fx = 0, fy = 0, drag;
        // With no diver, a huge offset makes sure the fright test below fails.
        Vector away = diver is { } d ? new(X - d.X, Y - d.Y) : new(1e9, 0);
        // A fish of length 20 takes fright within 54 units.
        if (away.Length < 34 + Kind.Length)
        {
            // The jolt only comes when startled has already run down, so a diver lingering nearby
            // does not keep bumping the beat.
            if (startled <= 0) Beat += 0.5; // a jolt to the beat on the first fright
            startled = 1.2;
            hover = 0;
            away.Normalize();
            // This keeps a sideways push of at least 0.6, so a diver straight above or below still
            // sends the fish off sideways: (0.2, 0.98) becomes (0.6, 0.98), which is no longer
            // unit length.
            if (Math.Abs(away.X) < 0.4) away = new Vector(away.X < 0 ? -0.6 : 0.6, away.Y);
            fx = away.X * cruise * 4;
            fy = away.Y * cruise * 2;
            targetX = X + away.X * 60;
            targetY = Y + away.Y * 30;
            drag = 5;
            kicking = true;
        }
        else if (hover > 0)
        {
            hover -= dt; // a fish that stops to look round
            drag = 0.6;
            kicking = false;
            // Once the rest runs out, a new target is picked, and the fish swims on the next step.
            if (hover <= 0) NewTarget(rng);
        }
        else
        {
            var to = new Vector(targetX - X, targetY - Y);
            // Within 5 units counts as arrived; there is then a 45% chance of a 1.5 to 5 second
            // rest before heading for the new target.
            if (to.Length < 5)
            {
                if (rng.NextDouble() < 0.45) hover = 1.5 + rng.NextDouble() * 3.5;
                NewTarget(rng);
                to = new Vector(targetX - X, targetY - Y);
            }
            // The guard skips normalising a zero vector, which would give NaN.
            if (to.Length > 0) to.Normalize();
            fx = to.X * cruise;
            fy = to.Y * cruise * 0.6;
            kickTimer -= dt;
            if (kickTimer <= 0)
            {
                kicking = !kicking;
                // Kicks last 0.5 to 1.2 s and glides 0.4 to 1.4 s, alternating.
                kickTimer = kicking ? 0.5 + rng.NextDouble() * 0.7 : 0.4 + rng.NextDouble();
            }
            // the speed follows the wanted one faster while kicking
            drag = kicking ? 2.2 : 0.35;
        }
        startled = Math.Max(0, startled - dt);
        // Velocity eases toward the wanted one; capping the factor at 1 keeps a long frame from
        // overshooting. With drag 2.2 and dt 0.016, it closes about 3.5% of the gap.
        vx += (fx - vx) * Math.Min(1, drag * dt);
        vy += (fy - vy) * Math.Min(1, drag * dt);
        var next = new Point(X + vx * dt, Y + vy * dt);
        // A refused move leaves the position unchanged, cuts speed to 30% and turns the fish
        // toward a new target.
        if (allowed(next))
        {
            X = next.X;
            Y = next.Y;
        }
        else
        {
            vx *= 0.3;
            vy *= 0.3;
            NewTarget(rng);
        }
        // swings round to its direction of travel rather than snapping
        if (Math.Abs(vx) > 1.5) Turn += Math.Clamp(Math.Sign(vx) - Turn, -dt * 3, dt * 3);
        // Adding 4 to |vx| tames the tilt at low speed: vx 0, vy 4 gives atan2(4, 4) = 45°,
        // clamped to 25°.
        double pitch = Math.Clamp(Math.Atan2(vy, Math.Abs(vx) + 4) * 180 / Math.PI, -25, 25);
        PitchAngle += (pitch - PitchAngle) * Math.Min(1, dt * 3);
        double speed = Math.Sqrt(vx * vx + vy * vy);
        double beatRate = kicking ? 2.2 + speed * 0.12 : hover > 0 ? 0.6 : 0.9;
        double amp = kicking ? 1 : hover > 0 ? 0.25 : 0.4;
        Beat += dt * beatRate * 2 * Math.PI;
        double ang = 7 * amp;
        // Each part lags the one before, so the wave runs back along the body. With amp 1 the
        // peaks are about 2.5° at the front, 7° at the rear and 12.6° at the tail.
        FrontAngle = -ang * 0.35 * Math.Sin(Beat);
        RearAngle = ang * Math.Sin(Beat - 0.6);
        TailAngle = ang * 1.8 * Math.Sin(Beat - 1.4);
    }
    private void NewTarget(Random rng)
    {
        var target = pick(rng);
        targetX = target.X;
        targetY = target.Y;
    }
}

/// <summary>An open-water fish, or a blind cave fish — a dark shape with a lighter side, no detail to speak of.</summary>
internal sealed record FishKind(double Length, Color Back, Color Belly, bool Blind = false)
{
    /// <summary>
    /// deep picks darker, duller colours than shallow water.
    /// </summary>
    public static FishKind Spring(double length, bool deep) =>
        deep ? new(length, Color.FromRgb(78, 94, 76), Color.FromRgb(185, 194, 174))
             : new(length, Color.FromRgb(124, 140, 120), Color.FromRgb(216, 222, 210));
    public static FishKind Cave(double length) => new(length, Color.FromRgb(216, 196, 192), Color.FromRgb(244, 236, 230), true);
}

/// <summary>
/// Drawn in its own canvas, with its own transforms: the rear half and the
/// tail bend at their pivots, and the whole is pitched, flipped and moved
/// as the fish swims.
/// </summary>
internal sealed class FishLook
{
    public readonly Canvas Root = new() { IsHitTestVisible = false };
    private readonly RotateTransform pitch = new(), front, rear, tail;
    private readonly ScaleTransform facing = new(1, 1);
    private readonly TranslateTransform at = new();

    public FishLook(FishKind kind, double opacity = 1)
    {
        // H scales the body depth; the outline is drawn about 1.05·H above and 0.95·H below the
        // midline at its deepest.
        double L = kind.Length, H = L * 0.2; // its size, and high
        // Absolute mapping ties the fade to body coordinates, back colour above and belly colour
        // below, whatever each part's bounds.
        var belly = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new(0, -H),
            EndPoint = new(0, H),
        };
        belly.GradientStops.Add(new(kind.Back, 0.2));
        belly.GradientStops.Add(new(kind.Belly, 0.8));
        belly.Freeze();
        // Fins use the back colour, more see-through on the blind kind.
        var dark = new SolidColorBrush(Color.FromArgb(kind.Blind ? (byte)160 : (byte)216, kind.Back.R, kind.Back.G, kind.Back.B));
        dark.Freeze();
        var mark = Art.B(kind.Blind ? "#30603030" : "#48202820");
        // pivots: the body bends just behind its middle, the tail at its root
        double rearLen = -0.04 * L, frontLen = -0.36 * L;
        tail = new RotateTransform(0, frontLen, 0);
        // The tail canvas sits inside the rear canvas, so the tail's swing adds to the rear's.
        var tailCanvas = new Canvas { RenderTransform = tail };
        tailCanvas.Children.Add(new Path { Data = Geometry.Parse($"M {frontLen + 0.02 * L},{-0.14 * H} L {-0.58 * L},{-0.95 * H} Q {-0.49 * L},0 {-0.58 * L},{0.95 * H} L {frontLen + 0.02 * L},{0.14 * H} Z"), Fill = dark });
        // the rear half, carrying the tail
        rear = new RotateTransform(0, rearLen, 0);
        var rearCanvas = new Canvas { RenderTransform = rear };
        rearCanvas.Children.Add(tailCanvas);
        rearCanvas.Children.Add(Art.Shape($"M {-0.12 * L},{0.7 * H} Q {-0.2 * L},{1.2 * H} {-0.28 * L},{0.45 * H} Z", dark));
        // The rear outline runs to −0.01·L and the front starts at −0.07·L, so the overlap hides a
        // seam at the bend.
        rearCanvas.Children.Add(new Path { Data = Outline(L, H, frontLen - 0.01 * L, rearLen + 0.03 * L), Fill = belly });
        rearCanvas.Children.Add(Art.Shape($"M {rearLen + 0.03 * L},{-0.12 * H} Q {-0.2 * L},{-0.12 * H} {frontLen},0", null, mark, 0.7));
        // The front turns about the same pivot as the rear, so the two halves hinge at one point.
        front = new RotateTransform(0, rearLen, 0);
        var frontCanvas = new Canvas { RenderTransform = front };
        frontCanvas.Children.Add(Art.Shape($"M {0.08 * L},{-0.88 * H} Q {-0.06 * L},{-1.6 * H} {-0.14 * L},{-0.8 * H} Z", dark));
        frontCanvas.Children.Add(new Path { Data = Outline(L, H, rearLen - 0.03 * L, 0.5 * L), Fill = belly });
        frontCanvas.Children.Add(Art.Shape($"M {0.3 * L},{-0.12 * H} Q {0.1 * L},{-0.2 * H} {rearLen - 0.03 * L},{-0.12 * H}", null, mark, 0.7));
        frontCanvas.Children.Add(Art.Shape($"M {0.3 * L},{-0.6 * H} Q {0.25 * L},0 {0.3 * L},{0.6 * H}", null, mark, 0.7));
        frontCanvas.Children.Add(Art.Shape($"M {0.24 * L},{0.25 * H} Q {0.12 * L},{0.45 * H} {0.1 * L},{0.75 * H} Q {0.2 * L},{0.55 * H} {0.24 * L},{0.25 * H} Z", dark));
        frontCanvas.Children.Add(kind.Blind
            ? new Path { Data = new EllipseGeometry(new(0.39 * L, -0.15 * H), 0.04 * L, 0.04 * L), Fill = Art.B("#40D07070") }
            : new Path { Data = new EllipseGeometry(new(0.39 * L, -0.15 * H), 0.045 * L, 0.045 * L), Fill = Art.B("#FF1A2018") });
        // The rear goes in first, so the front half draws over the joint.
        Root.Children.Add(rearCanvas);
        Root.Children.Add(frontCanvas);
        // Pitch comes before the flip, so a positive angle tips the nose down whichever way the
        // fish faces, matching a positive (downward) vy.
        Root.RenderTransform = new TransformGroup { Children = { pitch, facing, at } };
        Root.Opacity = opacity;
    }

    public void Show(SwimmingFish f)
    {
        // The width never falls below 0.15 of full, so the fish does not vanish mid-turn: Turn
        // 0.05 shows as 0.15.
        facing.ScaleX = Math.Abs(f.Turn) < 0.15 ? 0.15 * (f.Turn < 0 ? -1 : 1) : f.Turn;
        pitch.Angle = f.PitchAngle;
        front.Angle = f.FrontAngle;
        rear.Angle = f.RearAngle;
        tail.Angle = f.TailAngle;
        at.X = f.X;
        at.Y = f.Y;
    }

    // A stretch of the body outline between two points along it: a slim
    // almond section — narrow through the caudal peduncle, at its widest
    // just behind the head, tapering to a point at the snout.
    private static Geometry Outline(double L, double H, double from, double to)
    {
        double Half(double x)
        {
            // u runs from 0 at x = −0.37·L to 1 at the snout, 0.5·L.
            double u = Math.Clamp((x / L + 0.37) / 0.87, 0, 1);
            // The sine term is zero at both ends and peaks at u ≈ 0.55 (x ≈ 0.11·L). The (1 − u)^4
            // term leaves 0.16·H of depth at the tail root.
            return H * (Math.Pow(Math.Sin(Math.PI * Math.Pow(u, 1.15)), 0.75) + 0.16 * Math.Pow(1 - u, 4));
        }
        const int Steps = 12;
        var upper = new List<Point>();
        var lower = new List<Point>();
        for (int i = 0; i <= Steps; i++)
        {
            double x = from + (to - from) * i / Steps;
            upper.Add(new(x, -Half(x) * 1.05));
            lower.Add(new(x, Half(x) * 0.95));
        }
        // Reversing the lower edge lets the polyline run along the back and return along the belly
        // as one closed loop.
        lower.Reverse();
        var figure = new PathFigure { StartPoint = upper[0], IsClosed = true, IsFilled = true };
        figure.Segments.Add(new PolyLineSegment(upper.Skip(1).Concat(lower), true));
        var g = new PathGeometry();
        g.Figures.Add(figure);
        g.Freeze();
        return g;
    }
}
