// Stand-in for UnityEngine's assets and render/audio components (AudioClip, AudioSource, Texture2D, ImageConversion,
// Sprite, Material, Shader, Renderer, LineRenderer, Light, Camera, ParticleSystem, ScriptableObject) and for
// UnityEngine.Rendering / UnityEngine.SceneManagement: plain holders of the values the callers set; nothing is
// drawn or played. Not Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Asset and render types keep whatever their callers set and compute only what can be read
    /// back on the CPU. Textures hold Color arrays that SetPixel, Graphics.Blit and
    /// Texture2D.ReadPixels copy between, and ReadPixels reads from RenderTexture.active as shared
    /// state. Materials keep property values in a dictionary. Their int overloads turn ids back
    /// into names through Shader's static id table, so an id must come from Shader.PropertyToID.
    /// AudioSource records each clip it plays in Played so callers can inspect it.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency <= 0 ? 0f : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: bad length, channels or frequency");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        /// <summary>Copies interleaved samples in at offsetSamples; false when they do not fit.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > this.data.Length) return false;
            Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length);
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>Stand-in only: every clip this source was asked to play, in order.</summary>
        public readonly List<AudioClip> Played = new List<AudioClip>();
        public void Play() { isPlaying = clip != null; if (clip != null) Played.Add(clip); }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) Played.Add(clip); }
        public void Stop() { isPlaying = false; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); format = textureFormat; }
        internal void Resize(int w, int h) { base.width = w; base.height = h; pixels = new Color[Math.Max(0, w * h)]; }
        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// Out-of-range coordinates give Color.clear in this stub, unlike Unity, which clamps or
        /// repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? pixels[y * width + x] : Color.clear;
        public void SetPixels(Color[] colors) { if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels: array size does not match the texture"); Array.Copy(colors, pixels, pixels.Length); }
        public void SetPixels32(Color32[] colors) { if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels32: array size does not match the texture"); for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>Copies the rect of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active RenderTexture this stub throws, unlike Unity, which then reads from
            // the screen.
            if (rt == null) throw new InvalidOperationException("ReadPixels: no active RenderTexture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt.At((int)source.x + x, (int)source.y + y));
        }
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        /// <summary>
        /// Apply does nothing in this stub, unlike Unity, which uploads the changed pixels to the
        /// GPU; GetPixel here sees SetPixel writes at once.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>A plain pixel buffer; Graphics.Blit copies a texture into it (nearest pixel when sizes differ).</summary>
    public sealed class RenderTexture : Texture
    {
        internal Color[] pixels;
        public RenderTexture(int width, int height, int depth) { base.width = width; base.height = height; pixels = new Color[Math.Max(0, width * height)]; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call allocates a new texture, unlike Unity, which hands back pooled ones;
        /// ReleaseTemporary only destroys it.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) Destroy(temp); }
        public void Release() { }
        internal Color At(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? pixels[y * width + x] : Color.clear;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = source.width == 0 ? 0 : x * source.width / dest.width, sy = source.height == 0 ? 0 : y * source.height / dest.height;
                    dest.pixels[y * dest.width + x] = source is Texture2D t ? t.GetPixel(sx, sy) : source is RenderTexture r ? r.At(sx, sy) : Color.clear;
                }
        }
    }

    /// <summary>Reads a PNG's size from its header; the pixels are not decoded (they stay clear).</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            // Only PNG data is accepted here, and markNonReadable is ignored; Unity's LoadImage
            // also decodes JPG.
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }

    /// <summary>Shader.Find knows every name (one object per name); property ids are handed out in order.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>
        /// Any non-empty name yields a shader in this stub, unlike Unity, which returns null when
        /// no shader of that name is found.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!byName.TryGetValue(name, out Shader s) || s.destroyed) byName[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        internal static string NameOf(int id) => ids.FirstOrDefault(p => p.Value == id).Key ?? ("#" + id);
    }

    /// <summary>Holds property values by name; HasProperty is true for the usual color/texture names and any set one.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader == null ? "" : shader.name; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var p in source.values) values[p.Key] = p.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out object t) ? (Texture)t : null; set => values["_MainTex"] = value; }
        public Vector2 mainTextureScale { get => values.TryGetValue("_MainTex_ST", out object v) ? (Vector2)v : Vector2.one; set => values["_MainTex_ST"] = value; }
        public bool HasProperty(string name) => values.ContainsKey(name) || name == "_Color" || name == "_MainTex" || name == "_BaseColor";
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = value == null ? new Material[0] : new[] { value }; }
        /// <summary>
        /// Gives the shared material itself, unlike Unity, whose material getter hands out a
        /// per-renderer copy on first access; a change made here reaches every renderer that holds
        /// this material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material[] materials { get => (Material[])mats.Clone(); set => sharedMaterials = value; }
        /// <summary>The mesh's box in its own space (default: the unit cube); bounds is it placed in the world.</summary>
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds { get { Vector3 s = Vector3.Scale(localBounds.size, transform.lossyScale); return new Bounds(transform.TransformPoint(localBounds.center), new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
        public Vector3 GetPosition(int index) => points[index];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    /// <summary>Camera.main is the first enabled camera on an active object tagged "MainCamera".</summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect => Screen.height == 0 ? 1f : (float)Screen.width / Screen.height;
        /// <summary>Perspective projection: x, y in 0..1 across the view, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float half = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            if (Mathf.Abs(half) < 1e-9f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(local.x / (half * aspect) * 0.5f + 0.5f, local.y / half * 0.5f + 0.5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { Vector3 v = WorldToViewportPoint(position); return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z); }
        public static Camera main => Object.live.OfType<Camera>().FirstOrDefault(c => !c.destroyed && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Only here so the namespace exists (src/Runtime imports it).</summary>
    public enum LoadSceneMode { Single, Additive }
}
