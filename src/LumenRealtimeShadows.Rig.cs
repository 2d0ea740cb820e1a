using System.Collections.Generic;
using UnityEngine;

namespace QuestLumen;

public static partial class LumenRealtimeShadows
{
    private static void EnsureInitialized() { } // gap: shadows
    private static void SyncStereoAndStrength() { } // gap: shadows
    private static void SetAllHidden() { } // gap: shadows
    private static void DestroyShadowRig() { } // gap: shadows
    private static void UpdateWorldShadowDirection(float now, float dt, Vector3 camPos) { } // gap: shadows
    private static void EnsureHeldWeaponCopies() { } // gap: shadows
    private static Transform ResolveEntityRoot(Transform t, Transform rig) => null; // gap: shadows
    private static EntityShadowGroup TryBuildEntityGroup(int rid, Transform root, bool isCharacter) => null; // gap: shadows
    private static void PlaceEntityShadows(Vector3 camPos, float dt) { } // gap: shadows
    private static void ApplyCopiesState(List<ShadowMeshCopy> copies, int slot, bool on, MaterialPropertyBlock mpb) { } // gap: shadows
    private static void SetCopyListEnabled(List<ShadowMeshCopy> copies, bool on) { } // gap: shadows
    private static void DestroyCopyList(List<ShadowMeshCopy> copies) { } // gap: shadows
    private static bool InspectSubmeshMaterials(Renderer src, int subs, bool allowCutout) => false; // gap: shadows
    private static bool IsInvalidReceiverCollider(Collider c, Transform a, Transform b) => false; // gap: shadows

    private sealed partial class ShadowReceiverSlot
    {
        public Material GetCutoutMaterial(Texture tex, float cutoff) => null; // gap: shadows
    }
}
