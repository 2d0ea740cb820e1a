/*
 * Builds and drives a handheld in-game camera deck on Quest devices: a tablet object the player
 * grabs by its handles and pokes with index fingertips, plus a separate lens camera that renders
 * the scene into render textures for an on-deck preview, photos and video. Each frame OnUpdate
 * ticks the recorder, moves the deck from hand grips, springs pressed buttons back, places the
 * smoothed lens for the current mode, refreshes the HUD and then schedules renders, while
 * OnLateUpdate handles fingertip pokes. All state is static and shared by these steps, and the
 * preview and capture textures are reallocated lazily whenever orientation or quality changes
 * their size. Finished frames are handed to LumenMediaRecorder, which owns encoding and the
 * recording state that the buttons and tally LED read back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Il2CppTMPro;

// ==============================================================================
// LCK CAMERA — handheld deck camera
// ==============================================================================

namespace QuestLumen
{
    /// <summary>
    /// Chooses how UpdateLensCameraPose places the lens; IsFlipped gives every mode a second
    /// placement, and any value outside these three falls into the ThirdPerson branch.
    /// </summary>
    public enum LckCameraMode
    {
        Selfie,
        FirstPerson,
        ThirdPerson
    }

    public static partial class LumenLckCamera
    {
        /// <summary>
        /// Root of the whole deck; grabbing moves this transform and the deck-mounted lens poses
        /// are derived from it. SpawnOrRecallInFrontOfPlayer gives up if it is still null after
        /// EnsureBuilt.
        /// </summary>
        private static GameObject _tabletRoot;
        private static Transform _deckRoot;
        /// <summary>
        /// The lens sits on its own host object rather than under the deck, so first person and
        /// follow modes can place it away from the tablet while the smoothing keeps its own pose.
        /// </summary>
        private static GameObject _lensHostGo;
        private static Camera _lensCam;
        private static UniversalAdditionalCameraData _lensCamData;

        /// <summary>
        /// Small kinematic trigger spheres for the two index fingertips, rebuilt by
        /// EnsureFingerTipTriggersBuilt whenever their native object is gone.
        /// </summary>
        private static GameObject _leftTipTriggerGo;
        private static SphereCollider _leftTipTriggerCol;
        private static GameObject _rightTipTriggerGo;
        private static SphereCollider _rightTipTriggerCol;
        private static GameObject _palmProbeGo;
        private static SphereCollider _palmProbeCol;

        /// <summary>
        /// Handle trigger volumes, collected as AddGrabTriggerZone creates them.
        /// </summary>
        private static readonly List<BoxCollider> _grabZoneColliders = new List<BoxCollider>(6);
        /// <summary>
        /// Every box renderer AddBox creates is recorded here; the constructor arguments are only
        /// starting capacities.
        /// </summary>
        private static readonly List<Renderer> _tabletVisualRenderers = new List<Renderer>(48);
        private static readonly List<Canvas> _tabletCanvases = new List<Canvas>(20);

        /// <summary>
        /// Each pair is a raw HDR render plus a graded sRGB copy. The preview pair is 960x540 or
        /// its portrait swap, the capture pair follows the video or photo size, and the screen
        /// material shows the graded preview, or the graded capture while recording.
        /// </summary>
        private static RenderTexture _rawPreviewRT;
        private static RenderTexture _gradedPreviewRT;
        private static RenderTexture _rawCaptureRT;
        private static RenderTexture _gradedCaptureRT;

        /// <summary>
        /// Property IDs are looked up once so per-frame SetColor, SetTexture and SetVector calls
        /// skip the string lookup.
        /// </summary>
        private static readonly int IdBaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int IdBaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int IdScreenParams2 = Shader.PropertyToID("_ScreenParams2");

        /// <summary>
        /// Materials shared by deck parts; SyncStereoMaterials reconfigures all five plus each
        /// button material once stereo is detected.
        /// </summary>
        private static Material _matChassis;
        private static Material _matHandle;
        private static Material _matScreen;
        private static Material _matWhiteBorder;
        private static Material _matRearTallyLed;

        /// <summary>
        /// Highlight box that RefreshButtonVisuals slides under the tab of the active mode.
        /// </summary>
        private static Transform _activeTabBorder;
        private static TMP_Text _fovValueTmp;
        private static TMP_Text _smoothValueTmp;
        private static TMP_Text _hudStatusTmp;

        /// <summary>
        /// One pokeable key: a scaled cube cap with a thin trigger box in front of its face, an
        /// optional label and a press callback. PressAnim is set to 1 on a press and eased back to
        /// 0, and while it is above zero the cap is pushed along its parent's z from BaseLocalPos.
        /// </summary>
        private sealed class TouchButton
        {
            public string Id;
            public Transform CapTrans;
            public BoxCollider TriggerCollider;
            public Vector3 BaseLocalPos;
            public Vector3 HalfExtents;
            public Material Mat;
            public Color BaseColor;
            public TMP_Text Label;
            public Action OnPress;
            public float PressAnim;
        }
        private static readonly List<TouchButton> _buttons = new List<TouchButton>(14);
        /// <summary>
        /// Buttons whose colour or label RefreshButtonVisuals rewrites from preferences and
        /// recorder state; they stay null until assigned during building.
        /// </summary>
        private static TouchButton _btnMic;
        private static TouchButton _btnAspect;
        private static TouchButton _btnRecord;

        public static LckCameraMode CurrentMode { get; private set; } = LckCameraMode.Selfie;
        public static bool IsPortrait { get; private set; } = false;
        public static bool IsFlipped { get; private set; } = false;

        /// <summary>
        /// Per-hand grab state; the stored pose is the deck's pose expressed in that hand's space
        /// at the moment of grabbing, so the deck keeps its offset while carried.
        /// </summary>
        private static bool _holdingLeft = false;
        private static bool _holdingRight = false;
        private static Vector3 _leftGrabLocalPos = Vector3.zero;
        private static Quaternion _leftGrabLocalRot = Quaternion.identity;
        private static Vector3 _rightGrabLocalPos = Vector3.zero;
        private static Quaternion _rightGrabLocalRot = Quaternion.identity;

        /// <summary>
        /// Snapshot taken on the first two-handed frame: the deck rotation, the left-to-right hand
        /// axis, the averaged hand up and the deck position relative to the grip midpoint in deck
        /// space.
        /// </summary>
        private static bool _wasTwoHanded = false;
        private static Quaternion _twoHandBaseTabletRot = Quaternion.identity;
        private static Vector3 _twoHandBaseAxis = Vector3.right;
        private static Vector3 _twoHandBaseUp = Vector3.up;
        private static Vector3 _twoHandMidLocalOffset = Vector3.zero;

        /// <summary>
        /// Grip state from the previous frame, so a grab starts only on the frame the grip goes
        /// from released to pressed.
        /// </summary>
        private static bool _prevLeftGrip = false;
        private static bool _prevRightGrip = false;
        /// <summary>
        /// Realtime moment before which no poke from either hand registers; both hands share it.
        /// </summary>
        private static float _nextPokeAllowedAt = 0f;

        /// <summary>
        /// Whether each fingertip was touching a button last check, so holding a finger on a key
        /// fires it once rather than every frame.
        /// </summary>
        private static bool _leftFingerInsideAny = false;
        private static bool _rightFingerInsideAny = false;

        /// <summary>
        /// False forces the next pose update to snap the lens straight to its target instead of
        /// easing toward it.
        /// </summary>
        private static bool _poseInitialized = false;
        private static Vector3 _smoothedLensPos = Vector3.zero;
        private static Quaternion _smoothedLensRot = Quaternion.identity;
        private static int _frameCounter = 0;
        // Frames elapsed since the last scene render into the recording textures.
        private static int _framesSinceLastCapture = 99;

        /// <summary>
        /// Realtime seconds at which the next video frame is due; RenderScheduledCameraPasses
        /// advances it by one frame interval per capture.
        /// </summary>
        private static float _nextRecordFrameAt = 0f;
        /// <summary>
        /// Shutter flash strength, set to 0.85 per photo and decayed by UpdateHudAndFlash at 4.5
        /// per second, so it fades in about 0.19 s.
        /// </summary>
        private static float _shutterFlash = 0f;
        private static bool _pendingHighResPhoto = false;
        /// <summary>
        /// Stereo material keywords are applied once per level, after the headset first reports
        /// stereo rendering; OnLevelLoaded clears this flag.
        /// </summary>
        private static bool _stereoSynced = false;
        /// <summary>
        /// Layer index of "Observer", or -1 when no layer has that name, in which case culling
        /// leaves that bit alone.
        /// </summary>
        private static int _observerLayer = -1;

        // =====================================================================
        // WORLD LIFECYCLE
        // =====================================================================
        public static void OnLevelLoaded()
        {
            // Every entry point in this class returns early on non-Quest devices, so the deck
            // exists only there.
            if (!LumenPreferences.IsQuestDevice) return;
            LumenMediaRecorder.InitializePaths();
            // A new level always starts with the deck despawned; the player must spawn it again.
            DespawnCamera();
            _observerLayer = LayerMask.NameToLayer("Observer");
            _stereoSynced = false;
        }

        public static void OnLevelUnloaded()
        {
            if (!LumenPreferences.IsQuestDevice) return;
            // A recording in progress or still finalizing is stopped before the deck is torn down,
            // so the recorder is not left holding textures that are about to go away.
            if (LumenMediaRecorder.IsRecording || LumenMediaRecorder.IsBusyFinalizing)
            {
                LumenMediaRecorder.StopVideoRecording(true);
            }
            DespawnCamera();
        }

        // =====================================================================
        // LCK SPAWN & RECALL AT 0.52 m FROM EYES
        // =====================================================================
        public static void SpawnOrRecallInFrontOfPlayer()
        {
            // Without a head transform there is no place to spawn relative to, so nothing is
            // built.
            if (!LumenPreferences.IsQuestDevice || BoneLib.Player.Head == null) return;
            EnsureBuilt();
            if (_tabletRoot == null) return;

            Transform headT = BoneLib.Player.Head;
            Vector3 flatForward = new Vector3(headT.forward.x, 0f, headT.forward.z);
            // When looking nearly straight up or down the horizontal part of the gaze is shorter
            // than 0.1, too small to normalize reliably, so the full gaze direction is used
            // instead.
            if (flatForward.sqrMagnitude < 0.010f) flatForward = headT.forward;
            flatForward.Normalize();

            // Example: head at (0, 1.6, 0) looking along +z gives spawnPos (0, 1.46, 0.52) after
            // the 0.14 m drop.
            Vector3 spawnPos = headT.position + flatForward * 0.52f;
            spawnPos -= Vector3.up * 0.14f; // hang just under eye so LCD is visible

            Vector3 lookDir = (spawnPos - headT.position).normalized;
            // The deck's forward points away from the head, so its back faces the player; the
            // selfie lens, which looks along the deck's negative forward, therefore faces the
            // player.
            Quaternion spawnRot = Quaternion.LookRotation(lookDir, Vector3.up);

            // Recall drops any current grab so a hand still marked as holding does not drag the
            // deck back on the next frame.
            _holdingLeft = false;
            _holdingRight = false;
            _wasTwoHanded = false;

            _tabletRoot.transform.SetPositionAndRotation(spawnPos, spawnRot);
            _tabletRoot.SetActive(true);
            // Forces the lens to snap to its new target rather than gliding across the room from
            // where the deck was.
            _poseInitialized = false;

            RefreshButtonVisuals();
            LumenDynamicLights.SendToast("LCK Camera Ready!", "Grab handles with Grip, and poke buttons with your index fingertip!", NotificationType.Information, 2.2f);
        }

        public static void ToggleSpawn()
        {
            if (IsSpawned) DespawnCamera();
            else SpawnOrRecallInFrontOfPlayer();
        }

        /// <summary>
        /// Releases the GPU memory, destroys the texture object and nulls the caller's field
        /// through ref, so the Ensure methods see null and allocate a fresh one; errors during
        /// release are swallowed.
        /// </summary>
        private static void ReleaseRT(ref RenderTexture rt)
        {
            if (rt != null)
            {
                try { rt.Release(); Object.Destroy(rt); } catch { }
                rt = null;
            }
        }

        // =====================================================================
        // CAPTURE CONTROLS
        // =====================================================================
        public static void TriggerPhoto()
        {
            // Taking a photo spawns the deck if needed; the second check covers a spawn that did
            // not happen, such as when no head is present.
            if (!IsSpawned) SpawnOrRecallInFrontOfPlayer();
            if (!IsSpawned) return;
            // The photo is only flagged here; RenderScheduledCameraPasses renders and submits it
            // later in the frame loop.
            _pendingHighResPhoto = true;
            _shutterFlash = 0.85f;
            PulseBothHands(0.05f, 190f, 0.55f);
        }

        public static void ToggleVideoRecording()
        {
            if (LumenMediaRecorder.IsRecording)
            {
                LumenMediaRecorder.StopVideoRecording(false);
                // While recording, the screen showed the capture texture, so stopping points it
                // back to the graded preview.
                if (_matScreen != null && _gradedPreviewRT != null)
                {
                    _matScreen.SetTexture(IdBaseMap, _gradedPreviewRT);
                }
                PulseBothHands(0.08f, 120f, 0.65f);
                RefreshButtonVisuals();
            }
            else
            {
                if (!IsSpawned) SpawnOrRecallInFrontOfPlayer();
                if (!IsSpawned) return;

                // The capture textures are sized before the recorder starts, so the first
                // submitted frame already has the recording's dimensions.
                GetTargetVideoSpec(out int outW, out int outH, out int sceneW, out int sceneH, out int fps, out int bitrate);
                EnsureCaptureRenderTextures(sceneW, sceneH, outW, outH);

                bool gameAudio = LumenPreferences.LckRecordGameAudio.Value;
                bool mic = LumenPreferences.LckRecordMic.Value;

                if (LumenMediaRecorder.StartVideoRecording(outW, outH, fps, bitrate, gameAudio, mic))
                {
                    // Setting the due time to now and the frame counter past two lets the very
                    // next update render a frame.
                    _nextRecordFrameAt = Time.realtimeSinceStartup;
                    _framesSinceLastCapture = 99; // force immediate first capture
                    PulseBothHands(0.08f, 220f, 0.75f);
                    LumenDynamicLights.SendToast("LCK Recording Started!", $"{outW}x{outH} @ {fps}fps MP4 -> Quest Gallery", NotificationType.Information, 1.8f);
                }
                else
                {
                    LumenDynamicLights.SendToast("Recording Error", "Could not initialize Quest hardware video encoder.", NotificationType.Error, 2.2f);
                }
                RefreshButtonVisuals();
            }
        }

        // =====================================================================
        // CONTROL CALLBACKS
        // =====================================================================
        public static void SetMode(LckCameraMode mode)
        {
            // Changing mode makes the lens snap to its new pose instead of easing over from the
            // old mode's position.
            CurrentMode = mode;
            _poseInitialized = false;
            RefreshButtonVisuals();
        }

        public static void AdjustFov(float delta)
        {
            // The new value is snapped to a multiple of 5 and held to 50 to 110 degrees. Example:
            // 72 plus 5 is 77, 77/5 is 15.4, which rounds to 15, giving 75.
            float next = Mathf.Clamp(Mathf.Round((LumenPreferences.LckFov.Value + delta) / 5f) * 5f, 50f, 110f);
            LumenPreferences.LckFov.Value = next;
            LumenPreferences.Save();
            RefreshButtonVisuals();
        }

        public static void AdjustSmoothing(int delta)
        {
            // Smoothing is an integer 0 to 10; 0 disables easing in UpdateLensCameraPose and 10
            // gives the slowest follow.
            int next = Mathf.Clamp(LumenPreferences.LckSmoothing.Value + delta, 0, 10);
            LumenPreferences.LckSmoothing.Value = next;
            LumenPreferences.Save();
            RefreshButtonVisuals();
        }

        /// <summary>
        /// Maps the quality preference to encoder output size, the scene render size, frame rate
        /// and bitrate. Scene size may be below output size, as with 720p60 rendering 960x540 for a
        /// 1280x720 file; unknown enum values fall to 1280x720 output from a 1024x576 render at 30
        /// fps.
        /// </summary>
        private static void GetTargetVideoSpec(out int outWidth, out int outHeight, out int sceneWidth, out int sceneHeight, out int fps, out int bitrate)
        {
            switch (LumenPreferences.LckQuality.Value)
            {
                case LckVideoQuality.Performance_540p_30fps:
                    outWidth = 960; outHeight = 540; sceneWidth = 960; sceneHeight = 540; fps = 30; bitrate = 8000000;
                    break;
                case LckVideoQuality.HD_720p_60fps:
                    outWidth = 1280; outHeight = 720; sceneWidth = 960; sceneHeight = 540; fps = 60; bitrate = 12000000;
                    break;
                case LckVideoQuality.FullHD_1080p_30fps:
                    outWidth = 1920; outHeight = 1080; sceneWidth = 1280; sceneHeight = 720; fps = 30; bitrate = 15000000;
                    break;
                default:
                    outWidth = 1280; outHeight = 720; sceneWidth = 1024; sceneHeight = 576; fps = 30; bitrate = 10000000;
                    break;
            }

            // Portrait swaps both the output and scene sizes, so 1280x720 becomes 720x1280.
            if (IsPortrait)
            {
                int tmp = outWidth; outWidth = outHeight; outHeight = tmp;
                tmp = sceneWidth; sceneWidth = sceneHeight; sceneHeight = tmp;
            }
        }

        // Prefer the packed 11/11/10 float format; falls back to the default
        // HDR format if the GPU lacks it.
        private static RenderTextureFormat GetFastHdrFormat()
        {
            if (SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float))
                return RenderTextureFormat.RGB111110Float;
            return RenderTextureFormat.DefaultHDR;
        }

        private static void EnsurePreviewRenderTextures()
        {
            // The preview resolution is fixed and independent of the quality setting; only
            // orientation changes it.
            int w = IsPortrait ? 540 : 960;
            int h = IsPortrait ? 960 : 540;

            // The graded texture is released together with the raw one, since both must share the
            // same size.
            if (_rawPreviewRT != null && (_rawPreviewRT.width != w || _rawPreviewRT.height != h))
            {
                ReleaseRT(ref _rawPreviewRT);
                ReleaseRT(ref _gradedPreviewRT);
            }

            if (_rawPreviewRT == null)
            {
                // 16-bit depth + HDR color + MSAA x1.
                _rawPreviewRT = new RenderTexture(w, h, 16, GetFastHdrFormat())
                {
                    name = "QL_LCK_PreviewRaw",
                    antiAliasing = 1,
                    hideFlags = HideFlags.HideAndDontSave
                };
                _rawPreviewRT.Create();
            }
            if (_gradedPreviewRT == null)
            {
                _gradedPreviewRT = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                {
                    name = "QL_LCK_PreviewGraded",
                    hideFlags = HideFlags.HideAndDontSave
                };
                _gradedPreviewRT.Create();
            }

            // During recording the screen is bound to the capture texture, so the preview is not
            // rebound over it.
            if (_matScreen != null && !LumenMediaRecorder.IsRecording)
            {
                _matScreen.SetTexture(IdBaseMap, _gradedPreviewRT);
            }
        }

        private static void EnsureCaptureRenderTextures(int sceneW, int sceneH, int outW, int outH)
        {
            // Sizes are rounded down to encoder-friendly multiples and kept at least 64: scene
            // width to a multiple of 4, output width to 16, heights to 2. Example: a portrait
            // 1080-wide output becomes 1072 wide, while 1920 and 720 pass unchanged.
            sceneW = Mathf.Max(64, sceneW & ~0x03);
            sceneH = Mathf.Max(64, sceneH & ~0x01);
            outW = Mathf.Max(64, outW & ~0x0F);
            outH = Mathf.Max(64, outH & ~0x01);

            // Each texture is checked against its own target size, so changing quality or
            // orientation reallocates only the texture that no longer fits.
            if (_rawCaptureRT != null && (_rawCaptureRT.width != sceneW || _rawCaptureRT.height != sceneH))
            {
                ReleaseRT(ref _rawCaptureRT);
            }
            if (_gradedCaptureRT != null && (_gradedCaptureRT.width != outW || _gradedCaptureRT.height != outH))
            {
                ReleaseRT(ref _gradedCaptureRT);
            }

            if (_rawCaptureRT == null)
            {
                _rawCaptureRT = new RenderTexture(sceneW, sceneH, 16, GetFastHdrFormat())
                {
                    name = "QL_LCK_CaptureRaw",
                    antiAliasing = 1,
                    hideFlags = HideFlags.HideAndDontSave
                };
                _rawCaptureRT.Create();
            }
            if (_gradedCaptureRT == null)
            {
                _gradedCaptureRT = new RenderTexture(outW, outH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                {
                    name = "QL_LCK_CaptureGraded",
                    hideFlags = HideFlags.HideAndDontSave
                };
                _gradedCaptureRT.Create();
            }
        }

        // =====================================================================
        // HANDHELD DECK ASSEMBLY
        // =====================================================================
        private static Material MakeSolidMat(Shader sh, string name, Color col, bool emissiveFlat)
        {
            // Each call creates a new material instance, so every button can be recoloured on its
            // own; HideAndDontSave keeps it out of the scene hierarchy and saving.
            Material mat = new Material(sh);
            mat.name = name;
            mat.hideFlags = HideFlags.HideAndDontSave;
            mat.SetColor(IdBaseColor, col);
            // The w component of _ScreenParams2 carries the emissiveFlat flag; the screen material
            // later reuses the same vector for its preview and flash parameters.
            mat.SetVector(IdScreenParams2, new Vector4(0, 0, 0, emissiveFlat ? 1f : 0f));
            return mat;
        }

        private static GameObject AddBox(Transform parent, string name, Vector3 localPos, Vector3 localScale, Material mat)
        {
            // Boxes are the shared cube mesh stretched by localScale, so localScale is the box's
            // size in the parent's units.
            GameObject boxGo = new GameObject("QL_LCK_" + name);
            boxGo.transform.SetParent(parent, false);
            boxGo.transform.localPosition = localPos;
            boxGo.transform.localRotation = Quaternion.identity;
            boxGo.transform.localScale = localScale;

            MeshFilter mf = boxGo.AddComponent<MeshFilter>();
            mf.sharedMesh = LumenShaderBank.SharedCubeMesh;

            MeshRenderer mr = boxGo.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Shadows and light and reflection probes are turned off for each deck box.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _tabletVisualRenderers.Add(mr);

            return boxGo;
        }

        private static void AddGrabTriggerZone(Transform parent, string name, Vector3 localCenter, Vector3 localSize)
        {
            GameObject triggerGo = new GameObject("QL_LCK_" + name);
            triggerGo.transform.SetParent(parent, false);
            triggerGo.transform.localPosition = localCenter;
            triggerGo.transform.localRotation = Quaternion.identity;
            triggerGo.transform.localScale = Vector3.one;

            BoxCollider col = triggerGo.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.center = Vector3.zero;
            col.size = localSize;
            _grabZoneColliders.Add(col);
        }

        private static void EnsureFingerTipTriggersBuilt()
        {
            // A managed wrapper whose native pointer is zero means the underlying object was
            // destroyed, as happens across scene loads, so the sphere is rebuilt.
            if (_leftTipTriggerGo == null || _leftTipTriggerGo.Pointer == IntPtr.Zero)
            {
                _leftTipTriggerGo = new GameObject("QL_LCK_LeftIndexFingerTip");
                _leftTipTriggerCol = _leftTipTriggerGo.AddComponent<SphereCollider>();
                _leftTipTriggerCol.isTrigger = true;
                // 0.011 m is an 11 mm fingertip sphere; the kinematic, gravity-free rigidbody lets
                // it take part in trigger contacts without being pushed by physics.
                _leftTipTriggerCol.radius = 0.011f;

                Rigidbody leftRb = _leftTipTriggerGo.AddComponent<Rigidbody>();
                leftRb.isKinematic = true;
                leftRb.useGravity = false;
            }

            if (_rightTipTriggerGo == null || _rightTipTriggerGo.Pointer == IntPtr.Zero)
            {
                _rightTipTriggerGo = new GameObject("QL_LCK_RightIndexFingerTip");
                _rightTipTriggerCol = _rightTipTriggerGo.AddComponent<SphereCollider>();
                _rightTipTriggerCol.isTrigger = true;
                _rightTipTriggerCol.radius = 0.011f;

                Rigidbody rightRb = _rightTipTriggerGo.AddComponent<Rigidbody>();
                rightRb.isKinematic = true;
                rightRb.useGravity = false;
            }

            if (_palmProbeGo == null || _palmProbeGo.Pointer == IntPtr.Zero)
            {
                // The palm probe is a 45 mm trigger sphere with no rigidbody of its own.
                _palmProbeGo = new GameObject("QL_LCK_HandGrabProbe");
                _palmProbeCol = _palmProbeGo.AddComponent<SphereCollider>();
                _palmProbeCol.isTrigger = true;
                _palmProbeCol.radius = 0.045f;
            }
        }

        private static TMP_Text Create3DText(Transform parent, string name, Vector3 localPos, float fontSize, Vector2 sizeDelta, string initialText, Vector3? parentScaleOpt = null)
        {
            try
            {
                Vector3 pScale = parentScaleOpt ?? Vector3.one;

                GameObject canvasGo = new GameObject("QL_LCK_Canvas_" + name);
                canvasGo.transform.SetParent(parent, false);
                canvasGo.transform.localPosition = localPos;
                canvasGo.transform.localRotation = Quaternion.identity;
                // The canvas scale divides out the parent's non-uniform scale, so each canvas unit
                // is one millimetre in world space no matter how the parent box is stretched; the
                // 0.0005 floor avoids dividing by zero.
                canvasGo.transform.localScale = new Vector3(
                    0.001f / Mathf.Max(0.0005f, pScale.x),
                    0.001f / Mathf.Max(0.0005f, pScale.y),
                    0.001f / Mathf.Max(0.0005f, pScale.z)
                );

                Canvas cv = canvasGo.AddComponent<Canvas>();
                cv.renderMode = RenderMode.WorldSpace;

                RectTransform rt = canvasGo.GetComponent<RectTransform>();
                // sizeDelta is given in metres, so multiplying by 1000 turns it into millimetre
                // canvas units.
                if (rt != null) rt.sizeDelta = sizeDelta * 1000f;

                GameObject txtGo = new GameObject("QL_LCK_Txt_" + name);
                txtGo.transform.SetParent(canvasGo.transform, false);
                txtGo.transform.localPosition = Vector3.zero;
                txtGo.transform.localRotation = Quaternion.identity;
                txtGo.transform.localScale = Vector3.one;

                TextMeshProUGUI tmpUI = txtGo.AddComponent<TextMeshProUGUI>();
                tmpUI.raycastTarget = false;

                // 1 local unit after canvas scale = 1 mm in world space.
                tmpUI.alignment = TextAlignmentOptions.Center;
                // Font sizes are passed in a smaller unit and scaled by 100 into canvas units.
                tmpUI.fontSize = fontSize * 100f;
                tmpUI.enableWordWrapping = false;
                tmpUI.richText = true;
                tmpUI.color = Color.white;
                tmpUI.outlineWidth = 0.2f;
                tmpUI.outlineColor = new Color32(0, 0, 0, 255);
                tmpUI.rectTransform.sizeDelta = sizeDelta * 1000f;
                tmpUI.text = initialText;

                _tabletCanvases.Add(cv);
                return tmpUI;
            }
            catch { return null; }
        }

        private static TouchButton AddTouchButton(Transform parent, string id, string labelText, Vector3 localPos, Vector3 size, float fontSize, Color color, Action onPress)
        {
            Material mat = MakeSolidMat(LumenShaderBank.LckScreenShader, "QL_" + id, color, false);
            GameObject capGo = AddBox(parent, id, localPos, size, mat);

            BoxCollider tgCol = capGo.AddComponent<BoxCollider>();
            tgCol.isTrigger = true;
            // The cap's collider works in the cap's scaled local space: a centre z of -0.30 sits
            // in front of the face at -0.5, and the z size 0.022/size.z makes the trigger 22 mm
            // deep in world terms whatever the cap thickness.
            tgCol.center = new Vector3(0f, 0f, -0.30f);
            tgCol.size = new Vector3(1.0f, 1.0f, 0.022f / Mathf.Max(0.001f, size.z));

            // The label sits at local z -0.56, just in front of the face, and receives the cap
            // size so Create3DText can cancel its stretch.
            TMP_Text lbl = Create3DText(capGo.transform, id + "_Lbl", new Vector3(0f, 0f, -0.56f), fontSize, new Vector2(size.x * 0.96f, size.y * 0.92f), labelText, size);

            TouchButton btn = new TouchButton
            {
                Id = id,
                CapTrans = capGo.transform,
                TriggerCollider = tgCol,
                BaseLocalPos = localPos,
                HalfExtents = size * 0.5f,
                Mat = mat,
                BaseColor = color,
                Label = lbl,
                OnPress = onPress
            };
            _buttons.Add(btn);
            return btn;
        }

        public static void RefreshButtonVisuals()
        {
            // Nothing is built yet, so there is nothing to update; safe to call from any
            // preference or mode change.
            if (_tabletRoot == null) return;

            // 1. Active Mode Border Tab
            if (_activeTabBorder != null)
            {
                float xPos;
                // Tab positions are hard-coded offsets on the deck face; the Selfie tab is
                // slightly narrower (0.079 versus 0.083).
                switch (CurrentMode)
                {
                    case LckCameraMode.Selfie:        xPos = -0.125f; break;
                    case LckCameraMode.FirstPerson:   xPos = -0.045f; break;
                    case LckCameraMode.ThirdPerson:   xPos =  0.036f; break;
                    default:                          xPos =  0.036f; break;
                }

                float width = (CurrentMode == LckCameraMode.Selfie) ? 0.079f : 0.083f;
                _activeTabBorder.localPosition = new Vector3(xPos, 0.082f, -0.0072f);
                _activeTabBorder.localScale = new Vector3(width, 0.039f, 0.002f);
            }

            // 2. FOV / Smoothing values
            if (_fovValueTmp != null) _fovValueTmp.text = $"{Mathf.RoundToInt(LumenPreferences.LckFov.Value)}";
            if (_smoothValueTmp != null) _smoothValueTmp.text = $"{LumenPreferences.LckSmoothing.Value}";

            // 3. MIC toggle
            if (_btnMic != null)
            {
                bool micOn = LumenPreferences.LckRecordMic.Value;
                Color micColor = micOn ? new Color(0.14f, 0.62f, 0.34f) : new Color(0.22f, 0.23f, 0.26f);
                _btnMic.BaseColor = micColor;
                _btnMic.Mat?.SetColor(IdBaseColor, micColor);
                if (_btnMic.Label != null) _btnMic.Label.text = micOn ? "MIC ON" : "MIC OFF";
            }

            // 4. Aspect Flip toggle
            if (_btnAspect != null && _btnAspect.Label != null)
            {
                _btnAspect.Label.text = IsPortrait ? "9:16" : "16:9";
            }

            // 5. Record button, from the recorder's state
            bool isRec = LumenMediaRecorder.IsRecording;
            if (_btnRecord != null)
            {
                Color recColor = isRec ? new Color(0.85f, 0.14f, 0.14f) : new Color(0.24f, 0.25f, 0.29f);
                _btnRecord.BaseColor = recColor;
                _btnRecord.Mat?.SetColor(IdBaseColor, recColor);
                if (_btnRecord.Label != null) _btnRecord.Label.text = isRec ? "STOP" : "RECORD";
            }

            // 6. Rear tally LED synchronization
            if (_matRearTallyLed != null)
            {
                _matRearTallyLed.SetColor(IdBaseColor, isRec ? new Color(1.0f, 0.12f, 0.12f) : new Color(0.18f, 0.85f, 0.45f));
            }

            // 7. Front LCD parameters
            if (_matScreen != null)
            {
                // The four components pack: always 1, portrait flag, whether the live preview is
                // shown (only in unflipped Selfie), and the current shutter flash strength.
                bool previewEnabled = (CurrentMode == LckCameraMode.Selfie) && !IsFlipped;
                _matScreen.SetVector(IdScreenParams2, new Vector4(
                    1f,
                    IsPortrait ? 1f : 0f,
                    previewEnabled ? 1f : 0f,
                    _shutterFlash
                ));
            }
        }

        // =====================================================================
        // EVERY-FRAME UPDATE
        // =====================================================================
        public static void OnUpdate()
        {
            if (!LumenPreferences.IsQuestDevice) return;
            // The recorder is ticked before the spawn check, so a recording or finalize in
            // progress keeps advancing even with the deck hidden.
            LumenMediaRecorder.Tick();

            if (!IsSpawned || BoneLib.Player.Head == null || _lensCam == null) return;

            if (!_stereoSynced)
            {
                bool stereo = LumenShaderBank.IsHeadsetStereoActive;
                if (stereo)
                {
                    SyncStereoMaterials();
                    _stereoSynced = true;
                }
            }

            // Delta time is held to 1 ms through 100 ms, so a long hitch cannot make smoothing,
            // flash or button animation jump in one step.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.1f);
            float now = Time.realtimeSinceStartup;

            // Order matters: the deck is moved first so the lens pose, which reads the deck
            // transform, and the renders that follow use this frame's grip position.
            UpdateVrHandleGrabbing();
            AnimateButtonSpringBack(dt);
            UpdateLensCameraPose(dt);
            UpdateHudAndFlash(dt);
            RenderScheduledCameraPasses(now);
        }

        public static void OnLateUpdate()
        {
            if (!LumenPreferences.IsQuestDevice || !IsSpawned || BoneLib.Player.Head == null) return;
            // Fingertip triggers are created lazily here and re-created if destroyed, before they
            // are tested against buttons.
            EnsureFingerTipTriggersBuilt();
            UpdateFingerTipButtonTriggers(Time.realtimeSinceStartup);
        }

        private static void SyncStereoMaterials()
        {
            // Every deck material, including each button's own instance, gets the same stereo
            // keyword setup once a stereo headset view is detected.
            LumenShaderBank.ConfigureStereoKeywords(_matChassis, true, false);
            LumenShaderBank.ConfigureStereoKeywords(_matHandle, true, false);
            LumenShaderBank.ConfigureStereoKeywords(_matScreen, true, false);
            LumenShaderBank.ConfigureStereoKeywords(_matWhiteBorder, true, false);
            LumenShaderBank.ConfigureStereoKeywords(_matRearTallyLed, true, false);
            for (int i = 0; i < _buttons.Count; i++)
                LumenShaderBank.ConfigureStereoKeywords(_buttons[i].Mat, true, false);
        }

        private static void UpdateVrHandleGrabbing()
        {
            BaseController leftCtrl = BoneLib.Player.LeftController;
            BaseController rightCtrl = BoneLib.Player.RightController;
            Hand leftHand = BoneLib.Player.LeftHand;
            Hand rightHand = BoneLib.Player.RightHand;

            // Grip counts at force above 0.62 or when the controller reports a grab; poke handling
            // uses a lower 0.45 threshold, so a half-squeezed hand neither pokes nor grabs.
            bool leftGrip = leftCtrl != null && (leftCtrl.GetGripForce() > 0.62f || leftCtrl.IsGrabbed());
            bool rightGrip = rightCtrl != null && (rightCtrl.GetGripForce() > 0.62f || rightCtrl.IsGrabbed());

            // When one hand lets go while the other still holds, the remaining hand's offset is
            // recaptured from the current deck pose, so the deck does not jump back to where that
            // hand first grabbed it.
            if (_holdingLeft && (!leftGrip || leftHand == null))
            {
                _holdingLeft = false;
                if (_holdingRight && rightHand != null) CaptureSingleHandOffset(false, rightHand.transform);
            }
            if (_holdingRight && (!rightGrip || rightHand == null))
            {
                _holdingRight = false;
                if (_holdingLeft && leftHand != null) CaptureSingleHandOffset(true, leftHand.transform);
            }

            // A grab starts only on the press edge, with a free hand that carries no attached
            // object and sits inside a grab zone; holding grip and then moving into the zone does
            // not pick the deck up.
            if (!_holdingLeft && leftGrip && !_prevLeftGrip && leftHand != null && !leftHand.HasAttachedObject() && IsHandInGrabZone(leftHand.transform.position))
            {
                _holdingLeft = true;
                CaptureSingleHandOffset(true, leftHand.transform);
                try { leftCtrl?.HapticAction(0f, 0.04f, 140f, 0.45f); } catch { }
            }
            if (!_holdingRight && rightGrip && !_prevRightGrip && rightHand != null && !rightHand.HasAttachedObject() && IsHandInGrabZone(rightHand.transform.position))
            {
                _holdingRight = true;
                CaptureSingleHandOffset(false, rightHand.transform);
                try { rightCtrl?.HapticAction(0f, 0.04f, 140f, 0.45f); } catch { }
            }

            _prevLeftGrip = leftGrip;
            _prevRightGrip = rightGrip;

            if (_holdingLeft && _holdingRight && leftHand != null && rightHand != null)
            {
                Vector3 leftPos = leftHand.transform.position;
                Vector3 rightPos = rightHand.transform.position;
                Vector3 gripMidpoint = (leftPos + rightPos) * 0.5f;

                Vector3 handsAxis = rightPos - leftPos;
                // Hands closer than 2 cm (squared distance 0.0004) give no usable axis, so the
                // deck's own right vector stands in.
                if (handsAxis.sqrMagnitude < 0.0004f) handsAxis = _tabletRoot.transform.right;
                else handsAxis.Normalize();

                Vector3 combinedHandUp = leftHand.transform.up + rightHand.transform.up;
                if (combinedHandUp.sqrMagnitude < 0.001f) combinedHandUp = Vector3.up;
                combinedHandUp.Normalize();

                // On the first two-handed frame the current pose is recorded as the base, so
                // entering two-handed mode causes no visible jump.
                if (!_wasTwoHanded)
                {
                    _wasTwoHanded = true;
                    _twoHandBaseTabletRot = _tabletRoot.transform.rotation;
                    _twoHandBaseAxis = handsAxis;
                    _twoHandBaseUp = combinedHandUp;
                    _twoHandMidLocalOffset = Quaternion.Inverse(_tabletRoot.transform.rotation) * (_tabletRoot.transform.position - gripMidpoint);
                }

                // The deck turns by the rotation that carries the original hand axis onto the
                // current one, then rolls about that axis so the base up, projected across the
                // axis, matches the current averaged up; the roll is skipped when either
                // projection is nearly zero.
                Quaternion axisRotation = Quaternion.FromToRotation(_twoHandBaseAxis, handsAxis);
                Vector3 rotatedBaseUp = axisRotation * _twoHandBaseUp;
                Vector3 projectedBaseUp = Vector3.ProjectOnPlane(rotatedBaseUp, handsAxis);
                Vector3 projectedCurrentUp = Vector3.ProjectOnPlane(combinedHandUp, handsAxis);

                Quaternion upRotation = (projectedBaseUp.sqrMagnitude > 0.001f && projectedCurrentUp.sqrMagnitude > 0.001f)
                    ? Quaternion.FromToRotation(projectedBaseUp.normalized, projectedCurrentUp.normalized)
                    : Quaternion.identity;

                Quaternion combinedRot = upRotation * axisRotation * _twoHandBaseTabletRot;
                // The stored midpoint offset is in deck space, so it turns with the deck and the
                // grip midpoint stays at the same spot on the deck.
                Vector3 combinedPos = gripMidpoint + combinedRot * _twoHandMidLocalOffset;
                _tabletRoot.transform.SetPositionAndRotation(combinedPos, combinedRot);
            }
            else if (_holdingLeft && leftHand != null)
            {
                // Leaving two-handed mode clears the flag, so grabbing with both hands again
                // records a fresh base.
                _wasTwoHanded = false;
                Transform t = leftHand.transform;
                _tabletRoot.transform.SetPositionAndRotation(t.TransformPoint(_leftGrabLocalPos), t.rotation * _leftGrabLocalRot);
            }
            else if (_holdingRight && rightHand != null)
            {
                _wasTwoHanded = false;
                Transform t = rightHand.transform;
                _tabletRoot.transform.SetPositionAndRotation(t.TransformPoint(_rightGrabLocalPos), t.rotation * _rightGrabLocalRot);
            }
            else
            {
                _wasTwoHanded = false;
            }
        }

        /// <summary>
        /// Stores the deck's position and rotation in the hand's local space; applying
        /// TransformPoint and the rotation product each frame reproduces that relative pose as the
        /// hand moves.
        /// </summary>
        private static void CaptureSingleHandOffset(bool isLeft, Transform handTrans)
        {
            if (isLeft)
            {
                _leftGrabLocalPos = handTrans.InverseTransformPoint(_tabletRoot.transform.position);
                _leftGrabLocalRot = Quaternion.Inverse(handTrans.rotation) * _tabletRoot.transform.rotation;
            }
            else
            {
                _rightGrabLocalPos = handTrans.InverseTransformPoint(_tabletRoot.transform.position);
                _rightGrabLocalRot = Quaternion.Inverse(handTrans.rotation) * _tabletRoot.transform.rotation;
            }
        }

        private static void AnimateButtonSpringBack(float dt)
        {
            for (int i = 0; i < _buttons.Count; i++)
            {
                TouchButton b = _buttons[i];
                if (b.PressAnim > 0.001f)
                {
                    // At 6.5 per second a full press animation returns in about 0.15 s, while the
                    // cap travels back from 0.0045 units along the parent's z.
                    b.PressAnim = Mathf.MoveTowards(b.PressAnim, 0f, dt * 6.5f);
                    b.CapTrans.localPosition = b.BaseLocalPos + new Vector3(0f, 0f, b.PressAnim * 0.0045f);
                }
            }
        }

        private static void UpdateFingerTipButtonTriggers(float now)
        {
            BaseController leftCtrl = BoneLib.Player.LeftController;
            // A hand holding the deck or squeezing past 0.45 cannot poke; its inside flag is
            // cleared so a later touch counts as a fresh press.
            bool leftHandBusy = _holdingLeft || (leftCtrl != null && (leftCtrl.GetGripForce() > 0.45f || leftCtrl.IsGrabbed()));
            if (!leftHandBusy && TryUpdateIndexFingerTipTrigger(true, _leftTipTriggerGo.transform, _leftTipTriggerCol))
                CheckFingerTriggerAgainstButtons(_leftTipTriggerCol, _leftTipTriggerGo.transform.position, ref _leftFingerInsideAny, leftCtrl, now);
            else _leftFingerInsideAny = false;

            BaseController rightCtrl = BoneLib.Player.RightController;
            bool rightHandBusy = _holdingRight || (rightCtrl != null && (rightCtrl.GetGripForce() > 0.45f || rightCtrl.IsGrabbed()));
            if (!rightHandBusy && TryUpdateIndexFingerTipTrigger(false, _rightTipTriggerGo.transform, _rightTipTriggerCol))
                CheckFingerTriggerAgainstButtons(_rightTipTriggerCol, _rightTipTriggerGo.transform.position, ref _rightFingerInsideAny, rightCtrl, now);
            else _rightFingerInsideAny = false;
        }

        private static void CheckFingerTriggerAgainstButtons(SphereCollider tipSphere, Vector3 tipWorld, ref bool wasInside, BaseController ctrl, float now)
        {
            TouchButton hit = null;
            float bestDistSq = float.MaxValue;

            for (int i = 0; i < _buttons.Count; i++)
            {
                TouchButton b = _buttons[i];
                if (b.TriggerCollider == null || b.TriggerCollider.Pointer == IntPtr.Zero || b.CapTrans == null) continue;
                // The tip is converted into the deck's local space; tips more than 0.014 units
                // behind the cap's resting plane along z are skipped before the costlier
                // penetration test.
                Vector3 localTip = b.CapTrans.parent.InverseTransformPoint(tipWorld);
                if ((localTip - b.BaseLocalPos).z > 0.014f) continue;
                // Reuse the cached sphere collider — no per-frame allocation.
                if (Physics.ComputePenetration(tipSphere, tipWorld, Quaternion.identity,
                        b.TriggerCollider, b.CapTrans.position, b.CapTrans.rotation,
                        out Vector3 dir, out float dist))
                {
                    // The penetration output is replaced by the tip-to-cap vector, used only to
                    // rank overlaps, so when the tip touches several triggers the button whose
                    // centre is nearest wins.
                    dir = tipWorld - b.CapTrans.position;
                    float distSq = dir.sqrMagnitude;
                    if (distSq < bestDistSq) { bestDistSq = distSq; hit = b; }
                }
            }

            if (hit != null)
            {
                // A press fires only on entry and after the shared 0.18 s cooldown; if the
                // cooldown has not passed, wasInside stays false, so the press fires as soon as it
                // does while the tip is still inside.
                if (!wasInside && now >= _nextPokeAllowedAt)
                {
                    wasInside = true;
                    _nextPokeAllowedAt = now + 0.18f;
                    hit.PressAnim = 1.0f;

                    // Press haptic
                    try { ctrl?.HapticAction(0f, 0.04f, 195f, 0.55f); } catch { }

                    // The callback runs after the animation and haptic are set, so a callback that
                    // rebuilds visuals still sees the pressed cap.
                    hit.OnPress?.Invoke();
                }
            }
            else
            {
                wasInside = false;
            }
        }

        private static void UpdateLensCameraPose(float dt)
        {
            Transform headT = BoneLib.Player.Head;
            Transform deckT = _tabletRoot.transform;

            Vector3 targetPos;
            Quaternion targetRot;

            switch (CurrentMode)
            {
                case LckCameraMode.Selfie:
                    if (!IsFlipped)
                    {
                        // Unflipped selfie: 1.5 cm behind the deck origin toward the player and
                        // 6.2 cm up, looking back along the deck's negative forward.
                        targetPos = deckT.position - deckT.forward * 0.015f + deckT.up * 0.062f;
                        targetRot = Quaternion.LookRotation(-deckT.forward, deckT.up);
                    }
                    else
                    {
                        targetPos = deckT.position + deckT.forward * 0.025f + deckT.up * 0.05f;
                        targetRot = Quaternion.LookRotation(deckT.forward, deckT.up);
                    }
                    break;

                case LckCameraMode.FirstPerson:
                    // First person puts the lens 5 cm ahead of the head; flipped, it looks back at
                    // the player with world up, avoiding head roll.
                    targetPos = headT.position + headT.forward * 0.05f;
                    targetRot = IsFlipped ? Quaternion.LookRotation(-headT.forward, Vector3.up) : headT.rotation;
                    break;

                default:
                    if (!IsFlipped)
                    {
                        // Unflipped third person is a tripod on the deck looking away from the
                        // player, the same pose as flipped selfie.
                        targetPos = deckT.position + deckT.forward * 0.025f + deckT.up * 0.05f;
                        targetRot = Quaternion.LookRotation(deckT.forward, deckT.up);
                    }
                    else
                    {
                        // Flipped third person follows behind the player using only the horizontal
                        // gaze, falling back to world forward when looking straight up or down.
                        Vector3 flatForward = new Vector3(headT.forward.x, 0f, headT.forward.z);
                        if (flatForward.sqrMagnitude < 0.01f) flatForward = Vector3.forward;
                        flatForward.Normalize();

                        // Cross(up, forward) gives the horizontal right vector, so the pivot sits
                        // 16 cm above and 32 cm right of the head.
                        Vector3 camRightVec = Vector3.Cross(Vector3.up, flatForward).normalized;
                        Vector3 subjectPivot = headT.position + (Vector3.up * 0.16f) + (camRightVec * 0.32f);

                        // 1.8 m behind the shoulder pivot, with a wall/obstacle safety check.
                        Vector3 targetCamPos = subjectPivot - (flatForward * 1.8f) + (Vector3.up * 0.22f);

                        Vector3 toCamDir = targetCamPos - subjectPivot;
                        float toCamDist = toCamDir.magnitude;

                        // The ray runs from the pivot toward the desired camera spot with the
                        // given layer mask, ignoring triggers; on a hit the camera stops 18 cm
                        // short of it but never closer than 25 cm. Example: a wall 1.0 m away puts
                        // the camera at 0.82 m.
                        if (Physics.Raycast(subjectPivot, toCamDir / toCamDist, out RaycastHit hit, toCamDist, -257, QueryTriggerInteraction.Ignore))
                        {
                            targetCamPos = subjectPivot + (toCamDir / toCamDist) * Mathf.Max(0.25f, hit.distance - 0.18f);
                        }

                        targetPos = targetCamPos;

                        Vector3 aimTargetPoint = headT.position - (Vector3.up * 0.12f);
                        // The follow camera aims 12 cm below the head rather than at the pivot.
                        targetRot = Quaternion.LookRotation((aimTargetPoint - targetPos).normalized, Vector3.up);
                    }
                    break;
            }

            int smoothing = Mathf.Clamp(LumenPreferences.LckSmoothing.Value, 0, 10);
            if (!_poseInitialized || smoothing == 0)
            {
                _smoothedLensPos = targetPos;
                _smoothedLensRot = targetRot;
                _poseInitialized = true;
            }
            else
            {
                // Smoothing maps to a follow rate from 26 (level 0) down to 2.2 (level 10), and
                // the exponential blend makes easing independent of frame rate. Example: level 5
                // gives 14.1, and at dt 1/72 s the blend is about 0.18 per frame.
                float followRate = Mathf.Lerp(26f, 2.2f, smoothing / 10f);
                float blendFactor = 1f - Mathf.Exp(-dt * followRate);
                _smoothedLensPos = Vector3.Lerp(_smoothedLensPos, targetPos, blendFactor);
                _smoothedLensRot = Quaternion.Slerp(_smoothedLensRot, targetRot, blendFactor);
            }

            _lensHostGo.transform.SetPositionAndRotation(_smoothedLensPos, _smoothedLensRot);
            // FOV is read from preferences every frame, so AdjustFov applies on the next update
            // without touching the camera.
            _lensCam.fieldOfView = LumenPreferences.LckFov.Value;
        }

        private static void UpdateHudAndFlash(float dt)
        {
            if (_shutterFlash > 0f)
            {
                // RefreshButtonVisuals only runs on events, so while the flash decays this
                // rewrites the same screen vector each frame.
                _shutterFlash = Mathf.MoveTowards(_shutterFlash, 0f, dt * 4.5f);
                bool previewEnabled = (CurrentMode == LckCameraMode.Selfie) && !IsFlipped;
                _matScreen?.SetVector(IdScreenParams2, new Vector4(1f, IsPortrait ? 1f : 0f, previewEnabled ? 1f : 0f, _shutterFlash));
            }

            if (_hudStatusTmp == null) return;

            if (LumenMediaRecorder.IsRecording)
            {
                int sec = Mathf.FloorToInt(LumenMediaRecorder.RecordingSeconds);
                // Seconds are floored and split into minutes and seconds; 125 s shows as 02:05.
                _hudStatusTmp.text = $"<color=#FF3838>● REC  {sec / 60:00}:{sec % 60:00}</color>";
            }
            else
            {
                string modeStr, resStr;
                switch (CurrentMode) { case LckCameraMode.Selfie: modeStr = IsFlipped ? "REAR LENS" : "SELFIE"; break; case LckCameraMode.FirstPerson: modeStr = "SMOOTH POV"; break; default: modeStr = IsFlipped ? "3RD FOLLOW" : "3RD TRIPOD"; break; }
                switch (LumenPreferences.LckQuality.Value) { case LckVideoQuality.Performance_540p_30fps: resStr = "540p30"; break; case LckVideoQuality.HD_720p_60fps: resStr = "720p60"; break; case LckVideoQuality.FullHD_1080p_30fps: resStr = "1080p30"; break; default: resStr = "720p30"; break; }
                _hudStatusTmp.text = $"<color=#BCEEFF>{modeStr}</color>  •  {resStr}";
            }
        }

        private static void RenderScheduledCameraPasses(float now)
        {
            // Incremented on every update, before any early return, so the half-rate check counts
            // real frames even when no main camera exists.
            _framesSinceLastCapture++;
            Camera mainCam = Camera.main;
            if (mainCam == null || mainCam.Pointer == IntPtr.Zero) return;

            // The lens copies the main camera's mask minus the excluded layers, recomputed each
            // frame so it tracks changes to the main camera.
            int dynamicCullingMask = mainCam.cullingMask & ~LumenPipelineAndWorldLighting.LumenExclusionMask;

            // The Observer layer is shown in every placement except unflipped first person.
            bool wantsFusionPlayers = (CurrentMode != LckCameraMode.FirstPerson || IsFlipped);
            if (_observerLayer >= 0)
            {
                if (wantsFusionPlayers) dynamicCullingMask |= (1 << _observerLayer);
                else dynamicCullingMask &= ~(1 << _observerLayer);
            }

            _lensCam.cullingMask = dynamicCullingMask;
            _lensCam.backgroundColor = mainCam.backgroundColor;
            _lensCam.clearFlags = mainCam.clearFlags;

            // A photo taken while not recording renders at 1920x1080, or 1080x1920 in portrait,
            // into the capture textures, so a later recording may need to reallocate them to video
            // size.
            if (_pendingHighResPhoto && !LumenMediaRecorder.IsRecording)
            {
                _pendingHighResPhoto = false;
                int photoW = IsPortrait ? 1080 : 1920;
                int photoH = IsPortrait ? 1920 : 1080;

                EnsureCaptureRenderTextures(photoW, photoH, photoW, photoH);
                RenderSingleFrameInto(_rawCaptureRT, _gradedCaptureRT);

                LumenMediaRecorder.RequestPhotoCapture(_gradedCaptureRT);

                EnsurePreviewRenderTextures();
                // The photo frame is copied to the preview and the method returns, so that frame
                // skips its normal preview render.
                Graphics.Blit(_gradedCaptureRT, _gradedPreviewRT);
                return;
            }

            if (LumenMediaRecorder.IsRecording)
            {
                GetTargetVideoSpec(out int outW, out int outH, out int sceneW, out int sceneH, out int fps, out int bitrate);
                // The frame interval uses at least 24 fps, so a lower fps setting cannot stretch
                // it past about 42 ms.
                float frameInterval = 1f / Mathf.Max(24, fps);

                // Distributed rendering: 60 fps recording → render every other frame.
                bool halfRateNeeded = (fps > 36) && (_framesSinceLastCapture < 2);
                if (now >= _nextRecordFrameAt && !halfRateNeeded)
                {
                    _framesSinceLastCapture = 0;
                    // Advancing from the previous due time keeps a steady cadence, but after a
                    // stall the next due time is at least half an interval from now, so no burst
                    // of catch-up frames follows. Example at 30 fps: due 1.000, now 1.005 gives
                    // 1.0333; now 1.2 gives 1.2167.
                    _nextRecordFrameAt = Mathf.Max(now + frameInterval * 0.5f, _nextRecordFrameAt + frameInterval);

                    EnsureCaptureRenderTextures(sceneW, sceneH, outW, outH);
                    RenderSingleFrameInto(_rawCaptureRT, _gradedCaptureRT);

                    LumenMediaRecorder.SubmitVideoFrame(_gradedCaptureRT);

                    // A photo requested while recording reuses this video frame at video
                    // resolution instead of a separate high resolution render.
                    if (_pendingHighResPhoto)
                    {
                        _pendingHighResPhoto = false;
                        LumenMediaRecorder.RequestPhotoCapture(_gradedCaptureRT);
                    }

                    if (_matScreen != null) _matScreen.SetTexture(IdBaseMap, _gradedCaptureRT);
                }
            }
            else
            {
                _frameCounter++;
                // Without recording, the preview is rendered only on every second update to halve
                // the lens cost.
                if ((_frameCounter & 0x01) == 0)
                {
                    EnsurePreviewRenderTextures();
                    RenderSingleFrameInto(_rawPreviewRT, _gradedPreviewRT);
                }
            }
        }

        private static void RenderSingleFrameInto(RenderTexture rawRT, RenderTexture gradedRT)
        {
            if (rawRT == null || gradedRT == null) return;

            // The deck is hidden for the lens render, then shown again in the finally block, so it
            // neither appears in its own shot nor stays hidden after an exception.
            SetTabletMeshesVisible(false);
            LumenPipelineAndWorldLighting.BeginFastSecondaryCameraRender();

            try
            {
                _lensCam.targetTexture = rawRT;
                _lensCam.Render();
                // The target is cleared right after rendering so the camera does not keep drawing
                // into this texture on its own.
                _lensCam.targetTexture = null;

                // Grading goes from the raw HDR texture into the graded one, which may be larger,
                // as with the 960x540 render for 720p60 output.
                LumenPostFXController.ApplyPostFXToRenderTexture(rawRT, gradedRT);
            }
            catch { }
            finally
            {
                LumenPipelineAndWorldLighting.EndFastSecondaryCameraRender();
                SetTabletMeshesVisible(true);
            }
        }

        /// <summary>
        /// Both controllers receive the same 50 ms pulse; failures from either controller are
        /// swallowed so haptics never interrupt a capture action.
        /// </summary>
        private static void PulseBothHands(float delay, float freq, float amp)
        {
            try
            {
                BoneLib.Player.LeftController?.HapticAction(delay, 0.05f, freq, amp);
                BoneLib.Player.RightController?.HapticAction(delay, 0.05f, freq, amp);
            }
            catch { }
        }
    }
}
