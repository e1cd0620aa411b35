/*
 * Builds a diver out of generated meshes and poses it every frame. The constructor assembles a
 * transform hierarchy: a scaled Body node carries the torso mesh, a Head node, two Arm and two Leg
 * bone chains, and a Camera rig with two strobe glow quads that share one material. Apply then
 * takes a Pose each frame. It advances the kick phase for the legs and picks hand and elbow
 * targets in body space from the signal. It solves each arm by two-bone reach, then rotates the
 * wrist and curls the fingers, and finally sets the head rotation and the strobe fade. Apply keeps
 * the phases kick, waveT and signT between calls, so it should run once per frame with that
 * frame's delta time.
 */
using System.Collections.Generic;
using UnityEngine;

// The diver's body: head, torso with tank, two arms with signing hands, two legs with fins,
// and an underwater camera with strobes held out in front.
//
// Limbs are bone chains of Joint transforms; the hand follows the same chain the eye sees.
public sealed class Diver3D
{
    /// <summary>
    /// In Apply, Look is a two-step sign: the right hand goes to the mask first, and afterwards one
    /// hand points with the Point finger shape.
    /// </summary>
    public enum Signal { None, Ok, ThumbsUp, Shaka, Wave, Look, Turtle, Point }

    /// <summary>
    /// Apply only reads this, so a caller can fill a fresh Pose each frame.
    /// </summary>
    public struct Pose
    {
        public float Kick;              // kick rate, added on top of the idle paddle
        public float KickSize;          // 0 calm, 1 powering
        public bool  HoldCamera;
        public Signal Sign;
        public float  SignUp;           // 0 hand at the side, 1 raised
        public float  PointX;           // pointing direction sideways, when Sign == Look
        public float  HeadUp, HeadTurn; // degrees
        public float  FlashAt;          // Time.time of a strobe blink
    }

    public readonly Transform Root;
    // bones
    private readonly Transform body, head, cameraRig, glowL, glowR;
    /// <summary>
    /// One material shared by both strobe quads, so a single colour change fades both at once.
    /// </summary>
    private readonly Material glow;
    // per arm: shoulder > elbow > wrist > {fingers x4, thumb}
    private readonly Arm right, left;
    // per leg: hip > knee > ankle (> fin)
    private readonly Leg legR, legL;
    private readonly Transform mouth;        // for bubbles
    /// <summary>
    /// Grows without bound and is only ever fed to Sin, so its size does not matter.
    /// </summary>
    private float kick;                      // kick phase
    /// <summary>
    /// Runs only while a sign is held up and is never reset, so a wave resumes its swing where it
    /// stopped.
    /// </summary>
    private float waveT;
    /// <summary>
    /// Seconds the current sign has been held up past a lift of 0.6; it drops back to 0 as soon as
    /// the hand lowers or another sign takes its place.
    /// </summary>
    private float signT;
    private Signal signHeld;

    /// <summary>
    /// The parent's transform is not changed. All the offsets below are in Body's local space,
    /// which is scaled uniformly, so scale resizes the whole diver, camera included.
    /// </summary>
    public Diver3D(DiverLook look, Transform parent, float scale = 1.15f)
    {
        Root = new GameObject("Diver").transform;
        Root.SetParent(parent, false);

        body = new GameObject("Body").transform;
        body.SetParent(Root, false);
        body.localScale = Vector3.one * scale;

        var suit = look.Suit;
        var dark = Part.Hex("#1A1E22");
        var seam = Part.Hex("#15181B");
        var glint = Part.Hex("#8A9AA6");

        // ---------------- torso (x forward, +y up, -x aft) ----------------
        var chest = Part.Ellipsoid(new Vector3(0.36f, 0.15f, 0.185f), suit * 1.15f, suit, 18, 10);
        // Vertices on the chest's sides (|z| above 0.13), on the lower half (y below 0.02) and not
        // at the aft end take the panel colour; the tint callback receives each vertex position
        // and its current colour.
        chest.Tint((v, c) => Mathf.Abs(v.z) > 0.13f && v.y < 0.02f && v.x > -0.25f ? look.Panel : c);
        var torso = new Part().Add(chest, Matrix4x4.Translate(new Vector3(-0.05f, 0, 0)));
        torso.Add(Part.Ellipsoid(new Vector3(0.25f, 0.172f, 0.20f), Part.Hex("#2A3036"), dark, 16, 9),
                  Matrix4x4.Translate(new Vector3(0.07f, 0.015f, 0)));                       // belly
        torso.Add(Part.Tube(Ring(0.10f, 0.165f, 0.20f), Part.Taper(17, 0.014f, 0.014f), look.Panel, 6), // suit seam
                  Matrix4x4.Translate(new Vector3(0.07f, 0, 0)));
        torso.Add(Part.Tube(Ring(-0.20f, 0.135f, 0.17f), Part.Taper(17, 0.02f, 0.02f), Part.Hex("#30343A"), 6)); // neck ring
        torso.Add(Part.Ellipsoid(new Vector3(0.03f, 0.02f, 0.035f), glint, 8, 5),         // shoulder latch
                  Matrix4x4.Translate(new Vector3(-0.2f, -0.13f, 0)));
        // tank along the back
        torso.Add(Part.Tube(new[] { new Vector3(-0.34f, 0.24f, 0), new Vector3(0.24f, 0.24f, 0) },
                            new[] { 0.088f, 0.088f }, look.Tank, 14, true));
        // The band rings are centred at y 0.24 on the tank's axis with radius 0.093, just over the
        // tank's 0.088, so they sit on its surface.
        torso.Add(Part.Tube(Ring(-0.12f, 0.093f, 0.093f, 0.24f), Part.Taper(17, 0.012f, 0.012f), dark, 5));
        torso.Add(Part.Tube(Ring(0.10f, 0.093f, 0.093f, 0.24f), Part.Taper(17, 0.012f, 0.012f), dark, 5));
        // valve on top of the tank
        torso.Add(Part.Rod(new Vector3(0.30f, 0.24f, 0), new Vector3(0.37f, 0.24f, 0), 0.024f, glint, 8, true));
        torso.Add(Part.Ellipsoid(new Vector3(0.022f, 0.02f, 0.03f), Part.Hex("#2A2E32"), 8, 5),
                  Matrix4x4.Translate(new Vector3(0.37f, 0.29f, 0)));
        torso.Add(Part.Ellipsoid(new Vector3(0.03f, 0.03f, 0.04f), glint, 8, 5),
                  Matrix4x4.Translate(new Vector3(0.36f, 0.22f, -0.04f)));
        // regulator hose
        torso.Add(Part.Tube(Part.Curve(new Vector3(0.36f, 0.22f, -0.07f), new Vector3(0.62f, 0.2f, -0.2f), new Vector3(0.58f, -0.02f, -0.07f), 8),
                            Part.Taper(9, 0.014f, 0.014f), seam, 5, true));
        // yellow hose and octopus on the right side
        torso.Add(Part.Tube(Part.Curve(new Vector3(0.35f, 0.2f, -0.06f), new Vector3(0.35f, -0.05f, -0.3f), new Vector3(0.18f, -0.16f, -0.12f), 8),
                            Part.Taper(9, 0.013f, 0.013f), Part.Hex("#F2C230"), 5, true));
        torso.Add(Part.Ellipsoid(new Vector3(0.035f, 0.03f, 0.03f), Part.Hex("#F2C230"), 8, 5),
                  Matrix4x4.Translate(new Vector3(0.17f, -0.17f, -0.12f)));
        // hose loop down the left side
        torso.Add(Part.Tube(Part.Curve(new Vector3(0.34f, 0.2f, 0.06f), new Vector3(0.25f, -0.1f, 0.30f), new Vector3(0f, -0.2f, 0.16f), 8),
                            Part.Taper(9, 0.013f, 0.013f), seam, 5, true));
        torso.Add(Part.Ellipsoid(new Vector3(0.05f, 0.018f, 0.035f), Part.Hex("#2A2E32"), 8, 5),   // gauge at the end
                  Matrix4x4.Translate(new Vector3(-0.03f, -0.21f, 0.16f)));
        // Every torso piece is merged into this one mesh under Body, so none of them can move
        // separately.
        Mats.Show(torso.ToMesh("torso"), Mats.Soft, body, "Torso");

        // ---------------- head ----------------
        head = new GameObject("Head").transform;
        head.SetParent(body, false);
        // Head is a child of Body, so the whole skull follows the body's orientation and Apply's
        // head rotation.
        head.localPosition = new Vector3(0.34f, 0.04f, 0);

        var skull = new Part();
        skull.Add(Part.Ellipsoid(new Vector3(0.022f, 0.06f, 0.06f), suit, 8, 5), // suit hood
                  Matrix4x4.Translate(new Vector3(-0.02f, -0.01f, 0)));
        skull.Add(Part.Ellipsoid(new Vector3(0.115f, 0.12f, 0.108f), suit * 1.10f, suit, 14, 9),
                  Matrix4x4.Translate(new Vector3(0.10f, 0.025f, 0)));
        skull.Add(Part.Ellipsoid(new Vector3(0.075f, 0.09f, 0.085f), look.Skin, look.Skin * 0.9f, 12, 8),
                  Matrix4x4.Translate(new Vector3(0.16f, -0.005f, 0)));

        var visorDark = Part.Hex("#14202A");
        skull.Add(Part.Rounded(new Vector3(0.022f, 0.058f, 0.10f), 0.45f, 0.6f, visorDark, visorDark, 28, 8),
                  Matrix4x4.Translate(new Vector3(0.214f, 0.008f, 0)));
        skull.Add(Part.Ellipsoid(new Vector3(0.024f, 0.026f, 0.03f), visorDark, 10, 6),
                  Matrix4x4.Translate(new Vector3(0.22f, -0.036f, 0)));
        // mask frame
        skull.Add(Part.Rounded(new Vector3(0.020f, 0.050f, 0.09f), 0.45f, 0.6f, look.Mask, look.Mask * 0.82f, 28, 8),
                  Matrix4x4.Translate(new Vector3(0.228f, 0.010f, 0)));
        // nose pocket
        skull.Add(Part.Ellipsoid(new Vector3(0.022f, 0.020f, 0.024f), look.Mask * 0.95f, look.Mask * 0.8f, 10, 6),
                  Matrix4x4.Translate(new Vector3(0.234f, -0.034f, 0)));
        // face behind the glass
        skull.Add(Part.Rounded(new Vector3(0.003f, 0.031f, 0.072f), 0.45f, 0.6f, look.Skin, look.Skin * 0.85f, 28, 8),
                  Matrix4x4.Translate(new Vector3(0.247f, 0.013f, 0)));

        // mask strap around the head
        var strap = new List<Vector3>();
        // The strap is an open arc of 25 points from 0.32π to 1.68π around x 0.10. That leaves a
        // gap of about 115 degrees facing +x, where the mask frame sits instead.
        for (var i = 0; i <= 24; i++)
        {
            float a = Mathf.PI * 0.32f + Mathf.PI * 1.36f * i / 24f;
            strap.Add(new Vector3(0.10f + Mathf.Cos(a) * 0.122f, 0.012f, Mathf.Sin(a) * 0.112f));
        }
        skull.Add(Part.Tube(strap, Part.Taper(strap.Count, 0.012f, 0.012f), Part.Hex("#202428"), 6));

        // eyes and brows
        for (var side = -1; side <= 1; side += 2)
        {
            skull.Add(Part.Ellipsoid(new Vector3(0.006f, 0.014f, 0.018f), Part.Hex("#FAFAF6"), 8, 5),
                      Matrix4x4.Translate(new Vector3(0.249f, 0.014f, side * 0.036f)));
            skull.Add(Part.Ellipsoid(new Vector3(0.004f, 0.009f, 0.009f), Part.Hex("#1E2A34"), 6, 4),
                      Matrix4x4.Translate(new Vector3(0.253f, 0.014f, side * 0.038f)));
            skull.Add(Part.Tube(Part.Curve(new Vector3(0.25f, 0.033f, side * 0.020f), new Vector3(0.252f, 0.038f, side * 0.036f), new Vector3(0.25f, 0.033f, side * 0.054f), 4),
                                Part.Taper(5, 0.0035f, 0.0035f), look.Hair, 4, false));
        }
        skull.Add(Part.Ellipsoid(new Vector3(0.04f, 0.036f, 0.045f), Part.Hex("#202428"), 10, 6), // regulator
                  Matrix4x4.Translate(new Vector3(0.24f, -0.083f, -0.01f)));
        skull.Add(Part.Ellipsoid(new Vector3(0.018f, 0.016f, 0.03f), Part.Hex("#3A4248"), 8, 5),
                  Matrix4x4.Translate(new Vector3(0.275f, -0.083f, -0.01f)));
        skull.Add(Part.Ellipsoid(new Vector3(0.03f, 0.016f, 0.05f), Part.Hex("#202428"), 8, 5), // exhaust below the regulator
                  Matrix4x4.Translate(new Vector3(0.24f, -0.116f, -0.01f)));
        Mats.Show(skull.ToMesh("head"), Mats.Soft, head, "Head");

        // glass on its own node with its own material
        var lensPart = new Part();
        lensPart.Add(Part.Rounded(new Vector3(0.006f, 0.032f, 0.074f), 0.45f, 0.6f, Color.white, Color.white, 28, 8),
                     Matrix4x4.Translate(new Vector3(0.255f, 0.013f, 0)));
        // The lens is kept out of the skull mesh because it needs the Glass material, while the
        // skull uses Soft.
        Mats.Show(lensPart.ToMesh("lens"), Mats.Glass, head, "Lens");

        // ---------------- limbs ----------------
        right = new Arm(body, new Vector3(0.21f, -0.02f, -0.19f), -1, look, suit);
        left  = new Arm(body, new Vector3(0.21f, -0.02f, 0.19f), 1, look, suit);

        legR = new Leg(body, new Vector3(-0.36f, -0.03f, -0.09f), look, suit);
        legL = new Leg(body, new Vector3(-0.36f, -0.03f, 0.09f), look, suit);

        // ---------------- camera + strobes ----------------
        cameraRig = new GameObject("Camera").transform;
        cameraRig.SetParent(body, false);
        cameraRig.localPosition = new Vector3(0.68f, -0.17f, 0);
        var housing = new Part();
        housing.Add(Part.Ellipsoid(new Vector3(0.06f, 0.055f, 0.09f), Part.Hex("#2A3035"), Part.Hex("#15181B"), 10, 6));
        housing.Add(Part.Rod(new Vector3(0.05f, 0, 0), new Vector3(0.1f, 0, 0), 0.04f, Part.Hex("#15181B"), 10, true));
        housing.Add(Part.Ellipsoid(new Vector3(0.008f, 0.034f, 0.034f), Part.Hex("#5A9AC0"), 8, 5),
                    Matrix4x4.Translate(new Vector3(0.105f, 0, 0)));
        housing.Add(Part.Rod(new Vector3(0, -0.06f, -0.16f), new Vector3(0, -0.06f, 0.16f), 0.012f, Part.Hex("#3A4248"), 8, true));
        for (var side = -1; side <= 1; side += 2)
        {
            // strobe arm with the strobe at its end
            housing.Add(Part.Tube(Part.Curve(new Vector3(0, -0.06f, side * 0.16f), new Vector3(0.02f, 0.1f, side * 0.24f), new Vector3(0.07f, 0.16f, side * 0.2f), 5),
                                  Part.Taper(6, 0.012f, 0.012f), Part.Hex("#3A4248"), 5, true));
            housing.Add(Part.Ellipsoid(new Vector3(0.045f, 0.035f, 0.035f), Part.Hex("#202428"), 8, 5),
                        Matrix4x4.Translate(new Vector3(0.09f, 0.17f, side * 0.2f)));
            housing.Add(Part.Ellipsoid(new Vector3(0.006f, 0.028f, 0.028f), Part.Hex("#E8F0F4"), 6, 4), // flash window
                        Matrix4x4.Translate(new Vector3(0.135f, 0.17f, side * 0.2f)));
        }
        Mats.Show(housing.ToMesh("camera"), Mats.Soft, cameraRig, "Housing");
        // With no camera in the look, the rig and everything under it stay inactive, so the child
        // toggles in Apply never make it visible.
        cameraRig.gameObject.SetActive(look.Camera);

        glow = new Material(Mats.Glow);
        // Part.Flat builds the unit quad. Indices 1 to 4 hold its corners and index 0 its centre,
        // so the loop maps corner coordinates from -1..1 to 0..1 UVs (corner (-1,-1) becomes
        // (0,0)) and the centre gets (0.5,0.5).
        var quad = Part.Flat(new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) }, _ => Color.white);
        for (var i = 0; i < 4; i++)
            quad.UV[i + 1] = new Vector2((quad.V[i + 1].x + 1) / 2, (quad.V[i + 1].y + 1) / 2);
        quad.UV[0] = new Vector2(.5f, .5f);
        var quadMesh = quad.ToMesh("glow");
        glowL = NewGlow(1);
        glowR = NewGlow(-1);

        // Both strobes reuse quadMesh and the shared glow material; side +1 puts one on the +z
        // strobe, -1 on the -z strobe.
        Transform NewGlow(int side)
        {
            var t = Mats.Show(quadMesh, glow, cameraRig, "Strobe").transform;
            t.localPosition = new Vector3(0.2f, 0.17f, side * 0.2f);
            t.localScale = Vector3.one * 0.35f;
            return t;
        }

        mouth = new GameObject("Mouth").transform;
        mouth.SetParent(head, false);
        // An empty node, so MouthAt gives a world point that follows head and body rotation
        // without any mesh.
        mouth.localPosition = new Vector3(0.25f, -0.12f, -0.01f); // under the regulator
    }

    public Vector3 MouthAt => mouth.position;

    // ---------------- per-frame pose application ----------------
    public void Apply(Pose pose, float dt)
    {
        // A higher Kick speeds up the phase. At Kick 0 it gains 1 radian per second, at Kick 1 it
        // gains 6.5.
        kick += dt * (1 + pose.Kick * 5.5f);
        // The swing amplitude is in degrees: KickSize 0.5 gives 8.
        float size = Mathf.Lerp(3f, 13f, pose.KickSize);
        legR.Kick(kick, size, 1);
        // Offset by π, so the legs always kick in opposite phase.
        legL.Kick(kick + Mathf.PI, size, 1);

        // Rest positions are in body space. Holding the camera brings both hands forward to x 0.62
        // at z ±0.1, beside the rig at x 0.68.
        var handRest = pose.HoldCamera ? new Vector3(0.62f, -0.2f, -0.1f) : new Vector3(0.12f, -0.2f, -0.03f);
        var otherRest = pose.HoldCamera ? new Vector3(0.62f, -0.2f, 0.1f) : new Vector3(0.12f, -0.2f, 0.03f);

        // SmoothStep eases the blend, so a SignUp of 0.5 stays 0.5 but values near 0 or 1 change
        // slowly. Every rest-to-target blend below uses this lift.
        float lift = Mathf.SmoothStep(0, 1, pose.SignUp);
        signT = lift > 0.6f && pose.Sign == signHeld ? signT + dt : 0f;
        signHeld = pose.Sign;
        // World back and up written as body-local directions, so hand targets built from them stay
        // level in the world whatever the body's tilt.
        var aft = body.InverseTransformDirection(Vector3.back).normalized;
        var up = body.InverseTransformDirection(Vector3.up).normalized;
        // A point at the mask front, carried from head space through world space into body space,
        // so it follows both head turn and body pose.
        var visor = body.InverseTransformPoint(head.TransformPoint(new Vector3(0.22f, 0.012f, 0f)));
        var chest = visor - up * 0.24f + aft * 0.28f;
        // For the first 1.5 seconds of Look the right hand is at the mask. After that the right
        // hand points when PointX is 0 or less, and the left hand points when PointX is above 0.
        bool lookRight = pose.Sign == Signal.Look && signT < 1.5f;     // first the right hand at the mask
        bool lookLeft = pose.Sign == Signal.Look && !lookRight && pose.PointX > 0f;
        // The pointing target is 0.5 from the chest along the world direction (PointX, 0.25,
        // -0.35). With PointX 1 that direction normalises to about (0.92, 0.23, -0.32).
        var lookAway = chest + body.InverseTransformDirection(new Vector3(pose.PointX, 0.25f, -0.35f).normalized) * 0.5f;

        // Defaults for any other sign: the right hand is raised forward and out to the right, the
        // left stays low near the hip. The Way vectors are elbow hints.
        var handTarget = new Vector3(0.50f, 0.12f, -0.36f);
        var handWay    = new Vector3(0.30f, -0.15f, -0.60f);
        var otherTarget = new Vector3(0.10f, -0.25f, 0.12f);
        var otherWay    = new Vector3(0.15f, -0.20f, 0.45f);
        Signal handSign = Signal.None;

        switch (pose.Sign)
        {
            case Signal.Look:
                if (lookRight)
                {
                    // The right hand sits just aft of and below the visor point, offset a little
                    // along world left, with the elbow hint pulled down and out to -z.
                    handTarget = visor + aft * 0.13f - up * 0.03f + body.InverseTransformDirection(Vector3.left) * 0.03f;
                    handWay = handTarget - up * 0.30f + new Vector3(0, 0, -0.30f);
                }
                else if (!lookLeft) handTarget = lookAway;                 // point with the right hand
                else { otherTarget = lookAway; otherWay = new Vector3(0.20f, -0.25f, 0.5f); }
                break;
            case Signal.Turtle:
                // turtle: one hand stacked on the other in front of the chest
                handTarget = chest + up * 0.035f; otherTarget = chest;
                // Both elbow hints point down and outward to opposite sides, so the stacked hands
                // keep their forearms apart.
                handWay = chest - up * 0.20f + new Vector3(0, 0, -0.5f);
                otherWay = chest - up * 0.2f + new Vector3(0, 0, 0.5f);
                break;
        }

        // At lift 0 both target and hint are the rest values, at lift 1 the sign's values; the
        // default hint (0.15,-0.2,∓0.45) keeps the elbows out and low.
        right.Reach(Vector3.Lerp(handRest, handTarget, lift), Vector3.Lerp(new Vector3(0.15f, -0.2f, -0.45f), handWay, lift));
        // While the camera is held and lift is below 0.5, the left hand stays on the camera grip
        // and ignores its sign target, jumping toward it only once lift passes 0.5.
        left .Reach(pose.HoldCamera && lift < 0.5f ? otherRest : Vector3.Lerp(otherRest, otherTarget, lift),
                    Vector3.Lerp(new Vector3(0.15f, -0.2f, 0.45f), otherWay, lift));

        bool cam = pose.HoldCamera && lift < 0.5f;
        // Walks only the rig's direct children (housing and the two strobes). The strobes'
        // visibility is set again below from the flash, so the housing follows cam and the strobes
        // show only when cam and a flash are both on.
        foreach (Transform t in cameraRig) t.gameObject.SetActive(cam);

        // Hand shapes switch only above a lift of 0.6, the same threshold that starts signT, so
        // fingers don't change while the arm is still rising.
        if (lift > 0.6f && pose.Sign != Signal.None)
        {
            waveT += dt;
            switch (pose.Sign)
            {
                case Signal.Look:
                    if (lookRight)
                    {
                        // HandFacing works in world directions: fingers point up and toward world
                        // +z, thumb along world left, toward the mask.
                        right.HandFacing(new Vector3(0, 0.55f, 1f), Vector3.left);
                        right.Fingers(Signal.Look); break;
                    }
                    // Reaching here means the mask step is over, so whichever hand lookLeft chose
                    // points along the same sideways PointX as its reach target.
                    var pointer = lookLeft ? left : right;
                    pointer.HandFacing(new Vector3(pose.PointX, 0.2f, -0.3f), Vector3.up);
                    pointer.Fingers(Signal.Point);
                    if (lookLeft) right.Fingers(Signal.None);           // the idle right hand relaxes
                    break;
                case Signal.Turtle:
                    right.HandFacing(new Vector3(0, -0.3f, -1f), Vector3.right);
                    left .HandFacing(new Vector3(0, -0.3f, -1f), Vector3.left);
                    // signT drives the thumb circling; the left hand gets signT + 0.4 below, so
                    // the two thumbs circle out of step.
                    right.Fingers(Signal.Turtle, t: signT);
                    handSign = Signal.Turtle; break;
                default:
                    // a wave swings the wrist, every other sign rocks it gently
                    var wristIn = Quaternion.AngleAxis(pose.Sign == Signal.Wave ? Mathf.Sin(waveT * 7f) * 25f : Mathf.Sin(waveT * 2f) * 4f, Vector3.forward) * Vector3.up;
                    right.HandFacing(wristIn, Vector3.left);
                    right.Fingers(pose.Sign);
                    break;
            }
        }
        else right.Fingers(pose.HoldCamera ? Signal.ThumbsUp : Signal.None, grip: true);
        // Skipped while the left hand points, so the Point shape set above is not overwritten.
        // Otherwise the left hand matches the turtle or idles, gripping when it holds the camera.
        if (!lookLeft || lift <= 0.6f) left.Fingers(handSign, pose.HoldCamera && handSign == Signal.None, signT + 0.4f);

        // Yaw is about y and pitch about z, since the head's x axis is forward. A positive HeadUp
        // raises the face and a positive HeadTurn turns it toward -z, the right arm's side.
        head.localRotation = Quaternion.Euler(0, pose.HeadTurn, pose.HeadUp);

        float flashAge = Time.time - pose.FlashAt;
        var c = glow.color;
        // Alpha falls linearly from 0.9 to 0 over 0.3 seconds after FlashAt (0.45 at 0.15 s). A
        // FlashAt in the future or older than 0.3 s gives 0.
        c.a = flashAge >= 0 && flashAge < 0.3f ? (1 - flashAge / 0.3f) * 0.9f : 0f;
        glow.color = c;
        glowL.gameObject.SetActive(c.a > 0 && cam);
        glowR.gameObject.SetActive(c.a > 0 && cam);
        // billboard: the flash always faces the viewer
        if (c.a > 0)
        {
            // Copying the main camera's world rotation turns both quads parallel to the view
            // plane; this is only done while a flash is visible.
            var face = Camera.main.transform.rotation;
            glowL.rotation = glowR.rotation = face;
        }
    }

    // ---------------- Building blocks ----------------
    /// <summary>Ring of 17 points around the local x axis at the given x.</summary>
    private static Vector3[] Ring(float x, float ry, float rz, float y = 0)
    {
        // Divides by 16 over 17 points, so the last point repeats the first at 2π and a tube
        // through them closes. The ellipse lies in the y–z plane at the given x, with its centre
        // lifted by y.
        var ring = new Vector3[17];
        for (var i = 0; i < 17; i++)
        {
            float a = 2 * Mathf.PI * i / 16;
            ring[i] = new Vector3(x, y + Mathf.Cos(a) * ry, Mathf.Sin(a) * rz);
        }
        return ring;
    }


    /// <summary>Rotation with the given x and as-close-to-given y axes (Gram-Schmidt).</summary>
    internal static Quaternion Basis(Vector3 x, Vector3 y)
    {
        // Parameters are copies, so normalising them here does not touch the caller's vectors.
        x.Normalize();
        y = Vector3.ProjectOnPlane(y, x).normalized;
        // If y is parallel to x its projection is zero, so world up projected onto the same plane
        // takes its place.
        if (y == Vector3.zero) y = Vector3.ProjectOnPlane(Vector3.up, x).normalized;
        var z = Vector3.Cross(x, y);
        // Forward is x × y and up is y, so the result carries local x onto x and local y onto y.
        return Quaternion.LookRotation(z, y);
    }

    private static Transform Joint(Transform parent, Vector3 at, string name)
    {
        var j = new GameObject(name).transform;
        j.SetParent(parent, false);
        j.localPosition = at;
        return j;
    }

    // ---------------- Arms and legs ----------------
    private sealed class Arm
    {
        /// <summary>
        /// Reach relies on these being the real distances from shoulder to elbow and from elbow to
        /// wrist set in the constructor; changing one without the other breaks the solve.
        /// </summary>
        private const float Upper = 0.27f, Fore = 0.25f;
        private readonly Transform shoulder, elbow, wrist, thumb, thumbTip;
        private readonly int side;
        /// <summary>
        /// Index 0 is the finger that points and index 3 is the shorter little finger; Fingers'
        /// curl arrays follow this order.
        /// </summary>
        private readonly Transform[] finger = new Transform[4], tip = new Transform[4];

        public Arm(Transform body, Vector3 at, int side, DiverLook look, Color suit)
        {
            this.side = side;
            shoulder = Joint(body, at, "Shoulder");
            var upper = new Part()
                .Add(Part.Rod(Vector3.zero, new Vector3(Upper, 0, 0), 0.047f, suit, 9, true))
                .Add(Part.Rod(new Vector3(0.04f, 0.035f * side, 0), new Vector3(0.23f, 0.035f * side, 0), 0.016f, look.Panel, 5, true)); // sleeve panel
            Mats.Show(upper.ToMesh("upper arm"), Mats.Soft, shoulder, "shape");

            elbow = Joint(shoulder, new Vector3(Upper, 0, 0), "Elbow");
            Mats.Show(Part.Tube(new[] { Vector3.zero, new Vector3(Fore, 0, 0) }, new[] { 0.042f, 0.032f }, suit, 9, true).ToMesh("forearm"), Mats.Soft, elbow, "shape");

            wrist = Joint(elbow, new Vector3(Fore, 0, 0), "Wrist");

            // flat palm; fingers and thumb hang off the wrist joint so they follow wherever the hand points
            Mats.Show(Part.Ellipsoid(new Vector3(0.045f, 0.038f, 0.017f), look.Skin, 10, 6).ToMesh("palm"), Mats.Soft, wrist, "shape").transform.localPosition = new Vector3(0.04f, 0, 0);
            for (var i = 0; i < 4; i++)
            {
                // The four fingers are fanned 0.019 apart across the wrist's y, mirrored by -side
                // so the order matches on both hands.
                finger[i] = Joint(wrist, new Vector3(0.08f, (i - 1.5f) * 0.019f * -side, 0), "Finger");
                Mats.Show(Part.Rod(Vector3.zero, new Vector3(0.030f, 0, 0), 0.0085f, look.Skin, 6, true).ToMesh("finger"), Mats.Soft, finger[i], "shape");
                tip[i] = Joint(finger[i], new Vector3(0.030f, 0, 0), "Tip");
                Mats.Show(Part.Rod(Vector3.zero, new Vector3(i == 3 ? 0.018f : 0.025f, 0, 0), 0.0078f, look.Skin, 6, true).ToMesh("tip"), Mats.Soft, tip[i], "shape");
            }
            // The thumb sits on the opposite side of y from the first finger.
            thumb = Joint(wrist, new Vector3(0.03f, 0.035f * side, -0.008f), "Thumb");
            Mats.Show(Part.Rod(Vector3.zero, new Vector3(0.028f, 0, 0), 0.0095f, look.Skin, 6, true).ToMesh("thumb"), Mats.Soft, thumb, "shape");
            thumbTip = Joint(thumb, new Vector3(0.028f, 0, 0), "Thumb tip");
            Mats.Show(Part.Rod(Vector3.zero, new Vector3(0.022f, 0, 0), 0.0088f, look.Skin, 6, true).ToMesh("thumb tip"), Mats.Soft, thumbTip, "shape");
        }

        /// <summary>Point the arm at a target with an elbow direction hint (analytic two-bone IK).</summary>
        public void Reach(Vector3 target, Vector3 hint)
        {
            // The shoulder's local position puts target, hint and the result all in Body space.
            var root = shoulder.localPosition;
            var to = target - root;
            const float l1 = Upper, l2 = Fore;
            // The upper clamp stays 0.002 short of the full 0.52 reach, so the elbow keeps a
            // slight bend the hint can orient. The lower clamp avoids dividing by zero below.
            float len = Mathf.Clamp(to.magnitude, 0.05f, l1 + l2 - 0.002f);
            var dir = to.normalized;

            // x of the elbow along dir from the shoulder
            float x = (l1 * l1 + len * len - l2 * l2) / (2 * len);
            float h = Mathf.Sqrt(Mathf.Max(0, l1 * l1 - x * x));
            // hint perpendicular to dir, as close to the requested direction as possible
            var bend = Vector3.ProjectOnPlane(hint - root, dir).normalized;
            // The elbow rides h off the shoulder-to-target line, on the side the hint points to.
            var elbowPos = root + dir * x + bend * h;

            // Only rotations are written. The wrist lands here because the bone lengths match l1
            // and l2.
            var wristPos = root + dir * len;
            // bone's own x is its long axis; pin y to the bend direction
            var upperRot = Basis(elbowPos - root, bend);
            var lowerRot = Basis(wristPos - elbowPos, bend);
            shoulder.localRotation = upperRot;
            // Elbow is a child of shoulder, so undoing upperRot leaves the forearm with lowerRot
            // in Body space.
            elbow.localRotation = Quaternion.Inverse(upperRot) * lowerRot;
            // A small default bend that HandFacing replaces whenever a sign is shown.
            wrist.localRotation = Quaternion.Euler(0, 0, -10);
        }

        /// <summary>Hand pose: which way the fingers point and which way the thumb ends up.</summary>
        public void HandFacing(Vector3 fingers, Vector3 thumbWay)
        {
            // Sets the world rotation and so overrides Reach's wrist angle. Multiplying by side
            // mirrors the thumb direction between the hands.
            wrist.rotation = Basis(fingers, thumbWay * side);
        }

        /// <summary>Finger curl per sign: 0 = straight, 100 = curled over the palm.
        /// grip curls the fingers further for the idle hand.</summary>
        public void Fingers(Signal sign, bool grip = false, float t = 0)
        {
            // Curl values map to 0.55 degrees per unit at the knuckle and 0.6 at the tip, so 100
            // bends about 55 and 60 degrees.
            float[] curl = sign switch
            {
                Signal.Ok       => new[] { 62f, 8f, 12f, 16f },
                Signal.ThumbsUp => new[] { 95f, 100f, 100f, 100f },
                Signal.Shaka    => new[] { 100f, 100f, 100f, 0f },
                Signal.Wave     => new[] { 0f, 0f, 2f, 5f },
                Signal.Look     => new[] { 0f, 0f, 100f, 100f },
                Signal.Point    => new[] { 0f, 100f, 100f, 100f },
                Signal.Turtle   => new[] { 0f, 2f, 4f, 6f },
                _ => grip ? new[] { 70f, 75f, 80f, 85f } : new[] { 20f, 25f, 30f, 35f }
            };
            for (var i = 0; i < 4; i++)
            {
                // Wave, Ok and Shaka fan the fingers from -9 to +9 degrees, mirrored per hand.
                float spread = sign is Signal.Wave or Signal.Ok or Signal.Shaka ? (i - 1.5f) * 6f * -side : 0f;
                if (sign == Signal.Look && i < 2) spread = (i == 0 ? 10f : -10f) * -side;  // index and middle in a V
                if (sign == Signal.Shaka && i == 3) spread = 30f * -side;                // little finger thrown out
                finger[i].localRotation = Quaternion.Euler(0, curl[i] * 0.55f, spread);
                tip[i].localRotation = Quaternion.Euler(0, curl[i] * 0.6f, 0);
            }
            // thumb spread and curl per sign; the turtle's thumbs circle
            float thumbOut = sign == Signal.Ok ? 20f : sign == Signal.ThumbsUp ? -70f : sign == Signal.Shaka ? 55f : sign == Signal.Wave ? 40f : sign is Signal.Look or Signal.Point ? 5f : sign == Signal.Turtle ? 55f + Mathf.Sin(t * 6f) * 30f : 25f;
            float thumbCurl = sign == Signal.Ok ? 55f : sign == Signal.ThumbsUp ? 0f : sign is Signal.Look or Signal.Point ? 60f : sign == Signal.Turtle ? 0f : 15f;
            thumb.localRotation = Quaternion.Euler(0, sign == Signal.Ok ? 35f : 10f, thumbOut * -side);
            thumbTip.localRotation = Quaternion.Euler(0, thumbCurl, 0);
        }
    }

    private sealed class Leg
    {
        private const float Thigh = 0.40f, Shin = 0.38f;
        private readonly Transform hip, knee, ankle;
        /// <summary>
        /// ±0.05 by hip side. It becomes the sideways part of the un-normalised thigh direction,
        /// which Basis normalises, so each leg angles outward to its own side.
        /// </summary>
        private readonly float splay;

        public Leg(Transform body, Vector3 at, DiverLook look, Color suit)
        {
            splay = Mathf.Sign(at.z) * 0.05f;

            hip = Joint(body, at, "Hip");
            Mats.Show(Part.Tube(new[] { Vector3.zero, new Vector3(Thigh, 0, 0) }, new[] { 0.090f, 0.068f }, suit, 10, true).ToMesh("thigh"), Mats.Soft, hip, "shape");

            knee = Joint(hip, new Vector3(Thigh, 0, 0), "Knee");
            Mats.Show(
                new Part()
                    .Add(Part.Tube(new[] { Vector3.zero, new Vector3(Shin, 0, 0) }, new[] { 0.068f, 0.045f }, suit, 10, true))
                    .Add(Part.Rod(new Vector3(0.05f, 0, Mathf.Sign(at.z) * 0.05f), new Vector3(0.30f, 0, Mathf.Sign(at.z) * 0.035f), 0.014f, look.Panel, 5, true))
                    .ToMesh("shin"),
                Mats.Soft, knee, "shape");

            ankle = Joint(knee, new Vector3(Shin, 0, 0), "Ankle");
            var foot = new Part();
            foot.Add(Part.Ellipsoid(new Vector3(0.08f, 0.045f, 0.05f), Part.Hex("#1A1E22"), 8, 5),
                     Matrix4x4.Translate(new Vector3(0.04f, -0.01f, 0))); // boot

            // two-tone blade: lighter at the boot, darker at the tip
            var blade = Part.Flat(new[]
            {
                new Vector2(0.02f, -0.06f), new Vector2(0.56f, -0.13f), new Vector2(0.60f, -0.05f), new Vector2(0.55f, 0f),
                new Vector2(0.60f, 0.05f),  new Vector2(0.56f, 0.13f), new Vector2(0.02f, 0.06f),
            }, q => Color.Lerp(look.Fins, look.Fins * 0.8f, q.x / 0.6f));          // q.x runs from the boot to the tip
            // Opposite sign per leg, so both fins sweep outward.
            var sweep = Quaternion.Euler(Mathf.Sign(at.z) * 35, 0, 0);     // swept outward
            // The blade is turned 90 degrees about x. The two rods below run at z ±0.065 to ±0.13,
            // matching the blade's outline edges once it lies flat.
            var fin = new Part().Add(blade, Matrix4x4.Rotate(Quaternion.Euler(90, 0, 0)));
            fin.Add(Part.Rod(new Vector3(0.05f, 0, -0.065f), new Vector3(0.56f, 0, -0.13f), 0.012f, look.Fins * 0.85f, 5, true));
            fin.Add(Part.Rod(new Vector3(0.05f, 0, 0.065f), new Vector3(0.56f, 0, 0.13f), 0.012f, look.Fins * 0.85f, 5, true));
            foot.Add(fin, Matrix4x4.Rotate(sweep));
            Mats.Show(foot.ToMesh("fin"), Mats.TwoSided, ankle, "shape");
        }

        public void Kick(float phase, float size, float side)
        {
            // Angles in degrees. With size 8 and phase 0: sag 6, reach 8 + 12.8·sin(1.1) ≈ 19.4,
            // flex 8.8·sin(-0.9) ≈ -6.9, so the ankle sits at about -18.9.
            float sag = 6 + size * Mathf.Sin(phase);
            float reach = 8 + size * 1.6f * Mathf.Max(0, Mathf.Sin(phase + 1.1f));
            float flex = size * 1.1f * Mathf.Sin(phase - 0.9f);

            // thigh drops and swings aft, shin folds up on the recovery stroke
            var thighDir = new Vector3(-Mathf.Cos(sag * Mathf.Deg2Rad), -Mathf.Sin(sag * Mathf.Deg2Rad), splay);
            // Subtracting reach brings the shin up relative to the thigh, so the knee bends only
            // while sin(phase+1.1) is positive.
            var shinDir = new Vector3(-Mathf.Cos((sag - reach) * Mathf.Deg2Rad), -Mathf.Sin((sag - reach) * Mathf.Deg2Rad), splay * 0.5f);
            var hipRot = Basis(thighDir, Vector3.up);
            hip.localRotation = hipRot;
            // Knee is a child of hip, so undoing hipRot gives the shin its own direction in Body
            // space, as with the arm's elbow.
            knee.localRotation = Quaternion.Inverse(hipRot) * Basis(shinDir, Vector3.up);
            ankle.localRotation = Quaternion.Euler(0, 0, flex - 12);   // foot flexes under it
        }
    }
}
