using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BoneLib;

namespace QuestLumen
{
    public static partial class LumenPipelineAndWorldLighting
    {
        /// <summary>
        /// Layers the LCK lens never draws: the UI layer (5), where the menus and pop-ups float in
        /// front of the player.
        /// </summary>
        public static int LumenExclusionMask => 1 << 5;

        /// <summary>
        /// The lens render keeps at most this many additional lights per object.
        /// </summary>
        private const int FastSecondaryLightLimit = 2;

        /// <summary>
        /// Works on the active URP asset. Its originals are saved the first time it is seen; the
        /// mod's values apply while the mod is on, the originals otherwise.
        /// </summary>
        private static void ApplyPipelineSettings()
        {
            UniversalRenderPipelineAsset urp = UniversalRenderPipeline.asset;
            if (urp == null || urp.Pointer == IntPtr.Zero) return;
            if (_urp == null || _urp.Pointer != urp.Pointer) { _urp = urp; _savedOrigUrp = false; }

            if (!_savedOrigUrp)
            {
                _origAddMode = urp.additionalLightsRenderingMode;
                _origAddLimit = urp.maxAdditionalLightsCount;
                _origUpscalingFilter = urp.upscalingFilter;
                _origFsrOverrideSharpness = urp.fsrOverrideSharpness;
                _origFsrSharpness = urp.fsrSharpness;
                _origRenderScale = urp.renderScale;
                _savedOrigUrp = true;
            }

            bool on = LumenPreferences.ModEnabled.Value;
            if (on && LumenPreferences.EnablePerPixelLighting.Value)
            {
                urp.additionalLightsRenderingMode = LightRenderingMode.PerPixel;
                urp.maxAdditionalLightsCount = Mathf.Clamp(LumenPreferences.MaxPixelLightsPerObject.Value, 1, 8);
            }
            else
            {
                urp.additionalLightsRenderingMode = _origAddMode;
                urp.maxAdditionalLightsCount = _origAddLimit;
            }

            LumenFsrMode fsrMode = LumenPreferences.FsrMode.Value;
            if (on && fsrMode != LumenFsrMode.Off)
            {
                urp.upscalingFilter = UpscalingFilterSelection.FSR;
                urp.renderScale = LumenPreferences.GetFsrRenderScaleFactor(fsrMode);
                urp.fsrOverrideSharpness = true;
                urp.fsrSharpness = Mathf.Clamp01(LumenPreferences.FsrSharpness.Value);
            }
            else
            {
                urp.upscalingFilter = _origUpscalingFilter;
                urp.renderScale = _origRenderScale;
                urp.fsrOverrideSharpness = _origFsrOverrideSharpness;
                urp.fsrSharpness = _origFsrSharpness;
            }
        }

        /// <summary>
        /// The synthesized sun shows while the mod and SynthesizeKeyLight are on. Reflection
        /// intensities are their originals times ReflectionBoost while the mod is on. The global
        /// original is read the first time this runs in a level.
        /// </summary>
        private static void ApplySceneLightAndProbeSettings()
        {
            bool on = LumenPreferences.ModEnabled.Value;
            if (_synthesizedSun != null && _synthesizedSun.Pointer != IntPtr.Zero)
                _synthesizedSun.enabled = on && LumenPreferences.SynthesizeKeyLight.Value;

            float boost = on ? LumenPreferences.ReflectionBoost.Value : 1.0f;
            if (_origReflectionIntensity < 0f) _origReflectionIntensity = RenderSettings.reflectionIntensity;
            RenderSettings.reflectionIntensity = _origReflectionIntensity * boost;

            foreach (var (probe, origIntensity) in _sceneProbes.Values)
            {
                if (probe == null || probe.Pointer == IntPtr.Zero) continue;
                probe.intensity = origIntensity * boost;
            }
        }

        /// <summary>
        /// Built once per level, after the load delay: the pool of switched-off point lights, the
        /// emissive anchors, the synthesized sun aimed from the ambient probe, and the scene's
        /// reflection probes with their original intensities.
        /// </summary>
        private static void BuildLevelLightingRig()
        {
            _worldRoot = new GameObject("QuestLumen_WorldLighting");

            for (int i = 0; i < PoolCapacity; i++)
            {
                var go = new GameObject("QuestLumen_WorldGlow_" + i);
                go.transform.SetParent(_worldRoot.transform, false);
                Light light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.intensity = 0f;
                light.enabled = false;
                _pool[i] = new PooledWorldLight { Go = go, Trans = go.transform, Light = light, CurrentFade = 0f, AssignedAnchor = -1 };
            }

            ScanEmissiveWorldAnchors();

            EstimateAmbientSunDirectionAndColor(out Vector3 sunForward, out Color sunColor);
            _dominantSunDir = sunForward;
            var sunGo = new GameObject("QuestLumen_SpecularSun");
            sunGo.transform.SetParent(_worldRoot.transform, false);
            sunGo.transform.rotation = Quaternion.LookRotation(sunForward);
            Light sun = sunGo.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.color = sunColor;
            sun.intensity = 0.6f;
            sun.shadows = LightShadows.None;
            // ApplySceneLightAndProbeSettings decides whether it shows.
            sun.enabled = false;
            _synthesizedSun = sun;

            _sceneProbes.Clear();
            Il2CppArrayBase<ReflectionProbe>? probes = UnityEngine.Object.FindObjectsOfType<ReflectionProbe>();
            if (probes == null) return;
            for (int i = 0; i < probes.Length; i++)
            {
                ReflectionProbe probe = probes[i];
                if (probe == null || probe.Pointer == IntPtr.Zero) continue;
                _sceneProbes[probe.Pointer] = (probe, probe.intensity);
            }
        }

        /// <summary>
        /// Puts the probes and the global reflection intensity back to their originals, destroys
        /// the rig and forgets the anchors and pool.
        /// </summary>
        private static void ClearSceneState()
        {
            foreach (var (probe, origIntensity) in _sceneProbes.Values)
            {
                try { if (probe != null && probe.Pointer != IntPtr.Zero) probe.intensity = origIntensity; } catch { }
            }
            _sceneProbes.Clear();

            if (_origReflectionIntensity >= 0f)
            {
                RenderSettings.reflectionIntensity = _origReflectionIntensity;
                _origReflectionIntensity = -1.0f;
            }

            if (_worldRoot != null && _worldRoot.Pointer != IntPtr.Zero) UnityEngine.Object.Destroy(_worldRoot);
            _worldRoot = null;
            _synthesizedSun = null;
            _anchors.Clear();
            Array.Clear(_pool, 0, _pool.Length);
        }

        /// <summary>
        /// Lowers the URP per-object light limit for the LCK lens render. EndFastSecondaryCameraRender
        /// puts the saved limit back.
        /// </summary>
        public static void BeginFastSecondaryCameraRender()
        {
            if (_savedPreLckLightLimit >= 0 || _urp == null || _urp.Pointer == IntPtr.Zero) return;
            _savedPreLckLightLimit = _urp.maxAdditionalLightsCount;
            _urp.maxAdditionalLightsCount = Mathf.Min(_savedPreLckLightLimit, FastSecondaryLightLimit);
        }

        public static void EndFastSecondaryCameraRender()
        {
            if (_savedPreLckLightLimit < 0) return;
            if (_urp != null && _urp.Pointer != IntPtr.Zero) _urp.maxAdditionalLightsCount = _savedPreLckLightLimit;
            _savedPreLckLightLimit = -1;
        }
    }
}
