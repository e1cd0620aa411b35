/*
 * Builds triangle meshes as plain lists of positions, normals, colours, UVs and indices held in a
 * Part. Static builders produce ellipsoids, superellipsoids, tubes, flat fans and ribbons. Add
 * merges one part into another under a matrix, Sway and Tint rewrite per-vertex UVs and colours,
 * and ToMesh uploads the result. Curve and Taper make the point and radius lists that Tube and
 * Ribbon take.
 */
using System.Collections.Generic;
using UnityEngine;

// ═══════════════════════════════════════════════════════════════════════
// Geometry as data
//
// A Part is a list of triangles with position, normal, colour and UV per
// vertex. Parts are stacked into larger shapes and turned into a Mesh.
// ═══════════════════════════════════════════════════════════════════════

public sealed class Part
{
    /// <summary>
    /// V, N, C and UV run in parallel with one entry per vertex, so every vertex must go into all
    /// four; T holds vertex indices in groups of three.
    /// </summary>
    public readonly List<Vector3> V = new(), N = new();
    public readonly List<Color> C = new();
    public readonly List<Vector2> UV = new();
    public readonly List<int> T = new();

    void Vert(Vector3 v, Vector3 n, Color c) { V.Add(v); N.Add(n); C.Add(c); UV.Add(Vector2.zero); }

    // Layers another part in under a transform.
    public Part Add(Part p, Matrix4x4? m = null)
    {
        // Incoming indices are shifted by the current vertex count, so a part added after 10
        // existing vertices has its index 0 become 10.
        int o = V.Count;
        Matrix4x4 x = m ?? Matrix4x4.identity;
        for (int i = 0; i < p.V.Count; i++)
        {
            V.Add(x.MultiplyPoint3x4(p.V[i]));
            N.Add(x.MultiplyVector(p.N[i]).normalized);
        }
        C.AddRange(p.C); UV.AddRange(p.UV);
        foreach (int t in p.T) T.Add(t + o);
        return this;
    }

    public Part Sway(float baseY, float topY, float amount, float phase)
    {
        for (int i = 0; i < V.Count; i++)
        {
            // h is the height between baseY and topY, clamped to 0–1, and the Max keeps the
            // divisor positive when topY is not above baseY. With baseY 0 and topY 2, a vertex at
            // y 1 gets h 0.5 and a UV x of amount × 0.25.
            float h = Mathf.Clamp01((V[i].y - baseY) / Mathf.Max(.001f, topY - baseY));
            UV[i] = new Vector2(amount * h * h, phase);
        }
        return this;
    }

    public Part Tint(System.Func<Vector3, Color, Color> f)
    {
        for (int i = 0; i < V.Count; i++) C[i] = f(V[i], C[i]);
        return this;
    }

    public Mesh ToMesh(string name = "part")
    {
        var m = new Mesh { name = name };
        // 16-bit indices reach only 65535, so larger parts switch to 32-bit indices.
        if (V.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.SetVertices(V); m.SetNormals(N); m.SetColors(C); m.SetUVs(0, UV);
        m.SetTriangles(T, 0, true);
        m.RecalculateBounds();
        return m;
    }

    public static Part Ellipsoid(Vector3 r, Color top, Color bottom, int lon = 14, int lat = 9)
    {
        Part p = new();
        // Rings run from the top pole (th 0, y +1) down to the bottom, each with lon+1 vertices
        // because the seam is duplicated. The defaults give 10 rings of 15, which is 150 vertices
        // and 252 triangles.
        for (int j = 0; j <= lat; j++)
        {
            float th = Mathf.PI * j / lat;
            for (int i = 0; i <= lon; i++)
            {
                float ph = Mathf.PI * 2 * i / lon;
                Vector3 u = new(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                Vector3 v = Vector3.Scale(u, r);
                // Dividing the unit-sphere direction by the radii gives the surface gradient,
                // which is the correct normal once the sphere is stretched.
                Vector3 n = new Vector3(u.x / r.x, u.y / r.y, u.z / r.z).normalized;
                p.Vert(v, n, Color.Lerp(bottom, top, (u.y + 1) / 2));
            }
        }
        for (int j = 0; j < lat; j++) for (int i = 0; i < lon; i++)
        {
            // b is the same column one ring further down, and each grid cell becomes two
            // triangles.
            int a = j * (lon + 1) + i, b = a + lon + 1;
            p.T.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
        }
        return p;
    }

    public static Part Ellipsoid(Vector3 r, Color c, int lon = 14, int lat = 9) => Ellipsoid(r, c, c, lon, lat);

    // Superellipsoid — the exponents pull each side toward flat.
    // Each triangle is wound to face outward, and a vertex's normal is the
    // sum of the faces around it; a vertex with none points away from the
    // centre.
    public static Part Rounded(
        Vector3 r, float round, float depthRound,
        Color top, Color bottom, int lon = 28, int lat = 8)
    {
        Part p = new();
        for (int j = 0; j <= lat; j++)
        {
            // th runs from −π/2 to π/2 and drives the x axis, so this shape's poles lie along x
            // and each ring lies in the YZ plane.
            float th = -Mathf.PI / 2 + Mathf.PI * j / lat;
            for (int i = 0; i <= lon; i++)
            {
                float ph = Mathf.PI * 2 * i / lon;
                // SignedPow raises a value to a power but keeps its sign. An exponent of 1 gives an
                // ellipsoid, and exponents below 1 push points out toward box corners, since
                // SignedPow(0.5, 0.5) ≈ 0.71.
                float w = SignedPow(Mathf.Cos(th), depthRound);
                Vector3 v = new(r.x * SignedPow(Mathf.Sin(th), depthRound), r.y * w * SignedPow(Mathf.Sin(ph), round), r.z * w * SignedPow(Mathf.Cos(ph), round));
                p.Vert(v, Vector3.zero, Color.Lerp(bottom, top, (v.y / r.y + 1) / 2));
            }
        }
        for (int j = 0; j < lat; j++) for (int i = 0; i < lon; i++)
        {
            int a = j * (lon + 1) + i, b = a + lon + 1;
            p.T.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
        }
        for (int i = 0; i < p.T.Count; i += 3)
        {
            Vector3 a = p.V[p.T[i]], b = p.V[p.T[i + 1]], c = p.V[p.T[i + 2]];
            Vector3 n = Vector3.Cross(b - a, c - a);
            // a + b + c is three times the triangle's centre. A negative dot product means the
            // face points toward the origin, so two indices swap and the normal flips.
            if (Vector3.Dot(n, a + b + c) < 0) { (p.T[i + 1], p.T[i + 2]) = (p.T[i + 2], p.T[i + 1]); n = -n; }
            // The unnormalised cross product is summed, so larger faces weigh more in each
            // vertex's normal.
            for (int k = 0; k < 3; k++) p.N[p.T[i + k]] += n;
        }
        for (int i = 0; i < p.N.Count; i++) p.N[i] = p.N[i] == Vector3.zero ? p.V[i].normalized : p.N[i].normalized;
        return p;
    }
    internal static float SignedPow(float v, float e) => Mathf.Sign(v) * Mathf.Pow(Mathf.Abs(v), e);

    // ── Tubes ───────────────────────────────────────────────────────────
    // A ring of `sides` vertices at every point, each vertex with its own
    // outward normal, and round caps at both ends when asked for.

    public static Part Tube(
        IList<Vector3> pts, IList<float> radii, Color c, int sides = 8, bool caps = true)
    {
        Part p = new();
        int n = pts.Count;
        Vector3 hint = Vector3.zero;
        for (int i = 0; i < n; i++)
        {
            Vector3 ax = (pts[Mathf.Min(i + 1, n - 1)] - pts[Mathf.Max(i - 1, 0)]).normalized;
            // Ring orientation: each ring's reference follows from the last.
            if (ax == Vector3.zero) ax = Vector3.up;
            // The first ring crosses the axis with up, or with right when the axis is near
            // vertical. Each later ring projects the previous reference onto its own plane, so the
            // rings stay aligned instead of twisting.
            Vector3 u = i == 0
                ? Vector3.Cross(ax, Mathf.Abs(ax.y) < .9f ? Vector3.up : Vector3.right).normalized
                : Vector3.ProjectOnPlane(hint, ax).normalized;
            // The projection is zero when the axis turns onto the previous reference, and crossing
            // with forward then gives a fallback.
            if (u == Vector3.zero) u = Vector3.Cross(ax, Vector3.forward).normalized;
            hint = u;
            Vector3 v = Vector3.Cross(u, ax);
            for (int k = 0; k <= sides; k++)
            {
                float a = Mathf.PI * 2 * k / sides;
                Vector3 d = u * Mathf.Cos(a) + v * Mathf.Sin(a);
                p.Vert(pts[i] + d * radii[i], d, c);
            }
        }
        for (int i = 0; i < n - 1; i++) for (int k = 0; k < sides; k++)
        {
            int a = i * (sides + 1) + k, b = a + sides + 1;
            p.T.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
        }
        if (caps)
        {
            // The caps are low-poly spheres at the end points with the end radii, and they cover
            // the open ring ends.
            p.Add(Ellipsoid(Vector3.one * radii[0], c, 8, 5), Matrix4x4.Translate(pts[0]));
            p.Add(Ellipsoid(Vector3.one * radii[n - 1], c, 8, 5), Matrix4x4.Translate(pts[n - 1]));
        }
        return p;
    }

    public static Part Rod(Vector3 a, Vector3 b, float r, Color c, int sides = 8, bool caps = true)
        => Tube(new[] { a, b }, new[] { r, r }, c, sides, caps);

    // ── Flat sheets ─────────────────────────────────────────────────────
    // Any closed outline in the XY plane fans from its centroid; `color`
    // is sampled per vertex.
    public static Part Flat(IList<Vector2> outline, System.Func<Vector2, Color> color)
    {
        Part p = new();
        Vector2 centre = Vector2.zero;
        foreach (Vector2 o in outline) centre += o;
        // The centre is the average of the outline points, not the area centroid. The fan only
        // covers the shape correctly when every outline point is visible from it.
        centre /= outline.Count;
        p.Vert(centre, Vector3.back, color(centre));
        foreach (Vector2 o in outline) p.Vert(o, Vector3.back, color(o));
        for (int i = 0; i < outline.Count; i++)
            p.T.AddRange(new[] { 0, 1 + i, 1 + (i + 1) % outline.Count });
        return p;
    }

    // A flat strip along a path, `widths` across at each point, facing
    // the viewer.
    public static Part Ribbon(IList<Vector3> pts, IList<float> widths, Color c)
    {
        Part p = new();
        for (int i = 0; i < pts.Count; i++)
        {
            Vector3 t = pts[Mathf.Min(i + 1, pts.Count - 1)] - pts[Mathf.Max(i - 1, 0)];
            Vector3 side = Vector3.Cross(t.normalized, Vector3.forward);
            // widths gives the full width, so a width of 0.4 puts each edge 0.2 from the path.
            Vector3 d = side.normalized * widths[i] / 2;
            p.Vert(pts[i] - d, Vector3.back, c);
            p.Vert(pts[i] + d, Vector3.back, c);
        }
        for (int i = 0; i < pts.Count - 1; i++)
        {
            int a = i * 2;
            p.T.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
        }
        return p;
    }

    // Quadratic Bézier from a to b, bent toward c.
    public static List<Vector3> Curve(Vector3 a, Vector3 c, Vector3 b, int steps = 6)
    {
        var q = new List<Vector3>();
        for (int i = 0; i <= steps; i++)
        {
            float t = (float)i / steps;
            // With steps 6 this yields 7 points including both ends, and at t 0.5 the point is
            // 0.25a + 0.5c + 0.25b.
            q.Add((1 - t) * (1 - t) * a + 2 * (1 - t) * t * c + t * t * b);
        }
        return q;
    }

    public static float[] Taper(int n, float from, float to)
    {
        float[] r = new float[n];
        // Both ends are included, so Taper(3, 1, 0) gives 1, 0.5, 0; with n 1 only from is
        // returned.
        for (int i = 0; i < n; i++) r[i] = Mathf.Lerp(from, to, n == 1 ? 0 : (float)i / (n - 1));
        return r;
    }

    // ── Colour, authored ────────────────────────────────────────────────
    public static Color Hex(string hex)
        => ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.magenta;
}
