/*
 * Builds, hides and probes a hand-held camera deck for the player. EnsureBuilt assembles it once
 * per level: a root holding boxes, trigger zones, touch buttons, 3D text and a disabled lens
 * Camera, while the materials, renderers, canvases and zone colliders it makes go into shared
 * static lists. DespawnCamera clears the hand-grab flags, deactivates that root and releases the
 * preview and capture textures, so the objects are kept for reuse while the level lasts.
 * IsHandInGrabZone tests a palm probe against the listed zones, TryUpdateIndexFingerTipTrigger
 * puts a fingertip transform on the avatar's index bone, and SetTabletMeshesVisible switches the
 * listed renderers and canvases.
 */
using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

// ==============================================================================
// LCK CAMERA — deck assembly, despawn, grab zones, fingertips, lens host
// ==============================================================================

namespace QuestLumen
{
    public static partial class LumenLckCamera
    {
        // A destroyed root (the level it was built in has unloaded) counts as not spawned.
        public static bool IsSpawned => _tabletRoot != null && _tabletRoot.Pointer != IntPtr.Zero && _tabletRoot.activeSelf;

        // =====================================================================
        // DECK BUILD (once per level)
        // =====================================================================
        private static void EnsureBuilt()
        {
            // A root that still exists makes the call a no-op, so after DespawnCamera the same
            // objects come back. The Pointer check catches a root whose native object was
            // destroyed while the managed reference stayed non-null.
            if (_tabletRoot != null && _tabletRoot.Pointer != IntPtr.Zero) return;
            // Without the shader bank nothing is built and _tabletRoot is left unchanged, so
            // IsSpawned stays false and a later call tries again.
            if (!LumenShaderBank.EnsureLoaded()) return;

            // The previous level destroyed the deck's objects; its materials outlive scenes and
            // are dropped here before the lists are refilled.
            DestroyDeckMaterials();
            // The lists are cleared only after DestroyDeckMaterials, which walks _buttons to
            // destroy each button's material; clearing first would leave those materials alive.
            _buttons.Clear();
            _tabletVisualRenderers.Clear();
            _tabletCanvases.Clear();
            _grabZoneColliders.Clear();
            _btnMic = null;
            _btnAspect = null;
            _btnRecord = null;

            Shader sh = LumenShaderBank.LckScreenShader;

            // Every deck part, the lens and all zones hang under this root, so deactivating it
            // hides everything at once.
            _tabletRoot = new GameObject("QL_LCK_Tablet");
            GameObject deckGo = new GameObject("QL_LCK_Deck");
            _deckRoot = deckGo.transform;
            _deckRoot.SetParent(_tabletRoot.transform, false);
            _deckRoot.localPosition = Vector3.zero;
            _deckRoot.localRotation = Quaternion.identity;
            _deckRoot.localScale = Vector3.one;

            // Five shared materials, all on the LCK screen shader; each button gets its own
            // material, which is destroyed through _buttons.
            _matChassis = MakeSolidMat(sh, "QL_LCK_Chassis", new Color(0.09f, 0.095f, 0.11f), false);
            _matHandle = MakeSolidMat(sh, "QL_LCK_Handle", new Color(0.05f, 0.05f, 0.06f), false);
            _matScreen = MakeSolidMat(sh, "QL_LCK_Screen", Color.white, true);
            _matWhiteBorder = MakeSolidMat(sh, "QL_LCK_WhiteBorder", new Color(0.92f, 0.94f, 0.96f), true);
            _matRearTallyLed = MakeSolidMat(sh, "QL_LCK_RearTally", new Color(0.18f, 0.85f, 0.45f), true);

            // Local -z faces the player: the LCD, the tabs and every button sit on that face, the
            // chassis front at z -0.006.
            AddBox(_deckRoot, "Chassis", Vector3.zero, new Vector3(0.34f, 0.22f, 0.012f), _matChassis);

            // Handles on both sides, each inside a grab zone larger than itself.
            AddBox(_deckRoot, "HandleLeft", new Vector3(-0.195f, -0.01f, 0.004f), new Vector3(0.05f, 0.17f, 0.028f), _matHandle);
            // With centres at x ±0.195 and a half-width of 0.025, the handles span 0.17 to 0.22,
            // so each starts exactly at the chassis edge (half-width 0.17).
            AddBox(_deckRoot, "HandleRight", new Vector3(0.195f, -0.01f, 0.004f), new Vector3(0.05f, 0.17f, 0.028f), _matHandle);
            // Each zone shares its handle's centre but measures 0.08 x 0.21 x 0.09 against 0.05 x
            // 0.17 x 0.028. That gives 15 mm of slack left and right, 20 mm above and below, and
            // 31 mm in front and behind.
            AddGrabTriggerZone(_deckRoot, "GrabZoneLeft", new Vector3(-0.195f, -0.01f, 0.004f), new Vector3(0.08f, 0.21f, 0.09f));
            AddGrabTriggerZone(_deckRoot, "GrabZoneRight", new Vector3(0.195f, -0.01f, 0.004f), new Vector3(0.08f, 0.21f, 0.09f));

            // Front LCD inside its white border.
            AddBox(_deckRoot, "ScreenBorder", new Vector3(-0.045f, 0f, -0.0068f), new Vector3(0.206f, 0.1185f, 0.0016f), _matWhiteBorder);
            // The screen is 6 mm narrower and 6 mm shorter than its border, leaving a 3 mm rim. At
            // z -0.008 with 1.6 mm depth it spans -0.0088 to -0.0072, standing 1.2 mm in front of
            // the border's face at -0.0076.
            AddBox(_deckRoot, "Screen", new Vector3(-0.045f, 0f, -0.0080f), new Vector3(0.2f, 0.1125f, 0.0016f), _matScreen);

            // Border behind the active mode tab; RefreshButtonVisuals moves and sizes it.
            _activeTabBorder = AddBox(_deckRoot, "ActiveTabBorder", new Vector3(-0.125f, 0.082f, -0.0072f), new Vector3(0.079f, 0.039f, 0.002f), _matWhiteBorder).transform;

            // Tally LED on the rear face, seen by whoever the selfie lens is not facing.
            AddBox(_deckRoot, "RearTallyLed", new Vector3(0.14f, 0.09f, 0.0075f), new Vector3(0.012f, 0.012f, 0.003f), _matRearTallyLed);

            // Tabs share one colour and the other keys another; only Photo gets its own blue.
            Color tabCol = new Color(0.16f, 0.17f, 0.2f);
            Color keyCol = new Color(0.2f, 0.22f, 0.27f);

            // The ActiveTabBorder starts at this tab's centre, x -0.125. It is 0.079 x 0.039
            // against the tab's 0.073 x 0.033, so 3 mm of white shows on every side.
            AddTouchButton(_deckRoot, "TabSelfie", "SELFIE", new Vector3(-0.125f, 0.082f, -0.009f), new Vector3(0.073f, 0.033f, 0.006f), 0.1f, tabCol, () => SetMode(LckCameraMode.Selfie));
            AddTouchButton(_deckRoot, "TabPov", "POV", new Vector3(-0.045f, 0.082f, -0.009f), new Vector3(0.077f, 0.033f, 0.006f), 0.1f, tabCol, () => SetMode(LckCameraMode.FirstPerson));
            AddTouchButton(_deckRoot, "TabThird", "3RD", new Vector3(0.036f, 0.082f, -0.009f), new Vector3(0.077f, 0.033f, 0.006f), 0.1f, tabCol, () => SetMode(LckCameraMode.ThirdPerson));
            // Each press inverts IsFlipped and clears _poseInitialized before redrawing the
            // buttons; Aspect below does the same with IsPortrait.
            AddTouchButton(_deckRoot, "Flip", "FLIP", new Vector3(0.125f, 0.082f, -0.009f), new Vector3(0.07f, 0.033f, 0.006f), 0.1f, keyCol, () =>
            {
                IsFlipped = !IsFlipped;
                _poseInitialized = false;
                RefreshButtonVisuals();
            });

            // FOV moves in steps of 5 and smoothing in steps of 1. Each value label sits at x
            // 0.127, midway between its minus key at 0.098 and its plus key at 0.156, and is
            // created empty.
            AddTouchButton(_deckRoot, "FovMinus", "-", new Vector3(0.098f, 0.036f, -0.009f), new Vector3(0.024f, 0.024f, 0.006f), 0.14f, keyCol, () => AdjustFov(-5f));
            _fovValueTmp = Create3DText(_deckRoot, "FovValue", new Vector3(0.127f, 0.036f, -0.0065f), 0.1f, new Vector2(0.03f, 0.02f), "");
            AddTouchButton(_deckRoot, "FovPlus", "+", new Vector3(0.156f, 0.036f, -0.009f), new Vector3(0.024f, 0.024f, 0.006f), 0.14f, keyCol, () => AdjustFov(5f));

            AddTouchButton(_deckRoot, "SmoothMinus", "-", new Vector3(0.098f, -0.012f, -0.009f), new Vector3(0.024f, 0.024f, 0.006f), 0.14f, keyCol, () => AdjustSmoothing(-1));
            _smoothValueTmp = Create3DText(_deckRoot, "SmoothValue", new Vector3(0.127f, -0.012f, -0.0065f), 0.1f, new Vector2(0.03f, 0.02f), "");
            AddTouchButton(_deckRoot, "SmoothPlus", "+", new Vector3(0.156f, -0.012f, -0.009f), new Vector3(0.024f, 0.024f, 0.006f), 0.14f, keyCol, () => AdjustSmoothing(1));

            // Mic, Aspect and Record are the only keys kept in fields; the labels given here are
            // just their starting text.
            _btnMic = AddTouchButton(_deckRoot, "Mic", "MIC OFF", new Vector3(0.108f, -0.052f, -0.009f), new Vector3(0.05f, 0.026f, 0.006f), 0.08f, keyCol, () =>
            {
                // The mic choice is a persisted preference, saved on every press rather than only
                // flipped in memory.
                LumenPreferences.LckRecordMic.Value = !LumenPreferences.LckRecordMic.Value;
                LumenPreferences.Save();
                RefreshButtonVisuals();
            });
            _btnAspect = AddTouchButton(_deckRoot, "Aspect", "16:9", new Vector3(0.152f, -0.052f, -0.009f), new Vector3(0.032f, 0.026f, 0.006f), 0.08f, keyCol, () =>
            {
                IsPortrait = !IsPortrait;
                _poseInitialized = false;
                RefreshButtonVisuals();
            });

            // Record and Photo share the bottom row at y -0.092. Record sits under the right-hand
            // controls and Photo is centred under the screen at x -0.045.
            _btnRecord = AddTouchButton(_deckRoot, "Record", "RECORD", new Vector3(0.12f, -0.092f, -0.009f), new Vector3(0.09f, 0.026f, 0.006f), 0.1f, keyCol, () => ToggleVideoRecording());
            AddTouchButton(_deckRoot, "Photo", "PHOTO", new Vector3(-0.045f, -0.092f, -0.009f), new Vector3(0.09f, 0.026f, 0.006f), 0.1f, new Color(0.16f, 0.42f, 0.72f), () => TriggerPhoto());

            // Mode and quality line under the LCD; UpdateHudAndFlash writes it every frame.
            _hudStatusTmp = Create3DText(_deckRoot, "HudStatus", new Vector3(-0.045f, -0.067f, -0.0065f), 0.07f, new Vector2(0.2f, 0.012f), "");

            // The lens never renders on its own; RenderSingleFrameInto renders it on demand.
            _lensHostGo = new GameObject("QL_LCK_Lens");
            // The lens is parented to the tablet root rather than the deck, and the Camera below
            // is created disabled.
            _lensHostGo.transform.SetParent(_tabletRoot.transform, false);
            _lensCam = _lensHostGo.AddComponent<Camera>();
            _lensCam.enabled = false;
            // With no target eye it renders one flat view instead of a headset eye.
            _lensCam.stereoTargetEye = StereoTargetEyeMask.None;
            _lensCam.nearClipPlane = 0.03f;
            _lensCam.fieldOfView = LumenPreferences.LckFov.Value;
            _lensCamData = _lensHostGo.AddComponent<UniversalAdditionalCameraData>();
            // Grading comes from the post-FX pass over the raw texture, not from URP.
            _lensCamData.renderPostProcessing = false;
            _lensCamData.antialiasing = AntialiasingMode.None;
            _lensCamData.allowXRRendering = false;

            // The button refresh runs last, once every button, label and border it may touch
            // exists.
            EnsurePreviewRenderTextures();
            RefreshButtonVisuals();
        }

        private static void DestroyDeckMaterials()
        {
            DestroyMat(ref _matChassis);
            DestroyMat(ref _matHandle);
            DestroyMat(ref _matScreen);
            DestroyMat(ref _matWhiteBorder);
            DestroyMat(ref _matRearTallyLed);
            // The ref nulls each entry's Mat field in place, so no button keeps a destroyed
            // material.
            for (int i = 0; i < _buttons.Count; i++)
                DestroyMat(ref _buttons[i].Mat);
        }

        private static void DestroyMat(ref Material mat)
        {
            if (mat != null)
            {
                // Destroy errors are swallowed and the field is nulled anyway; a null field is
                // skipped, so repeating the call does nothing.
                try { Object.Destroy(mat); } catch { }
                mat = null;
            }
        }

        // =====================================================================
        // DESPAWN
        // =====================================================================
        public static void DespawnCamera()
        {
            // Hand and fingertip flags are reset so a later spawn does not begin mid-grab or with
            // a finger still counted inside.
            _holdingLeft = false;
            _holdingRight = false;
            _wasTwoHanded = false;
            _leftFingerInsideAny = false;
            _rightFingerInsideAny = false;

            if (_tabletRoot != null && _tabletRoot.Pointer != IntPtr.Zero)
            {
                // The root is only deactivated, not destroyed, so EnsureBuilt finds it live and
                // reuses the deck until the level unloads.
                _tabletRoot.SetActive(false);
            }

            // All four render textures are released whether or not the root still exists.
            ReleaseRT(ref _rawPreviewRT);
            ReleaseRT(ref _gradedPreviewRT);
            ReleaseRT(ref _rawCaptureRT);
            ReleaseRT(ref _gradedCaptureRT);
        }

        // =====================================================================
        // HAND PROBES
        // =====================================================================
        private static bool IsHandInGrabZone(Vector3 handPos)
        {
            // The grab check runs in OnUpdate, before OnLateUpdate first builds the probes.
            EnsureFingerTipTriggersBuilt();
            _palmProbeGo.transform.position = handPos;

            // Destroyed zones are skipped, and any overlap returns true at once; an empty list or
            // no overlap gives false.
            for (int i = 0; i < _grabZoneColliders.Count; i++)
            {
                BoxCollider zone = _grabZoneColliders[i];
                if (zone == null || zone.Pointer == IntPtr.Zero) continue;
                Transform zt = zone.transform;
                // The probe is posed at handPos with no rotation, against each zone at its world
                // pose. The penetration direction and depth are discarded.
                if (Physics.ComputePenetration(_palmProbeCol, handPos, Quaternion.identity,
                        zone, zt.position, zt.rotation, out Vector3 _, out float _))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool TryUpdateIndexFingerTipTrigger(bool isLeft, Transform tip, SphereCollider col)
        {
            // Returns false without moving tip when the hand or tip is null, when the rig, avatar
            // or animator is missing or destroyed, or when the avatar has no distal index bone on
            // that side.
            Hand hand = isLeft ? BoneLib.Player.LeftHand : BoneLib.Player.RightHand;
            Transform bone = null;
            if (hand != null && tip != null)
            {
                var rig = BoneLib.Player.RigManager;
                var avatar = (rig != null && rig.Pointer != IntPtr.Zero) ? rig.avatar : null;
                Animator anim = (avatar != null && avatar.Pointer != IntPtr.Zero) ? avatar.animator : null;
                if (anim != null && anim.Pointer != IntPtr.Zero)
                    bone = anim.GetBoneTransform(isLeft ? HumanBodyBones.LeftIndexDistal : HumanBodyBones.RightIndexDistal);
            }

            if (bone == null || bone.Pointer == IntPtr.Zero) return false;

            // tip takes the bone's full world position and rotation.
            tip.SetPositionAndRotation(bone.position, bone.rotation);
            return true;
        }

        private static void SetTabletMeshesVisible(bool visible)
        {
            // Only renderers and canvases are switched; the GameObjects stay active and the
            // grab-zone colliders are not touched.
            for (int i = 0; i < _tabletVisualRenderers.Count; i++)
            {
                Renderer r = _tabletVisualRenderers[i];
                if (r != null && r.Pointer != IntPtr.Zero) r.enabled = visible;
            }
            for (int i = 0; i < _tabletCanvases.Count; i++)
            {
                Canvas c = _tabletCanvases[i];
                if (c != null && c.Pointer != IntPtr.Zero) c.enabled = visible;
            }
        }
    }
}
