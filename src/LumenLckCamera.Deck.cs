using UnityEngine;

namespace QuestLumen
{
    public static partial class LumenLckCamera
    {
        public static bool IsSpawned => false; // gap: lck
        private static void EnsureBuilt() { } // gap: lck
        public static void DespawnCamera() { } // gap: lck
        private static bool IsHandInGrabZone(Vector3 handPos) => false; // gap: lck
        private static bool TryUpdateIndexFingerTipTrigger(bool isLeft, Transform tip, SphereCollider col) => false; // gap: lck
        private static void SetTabletMeshesVisible(bool visible) { } // gap: lck
    }
}
