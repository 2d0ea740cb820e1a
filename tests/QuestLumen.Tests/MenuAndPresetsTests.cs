/*
 * Drives the mod's settings menu and preset files through text commands, then checks what comes
 * back: the printed menu text, toasts, preference values and the files in the presets folder. Each
 * test calls Start and then sends commands such as set, press and menu through Run. Some tests
 * call Start a second time to check what a restart reads back from saved preferences. Tests that
 * read or write presets rely on the first Start having already seeded the folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace QuestLumen.Tests;

public class MenuAndPresetsTests : HostTest
{
    /// <summary>
    /// The six file names the first Start must write into the presets folder. The seeding test
    /// deletes all of them and blocks the last one to check that they are written again.
    /// </summary>
    private static readonly string[] StarterPresets =
        { "Quest_GoldenCrisp.ini", "Ultra_EyeCandy.ini", "Neon_Cyberpunk.ini", "Dark_Tactical_Ops.ini", "Warm_Sunset_Cinema.ini", "Natural_Max_FPS.ini" };

    [Fact]
    public void StartOnQuest_BuildsMenuAndSeedsStarterPresets_KeepingTheUsersSettings()
    {
        Start();
        string menu = Run("menu");
        // Each page must appear as its own menu line. Carriage returns are stripped first, so the
        // check holds whatever line endings the menu output uses.
        foreach (string page in new[] { "Quest Lumen", "LCK Camera & Recording", "Custom Presets (.ini / .txt)", "Bloom & Post-FX", "Realtime Lighting & Shadows", "Tactical Light & Beam" })
            Assert.Contains("[menu] " + page + "\n", menu.Replace("\r", ""));
        Assert.True(File.Exists(Path.Combine(PresetsDir, "README_HowToUsePresets.txt")));
        foreach (string f in StarterPresets) Assert.True(File.Exists(Path.Combine(PresetsDir, f)), f);
        // This checks the seeded content as well as the file's presence: the Natural Max FPS file
        // carries the Neutral tonemapper, as the built-in button does in BuiltInPresets.
        Assert.Contains("Tonemapper = Neutral", File.ReadAllText(Path.Combine(PresetsDir, "Natural_Max_FPS.ini")));

        // The seeds are written again when missing, and the user's own values survive the seeding
        // unrounded, even when the last seed can't be written.
        Run("set Bloom & Post-FX > Contrast = 1.234", "set Quest Lumen > Master Enable = false");
        foreach (string f in StarterPresets) File.Delete(Path.Combine(PresetsDir, f));
        // A directory with the last seed's name makes writing that file fail. The next Start must
        // survive that one failed write and still rewrite the other five.
        Directory.CreateDirectory(Path.Combine(PresetsDir, StarterPresets[^1]));
        Start();
        // [..^1] covers the first five names, each of which must exist again.
        Assert.All(StarterPresets[..^1], f => Assert.True(File.Exists(Path.Combine(PresetsDir, f))));
        Assert.Equal(1.234f, LumenPreferences.Contrast.Value);
        Assert.False(LumenPreferences.ModEnabled.Value);
        // Tonemapper is never set in this test, so it must still read ACESFilmic. This shows that
        // seeding applied no preset's values, such as the Neutral in Natural_Max_FPS.ini.
        Assert.Equal(LumenTonemapMode.ACESFilmic, LumenPreferences.Tonemapper.Value);
    }

    [Fact]
    public void StartOnPc_StaysInactive_WithNoMenu_AndFramesTouchNothing()
    {
        string output = Start(pcvr: true);
        Assert.Contains("staying inactive on PCVR", output);
        Assert.Contains("[menu] (empty)", Run("menu"));
        Run("load", "frames 200");
        Assert.Equal("", Run("dump QL") + Run("dump QuestLumen"));
        Assert.Contains("urp.maxAdditionalLightsCount = 4", Run("pipeline"));
        Assert.False(Directory.Exists(PresetsDir));
    }

    [Fact]
    public void MasterEnable_IsSavedAndReadBackByTheNextStart()
    {
        Start();
        Run("set Quest Lumen > Master Enable = false", "set Bloom & Post-FX > Saturation = 0.5");
        Start();
        Assert.False(LumenPreferences.ModEnabled.Value);
        Assert.Equal(0.5f, LumenPreferences.Saturation.Value, 3);
        // The menu built by the second Start shows the value that was read back, so it was built
        // after the preferences were loaded.
        Assert.Contains("Master Enable = False", Run("menu"));
    }

    [Fact]
    public void FsrAndBloomTwins_MoveTogether_AndBloomSnapsToTwoDecimals()
    {
        Start();
        Run("set Bloom & Post-FX > Quest FSR 1.0 = Quality", "set Quest Lumen > Bloom Intensity = 0.8349");
        string menu = Run("menu");
        // Quest FSR 1.0 appears on two pages, so exactly two menu lines must show the new mode.
        Assert.Equal(2, menu.Split('\n').Count(l => l.Contains("Quest FSR 1.0 = Quality")));
        // The callback snaps the saved value and the twin; the touched slider keeps what it was given.
        Assert.Contains("Bloom Intensity = 0.83 ", menu);
        Start();
        Assert.Equal(LumenFsrMode.Quality, LumenPreferences.FsrMode.Value);
        // The check uses four decimals, so a saved 0.8349 would fail; the restart reads back 0.83.
        Assert.Equal(0.83f, LumenPreferences.BloomIntensity.Value, 4);
    }

    [Fact]
    public void BuiltInPresets_ApplyTheirLook_AndKeepWhatTheyDontList()
    {
        Start();
        Assert.Contains("[toast] Dark Tactical Ops!", Run("press Quest Lumen > Preset: Dark Tactical Ops"));
        Assert.Contains("[toast] Neon Cyberpunk!", Run("press Quest Lumen > Preset: Neon Cyberpunk"));
        // These tac-light values are what remains after Dark Tactical Ops and then Neon Cyberpunk.
        // The menu line shows that the mount was also pushed back into the menu element.
        Assert.Equal(TacLightMountMode.Headlamp, LumenPreferences.TacLightMount.Value);
        Assert.Equal(TacLightColorPreset.CyberpunkCyan, LumenPreferences.TacLightColor.Value);
        Assert.Contains("Light Mount Mode = Headlamp", Run("menu"));

        (string button, LumenTonemapMode tonemap)[] others =
        {
            ("Warm Sunset Cinema", LumenTonemapMode.AgXCinema), ("Natural Max FPS", LumenTonemapMode.Neutral),
            ("Ultra Eye-Candy", LumenTonemapMode.ACESFilmic), ("Quest Golden Crisp", LumenTonemapMode.ACESFilmic)
        };
        // Each button must toast its own name and leave the listed tonemapper.
        foreach (var (button, tonemap) in others)
        {
            Assert.Contains("[toast] " + button + "!", Run("press Quest Lumen > Preset: " + button));
            Assert.Equal(tonemap, LumenPreferences.Tonemapper.Value);
        }
        // After the four later presets the mount reads Off again, even though it was Headlamp
        // before them.
        Assert.Equal(TacLightMountMode.Off, LumenPreferences.TacLightMount.Value);
    }

    [Fact]
    public void CustomPresets_ExportAndSlotSaves_WriteFilesAndListThemAfterTheRebuild()
    {
        Start();
        Assert.Contains("[toast] Exported .ini Preset!", Run("press Custom Presets (.ini / .txt) > Export Current as New .ini"));
        Assert.Contains("[toast] Exported .txt Preset!", Run("press Custom Presets (.ini / .txt) > Export Current as New .txt"));
        // Each export creates exactly one file matching the QuestLumen_Preset_ pattern.
        Assert.Single(Directory.GetFiles(PresetsDir, "QuestLumen_Preset_*.ini"));
        Assert.Single(Directory.GetFiles(PresetsDir, "QuestLumen_Preset_*.txt"));

        for (int slot = 1; slot <= 3; slot++)
            Assert.Contains($"[toast] Saved Slot {slot}!", Run($"press Custom Presets (.ini / .txt) > Save Current -> Slot {slot} (.ini)"));
        // Slot 1 is saved again after the vignette changes, so it is overwritten. Slot 2 keeps the
        // earlier 0.10, which is written with two decimals.
        Run("set Bloom & Post-FX > Edge Vignette = 0.5", "press Custom Presets (.ini / .txt) > Save Current -> Slot 1 (.ini)");
        Assert.Contains("Vignette = 0.50", File.ReadAllText(Path.Combine(PresetsDir, "CustomSlot_1.ini")));
        Assert.Contains("Vignette = 0.10", File.ReadAllText(Path.Combine(PresetsDir, "CustomSlot_2.ini")));

        string menu = Run("menu");
        int files = Directory.GetFiles(PresetsDir).Count(f => !Path.GetFileName(f).StartsWith("README"));
        // Eleven files are six seeds, two exports and three slots. The README is left out because
        // it is not listed as a preset.
        Assert.Equal(11, files);
        Assert.Contains($"* Refresh Preset Files ({files})", menu);
        // Every listed file gets one Load line, which shows the menu was rebuilt after the saves.
        Assert.Equal(files, menu.Split('\n').Count(l => l.Contains("* Load: ")));
        // The refresh button's label carries the count, so the press must name it as (11).
        Assert.Contains("[toast] Presets Refreshed: 11 .ini/.txt files", Run("press Custom Presets (.ini / .txt) > Refresh Preset Files (11)"));
    }

    [Fact]
    public void LoadingACustomFile_AppliesItsValues_AndAFileWithNoValidLineWarns()
    {
        Start();
        // The file mixes # and ; comment lines, a section header, a trailing # comment, a colon
        // separator, a lowercase enum name, an empty value and an unknown key. Only exposure,
        // contrast and tonemapper should apply.
        File.WriteAllText(Path.Combine(PresetsDir, "mine.txt"),
            "# my look\n; old note\n[PostFX]\nexposure = -0.5  # darker\nContrast: 1.3\nTonemapper = agxcinema\nVignette =\nBogus = 3\n");
        File.WriteAllText(Path.Combine(PresetsDir, "empty.ini"), "# nothing here\nNotASetting = 1\n");
        // The label still reads (6) because the menu was built before the two files were written.
        // Pressing refresh adds Load buttons for them.
        Run("set Quest Lumen > Master Enable = false", "press Custom Presets (.ini / .txt) > Refresh Preset Files (6)");

        Assert.Contains("[toast] Loaded mine.txt!", Run("press Custom Presets (.ini / .txt) > Load: mine.txt"));
        Assert.Equal(-0.5f, LumenPreferences.ExposureEV.Value, 3);
        Assert.Equal(1.3f, LumenPreferences.Contrast.Value, 3);
        Assert.Equal(LumenTonemapMode.AgXCinema, LumenPreferences.Tonemapper.Value);
        // "Vignette =" with no value leaves vignette at 0.10.
        Assert.Equal(0.10f, LumenPreferences.Vignette.Value, 3);
        // Loading the file turns Master Enable back on, although the file lists no such key.
        Assert.True(LumenPreferences.ModEnabled.Value);
        Assert.Contains("Exposure (EV) = -0.5 ", Run("menu"));

        // empty.ini holds only a comment and an unknown key. No line parses, so a warning toast
        // appears instead of Loaded.
        Assert.Contains("[toast] Preset Load Warning: Could not parse settings from empty.ini", Run("press Custom Presets (.ini / .txt) > Load: empty.ini"));
    }
}
