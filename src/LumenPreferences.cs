/*
 * Holds the mod's settings for lighting, post-processing, shadows, the gun light and LCK capture
 * as MelonLoader preference entries, and adds lookups that turn enum choices into concrete values.
 * Initialize must run before anything reads an entry: it detects the platform, creates the
 * category, registers every entry with its default value, and then saves. Until then every entry
 * property and the category are null, despite the null-forgiving initializers. ApplyPreset changes
 * entries in memory and persists them through Save, which falls back to writing only this category
 * if the global save throws.
 */
using MelonLoader;
using UnityEngine;
using BoneLib;

namespace QuestLumen
{
    public static class LumenPreferences
    {
        /// <summary>
        /// Set once by Initialize. It stays false before Initialize runs and whenever platform
        /// detection throws.
        /// </summary>
        public static bool IsQuestDevice { get; private set; } = false;
        /// <summary>
        /// Null until Initialize creates it. Save's fallback path reaches it through a
        /// null-conditional call, so calling Save earlier does not dereference it.
        /// </summary>
        public static MelonPreferences_Category Category { get; private set; } = null!;

        // Core & Mode Settings
        public static MelonPreferences_Entry<bool> ModEnabled { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> AdaptiveFpsGuard { get; private set; } = null!;
        /// <summary>
        /// GetFsrRenderScaleFactor maps a value of this enum type to a render scale factor.
        /// </summary>
        public static MelonPreferences_Entry<LumenFsrMode> FsrMode { get; private set; } = null!;
        public static MelonPreferences_Entry<float> FsrSharpness { get; private set; } = null!;
        
        // Post-Processing Settings
        public static MelonPreferences_Entry<bool> EnablePostFX { get; private set; } = null!;
        /// <summary>
        /// Nothing in this class clamps numeric entries, so values loaded from the preferences file
        /// reach consumers exactly as written.
        /// </summary>
        public static MelonPreferences_Entry<bool> EnableBloom { get; private set; } = null!;
        public static MelonPreferences_Entry<float> BloomIntensity { get; private set; } = null!;
        public static MelonPreferences_Entry<float> BloomThreshold { get; private set; } = null!;
        public static MelonPreferences_Entry<float> BloomSoftKnee { get; private set; } = null!;
        public static MelonPreferences_Entry<float> BloomScatter { get; private set; } = null!;
        public static MelonPreferences_Entry<float> AnamorphicStreak { get; private set; } = null!;

        public static MelonPreferences_Entry<LumenTonemapMode> Tonemapper { get; private set; } = null!;
        public static MelonPreferences_Entry<float> ExposureEV { get; private set; } = null!;
        public static MelonPreferences_Entry<float> Contrast { get; private set; } = null!;
        public static MelonPreferences_Entry<float> Saturation { get; private set; } = null!;
        public static MelonPreferences_Entry<float> Vibrance { get; private set; } = null!;
        public static MelonPreferences_Entry<float> Temperature { get; private set; } = null!;
        public static MelonPreferences_Entry<float> Sharpening { get; private set; } = null!;
        public static MelonPreferences_Entry<float> Vignette { get; private set; } = null!;
        public static MelonPreferences_Entry<float> ChromaticAberration { get; private set; } = null!;
        public static MelonPreferences_Entry<float> ShadowLift { get; private set; } = null!;

        // Localized Lighting Settings
        public static MelonPreferences_Entry<bool> EnablePerPixelLighting { get; private set; } = null!;
        /// <summary>
        /// An int entry with no validator attached here, so zero or negative counts from the file
        /// are accepted as they are.
        /// </summary>
        public static MelonPreferences_Entry<int> MaxPixelLightsPerObject { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> AutoRelightEmissives { get; private set; } = null!;
        public static MelonPreferences_Entry<int> MaxWorldPoolLights { get; private set; } = null!;
        public static MelonPreferences_Entry<float> WorldLightIntensity { get; private set; } = null!;
        public static MelonPreferences_Entry<float> WorldLightRange { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> SynthesizeKeyLight { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> EnableMuzzleFlashLight { get; private set; } = null!;
        public static MelonPreferences_Entry<float> MuzzleFlashIntensity { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> EnableAvatarPresenceLight { get; private set; } = null!;
        public static MelonPreferences_Entry<float> ReflectionBoost { get; private set; } = null!;

        // Subtle Real-Time Scene Shadows
        public static MelonPreferences_Entry<bool> EnableRealtimeShadows { get; private set; } = null!;
        public static MelonPreferences_Entry<float> RealtimeShadowStrength { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> EnableWallShadows { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> EnableNpcAndPropShadows { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> EnableFlashlightShadows { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> EnableContactShadows { get; private set; } = null!;
        public static MelonPreferences_Entry<float> ContactShadowStrength { get; private set; } = null!;

        // Tactical Gun Light Settings
        public static MelonPreferences_Entry<TacLightMountMode> TacLightMount { get; private set; } = null!;
        public static MelonPreferences_Entry<TacLightColorPreset> TacLightColor { get; private set; } = null!;
        public static MelonPreferences_Entry<float> TacLightIntensity { get; private set; } = null!;
        public static MelonPreferences_Entry<float> TacLightRange { get; private set; } = null!;
        public static MelonPreferences_Entry<float> TacLightSpotAngle { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> EnableVolumetricBeam { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> DoubleTapBTacToggle { get; private set; } = null!;

        // LCK Settings
        public static MelonPreferences_Entry<LckVideoQuality> LckQuality { get; private set; } = null!;
        public static MelonPreferences_Entry<float> LckFov { get; private set; } = null!;
        public static MelonPreferences_Entry<int> LckSmoothing { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> LckRecordGameAudio { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> LckRecordMic { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> LckMirrorToUserData { get; private set; } = null!;

        /// <summary>
        /// Must be called before any entry is read. It fills every property declared above, and it
        /// ends by writing them to disk.
        /// </summary>
        public static void Initialize()
        {
            bool isQuest = false;
            // An exception from either platform check is swallowed and treated as a desktop
            // platform.
            try
            {
                // Either signal is enough: the BoneLib helper reporting Android, or Unity's
                // runtime platform being Android.
                isQuest = HelperMethods.IsAndroid() || Application.platform == RuntimePlatform.Android;
            }
            catch
            {
                // Desktop fallback
                isQuest = false;
            }
            IsQuestDevice = isQuest;

            // The category identifier is the section name used in the MelonLoader preferences
            // file. Values saved under a different identifier are not read, and the defaults below
            // apply instead.
            Category = MelonPreferences.CreateCategory("QuestLumen_v1", "Quest Lumen Lighting & FX");

            // In MelonLoader, the second argument is the default, used only when the file has no
            // value stored under that identifier. Otherwise the stored value is loaded.
            ModEnabled = Category.CreateEntry("ModEnabled", true);
            AdaptiveFpsGuard = Category.CreateEntry("AdaptiveFpsGuard", false);
            FsrMode = Category.CreateEntry("FsrMode", LumenFsrMode.Off);
            FsrSharpness = Category.CreateEntry("FsrSharpness", 0.82f);

            EnablePostFX = Category.CreateEntry("EnablePostFX", true);
            EnableBloom = Category.CreateEntry("EnableBloom", true);
            BloomIntensity = Category.CreateEntry("BloomIntensity", 0.65f);
            BloomThreshold = Category.CreateEntry("BloomThreshold", 0.68f);
            BloomSoftKnee = Category.CreateEntry("BloomSoftKnee", 0.48f);
            BloomScatter = Category.CreateEntry("BloomScatter", 1.1f);
            AnamorphicStreak = Category.CreateEntry("AnamorphicStreak", 0.22f);

            Tonemapper = Category.CreateEntry("Tonemapper", LumenTonemapMode.ACESFilmic);
            ExposureEV = Category.CreateEntry("ExposureEV", 0.08f);
            Contrast = Category.CreateEntry("Contrast", 1.06f);
            Saturation = Category.CreateEntry("Saturation", 1.08f);
            Vibrance = Category.CreateEntry("Vibrance", 0.18f);
            Temperature = Category.CreateEntry("Temperature", 0.04f);
            Sharpening = Category.CreateEntry("Sharpening", 0.35f);
            Vignette = Category.CreateEntry("Vignette", 0.10f);
            ChromaticAberration = Category.CreateEntry("ChromaticAberration", 0.00f);
            ShadowLift = Category.CreateEntry("ShadowLift", 0.00f);

            EnablePerPixelLighting = Category.CreateEntry("EnablePerPixelLighting", true);
            MaxPixelLightsPerObject = Category.CreateEntry("MaxPixelLightsPerObject", 4);
            AutoRelightEmissives = Category.CreateEntry("AutoRelightEmissives", true);
            MaxWorldPoolLights = Category.CreateEntry("MaxWorldPoolLights", 6);
            WorldLightIntensity = Category.CreateEntry("WorldLightIntensity", 1.2f);
            WorldLightRange = Category.CreateEntry("WorldLightRange", 15.0f);
            SynthesizeKeyLight = Category.CreateEntry("SynthesizeKeyLight", true);
            EnableMuzzleFlashLight = Category.CreateEntry("EnableMuzzleFlashLight", true);
            MuzzleFlashIntensity = Category.CreateEntry("MuzzleFlashIntensity", 6.0f);
            EnableAvatarPresenceLight = Category.CreateEntry("EnableAvatarPresenceLight", true);
            ReflectionBoost = Category.CreateEntry("ReflectionBoost", 2.2f);

            // Subtle Real-Time Scene Shadows
            EnableRealtimeShadows = Category.CreateEntry("EnableRealtimeShadows", false);
            RealtimeShadowStrength = Category.CreateEntry("RealtimeShadowStrength", 0.5f);
            EnableWallShadows = Category.CreateEntry("EnableWallShadows", false);
            EnableNpcAndPropShadows = Category.CreateEntry("EnableNpcAndPropShadows", false);
            EnableFlashlightShadows = Category.CreateEntry("EnableFlashlightShadows", false);
            EnableContactShadows = Category.CreateEntry("EnableContactShadows", true);
            ContactShadowStrength = Category.CreateEntry("ContactShadowStrength", 0.58f);

            TacLightMount = Category.CreateEntry("TacLightMount", TacLightMountMode.Off);
            TacLightColor = Category.CreateEntry("TacLightColor", TacLightColorPreset.WarmHalogen);
            TacLightIntensity = Category.CreateEntry("TacLightIntensity", 2.2f);
            TacLightRange = Category.CreateEntry("TacLightRange", 15.0f);
            TacLightSpotAngle = Category.CreateEntry("TacLightSpotAngle", 48.0f);
            EnableVolumetricBeam = Category.CreateEntry("EnableVolumetricBeam", true);
            DoubleTapBTacToggle = Category.CreateEntry("DoubleTapBTacToggle", true);

            // LCK Defaults
            LckQuality = Category.CreateEntry("LckQuality_v2", LckVideoQuality.HD_720p_30fps);
            LckFov = Category.CreateEntry("LckFov", 75.0f);
            LckSmoothing = Category.CreateEntry("LckSmoothing", 4);
            LckRecordGameAudio = Category.CreateEntry("LckRecordGameAudio", true);
            LckRecordMic = Category.CreateEntry("LckRecordMic", false);
            LckMirrorToUserData = Category.CreateEntry("LckMirrorToUserData", true);

            // Writes the file so that entries created with their default values appear in it right
            // away.
            Save();
        }

        /// <summary>
        /// Returns an opaque color, because Unity's three-argument Color constructor sets alpha to
        /// 1. Any value outside the six listed cases falls through to plain white.
        /// </summary>
        public static UnityEngine.Color ResolveTacLightColor(TacLightColorPreset preset)
        {
            switch (preset)
            {
                case TacLightColorPreset.XenonCoolWhite: return new UnityEngine.Color(0.90f, 0.95f, 1.00f);
                case TacLightColorPreset.WarmHalogen: return new UnityEngine.Color(1.00f, 0.86f, 0.66f);
                case TacLightColorPreset.CyberpunkCyan: return new UnityEngine.Color(0.22f, 0.92f, 1.00f);
                case TacLightColorPreset.NightOpsGreen: return new UnityEngine.Color(0.28f, 1.00f, 0.45f);
                case TacLightColorPreset.CrimsonRed: return new UnityEngine.Color(1.00f, 0.22f, 0.20f);
                case TacLightColorPreset.UltravioletNeon: return new UnityEngine.Color(0.72f, 0.30f, 1.00f);
                default: return UnityEngine.Color.white;
            }
        }

        /// <summary>
        /// Returns the scale factor for an FSR mode. Off and any unlisted value return 1.0, meaning
        /// no reduction. For example, if a caller multiplies a 1000-pixel dimension by the Quality
        /// result of 0.67, it gets 670.
        /// </summary>
        public static float GetFsrRenderScaleFactor(LumenFsrMode mode)
        {
            switch (mode)
            {
                case LumenFsrMode.UltraQuality: return 0.77f;
                case LumenFsrMode.Quality: return 0.67f;
                case LumenFsrMode.Balanced: return 0.59f;
                case LumenFsrMode.Performance: return 0.50f;
                case LumenFsrMode.MaxPerformance: return 0.42f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Each preset assigns only a subset of the entries, and the rest keep their current
        /// values, so the result depends on what was set before. QuestGoldenCrisp alone restores
        /// the Initialize defaults for nearly every visual entry. No preset assigns FsrMode,
        /// FsrSharpness, DoubleTapBTacToggle or any LCK entry.
        /// </summary>
        public static void ApplyPreset(LumenVisualPreset preset)
        {
            // These six toggles are forced on for every preset, including a value with no case
            // below. Such a value just enables them and saves, leaving all tuning as it was.
            ModEnabled.Value = true;
            EnablePostFX.Value = true;
            EnableBloom.Value = true;
            EnablePerPixelLighting.Value = true;
            EnableMuzzleFlashLight.Value = true;
            EnableContactShadows.Value = true;

            switch (preset)
            {
                // Mirrors the defaults in Initialize, value for value, across bloom, grading,
                // lighting, shadows and the gun light. It also resets the realtime shadow toggles
                // to false and the tac light mount to Off.
                case LumenVisualPreset.QuestGoldenCrisp:
                    BloomIntensity.Value = 0.65f;
                    BloomThreshold.Value = 0.68f;
                    BloomSoftKnee.Value = 0.48f;
                    BloomScatter.Value = 1.10f;
                    AnamorphicStreak.Value = 0.22f;
                    Tonemapper.Value = LumenTonemapMode.ACESFilmic;
                    ExposureEV.Value = 0.08f;
                    Contrast.Value = 1.06f;
                    Saturation.Value = 1.08f;
                    Vibrance.Value = 0.18f;
                    Temperature.Value = 0.04f;
                    Sharpening.Value = 0.35f;
                    Vignette.Value = 0.10f;
                    ChromaticAberration.Value = 0.00f;
                    ShadowLift.Value = 0.00f;
                    MaxPixelLightsPerObject.Value = 4;
                    AutoRelightEmissives.Value = true;
                    MaxWorldPoolLights.Value = 6;
                    WorldLightIntensity.Value = 1.20f;
                    WorldLightRange.Value = 15.0f;
                    SynthesizeKeyLight.Value = true;
                    MuzzleFlashIntensity.Value = 6.0f;
                    EnableAvatarPresenceLight.Value = true;
                    ReflectionBoost.Value = 2.2f;
                    AdaptiveFpsGuard.Value = false;
                    EnableRealtimeShadows.Value = false;
                    RealtimeShadowStrength.Value = 0.5f;
                    EnableWallShadows.Value = false;
                    EnableNpcAndPropShadows.Value = false;
                    EnableFlashlightShadows.Value = false;
                    ContactShadowStrength.Value = 0.58f;
                    TacLightMount.Value = TacLightMountMode.Off;
                    TacLightColor.Value = TacLightColorPreset.WarmHalogen;
                    TacLightIntensity.Value = 2.2f;
                    TacLightRange.Value = 15.0f;
                    TacLightSpotAngle.Value = 48.0f;
                    EnableVolumetricBeam.Value = true;
                    break;

                // Leaves BloomSoftKnee, WorldLightRange, the realtime shadow toggles and all gun
                // light entries untouched. For example, switching from DarkTacticalOps to this
                // preset keeps TacLightMount at Headlamp.
                case LumenVisualPreset.UltraEyeCandy:
                    BloomIntensity.Value = 0.85f;
                    BloomThreshold.Value = 0.62f;
                    BloomScatter.Value = 1.28f;
                    AnamorphicStreak.Value = 0.42f;
                    Tonemapper.Value = LumenTonemapMode.ACESFilmic;
                    ExposureEV.Value = 0.12f;
                    Contrast.Value = 1.12f;
                    Saturation.Value = 1.15f;
                    Vibrance.Value = 0.25f;
                    Temperature.Value = 0.05f;
                    Sharpening.Value = 0.38f;
                    Vignette.Value = 0.14f;
                    ChromaticAberration.Value = 0.08f;
                    ShadowLift.Value = 0.00f;
                    MaxPixelLightsPerObject.Value = 6;
                    AutoRelightEmissives.Value = true;
                    MaxWorldPoolLights.Value = 8;
                    WorldLightIntensity.Value = 1.45f;
                    ContactShadowStrength.Value = 0.65f;
                    ReflectionBoost.Value = 1.35f;
                    break;

                // Changes only the gun light's color and leaves TacLightMount as it was. Contact
                // and realtime shadow settings also carry over from the previous state.
                case LumenVisualPreset.NeonCyberpunk:
                    BloomIntensity.Value = 0.95f;
                    BloomThreshold.Value = 0.58f;
                    BloomScatter.Value = 1.35f;
                    AnamorphicStreak.Value = 0.65f;
                    Tonemapper.Value = LumenTonemapMode.FilmicPunch;
                    ExposureEV.Value = 0.02f;
                    Contrast.Value = 1.16f;
                    Saturation.Value = 1.22f;
                    Vibrance.Value = 0.30f;
                    Temperature.Value = -0.18f;
                    Sharpening.Value = 0.35f;
                    Vignette.Value = 0.18f;
                    ChromaticAberration.Value = 0.22f;
                    ShadowLift.Value = 0.00f;
                    MaxPixelLightsPerObject.Value = 5;
                    AutoRelightEmissives.Value = true;
                    MaxWorldPoolLights.Value = 8;
                    WorldLightIntensity.Value = 1.60f;
                    TacLightColor.Value = TacLightColorPreset.CyberpunkCyan;
                    ReflectionBoost.Value = 1.40f;
                    break;

                // Uses the strongest negative exposure of any preset, -0.45 EV, and switches the
                // mount to Headlamp. Light counts, world light intensity and ReflectionBoost are
                // left at their previous values.
                case LumenVisualPreset.DarkTacticalOps:
                    BloomIntensity.Value = 0.55f;
                    BloomThreshold.Value = 0.72f;
                    BloomScatter.Value = 1.00f;
                    AnamorphicStreak.Value = 0.28f;
                    Tonemapper.Value = LumenTonemapMode.ACESFilmic;
                    ExposureEV.Value = -0.45f;
                    Contrast.Value = 1.18f;
                    Saturation.Value = 0.92f;
                    Vibrance.Value = 0.10f;
                    Temperature.Value = -0.08f;
                    Sharpening.Value = 0.42f;
                    Vignette.Value = 0.22f;
                    ChromaticAberration.Value = 0.05f;
                    ShadowLift.Value = 0.00f;
                    TacLightMount.Value = TacLightMountMode.Headlamp;
                    TacLightColor.Value = TacLightColorPreset.XenonCoolWhite;
                    EnableVolumetricBeam.Value = true;
                    ContactShadowStrength.Value = 0.65f;
                    break;

                // Changes only bloom, grading and the gun light color. Every lighting count,
                // intensity and shadow setting carries over.
                case LumenVisualPreset.WarmSunsetCinema:
                    BloomIntensity.Value = 0.78f;
                    BloomThreshold.Value = 0.65f;
                    BloomScatter.Value = 1.25f;
                    AnamorphicStreak.Value = 0.30f;
                    Tonemapper.Value = LumenTonemapMode.AgXCinema;
                    ExposureEV.Value = 0.10f;
                    Contrast.Value = 1.08f;
                    Saturation.Value = 1.12f;
                    Vibrance.Value = 0.20f;
                    Temperature.Value = 0.28f;
                    Sharpening.Value = 0.28f;
                    Vignette.Value = 0.15f;
                    ChromaticAberration.Value = 0.00f;
                    ShadowLift.Value = 0.01f;
                    TacLightColor.Value = TacLightColorPreset.WarmHalogen;
                    break;

                // Cuts both per-object and pooled light counts to 3. It does not switch off
                // realtime shadows, wall, NPC or flashlight shadows, or the volumetric beam, so
                // any of these that were enabled stay on.
                case LumenVisualPreset.NaturalMaxFPS:
                    BloomIntensity.Value = 0.38f;
                    BloomThreshold.Value = 0.75f;
                    BloomScatter.Value = 0.95f;
                    AnamorphicStreak.Value = 0.00f;
                    Tonemapper.Value = LumenTonemapMode.Neutral;
                    ExposureEV.Value = 0.04f;
                    Contrast.Value = 1.03f;
                    Saturation.Value = 1.05f;
                    Vibrance.Value = 0.12f;
                    Temperature.Value = 0.00f;
                    Sharpening.Value = 0.40f;
                    Vignette.Value = 0.00f;
                    ChromaticAberration.Value = 0.00f;
                    ShadowLift.Value = 0.00f;
                    MaxPixelLightsPerObject.Value = 3;
                    AutoRelightEmissives.Value = true;
                    MaxWorldPoolLights.Value = 3;
                    ContactShadowStrength.Value = 0.48f;
                    ReflectionBoost.Value = 1.05f;
                    break;
            }
            // Persists the changed entries. Without this call, the changes exist only in memory
            // until some other save occurs.
            Save();
        }

        /// <summary>
        /// Tries the global MelonPreferences save first, and falls back to writing only this
        /// category if that throws. A failure in the fallback is swallowed too. A failed save is
        /// therefore silent, and the in-memory values remain in effect.
        /// </summary>
        public static void Save()
        {
            try
            {
                MelonPreferences.Save();
            }
            catch
            {
                try
                {
                    // The null-conditional call makes the fallback a no-op when Save runs before
                    // Initialize has created the category.
                    Category?.SaveToFile(false);
                }
                catch { }
            }
        }
    }
}
