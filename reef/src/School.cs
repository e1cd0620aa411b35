/*
 * Keeps a school of anthias orbiting a shared middle point above one of the reef's sights. The
 * constructor builds every member with its own orbit and works out how far the school reaches
 * above and below the middle; Step uses those extents to keep the middle clear of floor and
 * ceiling. Each Step moves the goal away from a close swimmer or to a new wander spot, eases the
 * middle toward it, and places every member on its ellipse.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

/// A school of anthias hovering over one of the reef's sights and moving off when a
/// snorkeller comes close. Each member circles the school's middle on its own orbit.
public sealed class School
{
    private readonly ReefWorld reef;
    private readonly Vector3 home;
    /// <summary>
    /// Per member: radius is the orbit's half-width in x and depth its half-depth in z, bob the
    /// bob's height, spin the angular rate with its sign as direction, start the start angle, height a
    /// fixed offset from the middle.
    /// </summary>
    private readonly List<(Transform t, float radius, float bob, float depth, float spin, float start, float height)> members = new();
    /// <summary>
    /// Highest a member gets above the middle plus 0.06; height 0.1 with bob 0.3 gives 0.46.
    /// </summary>
    private readonly float reach;
    /// <summary>
    /// Deepest a member gets below the middle plus 0.06; the same member gives 0.3 - 0.1 + 0.06 =
    /// 0.26.
    /// </summary>
    private readonly float below;
    private Vector3 middle, goal;
    private float wait;

    public School(ReefWorld reef, Random rng, float lift = 0f)
    {
        this.reef = reef;
        // Settle above one of the sights picked at random; a lifted school is twice the size.
        var spot = reef.Sights.Count > 0
            ? reef.Sights[rng.Next(reef.Sights.Count)].At
            : new Vector3(0f, 0f, 1f);
        home = middle = goal = spot + Vector3.up * (0.3f + lift);
        // 18 to 31 fish, doubled for a lifted school.
        var count = (18 + rng.Next(14)) * (lift > 0 ? 2 : 1);
        float N() => (float)rng.NextDouble();
        for (int i = 0; i < count; i++)
        {
            float length = 0.14f + N() * 0.05f;
            // The second argument repeats the pattern 2, 0, 0, 1, 2, 0, 1, 0, 2, 1, 0, 0 for i = 0
            // to 11.
            var kind = FishKind.Anthias(length, i % 4 == 0 ? 2 : i % 3 == 0 ? 1 : 0);
            var g = Mats.Show(kind.Mesh(), Mats.TwoSided, reef.Root, "Anthias");
            var block = new MaterialPropertyBlock();
            block.SetFloat("_Length", kind.Length);
            // Set once here, since Step only moves the transforms and never touches the blocks
            // again.
            block.SetVector("_Wave", new Vector4(kind.Length * 0.15f, 5f, 14f, N() * 6f));
            g.GetComponent<MeshRenderer>().SetPropertyBlock(block);
            members.Add((g.transform, 0.35f + N() * 0.8f, 0.12f + N() * 0.35f, 0.2f + N() * 0.5f,
                        (0.4f + N() * 0.6f) * (rng.Next(2) * 2 - 1), N() * 6.3f,
                        (N() - 0.5f) * 0.35f));
            reach = Mathf.Max(reach, members[^1].height + members[^1].bob + 0.06f);
            below = Mathf.Max(below, members[^1].bob - members[^1].height + 0.06f);
        }
    }

    public void Step(float dt, float t, IReadOnlyList<Vector3> divers)
    {
        Vector3? threat = null;
        // Keeps the last diver in the list within 1.6 m, not necessarily the nearest.
        foreach (var d in divers)
            if ((d - middle).magnitude < 1.6f) threat = d;

        if (threat != null)
        {
            var away = (middle - threat.Value).normalized;
            // Flees only in x and y; the z of the goal stays the middle's, and vertical flight is
            // halved.
            goal = middle + new Vector3(away.x, away.y * 0.5f, 0f) * 1.4f;
            // Holding wait at 2 s means the school settles a while after the threat goes before
            // wandering again.
            wait = 2f;
        }
        else if ((wait -= dt) <= 0)
        {
            // Wandering draws from UnityEngine.Random, not from the System.Random passed to the
            // constructor.
            goal = home + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), UnityEngine.Random.Range(-0.2f, 0.2f),
                                      UnityEngine.Random.Range(-0.3f, 0.3f));
            wait = UnityEngine.Random.Range(4f, 9f);
        }
        goal.x = Mathf.Clamp(goal.x, reef.Left + 0.5f, reef.Right - 0.5f);
        var floor = reef.FloorAt(goal.x, goal.z) + 0.05f + below;
        goal.y = Mathf.Clamp(goal.y, floor, App.Ceiling(goal.x, goal.z, floor, reef.Top, reach));
        // Also pulls the current middle out of floor and ceiling each frame; the Max comes last,
        // so the floor limit wins if the two cross.
        middle.y = Mathf.Max(Mathf.Min(middle.y, App.Ceiling(middle.x, middle.z, floor, middle.y, reach)),
                             reef.FloorAt(middle.x, middle.z) + 0.05f + below);
        middle += (goal - middle) * Mathf.Min(1, dt * 0.6f);

        foreach (var (m, radius, bob, depth, spin, start, height) in members)
        {
            float o = t * spin + start;
            // x and z trace an ellipse with half-widths radius and depth, while y bobs at 1.3
            // times the orbit rate.
            m.localPosition = middle + new Vector3(Mathf.Cos(o) * radius,
                                height + Mathf.Sin(o * 1.3f) * bob, Mathf.Sin(o) * depth);
            // Tangent to the orbit, so each member points the way it is swimming.
            var dir = new Vector3(-Mathf.Sin(o) * radius, 0f, Mathf.Cos(o) * depth) *
                      Mathf.Sign(spin);
            // LookRotation puts +z along the tangent and the extra -90° yaw brings the mesh's +x
            // there instead, the way Fish faces at yaw 0; the tangent is never zero because radius
            // and depth are both positive.
            m.localRotation = Quaternion.LookRotation(dir) * Quaternion.Euler(0, -90, 0);
        }
    }
}
