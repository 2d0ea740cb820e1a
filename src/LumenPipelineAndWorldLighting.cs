/*
 * Relights a loaded level on Quest devices by finding glowing mesh renderers, condensing them into
 * a capped list of emissive anchors, and driving a fixed pool of up to twelve lights that follow
 * the anchors best placed for the player's head. OnUpdate is the per-frame entry point. It smooths
 * frame time and trims the pool budget every half second. It runs the delayed rig build once its
 * timer passes, reapplies pipeline and scene settings when marked dirty, and then reassigns and
 * fades pool lights. OnLevelLoaded arms that timer and OnLevelUnloaded disarms it.
 * TryGetNearestOverheadAnchor also reads the anchor list.
 */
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
        /// Property IDs are resolved once so the per-material lookups in TryExtractEmissiveColor
        /// avoid hashing strings on every call.
        /// </summary>
        private static readonly int IdEmissionColor = Shader.PropertyToID("_EmissionColor");
        private static readonly int IdColor = Shader.PropertyToID("_Color");
        private static readonly int IdBaseColor = Shader.PropertyToID("_BaseColor");

        private static UniversalRenderPipelineAsset? _urp;
        private static bool _savedOrigUrp = false;
        private static LightRenderingMode _origAddMode;
        private static int _origAddLimit;
        private static UpscalingFilterSelection _origUpscalingFilter;
        private static bool _origFsrOverrideSharpness;
        private static float _origRenderScale = 1.0f;
        private static float _origFsrSharpness = 0.92f;
        /// <summary>
        /// -1 marks that no reflection intensity has been captured for the current level;
        /// OnLevelLoaded resets it to this value.
        /// </summary>
        private static float _origReflectionIntensity = -1.0f;

        private static GameObject? _worldRoot;
        private static Light? _synthesizedSun;
        private static readonly Dictionary<nint, (ReflectionProbe, float)> _sceneProbes = new();
        /// <summary>
        /// Default downward-pointing sun direction (negative y), exposed through
        /// DominantLightDirection.
        /// </summary>
        private static Vector3 _dominantSunDir = new Vector3(0.28f, -0.90f, 0.32f).normalized;

        /// <summary>
        /// One slot of the world light pool. AssignedAnchor is an index into _anchors, with -1
        /// meaning the slot is free. CurrentFade runs from 0 to 1 and scales the light's intensity.
        /// </summary>
        private sealed class PooledWorldLight
        {
            public GameObject? Go;
            public Transform? Trans;
            public Light? Light;
            public float CurrentFade;
            public int AssignedAnchor = -1;
        }

        /// <summary>
        /// A merged glow source. Color is normalized so its largest channel is 1, and Weight both
        /// ranks the anchor for the pool and scales its light.
        /// </summary>
        private struct EmissiveAnchor
        {
            public Vector3 Position;
            public Color Color;
            public float Weight;
        }

        /// <summary>
        /// The initial capacity matches the 96-anchor cap enforced in ScanEmissiveWorldAnchors.
        /// </summary>
        private static readonly List<EmissiveAnchor> _anchors = new(96);
        private const int PoolCapacity = 12;
        private static readonly PooledWorldLight[] _pool = new PooledWorldLight[PoolCapacity];
        /// <summary>
        /// Scratch arrays for the top-N anchor selection, sized to the pool and reused on every
        /// tick so nothing is allocated per frame.
        /// </summary>
        private static readonly int[] _bestIndices = new int[PoolCapacity];
        private static readonly float[] _bestScores = new float[PoolCapacity];

        /// <summary>
        /// Time at which the delayed rig build should run; any value not above zero means no build
        /// is pending.
        /// </summary>
        private static float _scanLevelAt = -1f;
        private static bool _settingsDirty = true;
        /// <summary>
        /// Exponential moving average of frame time in milliseconds; 11.1 ms corresponds to roughly
        /// 90 frames per second.
        /// </summary>
        private static float _smoothedFrameMs = 11.1f;
        private static float _nextFpsCheckAt;
        private static float _nextPoolTick;
        /// <summary>
        /// The pool size actually used after frame-time trimming; UpdateAdaptiveBudget keeps it at
        /// or below the user's setting.
        /// </summary>
        private static int _fpsTrimmedPoolBudget = PoolCapacity;
        private static int _savedPreLckLightLimit = -1;

        public static Vector3 DominantLightDirection => _dominantSunDir;

        /// <summary>
        /// Returns the closest anchor that sits at least 0.55 m above the caster. For a caster at y
        /// 1.0, an anchor at y 1.4 is skipped, while one at y 2.0 and 3 m away scores 9 and is
        /// taken.
        /// </summary>
        public static bool TryGetNearestOverheadAnchor(Vector3 casterPos, out Vector3 anchorPos)
        {
            anchorPos = Vector3.zero;
            // The starting score of 100 is a squared distance, so anchors 10 m or farther away are
            // never returned.
            float bestScore = 100f;
            bool found = false;
            for (int i = 0; i < _anchors.Count; i++)
            {
                Vector3 pos = _anchors[i].Position;
                if (pos.y < casterPos.y + 0.55f) continue;
                float score = (pos - casterPos).sqrMagnitude;
                if (score < bestScore)
                {
                    bestScore = score;
                    anchorPos = pos;
                    found = true;
                }
            }
            return found;
        }

        public static void MarkDirty() => _settingsDirty = true;

        public static void OnLevelLoaded()
        {
            if (!LumenPreferences.IsQuestDevice) return;
            // The new level brings its own reflection intensity; an original read before it
            // loaded is not written into it.
            _origReflectionIntensity = -1.0f;
            // State is cleared before the delayed build is armed, and the full pool budget is
            // restored so frame-time trimming starts fresh on each level.
            ClearSceneState();
            _scanLevelAt = Time.unscaledTime + 1.25f;
            _settingsDirty = true;
            _fpsTrimmedPoolBudget = PoolCapacity;
            ApplyPipelineSettings();
        }

        public static void OnLevelUnloaded()
        {
            if (!LumenPreferences.IsQuestDevice) return;
            ClearSceneState();
            _scanLevelAt = -1f;
        }

        public static void OnUpdate()
        {
            if (!LumenPreferences.IsQuestDevice) return;
            
            float now = Time.unscaledTime;
            // Clamping dt to the 1–100 ms range keeps a stall from dragging the average or making
            // fades jump; a 0.5 s hitch counts as 100 ms.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.1f);
            // Each frame blends in 5% of the new sample. Starting from 11.1 ms, a 22 ms frame
            // moves the average to about 11.65 ms.
            _smoothedFrameMs = Mathf.Lerp(_smoothedFrameMs, dt * 1000f, 0.05f);

            if (now >= _nextFpsCheckAt) 
            { 
                _nextFpsCheckAt = now + 0.5f; 
                // The budget is refreshed before UpdateWorldLightPool runs, so the pool always
                // sees the latest value.
                UpdateAdaptiveBudget(); 
            }

            if (_scanLevelAt > 0f && now >= _scanLevelAt)
            {
                // The timer is cleared before the build so the build runs only once per arming.
                // Setting the dirty flag afterward lets the same frame's settings pass cover the
                // new rig.
                _scanLevelAt = -1f;
                BuildLevelLightingRig();
                _settingsDirty = true;
            }

            if (_settingsDirty)
            {
                // The flag is cleared before applying, so a MarkDirty raised during the apply
                // survives until the next frame.
                _settingsDirty = false;
                ApplyPipelineSettings();
                ApplySceneLightAndProbeSettings();
            }

            UpdateWorldLightPool(now, dt);
        }

        /// <summary>
        /// Uses hysteresis. Above 20.5 ms the budget loses one light per half-second check, down to
        /// a floor of 2. Below 15.2 ms it gains one, up to the user's value, and in between it
        /// stays put. With a budget of 8 at 22 ms, it reaches 2 after six checks, which is about 3
        /// seconds.
        /// </summary>
        private static void UpdateAdaptiveBudget()
        {
            int userBudget = Mathf.Clamp(LumenPreferences.MaxWorldPoolLights.Value, 0, PoolCapacity);
            if (!LumenPreferences.AdaptiveFpsGuard.Value) { _fpsTrimmedPoolBudget = userBudget; return; }

            if (_smoothedFrameMs > 20.5f && _fpsTrimmedPoolBudget > 2) _fpsTrimmedPoolBudget = Mathf.Max(2, _fpsTrimmedPoolBudget - 1);
            else if (_smoothedFrameMs < 15.2f && _fpsTrimmedPoolBudget < userBudget) _fpsTrimmedPoolBudget++;
            // This final clamp also applies when the user lowers the setting; a user budget of 0
            // or 1 goes below the floor of 2.
            _fpsTrimmedPoolBudget = Mathf.Min(_fpsTrimmedPoolBudget, userBudget);
        }

        /// <summary>
        /// Samples the ambient spherical-harmonics probe straight up and in four tilted upward
        /// directions, then keeps the brightest using Rec. 709 luminance weights. If anything
        /// throws, the defaults set here are kept.
        /// </summary>
        private static void EstimateAmbientSunDirectionAndColor(out Vector3 sunForwardDir, out Color sunColor)
        {
            sunForwardDir = new Vector3(0.28f, -0.90f, 0.30f).normalized;
            sunColor = new Color(1.0f, 0.97f, 0.92f);

            try
            {
                SphericalHarmonicsL2 ambientProbe = RenderSettings.ambientProbe;
                Il2CppStructArray<Vector3> testDirs = new(new Vector3[] {
                    Vector3.up, new Vector3(0.55f, 0.8f, 0.22f).normalized,
                    new Vector3(-0.55f, 0.8f, 0.22f).normalized, new Vector3(0.22f, 0.8f, -0.55f).normalized,
                    new Vector3(-0.22f, 0.8f, -0.55f).normalized
                });
                Il2CppStructArray<Color> result = new(5);
                ambientProbe.Evaluate(testDirs, result);

                float bestLum = -1.0f;
                int bestIdx = 0;
                for (int i = 0; i < 5; i++)
                {
                    Color c = result[i];
                    float lum = c.r * 0.2126f + c.g * 0.7152f + c.b * 0.0722f;
                    if (lum > bestLum) { bestLum = lum; bestIdx = i; }
                }

                // Below 0.01 luminance the probe is treated as empty and the defaults stand.
                if (bestLum > 0.01f)
                {
                    // The brightest direction is biased by a fixed offset and renormalized. The
                    // sun's forward vector is its negation, because the light travels from the sky
                    // downward.
                    Vector3 skyDir = (testDirs[bestIdx] + new Vector3(0.22f, 0.35f, 0.18f)).normalized;
                    sunForwardDir = -skyDir;
                    Color skyColor = result[bestIdx];
                    float maxC = Mathf.Max(0.05f, Mathf.Max(skyColor.r, Mathf.Max(skyColor.g, skyColor.b)));
                    // The sky color is divided by its largest channel, with a floor of 0.05, then
                    // blended 55% away from white. For example, (0.4, 0.5, 0.8) becomes (0.5,
                    // 0.625, 1), and the blend gives about (0.725, 0.794, 1).
                    sunColor = Color.Lerp(Color.white, skyColor / maxC, 0.55f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds _anchors from every enabled, active MeshRenderer. It skips the listed layers,
        /// anything under the player rig, anything under a non-kinematic Rigidbody, and bounds
        /// whose diagonal falls outside 0.08–24 m. Scanning stops at 96 anchors.
        /// </summary>
        private static void ScanEmissiveWorldAnchors()
        {
            _anchors.Clear();
            Transform? playerRigBase = Player.RigManager != null ? Player.RigManager.transform : null;
            Il2CppArrayBase<MeshRenderer>? renderers = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
            if (renderers == null) return;

            for (int i = 0; i < renderers.Length; i++)
            {
                if (_anchors.Count >= 96) break;
                MeshRenderer mr = renderers[i];
                if (mr == null || mr.Pointer == IntPtr.Zero || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;
                int layer = mr.gameObject.layer;
                if (layer == 5 || layer == 8 || layer == 15) continue;
                if (playerRigBase != null && mr.transform.IsChildOf(playerRigBase)) continue;
                Rigidbody? rb = mr.GetComponentInParent<Rigidbody>();
                if (rb != null && rb.isKinematic == false) continue;

                Bounds bounds = mr.bounds;
                float diagonal = bounds.size.magnitude;
                if (diagonal < 0.08f || diagonal > 24f) continue;
                if (!TryExtractEmissiveColor(mr, out Color finalColor, out float weight)) continue;

                Vector3 anchorPos = bounds.center;
                // When nothing overlaps a 0.12 m sphere 0.22 m below the bounds center, the anchor
                // is lowered 0.18 m; otherwise the center is kept.
                if (!Physics.CheckSphere(anchorPos - Vector3.up * 0.22f, 0.12f)) anchorPos -= Vector3.up * 0.18f;

                bool merged = false;
                for (int m = 0; m < _anchors.Count; m++)
                {
                    // 12.96 is 3.6 squared, so a source within 3.6 m of an existing anchor folds
                    // into the first such anchor instead of adding a new one.
                    if ((_anchors[m].Position - anchorPos).sqrMagnitude < 12.96f) 
                    { 
                        var updated = _anchors[m]; 
                        // Only a stronger source changes the anchor. Its position moves halfway,
                        // its color moves 60% toward the new one, and its weight grows by 0.25,
                        // capped at 2.0; for example, 0.95 becomes 1.2. A weaker source is
                        // absorbed with no change.
                        if (weight > updated.Weight) { 
                            updated.Position = Vector3.Lerp(updated.Position, anchorPos, 0.5f); 
                            updated.Color = Color.Lerp(updated.Color, finalColor, 0.6f); 
                             updated.Weight = Mathf.Min(2.0f, updated.Weight + 0.25f); 
                            _anchors[m] = updated; 
                        } 
                        merged = true; 
                        break; 
                    }
                }

                if (!merged) _anchors.Add(new EmissiveAnchor { Position = anchorPos, Color = finalColor, Weight = Mathf.Clamp(weight, 0.55f, 1.85f) });
            }
        }

        /// <summary>
        /// Checks the shared materials in order, and the first one that qualifies decides the
        /// result; on failure the out values remain white and 1. A material counts as a likely glow
        /// when its shader name or material name contains one of the listed substrings, ignoring
        /// case.
        /// </summary>
        private static bool TryExtractEmissiveColor(MeshRenderer mr, out Color finalColor, out float weight)
        {
            finalColor = Color.white;
            weight = 1.0f;
            Il2CppReferenceArray<Material>? shared = mr.sharedMaterials;
            if (shared == null) return false;

            for (int s = 0; s < shared.Length; s++)
            {
                Material? m = shared[s];
                if (m == null || m.Pointer == IntPtr.Zero) continue;
                // Null names become empty strings so the Contains checks never receive null.
                string n = m.name ?? "";
                string sh = m.shader != null ? (m.shader.name ?? "") : "";
                bool likelyGlow = sh.Contains("Emission", StringComparison.OrdinalIgnoreCase) || sh.Contains("Fluorescence", StringComparison.OrdinalIgnoreCase) || sh.Contains("Glow", StringComparison.OrdinalIgnoreCase) || sh.Contains("Lamp", StringComparison.OrdinalIgnoreCase) || sh.Contains("Lava", StringComparison.OrdinalIgnoreCase) || n.Contains("glow", StringComparison.OrdinalIgnoreCase) || n.Contains("neon", StringComparison.OrdinalIgnoreCase) || n.Contains("lamp", StringComparison.OrdinalIgnoreCase) || n.Contains("light", StringComparison.OrdinalIgnoreCase) || n.Contains("emiss", StringComparison.OrdinalIgnoreCase);

                if (m.HasProperty(IdEmissionColor))
                {
                    Color ec = m.GetColor(IdEmissionColor);
                    float maxEc = Mathf.Max(ec.r, Mathf.Max(ec.g, ec.b));
                    // The emission color must exceed 0.32 in its largest channel, and must also
                    // come from a likely-glow material, exceed 0.85, or have the _EMISSION
                    // keyword. For (2, 1, 0.5), the color becomes (1, 0.5, 0.25) and the weight
                    // 0.65 + 0.7 = 1.35.
                    if (maxEc > 0.32f && (likelyGlow || maxEc > 0.85f || m.IsKeywordEnabled("_EMISSION")))
                    { finalColor = ec / maxEc; weight = Mathf.Clamp(0.65f + maxEc * 0.35f, 0.65f, 1.85f); return true; }
                }

                // The fallback applies only to likely-glow materials. It prefers _BaseColor over
                // _Color, needs a peak above 0.2, and uses a fixed weight of 0.95.
                if (likelyGlow)
                {
                    Color bc = Color.white;
                    if (m.HasProperty(IdBaseColor)) bc = m.GetColor(IdBaseColor);
                    else if (m.HasProperty(IdColor)) bc = m.GetColor(IdColor);
                    float maxBc = Mathf.Max(bc.r, Mathf.Max(bc.g, bc.b));
                    if (maxBc > 0.2f) { finalColor = bc / maxBc; weight = 0.95f; return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing until _worldRoot exists. When lighting is switched off or there is nothing
        /// to show, enabled lights are turned off and freed at once, with no fade.
        /// </summary>
        private static void UpdateWorldLightPool(float now, float dt)
        {
            if (_worldRoot == null) return;

            bool canShow = LumenPreferences.ModEnabled.Value && LumenPreferences.EnablePerPixelLighting.Value && LumenPreferences.AutoRelightEmissives.Value && _anchors.Count > 0 && _fpsTrimmedPoolBudget > 0;
            if (!canShow)
            {
                for (int i = 0; i < PoolCapacity; i++) 
                { 
                    var p = _pool[i]; 
                    if (p?.Light != null && p.Light.enabled) 
                    { 
                        p.Light.enabled = false; p.AssignedAnchor = -1; p.CurrentFade = 0.0f; 
                    } 
                }
                return;
            }

            // Falls back to the main camera; with neither available, the method returns and leaves
            // the lights as they are.
            Transform? head = Player.Head != null ? Player.Head : Camera.main != null ? Camera.main.transform : null;
            if (head == null || head.Pointer == IntPtr.Zero) return;
            Vector3 headPos = head.position;

            // Slot reassignment runs every 85 ms, while the fades below run every frame.
            if (now >= _nextPoolTick)
            {
                _nextPoolTick = now + 0.085f;
                int targetActive = Mathf.Clamp(_fpsTrimmedPoolBudget, 0, PoolCapacity);
                // Scores start at 576 (24 squared). Because score is squared distance divided by
                // max(0.6, weight), an anchor qualifies only within 24·√weight metres. At 20 m,
                // weight 1.5 gives 266.7 and qualifies, while weight 0.6 gives 666.7 and is
                // rejected.
                for (int i = 0; i < targetActive; i++) { _bestIndices[i] = -1; _bestScores[i] = 24.0f * 24.0f; }

                for (int a = 0; a < _anchors.Count; a++)
                {
                    Vector3 deltaToAnchor = _anchors[a].Position - headPos;
                    float distSq = deltaToAnchor.sqrMagnitude;
                    float score = distSq / Mathf.Max(0.6f, _anchors[a].Weight);
                    // The lists stay sorted in ascending order. A candidate is compared with the
                    // worst entry kept; if it beats that entry, worse entries shift down one
                    // place, the last is dropped, and the candidate is inserted.
                    if (score >= _bestScores[targetActive - 1]) continue;
                    int insert = targetActive - 1;
                    while (insert > 0 && score < _bestScores[insert - 1]) { _bestScores[insert] = _bestScores[insert - 1]; _bestIndices[insert] = _bestIndices[insert - 1]; insert--; }
                    _bestScores[insert] = score; _bestIndices[insert] = a;
                }

                for (int p = 0; p < PoolCapacity; p++)
                {
                    var slot = _pool[p]; if (slot == null) continue;
                    bool stillWanted = false;
                    // A slot whose anchor is still wanted keeps it, and that entry is marked -2 so
                    // it cannot go to a second slot. Other slots are freed but keep their fade,
                    // which lets them fade out below.
                    if (slot.AssignedAnchor >= 0) for (int c = 0; c < targetActive; c++) { if (_bestIndices[c] == slot.AssignedAnchor) { _bestIndices[c] = -2; stillWanted = true; break; } }
                    if (!stillWanted) slot.AssignedAnchor = -1;
                }

                for (int filler = 0; filler < targetActive; filler++)
                {
                    int candidateIdx = _bestIndices[filler]; if (candidateIdx < 0) continue;
                    for (int p = 0; p < PoolCapacity; p++)
                    {
                        var slot = _pool[p]; if (slot == null || slot.AssignedAnchor >= 0) continue;
                        // A reused slot restarts from zero fade at the new anchor's position and
                        // color. When no slot is free, the candidate is skipped.
                        slot.AssignedAnchor = candidateIdx; slot.CurrentFade = 0.0f; slot.Trans!.position = _anchors[candidateIdx].Position; slot.Light!.color = _anchors[candidateIdx].Color;
                        break;
                    }
                }
            }

            float basePower = Mathf.Clamp(LumenPreferences.WorldLightIntensity.Value, 0.1f, 4.0f); float baseRange = Mathf.Clamp(LumenPreferences.WorldLightRange.Value, 1.5f, 18.0f);

            for (int i = 0; i < PoolCapacity; i++)
            {
                var slot = _pool[i]; if (slot?.Light == null) continue;
                // The bounds check guards against an index left over from before _anchors was
                // rebuilt.
                if (slot.AssignedAnchor >= 0 && slot.AssignedAnchor < _anchors.Count)
                {
                    EmissiveAnchor a = _anchors[slot.AssignedAnchor]; float distToAnchor = Vector3.Distance(headPos, a.Position);
                    // The target fade is 1 up to 14 m and falls linearly to 0 at 24 m, so 19 m
                    // gives 0.5. At 3.5 per second, a full fade-in takes about 0.29 s.
                    float targetFade = Mathf.Clamp01(1.0f - (distToAnchor - 14.0f) / 10.0f);
                    slot.CurrentFade = Mathf.MoveTowards(slot.CurrentFade, targetFade, dt * 3.5f);
                    // Range scales from 0.85 to 1.25 as weight rises toward 2; weight 1 gives
                    // 1.05. Intensity is power × weight × fade.
                    slot.Light.enabled = slot.CurrentFade > 0.01f; slot.Light.range = baseRange * Mathf.Lerp(0.85f, 1.25f, a.Weight * 0.5f); slot.Light.intensity = basePower * a.Weight * slot.CurrentFade;
                }
                else
                {
                    // Unassigned slots fade out at 4.5 per second, using the base power without
                    // weight, and are disabled once the fade reaches 0.01 or less.
                    if (slot.CurrentFade > 0f) { slot.CurrentFade = Mathf.MoveTowards(slot.CurrentFade, 0f, dt * 4.5f); slot.Light.intensity = basePower * slot.CurrentFade; if (slot.CurrentFade <= 0.01f) slot.Light.enabled = false; }
                    else if (slot.Light.enabled) slot.Light.enabled = false;
                }
            }
        }
    }
}
