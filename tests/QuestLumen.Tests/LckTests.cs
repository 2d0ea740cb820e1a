/*
 * Exercises the LCK camera deck end to end through host commands: spawning and recalling it,
 * carrying it with one or two gripped hands, poking its buttons, switching modes, FOV, smoothing
 * and mic, and checking where the lens sits and how often it renders. Helpers find deck parts by
 * their QL_LCK_ names, read labels and materials, and record each lens render through the render
 * pipeline hook. Flip and aspect survive between tests, so tests that need a known layout set them
 * through the deck first. Most tests begin with Spawn, which starts the host, loads a level and
 * waits two frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace QuestLumen.Tests;

public class LckTests : HostTest
{
    /// <summary>
    /// Menu page path used in every press and set command; the page name itself contains " &amp; ",
    /// so commands are built by interpolation.
    /// </summary>
    private const string Lck = "LCK Camera & Recording";

    /// <summary>
    /// Takes the last object with the name, so a duplicate left from an earlier spawn never wins
    /// over the newest; LINQ Last throws if nothing matches.
    /// </summary>
    private static GameObject Go(string name) => Object.FindObjectsOfType<GameObject>().Last(g => g.name == name);
    private static Transform Deck => Go("QL_LCK_Tablet").transform;
    private static Camera Lens => Go("QL_LCK_Lens").GetComponent<Camera>();
    /// <summary>
    /// Labels are TMP_Text objects named QL_LCK_Txt_ plus the label id, for example
    /// QL_LCK_Txt_FovValue.
    /// </summary>
    private static string Text(string name) => Go("QL_LCK_Txt_" + name).GetComponent<TMP_Text>().text;
    private static Material Mat(string name) => Go("QL_LCK_" + name).GetComponent<MeshRenderer>().sharedMaterial;

    private string Spawn()
    {
        // Each call restarts the host, so preferences written earlier are read back fresh; the two
        // frames after the press let the deck settle before tests read it.
        Start();
        Run("load");
        string output = Run($"press {Lck} > Spawn / Recall LCK Camera");
        Run("frames 2");
        return output;
    }

    /// <summary>Pokes each button with the right fingertip, pausing between pokes as a player does.</summary>
    private string Poke(params string[] ids) => string.Concat(ids.Select(id => Run("poke QL_LCK_" + id, "frames 8")));

    // Flip and aspect are kept by the mod between levels (and tests): set them through the deck.
    private void SetFlipped(bool on) { if (LumenLckCamera.IsFlipped != on) Poke("Flip"); }
    /// <summary>
    /// Toggles only when the state differs, since a blind poke would invert whatever an earlier
    /// test left behind.
    /// </summary>
    private void SetPortrait(bool on) { if (LumenLckCamera.IsPortrait != on) Poke("Aspect"); }

    /// <summary>
    /// The default tolerance of 0.002 is two millimetres in world units.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual, float tol = 0.002f) =>
        Assert.True((expected - actual).magnitude < tol, $"expected {expected}, got {actual}");

    /// <summary>Each lens render while the action runs: its target size and whether any deck part was showing.</summary>
    private static List<(int w, int h, bool deckShown)> LensRenders(Action action)
    {
        // The lens and the deck's parts are captured once, before the action, so the hook compares
        // against the same objects on every render.
        Camera lens = Lens;
        // The true argument includes renderers under inactive children, so parts hidden by
        // deactivation are still checked.
        Renderer[] renderers = Go("QL_LCK_Tablet").GetComponentsInChildren<Renderer>(true).ToArray();
        Canvas[] canvases = Go("QL_LCK_Tablet").GetComponentsInChildren<Canvas>(true).ToArray();
        var renders = new List<(int, int, bool)>();
        Action<ScriptableRenderContext, Camera> hook = (_, cam) =>
        {
            // A render counts as showing the deck when any of its renderers or canvases is enabled
            // at the moment the lens starts drawing.
            if (cam == lens) renders.Add((cam.targetTexture.width, cam.targetTexture.height, renderers.Any(r => r.enabled) || canvases.Any(c => c.enabled)));
        };
        RenderPipelineManager.beginCameraRendering += hook;
        // The finally removes the hook even when the action throws, so a failed test never leaves
        // a recorder attached for later tests.
        try { action(); }
        finally { RenderPipelineManager.beginCameraRendering -= hook; }
        // After the action every deck renderer must be enabled again, meaning the deck is hidden
        // only while the lens draws, not left hidden.
        Assert.All(renderers, r => Assert.True(r.enabled));
        return renders;
    }

    [Fact]
    public void Spawn_FromBothMenuPages_HangsTheDeckAheadOfAndBelowTheEyes_FacingAway()
    {
        Start();
        // Looking 90 degrees turns the player to face +x, so the expected offset below is along x.
        Run("load", "look 90");
        Assert.Contains("[toast] LCK Camera Ready!", Run("press Quest Lumen > Spawn / Recall LCK Camera"));
        Vector3 eyes = Player.Head.position;
        // The deck hangs 0.52 m ahead along the facing and 0.14 m below the eyes.
        Near(eyes + new Vector3(0.52f, -0.14f, 0f), Deck.position);
        // Its forward matches the eyes-to-deck direction, so the deck's face points away from the
        // player.
        Near((Deck.position - eyes).normalized, Deck.forward);

        GameObject deck = Go("QL_LCK_Tablet");
        // Spawning again from the LCK page must reuse the same object and only move it: facing +z
        // now, the offset swings to z.
        Assert.Contains("[toast] LCK Camera Ready!", Run("look 0", $"press {Lck} > Spawn / Recall LCK Camera"));
        Assert.Same(deck, Go("QL_LCK_Tablet"));
        Near(eyes + new Vector3(0f, -0.14f, 0.52f), Deck.position);
    }

    [Fact]
    public void Despawn_HidesTheDeck_ReleasesItsTextures_AndTheNextLevelBuildsItAnew()
    {
        Spawn();
        GameObject deck = Go("QL_LCK_Tablet");
        Texture preview = Mat("Screen").GetTexture("_BaseMap");
        Assert.True(preview != null);

        Assert.Contains("[toast] LCK Camera Stored", Run($"press {Lck} > Despawn LCK Camera"));
        // The object is deactivated, not destroyed, and the test expects its preview texture to be
        // released with it.
        Assert.False(deck.activeSelf);
        Assert.True(preview == null);
        // While stored the lens never renders, even across ten frames.
        Assert.Empty(LensRenders(() => Run("frames 10")));

        // A level change destroys the old deck, and the next spawn builds exactly one new one.
        Run("unload", "load", $"press {Lck} > Spawn / Recall LCK Camera");
        Assert.True(deck == null);
        Assert.True(Go("QL_LCK_Tablet").activeSelf);
        Assert.Single(Object.FindObjectsOfType<GameObject>(), g => g.name == "QL_LCK_Tablet");
    }

    [Fact]
    public void GripOnAHandle_CarriesTheDeck_ButAFistClosedBeforeEnteringDoesNot()
    {
        Spawn();
        // The fist closes while the hand is already on the handle, which is what starts a carry.
        Run("hand left QL_LCK_HandleLeft", "grip left 1", "frames 1");
        // The hand-to-deck offset at grab time is kept, so the deck follows the hand rigidly.
        Vector3 offset = Deck.position - Player.LeftHand.transform.position;
        Run("hand left 0 1.5 1", "frames 1");
        Near(new Vector3(0f, 1.5f, 1f) + offset, Deck.position);

        // Opening the fist drops the deck, which stays where it was when released.
        Run("grip left 0", "frames 1", "hand left 1 1 1", "frames 1");
        Near(new Vector3(0f, 1.5f, 1f) + offset, Deck.position);

        Vector3 left = Deck.position;
        // Here the fist closes away from the handle and only then enters it; the deck must not
        // move.
        Run("grip left 1", "frames 1", "hand left QL_LCK_HandleLeft", "frames 2", "hand left 0 1 0.5", "frames 2");
        Near(left, Deck.position);
    }

    [Fact]
    public void TwoHands_MoveTheDeck_AndRollingThemTwistsItAboutTheHandsAxis()
    {
        Spawn();
        // A held item blocks the right hand from taking a handle.
        Player.RightHand.m_CurrentAttachedGO = null; // the pistol is put away to free the hand
        Run("hand left QL_LCK_HandleLeft", "hand right QL_LCK_HandleRight", "grip left 1", "grip right 1", "frames 1");
        Transform l = Player.LeftHand.transform, r = Player.RightHand.transform;

        Vector3 start = Deck.position;
        Quaternion rot = Deck.rotation;
        l.position += Vector3.up * 0.2f;
        r.position += Vector3.up * 0.2f;
        Run("frames 1");
        // Both hands rising 0.2 m raise the deck by the same amount with no turn.
        Near(start + Vector3.up * 0.2f, Deck.position);
        Assert.True(Quaternion.Angle(rot, Deck.rotation) < 0.1f);

        Vector3 mid = (l.position + r.position) * 0.5f;
        // Rolls both hands 30 degrees about the line from the left hand to the right hand.
        Quaternion roll = Quaternion.AngleAxis(30f, (r.position - l.position).normalized);
        // The deck is expected to pivot about the midpoint of the hands: its offset from the
        // midpoint is rotated by the same roll.
        Vector3 expected = mid + roll * (Deck.position - mid);
        l.rotation = roll * l.rotation;
        r.rotation = roll * r.rotation;
        Run("frames 1");
        Near(expected, Deck.position);
        Assert.True(Quaternion.Angle(roll * rot, Deck.rotation) < 0.1f);
    }

    [Fact]
    public void Poking_PressesOncePerEntry_RecordAndPhotoWork_AndAGrippingHandPressesNothing()
    {
        Spawn();
        bool flipped = LumenLckCamera.IsFlipped;
        Poke("Flip");
        // One poke flips exactly once, so a held fingertip does not repeat the press.
        Assert.Equal(!flipped, LumenLckCamera.IsFlipped);

        Assert.Contains("[toast] LCK Recording Started!", Poke("Record"));
        // While recording, the Record button label reads STOP.
        Assert.Equal("STOP", Text("Record_Lbl"));
        Poke("Record");
        Assert.False(LumenMediaRecorder.IsRecording);

        var renders = LensRenders(() => Poke("Photo"));
        // A photo renders the lens once at 1920 pixels on its long side, larger than the preview
        // size.
        Assert.Contains(renders, x => Math.Max(x.w, x.h) == 1920);

        // A half-closed right hand counts as gripping and its pokes press nothing, so the flip
        // state stays as before.
        Run("grip right 0.5");
        Poke("Flip");
        Assert.Equal(!flipped, LumenLckCamera.IsFlipped);
        Run("grip right 0");
    }

    [Fact]
    public void CameraMode_FromMenuAndTabs_WithFlipAndAspect_ShowOnTheDeck()
    {
        Spawn();
        // Landscape and unflipped give the plain labels SMOOTH POV and 3RD TRIPOD checked below.
        SetFlipped(false);
        SetPortrait(false);
        Run($"set {Lck} > Camera Mode = FirstPerson", "frames 1");
        Assert.Contains("SMOOTH POV", Text("HudStatus"));
        // The active-tab border slides to the tab of the mode: -0.045 for first person, 0.036 for
        // third, -0.125 for selfie.
        Assert.Equal(-0.045f, Go("QL_LCK_ActiveTabBorder").transform.localPosition.x, 4);

        Poke("TabThird");
        Assert.Equal(LckCameraMode.ThirdPerson, LumenLckCamera.CurrentMode);
        Assert.Contains("3RD TRIPOD", Text("HudStatus"));
        Assert.Equal(0.036f, Go("QL_LCK_ActiveTabBorder").transform.localPosition.x, 4);
        Poke("Flip");
        // Flip turns third person from tripod into follow.
        Assert.Contains("3RD FOLLOW", Text("HudStatus"));

        Poke("TabSelfie", "Aspect");
        Assert.Contains("REAR LENS", Text("HudStatus"));
        Assert.Equal(-0.125f, Go("QL_LCK_ActiveTabBorder").transform.localPosition.x, 4);
        Assert.Equal("9:16", Text("Aspect_Lbl"));
        var lcd = (RenderTexture)Mat("Screen").GetTexture("_BaseMap");
        // In portrait the LCD preview texture is 540 by 960, the landscape size turned on its
        // side.
        Assert.Equal((540, 960), (lcd.width, lcd.height));
        Assert.Equal(1f, Mat("Screen").GetVector("_ScreenParams2").y);
    }

    [Fact]
    public void FovAndSmoothing_FromMenuAndDeck_MoveTheLabelsAndAreSaved()
    {
        Spawn();
        Run($"set {Lck} > Camera FOV = 77.4", "frames 1");
        // 77.4 is rounded to 77 both on the label and on the lens FOV.
        Assert.Equal("77", Text("FovValue"));
        Assert.Equal(77f, Lens.fieldOfView);
        Poke("FovPlus");
        // A plus from 77 lands on 80, and two minuses step 80 to 75 to 70, so the deck moves in
        // steps of 5.
        Assert.Equal("80", Text("FovValue"));
        Poke("FovMinus", "FovMinus");
        Assert.Equal("70", Text("FovValue"));

        Run($"set {Lck} > Camera Smoothing = 9");
        Assert.Equal("9", Text("SmoothValue"));
        Poke("SmoothPlus", "SmoothPlus");
        // Two pluses from 9 stop at 10, the top of the smoothing range.
        Assert.Equal("10", Text("SmoothValue"));
        Poke("SmoothMinus");
        Assert.Equal("9", Text("SmoothValue"));

        // Restarting reloads preferences, proving deck changes were saved, not only shown.
        Start();
        Assert.Equal(70f, LumenPreferences.LckFov.Value);
        Assert.Equal(9, LumenPreferences.LckSmoothing.Value);
    }

    [Fact]
    public void MicButton_AndRecordQuestMicrophone_ShareOneSavedSetting()
    {
        Spawn();
        Run($"set {Lck} > Record Quest Microphone = true");
        Assert.Equal("MIC ON", Text("Mic_Lbl"));
        // The mic button turns green while mic recording is on.
        Assert.Equal(new Color(0.14f, 0.62f, 0.34f), Mat("Mic").GetColor("_BaseColor"));
        Poke("Mic");
        Assert.Equal("MIC OFF", Text("Mic_Lbl"));
        Start();
        // Both the menu entry and the deck button write the same saved preference.
        Assert.False(LumenPreferences.LckRecordMic.Value);
    }

    [Fact]
    public void LcdPreview_RendersEveryOtherFrame_ThroughPostFx_WithoutTheDeck_AndTheHudShowsModeAndQuality()
    {
        Spawn();
        SetFlipped(false);
        SetPortrait(false);
        Run($"set {Lck} > Video Quality = HD_720p_60fps", $"set {Lck} > Camera Mode = ThirdPerson");

        var renders = LensRenders(() => Run("frames 10"));
        // Ten frames give five lens renders, so the preview draws every other frame.
        Assert.Equal(5, renders.Count);
        // For 720p in landscape each render targets 960 by 540, and the deck is never visible to
        // the lens.
        Assert.All(renders, x => Assert.Equal((960, 540, false), x));
        Assert.Equal("QL_LCK_PreviewGraded", Mat("Screen").GetTexture("_BaseMap").name);
        // The texel entry holds 1/960 and 1/540, about 0.001 and 0.002, plus the size itself,
        // showing the flat post effect runs at preview size.
        Assert.Contains("_QL_Texel = (0.001, 0.002, 960, 540)", Run("mat QuestLumen_PostFX_Flat"));
        Assert.Equal("<color=#BCEEFF>3RD TRIPOD</color>  •  720p60", Text("HudStatus"));
    }

    [Fact]
    public void LensPose_FollowsModeAndFlip()
    {
        Spawn();
        // Smoothing 0 makes the lens snap straight to its pose so positions can be compared after
        // one frame.
        Run($"set {Lck} > Camera Smoothing = 0");
        Transform d = Deck, h = Player.Head;
        // The rear lens point sits 2.5 cm behind the deck face and 5 cm up; flipped selfie and
        // tripod share it.
        Vector3 rear = d.position + d.forward * 0.025f + d.up * 0.05f;

        void Check(LckCameraMode mode, bool flip, Vector3 pos, Vector3 forward)
        {
            Run($"set {Lck} > Camera Mode = {mode}");
            SetFlipped(flip);
            Run("frames 1");
            Near(pos, Lens.transform.position);
            Assert.True(Vector3.Angle(forward, Lens.transform.forward) < 0.2f, $"{mode} flip={flip}");
        }

        // Unflipped selfie uses the front lens, 1.5 cm in front and 6.2 cm up, aimed back along
        // -forward toward the player.
        Check(LckCameraMode.Selfie, false, d.position - d.forward * 0.015f + d.up * 0.062f, -d.forward);
        Check(LckCameraMode.Selfie, true, rear, d.forward);
        Check(LckCameraMode.ThirdPerson, false, rear, d.forward);
        Check(LckCameraMode.FirstPerson, false, h.position + h.forward * 0.05f, h.forward);
        // First person sits 5 cm ahead of the head, and flipping turns it to look back at the
        // player.
        Check(LckCameraMode.FirstPerson, true, h.position + h.forward * 0.05f, -h.forward);
        // Follow: 1.8 m behind and above a pivot over the right shoulder, aimed just under the head.
        Vector3 follow = new Vector3(0.32f, 2.03f, -1.8f);
        Check(LckCameraMode.ThirdPerson, true, follow, (h.position - Vector3.up * 0.12f - follow).normalized);

        // Backed against the north wall (z 5.9), the follow lens stops 18 cm short of it.
        h.position = new Vector3(0f, 1.65f, 5f);
        // Turning 180 degrees puts the north wall behind the player, so the shoulder pivot moves
        // to -x and the lens stops at z 5.721, about 0.18 m short of 5.9.
        Run("look 180", "frames 1");
        Near(new Vector3(-0.32f, 1.898f, 5.721f), Lens.transform.position, 0.005f);
    }

    [Fact]
    public void Smoothing_LagsTheLens_ButModeChangesAndZeroSmoothingSnapIt()
    {
        Spawn();
        Run($"set {Lck} > Camera Smoothing = 10", $"set {Lck} > Camera Mode = FirstPerson", "frames 1", "look 90", "frames 1");
        // At 10 one 72 Hz frame closes about 3% of the turn.
        Assert.InRange(Vector3.Angle(Lens.transform.forward, Player.Head.forward), 85f, 89f);

        // Setting the mode, even to the same value, snaps the lens to its pose at once.
        Run($"set {Lck} > Camera Mode = FirstPerson", "frames 1");
        Assert.True(Vector3.Angle(Lens.transform.forward, Player.Head.forward) < 0.1f);

        Run($"set {Lck} > Camera Smoothing = 0", "look 0", "frames 1");
        Assert.True(Vector3.Angle(Lens.transform.forward, Player.Head.forward) < 0.1f);
    }

    [Fact]
    public void Poke_AnotherButtonWithinTheSharedCooldown_FiresOnceTheCooldownEnds()
    {
        Spawn();
        // The right index tip is moved by hand here instead of with Poke, to control exact frame
        // timing.
        Transform tip = Host.RightIndexTip;
        Vector3 rest = tip.localPosition;
        bool flipped = LumenLckCamera.IsFlipped, portrait = LumenLckCamera.IsPortrait;

        tip.position = Go("QL_LCK_Flip").transform.position;
        Run("frames 1");
        tip.localPosition = rest;
        Run("frames 1");
        tip.position = Go("QL_LCK_Aspect").transform.position;
        // Leaving Flip and reaching Aspect takes 11 frames after the press, about 0.153 s at 72
        // Hz, still inside the shared cooldown, so Aspect has not fired yet.
        Run("frames 10"); // 0.153 s after the flip press
        Assert.Equal(!flipped, LumenLckCamera.IsFlipped);
        Assert.Equal(portrait, LumenLckCamera.IsPortrait);

        // Three more frames bring it to 14 frames, about 0.194 s, and Aspect fires once; the 20
        // frames after show that a fingertip held in place counts as one press.
        Run("frames 3", "frames 20"); // past 0.18 s, then held: one press for the whole stay
        Assert.Equal(!portrait, LumenLckCamera.IsPortrait);
        tip.localPosition = rest;
        Run("frames 2");
    }
}
