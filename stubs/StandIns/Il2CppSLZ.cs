// Stand-in for the game's own types (Il2CppSLZ.Marrow, .Marrow.AI, .Marrow.Pool, Il2CppSLZ.VRMK, Il2CppSLZ.Bonelab).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public Il2CppSLZ.VRMK.Avatar avatar;
        public bool _avatarDirty;
        public PhysicsRig physicsRig;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public PhysTorso torso;
        public Hand leftHand;
        public Hand rightHand;
    }

    public class PhysTorso : MonoBehaviour
    {
        public Rigidbody rbChest;
        public Rigidbody rbPelvis;
    }

    public class Hand : MonoBehaviour
    {
        public BaseController Controller;
        public GameObject m_CurrentAttachedGO;

        public bool HasAttachedObject() => m_CurrentAttachedGO != null;
    }

    /// <summary>A controller whose input the host sets; haptics are counted.</summary>
    public class BaseController : MonoBehaviour
    {
        public float HostGripForce;
        public bool HostGrabbed;
        public bool HostBButtonDown;
        public int HostHapticCount;

        public float GetGripForce() => HostGripForce;
        public bool IsGrabbed() => HostGrabbed;
        public bool GetBButtonDown() => HostBButtonDown;

        public void HapticAction(float secondsFromNow, float duration, float frequency, float amplitude) => HostHapticCount++;
    }

    public class Gun : MonoBehaviour
    {
        public Transform firePointTransform;
        public int HostShotsFired;

        /// <summary>The gun's shot; Harmony patches it, so it is never inlined.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFire() => HostShotsFired++;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    /// <summary>
    /// An empty body here, unlike the game's AIBrain; the shown blob-shadow code uses only its
    /// transform, gameObject and Pointer.
    /// </summary>
    public class AIBrain : MonoBehaviour
    {
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public Animator animator;
        public Il2CppReferenceArray<SkinnedMeshRenderer> headMeshes;
        public Il2CppReferenceArray<SkinnedMeshRenderer> hairMeshes;
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class UIRig : MonoBehaviour
    {
        public PopUpMenuView popUpMenu;
    }

    public class PopUpMenuView : MonoBehaviour
    {
        public bool m_IsCursorShown;
    }
}
