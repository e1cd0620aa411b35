/*
 * Builds a seeded underwater reef under one Root transform and animates it frame by frame. The
 * constructor's call order matters. BuildFloorAndCoral fills Sights and the anemone list. Sand
 * fills the banks that FloorAt reads, so fish are placed only after it. Clownfish then settles
 * fish in the recorded anemones. Layout draws come from three separate random streams: rng for the
 * main layout, extra for the show animals and sand's own stream for the seabed. Draws on one
 * stream therefore never shift the picks on another. Step moves fish, schools, the turtle, the
 * clownfish and the light shafts each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class ReefWorld
{
    /// <summary>
    /// Parent of every mesh and creature object the reef creates. Destroying it removes the whole
    /// scene.
    /// </summary>
    public readonly Transform Root;
    public readonly float Width, Height;
    /// <summary>
    /// Points of interest gathered while building: coral on the table reef tops, starfish and
    /// seahorses. Flank and front-carpet coral are left out.
    /// </summary>
    public readonly List<Sight> Sights = new List<Sight>();
    public readonly Turtle Turtle;
    /// <summary>
    /// Free-swimming fish from AddFish, stepped in Step with the shared rng.
    /// </summary>
    private readonly List<Fish> fish = new List<Fish>();
    private readonly List<School> schools = new List<School>();
    /// <summary>
    /// Light-shaft transforms. Step swings them, and ShowRays turns them on or off.
    /// </summary>
    private readonly List<Transform> rays = new List<Transform>();
    /// <summary>
    /// rng drives the main layout and fish stepping. extra comes from a fixed XOR of the same seed,
    /// so the starfish, seahorse and clownfish draws never shift the layout picked with rng.
    /// </summary>
    private readonly System.Random rng, extra;

    public const float ViewHeight = 1.3f; // design height — full reef, no scroll
    public const float SaverHeight = 4.2f; // taller view in saver window: the back bank rises into it
    private readonly int seed;
    private readonly float k;      // height scale relative to view: 1 in-app, ~3.2 in saver
    private readonly float cameraY; // camera height — parallax depth scales are measured from it

    public ReefWorld(float width, int seed, Transform parent, float viewHeight = ViewHeight, float cameraY = -0.15f)
    {
        this.cameraY = cameraY;
        Width = width;
        Height = viewHeight;
        // With the saver height, k = 4.2 / 1.3 ≈ 3.23. The in-app view gives exactly 1.
        k = viewHeight / ViewHeight;
        this.seed = seed;
        rng = new System.Random(seed);
        extra = new System.Random(seed ^ 0x5EA4);
        Root = new GameObject("Reef").transform;
        Root.SetParent(parent, false);

        Water();
        BuildFloorAndCoral();
        Sand();
        Clownfish();
        // Fish count grows with width and the square root of k. For width 10 it is max(4, 4) = 4
        // in-app, and 10 × 1.8 / 2.5 ≈ 7 in the saver.
        for (int i = 0; i < Mathf.Max(4, (int)(width * Mathf.Sqrt(k) / 2.5f)); i++) AddFish();
        // These schools are created with a zero third argument. Width 10 in-app gives max(3, 1) =
        // 3 schools.
        for (int i = 0; i < Mathf.Max(3, (int)(width * Mathf.Sqrt(k) / 6f)); i++) schools.Add(new School(this, rng, 0f));
        if (k > 1f) // in the saver the upper water has fish too
            for (int i = 0; i < (int)(width / 4f); i++) schools.Add(new School(this, rng, R(0.4f, Height * 0.45f)));
        Turtle = new Turtle(this, rng);
    }

    /// Floor at a given position. x: along the reef; z: depth of where we'd stand
    /// (0 = the plane the swimmers live on). Every bank at or not far in front of z is
    /// projected to that depth, and the highest of them is the floor.
    public float FloorAt(float x, float z = 0f)
    {
        // Fallback just under the view's bottom edge. It is also what every call returns while
        // banks is still empty, before Sand has run.
        var floor = -Height / 2f - 0.05f;
        foreach (var b in banks)
            if (b.Z <= z + 1.5f)
                floor = Mathf.Max(floor, cameraY + (SandTop(b, x) - cameraY) * (z + 7f) / (b.Z + 7f));
        return floor;
    }
    /// A bank's bumpy top at x, unprojected — one formula shared by the sand mesh and FloorAt,
    /// so they always meet.
    private static float SandTop(in Bank b, float x) =>
        b.Base + b.H * (0.05f * Mathf.Sin(x * b.F1 + b.P1) + 0.015f * Mathf.Sin(x * b.F2 + b.P2)
            - 0.06f * Mathf.Max(0, Mathf.Sin(x * 0.17f + b.P3) - 0.6f) * 2.5f);

    /// <summary>
    /// Upper limit for swimmers, 0.2 below the view's top edge.
    /// </summary>
    public float Top => Height / 2f - 0.2f;
    public float Left => -Width / 2f;
    public float Right => Width / 2f;

    public void Step(float dt, float t, IReadOnlyList<Vector3> divers)
    {
        // Fish step in list order and share rng, so their random choices depend on that order.
        foreach (var f in fish) f.Step(dt, divers, rng);
        foreach (var s in schools) s.Step(dt, t, divers);
        Turtle.Step(dt, t);
        // Each clownfish swings along x around its anchor by amp, bobs 0.02 and drifts 0.03 in
        // depth.
        foreach (var (ci, at, ph, amp) in clowns)
        {
            float a = t * 0.5f + ph;
            ci.localPosition = at + new Vector3(Mathf.Sin(a) * amp, Mathf.Sin(t * 0.9f + ph * 2) * 0.02f, Mathf.Cos(a) * 0.03f);
            // The x velocity follows cos(a). Yaw is 0 while the fish moves toward +x and 180 while
            // it moves back. The ×3 and the clamp keep the turn inside a narrow band around each
            // reversal.
            ci.localRotation = Quaternion.Euler(0, 90 - 90 * Mathf.Clamp(Mathf.Cos(a) * 3, -1f, 1f), 0);
        }
        for (int i = 0; i < rays.Count; i++)
            rays[i].localRotation = Quaternion.Euler(0, 0, -14 + Mathf.Sin(t * 0.13f + i * 1.7f) * 3);
    }

    public void ShowRays(bool on) { foreach (var r in rays) r.gameObject.SetActive(on); }

    /// <summary>
    /// Uniform in [a, b) from rng. Every call advances rng, so adding or removing a call changes
    /// every later layout pick.
    /// </summary>
    private float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
    /// <summary>
    /// Uniform pick from rng. Repeated entries weight a choice: in Pick(0, 0, 1, 1, 2, 2, 3, 3, 4),
    /// kind 4 has half the chance of each other kind.
    /// </summary>
    private T Pick<T>(params T[] choices) => choices[rng.Next(choices.Length)];

    // --- Water: deep blue field and volumetric light shafts from the surface

    private void Water()
    {
        var p = new Part();
        var top = Part.Hex("#2279B2");
        var mid = Part.Hex("#2A8EC4");
        var bottom = Part.Hex("#0E4C84");
        // A unit quad coloured by its local y: mid at the centre, blending to top at y = 1 and
        // bottom at y = -1.
        var plane = Part.Flat(new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) }, q =>
            q.y > 0 ? Color.Lerp(mid, top, q.y) : Color.Lerp(mid, bottom, -q.y));
        // Pushed back to z 60 and scaled 14 times the view, so the gradient fills the whole
        // backdrop behind every bank.
        p.Add(plane, Matrix4x4.TRS(new Vector3(0, 0, 60), Quaternion.identity, new Vector3(Width * 14, Height * 14, 1)));
        Mats.Show(p.ToMesh("water"), Mats.Light(false), Root, "Water");

        // Light shafts through the water
        for (float x = Left - 2 + R(0, 3); x < Right + 4; x += R(4, 9))
        {
            // Each shaft is wtop wide where it starts and long enough to reach past the view
            // bottom at any view height.
            float wtop = R(0.5f, 1.3f), len = 5f + Height * 2f;
            var ray = Part.Flat(new[]
            {
                new Vector2(-wtop / 2, 0), new Vector2(wtop / 2, 0),
                new Vector2(wtop * 0.9f, -len), new Vector2(-wtop * 0.9f, -len)
            }, q => new Color(1, 1, 0.92f, Mathf.Lerp(0.10f, 0f, -q.y / (len - 0.5f))));
            var r = Mats.Show(ray.ToMesh("ray"), Mats.Light(true), Root, "Ray");
            // Starts 1.5 above the view's top edge, with depth 2–9 so shafts fall between the
            // banks.
            r.transform.localPosition = new Vector3(x, Height / 2 + 1.5f, R(2f, 9f));
            rays.Add(r.transform);
        }
    }

    // --- Sand: a receding field of bumpy, rippled banks

    private readonly struct Bank
    {
        /// <summary>
        /// Z is the bank's depth, Base its mean top height and H its height scale. P1–P3 are wave
        /// phases, and F1, F2 wave frequencies. SandTop reads all of them.
        /// </summary>
        public readonly float Z, Base, H, P1, P2, P3, F1, F2;
        public Bank(float z, float b, float h, float p1, float p2, float p3, float f1, float f2)
        { Z = z; Base = b; H = h; P1 = p1; P2 = p2; P3 = p3; F1 = f1; F2 = f2; }
    }
    private readonly List<Bank> banks = new List<Bank>();

    private void Sand()
    {
        var light = Part.Hex("#E2CD9A");
        var warm = Part.Hex("#E8C98A"); var pale = Part.Hex("#EEE0BC"); var gray = Part.Hex("#BDB39C"); var pink = Part.Hex("#E2C2AE");
        // The seabed's own stream, so sand detail never shifts the coral and fish picked with rng.
        var sand = new System.Random(seed ^ 0x5A4D);
        float S(float a, float b) => a + (float)sand.NextDouble() * (b - a);
        float o1 = S(0, 100), o2 = S(0, 100), o3 = S(0, 100);
        // Half-height grows linearly from z = -7: Height/2 at z 0, the full Height at z 7.
        float Half(float z) => Height / 2f * (z + 7f) / 7f;                 // the view's half-height, at depth z
        // The view bottom, tilted by tan(π/120) ≈ 0.026 per unit depth. For Height 1.3, cameraY
        // -0.15 and z 1.3, it gives -0.15 + 0.217 - 0.771 ≈ -0.70.
        float ViewBottom(float z) => cameraY + (z + 7f) * Mathf.Tan(Mathf.PI / 120f) - Half(z); // the view's bottom edge, at depth z
        // Four Perlin layers over the base colour. The clamps let each tint show only where its
        // noise passes a threshold, for example gray only where the noise exceeds 0.6.
        Color SandColour(float x, float z) => Color.Lerp(Color.Lerp(Color.Lerp(Color.Lerp(light, warm, Mathf.Clamp01(Mathf.PerlinNoise(x * 0.35f + o1, z) * 1.6f - 0.5f) * 0.7f),
                pale, Mathf.Clamp01(Mathf.PerlinNoise(x * 0.8f + o2, z * 2f) * 1.8f - 0.9f)),
            gray, Mathf.Clamp01(Mathf.PerlinNoise(x * 0.50f + o3, z + 5f) * 2f - 1.2f) * 0.8f),
            pink, Mathf.Clamp01(Mathf.PerlinNoise(x * 1.3f + o1, z + 9f) * 2.2f - 1.5f) * 0.6f);
        var p = new Part();
        // Four jittered bands — the back bank is both higher and bumpier, so they read as
        // nested slopes.
        (float z, float amp)[] bands = { (5.5f, .11f), (3.4f, .08f), (1.3f, .05f), (-0.9f, .025f) };
        foreach (var (bz, bamp) in bands)
        {
            // Base sits the band's fraction of full height above the view bottom. For z 5.5 at
            // Height 1.3, by ≈ 1.16 and the base lies 0.255 above the bottom edge. The skirt depth
            // h reaches 0.8 × by below it.
            float by = Half(bz), b = ViewBottom(bz) + by * 2f * bamp, h = by * .8f;
            // The bank is added before its mesh is built, so banks[^1] below is this bank.
            banks.Add(new Bank(bz, b, by, S(0, 6.3f), S(0, 6.3f), S(0, 6.3f), S(.25f, .5f), S(.9f, 1.6f)));
            int start = p.V.Count;
            // n counts the columns sampled every 0.2 from Left-4 to Right+4, so the banks run past
            // both view edges.
            float step = .2f; int n = 0;
            for (float x = Left - 4f; x <= Right + 4; x += step, n++)
            {
                // SandTop has two sine bumps of 0.05H and 0.015H. A dip subtracts only where
                // sin(0.17x + P3) > 0.6, and it is at most 0.06 × 0.4 × 2.5 = 0.06H deep.
                float y = SandTop(banks[^1], x);
                p.V.Add(new Vector3(x, y, bz + .25f));                       // lit top
                p.V.Add(new Vector3(x, y - .03f * by, bz));                  // side (shadow)
                // The base drops below the view's bottom edge, so no gap shows under a bank.
                p.V.Add(new Vector3(x, ViewBottom(bz) - h, bz));                     // base
                var facing = new Vector3(0, .85f, -.5f).normalized;
                p.N.Add(Vector3.up); p.N.Add(facing); p.N.Add(Vector3.back);
                // The side and base darken 25% and 85% toward the same brown, shading each bank
                // from top to foot.
                var c = SandColour(x, bz); p.C.Add(c); p.C.Add(Color.Lerp(c, Part.Hex("#9C845A"), .25f)); p.C.Add(Color.Lerp(c, Part.Hex("#9C845A"), .85f));
                p.UV.Add(Vector2.zero); p.UV.Add(Vector2.zero); p.UV.Add(Vector2.zero);
            }
            for (int i = 0; i < n - 1; i++)
            {
                // Columns hold 3 vertices each, so the next column starts 3 further on.
                int a = start + i * 3, q = a + 3;
                // s = 0 joins top to side, and s = 1 joins side to base. Each makes two triangles
                // between neighbouring columns.
                for (int s = 0; s < 2; s++)
                { p.T.Add(a + s); p.T.Add(q + s); p.T.Add(q + s + 1); p.T.Add(a + s); p.T.Add(q + s + 1); p.T.Add(a + s + 1); }
            }
        }
        foreach (var b in banks)
        {
            if (b.Z > 4f) continue;                       // no detail on the towering back bank
            // closer = more of the same things: density grows toward the camera
            float density = b.Z < 0 ? 1.4f : b.Z < 2 ? 1f : .5f;
            for (float dx = Left - 1f + S(0, .6f); dx < Right + 1f; dx += S(.15f, .9f) / density)
            {
                // Items sit 0.03–0.22 behind the bank's depth and just under its top, so they read
                // as lying on the sand.
                float dz = b.Z + S(.03f, .22f), dy = SandTop(b, dx) - .004f;
                // Kind bands: under 0.5 a pebble, to 0.72 a sea star, to 0.88 a sliver, and above
                // that sea grass on banks with Z > 0. On the front bank the top band places
                // nothing.
                float kind = S(0, 1f);
                if (kind < .5f)
                {
                    // pebble
                    var c = Part.Hex(new[] { "#8E8A82", "#A69378", "#C9C2B2", "#6E6A66", "#B8A58A" }[sand.Next(5)]);
                    var r = S(.012f, .032f);
                    p.Add(Part.Ellipsoid(new Vector3(r * S(1f, 1.6f), r * S(.5f, .8f), r), c, c * .8f, 8, 5),
                        Matrix4x4.TRS(new Vector3(dx, dy, dz), Quaternion.Euler(0, S(0, 180), 0), Vector3.one));
                }
                else if (kind < .72f)
                {
                    // sea star — small, pale, an occasional visitor
                    var c = Part.Hex(new[] { "#F2E8DA", "#F0D2C2", "#EADCC0", "#E8C8B8" }[sand.Next(4)]);
                    var r = S(.012f, .024f);
                    p.Add(Part.Ellipsoid(new Vector3(r * 1.3f, r * .35f, r), c, c * .85f, 8, 4),
                        Matrix4x4.TRS(new Vector3(dx, dy + r * .2f, dz), Quaternion.Euler(S(-15, 15), S(0, 180), S(-20, 20)), Vector3.one));
                }
                else if (kind < .88f)
                {
                    // a pale sliver lying on the sand
                    var c = Part.Hex(new[] { "#E6E0D2", "#D8D0C0", "#EAD8C8" }[sand.Next(3)]);
                    var len = S(.03f, .07f); var ang = S(0f, 6.3f);
                    // Direction ang is in the horizontal plane, with depth halved and a slight
                    // upward tilt of 0.05–0.3. The whole vector is scaled to len.
                    var tip = new Vector3(Mathf.Cos(ang), S(.05f, .3f), Mathf.Sin(ang) * .5f) * len;
                    p.Add(Part.Rod(new Vector3(dx, dy, dz), new Vector3(dx, dy, dz) + tip, S(.005f, .009f), c, 5, true));
                }
                else if (b.Z > 0)
                {
                    // sea grass — gets sparse further off
                    SeaGrass(p, new Vector3(dx, dy, dz), S, sand);
                }
            }
        }
        Mats.Show(p.ToMesh("sand"), Mats.TwoSided, Root, "Sand");
    }

    /// A clump of sea grass: a few narrow tapering blades in greens, swaying together.
    private static void SeaGrass(Part p, Vector3 at, Func<float, float, float> S, System.Random r)
    {
        // Blades are built in a local part so one Sway covers the whole clump. The clump is then
        // moved to at.
        var m = new Part();
        // 3 to 6 blades. The caller passes the sand stream as both S and r, so grass stays on that
        // stream.
        int blades = 3 + r.Next(4);
        float h = S(0.07f, 0.17f);
        var col0 = Color.Lerp(Part.Hex("#5E8A3C"), Part.Hex("#8AA04A"), S(0f, 1f));
        for (int i = 0; i < blades; i++)
        {
            float lean = S(-0.4f, 0.4f);
            float bh = h * S(0.6f, 1.1f);
            float sz = S(-0.02f, 0.02f), sx = S(-0.02f, 0.02f);
            // A three-point blade whose lean grows toward the tip: 0.3 × lean × bh at mid-height
            // and 0.8 × lean × bh at the top.
            var pts = new[] { new Vector3(sx, 0, sz), new Vector3(sx + lean * bh * 0.3f, bh * 0.5f, sz), new Vector3(sx + lean * bh * 0.8f, bh, sz) };
            m.Add(Part.Ribbon(pts, new[] { .012f, .009f, .002f }, Color.Lerp(col0, col0 * 1.2f, S(0f, 1f))));
        }
        // Sways over the clump's nominal height h, with amplitude 0.35 and a random phase per
        // clump.
        m.Sway(0f, h, 0.35f, S(0f, 6.3f));
        p.Add(m, Matrix4x4.Translate(at));
    }

    // --- The outcrops: towering massifs at the back, table reefs in the middle and low
    // spiky carpets in front, each grown a little with the view height.

    private void BuildFloorAndCoral()
    {
        // Parts are bucketed by floor(x / 10), so each ten-unit stretch becomes one mesh. For
        // example x -3.2 falls in chunk -1, and x 12 in chunk 1.
        float chunk = 10f, bottom = -Height / 2f;
        // Damped growth with view height. At k ≈ 3.23, vk ≈ 1.42 scales widths and gaps, and sk ≈
        // 1.69 scales coral size.
        float vk = Mathf.Pow(k, 0.3f), sk = Mathf.Pow(k, 0.45f);
        var chunks = new Dictionary<int, Part>();
        Part At(float x)
        {
            int ci = Mathf.FloorToInt(x / chunk);
            if (!chunks.TryGetValue(ci, out var p)) chunks[ci] = p = new Part();
            return p;
        }
        // Same linear growth as the sand's half-height, so reef heads scale with the view at their
        // depth.
        float Half(float z) => Height / 2f * (z + 7f) / 7f;  // the vertical half-extent at depth z
        for (float x = Left - 4f + R(0, 2); x < Right + 4; x += R(2.5f, 6f))   // back: towering massifs
        {
            // Towers stay well behind the reef.
            float z = R(4.5f, 8f);
            float hh = Half(z);
            // The heads start 1.4 half-heights down, below the view. Their tops rise 0.35–1.1 of a
            // half-height above the bottom, capped at 0.8 in the saver. At z 6 and Height 1.3, hh
            // ≈ 1.21.
            At(x).Add(Head(x, z, R(1.6f, 3.8f) * vk, R(0.6f, 1.1f),
                -hh * 1.4f, -hh + hh * R(0.35f, k > 1 ? 0.8f : 1.1f), false, out _));
        }
        for (float x = Left - 1f + R(0, 1.5f); x < Right + 2; )                // mid: table reefs
        {
            float w = R(1.3f, 3.2f) * vk; float z = R(1.9f, 2.8f); float hh = Half(z);
            // The head's top: in the saver, one head in four rises to 0.45–0.65 of the full height
            // and the rest stay at 0.15–0.4. In-app they reach 0.22–0.62.
            float vx = x + w / 2f; float top = bottom - 0.1f + hh * 2f * (k > 1 ? (rng.Next(4) == 0 ? R(0.45f, 0.65f) : R(0.15f, 0.4f)) : R(0.22f, 0.62f));
            var p = At(vx);
            p.Add(Head(vx, z, w, 0.55f, -hh * 1.3f, top, true, out var surf));
            // table coral on top, mixed in scale with small anemones
            for (int i = 0, n = (int)((5 + w * 4.5f) * (k > 1 ? 1.4f : 1)); i < n; i++)
            {
                // Spreads the n corals evenly across the width, from x to x + w, each with ±0.3
                // slot jitter.
                float cx = x + w * (i + 0.5f + R(-.3f, .3f)) / n;
                // roll is 1 at the centre and about 0.3 at the edges, so the size factor 0.6 + 0.6
                // × roll drops from 1.2 to about 0.78.
                var z0 = z + R(-.35f, .25f); var roll = 1f - Mathf.Abs((cx - vx) / w) * 1.4f;
                // Duplicates weight the pick. Soft coral is three times as likely as most others,
                // and only "anemone" coral later hosts clownfish.
                Coral(p, Pick("fan", "fan", "soft", "soft", "soft", "brain", "table", "staghorn", "tubes", "cups", "anemone"),
                    new Vector3(cx, surf(cx) - .04f, z0), R(.28f, .50f) * (0.6f + 0.6f * roll) * sk);
            }
            // standing coral by the flanks
            for (int i = 0, n = (int)((3 + w * 2.5f) * k); i < n; i++)
            {
                var g = R(-.75f, .75f);
                // Standing coral sits between 15% and 85% of the way from just below the view
                // bottom to 0.12 under the cap surface.
                float cx = vx + g * w / 2f; float cy = Mathf.Lerp(bottom - .05f, surf(cx) - .12f, R(.15f, .85f));
                // sqrt(1 - g²) traces the front of the head's oval footprint. Coral at the centre
                // stands furthest forward, and coral at g = ±0.75 about 0.66 as far.
                float cz = z - .55f * Mathf.Sqrt(1 - g * g) * .85f;
                Coral(p, Pick("fan", "soft", "soft", "tubes", "cups", "brain", "staghorn"),
                    new Vector3(cx, cy, cz), R(.20f, .36f) * sk, sight: false);
            }
            // The odd starfish or seahorse among the coral.
            if (extra.NextDouble() < .55)
            {
                // Uses E, so seahorse and starfish placement never changes the rng layout.
                float ax = vx + E(-.18f, .18f) * w;
                Starfish(p, new Vector3(ax, Mathf.Lerp(bottom, surf(ax) - .12f, E(.45f, .85f)), z - .58f), E(.12f, .17f) * sk);
            }
            if (extra.NextDouble() < .4)
            {
                float ax = vx + E(-.25f, .25f) * w;
                var h = E(.30f, .38f) * sk;
                // Placed 0.75 of its height below the cap surface, so it rises a quarter of its
                // height above the cap.
                Seahorse(p, new Vector3(ax, surf(ax) - h * .75f, z - .6f), h);      // nearly the size of the fan coral, clinging to it
            }
            // Advances past this head's width plus a gap, so mid heads never overlap along x.
            x += w + R(0.8f, 3.6f) * vk;
        }
        for (float x = Left + R(1, 5); x < Right; x += R(6f, 14f))             // front: low spiky coral carpets
        {
            float z = R(-1.7f, -1.1f); float hh = Half(z);
            float w = R(1.0f, 2.2f) * vk; float vx = x;
            // The carpet top sits 8–30% of the view's full height above its bottom edge.
            var top = -hh + hh * 2f * R(0.08f, 0.3f);               // a thin, low slab
            var p = At(vx);
            p.Add(Head(vx, z, w, 0.40f, -hh * 1.3f, top, true, out var surf));
            for (int i = 0, n = (int)((5 + w * 4) * (k > 1 ? 1.5f : 1)); i < n; i++)
            {
                float cx = vx + R(-.85f, .85f) * w / 2f;
                // The depth offset shrinks by sqrt(1 - (2(vx - cx)/w)²), keeping coral inside the
                // carpet's elliptical footprint. With |cx - vx| at most 0.85 w/2, the root
                // argument stays above 0.27.
                Coral(p, Pick("fan", "soft", "soft", "brain", "anemone", "staghorn", "tubes", "cups"),
                    new Vector3(cx, surf(cx) - .03f, z + R(-.25f, .1f) * Mathf.Sqrt(1 - (vx - cx) * (vx - cx) / (w * w * .25f))), R(.16f, .32f) * sk, sight: false);
            }
        }
        // One mesh per ten-unit chunk, named by its chunk index.
        foreach (var (cix, p) in chunks)
            Mats.Show(p.ToMesh("reef " + cix), Mats.TwoSided, Root, "Reef " + cix);
    }

    /// A flat-topped head: a cap blob over pairs of side blobs stepping down to its base.
    /// Near heads get mottled patches of colour, far ones are tinted toward blue. Also
    /// returns the top's own surface, so coral can ride it.
    private Part Head(float x, float z, float w, float depth, float from, float top, bool near, out Func<float, float> surface)
    {
        var p = new Part();
        // The cap is at most 0.22w tall and at most half the head's rise. For w 2, from -1 and top
        // 0, capH is 0.44 and capY is -0.44.
        float capH = Mathf.Min(w * 0.22f, (top - from) * 0.5f), capY = top - capH;
        float rx = w / 2f;
        void Blob(Vector3 at, Vector3 r)
        {
            var b = Part.Ellipsoid(r, Part.Hex("#7C6C7C"), Part.Hex("#4A4252"), 14, 8);
            // A random noise offset per blob, so neighbouring blobs never share one mottle
            // pattern.
            int ox = rng.Next(1000);
            b.Tint((v, c) =>
            {
                var m = Mathf.PerlinNoise((v.x + at.x) * 2.6f + ox, (v.z + v.y + at.y) * 2.6f);
                // Far heads blend 35% toward blue and vary only ±10% in brightness.
                if (!near) return Color.Lerp(c, Part.Hex("#4E6E92"), 0.35f) * (0.9f + m * 0.2f);
                // Pick runs inside the callback and draws from rng each time a noise value passes
                // 0.55. How often Tint calls it therefore shapes every later rng-based pick.
                if (m > 0.55f) return Color.Lerp(c, Pick(Part.Hex("#E86A9A"), Part.Hex("#F2A040"), Part.Hex("#9C6AD0"), Part.Hex("#70C0A0"), Part.Hex("#D84A4A")), 0.7f);
                return c * (0.82f + m * 0.35f);
            });
            p.Add(b, Matrix4x4.Translate(at));
        }
        // The cap, then a pair of blobs for each step down the sides.
        Blob(new Vector3(x, capY, z), new Vector3(rx, capH, depth));
        // Step count is the side height over 0.45w, at least 1. The example above gives ceil(0.56
        // / 0.9) = 1 pair.
        for (int j = Mathf.Max(1, Mathf.CeilToInt((capY - from) / (w * 0.45f))), i = 0; i < j; i++)
        {
            // Each step lies further toward the base. Its blobs widen by up to 10% at the bottom
            // step.
            float ry = Mathf.Lerp(capY, from, (i + 1f) / j), rr = 1f + 0.10f * (i + 1) / j;
            for (int s = -1; s <= 1; s += 2)
                Blob(new Vector3(x + s * rx * R(.2f, .3f), ry, z + R(-.05f, .05f)), new Vector3(rx * R(.62f, .72f) * rr, (capY - from) / j * .8f, depth * R(.85f, 1f)));
        }
        // The cap's top: an elliptic arc across its width.
        surface = px => { float a = Mathf.Clamp((px - x) / rx, -.95f, .95f); return capY + capH * Mathf.Sqrt(1 - a * a); };
        return p;
    }

    /// <summary>
    /// Draws its phase from rng before any builder runs, so every kind consumes that draw. Fans are
    /// scaled by 1.3, and brains and anemones are built at 0.6 of size.
    /// </summary>
    private void Coral(Part p, string kind, Vector3 at, float size, bool sight = true)
    {
        float phase = R(0, 6.3f);
        switch (kind)
        {
            case "fan": SeaFan(p, at, size * 1.3f, Pick("#D8323A", "#F2702A", "#C0284A", "#E8502E", "#F29A3A"), phase); break;
            case "soft": SoftCoral(p, at, size, Pick("#F07AB0", "#E9579A", "#B070E0", "#F59A5A"), phase); break;
            case "brain": Brain(p, at, size * 0.6f); break;
            case "table": Table(p, at, size); break;
            case "staghorn": Staghorn(p, at, size, Pick("#E8A0B8", "#F2B266", "#B8C8E8")); break;
            case "tubes": Tubes(p, at, size, Pick("#8E5BB8", "#E0784A", "#C8A030")); break;
            case "cups": Cups(p, at, size); break;
            default: Anemone(p, at, size * 0.6f, phase); break;
        }
        if (sight)
            Sights.Add(new Sight { At = at + Vector3.up * size * (kind == "brain" || kind == "cups" ? 0.3f : 0.6f), Size = size, Kind = kind });
    }

    /// A sea fan, planted by its bare stem: radial branches held by arched crossties
    /// between them, over a sheet filling its outline. Rotates on its base.
    private void SeaFan(Part p, Vector3 at, float h, string color, float phase)
    {
        var fan = new Part(); var col = Part.Hex(color);
        // Spokes sit about 10.8 degrees apart.
        const int rays = 13; // spread over a 130-degree span
        // radial rays — each a solid bundle, so the net is never mere fine lines
        for (int i = 0; i < rays; i++)
        {
            float a = Mathf.Lerp(-65f, 65f, i / (float)(rays - 1)) * Mathf.Deg2Rad;
            float r = h * R(0.85f, 1f);
            // The tips are squashed to 0.8 sideways, so the fan is taller than it is wide. The
            // midpoint pulls each spoke toward the stem low down.
            var tip = new Vector3(Mathf.Sin(a) * r * 0.8f, Mathf.Cos(a) * r, 0);
            var mid = new Vector3(Mathf.Sin(a) * r * 0.25f, Mathf.Cos(a) * r * 0.5f, 0);
            fan.Add(Part.Ribbon(Part.Curve(Vector3.zero, mid, tip, 6), Part.Taper(7, 0.035f, 0.012f), col));
        }
        // crossties: full arc rings, rising and spreading outward
        for (int j = 1; j <= 4; j++)
        {
            // Ties sit at 1/4.6 to 4/4.6 of the fan height, about 0.22h to 0.87h.
            float f = j / 4.6f; float r = h * f;
            // Each tie arcs from (±0.72r, 0.7r) through a control point at 1.25r.
            fan.Add(Part.Ribbon(Part.Curve(new Vector3(-r * 0.72f, r * 0.7f, 0), new Vector3(0, r * 1.25f, 0), new Vector3(r * 0.72f, r * 0.7f, 0), 8),
                Part.Taper(9, 0.014f, 0.014f), col));
        }
        // a sheet filling the fan's outline, its hue cooled toward blue
        fan.Add(Part.Flat(Part.Curve(Vector3.zero, new Vector3(-h * 0.95f, h * 0.55f, 0), new Vector3(0, h * 0.97f, 0), 8).ConvertAll(v => (Vector2)v)
                .Concat(Part.Curve(new Vector3(0, h * 0.97f, 0), new Vector3(h * 0.95f, h * 0.55f, 0), Vector3.zero, 8).ConvertAll(v => (Vector2)v)),
            q => Color.Lerp(col, Part.Hex("#2A80B0"), 0.55f)), Matrix4x4.Translate(new Vector3(0, 0, .005f)));
        fan.Add(Part.Rod(new Vector3(0, -0.05f, 0), new Vector3(0, h * 0.18f, 0), 0.03f, Part.Hex("#5A2A20"), 8, true));
        // Sway amplitude 0.6, stronger than soft coral (0.25) or anemones (0.35).
        fan.Sway(0, h, 0.6f, phase);
        p.Add(fan, Matrix4x4.TRS(at, Quaternion.Euler(0, R(-40, 40), 0), Vector3.one));
    }

    private void SoftCoral(Part p, Vector3 at, float h, string color, float phase)
    {
        // Multiplying a Color scales alpha as well, so dark's alpha is reset to 1 to stay opaque.
        var c = new Part(); var col = Part.Hex(color); var dark = col * 0.75f; dark.a = 1f; var lite = Color.Lerp(col, Color.white, 0.25f);
        // A few stubby branches splaying up from one base, each a dark stem topped by a
        // cluster of polyp blobs; the whole coral sways about its base.
        int branches = 4 + rng.Next(4);
        for (int i = 0; i < branches; i++)
        {
            float a = R(0, 360) * Mathf.Deg2Rad, lean = R(.2f, .7f);
            float bh = h * R(.55f, .95f);
            // Branches lean up to 0.7 outward, with the depth spread about 0.7 of the sideways
            // spread.
            var tip = new Vector3(Mathf.Cos(a) * lean * bh * .7f, bh, Mathf.Sin(a) * lean * bh * .5f);
            c.Add(Part.Tube(Part.Curve(Vector3.zero, new Vector3(tip.x * .2f, bh * .5f, tip.z * .2f), tip, 4),
                Part.Taper(5, 0.05f, 0.025f), dark, 6));
            // rounded polyps clumped round the tip, alternating the coral's hue and a lighter tone
            for (int j = 0; j < 6; j++)
            {
                // Six polyps per tip, scattered within 0.13h of it and biased slightly upward.
                var q = tip + new Vector3(R(-1f, 1f), R(-.6f, .8f), R(-1f, 1f)) * h * .13f;
                c.Add(Part.Ellipsoid(Vector3.one * h * R(.07f, .12f), j % 2 == 0 ? col : lite, col, 7, 5), Matrix4x4.Translate(q));
            }
        }
        c.Sway(0, h, 0.25f, phase);
        p.Add(c, Matrix4x4.Translate(at));
    }

    private void Brain(Part p, Vector3 at, float r)
    {
        // One surface and one procedural pattern — the wrinkles are the corals' whole character.
        // A sine ridge field warped by another sine reads as folded convolutions; the pattern
        // scales with size so small ones stay coarse too.
        var col = Pick(Part.Hex("#E8C890"), Part.Hex("#D8D07A"), Part.Hex("#C8B0D8"));
        var brain = Part.Ellipsoid(new Vector3(r, r * 0.7f, r * 0.85f), col, col * 0.6f, 18, 10);
        brain.Tint((v, c) =>
        {
            // Dividing by r keeps the fold count fixed whatever the size: x × 10 / r spans 20
            // radians across the diameter, about three folds.
            float ridge = Mathf.Sin(v.x * 40f / r * 0.25f + Mathf.Sin(v.z * 30f / r * 0.25f) * 2.5f);
            // Only the upper crests, where ridge > 0.6, are darkened.
            return ridge > 0.6f ? c * 0.72f : c;    // folds cutting into the flesh
        });
        p.Add(brain, Matrix4x4.Translate(at));
    }

    private void Table(Part p, Vector3 at, float size)
    {
        var col = Pick(Part.Hex("#C8B070"), Part.Hex("#A8C890"), Part.Hex("#D0A0C0"));
        // The stem rises 0.45 × size. The plate is centred at 0.5 × size, so it sits just on top.
        p.Add(Part.Rod(at, at + Vector3.up * size * 0.45f, 0.05f, Part.Hex("#8A7450"), 8, true));
        p.Add(Part.Ellipsoid(new Vector3(size * 0.75f, size * 0.08f, size * 0.55f), Color.Lerp(col, Color.white, 0.2f), col * 0.7f, 16, 6), Matrix4x4.Translate(at + Vector3.up * size * 0.5f));
    }

    private void Staghorn(Part p, Vector3 at, float h, string color)
    {
        var col = Part.Hex(color);
        // Recursive fork. Each level splits into two shorter branches (0.72 of the length) turned
        // up by 0.4 toward vertical. Radius grows with the remaining depth, so trunks are
        // thickest.
        void Branch(Vector3 from, Vector3 dir, float len, int depth)
        {
            var to = from + dir * len;
            p.Add(Part.Rod(from, to, 0.018f + depth * 0.012f, col, 6, depth == 0));
            // Only the last level gets a white tip.
            if (depth == 0) { p.Add(Part.Ellipsoid(Vector3.one * 0.025f, Color.white, 6, 4), Matrix4x4.Translate(to)); return; }
            for (int j = 0; j < 2; j++)
            {
                var q = Quaternion.Euler(R(-35, 35), R(0, 360), R(-35, 35));
                Branch(to, (q * dir + Vector3.up * 0.4f).normalized, len * 0.72f, depth - 1);
            }
        }
        for (int i = 0; i < 3; i++)
            Branch(at, Quaternion.Euler(R(-25, 25), R(0, 360), R(-25, 25)) * Vector3.up, h * 0.38f, 2);
    }

    /// Tube sponges: a few open tubes side by side, each with a dark opening on top.
    private void Tubes(Part p, Vector3 at, float h, string color)
    {
        var col = Part.Hex(color);
        // 2 to 4 tubes.
        for (int i = 0, n = 2 + rng.Next(3); i < n; i++)
        {
            // Centred on at, 0.12 apart. With n = 3 the offsets are -0.12, 0 and 0.12.
            var b = at + new Vector3((i - (n - 1) / 2f) * .12f, 0, R(-.08f, .08f));
            float th = h * R(.5f, 1.1f), r = R(.05f, .075f);
            // Tops splay outward by 0.05 per step from the centre.
            var top = b + new Vector3((i - (n - 1) / 2f) * .05f, th, 0);
            p.Add(Part.Tube(new[] { b, top }, new[] { r * .9f, r }, col, 10, false));
            p.Add(Part.Ellipsoid(new Vector3(r * .85f, .01f, r * .85f), Part.Hex("#2A1830"), 10, 4), Matrix4x4.Translate(top));   // dark opening
        }
    }

    /// Cup coral: a cluster of small gold polyps.
    private void Cups(Part p, Vector3 at, float size)
    {
        for (int i = 0; i < 9; i++)
        {
            // Nine polyps in a box of size wide, 0.35 × size up and 0.6 × size deep.
            var b = at + new Vector3(R(-.5f, .5f) * size, R(0, .35f) * size, R(-.3f, .3f) * size);
            p.Add(Part.Ellipsoid(Vector3.one * R(.04f, .065f), Part.Hex("#FFD070"), Part.Hex("#F29A2A"), 8, 5), Matrix4x4.Translate(b));
        }
    }

    /// Sea anemone: a body with 18 tapering, swaying tentacles. Each one is remembered so
    /// clownfish can settle in it.
    private void Anemone(Part p, Vector3 at, float size, float phase)
    {
        var col = Pick(Part.Hex("#E86AA0"), Part.Hex("#A0D86A"), Part.Hex("#F0C060"));
        var m = new Part();
        m.Add(Part.Ellipsoid(new Vector3(size * .28f, size * .22f, size * .28f), Part.Hex("#B05A7A"), Part.Hex("#7A3A5A"), 10, 6));
        for (int i = 0; i < 18; i++)
        {
            // Tentacles sit every 20 degrees around the full circle.
            float a = i * 20 * Mathf.Deg2Rad, len = size * R(.5f, .75f);
            var root = new Vector3(Mathf.Cos(a) * size * .18f, size * .15f, Mathf.Sin(a) * size * .18f);
            var tip = root + new Vector3(Mathf.Cos(a) * len * .5f, len, Mathf.Sin(a) * len * .4f);
            m.Add(Part.Tube(Part.Curve(root, root + Vector3.up * len * .6f, tip, 4), Part.Taper(5, .022f, .012f), col, 5));
        }
        m.Sway(0, size, .35f, phase);
        p.Add(m, Matrix4x4.Translate(at));
        // Every anemone is recorded, with or without a Sight, and Clownfish reads this list later.
        anemones.Add((at, size));
    }

    // --- The show animals: clownfish in the anemones, starfish and seahorses on the table reefs.

    private readonly List<(Vector3 at, float size)> anemones = new List<(Vector3, float)>();
    // A clownfish or two that have taken up residence among each anemone's tentacles.
    private readonly List<(Transform tr, Vector3 at, float ph, float amp)> clowns = new List<(Transform, Vector3, float, float)>();
    /// <summary>
    /// Draws only from extra, so its calls never move the rng layout.
    /// </summary>
    private float E(float a, float b) => a + (float)extra.NextDouble() * (b - a); // size/animation jitter: just extra

    /// A five-armed starfish with a row of bumps along each arm, tipped up a little on the reef.
    private void Starfish(Part p, Vector3 at, float r)
    {
        var c = Part.Hex(new[] { "#E8582A", "#D8402E", "#2F6FD0", "#F29A2A" }[extra.Next(4)]);
        // Up to one arm's spacing, 72 degrees, which covers every distinct orientation.
        float rot = E(0, 72) * Mathf.Deg2Rad;
        var ring = new List<Vector2>();
        const int n = 40;
        for (int i = 0; i < n; i++)
        {
            float t = i * Mathf.PI * 2 / n;
            // The radius peaks at r on each arm (cos 5t = 1) and falls to 0.36r between arms. The
            // power 1.8 narrows the arms. Forty samples give eight per arm.
            float rr = r * (0.36f + 0.64f * Mathf.Pow(0.5f + 0.5f * Mathf.Cos(5f * t), 1.8f));
            ring.Add(new Vector2(Mathf.Cos(t + rot) * rr, Mathf.Sin(t + rot) * rr));
        }
        // Shading runs from a lightened centre to 75% brightness at the arm tips.
        var star = Part.Flat(ring, q => Color.Lerp(Color.Lerp(c, Color.white, 0.15f), c * 0.75f, q.magnitude / r));
        for (int i = 0; i < 5; i++)
        {
            float ang = i * Mathf.PI * 2 / 5 + rot;
            foreach (var f in new[] { 0.3f, 0.55f, 0.78f })
                star.Add(Part.Ellipsoid(Vector3.one * r * 0.07f * (1.1f - f * 0.5f), Color.Lerp(c, Color.white, 0.35f), 6, 4), Matrix4x4.Translate(new Vector3(Mathf.Cos(ang) * f * r, Mathf.Sin(ang) * f * r, -0.01f)));
        }
        // Tipped 10–25 degrees and turned up to ±20.
        p.Add(star, Matrix4x4.TRS(at, Quaternion.Euler(E(-25, -10), E(-20, 20), 0), Vector3.one));  // slightly tipped up, like found in nature
        Sights.Add(new Sight { At = at, Size = r * 1.6f, Kind = "star" });
    }

    /// A seahorse clinging by its curled tail: a curved trunk with the brood pouch, a head
    /// with snout, crown and eyes, and a dorsal fin. It faces either way, mostly in profile.
    private void Seahorse(Part p, Vector3 at, float h)
    {
        var c = new Part();
        var col = Part.Hex(new[] { "#F2B230", "#E8742A", "#D84A6A" }[extra.Next(3)]);
        var light = Color.Lerp(col, Color.white, 0.35f);
        // Maps profile coordinates, given as fractions of the height, onto the x-y plane scaled by
        // h.
        Vector3 Profile(float x, float y) => new Vector3(x * h, y * h, 0);
        // Tail, curling down into its little hook.
        var tail = new List<Vector3> { Profile(0, .42f), Profile(-.03f, .30f), Profile(-.02f, .18f), Profile(.03f, .10f), Profile(.10f, .08f), Profile(.12f, .14f), Profile(.08f, .17f) };
        // The tail tapers from 0.045h to 0.015h along its seven points.
        c.Add(Part.Tube(tail, Part.Taper(tail.Count, 0.045f * h, 0.015f * h), col, 6));
        // Trunk: a curve from the top of the tail out and up to the neck.
        var trunk = Part.Curve(Profile(0, .4f), Profile(.14f, .62f), Profile(.03f, .84f), 6);
        c.Add(Part.Tube(trunk, new[] { .05f, .075f, .085f, .08f, .07f, .06f, .05f }.Select(k => k * h).ToArray(), col, 8));  // 7 values for the 7 points
        c.Add(Part.Ellipsoid(new Vector3(.06f * h, .12f * h, .055f * h), light, col, 8, 6), Matrix4x4.Translate(Profile(.08f, .6f)));      // the brood pouch, one side
        // Head: an oval on top of the trunk, the snout reaching out before it.
        c.Add(Part.Ellipsoid(new Vector3(.07f * h, .06f * h, .05f * h), col, 8, 6), Matrix4x4.Translate(Profile(.06f, .88f)));
        c.Add(Part.Rod(Profile(.10f, .87f), Profile(.24f, .80f), .022f * h, col, 6, true));               // snout
        c.Add(Part.Ellipsoid(new Vector3(.025f * h, .04f * h, .025f * h), col, 6, 4), Matrix4x4.Translate(Profile(.03f, .95f)));  // crown nub
        foreach (var s in new[] { -1f, 1f })
            c.Add(Part.Ellipsoid(Vector3.one * 0.016f * h, Part.Hex("#101418"), 6, 4), Matrix4x4.Translate(new Vector3(.09f * h, .9f * h, s * .045f * h)));  // eyes
        // Dorsal fin on the back, in the lighter tone.
        c.Add(Part.Flat(new[] { new Vector2(-.04f, .5f) * h, new Vector2(-.10f, .58f) * h, new Vector2(-.06f, .68f) * h, new Vector2(-.01f, .64f) * h },
            q => light), Matrix4x4.identity);                                                     // one plane, one fin
        // Sway amplitude 0.15, the smallest of the animated parts.
        c.Sway(0, h, 0.15f, E(0, 6.3f));
        // Half face each way, each with ±25 degrees of turn.
        p.Add(c, Matrix4x4.TRS(at, Quaternion.Euler(0, (extra.Next(2) == 0 ? 180 : 0) + E(-25, 25), 0), Vector3.one));  // face either way, mostly in profile
        Sights.Add(new Sight { At = at + Vector3.up * h * 0.6f, Size = h * 1.2f, Kind = "seahorse" });
    }

    private void Clownfish()
    {
        foreach (var (at, size) in anemones)
        {
            // One or two fish per anemone, with the count drawn from extra.
            for (int ph = 0, n = 1 + extra.Next(2); ph < n; ph++)
            {
                var kind = FishKind.Reef(2, 0.20f);
                var go = Mats.Show(kind.Mesh(), Mats.Fish(kind.Length, E(0, 6.3f)), Root, "Clownfish");
                // The second fish sits 0.11 to the right of the first and 0.03 higher. amp = 0.35
                // × size sets the x swing that Step applies.
                clowns.Add((go.transform, at + new Vector3(ph == 0 ? -0.05f : 0.06f, size * 0.55f + ph * 0.03f, -0.06f), E(0, 6.3f), size * 0.35f));
            }
        }
    }

    private void AddFish()
    {
        // One of the reef fish kinds, somewhere in the open water above the floor
        int kind = Pick(0, 0, 1, 1, 2, 2, 3, 3, 4);
        // The height range uses the floor at x = 0 for every fish, 0.35 above it, up to 0.05 under
        // Top. Depth ranges from -0.6 to 1.6.
        var at = new Vector3(R(Left, Right), R(FloorAt(0f, 0f) + 0.35f, Top - 0.05f), R(-0.6f, 1.6f));
        // Fish lengths range from 0.32 to 0.50.
        fish.Add(new Fish(this, FishKind.Reef(kind, R(0.32f, 0.50f)), at, rng));
    }
}
