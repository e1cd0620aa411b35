/*
 * Describes a fish as plain data and builds its mesh: Reef and Anthias fill the fields for preset
 * kinds, and Mesh turns them into a vertex-coloured tube body plus flat fins and eyes through
 * Part. Results go into a static dictionary, so kinds with the same key share one Mesh. The body
 * runs along x from -0.37 × Length at the tail to 0.5 × Length at the nose, with its height from
 * Depth and its thickness from Width.
 */
using System.Collections.Generic;
using UnityEngine;

// What a fish looks like, as data: silhouette, size, palette. One gradient body
// mesh built from these is the reef's whole fish fauna (shared and cached per
// shape) and the practice reef borrows the same shapes for its three.
public sealed class FishKind
{
  public float Length;
  public Color Back, Belly, Fin;
  public float Depth = 0.22f;
  public float Width = 0.36f;
  public Color? Band;                 // body markings, cross-wise
  public Color? BandEdge;
  /// <summary>
  /// Band centres as fractions of Length from the body's origin; an empty array paints no bands.
  /// </summary>
  public float[] BandsAt = new float[0];

  // One of five reef types, by kind.
  public static FishKind Reef(int kind, float length)
  {
    // Kinds 2 and 3 are scaled to 0.7 and 0.6 of length; a negative kind gives a negative
    // remainder and falls to the default case.
    switch (kind % 5)
    {
      case 0: return new FishKind { Length = length, Back = Part.Hex("#1E4FB4"), Belly = Part.Hex("#3D7FD8"), Fin = Part.Hex("#F2C230"), Depth = 0.34f };
      case 1: return new FishKind { Length = length, Back = Part.Hex("#F0CC2E"), Belly = Part.Hex("#F8E27A"), Fin = Part.Hex("#E8BE24"), Depth = 0.44f, Width = 0.25f };
      case 2: return new FishKind { Length = length * 0.7f, Back = Part.Hex("#F0741C"), Belly = Part.Hex("#F79A4E"), Fin = Part.Hex("#E0661A"), Depth = 0.32f, Band = Part.Hex("#FAF6F0"), BandEdge = Part.Hex("#1A1410"), BandsAt = new[] { 0.24f, -0.02f, -0.27f } };
      case 3: return new FishKind { Length = length * 0.6f, Back = Part.Hex("#34A8C0"), Belly = Part.Hex("#9ADFE6"), Fin = Part.Hex("#4AB8C8"), Depth = 0.3f };
      default: return new FishKind { Length = length, Back = Part.Hex("#F2E6BE"), Belly = Part.Hex("#FFF6DA"), Fin = Part.Hex("#F2C230"), Depth = 0.5f, Width = 0.22f, Band = Part.Hex("#2E2A26"), BandsAt = new[] { 0.33f } };
    }
  }

  // The practice reef's three shades.
  public static FishKind Anthias(float length, int shade)
  {
    return new FishKind
    {
      Length = length, Depth = 0.28f, Width = 0.3f,
      Back = shade == 0 ? Part.Hex("#F7782A") : shade == 1 ? Part.Hex("#F25A8A") : Part.Hex("#FFB04A"),
      Belly = Part.Hex("#FFC890"),
      Fin = shade == 1 ? Part.Hex("#E04070") : Part.Hex("#F06020"),
    };
  }

  /// <summary>
  /// Shared by every instance and never emptied, so each distinct key keeps its Mesh for the app's
  /// lifetime.
  /// </summary>
  static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

  public Mesh Mesh()
  {
    float L = Length, H = L * Depth;
    // Sine-swell outline: slender round snout, widest just ahead of the middle,
    // tiny flat end.
    float Outline(float x) { float u = Mathf.Clamp01((x / L - -0.37f) / 0.87f); return H * (Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(u, 1.15f)), 0.75f) + 0.16f * Mathf.Pow(1 - u, 4f)); }
    // Only Length to two decimals, Depth, Back and Band go into the key, so kinds matching on
    // these get the same cached mesh.
    string key = string.Format("{0:0.00}{1}{2}{3}", Length, Depth, Back, Band);
    Mesh cached;
    if (meshes.TryGetValue(key, out cached)) return cached;
    var b = new Part();
    // Ring-by-ring tube along the body: pale belly shading into the back, with
    // the band markings painted over it.
    const int rings = 16, cols = 12;
    // 17 rings of 13 vertices each; column 12 repeats angle 0, giving the seam its own vertices.
    for (int ix = 0; ix <= rings; ix++)
    {
      float x = Mathf.Lerp(-0.37f * L, 0.5f * L, ix / (float)rings);
      // The 0.002 floor keeps zero-height rings from collapsing to a point.
      float hh = Mathf.Max(Outline(x), 0.002f);
      for (int j = 0; j <= cols; j++)
      {
        float a = 2 * Mathf.PI * j / cols;
        // The upper half is 5% taller than the lower, and z is scaled by Width for flatter sides.
        float y = Mathf.Cos(a) * hh * (Mathf.Cos(a) > 0 ? 1.05f : 0.95f), z = Mathf.Sin(a) * hh * Width;
        // Top (cos 1) gives 1.6 / 1.4, clamped to full Back; at cos -0.6 or below the blend is 0,
        // pure Belly.
        Color c = Color.Lerp(Belly, Back, Mathf.SmoothStep(0, 1, (Mathf.Cos(a) + 0.6f) / 1.4f));
        foreach (float p in BandsAt)
        {
          // A band covers 0.045 of Length either side of its centre, with the BandEdge colour out
          // to 0.06; later bands overwrite earlier ones.
          float dist = Mathf.Abs(x / L - p);
          if (Band is Color bc && dist < 0.045f) c = bc;
          else if (BandEdge is Color ec && dist < 0.06f) c = ec;
        }
        b.V.Add(new Vector3(x, y, z));
        b.N.Add(new Vector3(0, Mathf.Cos(a), Mathf.Sin(a)).normalized);
        b.C.Add(c);
        b.UV.Add(Vector2.zero);
      }
    }
    for (int ix = 0; ix < rings; ix++)
      for (int j = 0; j < cols; j++)
      {
        // i is a vertex and r the same column on the next ring; each quad becomes two triangles.
        int i = ix * (cols + 1) + j, r = i + cols + 1;
        b.T.AddRange(new[] { i, r, i + 1, i + 1, r, r + 1 });
      }
    Color fin = Fin;
    // Tail fin behind the body, then fins above and below it, all in the single Fin colour.
    b.Add(Part.Flat(new[] { new Vector2(-0.34f * L, -0.1f * H), new Vector2(-0.6f * L, -1.05f * H), new Vector2(-0.5f * L, 0), new Vector2(-0.6f * L, 1.05f * H), new Vector2(-0.34f * L, 0.1f * H) }, q => fin));
    b.Add(Part.Flat(new[] { new Vector2(0.22f * L, 0.85f * H), new Vector2(0 * L, 1.45f * H), new Vector2(-0.3f * L, 0.55f * H), new Vector2(-0.25f * L, 0.3f * H) }, q => fin));
    b.Add(Part.Flat(new[] { new Vector2(0 * L, -0.8f * H), new Vector2(-0.12f * L, -1.25f * H), new Vector2(-0.28f * L, -0.45f * H) }, q => fin));
    for (int s = -1; s <= 1; s += 2)
    {
      var st = Part.Flat(new[] { new Vector2(0, 0), new Vector2(-0.14f * L, -0.25f * H), new Vector2(-0.12f * L, 0.15f * H) }, q => fin);
      // Side fins are mirrored to ±z and angled 25 degrees outward; each side then gets an eye
      // white and a slightly larger-offset pupil.
      b.Add(st, Matrix4x4.TRS(new Vector3(0.2f * L, -0.2f * H, s * Width * H * 0.9f), Quaternion.Euler(0, s * 25, 0), Vector3.one));
      float oz = s * Width * Outline(0.36f * L) * 0.8f;
      b.Add(Part.Ellipsoid(Vector3.one * 0.055f * L, Part.Hex("#F4F0E0"), 7, 5), Matrix4x4.Translate(new Vector3(0.36f * L, 0.18f * H, oz)));
      b.Add(Part.Ellipsoid(Vector3.one * 0.035f * L, Part.Hex("#101418"), 7, 5), Matrix4x4.Translate(new Vector3(0.38f * L, 0.18f * H, oz * 1.12f)));
    }
    // Stored under the key, so later calls with a matching key return this same Mesh.
    cached = b.ToMesh("fish");
    meshes[key] = cached;
    return cached;
  }
}
