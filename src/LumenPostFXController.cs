/*
 * Feeds a post-processing shader on Quest devices through two materials made from the same shader:
 * a stereo one, and a flat one with its stereo keywords turned off. PushUniforms turns clamped
 * preferences into packed Vector4 uniforms and writes them to both materials.
 * ApplyPostFXToRenderTexture creates the materials on demand, pushes any pending uniforms, and
 * blits a texture through the flat material with a per-blit upscale vector. OnUpdate calls
 * EnsureHookState every frame and pushes uniforms only while hooked and marked dirty. Unloading a
 * level unhooks and drops the camera references.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace QuestLumen
{
    public static partial class LumenPostFXController
    {
        /// <summary>
        /// Each Vector4 uniform packs several settings; PushUniforms shows the layout.
        /// </summary>
        private static readonly int IdTexel = Shader.PropertyToID("_QL_Texel");
        private static readonly int IdSourceTex = Shader.PropertyToID("_SourceTex");
        private static readonly int IdBloom = Shader.PropertyToID("_QL_Bloom");
        private static readonly int IdBloomTint = Shader.PropertyToID("_QL_BloomTint");
        private static readonly int IdGrade = Shader.PropertyToID("_QL_Grade");
        private static readonly int IdBalance = Shader.PropertyToID("_QL_Balance");
        private static readonly int IdLens = Shader.PropertyToID("_QL_Lens");
        private static readonly int IdFsr = Shader.PropertyToID("_QL_Fsr");

        private static Material? _matStereo, _matFlat;
        private static Camera? _boundCam;
        private static UniversalAdditionalCameraData? _camData;
        private static UniversalRenderer? _renderer;
        private static Material? _origBlitMat;
        private static IntermediateTextureMode _origIntermediateMode;
        
        private static List<(ScriptableRendererFeature feature, bool origSetting)>? _vrsFeatures;
        private static bool _vrsSuppressed;

        /// <summary>
        /// Starts true so the first hooked frame or first blit pushes uniforms.
        /// </summary>
        private static bool _uniformsDirty = true;
        private static bool _hooked;
        private static bool _callbackRegistered;
        private static int _lastEyeW = -1, _lastEyeH = -1;
        private static bool _stereoConfigured;

        public static void MarkDirty() => _uniformsDirty = true;
        public static void OnLevelLoaded() { if (LumenPreferences.IsQuestDevice) { _stereoConfigured = false; _uniformsDirty = true; EnsureHookState(); } }
        public static void OnLevelUnloaded() { if (LumenPreferences.IsQuestDevice) { Unhook(); _boundCam = null; _camData = null; } }

        public static void OnUpdate()
        {
            if (!LumenPreferences.IsQuestDevice) return;
            EnsureHookState();
            if (_hooked && _uniformsDirty) { _uniformsDirty = false; PushUniforms(); }
        }

        /// <summary>
        /// Materials are created only after the shader bank loads, and are recreated when their
        /// native object is gone. HideAndDontSave keeps them out of the hierarchy and away from
        /// scene saving and unloading.
        /// </summary>
        private static void EnsureMaterials()
        {
            if (!LumenShaderBank.EnsureLoaded()) return;
            if (_matStereo == null || _matStereo.Pointer == IntPtr.Zero) { _matStereo = new Material(LumenShaderBank.PostFXShader!) { name = "QuestLumen_PostFX_Stereo", hideFlags = HideFlags.HideAndDontSave }; }
            if (_matFlat == null || _matFlat.Pointer == IntPtr.Zero) { _matFlat = new Material(LumenShaderBank.PostFXShader!) { name = "QuestLumen_PostFX_Flat", hideFlags = HideFlags.HideAndDontSave }; LumenShaderBank.ConfigureStereoKeywords(_matFlat, false, false); }
        }

        /// <summary>
        /// Returns until both materials exist. A disabled bloom is sent as zero intensity rather
        /// than skipped.
        /// </summary>
        public static void PushUniforms()
        {
            if (_matStereo == null || _matFlat == null) return;
            float bloomInt = LumenPreferences.EnableBloom.Value ? Mathf.Clamp(LumenPreferences.BloomIntensity.Value, 0f, 3f) : 0f;
            float bloomThr = Mathf.Clamp(LumenPreferences.BloomThreshold.Value, 0.1f, 2f);
            float bloomKnee = Mathf.Clamp(LumenPreferences.BloomSoftKnee.Value, 0.05f, 1f);
            float bloomScatter = Mathf.Clamp(LumenPreferences.BloomScatter.Value, 0.3f, 2.5f);
            float anamorph = Mathf.Clamp(LumenPreferences.AnamorphicStreak.Value, 0f, 1.5f);
            // Exposure in stops becomes a multiplier of 2^EV, so +1 gives 2 and -2.5 gives about
            // 0.177.
            float exposureMul = Mathf.Pow(2.0f, Mathf.Clamp(LumenPreferences.ExposureEV.Value, -2.5f, 2.5f));
            float contrast = Mathf.Clamp(LumenPreferences.Contrast.Value, 0.5f, 1.8f);
            float saturation = Mathf.Clamp(LumenPreferences.Saturation.Value, 0.0f, 2.0f);
            float vibrance = Mathf.Clamp(LumenPreferences.Vibrance.Value, -0.5f, 1.0f);
            float temp = Mathf.Clamp(LumenPreferences.Temperature.Value, -1f, 1f);
            // The tonemapper enum travels as its integer value inside a float channel.
            float tonemap = (int)LumenPreferences.Tonemapper.Value;
            float sharpAmt = Mathf.Clamp(LumenPreferences.Sharpening.Value, 0f, 1f);
            float vignette = Mathf.Clamp(LumenPreferences.Vignette.Value, 0f, 1f);
            float chroma = Mathf.Clamp(LumenPreferences.ChromaticAberration.Value, 0f, 1f);
            float shadows = Mathf.Clamp(LumenPreferences.ShadowLift.Value, -0.08f, 0.12f);

            var bloom = new Vector4(bloomInt, bloomThr, bloomKnee, bloomScatter);
            var bloomTint = new Vector4(1.0f, 0.98f, 0.95f, anamorph);
            var grade = new Vector4(exposureMul, contrast, saturation, vibrance);
            var balance = new Vector4(temp, 0f, tonemap, sharpAmt);
            var lens = new Vector4(vignette, 1.35f, chroma, shadows);

            LumenFsrMode fsrM = LumenPreferences.FsrMode.Value;
            bool fsrOn = fsrM != LumenFsrMode.Off;
            // FSR sharpness is mapped to stops of attenuation: 1 gives 2^0 = 1, 0.5 gives 0.5, and
            // 0 gives 0.25.
            float sharpSlider = (1.0f - Mathf.Clamp01(LumenPreferences.FsrSharpness.Value)) * 2.0f;
            float rcasAttn = Mathf.Pow(2.0f, -sharpSlider);
            float renderScale = LumenPreferences.GetFsrRenderScaleFactor(fsrM);
            var fsr = fsrOn ? new Vector4(1f, rcasAttn, 1f, renderScale) : Vector4.zero;

            ApplyToMaterial(_matStereo, bloom, bloomTint, grade, balance, lens, fsr);
            // The flat material gets a zero FSR vector because ApplyPostFXToRenderTexture sets its
            // own on each blit.
            ApplyToMaterial(_matFlat, bloom, bloomTint, grade, balance, lens, Vector4.zero);
        }

        /// <summary>
        /// Returns false without writing on null input. When the mod or post-processing is off, it
        /// does a plain copy and returns true. When the material cannot be made, it does a plain
        /// copy and returns false.
        /// </summary>
        public static bool ApplyPostFXToRenderTexture(RenderTexture? rawSrc, RenderTexture? dst)
        {
            if (rawSrc == null || dst == null) return false;
            if (!LumenPreferences.ModEnabled.Value || !LumenPreferences.EnablePostFX.Value) { Graphics.Blit(rawSrc, dst); return true; }
            EnsureMaterials();
            if (_matFlat == null || _matFlat.Pointer == IntPtr.Zero) { Graphics.Blit(rawSrc, dst); return false; }
            if (_uniformsDirty) { _uniformsDirty = false; PushUniforms(); }
            
            int srcW = Mathf.Max(1, rawSrc.width), srcH = Mathf.Max(1, rawSrc.height);
            int dstW = Mathf.Max(1, dst.width), dstH = Mathf.Max(1, dst.height);
            _matFlat.SetVector(IdTexel, new Vector4(1.0f / srcW, 1.0f / srcH, srcW, srcH));
            // Upscaling is used when the source is more than 4 px smaller in either dimension.
            // Going from 1440 to 1920 wide gives a width ratio of 0.75 with a fixed sharpness of
            // 0.78, while 1918 against 1920 does not trigger it.
            bool needsFsr = (srcW < dstW - 4 || srcH < dstH - 4);
            _matFlat.SetVector(IdFsr, needsFsr ? new Vector4(1f, 0.78f, 1f, (float)srcW / dstW) : Vector4.zero);
            // The raw source is bound globally as _SourceTex before the blit, alongside the
            // texture the blit itself provides.
            Shader.SetGlobalTexture(IdSourceTex, rawSrc);
            Graphics.Blit(rawSrc, dst, _matFlat);
            return true;
        }

        private static void ApplyToMaterial(Material m, Vector4 bloom, Vector4 bloomTint, Vector4 grade, Vector4 balance, Vector4 lens, Vector4 fsr)
        {
            // Skips null or natively freed materials, so calls made before creation or after
            // destruction do nothing.
            if (m == null || m.Pointer == IntPtr.Zero) return;
            m.SetVector(IdBloom, bloom);
            m.SetVector(IdBloomTint, bloomTint);
            m.SetVector(IdGrade, grade);
            m.SetVector(IdBalance, balance);
            m.SetVector(IdLens, lens);
            m.SetVector(IdFsr, fsr);
        }
    }
}
