using System.Linq;
using UnityEngine;
using Xunit;

namespace QuestLumen.Tests;

public class ShadowsTests : HostTest
{
    private const string Page = "set Realtime Lighting & Shadows > ";

    /// <summary>Starts the mod, loads the level with Realtime 3D Shadows on, plus any other settings, and lets it settle.</summary>
    private void LoadWithShadows(params string[] settings)
    {
        Start();
        Run("load", Page + "Realtime 3D Shadows = true");
        Run(settings.Select(s => Page + s).ToArray());
        Run("frames 300");
    }

    private static GameObject Go(string name) =>
        Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);

    private static bool Shown(string name) => Go(name) is GameObject g && g.activeInHierarchy;

    /// <summary>The floor ('F') or wall ('W') shadow copies of a source object: rigid ones are its children, skinned ones follow its bones.</summary>
    private static Renderer[] Copies(string source, char kind) =>
        Object.FindObjectsOfType<Renderer>().Where(r =>
            (r.gameObject.name == "QL_RigidShadow" + kind && r.transform.parent.name == source)
            || (r.gameObject.name == "QL_SkinnedShadow" + kind && ((SkinnedMeshRenderer)r).rootBone.name == source)).ToArray();

    /// <summary>Each copy of the source is on and drawn by the given slot's shadow material.</summary>
    private static void AssertCasts(string source, char kind, int slot)
    {
        Renderer[] copies = Copies(source, kind);
        Assert.NotEmpty(copies);
        Assert.All(copies, r => Assert.True(r.enabled, source));
        Assert.All(copies, r => Assert.Equal("QL_Shadow_" + slot, r.sharedMaterial.name));
    }

    private static Vector4 ShadowLight(Renderer r)
    {
        var block = new MaterialPropertyBlock();
        r.GetPropertyBlock(block);
        return block.GetVector(Shader.PropertyToID("_QL_ShLight"));
    }

    [Fact]
    public void AvatarAndHeldPistol_CastOntoTheFloor()
    {
        LoadWithShadows();
        foreach (string part in new[] { "Body", "HeadMesh", "Hair", "PistolBody" })
            AssertCasts(part, 'F', 0);
        // The floor's gate lies under its surface (y = 0), and the clear quad draws with it.
        Assert.True(Shown("QL_ShadowGate_0"));
        Assert.True(Go("QL_ShadowGate_0").transform.position.y < 0f);
        Assert.True(Shown("QL_ShadowGlobalClear"));
        Assert.False(Shown("QL_ShadowGate_1"));
        // Light comes from the level's sun.
        Vector4 light = ShadowLight(Copies("Body", 'F')[0]);
        Assert.Equal(0f, light.w);
        Assert.True(Vector3.Dot(new Vector3(light.x, light.y, light.z), Go("Sun").transform.forward) > 0.99f);
    }

    [Fact]
    public void WallSilhouettes_CastOntoWallNorth_WhenStandingByIt()
    {
        Start();
        Run("load", Page + "Realtime 3D Shadows = true", Page + "Wall Silhouette Shadows = true");
        Host.Rig.transform.position = new Vector3(0f, 0f, 5.5f);
        Run("frames 300");
        foreach (string part in new[] { "Body", "PistolBody" })
        {
            AssertCasts(part, 'W', 1);
            AssertCasts(part, 'F', 0);
        }
        // The wall's gate stands behind its face (z = 5.9).
        Assert.True(Shown("QL_ShadowGate_1"));
        Assert.True(Go("QL_ShadowGate_1").transform.position.z > 5.9f);
    }

    [Fact]
    public void NpcAndCrate_Cast_WithNpcAndPropShadows_TheNpcRankingFirst()
    {
        LoadWithShadows("NPC & Prop 3D Shadows = true");
        // The crate is nearer, but characters rank ahead of props.
        AssertCasts("NpcBody", 'F', 2);
        AssertCasts("Crate", 'F', 3);
        Assert.True(Shown("QL_ShadowGate_2") && Shown("QL_ShadowGate_3"));
        Assert.False(Shown("QL_ShadowGate_4"));
        // The held pistol is the player's, never an entity of its own.
        Assert.All(Copies("PistolBody", 'F'), r => Assert.Equal("QL_Shadow_0", r.sharedMaterial.name));

        Run(Page + "NPC & Prop 3D Shadows = false", "frames 2");
        Assert.All(Copies("NpcBody", 'F').Concat(Copies("Crate", 'F')), r => Assert.False(r.enabled));
        Assert.False(Shown("QL_ShadowGate_2"));
        Assert.True(Shown("QL_ShadowGate_0"));
    }

    [Fact]
    public void FlashlightCastsShadows_ProjectsAnEntityUnderTheHeadlamp_FromTheLamp()
    {
        LoadWithShadows("NPC & Prop 3D Shadows = true", "Flashlight Casts Shadows = true");
        Run("set Tactical Light & Beam > Light Mount Mode = Headlamp", "look 27", "frames 5");
        // The NPC, in the lamp's cone, is projected from a point at the head; the crate keeps the sun.
        Vector4 light = ShadowLight(Copies("NpcBody", 'F')[0]);
        Assert.Equal(1f, light.w);
        Assert.True(Vector3.Distance(new Vector3(light.x, light.y, light.z), Host.HeadCamera.transform.position) < 0.2f);
        Assert.Equal(0f, ShadowLight(Copies("Crate", 'F')[0]).w);

        Run(Page + "Flashlight Casts Shadows = false", "frames 2");
        Assert.Equal(0f, ShadowLight(Copies("NpcBody", 'F')[0]).w);
    }

    [Fact]
    public void ShadowDarkness_SetsTheStrengthOfEveryShadowMaterial()
    {
        LoadWithShadows();
        Assert.Contains("float _QL_ShadowK = 0.5", Run("mat QL_Shadow_0"));
        Run(Page + "Realtime Shadow Darkness = 0.8", "frames 1");
        Assert.Contains("float _QL_ShadowK = 0.8", Run("mat QL_Shadow_0"));
        Assert.Contains("float _QL_ShadowK = 0.8", Run("mat QL_Shadow_11"));
        Assert.DoesNotContain("_QL_ShadowK", Run("mat QL_ShadowGate_0"));
    }

    [Fact]
    public void ShadowsOff_OrMasterEnableOff_HidesEverything_AndOnShowsItAgain()
    {
        LoadWithShadows("NPC & Prop 3D Shadows = true");
        foreach (string off in new[] { Page + "Realtime 3D Shadows = false", "set Quest Lumen > Master Enable = false" })
        {
            Run(off, "frames 2");
            Assert.False(Shown("QL_RealtimeShadowRig"));
            Assert.All(Object.FindObjectsOfType<Renderer>().Where(r => r.gameObject.name.StartsWith("QL_RigidShadow")), r => Assert.False(r.enabled));
            Run(off.Replace("= false", "= true"), "frames 2");
            Assert.True(Shown("QL_ShadowGate_0"));
            AssertCasts("Crate", 'F', 3);
        }
    }

    [Fact]
    public void LevelUnload_DestroysTheRigTheCopiesAndTheMaterials()
    {
        LoadWithShadows("NPC & Prop 3D Shadows = true");
        Run("unload");
        Assert.Null(Go("QL_RealtimeShadowRig"));
        Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), g => g.name.StartsWith("QL_Shadow")
            || g.name.StartsWith("QL_RigidShadow") || g.name.StartsWith("QL_SkinnedShadow"));
        Assert.DoesNotContain(Object.FindObjectsOfType<Material>(), m => m.name.StartsWith("QL_Shadow"));

        // The next level builds its own rig.
        Run("load", "frames 300");
        Assert.True(Shown("QL_ShadowGate_0"));
        AssertCasts("Body", 'F', 0);
    }

    [Fact]
    public void Gate_NeedsTheCameraAboveThePlane()
    {
        LoadWithShadows();
        Host.HeadCamera.transform.localPosition = new Vector3(0f, -0.5f, 0f);
        Run("frames 2");
        Assert.False(Shown("QL_ShadowGate_0"));
        Assert.All(Copies("Body", 'F'), r => Assert.False(r.enabled));
        Assert.False(Shown("QL_ShadowGlobalClear"));
    }

    [Fact]
    public void Entities_OutOfReach_GiveUpTheirSlot_AndAreDroppedOnceStale()
    {
        LoadWithShadows("NPC & Prop 3D Shadows = true");
        // The NPC walks 30 m away: the crate takes its slot at the next scan, rebound to it.
        Go("Npc").transform.position = new Vector3(0f, 0f, 30f);
        Run("frames 40");
        AssertCasts("Crate", 'F', 2);
        Renderer[] npcCopies = Copies("NpcBody", 'F');
        Assert.NotEmpty(npcCopies);
        Assert.All(npcCopies, r => Assert.False(r.enabled));
        Assert.False(Shown("QL_ShadowGate_3"));

        // Unseen for over 4 s, its copies are destroyed.
        Run("frames 330");
        Assert.Empty(Copies("NpcBody", 'F'));
        AssertCasts("Crate", 'F', 2);
    }
}
