/*
 * Builds a turtle from ellipsoid parts under one hidden root, then drives it as a two-state timer:
 * idle and hidden until wait runs out, then crossing the reef at constant speed with beating
 * flippers until it is past the far side. At exposes the position only while crossing, so other
 * code can react to it.
 */
using System;
using System.Linq;
using UnityEngine;

/// The hawksbill: a shell with a head and four flippers that crosses the reef from one
/// side to the other every so often, then stays away for a while.
public sealed class Turtle
{
    private readonly ReefWorld reef;
    private readonly System.Random rng;
    private readonly Transform root, front1, front2, back1, back2, head;
    private float x, y, z, dir, wait;
    private bool crossing;

    public Turtle(ReefWorld reef, System.Random rng)
    {
        this.reef = reef;
        this.rng = rng;

        root = new GameObject("Turtle").transform;
        root.SetParent(reef.Root, false);

        var shell = Part.Ellipsoid(new Vector3(0.42f, 0.14f, 0.34f),
                                   Part.Hex("#8A6A3A"), Part.Hex("#C8B888"), 16, 9);
        // Scutes on top, pale underneath.
        shell.Tint((p, c) => p.y >= 0 ? (Mathf.Sin(p.x * 22) * Mathf.Sin(p.z * 22) > 0.35f ? c * 0.78f : c)
                                      : Part.Hex("#D8C898"));
        // Each flipper is an empty pivot at the joint with the blade offset outward along z by
        // side, so rotating the pivot swings the blade from its root.
        Transform Flipper(Vector3 at, float length, float width, float side)
        {
            var f = new GameObject("Flipper").transform;
            f.SetParent(root, false);
            f.localPosition = at;
            var tip = Part.Ellipsoid(new Vector3(width, 0.025f, length),
                                     Part.Hex("#8A9A52"), Part.Hex("#B8C088"), 10, 5);
            var go = Mats.Show(tip.ToMesh("flipper"), Mats.Soft, f, "shape");
            go.transform.localPosition = new Vector3(-width * 0.4f, 0, side * length * 0.85f);
            return f;
        }

        Mats.Show(shell.ToMesh("shell"), Mats.Soft, root, "Shell");
        head = new GameObject("Head").transform;
        head.SetParent(root, false);
        head.localPosition = new Vector3(0.46f, 0.02f, 0);
        var h = Part.Ellipsoid(new Vector3(0.13f, 0.08f, 0.08f), Part.Hex("#9AAA62"), Part.Hex("#C8C890"), 10, 6);
        h.Add(Part.Ellipsoid(Vector3.one * 0.016f, Part.Hex("#101418"), 6, 4),
              Matrix4x4.Translate(new Vector3(0.06f, 0.025f, -0.06f)));
        h.Add(Part.Ellipsoid(Vector3.one * 0.016f, Part.Hex("#101418"), 6, 4),
              Matrix4x4.Translate(new Vector3(0.06f, 0.025f, 0.06f)));
        Mats.Show(h.ToMesh("turtle head"), Mats.Soft, head, "shape");

        front1 = Flipper(new Vector3(0.22f, -0.02f, 0.28f), 0.32f, 0.10f, 1f);
        front2 = Flipper(new Vector3(0.22f, -0.02f, -0.28f), 0.32f, 0.10f, -1f);
        back1 = Flipper(new Vector3(-0.32f, -0.03f, 0.2f), 0.14f, 0.07f, 1f);
        back2 = Flipper(new Vector3(-0.32f, -0.03f, -0.2f), 0.14f, 0.07f, -1f);

        root.gameObject.SetActive(false);
        // First crossing starts 10 to 30 s after creation.
        wait = 10 + (float)rng.NextDouble() * 20;
    }

    /// Where the turtle is this frame, while it is crossing.
    public Vector3? At => crossing ? new Vector3(x, y, z) : null;
    public float Direction => dir;

    public void Step(float dt, float t)
    {
        if (!crossing)
        {
            // The --turtle argument cuts any remaining wait to at most 1 s.
            if (App.Args.Contains("--turtle")) wait = Mathf.Min(wait, 1f);
            if ((wait -= dt) > 0) return;
            dir = rng.Next(2) * 2 - 1;
            // Starts 2 m outside the side it enters from; a 10 m wide reef then takes (10 + 5) /
            // 0.42, about 36 s, until the exit test below.
            x = dir > 0 ? reef.Left - 2f : reef.Right + 2f;
            // Between 0.2 below Top and a further 35% of Height deeper.
            y = (float)(reef.Top - 0.2f - rng.NextDouble() * reef.Height * 0.35f);
            z = 0.4f + (float)rng.NextDouble() * 1.5f;
            crossing = true;
            root.gameObject.SetActive(true);
        }

        x += dir * 0.42f * dt;
        // y is stored back, so once a ceiling or floor moves it the turtle keeps the new height;
        // the floor limit is applied last.
        y = Mathf.Max(Mathf.Min(y, App.Ceiling(x, z, y - 1f, y, 0.24f)), reef.FloorAt(x, z) + 0.25f);
        float beat = Mathf.Sin(t * 1.3f);
        front1.localRotation = Quaternion.Euler(beat * 32f, beat * 18f, 0);
        // Front flippers beat in mirror, the back pair more weakly and against them.
        front2.localRotation = Quaternion.Euler(-beat * 32f, -beat * 18f, 0);
        back1.localRotation = Quaternion.Euler(-beat * 10f, 0, 0);
        back2.localRotation = Quaternion.Euler(beat * 10f, 0, 0);
        head.localRotation = Quaternion.Euler(0, Mathf.Sin(t * 0.4f) * 8f, Mathf.Sin(t * 0.3f) * 5f);
        // Adds a slow bob and a small dip on each stroke to the stored height.
        root.localPosition = new Vector3(x, y + Mathf.Sin(t * 0.6f) * 0.06f - beat * 0.03f, z);
        root.localRotation = Quaternion.Euler(0, dir > 0 ? 0 : 180, -beat * 3f);
        if (x < reef.Left - 3f || x > reef.Right + 3f)
        {
            crossing = false;
            root.gameObject.SetActive(false);
            // After leaving it stays away 45 to 105 s.
            wait = 45 + (float)rng.NextDouble() * 60f;
        }
    }
}
