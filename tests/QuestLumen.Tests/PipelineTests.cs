/*
 * Checks the rendering side of the mod in a hosted scene: URP asset and renderer fields, the
 * stereo post-FX material's shader vectors, the world-glow lights, a synthesized directional sun
 * and reflection intensities. Each test starts the mod, usually loads the level through Loaded,
 * changes settings with set commands and steps at least one frame so the change takes effect. It
 * then reads the Unity objects directly. Several tests turn a feature off, unload the level or
 * clear Master Enable, then check that the originals return: the CoreBlit material, Auto texture
 * mode, four additional lights and reflection intensities of 0.5 and 1.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;
using Xunit;

namespace QuestLumen.Tests;

public class PipelineTests : HostTest
{
    private const string Fx = "Bloom & Post-FX > ";
    private const string Lit = "Realtime Lighting & Shadows > ";
    /// <summary>
    /// The shader name of the renderer's own final blit material; seeing it means the mod's
    /// material has been taken back off.
    /// </summary>
    private const string OwnBlit = "Hidden/Universal/CoreBlit";

    private static UniversalRenderPipelineAsset Urp => UniversalRenderPipeline.asset;
    private static UniversalRenderer Renderer => (UniversalRenderer)Urp.HostRenderers[0];
    /// <summary>
    /// Single throws when the post-FX material is missing or duplicated, so every lookup also
    /// checks that exactly one exists.
    /// </summary>
    private static Material PostFx => Object.FindObjectsOfType<Material>().Single(m => m.name == "QuestLumen_PostFX_Stereo");
    private static GameObject Named(string name) => Object.FindObjectsOfType<GameObject>().First(g => g.name == name);

    /// <summary>
    /// Only enabled glow lights are counted; disabled ones are left out.
    /// </summary>
    private static Light[] LitGlow() => Object.FindObjectsOfType<Light>()
        .Where(l => l.gameObject.name.StartsWith("QuestLumen_WorldGlow_") && l.enabled).ToArray();

    private static Light Sun => Named("QuestLumen_SpecularSun").GetComponent<Light>();

    /// <summary>Starts the mod, runs a frame in the start scene and loads the level, past the 1.25 s wait for the lighting rig.</summary>
    private void Loaded()
    {
        Start();
        Run("frames 1", "load", "frames 100");
    }

    /// <summary>
    /// An empty feature type. The master-enable test names an instance QuestVRSFeature and checks
    /// that its active flag is cleared and then restored.
    /// </summary>
    private sealed class VrsFeature : ScriptableRendererFeature { }

    [Fact]
    public void PostFxPage_ReachesTheHeadsetMaterial_AndOffGivesTheRendererItsBlitBack()
    {
        Loaded();
        Assert.Equal("QuestLumen_PostFX_Stereo", Renderer.m_FinalBlitPass.m_BlitMaterial.name);
        Assert.Equal(IntermediateTextureMode.Always, Renderer.m_IntermediateTextureMode);
        // _QL_Texel holds 1/width, 1/height, width and height of the eye texture, which is 1680 ×
        // 1760 here.
        Assert.Equal(new Vector4(1f / 1680f, 1f / 1760f, 1680f, 1760f), PostFx.GetVector("_QL_Texel"));
        Assert.Contains("QL_MULTIVIEW", PostFx.shaderKeywords);

        (string element, string value, string vector, int i, float expected)[] sliders =
        {
            ("Bloom Intensity", "1.2", "_QL_Bloom", 0, 1.2f), ("Bloom Threshold", "1", "_QL_Bloom", 1, 1f),
            ("Bloom Scatter Radius", "1.5", "_QL_Bloom", 3, 1.5f), ("Anamorphic Glare Streak", "0.5", "_QL_BloomTint", 3, 0.5f),
            ("Exposure (EV)", "1", "_QL_Grade", 0, 2f), ("Contrast", "1.3", "_QL_Grade", 1, 1.3f),
            ("Saturation", "0.5", "_QL_Grade", 2, 0.5f), ("Smart Vibrance", "0.4", "_QL_Grade", 3, 0.4f),
            ("Warm / Cool Temp", "-0.5", "_QL_Balance", 0, -0.5f), ("Tonemapper", "AgXCinema", "_QL_Balance", 2, (int)LumenTonemapMode.AgXCinema),
            ("VR CAS Sharpening", "0.6", "_QL_Balance", 3, 0.6f), ("Edge Vignette", "0.3", "_QL_Lens", 0, 0.3f),
            ("Chromatic Aberration", "0.4", "_QL_Lens", 2, 0.4f),
        };
        // Each row sets one element, runs a frame and reads one component of a vector, where i
        // picks x, y, z or w. Exposure 1 EV becomes 2 in _QL_Grade.x, since 2^1 = 2. The
        // tonemapper is stored as its enum's int value.
        foreach (var (element, value, vector, i, expected) in sliders)
        {
            Run($"set {Fx}{element} = {value}", "frames 1");
            Vector4 v = PostFx.GetVector(vector);
            Assert.Equal(expected, i switch { 0 => v.x, 1 => v.y, 2 => v.z, _ => v.w }, 4);
        }

        Run($"set {Fx}Enable Bloom = false", "frames 1");
        // Disabling bloom zeroes the intensity in x.
        Assert.Equal(0f, PostFx.GetVector("_QL_Bloom").x);

        // Post-FX off returns the renderer's own blit, and on binds the stereo material again.
        // Master Enable off then restores the blit even though post-FX is still on.
        Assert.Contains("UniversalRenderer.m_FinalBlitPass.m_BlitMaterial = " + OwnBlit, Run($"set {Fx}Enable VR Post-FX = false", "frames 1", "pipeline"));
        Assert.Equal(IntermediateTextureMode.Auto, Renderer.m_IntermediateTextureMode);
        Assert.Contains("m_BlitMaterial = QuestLumen_PostFX_Stereo", Run($"set {Fx}Enable VR Post-FX = true", "frames 1", "pipeline"));
        Assert.Contains("m_BlitMaterial = " + OwnBlit, Run("set Quest Lumen > Master Enable = false", "frames 1", "pipeline"));
    }

    [Fact]
    public void Fsr_ChangesTheUrpAsset_AndThePostFxVector()
    {
        Loaded();
        Run($"set {Fx}Quest FSR 1.0 = Quality", $"set {Fx}FSR 1.0 Sharpness = 0.5", "frames 1");
        Assert.Equal(UpscalingFilterSelection.FSR, Urp.upscalingFilter);
        // Quality mode selects FSR with render scale 0.67 and turns the sharpness override on.
        Assert.Equal(0.67f, Urp.renderScale, 4);
        Assert.True(Urp.fsrOverrideSharpness);
        Assert.Equal(0.5f, Urp.fsrSharpness, 4);
        // x is 1 while FSR is on, y is the sharpness and w is the render scale; z also reads 1
        // here.
        Assert.Equal(new Vector4(1f, 0.5f, 1f, 0.67f), PostFx.GetVector("_QL_Fsr"));

        Run($"set {Fx}Quest FSR 1.0 = Off", "frames 1");
        // Off returns the filter to Auto, the scale to 1 and the vector to zero.
        Assert.Equal(UpscalingFilterSelection.Auto, Urp.upscalingFilter);
        Assert.Equal(1f, Urp.renderScale);
        Assert.Equal(Vector4.zero, PostFx.GetVector("_QL_Fsr"));
    }

    [Fact]
    public void PerPixelLights_SetThePerObjectLimit_AndOffGivesTheOriginalBack()
    {
        Loaded();
        // The limit starts at 4, the value restored below, and the setting raises it to 7 in
        // per-pixel mode.
        Assert.Contains("urp.maxAdditionalLightsCount = 7", Run($"set {Lit}Max Pixel Lights / Object = 7", "frames 1", "pipeline"));
        Assert.Equal(LightRenderingMode.PerPixel, Urp.additionalLightsRenderingMode);
        Assert.Contains("urp.maxAdditionalLightsCount = 4", Run($"set {Lit}Per-Pixel Realtime Lights = false", "frames 1", "pipeline"));
    }

    [Fact]
    public void EmissiveRelighting_LightsTheLampAndSign_WithTheirSettings_AndCapAndOffPutThemOut()
    {
        Start();
        // Brightness and range are set before the 130 frames, so the glow lights take these
        // values.
        Run("load", $"set {Lit}World Glow Brightness = 2", $"set {Lit}World Glow Range (m) = 5", "frames 130");
        Light[] lit = LitGlow();
        Assert.Equal(2, lit.Length);
        // Each glow light must sit within 0.3 m of its emitter.
        Assert.Contains(lit, l => (l.transform.position - Named("CeilingLamp").transform.position).magnitude < 0.3f);
        Assert.Contains(lit, l => (l.transform.position - Named("NeonSign").transform.position).magnitude < 0.3f);
        // The lamp's emission peaks at 2, so its weight is 0.65 + 2 × 0.35 = 1.35.
        Light lamp = lit.First(l => l.transform.position.y > 3f);
        Assert.Equal(2f * 1.35f, lamp.intensity, 3);
        // Range is 5 × Lerp(0.85, 1.25, 0.675), which is 5 × (0.85 + 0.4 × 0.675) = 5 × 1.12 = 5.6
        // m.
        Assert.Equal(5f * Mathf.Lerp(0.85f, 1.25f, 1.35f * 0.5f), lamp.range, 3);

        // A cap of 1 leaves one light on after 60 frames. Turning relight off puts every light out
        // within a frame.
        Run($"set {Lit}Max World Emissive Lights = 1", "frames 60");
        Assert.Single(LitGlow());
        Run($"set {Lit}Relight Glowing Signs/Lamps = false", "frames 1");
        Assert.Empty(LitGlow());
    }

    /// <summary>Four more lamps, each over 3.6 m from the others, so six anchors fill the default budget.</summary>
    private void LoadWithSixLamps()
    {
        Start();
        Run("load");
        GameObject lamp = Named("CeilingLamp");
        // Each extra object copies the lamp's mesh, material and scale, so it glows like the lamp.
        foreach (float x in new[] { -10f, -6f, 6f, 10f })
        {
            var go = new GameObject("ExtraLamp");
            go.transform.position = new Vector3(x, 3.2f, 2f);
            go.transform.localScale = lamp.transform.localScale;
            go.AddComponent<MeshFilter>().sharedMesh = lamp.GetComponent<MeshFilter>().sharedMesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = lamp.GetComponent<MeshRenderer>().sharedMaterial;
        }
        // The 100 frames give time for the new emitters to be picked up; all six must be lit.
        Run("frames 100");
        Assert.Equal(6, LitGlow().Length);
    }

    [Fact]
    public void AdaptiveFpsGuard_TrimsThePoolUnderSlowFrames_AndGivesItBack()
    {
        LoadWithSixLamps();
        // One hundred slow frames with second argument 40 trim six lights to two. Four hundred
        // frames at 10 then give all six back.
        Run($"set {Lit}Quest Adaptive FPS Guard = true", "frames 100 40");
        Assert.Equal(2, LitGlow().Length);
        Run("frames 400 10");
        Assert.Equal(6, LitGlow().Length);
    }

    [Fact]
    public void AdaptiveBudget_HoldsBetweenItsThresholds()
    {
        LoadWithSixLamps();
        // At 18 the budget neither grows nor shrinks: six stay six, and after a trim to two, 300
        // frames at 18 still leave two.
        Run($"set {Lit}Quest Adaptive FPS Guard = true", "frames 300 18");
        Assert.Equal(6, LitGlow().Length);
        Run("frames 100 40", "frames 300 18");
        Assert.Equal(2, LitGlow().Length);
    }

    [Fact]
    public void SpecularSun_ShinesDownFromTheBrightSky_AndFollowsItsSwitch()
    {
        Loaded();
        Assert.True(Sun.enabled);
        Assert.Equal(LightType.Directional, Sun.type);
        Vector3 forward = Sun.transform.forward;
        // A y below -0.9 means the sun points almost straight down, and it must match
        // DominantLightDirection to within 0.001.
        Assert.True(forward.y < -0.9f);
        Assert.True((LumenPipelineAndWorldLighting.DominantLightDirection - forward).magnitude < 1e-3f);

        Run($"set {Lit}Synthesize Specular Sun = false", "frames 1");
        Assert.False(Sun.enabled);
        // Master Enable off keeps the sun dark even though its own switch is on.
        Run($"set {Lit}Synthesize Specular Sun = true", "set Quest Lumen > Master Enable = false", "frames 1");
        Assert.False(Sun.enabled);
    }

    [Fact]
    public void ReflectionBoost_ScalesTheSceneAndProbeReflections()
    {
        Loaded();
        var probe = Object.FindObjectOfType<ReflectionProbe>();
        // Defaults are 1.1 and 2.2, which is 2.2 times the originals 0.5 and 1. A boost of 1.5
        // gives 0.75 and 1.5.
        Assert.Equal(1.1f, RenderSettings.reflectionIntensity, 4);
        Assert.Equal(2.2f, probe.intensity, 4);
        Run($"set {Lit}PBR Reflection Boost = 1.5", "frames 1");
        Assert.Equal(0.75f, RenderSettings.reflectionIntensity, 4);
        Assert.Equal(1.5f, probe.intensity, 4);
    }

    [Fact]
    public void LevelUnload_RestoresWhatTheModChanged()
    {
        Loaded();
        var probe = Object.FindObjectOfType<ReflectionProbe>();
        // The renderer is captured before unload, so the checks below apply to the same object.
        UniversalRenderer renderer = Renderer;
        // After unload, the dump must list nothing with the QuestLumen_ prefix.
        string output = Run("unload", "dump QuestLumen");
        Assert.DoesNotContain("QuestLumen_", output);
        Assert.Equal(0.5f, RenderSettings.reflectionIntensity);
        Assert.Equal(1f, probe.intensity);
        Assert.Equal(OwnBlit, renderer.m_FinalBlitPass.m_BlitMaterial.name);
        Assert.Equal(IntermediateTextureMode.Auto, renderer.m_IntermediateTextureMode);
    }

    [Fact]
    public void MasterEnableOff_RestoresEveryOriginal_IncludingVariableRateFeatures()
    {
        Loaded();
        var vrs = new VrsFeature { name = "QuestVRSFeature" };
        Renderer.rendererFeatures.Add(vrs);
        // Post-FX is toggled after the feature is added; the feature then reads inactive.
        Run($"set {Fx}Enable VR Post-FX = false", "frames 1", $"set {Fx}Enable VR Post-FX = true", $"set {Fx}Quest FSR 1.0 = Performance",
            $"set {Lit}Max Pixel Lights / Object = 8", "frames 1");
        Assert.False(vrs.isActive);
        Assert.Equal(8, Urp.maxAdditionalLightsCount);

        Run("set Quest Lumen > Master Enable = false", "frames 1");
        Assert.True(vrs.isActive);
        Assert.Equal(OwnBlit, Renderer.m_FinalBlitPass.m_BlitMaterial.name);
        // Every asset value returns to what it was before: 4 lights, Auto filter, scale 1,
        // sharpness override off and 0.92.
        Assert.Equal(4, Urp.maxAdditionalLightsCount);
        Assert.Equal(UpscalingFilterSelection.Auto, Urp.upscalingFilter);
        Assert.Equal(1f, Urp.renderScale);
        Assert.False(Urp.fsrOverrideSharpness);
        Assert.Equal(0.92f, Urp.fsrSharpness, 4);
        Assert.Equal(0.5f, RenderSettings.reflectionIntensity);
    }

    [Fact]
    public void ANewMainCamera_IsBound_AndTheOldRendererGetsItsBlitBack()
    {
        Loaded();
        UniversalRenderer oldRenderer = Renderer;
        // A second camera tagged MainCamera with its own renderer. With the head camera disabled,
        // the next frame must move the stereo material to it.
        var head2 = new GameObject("Head2") { tag = "MainCamera" };
        head2.AddComponent<Camera>();
        var newRenderer = new UniversalRenderer();
        head2.AddComponent<UniversalAdditionalCameraData>().scriptableRenderer = newRenderer;
        Host.HeadCamera.enabled = false;
        int eyeW = XRSettings.eyeTextureWidth;
        try
        {
            // The new width shows up in _QL_Texel.z. The finally block puts the static eye width
            // back for the other tests.
            XRSettings.eyeTextureWidth = 1440;
            Run("frames 1");
            Assert.Equal("QuestLumen_PostFX_Stereo", newRenderer.m_FinalBlitPass.m_BlitMaterial.name);
            Assert.Equal(IntermediateTextureMode.Always, newRenderer.m_IntermediateTextureMode);
            // The old renderer gets its own blit and Auto mode back.
            Assert.Equal(OwnBlit, oldRenderer.m_FinalBlitPass.m_BlitMaterial.name);
            Assert.Equal(IntermediateTextureMode.Auto, oldRenderer.m_IntermediateTextureMode);
            Assert.Equal(1440f, PostFx.GetVector("_QL_Texel").z);
        }
        finally { XRSettings.eyeTextureWidth = eyeW; }
    }
}
