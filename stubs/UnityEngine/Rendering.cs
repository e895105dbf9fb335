// Stand-in for the Unity engine API: meshes, materials, textures, sprites, renderers, LODs, colliders, rigidbody.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

public sealed class Mesh : Object
{
    Vector3[] verts = new Vector3[0], norms = new Vector3[0];
    readonly Vector2[][] uvs = new Vector2[8][];
    readonly List<int[]> subs = new List<int[]> { new int[0] };
    public Bounds bounds { get; set; }

    public void SetVertices(List<Vector3> v) => verts = v.ToArray();
    public void SetNormals(List<Vector3> n) => norms = n.ToArray();
    public void SetUVs(int channel, List<Vector2> uv) => uvs[channel] = uv.ToArray();
    public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) => SetTriangles(t.ToArray(), submesh, calculateBounds);
    public void SetTriangles(int[] t, int submesh, bool calculateBounds = true)
    {
        t = t ?? new int[0];
        if (t.Length % 3 != 0 || Array.Exists(t, i => i < 0 || i >= verts.Length))
        { Console.Error.WriteLine("Mesh.SetTriangles: indices are not triangles or reference out-of-bounds vertices."); return; }
        while (subs.Count <= submesh) subs.Add(new int[0]);
        subs[submesh] = (int[])t.Clone();
        if (calculateBounds) RecalculateBounds();
    }
    public void RecalculateBounds()
    {
        if (verts.Length == 0) { bounds = default; return; }
        Vector3 lo = verts[0], hi = verts[0];
        foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
        var b = new Bounds(); b.SetMinMax(lo, hi); bounds = b;
    }
    public void RecalculateNormals()
    {
        var n = new Vector3[verts.Length];
        foreach (var s in subs)
            for (int i = 0; i + 2 < s.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
            }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
        norms = n;
    }
}

public class MeshFilter : Component
{
    [SerializeField] Mesh m_Mesh;
    public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
}

public class Renderer : Component
{
    [SerializeField] Material[] m_Materials = new Material[0];
    [field: SerializeField] public bool enabled { get; set; } = true;
    [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public Material sharedMaterial
    {
        get => m_Materials.Length > 0 ? m_Materials[0] : null;
        set { var m = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1]; m[0] = value; m_Materials = m; }
    }
}

public class MeshRenderer : Renderer { }

public sealed class Shader : Object
{
    static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
    static readonly string[] standard = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap",
        "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap",
        "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap" };
    internal readonly HashSet<string> properties;
    Shader(string name, string[] props) { objName = name; properties = new HashSet<string>(props); }
    /// <summary>
    /// Any non-null name yields a shader here, built once and cached, and only "Standard" gets the
    /// longer property list. Unity's Shader.Find returns null for a shader it cannot find.
    /// </summary>
    public static Shader Find(string name)
    {
        if (name == null) return null;
        if (!known.TryGetValue(name, out var s) || s == null)
            known[name] = s = new Shader(name, name == "Standard" ? standard : new[] { "_Color", "_MainTex" });
        return s;
    }
}

public class Material : Object
{
    readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
    readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
    readonly Dictionary<string, float> floats = new Dictionary<string, float>();
    HashSet<string> keywords = new HashSet<string>();

    public Material(Shader shader) { this.shader = shader; if (HasProperty("_Color")) colors["_Color"] = Color.white; }
    public Material(Material source)
    {
        shader = source.shader; objName = source.objName; hideFlags = source.hideFlags;
        textures = new Dictionary<string, Texture>(source.textures);
        colors = new Dictionary<string, Color>(source.colors);
        floats = new Dictionary<string, float>(source.floats);
        keywords = new HashSet<string>(source.keywords);
        mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset;
    }
    public Shader shader { get; set; }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Vector2 mainTextureScale { get; set; } = Vector2.one;
    public Vector2 mainTextureOffset { get; set; }
    /// <summary>
    /// HasProperty is also true here for any name already set on this material. In Unity it checks
    /// only the material's shader.
    /// </summary>
    public bool HasProperty(string name) =>
        (shader != null && shader.properties.Contains(name)) || textures.ContainsKey(name) || colors.ContainsKey(name) || floats.ContainsKey(name);
    public void SetTexture(string name, Texture value) => textures[name] = value;
    public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
    public void SetColor(string name, Color value) => colors[name] = value;
    public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
    public void SetFloat(string name, float value) => floats[name] = value;
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);
}

public class Texture : Object
{
    internal int w, h;
    public int width => w;
    public int height => h;
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;
    public virtual int mipmapCount => 1;
}

public sealed class Texture2D : Texture
{
    Color32[] pixels;
    bool mips, readable = true;
    public TextureFormat format { get; private set; }
    public override int mipmapCount => mips ? (int)Math.Floor(Math.Log2(Math.Max(w, h))) + 1 : 1;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Reinitialize(width, height, textureFormat, mipChain);
    public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mips);
    public bool Reinitialize(int width, int height, TextureFormat textureFormat, bool hasMipMap)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
        w = width; h = height; format = textureFormat; mips = hasMipMap;
        pixels = new Color32[w * h];
        return true;
    }

    void Readable() { if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable."); }
    Color32 Store(Color32 c) { if (format == TextureFormat.RGB24) c.a = 255; return c; }
    static int Wrap(int v, int n) => Math.Clamp(v, 0, n - 1);

    /// <summary>
    /// Out-of-range coordinates are always clamped here, whatever wrapMode holds. Unity's GetPixel
    /// clamps or repeats them according to the texture's wrap mode.
    /// </summary>
    public Color GetPixel(int x, int y) { Readable(); return pixels[Wrap(y, h) * w + Wrap(x, w)]; }
    public Color32[] GetPixels32() { Readable(); return (Color32[])pixels.Clone(); }
    /// <summary>
    /// Pixels are stored for every format here, compressed ones included. Unity's SetPixels works
    /// only on uncompressed formats.
    /// </summary>
    public void SetPixels(Color[] colors)
    {
        Readable();
        if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
        for (int i = 0; i < colors.Length; i++) pixels[i] = Store(colors[i]);
    }
    public void SetPixels32(Color32[] colors)
    {
        Readable();
        if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
        for (int i = 0; i < colors.Length; i++) pixels[i] = Store(colors[i]);
    }
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { Readable(); if (makeNoLongerReadable) readable = false; }
}

public sealed class Sprite : Object
{
    Sprite() { }
    public Texture2D texture { get; private set; }
    /// <summary>
    /// Only the texture is kept in this stub; rect, pivot and pixelsPerUnit are ignored. Unity's
    /// sprite uses them for its area, origin and size.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture };
}

public struct LOD
{
    public float screenRelativeTransitionHeight;
    public Renderer[] renderers;
    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
}

public class LODGroup : Component
{
    [SerializeField] LOD[] m_LODs = new LOD[0];
    public LOD[] GetLODs() => Copy(m_LODs);
    public void SetLODs(LOD[] lods) => m_LODs = Copy(lods ?? new LOD[0]);
    static LOD[] Copy(LOD[] a) => Array.ConvertAll(a, l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])(l.renderers ?? new Renderer[0]).Clone()));
}

public class Collider : Component
{
    [field: SerializeField] public bool enabled { get; set; } = true;
}
public class BoxCollider : Collider
{
    [field: SerializeField] public Vector3 center { get; set; }
    [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;
}
public class CapsuleCollider : Collider
{
    [field: SerializeField] public Vector3 center { get; set; }
    [field: SerializeField] public float radius { get; set; } = 0.5f;
    [field: SerializeField] public float height { get; set; } = 2f;
    [field: SerializeField] public int direction { get; set; } = 1;
}

public class Rigidbody : Component
{
    [field: SerializeField] public bool isKinematic { get; set; }
    [field: SerializeField] public RigidbodyInterpolation interpolation { get; set; }
}
