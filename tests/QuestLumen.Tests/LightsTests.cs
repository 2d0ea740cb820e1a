/*
 * Checks the mod's dynamic lighting through menu settings, hand placement and simulated shots: the
 * tactical light on each mount and its fallbacks, its beam cone and near-wall dimming, the
 * headlamp shortcuts, the ring of muzzle flash lights, the chest presence light and the blob
 * shadows. Each test starts in a loaded level and reads the named QuestLumen_ objects the mod
 * leaves in the scene.
 */
using System.Linq;
using BoneLib;
using UnityEngine;
using Xunit;

namespace QuestLumen.Tests;

/// <summary>Tactical light and beam, muzzle flashes, the presence light and the blob shadows.</summary>
public class LightsTests : HostTest
{
    /// <summary>
    /// Menu page paths for set commands; both page names contain " &amp; ", so commands are built
    /// by interpolation.
    /// </summary>
    private const string Tac = "Tactical Light & Beam";
    private const string Lighting = "Realtime Lighting & Shadows";

    /// <summary>Starts the mod and loads the level, long enough for the first NPC scan (1.5 s).</summary>
    private void StartInLevel()
    {
        Start();
        // 120 frames is about 1.67 s at 72 Hz, just past the 1.5 s scan.
        Run("load", "frames 120");
    }

    /// <summary>
    /// Takes the first match; LINQ First throws if no object has the name.
    /// </summary>
    private static GameObject Go(string name) => Object.FindObjectsOfType<GameObject>().First(g => g.name == name);
    private static Light TacLight => Go("QuestLumen_TacLight").GetComponent<Light>();
    /// <summary>
    /// Flash lights are slots 0 to 3 and blob shadows slots 0 to 6, named with the slot index.
    /// </summary>
    private static Light Flash(int i) => Go("QuestLumen_MuzzleFlash_" + i).GetComponent<Light>();
    private static GameObject Blob(int i) => Go("QuestLumen_ContactShadow_" + i);

    private static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 0.002f, $"expected {expected}, was {actual}");

    /// <summary>
    /// Distance in the horizontal plane only, so a blob lying on the floor can be compared with a
    /// body part higher up.
    /// </summary>
    private static float FlatDistance(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;

    // ── Jobs ───────────────────────────────────────────────────────────

    [Fact]
    public void AutoWeaponBarrel_FollowsThePistolsFirePoint_AndGoesOutWithoutAGun()
    {
        StartInLevel();
        Run($"set {Tac} > Light Mount Mode = AutoWeaponBarrel", "hand right 0.3 1.0 0.5", "frames 2");
        Assert.True(TacLight.enabled);
        // The light sits exactly at the pistol's fire point.
        Near(Host.Pistol.firePointTransform.position, TacLight.transform.position);
        Assert.True(Go("QuestLumen_VolumetricBeam").activeSelf);

        // With nothing held in the right hand, the barrel mount has no gun, and the light and beam
        // both go out.
        Host.RightHand.m_CurrentAttachedGO = null;
        Run("frames 1");
        Assert.False(TacLight.enabled);
        Assert.False(Go("QuestLumen_VolumetricBeam").activeSelf);
    }

    [Fact]
    public void EachMountMode_PlacesTheLight_AndOffPutsItOut()
    {
        StartInLevel();
        // Expected poses: headlamp 8 cm ahead and 4 cm down, chest rig 16 cm ahead of the chest
        // and 6 cm up in world space, wrists 7 cm along each hand's forward.
        Transform head = Player.Head, chest = Player.PhysicsRig.torso.rbChest.transform;
        (string mode, Vector3 pos)[] mounts =
        {
            ("Headlamp", head.position + head.forward * 0.08f - head.up * 0.04f),
            ("ChestRig", chest.position + chest.forward * 0.16f + Vector3.up * 0.06f),
            ("LeftWrist", Player.LeftHand.transform.position + Player.LeftHand.transform.forward * 0.07f),
            ("RightWrist", Player.RightHand.transform.position + Player.RightHand.transform.forward * 0.07f),
        };
        foreach ((string mode, Vector3 pos) in mounts)
        {
            Run($"set {Tac} > Light Mount Mode = {mode}", "frames 1");
            Assert.True(TacLight.enabled, mode);
            Near(pos, TacLight.transform.position);
        }

        Run($"set {Tac} > Light Mount Mode = Off", "frames 1");
        Assert.False(TacLight.enabled);
        Assert.False(Go("QuestLumen_VolumetricBeam").activeSelf);
    }

    [Fact]
    public void ColourBrightnessRangeAndAngle_ReachTheLightAndTheBeamCone()
    {
        StartInLevel();
        Run($"set {Tac} > Light Mount Mode = Headlamp", $"set {Tac} > Beam Color = CyberpunkCyan",
            $"set {Tac} > Tac-Light Brightness = 4", $"set {Tac} > Tac-Light Range (m) = 20",
            $"set {Tac} > Beam Spot Angle = 60", "frames 1");

        Light l = TacLight;
        // The colour must match the preset's resolved value, not a copied constant.
        Assert.Equal(LumenPreferences.ResolveTacLightColor(TacLightColorPreset.CyberpunkCyan), l.color);
        Assert.Equal(4f, l.intensity, 3);
        Assert.Equal(20f, l.range, 3);
        Assert.Equal(60f, l.spotAngle, 3);
        // The tactical light never casts realtime shadows.
        Assert.Equal(LightShadows.None, l.shadows);

        // The cone: 7.5 m long (the cap), radius from the half angle; the beam's alpha is held to 0.28.
        GameObject beam = Go("QuestLumen_VolumetricBeam");
        // A 60 degree angle gives a half angle of 30 degrees: 7.5 × tan 30° × 0.88 is about 3.81 m
        // of cone radius at the 7.5 m cap.
        float radius = 7.5f * Mathf.Tan(30f * Mathf.Deg2Rad) * 0.88f;
        Near(new Vector3(radius, radius, 7.5f), beam.transform.localScale);
        // The beam keeps the cyan RGB of the preset, with alpha held to 0.28.
        Assert.Contains("_BeamColor = (0.22, 0.92, 1, 0.28)", Run("mat QuestLumen_VolumetricBeam"));

        Run($"set {Tac} > 3D Volumetric Beam Cone = false", "frames 1");
        Assert.False(beam.activeSelf);
        // Turning off the cone hides only the beam, while the light stays on.
        Assert.True(TacLight.enabled);
    }

    [Fact]
    public void ToggleTacticalHeadlamp_SwitchesTheOverride_OrLeavesASavedHeadlampForTheBarrel()
    {
        StartInLevel();
        // With no saved mount, the toggle switches a headlamp override on and off.
        Assert.Contains("[toast] Headlamp ON!", Run("press Quest Lumen > Toggle Tactical Headlamp", "frames 1"));
        Assert.True(TacLight.enabled);
        Near(Player.Head.position + Player.Head.forward * 0.08f - Player.Head.up * 0.04f, TacLight.transform.position);
        Assert.Contains("[toast] Headlamp OFF", Run("press Quest Lumen > Toggle Tactical Headlamp", "frames 1"));
        Assert.False(TacLight.enabled);

        Run($"set {Tac} > Light Mount Mode = Headlamp");
        // When Headlamp is the saved mount, the toggle writes AutoWeaponBarrel to the preference,
        // and the light moves to the fire point.
        Assert.Contains("[toast] Tactical Light: Auto Gun Barrel", Run("press Quest Lumen > Toggle Tactical Headlamp", "frames 1"));
        Assert.Equal(TacLightMountMode.AutoWeaponBarrel, LumenPreferences.TacLightMount.Value);
        Near(Host.Pistol.firePointTransform.position, TacLight.transform.position);
    }

    [Fact]
    public void DoubleTapB_TogglesTheHeadlamp_NotWhileTheCursorShows_NorWithItsSettingOff()
    {
        StartInLevel();
        int haptics = Host.RightController.HostHapticCount;
        // Taps 30 frames apart, about 0.42 s, are too slow for a double tap.
        Assert.DoesNotContain("[toast]", Run("tapb", "frames 30", "tapb", "frames 30"));
        // Taps 10 frames apart, about 0.14 s, count, and the right controller pulses once.
        Assert.Contains("[toast] Headlamp ON!", Run("tapb", "frames 10", "tapb"));
        Assert.Equal(haptics + 1, Host.RightController.HostHapticCount);
        Assert.True(TacLight.enabled);

        Player.UIRig.popUpMenu.m_IsCursorShown = true;
        // Each try begins with 30 frames so its first tap cannot pair with the last tap of the
        // previous try.
        Assert.DoesNotContain("[toast]", Run("frames 30", "tapb", "frames 10", "tapb"));
        Player.UIRig.popUpMenu.m_IsCursorShown = false;
        Run($"set {Tac} > Double-Tap Right B Shortcut = false");
        Assert.DoesNotContain("[toast]", Run("frames 30", "tapb", "frames 10", "tapb"));

        Run($"set {Tac} > Double-Tap Right B Shortcut = true");
        Assert.Contains("[toast] Headlamp OFF", Run("frames 30", "tapb", "frames 10", "tapb", "frames 1"));
        Assert.False(TacLight.enabled);
    }

    [Fact]
    public void Fire_FlashesALightAheadOfTheFirePoint_ThatFadesIn0072s_UnlessSwitchedOff()
    {
        StartInLevel();
        Transform fp = Host.Pistol.firePointTransform;
        Run("fire");
        Assert.True(Flash(0).enabled);
        Assert.Equal(6f, Flash(0).intensity, 3);
        // A shot lights slot 0 at intensity 6, placed 10 cm ahead of the fire point.
        Near(fp.position + fp.forward * 0.10f, Flash(0).transform.position);

        // Quadratic fade: 3 frames leave (0.072 - 3/72) / 0.072 of the lifetime.
        Run("frames 3");
        // Three frames at 72 Hz are about 0.0417 s, leaving t of about 0.42 and an intensity of 6
        // × 0.177, about 1.06.
        float t = (0.072f - 3f / 72f) / 0.072f;
        Assert.Equal(6f * t * t, Flash(0).intensity, 3);
        Run("frames 3");
        // Six frames, about 0.083 s, pass the 0.072 s lifetime, and the slot goes out.
        Assert.False(Flash(0).enabled);

        Run($"set {Lighting} > Gunfire Muzzle Flash Light = false", "fire");
        Run($"set {Lighting} > Gunfire Muzzle Flash Light = true", $"set {Lighting} > Per-Pixel Realtime Lights = false", "fire");
        // Turning off the flash setting, or turning off per-pixel lights with flashes on, leaves
        // every slot dark after a shot.
        Assert.All(Enumerable.Range(0, 4), i => Assert.False(Flash(i).enabled));
    }

    [Fact]
    public void AvatarSpecularFillLight_SitsAheadOfTheChest_AndGoesOutWhenOff()
    {
        StartInLevel();
        Transform chest = Player.PhysicsRig.torso.rbChest.transform;
        Light fill = Go("QuestLumen_PresenceLight").GetComponent<Light>();
        Assert.True(fill.enabled);
        Assert.Equal(LightType.Point, fill.type);
        // Offset 0.28 m along the chest's forward and 0.22 m up in world space.
        Near(chest.position + chest.forward * 0.28f + Vector3.up * 0.22f, fill.transform.position);

        Run($"set {Lighting} > Avatar Specular Fill Light = false", "frames 1");
        Assert.False(fill.enabled);
    }

    [Fact]
    public void FallbackBlobShadows_LieUnderThePlayerAndTheNpc_AndHideWhenOff()
    {
        StartInLevel();
        Vector3 pelvis = Player.PhysicsRig.torso.rbPelvis.position, npc = Go("Npc").transform.position;
        Assert.True(Blob(0).activeSelf && Blob(1).activeSelf);
        // On the floor's top (y 0) plus the 0.014 m lift, a few cm off along the flattened light.
        Assert.Equal(0.014f, Blob(0).transform.position.y, 3);
        // 0.31 m is the allowed horizontal drift between a blob and its body.
        Assert.True(FlatDistance(pelvis, Blob(0).transform.position) < 0.31f);
        Assert.True(FlatDistance(npc, Blob(1).transform.position) < 0.31f);
        // Only the player and the one NPC get blobs, so slots 2 to 6 stay hidden.
        Assert.All(Enumerable.Range(2, 5), i => Assert.False(Blob(i).activeSelf));
        Assert.Contains("_ShadowStrength = 0.58", Run("mat QuestLumen_ContactShadow"));

        Run($"set {Lighting} > Fallback Blob Shadows = false", "frames 1");
        Assert.All(Enumerable.Range(0, 7), i => Assert.False(Blob(i).activeSelf));
    }

    [Fact]
    public void MasterEnableOff_HidesTheWholeRig_AndOnBringsItBack()
    {
        StartInLevel();
        Run($"set {Tac} > Light Mount Mode = Headlamp", "frames 1");
        Run("set Quest Lumen > Master Enable = false", "frames 1");
        Assert.False(Go("QuestLumen_DynamicLights").activeSelf);
        // Master off deactivates the parent rig, so the light is inactive in the hierarchy even
        // though its own flag is untouched.
        Assert.False(TacLight.gameObject.activeInHierarchy);

        Run("set Quest Lumen > Master Enable = true", "frames 1");
        Assert.True(TacLight.gameObject.activeInHierarchy && TacLight.enabled);
    }

    // ── Rules ──────────────────────────────────────────────────────────

    [Fact]
    public void MountFallbacks_ChestToHead_GunInTheLeftHand_NoWristWithoutAHand()
    {
        StartInLevel();
        // With no chest body, the chest rig falls back to the head, keeping the chest offsets of
        // 16 cm ahead and 6 cm up.
        Player.PhysicsRig.torso.rbChest = null;
        Run($"set {Tac} > Light Mount Mode = ChestRig", "frames 1");
        Near(Player.Head.position + Player.Head.forward * 0.16f + Vector3.up * 0.06f, TacLight.transform.position);

        // The right hand lets go and the left one holds the pistol.
        Host.LeftHand.m_CurrentAttachedGO = Host.RightHand.m_CurrentAttachedGO;
        Host.RightHand.m_CurrentAttachedGO = null;
        Run($"set {Tac} > Light Mount Mode = AutoWeaponBarrel", "frames 1");
        Assert.True(TacLight.enabled);
        Near(Host.Pistol.firePointTransform.position, TacLight.transform.position);

        // With no left hand at all, the left wrist mount leaves the light off instead of placing
        // it.
        Player.LeftHand = null;
        Run($"set {Tac} > Light Mount Mode = LeftWrist", "frames 1");
        Assert.False(TacLight.enabled);
    }

    [Fact]
    public void PointedAtANearWall_TheLightDimsSmoothly_To032OfItsBrightness()
    {
        StartInLevel();
        Run($"set {Tac} > Light Mount Mode = AutoWeaponBarrel", "frames 20");
        // Twenty frames let the barrel light settle at its full 2.2.
        Assert.Equal(2.2f, TacLight.intensity, 3);

        // WallNorth's face is at z 5.9; the fire point comes within 0.14 m of it.
        Run("hand right 0 1.2 5.6", "frames 1");
        // The test expects the dim factor to fall 5/72 in one 72 Hz frame, from 1 to about 0.93,
        // or intensity about 2.05.
        Assert.Equal(2.2f * (1f - 5f / 72f), TacLight.intensity, 3);
        Run("frames 40");
        // Falling at that rate, the factor reaches its 0.32 floor in about 10 frames, long before
        // 40, giving 0.704.
        Assert.Equal(2.2f * 0.32f, TacLight.intensity, 3);

        Run("hand right 0 1.2 5.1", "frames 40");
        float d = 5.9f - Host.Pistol.firePointTransform.position.z;
        // Past 0.15 m the factor rises linearly to 1 over the next metre; at a gap of 0.65 m it
        // would be Lerp(0.32, 1, 0.5) = 0.66.
        Assert.Equal(2.2f * Mathf.Lerp(0.32f, 1f, (d - 0.15f) / 1f), TacLight.intensity, 3);
    }

    [Fact]
    public void AFifthShotInsideAFlash_RestartsTheOldestSlotOfTheRing()
    {
        StartInLevel();
        Run("fire", "frames 3");
        // Three frames into its fade, slot 0 is below 2.
        Assert.True(Flash(0).intensity < 2f);
        Run("fire", "fire", "fire", "fire");
        // Slots 1-3 took three shots and the fifth lit the still-fading slot 0 again at full peak.
        Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(6f, Flash(i).intensity, 3));
    }
}
