using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;

namespace QuestLumen
{
    public static partial class LumenPostFXController
    {
        /// <summary>
        /// Keeps the headset camera's renderer hooked while the mod and post FX are on, the shaders
        /// load and a main camera exists. A different main camera is unhooked from the old one and
        /// bound anew.
        /// </summary>
        private static void EnsureHookState()
        {
            if (!LumenPreferences.ModEnabled.Value || !LumenPreferences.EnablePostFX.Value) { if (_hooked) Unhook(); return; }

            EnsureMaterials();
            if (_matStereo == null || _matStereo.Pointer == IntPtr.Zero) { if (_hooked) Unhook(); return; }

            Camera cam = Camera.main;
            if (cam == null || cam.Pointer == IntPtr.Zero) { if (_hooked) Unhook(); return; }

            // Already hooked on this camera with a live renderer: nothing to do.
            if (_hooked && _boundCam != null && _boundCam.Pointer == cam.Pointer && _renderer != null && _renderer.Pointer != IntPtr.Zero) return;
            if (_hooked) Unhook();

            try
            {
                UniversalAdditionalCameraData camData = cam.GetComponent<UniversalAdditionalCameraData>();
                if (camData == null || camData.Pointer == IntPtr.Zero) return;
                ScriptableRenderer baseRenderer = camData.scriptableRenderer;
                UniversalRenderer? renderer = baseRenderer != null ? baseRenderer.TryCast<UniversalRenderer>() : null;
                if (renderer == null || renderer.Pointer == IntPtr.Zero) return;

                _boundCam = cam;
                _camData = camData;

                // The final blit runs only when the camera renders through an intermediate
                // texture, so that is forced on; the blit then draws with the post-FX material.
                _origIntermediateMode = renderer.m_IntermediateTextureMode;
                _origBlitMat = renderer.m_FinalBlitPass.m_BlitMaterial;
                _renderer = renderer;
                renderer.m_IntermediateTextureMode = IntermediateTextureMode.Always;
                renderer.m_FinalBlitPass.m_BlitMaterial = _matStereo;

                SuppressVrsFeatures(renderer);

                if (!_callbackRegistered)
                {
                    RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
                    _callbackRegistered = true;
                }

                // A fresh hook pushes the texel size again on the next camera render.
                _lastEyeW = -1; _lastEyeH = -1;
                _hooked = true;
                _uniformsDirty = true;
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"[QuestLumen] Post-FX hook failed: {e.Message}");
                Unhook();
            }
        }

        /// <summary>
        /// Gives the renderer back its own blit material and intermediate mode and turns the
        /// variable-rate features back to what they were. The camera callback stays registered but
        /// does nothing while unhooked.
        /// </summary>
        private static void Unhook()
        {
            try
            {
                if (_renderer != null && _renderer.Pointer != IntPtr.Zero)
                {
                    _renderer.m_FinalBlitPass.m_BlitMaterial = _origBlitMat;
                    _renderer.m_IntermediateTextureMode = _origIntermediateMode;
                }
            }
            catch { }
            RestoreVrsFeatures();
            _renderer = null;
            _origBlitMat = null;
            _hooked = false;
        }

        /// <summary>
        /// Variable-rate shading features are switched off while hooked; each one's own active
        /// state is kept for RestoreVrsFeatures.
        /// </summary>
        private static void SuppressVrsFeatures(UniversalRenderer renderer)
        {
            _vrsFeatures ??= new List<(ScriptableRendererFeature feature, bool origSetting)>();
            _vrsFeatures.Clear();
            var features = renderer.rendererFeatures;
            if (features == null) return;
            for (int i = 0; i < features.Count; i++)
            {
                ScriptableRendererFeature f = features[i];
                if (f == null || f.Pointer == IntPtr.Zero) continue;
                string n = f.name ?? "";
                if (!n.Contains("VRS", StringComparison.OrdinalIgnoreCase) && !n.Contains("VariableRate", StringComparison.OrdinalIgnoreCase)) continue;
                _vrsFeatures.Add((f, f.isActive));
                f.SetActive(false);
            }
            _vrsSuppressed = _vrsFeatures.Count > 0;
        }

        private static void RestoreVrsFeatures()
        {
            if (!_vrsSuppressed || _vrsFeatures == null) return;
            for (int i = 0; i < _vrsFeatures.Count; i++)
            {
                var (feature, origSetting) = _vrsFeatures[i];
                try { if (feature != null && feature.Pointer != IntPtr.Zero) feature.SetActive(origSetting); } catch { }
            }
            _vrsFeatures.Clear();
            _vrsSuppressed = false;
        }

        /// <summary>
        /// Runs before each camera renders. Only the bound camera is handled: the texel vector
        /// follows the eye texture size, and the stereo keywords are set once per level once the
        /// headset reports stereo.
        /// </summary>
        private static void OnBeginCameraRendering(ScriptableRenderContext context, Camera cam)
        {
            if (!_hooked || cam == null || _boundCam == null || cam.Pointer != _boundCam.Pointer) return;
            if (_matStereo == null || _matStereo.Pointer == IntPtr.Zero) return;

            // The texel vector changes only when the eye texture size does, and only while XR
            // reports one.
            int w = XRSettings.eyeTextureWidth, h = XRSettings.eyeTextureHeight;
            if (w > 0 && h > 0 && (w != _lastEyeW || h != _lastEyeH))
            {
                _lastEyeW = w; _lastEyeH = h;
                _matStereo.SetVector(IdTexel, new Vector4(1.0f / w, 1.0f / h, w, h));
            }

            if (!_stereoConfigured && LumenShaderBank.IsHeadsetStereoActive)
            {
                _stereoConfigured = true;
                LumenShaderBank.ConfigureStereoKeywords(_matStereo, true, false);
            }
        }
    }
}
