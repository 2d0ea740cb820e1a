/*
 * Hooks the mod into MelonLoader and BoneLib. On start it loads preferences and then, only on a
 * Quest device, loads presets, builds the BoneMenu pages and subscribes to level load and unload.
 * Each frame it forwards update calls to the pipeline, post-processing, dynamic light, shadow and
 * LCK camera subsystems, and it tells them about level changes in a fixed order. Most menu
 * callbacks write one LumenPreferences entry, save, and mark dirty the subsystems that read it.
 * Actions that change many entries at once, such as presets and loaded files, mark every subsystem
 * dirty and rebuild the whole menu so each element shows the new values.
 */
using UnityEngine;
using MelonLoader;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;

[assembly: MelonInfo(typeof(QuestLumen.QuestLumenMod), QuestLumen.QuestLumenMod.ModName, QuestLumen.QuestLumenMod.ModVersion, QuestLumen.QuestLumenMod.ModAuthor)]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace QuestLumen;

/// <summary>
/// All state is static, so menu callbacks, level hooks and per-frame calls share the same page and
/// element references.
/// </summary>
public class QuestLumenMod : MelonMod
{
    public const string ModName = "Quest Lumen";
    public const string ModVersion = "1.4.1";
    public const string ModAuthor = "Alex Rowan";

    /// <summary>
    /// Page handles for the menu. Only _mainPage survives a rebuild; the sub-page fields are
    /// reassigned on every BuildMenuContents run.
    /// </summary>
    private static Page? _mainPage;
    private static Page? _lckPage;
    private static Page? _presetPage;
    private static Page? _postPage;
    private static Page? _lightPage;
    private static Page? _tacPage;

    /// <summary>
    /// Bloom intensity and FSR mode each appear twice, on the root page and on the Bloom &amp;
    /// Post-FX page. These references let each copy push its new value into the other, so both
    /// always show the same setting. They are replaced on every rebuild.
    /// </summary>
    private static FloatElement? _mainBloomElem;
    private static FloatElement? _subBloomElem;
    private static EnumElement? _mainFsrElem;
    private static EnumElement? _subFsrElem;

    public override void OnInitializeMelon()
    {
        // Runs before the IsQuestDevice check, which reads from the same class.
        LumenPreferences.Initialize();

        // On a non-Quest device the method returns here, so no presets, menu or level hooks are
        // set up. OnUpdate and OnLateUpdate repeat the check because MelonLoader still calls them
        // every frame.
        if (!LumenPreferences.IsQuestDevice)
        {
            MelonLogger.Msg($"[QuestLumen] v{ModVersion} is built specifically for Meta Quest standalone; staying inactive on PCVR.");
            return;
        }

        LumenPresetManager.Initialize();
        SetupBoneMenu();

        // Hooks are added only after the menu exists and only on Quest; they drive each
        // subsystem's per-level setup and teardown.
        Hooking.OnLevelLoaded += OnLevelLoaded;
        Hooking.OnLevelUnloaded += OnLevelUnloaded;

        MelonLogger.Msg($"[QuestLumen] v{ModVersion} initialized on Meta Quest! Bloom={LumenPreferences.BloomIntensity.Value:F2}, PerPixelLights=x{LumenPreferences.MaxPixelLightsPerObject.Value}");
    }

    /// <summary>
    /// Runs on each level load. The shader bank is ensured first, then the subsystems set up for
    /// the new level, with the LCK camera last.
    /// </summary>
    private static void OnLevelLoaded(LevelInfo info)
    {
        LumenShaderBank.EnsureLoaded();
        LumenPipelineAndWorldLighting.OnLevelLoaded();
        LumenPostFXController.OnLevelLoaded();
        LumenDynamicLights.OnLevelLoaded();
        LumenRealtimeShadows.OnLevelLoaded();
        LumenLckCamera.OnLevelLoaded();
    }

    /// <summary>
    /// Tears down with the LCK camera first and shadows and dynamic lights before pipeline and
    /// post-FX. The shader bank has no unload call.
    /// </summary>
    private static void OnLevelUnloaded()
    {
        LumenLckCamera.OnLevelUnloaded();
        LumenRealtimeShadows.OnLevelUnloaded();
        LumenDynamicLights.OnLevelUnloaded();
        LumenPipelineAndWorldLighting.OnLevelUnloaded();
        LumenPostFXController.OnLevelUnloaded();
    }

    /// <summary>
    /// Forwards the frame to the subsystems in the same order as level load, minus the shader bank.
    /// </summary>
    public override void OnUpdate()
    {
        if (!LumenPreferences.IsQuestDevice) return;

        LumenPipelineAndWorldLighting.OnUpdate();
        LumenPostFXController.OnUpdate();
        LumenDynamicLights.OnUpdate();
        LumenRealtimeShadows.OnUpdate();
        LumenLckCamera.OnUpdate();
    }

    /// <summary>
    /// Only the LCK camera takes part in late update, which Unity runs after every Update of the
    /// frame.
    /// </summary>
    public override void OnLateUpdate()
    {
        if (!LumenPreferences.IsQuestDevice) return;
        LumenLckCamera.OnLateUpdate();
    }

    /// <summary>
    /// Used after changes that touch many settings at once. It covers the four rendering
    /// subsystems; LCK camera settings are refreshed separately through RefreshButtonVisuals.
    /// </summary>
    private static void NotifyAllDirty()
    {
        LumenPostFXController.MarkDirty();
        LumenPipelineAndWorldLighting.MarkDirty();
        LumenDynamicLights.MarkDirty();
        LumenRealtimeShadows.MarkDirty();
    }

    /// <summary>
    /// Clears the root page and builds every page again, so each element is created from current
    /// preference values and the preset list matches the folder. It does nothing before
    /// SetupBoneMenu has created the root page. Any exception is swallowed, so the menu callback
    /// that asked for the rebuild still finishes.
    /// </summary>
    private static void RebuildMenu()
    {
        try
        {
            if (_mainPage != null)
            {
                // BuildMenuContents then creates fresh sub-pages and reassigns every page and
                // element field.
                _mainPage.RemoveAll();
                BuildMenuContents();
            }
        }
        catch { }
    }

    /// <summary>
    /// Creates the root page once at startup; later rebuilds keep it and replace only its contents.
    /// </summary>
    private static void SetupBoneMenu()
    {
        Color coolCyan = new Color(0.22f, 0.88f, 1.0f);
        _mainPage = Page.Root.CreatePage(ModName, coolCyan, 0, true);
        BuildMenuContents();
    }

    /// <summary>
    /// Each element starts at the current preference value, so this must run again through
    /// RebuildMenu whenever preferences change outside a single element, such as after a preset or
    /// a file load. Creation order is display order: root controls and page links interleaved, then
    /// each sub-page's entries.
    /// </summary>
    private static void BuildMenuContents()
    {
        // RGB components in the 0 to 1 range; they only tint menu entries.
        Color coolCyan = new Color(0.22f, 0.88f, 1.0f);
        Color goldenCrisp = new Color(1.0f, 0.82f, 0.22f);
        Color mintGreen = new Color(0.28f, 0.92f, 0.48f);
        Color sunsetOrange = new Color(1.0f, 0.55f, 0.18f);
        Color cyberpunkPurple = new Color(0.76f, 0.42f, 1.0f);
        Color neonPink = new Color(1.0f, 0.45f, 0.72f);
        Color recordingRed = new Color(1f, 0.3f, 0.32f);

        // The master switch affects all four rendering subsystems, so all of them are marked
        // dirty.
        _mainPage!.CreateBool("Master Enable", mintGreen, LumenPreferences.ModEnabled.Value, val =>
        {
            LumenPreferences.ModEnabled.Value = val;
            LumenPreferences.Save();
            NotifyAllDirty();
        });

        // FSR mode is read by both the pipeline and post-processing, so both are marked dirty. On
        // the first build _subFsrElem is still null until the Post-FX page creates it further
        // down, which is why it is checked.
        _mainFsrElem = _mainPage.CreateEnum("Quest FSR 1.0", mintGreen, LumenPreferences.FsrMode.Value, (System.Enum val) =>
        {
            var newVal = (LumenFsrMode)val;
            LumenPreferences.FsrMode.Value = newVal;
            if (_subFsrElem != null) _subFsrElem.Value = newVal;
            LumenPreferences.Save();
            LumenPipelineAndWorldLighting.MarkDirty();
            LumenPostFXController.MarkDirty();
        });

        // Same action as the first entry of the LCK page.
        _mainPage.CreateFunction("Spawn / Recall LCK Camera", neonPink, () =>
        {
            LumenLckCamera.SpawnOrRecallInFrontOfPlayer();
        });

        _mainPage.CreateFunction("Toggle Tactical Headlamp", coolCyan, () =>
        {
            LumenDynamicLights.ToggleQuickFlashlight();
        });

        // LCK page: actions call LumenLckCamera directly, and settings that change what the camera
        // shows call RefreshButtonVisuals after saving.
        _lckPage = _mainPage.CreatePage("LCK Camera & Recording", neonPink, 0, true);

        _lckPage.CreateFunction("Spawn / Recall LCK Camera", neonPink, () =>
        {
            LumenLckCamera.SpawnOrRecallInFrontOfPlayer();
        });

        _lckPage.CreateFunction("Despawn LCK Camera", sunsetOrange, () =>
        {
            LumenLckCamera.DespawnCamera();
            LumenDynamicLights.SendToast("LCK Camera Stored", "Camera despawned.", NotificationType.Information, 1.4f);
        });

        _lckPage.CreateFunction("Take Photo (.png -> Quest)", coolCyan, () =>
        {
            LumenLckCamera.TriggerPhoto();
        });

        _lckPage.CreateFunction("Start / Stop Video (.mp4)", recordingRed, () =>
        {
            LumenLckCamera.ToggleVideoRecording();
        });

        // Mode is read from and written to LumenLckCamera, not LumenPreferences, and nothing is
        // saved here.
        _lckPage.CreateEnum("Camera Mode", goldenCrisp, LumenLckCamera.CurrentMode, (System.Enum val) =>
        {
            LumenLckCamera.SetMode((LckCameraMode)val);
        });

        _lckPage.CreateEnum("Video Quality", mintGreen, LumenPreferences.LckQuality.Value, (System.Enum val) =>
        {
            LumenPreferences.LckQuality.Value = (LckVideoQuality)val;
            LumenPreferences.Save();
            LumenLckCamera.RefreshButtonVisuals();
        });

        // Slider steps by 5 between 50 and 110.
        _lckPage.CreateFloat("Camera FOV", coolCyan, LumenPreferences.LckFov.Value, 5f, 50f, 110f, val =>
        {
            // Rounds to a whole number and clamps, so an off-step value is stored cleanly: 72.4
            // becomes 72 and 112 becomes 110.
            LumenPreferences.LckFov.Value = Mathf.Clamp(Mathf.Round(val), 50f, 110f);
            LumenPreferences.Save();
            LumenLckCamera.RefreshButtonVisuals();
        });

        _lckPage.CreateInt("Camera Smoothing", cyberpunkPurple, LumenPreferences.LckSmoothing.Value, 1, 0, 10, val =>
        {
            // Clamped to 0 through 10, the same range the element offers.
            LumenPreferences.LckSmoothing.Value = Mathf.Clamp(val, 0, 10);
            LumenPreferences.Save();
            LumenLckCamera.RefreshButtonVisuals();
        });

        // Only saves; unlike the microphone toggle below, it does not refresh the camera's
        // buttons.
        _lckPage.CreateBool("Record Game Audio", mintGreen, LumenPreferences.LckRecordGameAudio.Value, val =>
        {
            LumenPreferences.LckRecordGameAudio.Value = val;
            LumenPreferences.Save();
        });

        _lckPage.CreateBool("Record Quest Microphone", sunsetOrange, LumenPreferences.LckRecordMic.Value, val =>
        {
            LumenPreferences.LckRecordMic.Value = val;
            LumenPreferences.Save();
            LumenLckCamera.RefreshButtonVisuals();
        });

        _lckPage.CreateBool("Mirror Copy in UserData", cyberpunkPurple, LumenPreferences.LckMirrorToUserData.Value, val =>
        {
            LumenPreferences.LckMirrorToUserData.Value = val;
            LumenPreferences.Save();
        });

        // Preset page. Each export or slot save with a non-null result rebuilds the menu so the
        // new file gets its own Load entry; a null result skips both the rebuild and the toast.
        _presetPage = _mainPage.CreatePage("Custom Presets (.ini / .txt)", cyberpunkPurple, 0, true);

        _presetPage.CreateFunction("Export Current as New .ini", mintGreen, () =>
        {
            // The two export buttons differ only in the extension passed in.
            string? path = LumenPresetManager.ExportTimestampedPreset(".ini");
            if (path != null)
            {
                RebuildMenu();
                LumenDynamicLights.SendToast("Exported .ini Preset!", System.IO.Path.GetFileName(path) + " saved to UserData/QuestLumen/Presets", NotificationType.Success, 2.2f);
            }
        });

        _presetPage.CreateFunction("Export Current as New .txt", coolCyan, () =>
        {
            string? path = LumenPresetManager.ExportTimestampedPreset(".txt");
            if (path != null)
            {
                RebuildMenu();
                LumenDynamicLights.SendToast("Exported .txt Preset!", System.IO.Path.GetFileName(path) + " saved to UserData/QuestLumen/Presets", NotificationType.Success, 2.2f);
            }
        });

        // Slots reuse a fixed file name each time; names starting with CustomSlot get a gold Load
        // entry below.
        _presetPage.CreateFunction("Save Current -> Slot 1 (.ini)", goldenCrisp, () =>
        {
            if (LumenPresetManager.SaveCurrentToFile("CustomSlot_1.ini") != null)
            {
                RebuildMenu();
                LumenDynamicLights.SendToast("Saved Slot 1!", "CustomSlot_1.ini updated in UserData/QuestLumen/Presets", NotificationType.Success, 2.2f);
            }
        });

        _presetPage.CreateFunction("Save Current -> Slot 2 (.ini)", goldenCrisp, () =>
        {
            if (LumenPresetManager.SaveCurrentToFile("CustomSlot_2.ini") != null)
            {
                RebuildMenu();
                LumenDynamicLights.SendToast("Saved Slot 2!", "CustomSlot_2.ini updated in UserData/QuestLumen/Presets", NotificationType.Success, 2.2f);
            }
        });

        _presetPage.CreateFunction("Save Current -> Slot 3 (.ini)", goldenCrisp, () =>
        {
            if (LumenPresetManager.SaveCurrentToFile("CustomSlot_3.ini") != null)
            {
                RebuildMenu();
                LumenDynamicLights.SendToast("Saved Slot 3!", "CustomSlot_3.ini updated in UserData/QuestLumen/Presets", NotificationType.Success, 2.2f);
            }
        });

        // Read once per build, so the count in the Refresh label and the Load entries stay as they
        // are until the next rebuild.
        var presets = LumenPresetManager.ListPresetFiles();

        // Rebuilds to pick up files added or removed outside the game, then lists again for the
        // count shown in the toast.
        _presetPage.CreateFunction($"Refresh Preset Files ({presets.Count})", Color.white, () =>
        {
            RebuildMenu();
            int c = LumenPresetManager.ListPresetFiles().Count;
            LumenDynamicLights.SendToast("Presets Refreshed", $"{c} .ini/.txt files found in UserData/QuestLumen/Presets", NotificationType.Information, 1.5f);
        });

        // One Load entry per file, in the order ListPresetFiles returns them.
        foreach (var filePath in presets)
        {
            string fileName = System.IO.Path.GetFileName(filePath);
            // Names starting with CustomSlot or QuestLumen_Preset, in any letter case, are tinted
            // gold and all others cyan: customslot_2.ini is gold, MyLook.txt is cyan. Only the
            // color differs; loading works the same.
            bool isSlot = fileName.StartsWith("CustomSlot", System.StringComparison.OrdinalIgnoreCase)
                       || fileName.StartsWith("QuestLumen_Preset", System.StringComparison.OrdinalIgnoreCase);
            Color entryColor = isSlot ? goldenCrisp : coolCyan;
            // filePath and fileName are fresh variables on each foreach pass, so each entry's
            // callback loads and names its own file.
            _presetPage.CreateFunction("Load: " + fileName, entryColor, () =>
            {
                // On success every subsystem is marked dirty and the menu rebuilt so the sliders
                // show the loaded values; on failure nothing is rebuilt and a warning names the
                // file.
                bool ok = LumenPresetManager.LoadPresetFile(filePath);
                if (ok)
                {
                    NotifyAllDirty();
                    RebuildMenu();
                    LumenDynamicLights.SendToast("Loaded " + fileName + "!", "Applied custom preset from UserData/QuestLumen/Presets!", NotificationType.Success, 2.2f);
                }
                else
                {
                    LumenDynamicLights.SendToast("Preset Load Warning", "Could not parse settings from " + fileName, NotificationType.Warning, 2.2f);
                }
            });
        }

        // Root-page bloom slider, step 0.05 over 0 to 2.5, mirrored by the one on the Post-FX
        // page.
        _mainBloomElem = _mainPage.CreateFloat("Bloom Intensity", goldenCrisp, LumenPreferences.BloomIntensity.Value, 0.05f, 0.0f, 2.5f, val =>
        {
            // Rounds to two decimals to drop float drift from repeated steps: 0.8500001 × 100
            // rounds to 85, and 85 × 0.01 gives 0.85. The snapped value also goes to the other
            // slider. There is no clamp here, so the range comes only from the element.
            float snapped = Mathf.Round(val * 100f) * 0.01f;
            LumenPreferences.BloomIntensity.Value = snapped;
            if (_subBloomElem != null) _subBloomElem.Value = snapped;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        // Look presets: ApplyPreset overwrites many preferences at once, so every subsystem is
        // marked dirty and the menu rebuilt before the toast.
        _mainPage.CreateFunction("Preset: Quest Golden Crisp", goldenCrisp, () =>
        {
            LumenPreferences.ApplyPreset(LumenVisualPreset.QuestGoldenCrisp);
            NotifyAllDirty();
            RebuildMenu();
            LumenDynamicLights.SendToast("Quest Golden Crisp!", "Default Quest Preset: ACES Bloom + 4x Per-Pixel Lights + World Relighting!", NotificationType.Success, 2.2f);
        });

        _mainPage.CreateFunction("Preset: Ultra Eye-Candy", cyberpunkPurple, () =>
        {
            LumenPreferences.ApplyPreset(LumenVisualPreset.UltraEyeCandy);
            NotifyAllDirty();
            RebuildMenu();
            LumenDynamicLights.SendToast("Ultra Eye-Candy!", "Anamorphic Cinema Bloom + 6x Pixel Lights + Rich Neon Relighting!", NotificationType.Success, 2.2f);
        });

        _mainPage.CreateFunction("Preset: Neon Cyberpunk", neonPink, () =>
        {
            LumenPreferences.ApplyPreset(LumenVisualPreset.NeonCyberpunk);
            NotifyAllDirty();
            RebuildMenu();
            LumenDynamicLights.SendToast("Neon Cyberpunk!", "Wide Anamorphic Glare + Cool Neon Grade + Cyan Beam!", NotificationType.Information, 2.2f);
        });

        _mainPage.CreateFunction("Preset: Dark Tactical Ops", sunsetOrange, () =>
        {
            LumenPreferences.ApplyPreset(LumenVisualPreset.DarkTacticalOps);
            NotifyAllDirty();
            RebuildMenu();
            LumenDynamicLights.SendToast("Dark Tactical Ops!", "Moody Low-Key Contrast + Volumetric Headlamp + Muzzle Flashes!", NotificationType.Warning, 2.2f);
        });

        _mainPage.CreateFunction("Preset: Warm Sunset Cinema", goldenCrisp, () =>
        {
            LumenPreferences.ApplyPreset(LumenVisualPreset.WarmSunsetCinema);
            NotifyAllDirty();
            RebuildMenu();
            LumenDynamicLights.SendToast("Warm Sunset Cinema!", "Golden Hour AgX Film Grade + Soft Halation Bloom!", NotificationType.Information, 2.2f);
        });

        _mainPage.CreateFunction("Preset: Natural Max FPS", mintGreen, () =>
        {
            LumenPreferences.ApplyPreset(LumenVisualPreset.NaturalMaxFPS);
            NotifyAllDirty();
            RebuildMenu();
            LumenDynamicLights.SendToast("Natural Max FPS!", "Ultra-light Bloom + CAS Sharpening + Fast Contact Shadows!", NotificationType.Success, 2.2f);
        });

        // Post-FX page: each setting saves and marks LumenPostFXController dirty, and the two FSR
        // settings also mark the pipeline.
        _postPage = _mainPage.CreatePage("Bloom & Post-FX", goldenCrisp, 0, true);

        // Mirror of the root FSR control; _mainFsrElem is already set by this point, since the
        // root control is created earlier in the same build.
        _subFsrElem = _postPage.CreateEnum("Quest FSR 1.0", mintGreen, LumenPreferences.FsrMode.Value, (System.Enum val) =>
        {
            var newVal = (LumenFsrMode)val;
            LumenPreferences.FsrMode.Value = newVal;
            if (_mainFsrElem != null) _mainFsrElem.Value = newVal;
            LumenPreferences.Save();
            LumenPipelineAndWorldLighting.MarkDirty();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateFloat("FSR 1.0 Sharpness", mintGreen, LumenPreferences.FsrSharpness.Value, 0.05f, 0.0f, 1.0f, val =>
        {
            float snapped = Mathf.Round(val * 100f) * 0.01f;
            // Snapped to two decimals like bloom, then clamped to 0 through 1, so 1.0000001 is
            // stored as 1.
            LumenPreferences.FsrSharpness.Value = Mathf.Clamp01(snapped);
            LumenPreferences.Save();
            LumenPipelineAndWorldLighting.MarkDirty();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateBool("Enable VR Post-FX", mintGreen, LumenPreferences.EnablePostFX.Value, val =>
        {
            LumenPreferences.EnablePostFX.Value = val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateBool("Enable Bloom", goldenCrisp, LumenPreferences.EnableBloom.Value, val =>
        {
            LumenPreferences.EnableBloom.Value = val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        // Post-FX copy of the bloom slider, with the same snapping, pushing its value back to the
        // root copy.
        _subBloomElem = _postPage.CreateFloat("Bloom Intensity", goldenCrisp, LumenPreferences.BloomIntensity.Value, 0.05f, 0.0f, 2.5f, val =>
        {
            float snapped = Mathf.Round(val * 100f) * 0.01f;
            LumenPreferences.BloomIntensity.Value = snapped;
            if (_mainBloomElem != null) _mainBloomElem.Value = snapped;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        // From here on the Post-FX floats store the raw slider value with no rounding or clamping.
        _postPage.CreateFloat("Bloom Threshold", sunsetOrange, LumenPreferences.BloomThreshold.Value, 0.05f, 0.2f, 1.5f, val =>
        {
            LumenPreferences.BloomThreshold.Value = val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateFloat("Bloom Scatter Radius", coolCyan, LumenPreferences.BloomScatter.Value, 0.1f, 0.4f, 2.2f, val =>
        {
            LumenPreferences.BloomScatter.Value = val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateFloat("Anamorphic Glare Streak", neonPink, LumenPreferences.AnamorphicStreak.Value, 0.05f, 0.0f, 1.2f, val =>
        {
            LumenPreferences.AnamorphicStreak.Value = val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateEnum("Tonemapper", cyberpunkPurple, LumenPreferences.Tonemapper.Value, (System.Enum val) =>
        {
            LumenPreferences.Tonemapper.Value = (LumenTonemapMode)val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateFloat("VR CAS Sharpening", mintGreen, LumenPreferences.Sharpening.Value, 0.05f, 0.0f, 0.85f, val =>
        {
            LumenPreferences.Sharpening.Value = val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateFloat("Exposure (EV)", Color.white, LumenPreferences.ExposureEV.Value, 0.05f, -1.5f, 1.5f, val =>
        {
            LumenPreferences.ExposureEV.Value = val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateFloat("Contrast", goldenCrisp, LumenPreferences.Contrast.Value, 0.03f, 0.75f, 1.5f, val =>
        {
            LumenPreferences.Contrast.Value = val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateFloat("Saturation", neonPink, LumenPreferences.Saturation.Value, 0.05f, 0.0f, 1.8f, val =>
        {
            LumenPreferences.Saturation.Value = val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateFloat("Smart Vibrance", coolCyan, LumenPreferences.Vibrance.Value, 0.05f, -0.3f, 0.8f, val =>
        {
            LumenPreferences.Vibrance.Value = val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateFloat("Warm / Cool Temp", sunsetOrange, LumenPreferences.Temperature.Value, 0.05f, -0.8f, 0.8f, val =>
        {
            LumenPreferences.Temperature.Value = val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateFloat("Edge Vignette", Color.white, LumenPreferences.Vignette.Value, 0.04f, 0.0f, 0.65f, val =>
        {
            LumenPreferences.Vignette.Value = val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        _postPage.CreateFloat("Chromatic Aberration", cyberpunkPurple, LumenPreferences.ChromaticAberration.Value, 0.05f, 0.0f, 0.8f, val =>
        {
            LumenPreferences.ChromaticAberration.Value = val;
            LumenPreferences.Save();
            LumenPostFXController.MarkDirty();
        });

        // Lighting page: per-pixel lighting, lights per object, the synthesized sun and reflection
        // boost mark the pipeline dirty; the two realtime shadow settings mark
        // LumenRealtimeShadows dirty; every other entry only saves.
        _lightPage = _mainPage.CreatePage("Realtime Lighting & Shadows", coolCyan, 0, true);

        _lightPage.CreateBool("Per-Pixel Realtime Lights", mintGreen, LumenPreferences.EnablePerPixelLighting.Value, val =>
        {
            LumenPreferences.EnablePerPixelLighting.Value = val;
            LumenPreferences.Save();
            LumenPipelineAndWorldLighting.MarkDirty();
        });

        _lightPage.CreateInt("Max Pixel Lights / Object", coolCyan, LumenPreferences.MaxPixelLightsPerObject.Value, 1, 1, 8, val =>
        {
            LumenPreferences.MaxPixelLightsPerObject.Value = val;
            LumenPreferences.Save();
            LumenPipelineAndWorldLighting.MarkDirty();
        });

        _lightPage.CreateBool("Relight Glowing Signs/Lamps", goldenCrisp, LumenPreferences.AutoRelightEmissives.Value, val =>
        {
            LumenPreferences.AutoRelightEmissives.Value = val;
            LumenPreferences.Save();
        });

        // Range 0 to 12, so zero world lights is allowed, unlike the per-object count, which
        // starts at 1.
        _lightPage.CreateInt("Max World Emissive Lights", goldenCrisp, LumenPreferences.MaxWorldPoolLights.Value, 1, 0, 12, val =>
        {
            LumenPreferences.MaxWorldPoolLights.Value = val;
            LumenPreferences.Save();
        });

        _lightPage.CreateFloat("World Glow Brightness", sunsetOrange, LumenPreferences.WorldLightIntensity.Value, 0.1f, 0.2f, 3.5f, val =>
        {
            LumenPreferences.WorldLightIntensity.Value = val;
            LumenPreferences.Save();
        });

        _lightPage.CreateFloat("World Glow Range (m)", coolCyan, LumenPreferences.WorldLightRange.Value, 0.5f, 2.5f, 15.0f, val =>
        {
            LumenPreferences.WorldLightRange.Value = val;
            LumenPreferences.Save();
        });

        _lightPage.CreateBool("Gunfire Muzzle Flash Light", sunsetOrange, LumenPreferences.EnableMuzzleFlashLight.Value, val =>
        {
            LumenPreferences.EnableMuzzleFlashLight.Value = val;
            LumenPreferences.Save();
        });

        _lightPage.CreateFloat("Muzzle Flash Brightness", sunsetOrange, LumenPreferences.MuzzleFlashIntensity.Value, 0.25f, 0.5f, 6.0f, val =>
        {
            LumenPreferences.MuzzleFlashIntensity.Value = val;
            LumenPreferences.Save();
        });

        _lightPage.CreateBool("Synthesize Specular Sun", goldenCrisp, LumenPreferences.SynthesizeKeyLight.Value, val =>
        {
            LumenPreferences.SynthesizeKeyLight.Value = val;
            LumenPreferences.Save();
            LumenPipelineAndWorldLighting.MarkDirty();
        });

        _lightPage.CreateBool("Avatar Specular Fill Light", Color.white, LumenPreferences.EnableAvatarPresenceLight.Value, val =>
        {
            LumenPreferences.EnableAvatarPresenceLight.Value = val;
            LumenPreferences.Save();
        });

        _lightPage.CreateBool("Realtime 3D Shadows", cyberpunkPurple, LumenPreferences.EnableRealtimeShadows.Value, val =>
        {
            LumenPreferences.EnableRealtimeShadows.Value = val;
            LumenPreferences.Save();
            LumenRealtimeShadows.MarkDirty();
        });

        _lightPage.CreateFloat("Realtime Shadow Darkness", cyberpunkPurple, LumenPreferences.RealtimeShadowStrength.Value, 0.05f, 0.1f, 0.9f, val =>
        {
            LumenPreferences.RealtimeShadowStrength.Value = val;
            LumenPreferences.Save();
            LumenRealtimeShadows.MarkDirty();
        });

        _lightPage.CreateBool("Wall Silhouette Shadows", coolCyan, LumenPreferences.EnableWallShadows.Value, val =>
        {
            LumenPreferences.EnableWallShadows.Value = val;
            LumenPreferences.Save();
        });

        _lightPage.CreateBool("NPC & Prop 3D Shadows", goldenCrisp, LumenPreferences.EnableNpcAndPropShadows.Value, val =>
        {
            LumenPreferences.EnableNpcAndPropShadows.Value = val;
            LumenPreferences.Save();
        });

        _lightPage.CreateBool("Flashlight Casts Shadows", sunsetOrange, LumenPreferences.EnableFlashlightShadows.Value, val =>
        {
            LumenPreferences.EnableFlashlightShadows.Value = val;
            LumenPreferences.Save();
        });

        _lightPage.CreateBool("Fallback Blob Shadows", Color.white, LumenPreferences.EnableContactShadows.Value, val =>
        {
            LumenPreferences.EnableContactShadows.Value = val;
            LumenPreferences.Save();
        });

        _lightPage.CreateFloat("PBR Reflection Boost", coolCyan, LumenPreferences.ReflectionBoost.Value, 0.1f, 0.3f, 2.2f, val =>
        {
            LumenPreferences.ReflectionBoost.Value = val;
            LumenPreferences.Save();
            LumenPipelineAndWorldLighting.MarkDirty();
        });

        _lightPage.CreateBool("Quest Adaptive FPS Guard", mintGreen, LumenPreferences.AdaptiveFpsGuard.Value, val =>
        {
            LumenPreferences.AdaptiveFpsGuard.Value = val;
            LumenPreferences.Save();
        });

        // Tactical light page: all seven settings only save and mark no subsystem dirty.
        _tacPage = _mainPage.CreatePage("Tactical Light & Beam", sunsetOrange, 0, true);

        _tacPage.CreateEnum("Light Mount Mode", coolCyan, LumenPreferences.TacLightMount.Value, (System.Enum val) =>
        {
            LumenPreferences.TacLightMount.Value = (TacLightMountMode)val;
            LumenPreferences.Save();
        });

        _tacPage.CreateEnum("Beam Color", neonPink, LumenPreferences.TacLightColor.Value, (System.Enum val) =>
        {
            LumenPreferences.TacLightColor.Value = (TacLightColorPreset)val;
            LumenPreferences.Save();
        });

        _tacPage.CreateBool("3D Volumetric Beam Cone", goldenCrisp, LumenPreferences.EnableVolumetricBeam.Value, val =>
        {
            LumenPreferences.EnableVolumetricBeam.Value = val;
            LumenPreferences.Save();
        });

        _tacPage.CreateFloat("Tac-Light Brightness", sunsetOrange, LumenPreferences.TacLightIntensity.Value, 0.2f, 0.4f, 5.0f, val =>
        {
            LumenPreferences.TacLightIntensity.Value = val;
            LumenPreferences.Save();
        });

        _tacPage.CreateFloat("Tac-Light Range (m)", coolCyan, LumenPreferences.TacLightRange.Value, 1.0f, 4.0f, 30.0f, val =>
        {
            LumenPreferences.TacLightRange.Value = val;
            LumenPreferences.Save();
        });

        _tacPage.CreateFloat("Beam Spot Angle", Color.white, LumenPreferences.TacLightSpotAngle.Value, 3.0f, 20.0f, 85.0f, val =>
        {
            LumenPreferences.TacLightSpotAngle.Value = val;
            LumenPreferences.Save();
        });

        _tacPage.CreateBool("Double-Tap Right B Shortcut", mintGreen, LumenPreferences.DoubleTapBTacToggle.Value, val =>
        {
            LumenPreferences.DoubleTapBTacToggle.Value = val;
            LumenPreferences.Save();
        });
    }
}
