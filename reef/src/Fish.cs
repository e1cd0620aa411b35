/*
 * Moves one reef fish each frame through three modes chosen in Step: fleeing the nearest swimmer,
 * resting in place for a few seconds, or cruising toward a random target near its fixed home with
 * alternating kick and glide spells. NewTarget picks that target inside the reef's bounds and
 * height limits. Step eases the velocity toward the wanted one, clamps the position, turns the
 * body to face its motion, and passes an accumulated beat phase to the material through a property
 * block.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

/// A little reef fish: cruises near home, kicking now and then and resting between
/// kicks, and darts away from a snorkeller that comes inside ~1 m. What reads as
/// swimming is the body beating, faster and deeper on every kick.
public sealed class Fish
{
    private readonly ReefWorld reef;
    private readonly FishKind kind;
    private readonly Transform t;
    private readonly MeshRenderer renderer;
    private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    private readonly Vector3 home;
    private readonly float cruise;
    private readonly float phase;

    private Vector3 pos, vel, target;
    private float yaw, pitch, hover, kickTimer, beat, turnWay;
    private bool kicking;

    public Fish(ReefWorld reef, FishKind kind, Vector3 home, Random rng)
    {
        this.reef = reef;
        this.kind = kind;
        this.home = pos = home;
        // Slow cruising speed grows with body length; a 0.2 m fish cruises at 0.25 + 0.12 = 0.37
        // per second.
        cruise = 0.25f + kind.Length * 0.6f;
        // A random offset of roughly one full cycle, so neighbouring fish do not beat in step.
        phase = (float)rng.NextDouble() * 6.3f;
        var g = Mats.Show(kind.Mesh(), Mats.TwoSided, reef.Root, "Fish");
        t = g.transform;
        renderer = g.GetComponent<MeshRenderer>();
        yaw = rng.Next(2) * 180;
        // Either +1 or -1; Step uses it to choose which way round the fish turns when heading
        // left.
        turnWay = rng.Next(2) * 2 - 1;
        NewTarget(rng);
    }

    private void NewTarget(Random rng)
    {
        // R is in -0.5..0.5, so the target lies within ±3.5 of home in x, ±0.225 in y and ±0.6 in
        // z.
        float R() => (float)rng.NextDouble() - 0.5f;
        target = new Vector3(Mathf.Clamp(home.x + R() * 7f, reef.Left, reef.Right),
                             home.y + R() * 0.45f,
                             Mathf.Clamp(home.z + R() * 1.2f, -1f, 2.2f));
        // The target keeps 0.3 above the floor, while Step only holds the body 0.2 above it, so a
        // target is never below where the fish may go.
        float floor = reef.FloorAt(target.x, target.z) + 0.3f;
        target.y = Mathf.Clamp(target.y, floor, App.Ceiling(target.x, target.z, floor, reef.Top, Reach));
    }

    /// <summary>
    /// Vertical extent handed to App.Ceiling; for Length 0.2 and Depth 0.3 it is 0.2 × 0.3 + 0.02 =
    /// 0.08.
    /// </summary>
    private float Reach => kind.Length * (kind.Depth * 0.5f + 0.15f) + 0.02f;

    public void Step(float dt, IReadOnlyList<Vector3> divers, Random rng)
    {
        Vector3 want = Vector3.zero;
        float accel;

        // Starts huge, so with no divers the flee test below never passes.
        Vector3 near = Vector3.one * 999f;
        foreach (var d in divers)
            if ((pos - d).sqrMagnitude < near.sqrMagnitude) near = pos - d;

        if (near.magnitude < 0.9f + kind.Length)
        {
            hover = 0;
            near.Normalize();
            // A swimmer straight above, below or in front would push the fish mostly in y or z, so
            // x is forced to ±0.6 to make it dart sideways; this leaves the vector slightly longer
            // than one.
            if (Mathf.Abs(near.x) < 0.4f) near.x = (near.x < 0 ? -1 : 1) * 0.6f;
            want = near * cruise * 4f;
            target = pos + near * 1.5f;
            accel = 5f;
            kicking = true;
        }
        else if (hover > 0)
        {
            hover -= dt;
            accel = 0.6f;
            kicking = false;
            if (hover <= 0) NewTarget(rng);
        }
        else
        {
            Vector3 toTarget = target - pos;
            if (toTarget.magnitude < 0.12f)
            {
                // On arrival there is a 45% chance of resting 1.5 to 5 s; a new target is picked
                // either way.
                if (rng.NextDouble() < 0.45) hover = 1.5f + (float)rng.NextDouble() * 3.5f;
                NewTarget(rng);
                toTarget = target - pos;
            }
            want = toTarget.normalized * cruise;
            want.y *= 0.6f;
            kickTimer -= dt;
            if (kickTimer <= 0)
            {
                kicking = !kicking;
                // Kicks last 0.5 to 1.2 s and glides 0.4 to 1.4 s.
                kickTimer = kicking ? 0.5f + (float)rng.NextDouble() * 0.7f
                                    : 0.4f + (float)rng.NextDouble();
            }
            accel = kicking ? 2.2f : 0.35f;
        }

        // Closes a fraction of the gap each frame, capped at 1 so a long frame cannot overshoot;
        // at accel 5 and dt 0.02 it closes 10%.
        vel += (want - vel) * Mathf.Min(1, accel * dt);
        pos += vel * dt;
        var floor = reef.FloorAt(pos.x, pos.z) + 0.2f;
        pos.y = Mathf.Clamp(pos.y, floor, App.Ceiling(pos.x, pos.z, floor, reef.Top + 0.1f, Reach));
        pos.z = Mathf.Clamp(pos.z, -1.2f, 2.6f);

        // A fish pushed more than 1 m past either side gets a target clamped back inside the reef.
        if (pos.x < reef.Left - 1f || pos.x > reef.Right + 1f) NewTarget(rng);

        // Turn to face the way it's going, round one side or the other at random.
        if (Mathf.Abs(vel.x) > 0.05f)
        {
            // Heading left aims for +180 or -180, so MoveTowards swings round one side or the
            // other; the side is re-rolled only once the fish has settled facing right.
            float wantYaw = vel.x > 0 ? 0 : 180 * turnWay;
            yaw = Mathf.MoveTowards(yaw, wantYaw, dt * 260f);
            if (yaw == wantYaw && wantYaw == 0) turnWay = rng.Next(2) * 2 - 1;
        }
        // The +0.1 stops a fish with almost no sideways speed from snapping to steep pitch; (0,
        // 0.1) gives 45°, clamped to 25°.
        var wantPitch = Mathf.Clamp(Mathf.Atan2(vel.y, Mathf.Abs(vel.x) + 0.1f) * Mathf.Rad2Deg, -25f, 25f);
        pitch += (wantPitch - pitch) * Mathf.Min(1, dt * 3f);
        t.localPosition = pos;
        t.localRotation = Quaternion.Euler(0f, yaw, pitch);

        // The body beats so nothing reads as pasted on, with a deeper, faster beat on a kick.
        float moving = vel.magnitude;
        beat += dt * (kicking ? 9f + moving * 6f : hover > 0 ? 2f : 3.5f);
        // Reads the block first so values set elsewhere on this renderer are kept.
        renderer.GetPropertyBlock(block);
        block.SetFloat("_Length", kind.Length);
        block.SetVector("_Wave", new Vector4(kind.Length * (kicking ? 0.16f : 0.07f), 5f, 0f, beat + phase));
        renderer.SetPropertyBlock(block);
    }
}
