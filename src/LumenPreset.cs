/*
 * Declares the choice lists the menu offers: six look presets passed to
 * LumenPreferences.ApplyPreset, FSR upscaling levels, tonemapper curves, tactical light mount
 * points and beam colors. The last four are held as LumenPreferences entries and shown through
 * BoneLib enum elements.
 */
using UnityEngine;
using MelonLoader;

namespace QuestLumen;

public enum LumenVisualPreset
{
    QuestGoldenCrisp,
    UltraEyeCandy,
    NeonCyberpunk,
    DarkTacticalOps,
    WarmSunsetCinema,
    NaturalMaxFPS
}

public enum LumenFsrMode
{
    Off,
    UltraQuality,
    Quality,
    Balanced,
    Performance,
    MaxPerformance
}

public enum LumenTonemapMode
{
    Neutral,
    ACESFilmic,
    FilmicPunch,
    AgXCinema
}

public enum TacLightMountMode
{
    Off,
    AutoWeaponBarrel,
    Headlamp,
    ChestRig,
    LeftWrist,
    RightWrist
}

public enum TacLightColorPreset
{
    XenonCoolWhite,
    WarmHalogen,
    CyberpunkCyan,
    NightOpsGreen,
    CrimsonRed,
    UltravioletNeon
}
