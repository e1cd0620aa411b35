/*
 * The divers' air: Breath lets out a cloud of bubbles at a mouth, Drift one loose bubble, and Step
 * lets every bubble rise, wobble and grow a little, and takes it away once it reaches the
 * surface at the reef's top.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class Bubbles
{
    readonly ReefWorld reef;
    readonly System.Random rng;
    readonly Mesh mesh = Part.Ellipsoid(Vector3.one * 0.5f, Color.white, 8, 5).ToMesh("bubble");
    readonly List<(Transform t, float speed, float size, float phase)> live = new();

    public Bubbles(ReefWorld reef, System.Random rng) { this.reef = reef; this.rng = rng; }

    float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

    /// One exhale: a few bubbles of mixed sizes, close together.
    public void Breath(Vector3 at)
    {
        for (int i = 0, n = 5 + rng.Next(4); i < n; i++)
            Add(at + new Vector3(R(-0.03f, 0.03f), R(0f, 0.05f), R(-0.03f, 0.03f)), R(0.012f, 0.03f));
    }

    /// One small bubble on its own.
    public void Drift(Vector3 at) => Add(at, R(0.008f, 0.016f));

    void Add(Vector3 at, float size)
    {
        var t = Mats.Show(mesh, Mats.Bubble, reef.Root, "Bubble").transform;
        t.localPosition = at;
        t.localScale = Vector3.one * size;
        // Bigger bubbles rise faster.
        live.Add((t, 0.25f + size * 12f, size, R(0f, 6.3f)));
    }

    public void Step(float dt, float t)
    {
        float surface = reef.Height / 2f;
        for (int i = live.Count - 1; i >= 0; i--)
        {
            var b = live[i];
            var p = b.t.localPosition + new Vector3(Mathf.Sin(t * 5f + b.phase) * 0.02f * dt, b.speed * dt, 0);
            if (p.y >= surface)
            {
                Object.Destroy(b.t.gameObject);
                live.RemoveAt(i);
                continue;
            }
            b.t.localPosition = p;
            // Air swells as the water above it thins.
            b.t.localScale = Vector3.one * b.size * (1f + Mathf.Clamp01((p.y + surface) / (2f * surface)) * 0.3f);
        }
    }
}
