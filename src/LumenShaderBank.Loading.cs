/*
 * Loads the mod's shaders from an asset bundle embedded in its assembly: the resource stream is
 * copied to bytes, loaded with AssetBundle.LoadFromMemory, and six shaders are taken from it by
 * name and pinned against unloading. Only once all six are present does it build the shared meshes
 * and set _loaded.
 */
using System;
using System.IO;
using MelonLoader;
using UnityEngine;

namespace QuestLumen;

public static partial class LumenShaderBank
{
    /// <summary>
    /// The mod's compiled shaders travel inside its own assembly as one asset bundle.
    /// </summary>
    private const string BundleResourceName = "QuestLumen.Resources.questlumen_shaders.bundle";

    /// <summary>
    /// Loads the six shaders and builds the shared meshes on the first call only; later calls
    /// report that first result.
    /// </summary>
    public static bool EnsureLoaded()
    {
        // _attempted is set before any work, so a failed load, even one that threw, is never
        // retried and every later call returns false.
        if (_attempted) return _loaded;
        _attempted = true;

        try
        {
            byte[] data;
            using (Stream? s = typeof(LumenShaderBank).Assembly.GetManifestResourceStream(BundleResourceName))
            {
                if (s == null)
                {
                    MelonLogger.Error("[QuestLumen] Embedded shader bundle is missing.");
                    return false;
                }
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                data = ms.ToArray();
            }

            AssetBundle bundle = AssetBundle.LoadFromMemory(data);
            if (bundle == null)
            {
                MelonLogger.Error("[QuestLumen] Shader bundle could not be loaded.");
                return false;
            }

            PostFXShader = LoadShader(bundle, "QuestLumen_PostFX");
            VolumetricBeamShader = LoadShader(bundle, "QuestLumen_VolumetricBeam");
            ContactShadowShader = LoadShader(bundle, "QuestLumen_ContactShadow");
            RealtimeShadowShader = LoadShader(bundle, "QuestLumen_RealtimeShadow");
            LckScreenShader = LoadShader(bundle, "QuestLumen_LckScreen");
            NV12PackShader = LoadShader(bundle, "QuestLumen_NV12Pack");
            // Shaders found before a missing one stay assigned, but no shared mesh is built, so
            // the shadow rig, which needs SharedXYQuadMesh, stays unbuilt.
            if (PostFXShader == null || VolumetricBeamShader == null || ContactShadowShader == null
                || RealtimeShadowShader == null || LckScreenShader == null || NV12PackShader == null)
            {
                MelonLogger.Error("[QuestLumen] Shader bundle lacks one of its shaders.");
                return false;
            }

            SharedConeMesh = BuildVolumetricConeMesh(16);
            SharedQuadMesh = BuildUnitQuadMesh();
            SharedXYQuadMesh = BuildUnitXYQuadMesh();
            SharedCubeMesh = BuildUnitCubeMesh();
            _loaded = true;
        }
        catch (Exception ex)
        {
            MelonLogger.Error("[QuestLumen] Shader bank load failed: " + ex.Message);
        }
        return _loaded;
    }

    private static Shader? LoadShader(AssetBundle bundle, string name)
    {
        Shader? sh = bundle.LoadAsset<Shader>(name);
        // Kept alive across scene changes, which otherwise unload assets nothing references.
        if (sh != null) sh.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return sh;
    }
}
