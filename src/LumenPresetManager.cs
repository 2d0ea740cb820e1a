/*
 * Keeps graphics presets as text files in a folder under the MelonLoader user-data directory: it
 * creates that folder, writes starter presets into it, lists the files, saves the current settings
 * and loads settings back. Saving turns the live LumenPreferences values into sections of "key =
 * value" lines with invariant-culture numbers. Loading reads such text line by line, matches each
 * key case-insensitively to one preference and parses its value. Initialize must run first,
 * because every other path is built from PresetsDirectory. The file operations catch their errors
 * and log them, and callers get null, false or an empty list instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MelonLoader;
using MelonLoader.Utils;

namespace QuestLumen;

public static class LumenPresetManager
{
    /// <summary>
    /// Set only by Initialize and null until then. ListPresetFiles checks for that case, while
    /// SaveCurrentToFile lets the resulting exception reach its catch and returns null.
    /// </summary>
    public static string PresetsDirectory                { get; private set; }

    public static void Initialize()
    {
        try
        {
            // The folder path is UserData/QuestLumen/Presets under the MelonLoader environment's
            // user-data directory.
            PresetsDirectory = Path.Combine(MelonEnvironment.UserDataDirectory, "QuestLumen", "Presets");
            // CreateDirectory does nothing when the folder already exists, so calling Initialize
            // again is harmless.
            Directory.CreateDirectory(PresetsDirectory);
            // Seeding runs after the folder exists, because it writes files straight into it.
            SeedStarterPresetsIfNeeded();
        }
        catch (Exception ex)
        {
            // A failure is only logged, so the mod keeps running with PresetsDirectory possibly
            // null or pointing to a missing folder.
            MelonLogger.Warning("[QuestLumen] Preset folder setup warning: " + ex.Message);
        }
    }

    private static void SeedStarterPresetsIfNeeded()
    {
        try
        {
            string readmePath = Path.Combine(PresetsDirectory, "README_HowToUsePresets.txt");
            // The guide is written only when absent, so later edits to it survive. Its name starts
            // with README, which ListPresetFiles excludes from the preset list.
            if (!File.Exists(readmePath))
            {
                File.WriteAllText(readmePath,
                    "# Quest Lumen Custom Presets Guide\n" +
                    "# Drop any .ini or .txt preset file in this folder!\n" +
                    "# Load or export presets anytime in-game via BoneMenu -> Quest Lumen -> Custom Presets (.ini / .txt)\n" +
                    "# Note: This README starts with 'README_' so it is ignored by the preset loader.\n");
            }

            // Clean up legacy default file if still present
            string oldDefault = Path.Combine(PresetsDirectory, "Quest3S_GoldenCrisp.ini");
            if (File.Exists(oldDefault))
            {
                // A failed delete is swallowed so that seeding still goes on.
                try { File.Delete(oldDefault); } catch { }
            }

            // Seed missing starter defaults
            string lumenDefault = Path.Combine(PresetsDirectory, "Quest_GoldenCrisp.ini");
            // The default seed file acts as the marker for the whole set. If it exists, no other
            // seed is recreated, so a deleted Neon_Cyberpunk.ini stays gone while the default file
            // is present.
            if (File.Exists(lumenDefault))
            {
                return; // everything already seeded
            }

            // Save original user preferences to restore later
            var originalSettings = LumenPreferences.Category.Entries.ConvertAll(e => e.BoxedValue);

            // Each seed holds the file to create, the preset applied before serializing, and the
            // name written into the file's header comment.
            var seeds = new (string FileName, LumenVisualPreset PresetTag, string FriendlyName)[]
            {
                ("Quest_GoldenCrisp.ini",     LumenVisualPreset.QuestGoldenCrisp, "Quest Golden Crisp (Default)"),
                ("Ultra_EyeCandy.ini",        LumenVisualPreset.UltraEyeCandy,    "Ultra Eye-Candy"),
                ("Neon_Cyberpunk.ini",        LumenVisualPreset.NeonCyberpunk,    "Neon Cyberpunk"),
                ("Dark_Tactical_Ops.ini",     LumenVisualPreset.DarkTacticalOps,  "Dark Tactical Ops"),
                ("Warm_Sunset_Cinema.ini",    LumenVisualPreset.WarmSunsetCinema, "Warm Sunset Cinema"),
                ("Natural_Max_FPS.ini",       LumenVisualPreset.NaturalMaxFPS,    "Natural Max FPS")
            };

            try
            {
                foreach (var seed in seeds)
                {
                    string path = Path.Combine(PresetsDirectory, seed.FileName);
                    // Each file is checked on its own, so a seed file that is already present is
                    // never overwritten.
                    if (!File.Exists(path))
                    {
                        // Order matters here: SerializeCurrentToText reads the live preferences,
                        // so the preset must be applied first or the file would hold the previous
                        // seed's values.
                        LumenPreferences.ApplyPreset(seed.PresetTag);
                        File.WriteAllText(path, SerializeCurrentToText(seed.FriendlyName));
                    }
                }
            }
            finally
            {
                // Restore user snapshot, also when a seed file could not be written
                for (int i = 0; i < originalSettings.Count; i++)
                {
                    // Entries are restored by the same index they were captured with.
                    LumenPreferences.Category.Entries[i].BoxedValue = originalSettings[i];
                }
                // Saving writes the restored values back, so the stored preferences match the
                // user's own settings and not the last seed applied.
                LumenPreferences.Save();
            }
            // This line is reached only when seeding finished without an exception.
            MelonLogger.Msg("[QuestLumen] Seeded starter .ini presets into " + PresetsDirectory);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[QuestLumen] Starter preset seed note: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the full paths of top-level .ini and .txt files, except those whose name starts with
    /// README, sorted by file name. The list is empty when the folder is unset or missing, or when
    /// any error occurs.
    /// </summary>
    public static List<string> ListPresetFiles()
    {
        var result = new List<string>();
        try
        {
            if (string.IsNullOrEmpty(PresetsDirectory) || !Directory.Exists(PresetsDirectory))
            {
                return result;
            }

            // GetFiles without a search option lists only the top directory, so subfolders are not
            // searched.
            string[] files = Directory.GetFiles(PresetsDirectory);
            for (int i = 0; i < files.Length; i++)
            {
                string ext = Path.GetExtension(files[i]);
                // Accept both .ini and .txt
                if (ext.Equals(".ini", StringComparison.OrdinalIgnoreCase) ||
                    ext.Equals(".txt", StringComparison.OrdinalIgnoreCase))
                {
                    string fileName = Path.GetFileName(files[i]);
                    // The check is against the prefix "README" in any case, so a file such as
                    // readme.txt is also skipped.
                    if (!fileName.StartsWith("README", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(files[i]);
                    }
                }
            }
            // Sorting uses the bare file name and ignores case, so A.txt comes before b.ini.
            result.Sort(delegate (string a, string b)
            {
                return string.Compare(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase);
            });
        }
        catch
        {
        }
        return result;
    }

    // ========================================
    // Save Current To File
    // ========================================
    public static string SaveCurrentToFile(string fileNameWithoutPath)
    {
        // The name may carry its own extension, which is kept in the path. An existing file of
        // that name is overwritten. The header name drops the extension, so "MyLook.ini" is titled
        // "MyLook". Returns the full path on success and null on failure.
        try
        {
            // The folder is created again in case it was removed after Initialize.
            Directory.CreateDirectory(PresetsDirectory);
            string fullPath = Path.Combine(PresetsDirectory, fileNameWithoutPath);
            string presetName = Path.GetFileNameWithoutExtension(fileNameWithoutPath);
            File.WriteAllText(fullPath, SerializeCurrentToText(presetName));
            MelonLogger.Msg("[QuestLumen] Saved preset -> " + fullPath);
            return fullPath;
        }
        catch (Exception ex)
        {
            MelonLogger.Error("[QuestLumen] Failed to save preset '" + fileNameWithoutPath + "': " + ex.Message);
            return null;
        }
    }

    public static string ExportTimestampedPreset(string extension)
    {
        // Both "ini" and ".ini" become ".ini".
        string ext = extension.StartsWith(".") ? extension : "." + extension;
        // The name carries local time to the second, so two exports in the same second get the
        // same name and the later one replaces the earlier.
        string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        return SaveCurrentToFile($"QuestLumen_Preset_{timestamp}{ext}");
    }

    public static bool LoadPresetFile(string fullPath)
    {
        try
        {
            // A missing file returns false without logging.
            if (!File.Exists(fullPath))
            {
                return false;
            }
            string content = File.ReadAllText(fullPath);
            // The count includes only recognized keys whose values parsed. Keys that repeat are
            // counted each time they appear.
            int applied = ApplyFromText(content);
            
            // The mod is switched on and saved even when no setting applied.
            LumenPreferences.ModEnabled.Value = true;
            LumenPreferences.Save();
            
            MelonLogger.Msg($"[QuestLumen] Loaded preset '{Path.GetFileName(fullPath)}' ({applied} settings applied)");
            // True only when at least one setting was taken from the file.
            return applied > 0;
        }
        catch (Exception ex)
        {
            MelonLogger.Error("[QuestLumen] Failed to load preset '" + fullPath + "': " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes every preference in a fixed section order, using the same key names that
    /// ApplyKeyValue matches, so the output loads back through ApplyFromText. Floats use "0.00"
    /// with the invariant culture, so 1.5 becomes "1.50" and anything finer than two decimals is
    /// rounded. Enums are written by name and bools in lower case.
    /// </summary>
    public static string SerializeCurrentToText(string presetName)
    {
        var inv = CultureInfo.InvariantCulture;
        // The capacity is only a starting size, and the builder grows as needed.
        var sb = new StringBuilder(1536);
        sb.AppendLine("# ============================================================");
        sb.AppendLine($"# Quest Lumen Graphics Preset: {presetName}");
        // Header lines start with '#', so the loader skips them.
        sb.AppendLine($"# Saved: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine("# Supports both .ini and .txt formats!");
        sb.AppendLine("# ============================================================");
        sb.AppendLine();
        // The loader skips section headers and keys are global, so sections only group the lines
        // for readers.
        sb.AppendLine("[FSR]");
        sb.AppendLine("# Options: Off, UltraQuality, Quality, Balanced, Performance, MaxPerformance");
        // An enum prints as its name, which the case-insensitive Enum.TryParse in ApplyKeyValue
        // reads back.
        sb.AppendLine($"FsrMode = {LumenPreferences.FsrMode.Value}");
        sb.AppendLine($"FsrSharpness = {LumenPreferences.FsrSharpness.Value.ToString("0.00", inv)}");
        sb.AppendLine();
        sb.AppendLine("[PostFX]");
        sb.AppendLine($"EnablePostFX = {FormatBool(LumenPreferences.EnablePostFX.Value)}");
        sb.AppendLine($"EnableBloom = {FormatBool(LumenPreferences.EnableBloom.Value)}");
        sb.AppendLine($"BloomIntensity = {LumenPreferences.BloomIntensity.Value.ToString("0.00", inv)}");
        sb.AppendLine($"BloomThreshold = {LumenPreferences.BloomThreshold.Value.ToString("0.00", inv)}");
        sb.AppendLine($"BloomSoftKnee = {LumenPreferences.BloomSoftKnee.Value.ToString("0.00", inv)}");
        sb.AppendLine($"BloomScatter = {LumenPreferences.BloomScatter.Value.ToString("0.00", inv)}");
        sb.AppendLine($"AnamorphicStreak = {LumenPreferences.AnamorphicStreak.Value.ToString("0.00", inv)}");
        sb.AppendLine("# Options: Neutral, ACESFilmic, FilmicPunch, AgXCinema");
        sb.AppendLine($"Tonemapper = {LumenPreferences.Tonemapper.Value}");
        sb.AppendLine($"ExposureEV = {LumenPreferences.ExposureEV.Value.ToString("0.00", inv)}");
        sb.AppendLine($"Contrast = {LumenPreferences.Contrast.Value.ToString("0.00", inv)}");
        sb.AppendLine($"Saturation = {LumenPreferences.Saturation.Value.ToString("0.00", inv)}");
        sb.AppendLine($"Vibrance = {LumenPreferences.Vibrance.Value.ToString("0.00", inv)}");
        sb.AppendLine($"Temperature = {LumenPreferences.Temperature.Value.ToString("0.00", inv)}");
        sb.AppendLine($"Sharpening = {LumenPreferences.Sharpening.Value.ToString("0.00", inv)}");
        sb.AppendLine($"Vignette = {LumenPreferences.Vignette.Value.ToString("0.00", inv)}");
        sb.AppendLine($"ChromaticAberration = {LumenPreferences.ChromaticAberration.Value.ToString("0.00", inv)}");
        sb.AppendLine($"ShadowLift = {LumenPreferences.ShadowLift.Value.ToString("0.00", inv)}");
        sb.AppendLine();
        sb.AppendLine("[Lighting]");
        sb.AppendLine($"EnablePerPixelLighting = {FormatBool(LumenPreferences.EnablePerPixelLighting.Value)}");
        sb.AppendLine($"MaxPixelLightsPerObject = {LumenPreferences.MaxPixelLightsPerObject.Value}");
        sb.AppendLine($"AutoRelightEmissives = {FormatBool(LumenPreferences.AutoRelightEmissives.Value)}");
        sb.AppendLine($"MaxWorldPoolLights = {LumenPreferences.MaxWorldPoolLights.Value}");
        sb.AppendLine($"WorldLightIntensity = {LumenPreferences.WorldLightIntensity.Value.ToString("0.00", inv)}");
        sb.AppendLine($"WorldLightRange = {LumenPreferences.WorldLightRange.Value.ToString("0.00", inv)}");
        sb.AppendLine($"SynthesizeKeyLight = {FormatBool(LumenPreferences.SynthesizeKeyLight.Value)}");
        sb.AppendLine($"EnableMuzzleFlashLight = {FormatBool(LumenPreferences.EnableMuzzleFlashLight.Value)}");
        sb.AppendLine($"MuzzleFlashIntensity = {LumenPreferences.MuzzleFlashIntensity.Value.ToString("0.00", inv)}");
        sb.AppendLine($"EnableAvatarPresenceLight = {FormatBool(LumenPreferences.EnableAvatarPresenceLight.Value)}");
        sb.AppendLine($"ReflectionBoost = {LumenPreferences.ReflectionBoost.Value.ToString("0.00", inv)}");
        sb.AppendLine($"AdaptiveFpsGuard = {FormatBool(LumenPreferences.AdaptiveFpsGuard.Value)}");
        sb.AppendLine();
        sb.AppendLine("[Shadows]");
        sb.AppendLine($"EnableRealtimeShadows = {FormatBool(LumenPreferences.EnableRealtimeShadows.Value)}");
        sb.AppendLine($"RealtimeShadowStrength = {LumenPreferences.RealtimeShadowStrength.Value.ToString("0.00", inv)}");
        sb.AppendLine($"EnableWallShadows = {FormatBool(LumenPreferences.EnableWallShadows.Value)}");
        sb.AppendLine($"EnableNpcAndPropShadows = {FormatBool(LumenPreferences.EnableNpcAndPropShadows.Value)}");
        sb.AppendLine($"EnableFlashlightShadows = {FormatBool(LumenPreferences.EnableFlashlightShadows.Value)}");
        sb.AppendLine($"EnableContactShadows = {FormatBool(LumenPreferences.EnableContactShadows.Value)}");
        sb.AppendLine($"ContactShadowStrength = {LumenPreferences.ContactShadowStrength.Value.ToString("0.00", inv)}");
        sb.AppendLine();
        sb.AppendLine("[TacticalLight]");
        sb.AppendLine("# Options: Off, AutoWeaponBarrel, Headlamp, ChestRig, LeftWrist, RightWrist");
        sb.AppendLine($"TacLightMount = {LumenPreferences.TacLightMount.Value}");
        sb.AppendLine("# Options: XenonCoolWhite, WarmHalogen, CyberpunkCyan, NightOpsGreen, CrimsonRed, UltravioletNeon");
        sb.AppendLine($"TacLightColor = {LumenPreferences.TacLightColor.Value}");
        sb.AppendLine($"TacLightIntensity = {LumenPreferences.TacLightIntensity.Value.ToString("0.00", inv)}");
        sb.AppendLine($"TacLightRange = {LumenPreferences.TacLightRange.Value.ToString("0.00", inv)}");
        sb.AppendLine($"TacLightSpotAngle = {LumenPreferences.TacLightSpotAngle.Value.ToString("0.00", inv)}");
        sb.AppendLine($"EnableVolumetricBeam = {FormatBool(LumenPreferences.EnableVolumetricBeam.Value)}");
        return sb.ToString();
    }

    /// <summary>
    /// Applies each "key = value" or "key: value" line it recognizes and returns how many were
    /// applied. Null or blank text returns 0. Later lines override earlier ones for the same key.
    /// </summary>
    public static int ApplyFromText(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return 0;
        }

        int applied = 0;
        var inv = CultureInfo.InvariantCulture;
        // Splitting on both CR and LF handles \r\n, \n and \r line endings, and RemoveEmptyEntries
        // drops blank lines.
        var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            // Lines starting with '#' or ';' are comments, and a line wrapped in brackets is a
            // section header. A line such as "[abc" with no closing bracket is not skipped and
            // goes on to key parsing.
            if (line.Length == 0 || line[0] == '#' || line[0] == ';' || (line[0] == '[' && line.EndsWith("]")))
            {
                continue;
            }

            // '=' wins, and a colon is the separator only when the line has no '='. So "Contrast:
            // 1.2" parses, while "A:b=c" splits at '='.
            int eq = line.IndexOf('=');
            if (eq < 0)
            {
                eq = line.IndexOf(':'); // Support colon separators in .ini/.txt
            }

            // The separator must not be first, so the key is not empty, and must not be last. The
            // line is already trimmed, so "Vignette = " becomes "Vignette =" and is skipped.
            if (eq > 0 && eq < line.Length - 1)
            {
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();

                // Strip trailing inline comments
                int hashIdx = val.IndexOf('#');
                // Only a '#' after the value's first character starts a comment, so "0.3 # soft"
                // becomes "0.3".
                if (hashIdx > 0)
                {
                    val = val.Substring(0, hashIdx).Trim();
                }

                // Unknown keys and bad values are skipped without stopping the loop.
                if (ApplyKeyValue(key, val, inv))
                {
                    applied++;
                }
            }
        }
        return applied;
    }

    /// <summary>
    /// Lowercases the key with the invariant culture, picks the matching preference, parses the
    /// value as that preference's type and assigns it. Unknown keys and unparsable values return
    /// false and leave preferences unchanged.
    /// </summary>
    private static bool ApplyKeyValue(string key, string val, CultureInfo inv)
    {
        switch (key.ToLowerInvariant())
        {
            // FSR
            case "fsrmode": return Enum.TryParse<LumenFsrMode>(val, true, out var fm) ? Set(() => LumenPreferences.FsrMode.Value = fm) : false;
            // Each case assigns only after a successful parse, so a bad value never resets a
            // setting.
            case "fsrsharpness": return TryFloat(out float fsh) ? Set(() => LumenPreferences.FsrSharpness.Value = fsh) : false;

            // PostFX
            case "enablepostfx": return TryBool(out bool ep) ? Set(() => LumenPreferences.EnablePostFX.Value = ep) : false;
            case "enablebloom": return TryBool(out bool eb) ? Set(() => LumenPreferences.EnableBloom.Value = eb) : false;
            case "bloomintensity": return TryFloat(out float bi) ? Set(() => LumenPreferences.BloomIntensity.Value = bi) : false;
            case "bloomthreshold": return TryFloat(out float bt) ? Set(() => LumenPreferences.BloomThreshold.Value = bt) : false;
            case "bloomsoftknee": return TryFloat(out float bk) ? Set(() => LumenPreferences.BloomSoftKnee.Value = bk) : false;
            case "bloomscatter": return TryFloat(out float bs) ? Set(() => LumenPreferences.BloomScatter.Value = bs) : false;
            case "anamorphicstreak": return TryFloat(out float ana) ? Set(() => LumenPreferences.AnamorphicStreak.Value = ana) : false;
            // Enum parsing ignores case and, as Enum.TryParse does, also accepts numeric strings,
            // even ones that match no named member.
            case "tonemapper": return Enum.TryParse<LumenTonemapMode>(val, true, out var tm) ? Set(() => LumenPreferences.Tonemapper.Value = tm) : false;
            // "exposure" is a second key for ExposureEV.
            case "exposureev":
            case "exposure": return TryFloat(out float ev) ? Set(() => LumenPreferences.ExposureEV.Value = ev) : false;
            case "contrast": return TryFloat(out float con) ? Set(() => LumenPreferences.Contrast.Value = con) : false;
            case "saturation": return TryFloat(out float sat) ? Set(() => LumenPreferences.Saturation.Value = sat) : false;
            case "vibrance": return TryFloat(out float vib) ? Set(() => LumenPreferences.Vibrance.Value = vib) : false;
            case "temperature": return TryFloat(out float tmp) ? Set(() => LumenPreferences.Temperature.Value = tmp) : false;
            case "sharpening": return TryFloat(out float shrpn) ? Set(() => LumenPreferences.Sharpening.Value = shrpn) : false;
            case "vignette": return TryFloat(out float vig) ? Set(() => LumenPreferences.Vignette.Value = vig) : false;
            case "chromaticaberration": return TryFloat(out float chr) ? Set(() => LumenPreferences.ChromaticAberration.Value = chr) : false;
            case "shadowlift": return TryFloat(out float slift) ? Set(() => LumenPreferences.ShadowLift.Value = slift) : false;

            // Lighting
            case "enableperpixellighting": return TryBool(out bool ppl) ? Set(() => LumenPreferences.EnablePerPixelLighting.Value = ppl) : false;
            // Integer parsing rejects decimals, so "4" applies but "4.0" does not.
            case "maxpixellightsperobject": return TryInt(out int mpl) ? Set(() => LumenPreferences.MaxPixelLightsPerObject.Value = mpl) : false;
            case "autorelightemissives": return TryBool(out bool ale) ? Set(() => LumenPreferences.AutoRelightEmissives.Value = ale) : false;
            case "maxworldpoollights": return TryInt(out int mwp) ? Set(() => LumenPreferences.MaxWorldPoolLights.Value = mwp) : false;
            case "worldlightintensity": return TryFloat(out float wli) ? Set(() => LumenPreferences.WorldLightIntensity.Value = wli) : false;
            case "worldlightrange": return TryFloat(out float wlr) ? Set(() => LumenPreferences.WorldLightRange.Value = wlr) : false;
            case "synthesizekeylight": return TryBool(out bool skl) ? Set(() => LumenPreferences.SynthesizeKeyLight.Value = skl) : false;
            case "enablemuzzleflashlight": return TryBool(out bool mfl) ? Set(() => LumenPreferences.EnableMuzzleFlashLight.Value = mfl) : false;
            case "muzzleflashintensity": return TryFloat(out float mfi) ? Set(() => LumenPreferences.MuzzleFlashIntensity.Value = mfi) : false;
            case "enableavatarpresencelight": return TryBool(out bool apl) ? Set(() => LumenPreferences.EnableAvatarPresenceLight.Value = apl) : false;
            case "reflectionboost": return TryFloat(out float rfb) ? Set(() => LumenPreferences.ReflectionBoost.Value = rfb) : false;
            case "adaptivefpsguard": return TryBool(out bool afg) ? Set(() => LumenPreferences.AdaptiveFpsGuard.Value = afg) : false;

            // Shadows
            case "enablerealtimeshadows": return TryBool(out bool ers) ? Set(() => LumenPreferences.EnableRealtimeShadows.Value = ers) : false;
            case "realtimeshadowstrength": return TryFloat(out float rss) ? Set(() => LumenPreferences.RealtimeShadowStrength.Value = rss) : false;
            case "enablewallshadows": return TryBool(out bool ews) ? Set(() => LumenPreferences.EnableWallShadows.Value = ews) : false;
            case "enablenpcandpropshadows": return TryBool(out bool enp) ? Set(() => LumenPreferences.EnableNpcAndPropShadows.Value = enp) : false;
            case "enableflashlightshadows": return TryBool(out bool efl) ? Set(() => LumenPreferences.EnableFlashlightShadows.Value = efl) : false;
            case "enablecontactshadows": return TryBool(out bool ecs) ? Set(() => LumenPreferences.EnableContactShadows.Value = ecs) : false;
            case "contactshadowstrength": return TryFloat(out float css) ? Set(() => LumenPreferences.ContactShadowStrength.Value = css) : false;

            // Tactical Lighting
            case "taclightmount": return Enum.TryParse<TacLightMountMode>(val, true, out var tml) ? Set(() => LumenPreferences.TacLightMount.Value = tml) : false;
            case "taclightcolor": return Enum.TryParse<TacLightColorPreset>(val, true, out var tcl) ? Set(() => LumenPreferences.TacLightColor.Value = tcl) : false;
            case "taclightintensity": return TryFloat(out float tli) ? Set(() => LumenPreferences.TacLightIntensity.Value = tli) : false;
            case "taclightrange": return TryFloat(out float tlr) ? Set(() => LumenPreferences.TacLightRange.Value = tlr) : false;
            case "taclightspotangle": return TryFloat(out float tls) ? Set(() => LumenPreferences.TacLightSpotAngle.Value = tls) : false;
            case "enablevolumetricbeam": return TryBool(out bool evb) ? Set(() => LumenPreferences.EnableVolumetricBeam.Value = evb) : false;
        }
        // Reached only by keys that no case matches.
        return false;

        // These local functions read the captured val and inv. NumberStyles.Float with the
        // invariant culture accepts "1.5" and "2e-1" but rejects "1,5".
        bool TryFloat(out float f) => float.TryParse(val, NumberStyles.Float, inv, out f);
        bool TryInt(out int n) => int.TryParse(val, NumberStyles.Integer, inv, out n);
        // Besides true and false in any case, 1, on and yes map to true, and 0, off and no map to
        // false. Anything else, such as "2", fails.
        bool TryBool(out bool b)
        {
            if (bool.TryParse(val, out b)) return true;
            if (val == "1" || val.Equals("on", StringComparison.OrdinalIgnoreCase) || val.Equals("yes", StringComparison.OrdinalIgnoreCase)) { b = true; return true; }
            if (val == "0" || val.Equals("off", StringComparison.OrdinalIgnoreCase) || val.Equals("no", StringComparison.OrdinalIgnoreCase)) { b = false; return true; }
            return false;
        }
    }

    /// <summary>
    /// Runs the assignment and returns true, so the assignment fits inside a conditional
    /// expression.
    /// </summary>
    private static bool Set(Action apply)
    {
        apply();
        return true;
    }

    /// <summary>
    /// Writes lower-case "true" or "false" instead of the "True" or "False" that bool.ToString
    /// gives.
    /// </summary>
    private static string FormatBool(bool v) => v ? "true" : "false";
}
