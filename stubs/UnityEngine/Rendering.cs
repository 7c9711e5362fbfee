// Stand-in for Unity's rendering types: Camera (pinhole math, no drawing), Renderer/MeshRenderer/SpriteRenderer,
// MeshFilter, Mesh, Material, Shader, Texture/Texture2D (kept image bytes; PNG/JPEG size from the header;
// a blank texture encodes as a blank PNG), RenderTexture, Graphics, Sprite, Light, Animator, Screen, QualitySettings.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum LightShadows { None, Hard, Soft }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;
        public int targetDisplay { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
        public float aspect { get { return pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; } }

        // The first enabled camera tagged MainCamera, else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera[] all = allCameras;
                return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault();
            }
        }

        public static Camera[] allCameras { get { return FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray(); } }

        // Nothing is drawn: a target texture stays as it is.
        public void Render() { }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 d = ViewDirection(pos);
            return new Ray(transform.position, transform.rotation * d);
        }

        private Vector3 ViewDirection(Vector3 screen)
        {
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = (screen.x / pixelWidth * 2f - 1f) * h * aspect;
            float y = (screen.y / pixelHeight * 2f - 1f) * h;
            return new Vector3(x, y, 1f);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(local.z) < 1E-6f)
            {
                return new Vector3(0, 0, local.z);
            }
            float x = local.x / (local.z * h * aspect);
            float y = local.y / (local.z * h);
            return new Vector3((x + 1f) * 0.5f * pixelWidth, (y + 1f) * 0.5f * pixelHeight, local.z);
        }

    }

    public class Renderer : Component
    {
        private Material[] mats = { new Material((Shader)null) };
        private bool enabledFlag = true;
        public bool enabled { get { return enabledFlag; } set { enabledFlag = value; } }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }

        // The renderer's own copies (material/materials) and the shared ones, as in Unity; one slot unless set.
        public Material material { get { return mats.Length > 0 ? mats[0] : null; } set { mats = new[] { value }; } }
        /// <summary>
        /// Neither getter copies anything, unlike Unity's material and materials, which instance
        /// the shared materials on first access. The stored array itself is handed out, so a change
        /// made through it shows to every holder.
        /// </summary>
        public Material[] materials { get { return mats; } set { mats = value; } }

        public Bounds localBounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                SkinnedMeshRenderer s = this as SkinnedMeshRenderer;
                Mesh m = s != null ? s.sharedMesh : f != null ? f.sharedMesh : null;
                return m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }

        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Bounds b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                {
                    b.Encapsulate(transform.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public void BakeMesh(Mesh mesh) { BakeMesh(mesh, false); }
        /// <summary>
        /// Only the bounds are taken from sharedMesh, and useScale is ignored. Unity's BakeMesh
        /// writes the skinned vertices and other mesh data.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale) { mesh.bounds = sharedMesh != null ? sharedMesh.bounds : mesh.bounds; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The getter hands back sharedMesh itself, while Unity's instantiates a copy owned by this
        /// filter on first access.
        /// </summary>
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public class Mesh : Object
    {
        private readonly List<Rendering.SubMeshDescriptor> subMeshes = new List<Rendering.SubMeshDescriptor>();
        private Bounds meshBounds;
        public bool isReadable { get; internal set; } = true;

        public Bounds bounds
        {
            get { return meshBounds; }
            set
            {
                meshBounds = value;
                if (subMeshes.Count == 0)
                {
                    subMeshes.Add(new Rendering.SubMeshDescriptor { bounds = value });
                }
            }
        }

        public int subMeshCount { get { return subMeshes.Count; } }
        public Rendering.SubMeshDescriptor GetSubMesh(int index) { return subMeshes[index]; }

    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        // Shaders are looked up by name; each name stands for one shader object.
        public static Shader Find(string name)
        {
            Shader s;
            // Any name, known or not, yields a shader here; Unity's Shader.Find returns null for a
            // name it cannot find.
            if (!shaders.TryGetValue(name, out s))
            {
                s = new Shader { name = name };
                shaders[name] = s;
            }
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public Texture GetTexture(string name) { Texture t; return textures.TryGetValue(name, out t) ? t : null; }
        public void SetColor(string name, Color value) { colors[name] = value; }
        public Color GetColor(string name) { Color c; return colors.TryGetValue(name, out c) ? c : Color.white; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        // The encoded image (PNG/JPEG) the texture was loaded from; null for a blank texture.
        internal byte[] encoded;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { format = textureFormat; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height) { format = textureFormat; }

        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;

        // Keeps the bytes; width and height come from the PNG or JPEG header.
        public bool LoadImage(byte[] data) { return LoadImage(data, false); }

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            int w, h;
            if (data == null || !ImageSize(data, out w, out h))
            {
                width = 8;
                height = 8;
                encoded = null;
                return false;
            }
            width = w;
            height = h;
            encoded = data;
            return true;
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            encoded = null;
            return true;
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; return Reinitialize(width, height); }
        public bool Resize(int width, int height) { return Reinitialize(width, height); }

        // Copies what RenderTexture.active holds: the image blitted into it, or nothing (blank).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // The rect and the destination offsets are ignored: the whole kept image is taken,
            // where Unity copies only the given rectangle into the given spot.
            RenderTexture active = RenderTexture.active;
            encoded = active != null && active.source != null ? active.source.encoded : null;
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        public byte[] EncodeToPNG()
        {
            // Unity encodes the texture's pixels. Here, kept PNG bytes come back unchanged, and
            // anything else, an image loaded from JPEG included, comes back as a blank PNG.
            return encoded != null && IsPng(encoded) ? encoded : BlankPng(width, height);
        }

        /// <summary>
        /// Unity returns JPEG data. Here the kept bytes come back as they are, PNG ones included, a
        /// blank texture gives PNG bytes, and quality is ignored.
        /// </summary>
        public byte[] EncodeToJPG() { return encoded ?? BlankPng(width, height); }
        public byte[] EncodeToJPG(int quality) { return EncodeToJPG(); }

        private static bool IsPng(byte[] d)
        {
            return d.Length > 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G';
        }

        internal static bool ImageSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (IsPng(d))
            {
                w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return w > 0 && h > 0;
            }
            if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF)
                    {
                        i++;
                        continue;
                    }
                    byte marker = d[i + 1];
                    if (marker == 0xFF)
                    {
                        i++;
                        continue;
                    }
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = (d[i + 5] << 8) | d[i + 6];
                        w = (d[i + 7] << 8) | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }

        // A valid PNG of the given size, all pixels transparent black.
        internal static byte[] BlankPng(int width, int height)
        {
            width = Math.Max(width, 1);
            height = Math.Max(height, 1);
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            byte[] ihdr = new byte[13];
            WriteInt(ihdr, 0, width);
            WriteInt(ihdr, 4, height);
            ihdr[8] = 8;  // bit depth
            ihdr[9] = 6;  // RGBA
            Chunk(png, "IHDR", ihdr);
            MemoryStream raw = new MemoryStream();
            using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                byte[] row = new byte[1 + width * 4];
                for (int y = 0; y < height; y++)
                {
                    z.Write(row, 0, row.Length);
                }
            }
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteInt(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8];
            WriteInt(head, 0, data.Length);
            for (int i = 0; i < 4; i++)
            {
                head[4 + i] = (byte)type[i];
            }
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++)
            {
                crc = Crc(crc, head[i]);
            }
            foreach (byte b in data)
            {
                crc = Crc(crc, b);
            }
            crc ^= 0xFFFFFFFF;
            byte[] c = new byte[4];
            WriteInt(c, 0, (int)crc);
            s.Write(c, 0, 4);
        }

        private static uint Crc(uint crc, byte b)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }
    }

    public class RenderTexture : Texture
    {
        // The texture last blitted into this one (what it "shows").
        internal Texture2D source;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;

        // Frees what it shows; the object itself stays.
        public void Release() { source = null; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest != null)
            {
                // No shader pass runs: the target only records the source image. A texture that is
                // neither Texture2D nor RenderTexture clears it, and a null target, the screen in
                // Unity, is skipped.
                dest.source = source as Texture2D ?? (source as RenderTexture)?.source;
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public class Light : Behaviour
    {
        public LightShadows shadows { get; set; }
    }

    public class AudioListener : Behaviour { }

    public class Animator : Behaviour { }

    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;
        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    public static class Screen
    {
        // The display and the player's window: 1920x1080 unless the window stand-in changes them.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; }
        public static Resolution currentResolution { get; set; } = new Resolution { width = 1920, height = 1080, refreshRate = 60 };

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }

    }

    public static class QualitySettings
    {
        // The project's levels as QualitySwitcher handles them (0 low, 1 medium, 2 high); the choice is kept in PlayerPrefs.
        public static string[] names { get { return new[] { "Low", "Medium", "High" }; } }

        public static int GetQualityLevel() { return PlayerPrefs.GetInt("UnityGraphicsQuality", names.Length - 1); }
        public static void SetQualityLevel(int index) { SetQualityLevel(index, true); }

        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            PlayerPrefs.SetInt("UnityGraphicsQuality", Mathf.Clamp(index, 0, names.Length - 1));
        }

    }

}
