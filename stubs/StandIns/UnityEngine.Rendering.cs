// Stand-in for UnityEngine's rendering side (CoreModule rendering, AssetBundleModule, XRModule, URP, UI, SceneManagement): state only; cameras fill their target with the background colour and blits copy pixels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        private static readonly Dictionary<int, Texture> GlobalTextures = new();

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        /// <summary>The property name behind an id, for the host's printouts.</summary>
        public static string HostPropertyName(int id)
        {
            lock (Ids) return Ids.FirstOrDefault(p => p.Value == id).Key ?? id.ToString();
        }

        /// <summary>
        /// Always returns a new Shader carrying the asked name, even for a name no shader has;
        /// Unity's Shader.Find returns null when it finds no shader of that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static void SetGlobalTexture(int id, Texture t) => GlobalTextures[id] = t;
    }

    public sealed class Material : Object
    {
        public readonly Dictionary<int, float> Floats = new();
        public readonly Dictionary<int, Vector4> Vectors = new();
        public readonly Dictionary<int, Color> Colors = new();
        public readonly Dictionary<int, Texture> Textures = new();
        public readonly HashSet<string> Keywords = new();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var p in source.Floats) Floats[p.Key] = p.Value;
            foreach (var p in source.Vectors) Vectors[p.Key] = p.Value;
            foreach (var p in source.Colors) Colors[p.Key] = p.Value;
            foreach (var p in source.Textures) Textures[p.Key] = p.Value;
            Keywords.UnionWith(source.Keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords => Keywords.ToArray();

        public void SetFloat(int id, float v) => Floats[id] = v;
        public float GetFloat(int id) => Floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetVector(int id, Vector4 v) => Vectors[id] = v;
        public Vector4 GetVector(int id) => Vectors.TryGetValue(id, out Vector4 v) ? v : (Colors.TryGetValue(id, out Color c) ? c : Vector4.zero);
        public Vector4 GetVector(string n) => GetVector(Shader.PropertyToID(n));
        public void SetColor(int id, Color c) => Colors[id] = c;
        public void SetColor(string n, Color c) => SetColor(Shader.PropertyToID(n), c);
        public Color GetColor(int id) => Colors.TryGetValue(id, out Color c) ? c : (Vectors.TryGetValue(id, out Vector4 v) ? v : Color.clear);
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public void SetTexture(int id, Texture t) => Textures[id] = t;
        public Texture GetTexture(int id) => Textures.TryGetValue(id, out Texture t) ? t : null;
        public Texture GetTexture(string n) => GetTexture(Shader.PropertyToID(n));
        /// <summary>
        /// True only for ids that have been set on this material or copied into it. Unity's
        /// HasProperty instead asks whether the material's shader declares the property, whether or
        /// not it was set.
        /// </summary>
        public bool HasProperty(int id) => Floats.ContainsKey(id) || Vectors.ContainsKey(id) || Colors.ContainsKey(id) || Textures.ContainsKey(id);
        public void EnableKeyword(string k) => Keywords.Add(k);
        public void DisableKeyword(string k) => Keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => Keywords.Contains(k);
    }

    public sealed class MaterialPropertyBlock
    {
        public readonly Dictionary<int, Vector4> Vectors = new();

        public void Clear() => Vectors.Clear();
        public void SetVector(int id, Vector4 v) => Vectors[id] = v;
        public Vector4 GetVector(int id) => Vectors.TryGetValue(id, out Vector4 v) ? v : Vector4.zero;

        internal void CopyFrom(MaterialPropertyBlock o)
        {
            Clear();
            foreach (var p in o.Vectors) Vectors[p.Key] = p.Value;
        }
    }

    public sealed class Mesh : Object
    {
        public Il2CppStructArray<Vector3> vertices { get; set; }
        public Il2CppStructArray<Vector3> normals { get; set; }
        public Il2CppStructArray<Vector2> uv { get; set; }
        public Il2CppStructArray<int> triangles { get; set; }
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;

        /// <summary>
        /// The body is empty, so nothing is uploaded and the arrays stay readable whatever
        /// markNoLongerReadable is. In Unity, passing true frees the CPU-side copy, and the mesh
        /// data can no longer be read.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void RecalculateBounds()
        {
            if (vertices == null || vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        private readonly MaterialPropertyBlock _block = new();
        private Bounds? _localBounds;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = value == null ? Array.Empty<Material>() : new[] { value };
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new Il2CppReferenceArray<Material>(_materials);
            set => _materials = value == null ? Array.Empty<Material>() : value.ToArray();
        }

        public void SetPropertyBlock(MaterialPropertyBlock block) => _block.CopyFrom(block);
        public void GetPropertyBlock(MaterialPropertyBlock block) => block.CopyFrom(_block);

        internal virtual Mesh SourceMesh => GetComponent<MeshFilter>()?.sharedMesh;

        public Bounds localBounds
        {
            get => _localBounds ?? SourceMesh?.bounds ?? default;
            set => _localBounds = value;
        }

        /// <summary>World-space box around the local bounds' eight corners.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds lb = localBounds;
                var wb = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 e = lb.extents;
                    var corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                    wb.Encapsulate(transform.TransformPoint(lb.center + corner));
                }
                return wb;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new Il2CppReferenceArray<Transform>(0);
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh SourceMesh => sharedMesh;
    }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        /// <summary>RGBA bytes, bottom row first, as the GPU would read them back.</summary>
        internal byte[] Pixels;

        internal byte[] EnsurePixels()
        {
            int n = Math.Max(1, width) * Math.Max(1, height) * 4;
            if (Pixels == null || Pixels.Length != n) Pixels = new byte[n];
            return Pixels;
        }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, R8 = 16, RG16 = 25, DefaultHDR = 9, RGB111110Float = 22 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// readWrite is accepted and dropped, so no texture here does any colour-space conversion.
        /// In Unity it chooses between sRGB and linear conversion for the texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        public bool Create() { EnsurePixels(); return true; }
        public void Release() { Pixels = null; }
    }

    public static class Graphics
    {
        /// <summary>Copies src's pixels into dst with nearest resampling; shaders don't run here.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest just returns here; Unity instead blits to the screen when dest is null.
            if (source == null || dest == null) return;
            byte[] s = source.EnsurePixels(), d = dest.EnsurePixels();
            int sw = Math.Max(1, source.width), sh = Math.Max(1, source.height), dw = Math.Max(1, dest.width), dh = Math.Max(1, dest.height);
            for (int y = 0; y < dh; y++)
            {
                int sy = y * sh / dh;
                for (int x = 0; x < dw; x++)
                    Buffer.BlockCopy(s, (sy * sw + x * sw / dw) * 4, d, (y * dw + x) * 4, 4);
            }
        }

        /// <summary>
        /// The material is dropped and the plain copy runs. In Unity the material's shader draws
        /// the result, so effects it would apply never show in these pixels.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Both answers are fixed at true for every format and device, while Unity reports what the
        /// running GPU supports.
        /// </summary>
        public static bool supportsMultiview => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum StereoTargetEyeMask { None, Left, Right, Both }

    public sealed class Camera : Behaviour
    {
        public static Camera main =>
            FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;

        /// <summary>Draws no geometry: fills the target texture with the background colour.</summary>
        public void Render()
        {
            RenderPipelineManager.RaiseBeginCameraRendering(this);
            // clearFlags is never read: Skybox, Depth and Nothing also get this solid fill, where
            // Unity would draw the skybox, keep the colour or leave the target untouched. A null
            // target returns after the event, where Unity would render to the screen.
            if (targetTexture == null) return;
            byte[] p = targetTexture.EnsurePixels();
            Color bg = backgroundColor;
            byte r = ToByte(bg.r), g = ToByte(bg.g), b = ToByte(bg.b), a = ToByte(bg.a);
            for (int i = 0; i < p.Length; i += 4) { p[i] = r; p[i + 1] = g; p[i + 2] = b; p[i + 3] = a; }
        }

        private static byte ToByte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
    }

    public sealed class AssetBundle : Object
    {
        /// <summary>Compiled shaders can't be had here: any non-empty bundle answers LoadAsset with a Shader of the asked name.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            return binary == null || binary.Length == 0 ? null : new AssetBundle();
        }

        public T LoadAsset<T>(string name) where T : Object =>
            typeof(T) == typeof(Shader) ? new Shader { name = System.IO.Path.GetFileNameWithoutExtension(name) } as T : null;
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum StencilOp { Keep, Zero, Replace, IncrementSaturate, DecrementSaturate, Invert, IncrementWrap, DecrementWrap }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }

    /// <summary>Order-2 spherical harmonics with the real basis, so Evaluate gives the light from a direction.</summary>
    public struct SphericalHarmonicsL2
    {
        /// <summary>
        /// The 27 coefficients live in an array made on first use, so copies of this struct taken
        /// after that share it, and a change through one shows in all. Unity's struct holds its
        /// coefficients by value, so each copy is independent. A copy taken before the first write
        /// gets its own array.
        /// </summary>
        private float[] _c;
        private float[] C => _c ??= new float[27];

        private static float[] Basis(Vector3 d)
        {
            d = d.normalized;
            return new[]
            {
                0.282095f, 0.488603f * d.y, 0.488603f * d.z, 0.488603f * d.x,
                1.092548f * d.x * d.y, 1.092548f * d.y * d.z, 0.315392f * (3f * d.z * d.z - 1f),
                1.092548f * d.x * d.z, 0.546274f * (d.x * d.x - d.y * d.y)
            };
        }

        public void AddAmbientLight(Color color)
        {
            C[0] += color.r / 0.282095f; C[9] += color.g / 0.282095f; C[18] += color.b / 0.282095f;
        }

        /// <summary>Light arriving from the given direction (pointing toward the light).</summary>
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            float[] y = Basis(direction);
            for (int i = 0; i < 9; i++)
            {
                C[i] += color.r * intensity * y[i];
                C[9 + i] += color.g * intensity * y[i];
                C[18 + i] += color.b * intensity * y[i];
            }
        }

        public void Evaluate(Il2CppStructArray<Vector3> directions, Il2CppStructArray<Color> results)
        {
            for (int k = 0; k < directions.Length && k < results.Length; k++)
            {
                float[] y = Basis(directions[k]);
                float r = 0f, g = 0f, b = 0f;
                for (int i = 0; i < 9; i++) { r += C[i] * y[i]; g += C[9 + i] * y[i]; b += C[18 + i] * y[i]; }
                results[k] = new Color(Math.Max(0f, r), Math.Max(0f, g), Math.Max(0f, b), 1f);
            }
        }
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        internal static void RaiseBeginCameraRendering(Camera cam) => beginCameraRendering?.Invoke(default, cam);
    }

    public abstract class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset renderPipelineAsset { get => defaultRenderPipeline; set => defaultRenderPipeline = value; }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
    }

    public static class QualitySettings
    {
        public static RenderPipelineAsset renderPipeline { get; set; }
    }

    /// <summary>Readbacks complete at once with the texture's bytes.</summary>
    public struct AsyncGPUReadbackRequest
    {
        private sealed class NativeData
        {
            public IntPtr Ptr;
            public int Size;
            ~NativeData() { if (Ptr != IntPtr.Zero) Marshal.FreeHGlobal(Ptr); }
        }

        private NativeData _data;

        internal static AsyncGPUReadbackRequest From(byte[] bytes)
        {
            var d = new NativeData { Size = bytes.Length, Ptr = Marshal.AllocHGlobal(Math.Max(1, bytes.Length)) };
            Marshal.Copy(bytes, 0, d.Ptr, bytes.Length);
            return new AsyncGPUReadbackRequest { _data = d };
        }

        public bool done => true;
        public bool hasError => _data == null;
        public int layerDataSize => _data?.Size ?? 0;
        public IntPtr GetDataRaw(int layer) => _data?.Ptr ?? IntPtr.Zero;
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0)
        {
            return src == null ? default : AsyncGPUReadbackRequest.From(src.EnsurePixels());
        }

        public static void WaitAllRequests() { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum LightRenderingMode { Disabled = 0, PerVertex = 2, PerPixel = 1 }
    public enum UpscalingFilterSelection { Auto, Linear, Point, FSR, STP }
    public enum IntermediateTextureMode { Auto, Always }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public LightRenderingMode additionalLightsRenderingMode { get; set; } = LightRenderingMode.PerPixel;
        public int maxAdditionalLightsCount { get; set; } = 4;
        public UpscalingFilterSelection upscalingFilter { get; set; } = UpscalingFilterSelection.Auto;
        public bool fsrOverrideSharpness { get; set; }
        public float fsrSharpness { get; set; } = 0.92f;
        public float renderScale { get; set; } = 1f;
        /// <summary>The renderers this asset owns, as set up by the game.</summary>
        public List<ScriptableRenderer> HostRenderers { get; } = new();
    }

    public abstract class ScriptableRendererFeature : Object
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public abstract class ScriptableRenderer : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new();
    }

    /// <summary>
    /// The renderer's private fields, as the interop assemblies expose them. The final blit pass
    /// is built with the pipeline's core blit material and draws the frame's last blit with it.
    /// </summary>
    public sealed class UniversalRenderer : ScriptableRenderer
    {
        public IntermediateTextureMode m_IntermediateTextureMode { get; set; } = IntermediateTextureMode.Auto;
        public Internal.FinalBlitPass m_FinalBlitPass { get; set; } = new(new Material(Shader.Find("Hidden/Universal/CoreBlit")));
    }

    public static class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
    }

    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public ScriptableRenderer scriptableRenderer { get; set; }
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public bool allowXRRendering { get; set; } = true;
    }
}

namespace UnityEngine.Rendering.Universal.Internal
{
    public sealed class FinalBlitPass : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public FinalBlitPass(Material blitMaterial) => m_BlitMaterial = blitMaterial;
        public Material m_BlitMaterial { get; set; }
    }
}

namespace UnityEngine.XR
{
    /// <summary>The headset's stereo is active: single-pass multiview at the Quest eye size.</summary>
    public static class XRSettings
    {
        public enum StereoRenderingMode { MultiPass, SinglePass, SinglePassInstanced, SinglePassMultiview }

        public static bool enabled => true;
        public static bool isDeviceActive => true;
        public static int eyeTextureWidth { get; set; } = 1680;
        public static int eyeTextureHeight { get; set; } = 1760;
        public static StereoRenderingMode stereoRenderingMode => StereoRenderingMode.SinglePassMultiview;
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : MonoBehaviour
    {
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
