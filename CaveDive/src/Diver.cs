/*
 * Builds a cartoon diver as a tree of WPF vector shapes and animates it frame by frame. The
 * constructor stacks the parts in back-to-front order, and that order is their drawing order. Show
 * must be called every frame: it sets the shared flip, angle and translate transforms, advances
 * the leg phase, swaps the freediver's arms and updates the beam and bubbles. Mouth bubbles follow
 * a clock-driven cycle, while loose bubbles keep per-bubble state in an array that persists
 * between frames. Carry swaps the item drawn under the body.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CaveDive;

// One diver built from vector parts: a scuba diver with tank and torch, or a freediver.
// Being a single drawing, it can turn at any time; only its leg cycle is phase driven.
internal sealed class Diver
{
    /// <summary>
    /// Holds the body and all bubble ellipses and is moved to the diver's position by at; the
    /// bubbles sit outside body, so they are neither flipped nor turned.
    /// </summary>
    public readonly Canvas Root;
    /// <summary>
    /// Lives inside body, so a carried item flips and turns with the diver; Carry replaces its
    /// contents.
    /// </summary>
    public readonly Canvas Carried;

    private readonly Canvas body;
    private readonly ScaleTransform flip;   // flipped (without turning parts) when facing the other way
    private readonly RotateTransform angle; // turns the whole diver to wherever it is heading
    private readonly TranslateTransform at;
    /// <summary>
    /// X coordinates of the leg joints; the legs trail backwards from the torso along negative x.
    /// </summary>
    private const double Hip = -14, Knee = -29, Ankle = -43;
    /// <summary>
    /// Hip rotations pivot at (Hip, leg y) and calf rotations at (Knee, about leg y); the
    /// constructor sets these centres and Show sets only the angles.
    /// </summary>
    private readonly RotateTransform legBack, legFront, calfBack, calfFront;
    private readonly Path beam;
    private const int Breath = 12, Drifting = 11;
    /// <summary>
    /// The first Breath ellipses form the mouth stream and the remaining Drifting ones are the
    /// loose bubbles, indexed as Breath + i.
    /// </summary>
    private readonly Ellipse[] bubbles = new Ellipse[Breath + Drifting];
    private readonly Drift[] drifting = new Drift[Drifting];
    /// <summary>
    /// A random value in [0,1) that shifts this diver's bubble and rope cycles, so that several
    /// divers do not move in lockstep.
    /// </summary>
    private readonly double bubbleOffset = System.Random.Shared.NextDouble();
    private readonly bool freediver;
    /// <summary>
    /// Grows by a fixed step on every Show call rather than by elapsed time, so leg speed follows
    /// the call rate.
    /// </summary>
    private double phase;
    private readonly Canvas sideArms = new();
    private readonly Path farArm = new()
    {
        StrokeThickness = 3.6,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        Visibility = Visibility.Collapsed
    };
    private readonly Path nearArm = new()
    {
        StrokeThickness = 4,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        Visibility = Visibility.Collapsed
    };

    /// <summary>
    /// Stores the absolute birth position, the birth time (which may lie in the future to delay the
    /// bubble), the lifetime in seconds and the diameter; a Life of 0 marks a slot that needs
    /// respawning.
    /// </summary>
    private record struct Drift(double X, double Y, double Born, double Life, double Size);

    /// <summary>
    /// Only affects a freediver, who shows held-breath bubbles only while this is true.
    /// </summary>
    public bool Underwater { get; set; }
    public Func<Point, bool>? InWater { get; set; } // rising bubbles stop at the drawn water
    public Path Beam => beam;

    /// <summary>
    /// Suit must be a SolidColorBrush, and so must tank unless freediver is set, because their
    /// colours are read through casts that throw on other brush types.
    /// </summary>
    public Diver(Brush suit, Brush tank, bool separateBeam = false, bool freediver = false)
    {
        Root = new() { IsHitTestVisible = false };
        body = new();
        // The 1.15 scale enlarges the whole drawing; Show changes only the sign of ScaleY.
        flip = new(1.15, 1.15);
        angle = new();
        at = new();
        legBack = new(0, Hip, 0.5);
        legFront = new(0, Hip, 2.5);
        calfBack = new(0, Knee, 1.5);
        calfFront = new(0, Knee, 4);
        this.freediver = freediver;

        // Freedivers get long fins: 28 units instead of 17, measured back from the ankle.
        double fin = freediver ? 28 : 17;
        Color suitColor = ((SolidColorBrush)suit).Color;
        // For example, a suit red channel of 200 gives 124 in the shadow and 250 in the shine.
        var shadow = Art.B(Hex(Shade(suitColor, 0.62)));
        var shine = Art.B(Hex(Shade(suitColor, 1.25)));
        var outline = Art.B("#FF1E2A31");
        SolidColorBrush yellow = Art.B("#FFF2A541");

        // the lamp beam sits behind everything
        var beamShape = "M 31,1.5 L 150,-36 Q 162,4 150,44 L 31,6 Z";
        var beamColor = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new(31, 4),
            EndPoint = new(160, 4),
            GradientStops =
            {
                new(Color.FromArgb(0x5A, 0xFF, 0xF1, 0xBF), 0),
                new(Color.FromArgb(0, 0xFF, 0xF1, 0xBF), 1)
            }
        };
        // The beam starts at x = 31, just past the torch lens at 30.6, and fans out to about x =
        // 160.
        beam = Art.Shape(beamShape, beamColor);
        // separateBeam: the beam is left out of the diver so it can be placed on a layer of its own
        if (!separateBeam) body.Children.Add(beam);

        // everything backwards first (back leg) because the tank and body overlap it
        body.Children.Add(Leg(legBack, calfBack, 0.5, shadow, Art.B("#FFB07A30"), fin));

        if (!freediver)
            {
            // oxygen tank on the back, twin cylinders
            body.Children.Add(Art.Shape("M -18,-16.5 L 6,-16.5 A 3.4,3.4 0 0 1 6,-9.7 L -18,-9.7 A 3.4,3.4 0 0 1 -18,-16.5 Z",
                Art.B(Hex(Shade(((SolidColorBrush)tank).Color, 0.75)))));
            body.Children.Add(Art.Shape("M -16,-13.5 L 8,-13.5 A 3.6,3.6 0 0 1 8,-6.3 L -16,-6.3 A 3.6,3.6 0 0 1 -16,-13.5 Z", tank));
            // shine strip and two belly bands make the tank read as a round cylinder, not a flat brick
            body.Children.Add(Art.Shape("M -14,-12.2 L 6,-12.2", null, Art.B("#70FFFFFF"), 1.2));
            body.Children.Add(Art.Shape("M -6,-13.5 L -6,-6.3 M 2,-13.5 L 2,-6.3", null, outline, 1.4));
            // first stage and the valve wheel sticking up over the shoulder
            body.Children.Add(Art.Shape("M 10.5,-12 L 13,-12 L 13,-15", null, Art.B("#FF8A9AA6"), 2));
            body.Children.Add(new Path { Data = new EllipseGeometry(new Point(13, -16), 1.8, 1.8), Fill = Art.B("#FF3D4A52") });
        }

        // freediver: the far arm goes behind the torso
        if (freediver) { farArm.Stroke = shadow; body.Children.Add(farArm); }

        // torso with the two bright stripes divers wear
        body.Children.Add(Art.Shape("M -16,-5 Q -17,3 -11,4.5 L 7,4.5 Q 13.5,3.5 14,-1.5 Q 13,-7 8,-7 L -12,-7 Q -16,-7 -16,-5 Z", suit));
        body.Children.Add(Art.Shape("M -14,-5.5 L 10,-5.5", null, shine, 1.2));
        body.Children.Add(Art.Shape("M -14,0.5 L 11,0.5", null, yellow, 1.5));
        // harness/zip and BC hose climbing to the first stage
        if (!freediver)
            {
            body.Children.Add(Art.Shape("M 3,-7 L 0,4.5 M 9.5,-6.5 L 7,4", null, outline, 1.7));
            body.Children.Add(Art.Shape("M -13,2.5 L 9,2.5", null, outline, 1.4));
        }

        // front leg (drawn over the torso), with a highlight on its fin
        var front = Leg(legFront, calfFront, 2.5, suit, yellow, fin);
        ((Canvas)((Canvas)front.Children[1]).Children[0]).Children.Add(
            Art.Shape($"M {Ankle - 4},{2.6 + 2} L {Ankle - fin * 0.8},{2.8 + 2.6} M {Ankle - 4},{2.6 + 3.8} L {Ankle - fin * 0.75},{2.9 + 5.7}", null, Art.B("#60FFFFFF"), 0.8));
        // The fin highlight is reached as front.Children[1] (the shin) and then its Children[0]
        // (the fin canvas), which depends on the order in which Leg adds them; the highlight
        // therefore swings with the fin.
        body.Children.Add(front);

        // regulator hose from the first stage to the mouth
        if (!freediver) body.Children.Add(Art.Shape("M 13,-12 Q 14,1 21,-1", null, Art.B("#FF26333B"), 1.5));

        // The head is drawn in the shadow colour and centred at (19, -4.5), over the torso and the
        // front leg.
        body.Children.Add(new Path { Data = new EllipseGeometry(new Point(19, -7.5 + 3), 6.8, 6.3), Fill = shadow });
        // forehead meets the top of the mask so no strip of hood shows above it
        body.Children.Add(Art.Shape("M 13,-7 Q 17,-9.5 22,-9", null, outline, 1.3));
        // mask: clear panel with an outline
        body.Children.Add(Art.Shape("M 21,-9.5 Q 27.5,-9.5 27.5,-5.5 Q 27.5,-2 22.5,-2 Q 20,-5 21,-9.5 Z", Art.B("#FFA8ECF5"), Art.B("#FF1E2A31"), 1.2));
        body.Children.Add(new Path { Data = new EllipseGeometry(new Point(25, -7.2), 1.2, 0.9), Fill = Art.B("#E0FFFFFF") });

        // freediver: arms trailing along the body, swapped for the reaching arms while pulling the rope
        if (freediver)
            {
            sideArms.Children.Add(Art.Shape("M 10,-1.5 Q 2,4 -8,4", null, suit, 4));
            sideArms.Children.Add(Art.Shape("M -8,4 L -13,3.5", null, shine, 3.4));
            body.Children.Add(sideArms);
            nearArm.Stroke = suit;
            body.Children.Add(nearArm);
        }
        else
            {
            // near arm bent up holding the dive torch
            body.Children.Add(new Path { Data = new EllipseGeometry(new Point(24.5, 0.2), 2.4, 2), Fill = Art.B("#FF26333B") });
            body.Children.Add(Art.Shape("M 10,-1.5 Q 15,4 19,5.5", null, suit, 4));
            body.Children.Add(Art.Shape("M 19,5.5 L 25,4.5", null, suit, 3.6));
            // chunky torch held at shoulder height with a glowing lens
            body.Children.Add(Art.Shape("M 24,2 L 30.5,1.5 L 30.5,6.2 L 24,5.8 Z", Art.B("#FF3D4A52")));
            body.Children.Add(new Path { Data = new EllipseGeometry(new Point(30.6, 3.9), 1.3, 2.1), Fill = Art.B("#FFFFF6C8") });
        }

        // what this diver is carrying, hidden until shown
        Carried = new() { IsHitTestVisible = false, RenderTransform = new ScaleTransform(0.7, 0.7) };
        // Scaled to 0.7 and offset below the belly, so the item hangs under the diver.
        Canvas.SetLeft(Carried, -2);
        Canvas.SetTop(Carried, 16);
        Carried.Visibility = Visibility.Collapsed;
        body.Children.Add(Carried);

        // Flip is applied before angle, so the mirror happens in the diver's own frame; at a
        // heading of 180 with ScaleY at -1.15, the diver turns around and stays upright.
        body.RenderTransform = new TransformGroup { Children = { flip, angle } };
        Root.Children.Add(body);
        // These ellipses are added after body, so they always draw on top of it.
        for (int i = 0; i < bubbles.Length; i++)
            {
            bubbles[i] = new Ellipse
            {
                Fill = Art.B("#50DDF4FF"),
                Stroke = Art.B("#B0E8F8FF"),
                StrokeThickness = 0.8,
                IsHitTestVisible = false
            };
            Root.Children.Add(bubbles[i]);
        }
        // Translation is applied to Root only, so body's own transforms stay relative to the
        // diver's centre.
        Root.RenderTransform = at;
        // split beam: flipped, turned and moved exactly like the diver
        if (separateBeam) beam.RenderTransform = new TransformGroup { Children = { flip, angle, at } };
    }

    // hip at (-14,y), knee at (-29,y), ankle at (-43,y); fin tip extends further back
    private static Canvas Leg(RotateTransform hip, RotateTransform knee, double y, Brush? suit, Brush? finColor, double fin)
    {
        // With fin = 17, the fin tip ends at x = -60.
        double ankleR = Ankle, tipR = ankleR - fin;
        // The shin canvas turns about the knee and holds the fin and calf; it sits inside the leg
        // canvas, which turns about the hip, so the knee bend adds to the hip swing.
        var shin = new Canvas { RenderTransform = knee };
        var fins = new Canvas();
        fins.Children.Add(Art.Shape($"M {ankleR},{y - 1.6} Q {ankleR - fin * 0.5},{y - 3} {tipR},{y - 2.2} Q {tipR - 3},{y + 1.4} {tipR},{y + 4.6} Q {ankleR - fin * 0.5},{y + 4.2} {ankleR},{y + 2.6} Z", finColor));
        shin.Children.Add(fins);
        shin.Children.Add(Art.Shape($"M {Knee},{y + 0.5} L {ankleR + 1},{y + 0.6}", null, suit, 4.3));
        var leg = new Canvas { RenderTransform = hip };
        leg.Children.Add(Art.Shape($"M {Hip},{y} L {Knee},{y + 0.5}", null, suit, 5.6));
        leg.Children.Add(shin);
        return leg;
    }

    public void Carry(Treasure t) => Carry(Treasures.Shape(t, glow: true));
    /// <summary>
    /// Clearing first keeps at most one carried item; Carried's Visibility is left unchanged, so it
    /// still has to be shown by the caller.
    /// </summary>
    public void Carry(UIElement shape)
    {
        Carried.Children.Clear();
        Carried.Children.Add(shape);
    }


    // a rope-pulling arm at point k of its cycle: the hand reaches forward, then pulls back
    static Geometry Arm(double k, double shoulderY)
    {
        // Shoulder point; the far arm passes shoulderY -1 and the near arm 0, so the shoulders sit
        // slightly apart.
        var s = new Point(9, shoulderY - 2);
        // forward over the first 40% of the cycle, back over the rest
        Point slot;
        // k must lie in [0,1). Below 0.4 the hand reaches forward from x = -10 to x = 36 on a
        // cosine ease, rising up to 6 units at mid-reach to y = -15.
        if (k < 0.4)
            {
            double f = k / 0.4;
            double tt = 0.5 - 0.5 * Math.Cos(f * Math.PI);
            slot = new(-10 + 46 * tt, -9 - Math.Sin(f * Math.PI) * 6);
        }
        else
            {
            // Over the remaining 0.6 of the cycle the hand pulls back from x = 36 to -10 at y =
            // -11, using smoothstep easing.
            double f = (k - 0.4) / 0.6;
            double tt = f * f * (3 - 2 * f);
            slot = new(36 - 46 * tt, -11);
        }
        // the elbow sags more the closer the hand is to the shoulder
        var mid = new Point((s.X + slot.X) / 2, (s.Y + slot.Y) / 2);
        double reach = Math.Abs(slot.X - s.X);
        // For example, with the hand at x = 36 the reach is 27 and the sag is max(0, 10 - 10.8) =
        // 0; with the hand over the shoulder the elbow drops by 10.
        var elbow = new Point(mid.X, mid.Y + Math.Max(0, 10 - reach * 0.4));
        var g = new PathGeometry();
        var f1 = new PathFigure { StartPoint = s };
        f1.Segments.Add(new LineSegment(elbow, true));
        f1.Segments.Add(new LineSegment(slot, true));
        g.Figures.Add(f1);
        // Freezing lets a new geometry be built and assigned on every frame cheaply.
        g.Freeze();
        return g;
    }

    /// <summary>
    /// The heading is in degrees. The diver mirrors when the heading leaves -90..90 unless flipped
    /// overrides it. ropePull is measured in arm cycles per second, and 0 means no rope.
    /// </summary>
    public void Show(Point p, double heading = 0, double speed = 0, bool lampOn = false, double ropePull = 0, bool? flipped = null)
    {
        // facing the other way, or explicitly flipped: flip vertically, not horizontally
        flip.ScaleY = (flipped ?? Math.Abs(heading) > 90) ? -1.15 : 1.15;
        // Only freedivers have swappable arms; the scuba arm and torch are fixed shapes.
        if (freediver)
            {
            bool ropeOn = ropePull > 0;
            sideArms.Visibility = ropeOn ? Visibility.Collapsed : Visibility.Visible;
            farArm.Visibility = nearArm.Visibility = ropeOn ? Visibility.Visible : Visibility.Collapsed;
            // while pulling the rope the two arms reach in turn, half a cycle apart
            if (ropeOn)
                {
                // For example, with ropePull 0.8, after 2 seconds and an offset of 0.3, k is 1.9:
                // the far arm is at 0.9 (pulling back) and the near arm at 0.4 (just starting
                // back).
                double k = GameClock.Seconds * ropePull + bubbleOffset;
                farArm.Data = Arm(k % 1, -1);
                nearArm.Data = Arm((k + 0.5) % 1, 0);
            }
        }
        // Both body and a separate beam read this rotation, since they share the same transform
        // instance.
        angle.Angle = heading;
        at.X = p.X;
        at.Y = p.Y;
        // At speed 0 the phase advances 0.06 per call; at speed 40 it advances 0.18.
        phase += (0.5 + speed / 40) * 0.12;
        legBack.Angle = Math.Sin(phase) * 7;
        legFront.Angle = -Math.Sin(phase) * 7;
        // the knees only buckle as the foot comes up, so the fin knifes forwards instead of scraping the floor
        calfBack.Angle = 14 * Math.Max(0, Math.Sin(phase - 1.1));
        // Each calf bends up to 14 degrees, but only during its own half of the sine, lagging the
        // hip swing by 1.1 radians; the front calf bends while the back one is straight.
        calfFront.Angle = 14 * Math.Max(0, -Math.Sin(phase - 1.1));
        beam.Visibility = lampOn ? Visibility.Visible : Visibility.Collapsed;
        // The scuba stream is tied to the lamp being on; a freediver breathes out only when
        // Underwater is true.
        Bubbles(p, lampOn && !freediver, freediver && Underwater);
    }

    // the mouthpiece: continuous small bubbles while the regulator hisses, or the few of a held breath;
    // loose bubbles drift up around the diver as well
    private void Bubbles(Point centre, bool scuba, bool holding)
    {
        double now = GameClock.Seconds;
        // The same flip and angle instances as body, so the mouth point (25, 0) maps to Root
        // coordinates; with no turn and no flip it lands at (28.75, 0).
        var t = new TransformGroup { Children = { flip, angle } };
        Point mouth = t.Value.Transform(new Point(25, 0));
        // Scuba bubbles cycle 0.45 times per second, are visible for 62% of each cycle and climb
        // 78 units; a held breath gives 0.17, 32% and 44 units.
        double speed = scuba ? 0.45 : 0.17, visible = scuba ? 0.62 : 0.32, climb = scuba ? 78 : 44;
        int shown = scuba ? Breath : 4;
        double phase = now * speed + bubbleOffset;
        for (int i = 0; i < Breath; i++)
            {
            var b = bubbles[i];
            // The double modulo keeps t01 in [0,1) even when the value is negative; each bubble
            // trails the previous one by 0.028 of a cycle, or by 0.03 when holding breath.
            double t01 = ((phase - i * (scuba ? 0.028 : 0.03)) % 1 + 1) % 1;
            // A held breath shows only the first 4 of the 12 bubbles.
            if (!(scuba || holding) || i >= shown || t01 > visible) { b.Visibility = Visibility.Collapsed; continue; }
            double f = t01 / visible;
            // Scuba bubbles start between 2.8 and 6.1 units across, depending on i % 4, and grow
            // by up to 2.2 as they rise.
            double s = (scuba ? 2.8 + i % 4 * 1.1 : 1.8 + i % 2) + f * 2.2;
            var q = new Point(mouth.X + Math.Sin(f * 9 + i * 1.7) * (2 + f * 4), mouth.Y - f * climb);
            // q is relative to Root, so the centre is added back before asking InWater; the bubble
            // hides where that test fails and stays shown when InWater is null.
            if (InWater?.Invoke(new Point(centre.X + q.X, centre.Y + q.Y)) == false) { b.Visibility = Visibility.Collapsed; continue; }
            b.Visibility = Visibility.Visible;
            b.Width = b.Height = s;
            // Fades out quadratically: for example, at three quarters of the climb the opacity is
            // 1 - 0.5625 ≈ 0.44.
            b.Opacity = 1 - f * f;
            Canvas.SetLeft(b, q.X - s / 2);
            Canvas.SetTop(b, q.Y - s / 2);
        }

        // loose bubbles around the diver, each reborn somewhere nearby when its life is over
        for (int i = 0; i < Drifting; i++)
            {
            var b = bubbles[Breath + i];
            ref Drift d = ref drifting[i];
            bool ok = scuba || holding;
            // Resetting Life to 0 makes every loose bubble respawn as soon as bubbles resume.
            if (!ok) { b.Visibility = Visibility.Collapsed; d.Life = 0; continue; }
            if (d.Life == 0 || now - d.Born > d.Life)
                {
                // Spawns within 80 units to either side of the diver, and from 20 above to 80
                // below, in absolute coordinates so the bubbles stay behind as the diver moves.
                var at = new Point(centre.X + (System.Random.Shared.NextDouble() - 0.5) * 160, centre.Y + System.Random.Shared.NextDouble() * 100 - 20);
                // A spawn point out of the water gets Size 0 and a 0.01 s life, which keeps it
                // hidden and forces a new try once that tiny life has passed.
                d = InWater?.Invoke(at) == false
                    ? new Drift(0, 0, now, 0.01, 0) // unborn, hidden this frame, retries on the next
                    : new Drift(at.X, at.Y, now + System.Random.Shared.NextDouble() * 2.5,
                        3 + System.Random.Shared.NextDouble() * 2.5, 2.5 + System.Random.Shared.NextDouble() * 3.5);
                }
            // The birth time is delayed by up to 2.5 s, so age starts negative and the bubble
            // stays hidden until then.
            double age = now - d.Born;
            // Rises 24 units per second with a sideways wobble of 3 units.
            var q = new Point(d.X + Math.Sin(age * 2.2 + i) * 3, d.Y - age * 24);
            if (age < 0 || d.Size == 0 || InWater?.Invoke(q) == false) { b.Visibility = Visibility.Collapsed; continue; }
            double f = age / d.Life;
            b.Visibility = Visibility.Visible;
            b.Width = b.Height = d.Size;
            double dist = (q - centre).Length;
            // Fades in and out over its life, capped at 1, and by distance: full within 80 units
            // of the centre and gone beyond 130; at 105 units the distance factor is 0.5.
            b.Opacity = Math.Min(1, Math.Sin(f * Math.PI) * 1.6) * Math.Clamp((130 - dist) / 50, 0, 1);
            // Converts the absolute position back into Root's coordinates by subtracting the
            // centre.
            Canvas.SetLeft(b, q.X - centre.X - d.Size / 2);
            Canvas.SetTop(b, q.Y - centre.Y - d.Size / 2);
        }
    }

    /// <summary>
    /// Scales each channel by f and clamps it to 0..255, so factors above 1 brighten without
    /// wrapping.
    /// </summary>
    static Color Shade(Color c, double f) => Color.FromRgb((byte)Math.Clamp(c.R * f, 0, 255), (byte)Math.Clamp(c.G * f, 0, 255), (byte)Math.Clamp(c.B * f, 0, 255));
    /// <summary>
    /// Formats the colour as an opaque #FFRRGGBB string for Art.B.
    /// </summary>
    static string Hex(Color c) => $"#FF{c.R:X2}{c.G:X2}{c.B:X2}";
}
