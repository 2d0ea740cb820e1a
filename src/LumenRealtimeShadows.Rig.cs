/*
 * Builds and drives the realtime shadow rig: for each receiver slot, a gate quad with a clear-gate
 * child and three materials, plus a fullscreen stencil clear and a material that never draws, all
 * under one root object. EnsureInitialized builds the rig once the shader bank's shader and XY
 * quad exist, and builds it again when the scene has destroyed the root. Before any rebuild,
 * DestroyShadowRig removes the materials, copies and bookkeeping. UpdateWorldShadowDirection keeps
 * a smoothed light direction from the scene's sun or the dominant light. PlaceEntityShadows casts
 * from each ranked entity along that direction, or from a flashlight or overhead lamp, to find
 * floor and wall planes; it hands out slots in rank order and binds the entity's mesh copies to
 * them. SyncStereoAndStrength sets stereo keywords once per build and pushes the strength setting
 * whenever _dirty is set.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuestLumen;

/// <summary>
/// The shadow rig: receiver slots and their materials, light direction, held-item and entity
/// copies, and the copy bookkeeping.
/// </summary>
public static partial class LumenRealtimeShadows
{
    /// <summary>
    /// Shader modes: 0 draws the receiver quad in world space (gates), 1 projects a copy onto the
    /// slot's plane, 2 covers the whole view (the global stencil clear).
    /// </summary>
    private const float ModeGate = 0f;
    private const float ModeProject = 1f;
    private const float ModeFullscreen = 2f;
    /// <summary>
    /// Everything draws after the opaque and alpha-tested geometry has written depth. Each slot
    /// takes three queues in a row: gate, shadow copies, clear gate.
    /// </summary>
    private const int GlobalClearQueue = 2900;
    /// <summary>
    /// The slots use the upper stencil nibble only, leaving the lower bits to the game.
    /// </summary>
    private const int SlotStencilBits = 0xF0;
    /// <summary>
    /// Same solid world layers as the dynamic lights' ground probes.
    /// </summary>
    private const int SolidWorldLayers = -2081194809;

    /// <summary>
    /// Looked up once; InspectSubmeshMaterials reads both properties to recognise alpha-tested
    /// materials and their cutoff.
    /// </summary>
    private static readonly int IdCutoff = Shader.PropertyToID("_Cutoff");
    private static readonly int IdAlphaClip = Shader.PropertyToID("_AlphaClip");

    /// <summary>
    /// Cheap to call every frame: while the root and the player floor slot are alive it returns at
    /// once. Unity's overloaded null check also treats a root the scene destroyed as null, and that
    /// sends the call into a full rebuild.
    /// </summary>
    private static void EnsureInitialized()
    {
        if (_rigRoot != null && _slots[PlayerFloorSlot] != null)
            return;

        var sh = LumenShaderBank.RealtimeShadowShader;
        var quad = LumenShaderBank.SharedXYQuadMesh;
        // While the shader bank is not loaded, nothing is built or torn down, so the build is
        // simply tried again on the next call.
        if (sh == null || sh.Pointer == IntPtr.Zero || quad == null || quad.Pointer == IntPtr.Zero)
            return;

        // A rig the scene took down with it leaves materials and copies behind, which are dropped
        // before the new one is built.
        DestroyShadowRig();

        try
        {
            _rigRoot = new GameObject("QL_RealtimeShadowRig");

            for (int i = 0; i < TotalSlots; i++)
            {
                // Slots share the four upper stencil bits by index modulo 4: slot 0 gets 0x10,
                // slot 3 gets 0x80, and slot 4 gets 0x10 again. Queue q = 2901 + 3i gives each
                // slot three consecutive queues for gate, copies and clear gate (slot 5: 2916,
                // 2917, 2918), so slot i clears its bit before slot i + 4 marks it again.
                int bit = 1 << (4 + (i & 3));
                int q = GlobalClearQueue + 1 + i * 3;
                var s = new ShadowReceiverSlot { Index = i };
                // The gate sits behind the receiver, so ZTest Greater marks every pixel whose
                // visible surface lies in front of it: the receiver and whatever stands on it.
                s.MatGate = CreateShadowMaterial(sh, "QL_ShadowGate_" + i, q, ModeGate, 0f,
                    CompareFunction.Greater, bit, SlotStencilBits, bit, CompareFunction.Always, StencilOp.Replace);
                // Copies draw only on marked pixels and unmark them, so overlapping parts darken a
                // pixel once.
                s.MatShadow = CreateShadowMaterial(sh, "QL_Shadow_" + i, q + 1, ModeProject, 15f,
                    CompareFunction.LessEqual, bit, bit, bit, CompareFunction.Equal, StencilOp.Zero);
                // Drawn last of the slot's three queues, with the gate's depth test, it zeroes
                // this slot's bit over the gate's area. Pixels that no copy reached are therefore
                // unmarked before another slot reuses the bit.
                s.MatClearGate = CreateShadowMaterial(sh, "QL_ShadowGateClear_" + i, q + 2, ModeGate, 0f,
                    CompareFunction.Greater, 0, SlotStencilBits, bit, CompareFunction.Always, StencilOp.Zero);

                s.GateGo = new GameObject("QL_ShadowGate_" + i);
                s.GateTrans = s.GateGo.transform;
                s.GateTrans.SetParent(_rigRoot.transform, false);
                s.GateGo.AddComponent<MeshFilter>().sharedMesh = quad;
                ConfigurePlainRenderer(s.GateGo.AddComponent<MeshRenderer>(), s.MatGate);

                // The clear gate is a child at the identity pose, so it follows the gate and shows
                // and hides with it.
                s.ClearGateGo = new GameObject("QL_ShadowGateClear_" + i);
                s.ClearGateGo.transform.SetParent(s.GateTrans, false);
                s.ClearGateGo.AddComponent<MeshFilter>().sharedMesh = quad;
                ConfigurePlainRenderer(s.ClearGateGo.AddComponent<MeshRenderer>(), s.MatClearGate);

                // Gates start inactive, and their clear-gate children with them.
                s.GateGo.SetActive(false);
                _slots[i] = s;
            }

            // Queue 2900 runs before every slot's gate (the first gate is at 2901) and zeroes all
            // four slot bits across the whole view, so every slot starts from unmarked pixels.
            _matGlobalClear = CreateShadowMaterial(sh, "QL_ShadowGlobalClear", GlobalClearQueue, ModeFullscreen, 0f,
                CompareFunction.Always, 0, SlotStencilBits, SlotStencilBits, CompareFunction.Always, StencilOp.Zero);
            _globalClearGo = new GameObject("QL_ShadowGlobalClear");
            _globalClearGo.transform.SetParent(_rigRoot.transform, false);
            _globalClearGo.AddComponent<MeshFilter>().sharedMesh = quad;
            ConfigurePlainRenderer(_globalClearGo.AddComponent<MeshRenderer>(), _matGlobalClear);
            _globalClearGo.SetActive(false);

            // Never passes depth or stencil, so a submesh bound to it draws nothing.
            _matNoOp = CreateShadowMaterial(sh, "QL_ShadowNoOp", GlobalClearQueue, ModeProject, 0f,
                CompareFunction.Never, 0, 0, 0, CompareFunction.Never, StencilOp.Keep);

            _mpb = new MaterialPropertyBlock();
            // RaycastNonAlloc reports at most 24 hits into this buffer per cast.
            _rayHits = new Il2CppStructArray<RaycastHit>(24);
            // The receiver mask is reset to the solid world layers on every build.
            _worldReceiverMask = SolidWorldLayers;

            // New materials need their keywords and strength on the next sync.
            _stereoConfigured = false;
            _dirty = true;
        }
        catch (Exception e)
        {
            // Tearing down leaves _rigRoot null, so the next EnsureInitialized call attempts a
            // full build again.
            MelonLogger.Warning($"[QuestLumen] Realtime shadow rig failed to build: {e.Message}");
            DestroyShadowRig();
        }
    }

    private sealed partial class ShadowReceiverSlot
    {
        /// <summary>
        /// Returns one cutout variant of MatShadow per texture and cutoff, cached on the slot.
        /// Without a live texture, or without MatShadow, it returns MatShadow itself, which may be
        /// null.
        /// </summary>
        public Material GetCutoutMaterial(Texture tex, float cutoff)
        {
            if (tex == null || tex.Pointer == IntPtr.Zero || MatShadow == null)
                return MatShadow;

            // The key mixes the texture's instance id with the cutoff scaled by 1000 and rounded,
            // so cutoffs of 0.5 and 0.5004 both give 500 and share one material.
            int key = unchecked(tex.GetInstanceID() * 397) ^ Mathf.RoundToInt(cutoff * 1000f);
            // A cached material that was destroyed fails the null and pointer checks and is
            // replaced by a fresh copy under the same key.
            if (CutoutMatCache.TryGetValue(key, out var cached) && cached != null && cached.Pointer != IntPtr.Zero)
                return cached;

            // The copy keeps the slot's queue, stencil, keywords and strength.
            var m = new Material(MatShadow);
            m.name = MatShadow.name + "_Cutout";
            // HideAndDontSave keeps the copy through scene unloads; only DestroyShadowRig destroys
            // it.
            m.hideFlags = HideFlags.HideAndDontSave;
            m.SetTexture(IdBaseMap, tex);
            m.SetFloat(IdClip, cutoff);
            CutoutMatCache[key] = m;
            return m;
        }
    }

    /// <summary>
    /// Keywords are set once per build, because EnsureInitialized resets _stereoConfigured; a later
    /// change of stereo mode reaches the materials only when that flag is cleared again. Cutout
    /// copies made afterwards take their keywords from MatShadow when they are copied.
    /// </summary>
    private static void SyncStereoAndStrength()
    {
        if (!_stereoConfigured)
        {
            _stereoConfigured = true;
            bool stereo = LumenShaderBank.IsHeadsetStereoActive;
            LumenShaderBank.ConfigureStereoKeywords(_matGlobalClear, stereo);
            LumenShaderBank.ConfigureStereoKeywords(_matNoOp, stereo);
            for (int i = 0; i < TotalSlots; i++)
            {
                var s = _slots[i];
                if (s == null) continue;
                LumenShaderBank.ConfigureStereoKeywords(s.MatGate, stereo);
                LumenShaderBank.ConfigureStereoKeywords(s.MatShadow, stereo);
                LumenShaderBank.ConfigureStereoKeywords(s.MatClearGate, stereo);
                foreach (var m in s.CutoutMatCache.Values)
                    LumenShaderBank.ConfigureStereoKeywords(m, stereo);
            }
        }

        if (_dirty)
        {
            _dirty = false;
            // Clamped to 0..1, so a setting of 1.4 writes 1. Only shadow and cutout materials
            // receive the strength; gates and clears carry none.
            float k = Mathf.Clamp01(LumenPreferences.RealtimeShadowStrength.Value);
            for (int i = 0; i < TotalSlots; i++)
            {
                var s = _slots[i];
                if (s == null) continue;
                if (s.MatShadow != null) s.MatShadow.SetFloat(IdShadowK, k);
                foreach (var m in s.CutoutMatCache.Values)
                    if (m != null) m.SetFloat(IdShadowK, k);
            }
        }
    }

    /// <summary>
    /// Hides everything without destroying it, so the next frame that shows shadows reuses the
    /// built rig. Each SetActive or enabled write is guarded, so objects already in the wanted
    /// state aren't touched.
    /// </summary>
    private static void SetAllHidden()
    {
        for (int i = 0; i < TotalSlots; i++)
        {
            var s = _slots[i];
            if (s == null) continue;
            s.ActiveThisFrame = false;
            if (s.GateGo != null && s.GateGo.activeSelf) s.GateGo.SetActive(false);
        }
        if (_globalClearGo != null && _globalClearGo.activeSelf)
            _globalClearGo.SetActive(false);

        // Rigid copies live under their sources, not under the rig root, so each list is switched
        // off as well.
        SetCopyListEnabled(_avatarFloorCopies, false);
        SetCopyListEnabled(_avatarWallCopies, false);
        SetCopyListEnabled(_heldFloorCopies, false);
        SetCopyListEnabled(_heldWallCopies, false);
        DisableAllEntityCopies();

        // The root goes last; the gates are its children and were already switched off one by one.
        if (_rigRoot != null && _rigRoot.activeSelf)
            _rigRoot.SetActive(false);
    }

    /// <summary>
    /// Works on a partly built or already destroyed rig, because every object is null-checked
    /// first. Copies go first, then the slot materials with their cutout caches, then the root,
    /// which takes the gate objects with it.
    /// </summary>
    private static void DestroyShadowRig()
    {
        DestroyCopyList(_avatarFloorCopies);
        DestroyCopyList(_avatarWallCopies);
        DestroyCopyList(_heldFloorCopies);
        DestroyCopyList(_heldWallCopies);
        foreach (var g in _entityGroups.Values)
        {
            DestroyCopyList(g.FloorCopies);
            DestroyCopyList(g.WallCopies);
        }
        // Emptying the entity bookkeeping as well means no group or candidate keeps pointing at
        // destroyed copies.
        _entityGroups.Clear();
        _activeRankedEntities.Clear();
        _candidates.Clear();
        _staleEntityKeys.Clear();

        for (int i = 0; i < TotalSlots; i++)
        {
            var s = _slots[i];
            if (s == null) continue;
            if (s.MatGate != null) UnityEngine.Object.Destroy(s.MatGate);
            if (s.MatShadow != null) UnityEngine.Object.Destroy(s.MatShadow);
            if (s.MatClearGate != null) UnityEngine.Object.Destroy(s.MatClearGate);
            foreach (var m in s.CutoutMatCache.Values)
                if (m != null) UnityEngine.Object.Destroy(m);
            s.CutoutMatCache.Clear();
            _slots[i] = null;
        }

        if (_matGlobalClear != null) UnityEngine.Object.Destroy(_matGlobalClear);
        if (_matNoOp != null) UnityEngine.Object.Destroy(_matNoOp);
        // The gates and the clear quad go with the root.
        if (_rigRoot != null) UnityEngine.Object.Destroy(_rigRoot);
        _matGlobalClear = null;
        _matNoOp = null;
        _globalClearGo = null;
        _rigRoot = null;

        // Zeroing the held-weapon hash makes EnsureHeldWeaponCopies rebuild when items are next
        // held. With empty hands the hash comes out 0 again, and there is nothing to build.
        _observedAvatarId = 0;
        _builtAvatarId = 0;
        _heldWeaponRoots.Clear();
        _heldWeaponsHash = 0;
    }

    /// <summary>
    /// Runs every frame but throttles its two costly parts, both timed by now: the scene-wide
    /// search for a sun every 5 seconds, and the sky ray every 0.5 seconds.
    /// </summary>
    private static void UpdateWorldShadowDirection(float now, float dt, Vector3 camPos)
    {
        if (now >= _nextSunSearchAt)
        {
            _nextSunSearchAt = now + 5f;
            Light best = null;
            try
            {
                var rs = RenderSettings.sun;
                // RenderSettings.sun is used when usable. Otherwise lights of equal intensity keep
                // the first one found, since only a strictly brighter light replaces it.
                if (IsUsableSun(rs))
                {
                    best = rs;
                }
                else
                {
                    // Otherwise the brightest directional light of the scene.
                    float bestIntensity = -1f;
                    foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
                    {
                        if (!IsUsableSun(l) || l.intensity <= bestIntensity) continue;
                        bestIntensity = l.intensity;
                        best = l;
                    }
                }
            }
            catch { }
            // Assigned even when the search found nothing or threw, so a failed search falls back
            // to the dominant light direction until the next search.
            _sceneSun = best;
        }

        bool hasSun = IsUsableSun(_sceneSun);
        // A transform's forward is the direction the light travels, so -lightDir points from the
        // camera toward the light.
        var lightDir = hasSun ? _sceneSun.transform.forward : LumenPipelineAndWorldLighting.DominantLightDirection;

        if (now >= _nextSkyRayAt)
        {
            _nextSkyRayAt = now + 0.5f;
            var rigXform = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.transform : null;
            bool blocked = false;
            // Cast from the camera toward the light, up to 60 m. Hits on triggers, the player rig
            // or the mod's own objects don't count, and any other hit marks the light as blocked.
            // Without a sun the dominant direction is tested, and the result still steers the
            // overhead-lamp choice in PlaceEntityShadows.
            int n = Physics.RaycastNonAlloc(camPos, -lightDir, _rayHits, 60f, _worldReceiverMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n && !blocked; i++)
                blocked = !IsInvalidReceiverCollider(_rayHits[i].collider, rigXform, null);
            _sunSkyVisible = !blocked;
        }

        var target = hasSun && _sunSkyVisible ? lightDir : LumenPipelineAndWorldLighting.DominantLightDirection;
        // About 1 - e^-2.5 ≈ 0.92 of a change is taken up within a second.
        float k = 1f - Mathf.Exp(-dt * 2.5f);
        _smoothedWorldDir = Vector3.Slerp(_smoothedWorldDir, target.normalized, k).normalized;
    }

    private static bool IsUsableSun(Light l)
    {
        // The Pointer check also rejects a wrapper whose native object is gone.
        if (l == null || l.Pointer == IntPtr.Zero || l.type != LightType.Directional || !l.isActiveAndEnabled)
            return false;
        // The mod's own lights (the synthesized sun) are not the scene's sun.
        return !IsOwnObjectName(l.gameObject.name) && !IsOwnObjectName(l.transform.root.gameObject.name);
    }

    private static bool IsOwnObjectName(string n)
    {
        // A null name counts as not the mod's. The test is a case-sensitive prefix match, so
        // "ql_Lamp" does not count.
        n ??= "";
        return n.StartsWith("QL_", StringComparison.Ordinal) || n.StartsWith("QuestLumen_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Rebuilds the held-item copies only when the set of held roots changes. The change is
    /// detected by an order-sensitive hash of the roots' instance ids, left hand first.
    /// </summary>
    private static void EnsureHeldWeaponCopies()
    {
        var rigXform = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.transform : null;
        _heldWeaponRoots.Clear();
        int hash = 0;
        for (int h = 0; h < 2; h++)
        {
            var hand = h == 0 ? BoneLib.Player.LeftHand : BoneLib.Player.RightHand;
            if (hand == null || hand.Pointer == IntPtr.Zero) continue;
            var held = hand.m_CurrentAttachedGO;
            if (held == null || held.Pointer == IntPtr.Zero) continue;
            // An item parented into the rig has no root of its own, so the held object stands for
            // it.
            var root = ResolveEntityRoot(held.transform, rigXform) ?? held.transform;
            // Held with both hands, it is copied once.
            if (_heldWeaponRoots.Contains(root)) continue;
            _heldWeaponRoots.Add(root);
            // Example: a left root with id 10 and a right root with id 20 give 10 × 31 + 20 = 330,
            // while swapping hands gives 630 and forces a rebuild. Empty hands give 0, the value
            // DestroyShadowRig resets to.
            hash = unchecked(hash * 31 + root.GetInstanceID());
        }

        if (hash == _heldWeaponsHash)
            return;
        _heldWeaponsHash = hash;
        DestroyCopyList(_heldFloorCopies);
        DestroyCopyList(_heldWallCopies);

        var seen = new HashSet<int>();
        foreach (var root in _heldWeaponRoots)
        {
            foreach (var src in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                TryAddSkinnedShadowPair(src, seen, _heldFloorCopies, _heldWallCopies, PlayerFloorSlot, PlayerWallSlot, MaxHeldWeaponParts);
            // Skinned parts are limited by the cap passed to TryAddSkinnedShadowPair. Rigid parts
            // are checked here against the same floor-copy count, which both held roots share.
            foreach (var src in root.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (_heldFloorCopies.Count >= MaxHeldWeaponParts) break;
                TryAddRigidShadowPair(src, seen, _heldFloorCopies, _heldWallCopies, PlayerFloorSlot, PlayerWallSlot);
            }
        }
    }

    /// <summary>
    /// Example: a prop parented under the rig's hand returns null, so the caller uses the held
    /// object's own transform; a free-standing gun returns its top-level root.
    /// </summary>
    private static Transform ResolveEntityRoot(Transform t, Transform rig)
    {
        if (t == null || t.Pointer == IntPtr.Zero)
            return null;
        var root = t.root;
        // Parts of the rig, and a container holding the rig, are never an entity.
        if (rig != null && (t.IsChildOf(rig) || rig.IsChildOf(root)))
            return null;
        return root;
    }

    /// <summary>
    /// Returns null when the rig isn't built or no renderer under the root yields a copy. Skinned
    /// renderers are tried first, so they take precedence over rigid ones within
    /// MaxRenderersPerEntity. Disabled skinned renderers are skipped here; renderers on inactive
    /// objects are already left out by GetComponentsInChildren(false).
    /// </summary>
    private static EntityShadowGroup TryBuildEntityGroup(int rid, Transform root, bool isCharacter)
    {
        if (root == null || root.Pointer == IntPtr.Zero || _rigRoot == null)
            return null;

        var g = new EntityShadowGroup
        {
            RootId = rid,
            Root = root,
            IsCharacter = isCharacter,
            LastSeenTime = Time.unscaledTime
        };
        var seen = new HashSet<int>();
        Bounds acc = default;
        bool hasBounds = false;
        // Starting at -1 lets the first copied renderer become primary even if its bounds have
        // zero size. Later renderers replace it only when their squared size diagonal is strictly
        // larger.
        float primarySize = -1f;

        foreach (var src in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
        {
            if (g.FloorCopies.Count >= MaxRenderersPerEntity) break;
            if (!src.enabled) continue;
            if (!TryAddSkinnedShadowPair(src, seen, g.FloorCopies, g.WallCopies, FirstEntityFloorSlot, FirstEntityWallSlot, MaxRenderersPerEntity))
                continue;
            var b = src.bounds;
            EncapsulateBounds(ref acc, ref hasBounds, b);
            if (b.size.sqrMagnitude > primarySize)
            {
                primarySize = b.size.sqrMagnitude;
                g.PrimaryRenderer = src;
            }
        }

        foreach (var src in root.GetComponentsInChildren<MeshRenderer>(false))
        {
            if (g.FloorCopies.Count >= MaxRenderersPerEntity) break;
            if (!TryAddRigidShadowPair(src, seen, g.FloorCopies, g.WallCopies, FirstEntityFloorSlot, FirstEntityWallSlot))
                continue;
            var b = src.bounds;
            EncapsulateBounds(ref acc, ref hasBounds, b);
            if (b.size.sqrMagnitude > primarySize)
            {
                primarySize = b.size.sqrMagnitude;
                g.PrimaryRenderer = src;
            }
        }

        if (g.FloorCopies.Count == 0)
            return null;

        // ApproxRadius is the half-diagonal of the combined bounds: a 1 × 2 × 1 box has extents
        // (0.5, 1, 0.5), giving about 1.22. Tiny entities are raised to 0.1.
        g.ApproxRadius = Mathf.Max(0.1f, acc.extents.magnitude);
        return g;
    }

    /// <summary>
    /// Entities are visited in _activeRankedEntities order and take the next free floor and wall
    /// slots. Once EntityFloorSlotCount floor slots are used, later entities draw no floor shadow
    /// this frame. A slot is consumed only when PlaceSlotGateQuad accepts the plane.
    /// </summary>
    private static void PlaceEntityShadows(Vector3 camPos, float dt)
    {
        // Plane smoothing rate: at dt = 1/72 s, blend = 1 − e^−0.25 ≈ 0.22 per frame.
        float blend = 1f - Mathf.Exp(-dt * 18f);
        bool walls = LumenPreferences.EnableWallShadows.Value;
        var rigXform = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.transform : null;

        bool tacOn = false;
        Vector3 tacPos = Vector3.zero;
        Vector3 tacFwd = Vector3.forward;
        float tacRange = 0f;
        float tacAngle = 0f;
        if (LumenPreferences.EnableFlashlightShadows.Value)
            tacOn = LumenDynamicLights.TryGetActiveTacSpotlight(out tacPos, out tacFwd, out tacRange, out tacAngle);

        int nextFloor = 0;
        int nextWall = 0;
        for (int e = 0; e < _activeRankedEntities.Count; e++)
        {
            var g = _activeRankedEntities[e];
            if (g.Root == null || g.Root.Pointer == IntPtr.Zero || !g.Root.gameObject.activeInHierarchy)
            {
                SetCopyListEnabled(g.FloorCopies, false);
                SetCopyListEnabled(g.WallCopies, false);
                continue;
            }

            var pr = g.PrimaryRenderer;
            var center = pr != null && pr.Pointer != IntPtr.Zero ? pr.bounds.center : g.Root.position;

            // The tactical light wins for an entity inside its cone. Under a closed sky the
            // nearest overhead lamp replaces the sun.
            bool fromPoint = false;
            var lightPos = Vector3.zero;
            if (tacOn)
            {
                var toCaster = center - tacPos;
                float d = toCaster.magnitude;
                // The entity's centre must lie within the spotlight's range and within half its
                // cone angle. The 0.05 m minimum keeps the direction from the light well defined.
                if (d > 0.05f && d <= tacRange && Vector3.Angle(tacFwd, toCaster) <= tacAngle * 0.5f)
                {
                    fromPoint = true;
                    lightPos = tacPos;
                }
            }
            if (!fromPoint && !_sunSkyVisible
                && LumenPipelineAndWorldLighting.TryGetNearestOverheadAnchor(center, out var lamp))
            {
                fromPoint = true;
                lightPos = lamp;
            }
            var rayDir = fromPoint ? (center - lightPos).normalized : _smoothedWorldDir;

            // A zero maximum turns the wall search off, either because of the preference or
            // because every entity wall slot is taken.
            float maxWall = walls && nextWall < EntityWallSlotCount ? 10.5f : 0f;
            // Example: an ApproxRadius of 1.22 gives radius 3.66 and slab 9.76; an ApproxRadius of
            // 0.1 gives the minimums, 1.2 and 4.
            float radius = Mathf.Clamp(g.ApproxRadius * 3f, 1.2f, 7.4f);
            float slab = Mathf.Clamp(g.ApproxRadius * 8f, 4f, 16f);

            bool hFloor;
            RaycastHit bFloor;
            bool hWall;
            RaycastHit bWall;
            FindFloorAndWallPlanes(
                center, rayDir, rayDir, 28f, maxWall,
                g.Root, rigXform,
                out hFloor, out bFloor, out hWall, out bWall);

            bool floorDrawn = false;
            // The light must strike the front of the plane: a dot product below −0.12 means it
            // arrives more than about 7° from grazing.
            if (hFloor && nextFloor < EntityFloorSlotCount && Vector3.Dot(rayDir, bFloor.normal) < -0.12f)
            {
                // A first hit, or a normal more than about 23° off the smoothed one (dot below
                // 0.92), snaps the plane instead of easing toward it, so moving onto another
                // surface doesn't sweep the shadow across it.
                if (!g.HasFloorPlane || Vector3.Dot(bFloor.normal, g.SmoothedFloorN) < 0.92f)
                {
                    g.SmoothedFloorP = bFloor.point;
                    g.SmoothedFloorN = bFloor.normal;
                    g.HasFloorPlane = true;
                }
                else
                {
                    g.SmoothedFloorP = Vector3.Lerp(g.SmoothedFloorP, bFloor.point, blend);
                    g.SmoothedFloorN = Vector3.Slerp(g.SmoothedFloorN, bFloor.normal, blend).normalized;
                }

                int slot = FirstEntityFloorSlot + nextFloor;
                if (PlaceSlotGateQuad(_slots[slot], g.SmoothedFloorP, g.SmoothedFloorN, camPos, slab))
                {
                    nextFloor++;
                    floorDrawn = true;
                    // The single _mpb is refilled for each placement and applied right away, so
                    // each fill must stay paired with the ApplyCopiesState call for the same list.
                    if (fromPoint)
                        FillPointLightPropertyBlock(g.SmoothedFloorP, g.SmoothedFloorN, lightPos, 10.5f, g.SmoothedFloorP, radius);
                    else
                        FillDirectionalPropertyBlock(g.SmoothedFloorP, g.SmoothedFloorN, rayDir, 10.5f, g.SmoothedFloorP, radius);
                    ApplyCopiesState(g.FloorCopies, slot, true, _mpb);
                }
            }
            else
            {
                // Losing the plane clears the smoothing state, so the next hit snaps.
                g.HasFloorPlane = false;
            }
            // Copies of an entity that got no floor slot are switched off but keep their slot
            // binding.
            if (!floorDrawn)
                ApplyCopiesState(g.FloorCopies, -1, false, null);

            bool wallDrawn = false;
            // Walls need a steeper angle than floors: a dot product below −0.22, about 13° from
            // grazing.
            if (maxWall > 0f && hWall && Vector3.Dot(rayDir, bWall.normal) < -0.22f)
            {
                if (!g.HasWallPlane || Vector3.Dot(bWall.normal, g.SmoothedWallN) < 0.92f)
                {
                    g.SmoothedWallP = bWall.point;
                    g.SmoothedWallN = bWall.normal;
                    g.HasWallPlane = true;
                }
                else
                {
                    g.SmoothedWallP = Vector3.Lerp(g.SmoothedWallP, bWall.point, blend);
                    g.SmoothedWallN = Vector3.Slerp(g.SmoothedWallN, bWall.normal, blend).normalized;
                }

                int slot = FirstEntityWallSlot + nextWall;
                // The wall slab is capped at 14, while the floor slab can reach 16.
                if (PlaceSlotGateQuad(_slots[slot], g.SmoothedWallP, g.SmoothedWallN, camPos, Mathf.Min(slab, 14f)))
                {
                    nextWall++;
                    wallDrawn = true;
                    if (fromPoint)
                        FillPointLightPropertyBlock(g.SmoothedWallP, g.SmoothedWallN, lightPos, 11f, g.SmoothedWallP, radius);
                    else
                        FillDirectionalPropertyBlock(g.SmoothedWallP, g.SmoothedWallN, rayDir, 11f, g.SmoothedWallP, radius);
                    ApplyCopiesState(g.WallCopies, slot, true, _mpb);
                }
            }
            else
            {
                g.HasWallPlane = false;
            }
            if (!wallDrawn)
                ApplyCopiesState(g.WallCopies, -1, false, null);
        }
    }

    /// <summary>
    /// A copy is rebound only when its BoundSlot differs from the requested slot, so a copy staying
    /// on one slot keeps its bound materials across frames. Turning copies off never reads the slot
    /// (it may be −1) or the block; it only changes the enabled flag.
    /// </summary>
    private static void ApplyCopiesState(List<ShadowMeshCopy> list, int slot, bool on, MaterialPropertyBlock block)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var c = list[i];
            var r = c?.Renderer;
            // Rigid copies go with a destroyed source, so dead entries are skipped.
            if (r == null || r.Pointer == IntPtr.Zero)
                continue;
            if (on)
            {
                if (c.BoundSlot != slot)
                {
                    BindCopyToSlot(c, _slots[slot]);
                    c.BoundSlot = slot;
                }
                if (block != null)
                    r.SetPropertyBlock(block);
            }
            if (r.enabled != on)
                r.enabled = on;
        }
    }

    /// <summary>
    /// Unlike ApplyCopiesState, this only flips enabled and never rebinds, so re-enabled copies
    /// draw on whatever slot they were last bound to.
    /// </summary>
    private static void SetCopyListEnabled(List<ShadowMeshCopy> list, bool on)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var r = list[i]?.Renderer;
            if (r == null || r.Pointer == IntPtr.Zero)
                continue;
            if (r.enabled != on)
                r.enabled = on;
        }
    }

    /// <summary>
    /// Destroying a copy's GameObject takes its renderer with it. Entries whose objects are already
    /// gone are skipped, and the list is emptied either way.
    /// </summary>
    private static void DestroyCopyList(List<ShadowMeshCopy> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var go = list[i]?.Go;
            if (go != null && go.Pointer != IntPtr.Zero)
                UnityEngine.Object.Destroy(go);
        }
        list.Clear();
    }

    /// <summary>
    /// Fills the shared scratch arrays _tmpSolid, _tmpCutTex and _tmpCutoff for submeshes
    /// 0..subs−1. The arrays must hold at least subs entries, and their contents are valid only
    /// until the next call. Returns whether any submesh casts a shadow.
    /// </summary>
    private static bool InspectSubmeshMaterials(Renderer src, int subs, bool allowCutout)
    {
        var mats = src.sharedMaterials;
        bool any = false;
        for (int i = 0; i < subs; i++)
        {
            _tmpSolid[i] = false;
            _tmpCutTex[i] = null;
            _tmpCutoff[i] = 0f;

            // A submesh without a material of its own isn't drawn, so it casts nothing either.
            var m = mats != null && i < mats.Length ? mats[i] : null;
            if (m == null || m.Pointer == IntPtr.Zero)
                continue;
            if (IsOwnObjectName(m.name))
                continue;
            // Queues past 2500 are transparent.
            if (m.renderQueue > 2500)
                continue;

            // A material counts as alpha-tested if the _ALPHATEST_ON keyword is on or _AlphaClip
            // is above 0.5. With allowCutout false, such a submesh casts as solid.
            bool clipped = m.IsKeywordEnabled("_ALPHATEST_ON")
                || (m.HasProperty(IdAlphaClip) && m.GetFloat(IdAlphaClip) > 0.5f);
            if (clipped && allowCutout && m.HasProperty(IdBaseMap))
            {
                var tex = m.GetTexture(IdBaseMap);
                // Without a texture to clip by, the submesh casts as solid.
                if (tex != null && tex.Pointer != IntPtr.Zero)
                {
                    _tmpCutTex[i] = tex;
                    // Example: a clipped material without a _Cutoff property uses 0.5.
                    _tmpCutoff[i] = m.HasProperty(IdCutoff) ? m.GetFloat(IdCutoff) : 0.5f;
                }
            }
            // Cutout submeshes are marked solid too; a non-null _tmpCutTex entry is what sets them
            // apart.
            _tmpSolid[i] = true;
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Returns true for colliders that must not receive shadows or block the sky: missing or dead
    /// colliders, triggers, anything under either ignore root, and the mod's own objects, judged by
    /// the object's name or its root's name.
    /// </summary>
    private static bool IsInvalidReceiverCollider(Collider c, Transform ignoreRootA, Transform ignoreRootB)
    {
        if (c == null || c.Pointer == IntPtr.Zero || c.isTrigger)
            return true;
        var t = c.transform;
        if (ignoreRootA != null && t.IsChildOf(ignoreRootA))
            return true;
        if (ignoreRootB != null && t.IsChildOf(ignoreRootB))
            return true;
        return IsOwnObjectName(c.gameObject.name) || IsOwnObjectName(t.root.gameObject.name);
    }
}
