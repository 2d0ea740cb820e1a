/*
 * Draws planar shadows for the player avatar, held items and nearby entities by rendering extra
 * copies of their meshes, which a custom shader flattens onto a floor or wall plane found by
 * raycasts. Each frame OnUpdate clears the twelve receiver slots' ActiveThisFrame flags and
 * updates the light direction. It rebuilds avatar copies when the avatar changes, rescans held
 * items and nearby entities on timers, then places each slot's gate quad and binds copies to it
 * through a shared MaterialPropertyBlock of plane, light and bounds vectors. Copies are made in
 * floor/wall pairs and stay disabled until a plane is found. Slots left unflagged are hidden at
 * the end of the frame, and the global clear object is shown only while any slot is active.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuestLumen;

/// <summary>
/// Realtime 3D shadows built from mesh copies projected onto floor and wall planes.
/// </summary>
public static partial class LumenRealtimeShadows
{
    /// <summary>
    /// Slot layout: 0 is the player floor, 1 the player wall, 2 to 9 the eight entity floors and 10
    /// to 11 the two entity walls, adding up to TotalSlots (1 + 1 + 8 + 2 = 12).
    /// </summary>
    private const int TotalSlots = 12;
    private const int PlayerFloorSlot = 0;
    private const int PlayerWallSlot = 1;
    private const int FirstEntityFloorSlot = 2;
    private const int EntityFloorSlotCount = 8;
    private const int FirstEntityWallSlot = 10;
    private const int EntityWallSlotCount = 2;
    /// <summary>
    /// Also caps the submesh count of every copy, so the 16-entry scratch arrays below must stay at
    /// least this large.
    /// </summary>
    private const int MaxHeldWeaponParts = 16;
    private const int MaxRenderersPerEntity = 14;
    /// <summary>
    /// Sent as the w component of the plane-normal vector in both property-block fillers.
    /// </summary>
    private const float SurfaceLift = 0.013f;

    private static GameObject _rigRoot;
    private static GameObject _globalClearGo;
    private static Material _matGlobalClear;
    private static Material _matNoOp;

    /// <summary>
    /// _observedAvatarId is the latest avatar instance seen and _builtAvatarId the one whose copies
    /// exist (0 means none). _avatarReadyAt delays building after a change.
    /// </summary>
    private static int _observedAvatarId;
    private static int _builtAvatarId;
    private static float _avatarReadyAt;

    private static int _heldWeaponsHash;
    private static float _nextHeldScanAt;

    /// <summary>
    /// Smoothed player receiver planes. The Has flags force a snap, not a blend, on the next hit
    /// after a miss.
    /// </summary>
    private static Vector3 _playerFloorP;
    private static Vector3 _playerFloorN = Vector3.up;
    private static bool _hasPlayerFloor;
    private static Vector3 _playerWallP;
    private static Vector3 _playerWallN = Vector3.forward;
    private static bool _hasPlayerWall;

    private static float _nextEntityScanAt;

    /// <summary>
    /// Shader property IDs are looked up once here so per-frame SetFloat/SetVector calls avoid
    /// string hashing.
    /// </summary>
    private static readonly int IdBaseMap = Shader.PropertyToID("_BaseMap");
    private static readonly int IdMode = Shader.PropertyToID("_QL_Mode");
    private static readonly int IdClip = Shader.PropertyToID("_QL_Clip");
    private static readonly int IdShadowK = Shader.PropertyToID("_QL_ShadowK");
    private static readonly int IdColorMask = Shader.PropertyToID("_QL_ColorMask");
    private static readonly int IdStencilRef = Shader.PropertyToID("_QL_StencilRef");
    private static readonly int IdStencilReadMask = Shader.PropertyToID("_QL_StencilReadMask");
    private static readonly int IdStencilWriteMask = Shader.PropertyToID("_QL_StencilWriteMask");
    private static readonly int IdStencilComp = Shader.PropertyToID("_QL_StencilComp");
    private static readonly int IdStencilPass = Shader.PropertyToID("_QL_StencilPass");
    private static readonly int IdZTest = Shader.PropertyToID("_QL_ZTest");
    private static readonly int IdPlanePoint = Shader.PropertyToID("_QL_ShPlanePoint");
    private static readonly int IdPlaneNormal = Shader.PropertyToID("_QL_ShPlaneNormal");
    private static readonly int IdLight = Shader.PropertyToID("_QL_ShLight");
    private static readonly int IdBounds = Shader.PropertyToID("_QL_ShBounds");

    private static readonly ShadowReceiverSlot[] _slots = new ShadowReceiverSlot[TotalSlots];
    private static readonly List<ShadowMeshCopy> _avatarFloorCopies = new();
    private static readonly List<ShadowMeshCopy> _avatarWallCopies = new();
    private static readonly List<Transform> _heldWeaponRoots = new(4);
    private static readonly List<ShadowMeshCopy> _heldFloorCopies = new();
    private static readonly List<ShadowMeshCopy> _heldWallCopies = new();

    /// <summary>
    /// Entity groups keyed by the root transform's instance ID. They survive between scans until
    /// RefreshNearbyEntities finds them stale.
    /// </summary>
    private static readonly Dictionary<int, EntityShadowGroup> _entityGroups = new();
    /// <summary>
    /// Scan candidates as (root, animated/character flag, ranking score). The score is squared
    /// camera distance, scaled down for characters so they outrank props at the same range.
    /// </summary>
    private static readonly List<ValueTuple<Transform, bool, float>> _candidates = new(32);
    private static readonly List<EntityShadowGroup> _activeRankedEntities = new(12);
    private static readonly List<int> _staleEntityKeys = new(16);

    private static bool _sunSkyVisible = true;
    /// <summary>
    /// Starting light direction before UpdateWorldShadowDirection smooths it toward the scene's
    /// value.
    /// </summary>
    private static Vector3 _smoothedWorldDir = new Vector3(0.3f, -0.88f, 0.25f).normalized;

    private static Light _sceneSun;
    private static float _nextSunSearchAt;
    private static float _nextSkyRayAt;
    private static MaterialPropertyBlock _mpb;
    /// <summary>
    /// Shared hit buffer for Physics.RaycastNonAlloc. FindFloorAndWallPlanes reuses the floor
    /// results for the wall pass when the rays match.
    /// </summary>
    private static Il2CppStructArray<RaycastHit> _rayHits;
    private static int _shadowLayer;
    private static bool _stereoConfigured;
    private static int _worldReceiverMask;
    /// <summary>
    /// Per-submesh scratch data that PackCopyMeta copies out right after InspectSubmeshMaterials
    /// runs. It is sized 16 to match MaxHeldWeaponParts, which bounds the submesh count.
    /// </summary>
    private static readonly bool[] _tmpSolid = new bool[16];
    private static readonly Texture[] _tmpCutTex = new Texture[16];
    private static readonly float[] _tmpCutoff = new float[16];
    private static bool _dirty = true;

    public static bool IsRenderingShadows { get; private set; }

    /// <summary>
    /// Clearing _stereoConfigured along with _dirty lets the next update redo the stereo setup as
    /// well.
    /// </summary>
    public static void MarkDirty()
    {
        _dirty = true;
        _stereoConfigured = false;
    }

    /// <summary>
    /// Timers are staggered 1.2 to 1.6 seconds ahead so sun search, held-item scan, entity scan and
    /// avatar build don't all run in the first frames of a new level.
    /// </summary>
    public static void OnLevelLoaded()
    {
        if (!LumenPreferences.IsQuestDevice)
            return;
        DestroyShadowRig();
        _sceneSun = null;
        _nextSunSearchAt = Time.unscaledTime + 1.4f;
        _nextHeldScanAt = Time.unscaledTime + 1.2f;
        _nextEntityScanAt = Time.unscaledTime + 1.6f;
        _avatarReadyAt = Time.unscaledTime + 1.2f;
        _hasPlayerFloor = false;
        _hasPlayerWall = false;
        _stereoConfigured = false;
        _dirty = true;
        IsRenderingShadows = false;
    }

    public static void OnLevelUnloaded()
    {
        if (!LumenPreferences.IsQuestDevice)
            return;
        DestroyShadowRig();
        IsRenderingShadows = false;
    }

    /// <summary>
    /// Shader state is driven through float properties, so the enum arguments are cast to float.
    /// HideAndDontSave keeps the material out of the hierarchy and out of saving. Clip starts at
    /// -1.
    /// </summary>
    private static Material CreateShadowMaterial(
        Shader sh,
        string name,
        int queue,
        float mode,
        float colorMask,
        CompareFunction zTest,
        int sRef,
        int sRead,
        int sWrite,
        CompareFunction sComp,
        StencilOp sPass)
    {
        var m = new Material(sh);
        m.name = name;
        m.hideFlags = HideFlags.HideAndDontSave;
        m.renderQueue = queue;
        m.SetFloat(IdMode, mode);
        m.SetFloat(IdClip, -1f);
        m.SetFloat(IdColorMask, colorMask);
        m.SetFloat(IdZTest, (float)zTest);
        m.SetFloat(IdStencilRef, sRef);
        m.SetFloat(IdStencilReadMask, sRead);
        m.SetFloat(IdStencilWriteMask, sWrite);
        m.SetFloat(IdStencilComp, (float)sComp);
        m.SetFloat(IdStencilPass, (float)sPass);
        return m;
    }

    /// <summary>
    /// Strips lighting, probes and shadow casting from a copy so it draws only what the shadow
    /// material produces. A null or dead renderer is ignored.
    /// </summary>
    private static void ConfigurePlainRenderer(Renderer r, Material mat = null)
    {
        if (r == null || r.Pointer == IntPtr.Zero)
            return;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.lightProbeUsage = LightProbeUsage.Off;
        r.reflectionProbeUsage = ReflectionProbeUsage.Off;
        if (mat != null)
            r.sharedMaterial = mat;
    }

    public static void OnUpdate()
    {
        if (!LumenPreferences.IsQuestDevice)
            return;

        // Any disabled preference, a strength at or below 0.02, or a missing rig or head hides
        // every slot and reports no shadows.
        if (!LumenPreferences.ModEnabled.Value
            || !LumenPreferences.EnableRealtimeShadows.Value
            || LumenPreferences.RealtimeShadowStrength.Value <= 0.02f
            || BoneLib.Player.RigManager == null || BoneLib.Player.Head == null)
        {
            IsRenderingShadows = false;
            SetAllHidden();
            return;
        }

        var cam = Camera.main;
        if (cam == null || cam.Pointer == IntPtr.Zero)
        {
            IsRenderingShadows = false;
            SetAllHidden();
            return;
        }

        EnsureInitialized();
        // If setup did not produce the rig or the first slot, nothing is placed this frame.
        if (_rigRoot == null || _slots[PlayerFloorSlot] == null)
        {
            IsRenderingShadows = false;
            return;
        }

        if (!_rigRoot.activeSelf) _rigRoot.SetActive(true);
        SyncStereoAndStrength();

        var camMask = cam.cullingMask;
        // Uses layer 0 if the camera renders it, otherwise the lowest layer in its culling mask.
        // For example, mask 0b1100 gives layer 2.
        _shadowLayer = (camMask & 1) != 0 ? 0 : FirstBitLayer(camMask);

        float now = Time.unscaledTime;
        // Clamping dt to 0.001 to 0.1 seconds keeps the exponential blends from jumping after a
        // hitch or stalling on a zero-length frame.
        float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.1f);
        var camPos = cam.transform.position;

        // Every slot starts unflagged. Only placement calls that succeed below flag it again, and
        // the loop at the end hides the rest.
        for (int i = 0; i < TotalSlots; i++)
            _slots[i].ActiveThisFrame = false;

        UpdateWorldShadowDirection(now, dt, camPos);
        EnsurePlayerAvatarCopies(now);
        // Held items are rescanned every 0.22 seconds, not every frame.
        if (now >= _nextHeldScanAt)
        {
            _nextHeldScanAt = now + 0.22f;
            EnsureHeldWeaponCopies();
        }
        PlacePlayerAndHeldShadows(camPos, dt);

        if (LumenPreferences.EnableNpcAndPropShadows.Value)
        {
            // The entity list is refreshed every 0.45 seconds, but entity shadows are still placed
            // every frame from the cached groups.
            if (now >= _nextEntityScanAt)
            {
                _nextEntityScanAt = now + 0.45f;
                RefreshNearbyEntities(now, camPos);
            }
            PlaceEntityShadows(camPos, dt);
        }
        else
        {
            DisableAllEntityCopies();
        }

        // SetActive is called only when the state actually changes, avoiding repeated toggles per
        // frame.
        bool anyActive = false;
        for (int i = 0; i < TotalSlots; i++)
        {
            bool want = _slots[i].ActiveThisFrame;
            if (want) anyActive = true;
            if (_slots[i].GateGo.activeSelf != want)
                _slots[i].GateGo.SetActive(want);
        }

        if (_globalClearGo != null)
        {
            if (anyActive)
            {
                _globalClearGo.layer = _shadowLayer;
                // The clear object is kept 1.5 units in front of the camera on the shadow layer so
                // it stays in view while any slot draws.
                _globalClearGo.transform.position = camPos + cam.transform.forward * 1.5f;
            }
            if (_globalClearGo.activeSelf != anyActive)
                _globalClearGo.SetActive(anyActive);
        }

        IsRenderingShadows = anyActive;
    }

    private static void DisableAllEntityCopies()
    {
        foreach (var g in _entityGroups.Values)
        {
            SetCopyListEnabled(g.FloorCopies, false);
            SetCopyListEnabled(g.WallCopies, false);
        }
    }

    /// <summary>
    /// Scans bits 0 to 30. A mask with no bit set in that range, such as 0 or only bit 31, falls
    /// back to layer 0.
    /// </summary>
    private static int FirstBitLayer(int mask)
    {
        for (int i = 0; i < 31; i++)
            if ((mask & (1 << i)) != 0) return i;
        return 0;
    }

    /// <summary>
    /// Building happens in two stages. A new avatar instance destroys the old copies and starts a
    /// 0.65-second wait. Once the wait passes, copies are built exactly once for that instance. A
    /// dirty or inactive avatar defers both stages.
    /// </summary>
    private static void EnsurePlayerAvatarCopies(float now)
    {
        var rig = BoneLib.Player.RigManager;
        if (rig == null || rig.Pointer == IntPtr.Zero || rig._avatarDirty)
            return;
        var avatar = rig.avatar;
        if (avatar == null || avatar.Pointer == IntPtr.Zero || !avatar.gameObject.activeInHierarchy)
            return;

        int id = avatar.GetInstanceID();
        if (id != _observedAvatarId)
        {
            _observedAvatarId = id;
            _avatarReadyAt = now + 0.65f;
            DestroyCopyList(_avatarFloorCopies);
            DestroyCopyList(_avatarWallCopies);
            _builtAvatarId = 0;
        }

        if (id == _builtAvatarId || now < _avatarReadyAt)
            return;

        // Clearing again is harmless when the lists are already empty, and it covers a build where
        // the observed id did not change.
        DestroyCopyList(_avatarFloorCopies);
        DestroyCopyList(_avatarWallCopies);
        _builtAvatarId = id;

        // The shared set keeps a renderer found both in the child search and in the head or hair
        // arrays from getting two copy pairs. Skinned pairs stop at 24 floor copies.
        var seenAvatar = new HashSet<int>();
        // Skinned meshes under the avatar
        foreach (var src in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            TryAddSkinnedShadowPair(src, seenAvatar, _avatarFloorCopies, _avatarWallCopies, PlayerFloorSlot, PlayerWallSlot, 24);

        // Head + hair meshes from the avatar's own arrays.
        if (avatar.headMeshes != null)
        {
            foreach (var src in avatar.headMeshes)
                TryAddSkinnedShadowPair(src, seenAvatar, _avatarFloorCopies, _avatarWallCopies, PlayerFloorSlot, PlayerWallSlot, 24);
        }
        if (avatar.hairMeshes != null)
        {
            foreach (var src in avatar.hairMeshes)
                TryAddSkinnedShadowPair(src, seenAvatar, _avatarFloorCopies, _avatarWallCopies, PlayerFloorSlot, PlayerWallSlot, 24);
        }

        // Non-skinned mesh renderers on the avatar.
        foreach (var src in avatar.GetComponentsInChildren<MeshRenderer>(false))
        {
            // Rigid parts only fill the room left up to 28 floor copies, counted together with the
            // skinned ones.
            if (_avatarFloorCopies.Count >= 28)
                break;
            TryAddRigidShadowPair(src, seenAvatar, _avatarFloorCopies, _avatarWallCopies, PlayerFloorSlot, PlayerWallSlot);
        }

        MelonLogger.Msg($"[QuestLumen] Built Realtime 3D Avatar Shadow Rig ({_avatarFloorCopies.Count} meshes incl. head/hair/hands)");
    }

    /// <summary>
    /// Anchors on the pelvis, or 0.72 below the camera without one. It casts the same ray for floor
    /// and wall so FindFloorAndWallPlanes can reuse the floor hits, since the wall range (10.5)
    /// fits inside the floor range (28).
    /// </summary>
    private static void PlacePlayerAndHeldShadows(Vector3 camPos, float dt)
    {
        if (_avatarFloorCopies.Count == 0 && _heldFloorCopies.Count == 0)
            return;

        var rigXform = BoneLib.Player.RigManager.transform;
        var pelvis = BoneLib.Player.PhysicsRig?.torso?.rbPelvis;
        var anchor = pelvis != null ? pelvis.position : camPos - Vector3.up * 0.72f;
        var rayDir = _smoothedWorldDir;

        float maxFloor = 28f;
        // A wall range of 0 makes FindFloorAndWallPlanes skip the wall search entirely.
        float maxWall = LumenPreferences.EnableWallShadows.Value ? 10.5f : 0f;

        bool hFloor;
        RaycastHit bFloor;
        bool hWall;
        RaycastHit bWall;
        FindFloorAndWallPlanes(
            anchor, rayDir, rayDir, maxFloor, maxWall,
            rigXform, null,
            out hFloor, out bFloor, out hWall, out bWall);

        // Frame-rate independent smoothing factor. At dt = 1/72 s, exp(-0.25) ≈ 0.78, so blend ≈
        // 0.22 of the way to the new hit each frame.
        float blend = 1f - Mathf.Exp(-dt * 18f);
        bool playerFloorDrawn = false;

        // The surface must face against the light ray (dot below -0.12), so a floor seen edge-on
        // or from behind gives no shadow.
        if (hFloor && Vector3.Dot(rayDir, bFloor.normal) < -0.12f)
        {
            // If the normal turns by more than about 23 degrees (dot under 0.92), the plane snaps
            // to the new hit instead of blending, so the shadow jumps cleanly onto a new surface.
            if (!_hasPlayerFloor || Vector3.Dot(bFloor.normal, _playerFloorN) < 0.92f)
            {
                _playerFloorP = bFloor.point;
                _playerFloorN = bFloor.normal;
                _hasPlayerFloor = true;
            }
            else
            {
                _playerFloorP = Vector3.Lerp(_playerFloorP, bFloor.point, blend);
                _playerFloorN = Vector3.Slerp(_playerFloorN, bFloor.normal, blend).normalized;
            }

            // If the camera is not on the lit side of the plane, the gate is not placed and the
            // copies are disabled below.
            if (PlaceSlotGateQuad(_slots[PlayerFloorSlot], _playerFloorP, _playerFloorN, camPos, 16f))
            {
                playerFloorDrawn = true;
                // Reach 10.5 and radius 7.4 around the plane point bound how far the shader
                // projects the copies.
                FillDirectionalPropertyBlock(_playerFloorP, _playerFloorN, rayDir, 10.5f, _playerFloorP, 7.4f);
                ApplyCopiesState(_avatarFloorCopies, PlayerFloorSlot, true, _mpb);
                ApplyCopiesState(_heldFloorCopies, PlayerFloorSlot, true, _mpb);
            }
        }
        else
        {
            _hasPlayerFloor = false;
        }

        // Copies are disabled whenever the floor wasn't drawn, whether no plane was found or the
        // gate was rejected.
        if (!playerFloorDrawn)
        {
            ApplyCopiesState(_avatarFloorCopies, PlayerFloorSlot, false, null);
            ApplyCopiesState(_heldFloorCopies, PlayerFloorSlot, false, null);
        }

        bool playerWallDrawn = false;
        // Walls use a stricter facing test (-0.22) than floors.
        if (LumenPreferences.EnableWallShadows.Value && hWall && Vector3.Dot(rayDir, bWall.normal) < -0.22f)
        {
            if (!_hasPlayerWall || Vector3.Dot(bWall.normal, _playerWallN) < 0.92f)
            {
                _playerWallP = bWall.point;
                _playerWallN = bWall.normal;
                _hasPlayerWall = true;
            }
            else
            {
                _playerWallP = Vector3.Lerp(_playerWallP, bWall.point, blend);
                _playerWallN = Vector3.Slerp(_playerWallN, bWall.normal, blend).normalized;
            }

            if (PlaceSlotGateQuad(_slots[PlayerWallSlot], _playerWallP, _playerWallN, camPos, 14f))
            {
                playerWallDrawn = true;
                FillDirectionalPropertyBlock(_playerWallP, _playerWallN, rayDir, 11f, _playerWallP, 6.5f);
                ApplyCopiesState(_avatarWallCopies, PlayerWallSlot, true, _mpb);
                ApplyCopiesState(_heldWallCopies, PlayerWallSlot, true, _mpb);
            }
        }
        else
        {
            _hasPlayerWall = false;
        }

        if (!playerWallDrawn)
        {
            ApplyCopiesState(_avatarWallCopies, PlayerWallSlot, false, null);
            ApplyCopiesState(_heldWallCopies, PlayerWallSlot, false, null);
        }
    }

    /// <summary>
    /// Gathers candidates in three passes: AI brains within 18 units (324 = 18²) with score
    /// d²×0.45, pooled objects within 15 units scored ×0.55 when skinned, and non-kinematic
    /// rigidbodies within 14 units. The list is sorted by score, and groups are built or reused for
    /// the first eight that succeed. For example, a brain at 10 units scores 45 and outranks a
    /// crate at 7 units scoring 49.
    /// </summary>
    private static void RefreshNearbyEntities(float now, Vector3 camPos)
    {
        _candidates.Clear();
        var rigXform = BoneLib.Player.RigManager != null
            ? BoneLib.Player.RigManager.transform
            : null;
        // Deduplicates roots across all three passes, so a root found as a brain is not added
        // again as a poolee or body.
        var seen = new HashSet<int>();

        // An exception ends only the current pass. Candidates already gathered are kept and the
        // next pass still runs.
        try
        {
            var brains = UnityEngine.Object.FindObjectsOfType<Il2CppSLZ.Marrow.AI.AIBrain>();
            if (brains != null)
            {
                foreach (var brain in brains)
                {
                    if (brain == null || brain.Pointer == IntPtr.Zero || !brain.gameObject.activeInHierarchy)
                        continue;
                    var root = ResolveEntityRoot(brain.transform, rigXform);
                    if (root == null) continue;
                    if (rigXform != null && root.IsChildOf(rigXform)) continue;
                    if (_heldWeaponRoots.Contains(root)) continue;
                    int rid = root.GetInstanceID();
                    if (!seen.Add(rid)) continue;
                    float d2 = (root.position - camPos).sqrMagnitude;
                    if (d2 > 324f) continue;
                    _candidates.Add((root, true, d2 * 0.45f));
                }
            }
        }
        catch { }

        try
        {
            var poolees = UnityEngine.Object.FindObjectsOfType<Il2CppSLZ.Marrow.Pool.Poolee>();
            if (poolees != null)
            {
                foreach (var p in poolees)
                {
                    if (p == null || p.Pointer == IntPtr.Zero || !p.gameObject.activeInHierarchy)
                        continue;
                    string pn = p.gameObject.name ?? "";
                    // Skips objects with this mod's own name prefix.
                    if (pn.StartsWith("QuestLumen_", StringComparison.Ordinal))
                        continue;
                    var root = p.transform;
                    if (rigXform != null && root.IsChildOf(rigXform)) continue;
                    if (_heldWeaponRoots.Contains(root)) continue;
                    int rid = root.GetInstanceID();
                    if (!seen.Add(rid)) continue;
                    float d2 = (root.position - camPos).sqrMagnitude;
                    if (d2 > 225f) continue;
                    bool anim = root.GetComponentInChildren<SkinnedMeshRenderer>() != null;
                    _candidates.Add((root, anim, anim ? d2 * 0.55f : d2));
                }
            }
        }
        catch { }

        try
        {
            var bodies = UnityEngine.Object.FindObjectsOfType<Rigidbody>();
            if (bodies != null)
            {
                foreach (var rb in bodies)
                {
                    if (rb == null || rb.Pointer == IntPtr.Zero || rb.isKinematic || !rb.gameObject.activeInHierarchy)
                        continue;
                    var root = ResolveEntityRoot(rb.transform, rigXform);
                    if (root == null) continue;
                    if (rigXform != null && root.IsChildOf(rigXform)) continue;
                    if (_heldWeaponRoots.Contains(root)) continue;
                    int rid = root.GetInstanceID();
                    if (!seen.Add(rid)) continue;

                    // Only bodies check this: a body whose root sits inside any earlier
                    // candidate's hierarchy is skipped, so parts of a character already listed
                    // don't get their own group.
                    bool dup = false;
                    for (int j = 0; j < _candidates.Count; j++)
                    {
                        if (root.IsChildOf(_candidates[j].Item1))
                        {
                            dup = true;
                            break;
                        }
                    }
                    if (dup) continue;

                    float d2 = (root.position - camPos).sqrMagnitude;
                    if (d2 > 196f) continue;
                    _candidates.Add((root, false, d2));
                }
            }
        }
        catch { }

        _candidates.Sort(static (a, b) => a.Item3.CompareTo(b.Item3));

        _activeRankedEntities.Clear();
        // Stops at eight ranked groups. A candidate whose group can't be built is skipped without
        // using one of the eight places.
        for (int i = 0; i < _candidates.Count && _activeRankedEntities.Count < EntityFloorSlotCount; i++)
        {
            var c = _candidates[i];
            int rid = c.Item1.GetInstanceID();
            // A cached group whose root was destroyed is rebuilt under the same key.
            if (!_entityGroups.TryGetValue(rid, out var g) || g.Root == null || g.Root.Pointer == IntPtr.Zero)
            {
                g = TryBuildEntityGroup(rid, c.Item1, c.Item2);
                if (g == null) continue;
                _entityGroups[rid] = g;
            }
            g.LastSeenTime = now;
            _activeRankedEntities.Add(g);
        }

        // Groups that are destroyed, inactive, or unranked for over 4 seconds lose their copies
        // and their entry. Groups that are alive but unranked only have their copies disabled, so
        // they can return without a rebuild.
        _staleEntityKeys.Clear();
        foreach (var kv in _entityGroups)
        {
            var g = kv.Value;
            if (g.Root == null || g.Root.Pointer == IntPtr.Zero
                || !g.Root.gameObject.activeInHierarchy || (now - g.LastSeenTime) > 4f)
            {
                DestroyCopyList(g.FloorCopies);
                DestroyCopyList(g.WallCopies);
                _staleEntityKeys.Add(kv.Key);
                continue;
            }
            if (!_activeRankedEntities.Contains(g))
            {
                SetCopyListEnabled(g.FloorCopies, false);
                SetCopyListEnabled(g.WallCopies, false);
            }
        }

        // Keys are removed after enumeration because the dictionary can't be changed while it is
        // being iterated.
        for (int i = 0; i < _staleEntityKeys.Count; i++)
            _entityGroups.Remove(_staleEntityKeys[i]);
    }

    /// <summary>
    /// The first bounds is copied in directly, so the default zero-size box at the origin never
    /// gets encapsulated into the result.
    /// </summary>
    private static void EncapsulateBounds(ref Bounds acc, ref bool initialized, Bounds b)
    {
        if (!initialized)
        {
            acc = b;
            initialized = true;
        }
        else
            acc.Encapsulate(b);
    }

    /// <summary>
    /// camDist is the camera's signed height above the plane. A camera behind the plane or within
    /// 0.04 of it gives false. The quad sits behind the surface by 0.55×camDist, clamped to 0.05 to
    /// 0.42. For example, a camera 1.6 above the floor gives 0.88, which clamps to 0.42.
    /// </summary>
    private static bool PlaceSlotGateQuad(
        ShadowReceiverSlot slot,
        Vector3 planeP,
        Vector3 planeN,
        Vector3 camPos,
        float slabSize)
    {
        float camDist = Vector3.Dot(camPos - planeP, planeN);
        if (camDist <= 0.04f)
            return false;

        float toward = Mathf.Clamp(camDist * 0.55f, 0.05f, 0.42f);
        // For a near-vertical normal, forward is used as the up hint so LookRotation doesn't get
        // parallel forward and up vectors.
        var up = Mathf.Abs(planeN.y) < 0.92f ? Vector3.up : Vector3.forward;
        var rot = Quaternion.LookRotation(planeN, up);

        slot.GateGo.layer = _shadowLayer;
        slot.ClearGateGo.layer = _shadowLayer;
        slot.GateTrans.SetPositionAndRotation(planeP - planeN * toward, rot);
        slot.GateTrans.localScale = new Vector3(slabSize, slabSize, 1f);
        slot.ActiveThisFrame = true;
        return true;
    }

    /// <summary>
    /// The w components carry extra scalars: reach, SurfaceLift, a light-type flag (0 here for a
    /// direction), and the radius around the anchor.
    /// </summary>
    private static void FillDirectionalPropertyBlock(
        Vector3 planeP,
        Vector3 planeN,
        Vector3 rayDir,
        float maxReach,
        Vector3 anchor,
        float maxRadius)
    {
        _mpb.Clear();
        _mpb.SetVector(IdPlanePoint, new Vector4(planeP.x, planeP.y, planeP.z, maxReach));
        _mpb.SetVector(IdPlaneNormal, new Vector4(planeN.x, planeN.y, planeN.z, SurfaceLift));
        _mpb.SetVector(IdLight, new Vector4(rayDir.x, rayDir.y, rayDir.z, 0f));
        _mpb.SetVector(IdBounds, new Vector4(anchor.x, anchor.y, anchor.z, maxRadius));
    }

    private static void FillPointLightPropertyBlock(
        Vector3 planeP,
        Vector3 planeN,
        Vector3 lightPos,
        float maxReach,
        Vector3 anchor,
        float maxRadius)
    {
        _mpb.Clear();
        _mpb.SetVector(IdPlanePoint, new Vector4(planeP.x, planeP.y, planeP.z, maxReach));
        _mpb.SetVector(IdPlaneNormal, new Vector4(planeN.x, planeN.y, planeN.z, SurfaceLift));
        // w = 1 marks the light vector as a position, where the directional filler uses 0.
        _mpb.SetVector(IdLight, new Vector4(lightPos.x, lightPos.y, lightPos.z, 1f));
        _mpb.SetVector(IdBounds, new Vector4(anchor.x, anchor.y, anchor.z, maxRadius));
    }

    /// <summary>
    /// Per submesh: a non-solid entry gets the no-op material, an entry with a cutout texture gets
    /// the slot's cutout material for that texture and cutoff, and any other gets the slot's plain
    /// shadow material. A single submesh is assigned directly, without building an array.
    /// </summary>
    private static void BindCopyToSlot(ShadowMeshCopy copy, ShadowReceiverSlot slot)
    {
        if (copy.SubmeshCount <= 1)
        {
            copy.Renderer.sharedMaterial = copy.SubmeshSolid[0]
                ? (copy.SubmeshCutTex[0] != null ? slot.GetCutoutMaterial(copy.SubmeshCutTex[0], copy.SubmeshCutoff[0]) : slot.MatShadow)
                : _matNoOp;
            return;
        }

        var mats = new Material[copy.SubmeshCount];
        for (int i = 0; i < copy.SubmeshCount; i++)
        {
            if (!copy.SubmeshSolid[i])
                mats[i] = _matNoOp;
            else if (copy.SubmeshCutTex[i] != null)
                mats[i] = slot.GetCutoutMaterial(copy.SubmeshCutTex[i], copy.SubmeshCutoff[i]);
            else
                mats[i] = slot.MatShadow;
        }
        copy.Renderer.sharedMaterials = new Il2CppReferenceArray<Material>(mats);
    }

    /// <summary>
    /// Rejects the source when the list is at its cap, the object carries the copy-name prefix, the
    /// renderer was already seen, it has no mesh, or submesh inspection fails. Both lists are
    /// appended only when both copies were created.
    /// </summary>
    private static bool TryAddSkinnedShadowPair(
        SkinnedMeshRenderer src,
        HashSet<int> seen,
        List<ShadowMeshCopy> floorList,
        List<ShadowMeshCopy> wallList,
        int defaultFloorSlot,
        int defaultWallSlot,
        int maxCount)
    {
        if (floorList.Count >= maxCount || src == null || src.Pointer == IntPtr.Zero)
            return false;
        string sn = src.gameObject.name ?? "";
        if (sn.StartsWith("QL_", StringComparison.Ordinal))
            return false;
        if (!seen.Add(src.GetInstanceID()))
            return false;
        var sm = src.sharedMesh;
        if (sm == null || sm.Pointer == IntPtr.Zero)
            return false;

        // Meshes with more than 16 submeshes get materials for only the first 16.
        int subs = Mathf.Clamp(sm.subMeshCount, 1, MaxHeldWeaponParts);
        if (!InspectSubmeshMaterials(src, subs, true))
            return false;

        var floor = CreateSkinnedCopy("QL_SkinnedShadowF", src, sm, subs, defaultFloorSlot);
        var wall = CreateSkinnedCopy("QL_SkinnedShadowW", src, sm, subs, defaultWallSlot);
        if (floor == null || wall == null)
            return false;

        floorList.Add(floor);
        wallList.Add(wall);
        return true;
    }

    /// <summary>
    /// The copy shares the source's mesh and bones, so it deforms with the source while living
    /// under the rig root. Its local bounds grow by 12 units per axis so culling doesn't drop it
    /// when its drawn vertices land away from the source mesh. It starts disabled and bound to the
    /// given slot.
    /// </summary>
    private static ShadowMeshCopy CreateSkinnedCopy(
        string name,
        SkinnedMeshRenderer src,
        Mesh mesh,
        int subs,
        int initialSlot)
    {
        try
        {
            var go = new GameObject(name);
            go.transform.SetParent(_rigRoot.transform, false);

            var r = go.AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh = mesh;
            r.bones = src.bones;
            r.rootBone = src.rootBone != null ? src.rootBone : src.transform;
            r.quality = SkinQuality.Bone2;
            r.updateWhenOffscreen = false;

            var b = src.localBounds;
            r.localBounds = new Bounds(b.center, b.size + Vector3.one * 12f);

            ConfigurePlainRenderer(r);
            r.enabled = false;

            var copy = PackCopyMeta(go, r, src, subs);
            BindCopyToSlot(copy, _slots[initialSlot]);
            copy.BoundSlot = initialSlot;
            return copy;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Besides the checks of the skinned path, this rejects disabled renderers and bounds with any
    /// half-extent under 0.0012 or over 7 units.
    /// </summary>
    private static bool TryAddRigidShadowPair(
        MeshRenderer src,
        HashSet<int> seen,
        List<ShadowMeshCopy> floorList,
        List<ShadowMeshCopy> wallList,
        int defaultFloorSlot,
        int defaultWallSlot)
    {
        if (src == null || src.Pointer == IntPtr.Zero || !src.enabled)
            return false;
        string mn = src.gameObject.name ?? "";
        if (mn.StartsWith("QL_", StringComparison.Ordinal) || mn.StartsWith("QuestLumen_", StringComparison.Ordinal))
            return false;
        if (!seen.Add(src.GetInstanceID()))
            return false;
        var mf = src.GetComponent<MeshFilter>();
        var mesh = mf != null ? mf.sharedMesh : null;
        if (mesh == null || mesh.Pointer == IntPtr.Zero)
            return false;
        var ext = src.bounds.extents;
        float minAxis = Mathf.Min(ext.x, Mathf.Min(ext.y, ext.z));
        float maxAxis = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
        if (minAxis < 0.0012f || maxAxis > 7f)
            return false;

        int subs = Mathf.Clamp(mesh.subMeshCount, 1, MaxHeldWeaponParts);
        if (!InspectSubmeshMaterials(src, subs, true))
            return false;

        var floor = CreateRigidCopy("QL_RigidShadowF", src.transform, src, mesh, subs, defaultFloorSlot);
        var wall = CreateRigidCopy("QL_RigidShadowW", src.transform, src, mesh, subs, defaultWallSlot);
        if (floor == null || wall == null)
            return false;

        floorList.Add(floor);
        wallList.Add(wall);
        return true;
    }

    /// <summary>
    /// Parented to the source transform with no local offset, so the copy follows the source's
    /// motion without extra syncing. A failed local-bounds read leaves the default bounds.
    /// </summary>
    private static ShadowMeshCopy CreateRigidCopy(
        string name,
        Transform parent,
        MeshRenderer src,
        Mesh mesh,
        int subs,
        int initialSlot)
    {
        try
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);

            var mfo = go.AddComponent<MeshFilter>();
            mfo.sharedMesh = mesh;

            var r = go.AddComponent<MeshRenderer>();
            ConfigurePlainRenderer(r);
            try
            {
                Bounds lb = src.localBounds;
                r.localBounds = new Bounds(lb.center, lb.size + Vector3.one * 12f);
            }
            catch { }
            r.enabled = false;

            var copy = PackCopyMeta(go, r, src, subs);
            BindCopyToSlot(copy, _slots[initialSlot]);
            copy.BoundSlot = initialSlot;
            return copy;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Copies the scratch arrays into fresh ones because the scratch arrays are reused for the next
    /// source.
    /// </summary>
    private static ShadowMeshCopy PackCopyMeta(GameObject go, Renderer r, Renderer src, int subs)
    {
        var solid = new bool[subs];
        var tex = new Texture[subs];
        var cut = new float[subs];
        for (int i = 0; i < subs; i++)
        {
            solid[i] = _tmpSolid[i];
            tex[i] = _tmpCutTex[i];
            cut[i] = _tmpCutoff[i];
        }
        return new ShadowMeshCopy
        {
            Go = go,
            Renderer = r,
            SourceRenderer = src,
            SubmeshCount = subs,
            SubmeshSolid = solid,
            SubmeshCutTex = tex,
            SubmeshCutoff = cut
        };
    }

    /// <summary>
    /// Floor: the nearest hit along the floor ray with normal.y above 0.48, then a 2.8-unit
    /// downward probe from 0.15 above the origin. The probe replaces the ray hit when there was
    /// none or their heights differ by over 0.45. For example, a ray hit at y = -2 and a probe hit
    /// on a step at y = -0.3 keep the step. Wall: the nearest hit within range with |normal.y|
    /// under 0.48, facing against the ray (dot under -0.25).
    /// </summary>
    private static void FindFloorAndWallPlanes(
        Vector3 origin,
        Vector3 floorRay,
        Vector3 wallRay,
        float maxFloorDist,
        float maxWallDist,
        Transform ignoreRootA,
        Transform ignoreRootB,
        out bool foundFloor,
        out RaycastHit bestFloor,
        out bool foundWall,
        out RaycastHit bestWall)
    {
        foundFloor = false;
        bestFloor = default;
        foundWall = false;
        bestWall = default;

        int nFloor = Physics.RaycastNonAlloc(
            origin, floorRay, _rayHits, maxFloorDist,
            _worldReceiverMask, QueryTriggerInteraction.Ignore);
        float closestFloorDist = float.MaxValue;
        for (int i = 0; i < nFloor; i++)
        {
            var h = _rayHits[i];
            if (h.normal.y <= 0.48f || h.distance >= closestFloorDist)
                continue;
            if (IsInvalidReceiverCollider(h.collider, ignoreRootA, ignoreRootB))
                continue;
            closestFloorDist = h.distance;
            bestFloor = h;
            foundFloor = true;
        }

        // Physics.Raycast doesn't write to _rayHits, so the floor-pass hits are still valid for
        // reuse below.
        if (Physics.Raycast(origin + Vector3.up * 0.15f, Vector3.down, out var gh,
            2.8f, _worldReceiverMask, QueryTriggerInteraction.Ignore))
        {
            if (gh.normal.y > 0.55f && !IsInvalidReceiverCollider(gh.collider, ignoreRootA, ignoreRootB))
            {
                if (!foundFloor || Mathf.Abs(gh.point.y - bestFloor.point.y) > 0.45f)
                {
                    bestFloor = gh;
                    foundFloor = true;
                }
            }
        }

        if (maxWallDist <= 0.1f)
            return;

        // With the same ray and a range inside the floor range, the floor hits are reused. Hits
        // beyond the wall range are rejected because bestWallDist starts at maxWallDist.
        int nWall = (wallRay == floorRay && maxWallDist <= maxFloorDist)
            ? nFloor
            : Physics.RaycastNonAlloc(
                origin, wallRay, _rayHits, maxWallDist,
                _worldReceiverMask, QueryTriggerInteraction.Ignore);
        float bestWallDist = maxWallDist;
        for (int i = 0; i < nWall; i++)
        {
            var h = _rayHits[i];
            if (h.distance > bestWallDist)
                continue;
            if (Mathf.Abs(h.normal.y) >= 0.48f)
                continue;
            if (Vector3.Dot(wallRay, h.normal) > -0.25f)
                continue;
            if (IsInvalidReceiverCollider(h.collider, ignoreRootA, ignoreRootB))
                continue;
            bestWallDist = h.distance;
            bestWall = h;
            foundWall = true;
        }
    }

    private sealed partial class ShadowReceiverSlot
    {
        public int Index;
        public Material MatGate;
        public Material MatShadow;
        public Material MatClearGate;
        public GameObject GateGo;
        public Transform GateTrans;
        public GameObject ClearGateGo;
        /// <summary>
        /// Flagged by PlaceSlotGateQuad and cleared at the start of every update. OnUpdate reads it
        /// to show or hide GateGo.
        /// </summary>
        public bool ActiveThisFrame;
        public readonly Dictionary<int, Material> CutoutMatCache = new();
    }

    private sealed class ShadowMeshCopy
    {
        public GameObject Go;
        public Renderer Renderer;
        public Renderer SourceRenderer;
        public int SubmeshCount;
        public bool[] SubmeshSolid;
        public Texture[] SubmeshCutTex;
        public float[] SubmeshCutoff;
        /// <summary>
        /// -1 until a create method binds the copy to its initial slot.
        /// </summary>
        public int BoundSlot = -1;
    }

    private sealed class EntityShadowGroup
    {
        public int RootId;
        public Transform Root;
        public Renderer PrimaryRenderer;
        public bool IsCharacter;
        public float ApproxRadius;
        /// <summary>
        /// Refreshed each time the group ranks in a scan. Groups unranked for over 4 seconds are
        /// destroyed.
        /// </summary>
        public float LastSeenTime;
        /// <summary>
        /// Per-entity smoothed receiver planes, mirroring the player's floor and wall state.
        /// </summary>
        public Vector3 SmoothedFloorP;
        public Vector3 SmoothedFloorN = Vector3.up;
        public bool HasFloorPlane;
        public Vector3 SmoothedWallP;
        public Vector3 SmoothedWallN = Vector3.forward;
        public bool HasWallPlane;
        public readonly List<ShadowMeshCopy> FloorCopies = new();
        public readonly List<ShadowMeshCopy> WallCopies = new();
    }
}
