/*
 * Builds the scene's materials from two custom shaders, choosing a variant by shader keyword and
 * setting blend factors, culling and render queue. Shared materials are built on first access and
 * cached in static fields. Light(false), Surface and Fish return a new material on every call.
 * Show attaches a mesh and material to a new child object with shadows off.
 */
using UnityEngine;
using UnityEngine.Rendering;

public static class Mats
{
    /// <summary>
    /// Each cache stays null until its property is first read; ??= then builds it and stores it
    /// once.
    /// </summary>
    static Material soft, softTwoSided, glass, bubble, light;

    // Additive glow; its colour starts fully transparent.
    static Material glow;

    public static Material Glow => glow ??= New("Reef/Clear", m => {
        m.EnableKeyword("_KIND_GLOW");
        // With SrcAlpha×One blending a zero alpha adds nothing, so the glow stays invisible until
        // a caller raises the colour's alpha.
        m.SetFloat("_Src", (float)BlendMode.SrcAlpha); m.SetFloat("_Dst", (float)BlendMode.One);
        m.color = new Color(1f, 1f, 0.95f, 0f);
    });

    public static Material Soft => soft ??= New("Reef/Soft", m => m.SetFloat("_Cull", (float)CullMode.Back));
    public static Material TwoSided => softTwoSided ??= New("Reef/Soft", m => m.SetFloat("_Cull", (float)CullMode.Off));
    public static Material Glass => glass ??= New("Reef/Clear", m => {
        m.EnableKeyword("_KIND_GLASS");
        m.color = new Color(0.72f, 0.92f, 0.98f, 0.28f);
    });
    public static Material Bubble => bubble ??= New("Reef/Clear", m => {
        m.EnableKeyword("_KIND_BUBBLE");
        m.color = new Color(0.90f, 0.98f, 1f, 0.85f);
    });

    // Beams of light. The additive material is shared; the other one is
    // made anew on every call, drawn early and written over what is there.
    public static Material Light(bool additive) => additive
        ? light ??= New("Reef/Clear", m => {
            m.EnableKeyword("_KIND_LIGHT");
            m.SetFloat("_Src", (float)BlendMode.SrcAlpha); m.SetFloat("_Dst", (float)BlendMode.One);
            // Queue 2900 draws just before Unity's default transparent queue of 3000.
            m.renderQueue = 2900;
        })
        : New("Reef/Clear", m => {
            m.EnableKeyword("_KIND_LIGHT");
            m.SetFloat("_Src", (float)BlendMode.One); m.SetFloat("_Dst", (float)BlendMode.Zero);
            // One×Zero ignores the destination colour entirely, and queue 1000 is Unity's
            // Background queue.
            m.renderQueue = 1000;
            m.color = Color.white;
        });

    // The water's surface; tank mode and aspect are handed to the shader.
    public static Material Surface(bool tank, float aspect) => New("Reef/Clear", m => {
        m.EnableKeyword("_KIND_SURFACE");
        m.SetFloat("_Tank", tank ? 1f : 0f); m.SetFloat("_Aspect", aspect);
        // Queue 3100 draws after the default transparent queue, and One×OneMinusSrcAlpha blending
        // expects premultiplied colour.
        m.renderQueue = 3100;
        m.SetFloat("_Src", (float)BlendMode.One); m.SetFloat("_Dst", (float)BlendMode.OneMinusSrcAlpha);
    });

    // Each fish gets its own copy of the two-sided material, carrying its
    // length and the phase of its swimming wave.
    public static Material Fish(float length, float phase)
    {
        Material m = new Material(TwoSided);
        m.SetFloat("_Length", length);
        // Only the first component scales with length, so length 2 gives 0.24; the last component
        // carries the phase.
        m.SetVector("_Wave", new Vector4(length * .12f, 5f, 9f, phase));
        return m;
    }

    static Material New(string shader, System.Action<Material> set)
    {
        Shader s = Shader.Find(shader);
        if (s == null) Debug.LogError("Missing shader " + shader);
        Material m = new Material(s);
        set(m);
        return m;
    }

    public static GameObject Show(Mesh mesh, Material mat, Transform parent, string name = "shape")
    {
        GameObject go = new GameObject(name);
        // worldPositionStays false keeps the new object at its parent's origin instead of
        // preserving a world position.
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
        return go;
    }
}
