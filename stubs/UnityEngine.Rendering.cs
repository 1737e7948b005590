// Stand-in for Unity's graphics types (textures, sprites, materials, renderers, cameras, lights,
// GL) and the HDRP types the plug-in touches (UnityEngine.Rendering, UnityEngine.Rendering.
// HighDefinition). Nothing is drawn: these members only hold their values. Texture2D.LoadImage
// reads a PNG's size from its header and refuses other bytes. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        [SerializeField] internal int m_Width, m_Height;
        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The format and mip chain are ignored; the texture keeps only its size and no pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width; m_Height = height;
        }
    }

    public static class ImageConversion
    {
        static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes the image size from a PNG's IHDR chunk; any other bytes are refused.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Unity's LoadImage also reads JPG data, which is refused here, and markNonReadable is
            // ignored.
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != PngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.m_Width = w; tex.m_Height = h;
            return true;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        bool created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width; m_Height = height;
        }
        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Only the texture is kept; rect, pivot and pixelsPerUnit are dropped.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture };
    }

    public sealed class Shader : Object { }

    /// <summary>A material holds its shader and named textures.</summary>
    public class Material : Object
    {
        [SerializeField] Shader m_Shader;
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Material(Shader shader) { m_Shader = shader; }
        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            m_Name = source.m_Name;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
        }
        /// <summary>
        /// HasProperty answers only for textures set through this method, while Unity answers from
        /// the shader's properties, even before a value is set.
        /// </summary>
        public void SetTexture(string name, Texture value) => textures[name] = value;
        /// <summary>A property exists once it has been set.</summary>
        public bool HasProperty(string name) => textures.ContainsKey(name);
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public sealed class Camera : Behaviour
    {
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public RenderTexture targetTexture;
        public void CopyFrom(Camera other)
        {
            nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; targetTexture = other.targetTexture;
            enabled = other.enabled;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }
    }

    public sealed class Light : Behaviour { }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public class Volume : MonoBehaviour { }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalCameraData : MonoBehaviour
    {
        public Transform volumeAnchorOverride;
        public void CopyTo(HDAdditionalCameraData data) => data.volumeAnchorOverride = volumeAnchorOverride;
    }
}
