/*
 * Lists the four resolution and frame-rate choices for LCK camera video; the menu stores the
 * chosen one in LumenPreferences.LckQuality.
 */
using UnityEngine;
using MelonLoader;
using BoneLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Camera = UnityEngine.Camera;

namespace QuestLumen;

public enum LckVideoQuality
{
    Performance_540p_30fps,
    HD_720p_30fps,
    HD_720p_60fps,
    FullHD_1080p_30fps
}
