using UnityEngine;

namespace QuestLumen
{
    public static partial class LumenDynamicLights
    {
        private static void EnsureRigBuilt() { } // gap: lights
        private static void DestroyAll() { } // gap: lights
        private static bool TryFindHeldGunMuzzle(out Vector3 pos, out Quaternion rot) { pos = default; rot = default; return false; } // gap: lights
        private static void UpdateContactShadows() { } // gap: lights
    }
}
