/*
 * Drives Quest-only per-pixel lights: a tactical spotlight with a scaled beam mesh, short muzzle
 * flashes, a presence light near the chest, and contact shadows placed by downward raycasts.
 * OnUpdate is the per-frame entry. It checks the double-tap B shortcut, calls EnsureRigBuilt,
 * applies stereo keywords once, then updates the tactical light, presence light, muzzle flashes
 * and contact shadows in that order. The Harmony postfix on Gun.OnFire feeds NotifyGunFired, which
 * arms a pooled flash that UpdateMuzzleFlashes fades out. All state is static and shared, and
 * level load or unload destroys the rig so the next update rebuilds it.
 */
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using BoneLib;
using BoneLib.Notifications;
using HarmonyLib;
using MelonLoader;
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.AI;

namespace QuestLumen
{
    /// <summary>
    /// Dynamic per-pixel lights: tactical flashlight with volumetric beam,
    /// muzzle flashes, contact shadows and the avatar presence light.
    /// </summary>
    public static partial class LumenDynamicLights
    {
        // ── Muzzle flash pool ──────────────────────────────────────────────
        private const int MuzzlePoolSize = 4;

        /// <summary>
        /// A slot is idle when TimeRemaining is zero or less. NotifyGunFired arms it at 0.072
        /// seconds and PeakIntensity, and UpdateMuzzleFlashes counts it down.
        /// </summary>
        private sealed class MuzzleFlashSlot
        {
            public UnityEngine.Transform Trans;
            public Light Light;
            public float TimeRemaining;
            public float PeakIntensity;
        }

        /// <summary>
        /// Ring buffer walked by _muzzleCursor. With four slots, a fifth rapid shot reuses the
        /// first slot even if that flash is still fading. Entries may be null, and every reader
        /// skips them.
        /// </summary>
        private static readonly MuzzleFlashSlot[] _muzzlePool = new MuzzleFlashSlot[MuzzlePoolSize];
        private static int _muzzleCursor;

        // ── Contact shadow pool ────────────────────────────────────────────
        private const int ContactShadowPoolSize = 7;

        /// <summary>
        /// Holds one shadow object, its transform and renderer. PlaceContactShadow moves and shows
        /// or hides it.
        /// </summary>
        private sealed class ContactShadowSlot
        {
            public GameObject Go;
            public UnityEngine.Transform Trans;
            public MeshRenderer Renderer;
        }

        private static readonly ContactShadowSlot[] _shadowSlots = new ContactShadowSlot[ContactShadowPoolSize];
        /// <summary>
        /// Gets the same one-time stereo keyword setup as _beamMat in OnUpdate.
        /// </summary>
        private static Material _contactShadowMat;

        // ── Root + lights ──────────────────────────────────────────────────
        private static GameObject _dynRoot;
        /// <summary>
        /// Layer mask shared by the tactical-light raycast and the contact-shadow raycast. It is
        /// used as it stands.
        /// </summary>
        private const int SolidMask = -2081194809;
        /// <summary>
        /// False until stereo keywords have been applied. MarkDirty and OnLevelLoaded reset it so
        /// the next OnUpdate applies them again once stereo is active.
        /// </summary>
        private static bool _stereoSynced;

        private static readonly int IdBeamColor = Shader.PropertyToID("_BeamColor");
        private static readonly int IdShadowStrength = Shader.PropertyToID("_ShadowStrength");

        // Tactical flashlight
        private static GameObject _tacGo;
        private static Light _tacLight;

        // Volumetric beam
        private static GameObject _beamGo;
        private static MeshRenderer _beamRenderer;
        private static Material _beamMat;

        // Double-tap B headlamp
        private static float _lastRightBDownTime = -10f;
        /// <summary>
        /// When true, UpdateTacticalLightAndBeam uses the Headlamp mount whatever the saved
        /// TacLightMount is, without changing that preference.
        /// </summary>
        private static bool _manualHeadlampOverride;

        // Avatar silhouette presence
        private static Light _presenceLight;
        private static readonly List<AIBrain> _cachedNpcs = new(24);
        private static float _nextNpcScanTime;

        // ── Exposed state ──────────────────────────────────────────────────
        /// <summary>Returns the pose, range and angle of the tactical spotlight when it is active.</summary>
        public static bool TryGetActiveTacSpotlight(
            out UnityEngine.Vector3 pos,
            out UnityEngine.Vector3 forward,
            out float range,
            out float spotAngle)
        {
            // Outputs get defaults before the check, so a false return still yields a zero
            // position, a forward vector and zero range and angle.
            pos = UnityEngine.Vector3.zero;
            forward = UnityEngine.Vector3.forward;
            range = 0f;
            spotAngle = 0f;
            // A zero Pointer means the managed wrapper has no native light behind it, so the light
            // is treated as absent.
            if (_tacLight == null || _tacLight.Pointer == IntPtr.Zero || !_tacLight.enabled || _tacGo == null) return false;
            pos = _tacGo.transform.position;
            forward = _tacGo.transform.forward;
            range = _tacLight.range;
            spotAngle = _tacLight.spotAngle;
            return true;
        }

        public static void MarkDirty() => _stereoSynced = false;

        // ── Lifecycle ──────────────────────────────────────────────────────

        public static void OnLevelLoaded()
        {
            if (!LumenPreferences.IsQuestDevice) return;
            // Tears the rig down on every load. The next OnUpdate rebuilds it through
            // EnsureRigBuilt and redoes the stereo setup.
            DestroyAll();
            _cachedNpcs.Clear();
            _nextNpcScanTime = Time.unscaledTime + 1.5f;
            _stereoSynced = false;
        }

        public static void OnLevelUnloaded()
        {
            if (!LumenPreferences.IsQuestDevice) return;
            DestroyAll();
            _cachedNpcs.Clear();
        }

        // ── Public API ─────────────────────────────────────────────────────

        /// <summary>Toggles the headlamp, or switches from headlamp mount back to auto gun-barrel mode.</summary>
        public static void ToggleQuickFlashlight()
        {
            if (!LumenPreferences.IsQuestDevice) return;
            // Two paths. If the saved mount is Headlamp, it switches to AutoWeaponBarrel and
            // clears the override. Otherwise only the override flips. Save runs in both cases.
            bool wasHeadlamp = LumenPreferences.TacLightMount.Value == TacLightMountMode.Headlamp;
            if (wasHeadlamp)
            {
                LumenPreferences.TacLightMount.Value = TacLightMountMode.AutoWeaponBarrel;
                _manualHeadlampOverride = false;
                SendToast("Tactical Light: Auto Gun Barrel",
                    "Activates automatically whenever holding a firearm!",
                    NotificationType.Information, 2.2f);
            }
            else
            {
                _manualHeadlampOverride = !_manualHeadlampOverride;
                string stateTitle = _manualHeadlampOverride ? "Headlamp ON!" : "Headlamp OFF";
                string stateMsg = _manualHeadlampOverride
                    ? "Realtime Per-Pixel Headlamp + Volumetric Beam active!"
                    : "Back to Auto Gun Barrel mode.";
                SendToast(stateTitle, stateMsg, NotificationType.Information, 2.2f);
            }
            LumenPreferences.Save();
        }

        public static void NotifyGunFired(Gun gun)
        {
            if (!LumenPreferences.IsQuestDevice || !LumenPreferences.ModEnabled.Value) return;
            if (!LumenPreferences.EnablePerPixelLighting.Value || !LumenPreferences.EnableMuzzleFlashLight.Value) return;
            if (gun == null || gun.Pointer == IntPtr.Zero) return;

            // Called before the pool is read, so a shot fired before the first OnUpdate can still
            // find built slots.
            EnsureRigBuilt();
            // Falls back to the gun's own transform when it has no fire point.
            UnityEngine.Transform muzzle = gun.firePointTransform != null ? gun.firePointTransform : gun.transform;
            if (muzzle == null || muzzle.Pointer == IntPtr.Zero) return;
            // Uses squared distances to skip the square root. A muzzle 31 m away gives 961, which
            // is above 900, so no flash appears.
            if (Player.Head != null && (muzzle.position - Player.Head.position).sqrMagnitude > 30f * 30f) return;

            MuzzleFlashSlot s = _muzzlePool[_muzzleCursor];
            // The cursor advances before the null check, so a null slot still uses up its turn.
            _muzzleCursor = (_muzzleCursor + 1) % MuzzlePoolSize;
            if (s?.Light == null) return;

            // A setting of 10 becomes 8, and 0.2 becomes 0.5.
            float clampedPeak = UnityEngine.Mathf.Clamp(LumenPreferences.MuzzleFlashIntensity.Value, 0.5f, 8f);
            // Puts the flash 10 cm ahead of the muzzle along its forward axis.
            s.Trans.position = muzzle.position + (muzzle.forward * 0.10f);
            s.PeakIntensity = clampedPeak;
            // Must match the 0.072 divisor in UpdateMuzzleFlashes so the fade ratio starts at 1.
            s.TimeRemaining = 0.072f;
            s.Light.intensity = clampedPeak;
            s.Light.enabled = true;
        }

        public static void OnUpdate()
        {
            if (!LumenPreferences.IsQuestDevice || Player.PhysicsRig == null || Player.Head == null) return;

            // Runs before the ModEnabled check, so the shortcut still works while the mod is off.
            CheckControllerQuickShortcut();
            if (!LumenPreferences.ModEnabled.Value)
            {
                // Disabling only hides the root. The rig is kept so that re-enabling just
                // reactivates it.
                if (_dynRoot != null && _dynRoot.activeSelf) _dynRoot.SetActive(false);
                return;
            }

            EnsureRigBuilt();
            // Stops here if EnsureRigBuilt left no root.
            if (_dynRoot == null) return;
            if (!_dynRoot.activeSelf) _dynRoot.SetActive(true);

            // Configure stereo keywords on the materials once headset stereo rendering is active
            if (!_stereoSynced && LumenShaderBank.IsHeadsetStereoActive)
            {
                LumenShaderBank.ConfigureStereoKeywords(_beamMat, stereo: true, procedural: false);
                LumenShaderBank.ConfigureStereoKeywords(_contactShadowMat, stereo: true, procedural: false);
                _stereoSynced = true;
            }

            // Scaled frame time, so flash fades and wall dimming follow game time.
            float dt = Time.deltaTime;
            UpdateTacticalLightAndBeam(dt);
            UpdatePresenceLight();
            UpdateMuzzleFlashes(dt);
            UpdateContactShadows();
        }

        // ── Input handling (double-tap B shortcut) ─────────────────────────

        private static void CheckControllerQuickShortcut()
        {
            if (!LumenPreferences.DoubleTapBTacToggle.Value ||
                Player.RightController == null || Player.UIRig == null)
                return;

            // Any exception from controller or UI access is swallowed, so the shortcut can never
            // break the frame update.
            try
            {
                // Presses made while the popup menu cursor is shown are ignored, so menu use does
                // not toggle the light.
                if (!Player.UIRig.popUpMenu.m_IsCursorShown && Player.RightController.GetBButtonDown())
                {
                    float now = Time.realtimeSinceStartup;
                    // Window is 0.30 s of real time. A press at 5.00 stores 5.00, and a press at
                    // 5.25 gives 0.25, which toggles. The reset to -10 then makes a third press
                    // start a new pair.
                    if (now - _lastRightBDownTime <= 0.30f)
                    {
                        _lastRightBDownTime = -10f;
                        Player.RightController.HapticAction(0f, 0.08f, 150f, 0.55f);
                        ToggleQuickFlashlight();
                    }
                    else
                    {
                        _lastRightBDownTime = now;
                    }
                }
            }
            catch { }
        }

        // ── Per-frame work ─────────────────────────────────────────────────

        private static float _smoothedWallDim = 1f;

        private static void UpdateTacticalLightAndBeam(float dt)
        {
            if (_tacLight == null) return;

            TacLightMountMode mount = _manualHeadlampOverride
                ? TacLightMountMode.Headlamp
                : LumenPreferences.TacLightMount.Value;

            // Mount Off or disabled per-pixel lighting hides everything. A mount can also clear
            // this flag when its anchor is missing.
            bool shouldShow = LumenPreferences.EnablePerPixelLighting.Value && mount != TacLightMountMode.Off;

            Vector3 pos = Vector3.zero;
            Quaternion rot = Quaternion.identity;

            if (shouldShow)
            {
                switch (mount)
                {
                    case TacLightMountMode.AutoWeaponBarrel:
                        // The light hides when TryFindHeldGunMuzzle finds no held gun muzzle.
                        if (!TryFindHeldGunMuzzle(out pos, out rot)) shouldShow = false;
                        break;

                    case TacLightMountMode.Headlamp:
                        // Slightly in front of and below the head, facing where the head looks
                        pos = Player.Head.position + (Player.Head.forward * 0.08f) - (Player.Head.up * 0.04f);
                        rot = Player.Head.rotation;
                        break;

                    case TacLightMountMode.ChestRig:
                        // Falls back to the head when the physics rig has no chest body.
                        Transform chestTrans = Player.PhysicsRig.torso?.rbChest != null
                            ? Player.PhysicsRig.torso.rbChest.transform
                            : Player.Head;
                        pos = chestTrans.position + (chestTrans.forward * 0.16f) + (Vector3.up * 0.06f);
                        rot = chestTrans.rotation;
                        break;

                    case TacLightMountMode.LeftWrist:
                        if (Player.LeftHand != null)
                        {
                            pos = Player.LeftHand.transform.position + (Player.LeftHand.transform.forward * 0.07f);
                            rot = Player.LeftHand.transform.rotation;
                        }
                        else shouldShow = false;
                        break;

                    case TacLightMountMode.RightWrist:
                        if (Player.RightHand != null)
                        {
                            pos = Player.RightHand.transform.position + (Player.RightHand.transform.forward * 0.07f);
                            rot = Player.RightHand.transform.rotation;
                        }
                        else shouldShow = false;
                        break;
                }
            }

            if (!shouldShow)
            {
                if (_tacLight.enabled) _tacLight.enabled = false;
                if (_beamGo != null && _beamGo.activeSelf) _beamGo.SetActive(false);
                return;
            }

            _tacGo.transform.SetPositionAndRotation(pos, rot);

            // Dim the light when it is pointed at a nearby surface
            float targetDim = 1f;
            // Probes 1.15 m ahead. Hit distance maps linearly from 0.15 m, giving 0.32, up to 1.15
            // m, giving 1.0. A hit at 0.65 m gives t = 0.5 and a dim of 0.66. With no hit the
            // target stays 1.
            if (Physics.Raycast(pos, rot * Vector3.forward, out RaycastHit hit, 1.15f, SolidMask, QueryTriggerInteraction.Ignore))
            {
                targetDim = UnityEngine.Mathf.Lerp(0.32f, 1f, UnityEngine.Mathf.Clamp01((hit.distance - 0.15f) / 1.0f));
            }
            // Changes at most 5 units per second. Going from 0.32 back to 1 takes about 0.14 s.
            _smoothedWallDim = UnityEngine.Mathf.MoveTowards(_smoothedWallDim, targetDim, dt * 5.0f);

            Color color = LumenPreferences.ResolveTacLightColor(LumenPreferences.TacLightColor.Value);
            // Preference values are clamped: range to 3–35, angle to 18–95 degrees, and base
            // intensity to 0.2–6 before the wall dim is applied.
            float range = UnityEngine.Mathf.Clamp(LumenPreferences.TacLightRange.Value, 3f, 35f);
            float angle = UnityEngine.Mathf.Clamp(LumenPreferences.TacLightSpotAngle.Value, 18f, 95f);
            float dynIntensity = UnityEngine.Mathf.Clamp(LumenPreferences.TacLightIntensity.Value, 0.2f, 6f) * _smoothedWallDim;

            _tacLight.color = color;
            _tacLight.range = range;
            _tacLight.spotAngle = angle;
            // The inner cone is 45% of the outer angle, giving a soft edge.
            _tacLight.innerSpotAngle = angle * 0.45f;
            _tacLight.intensity = dynIntensity;
            _tacLight.shadows = LightShadows.None;
            _tacLight.enabled = true;

            // Scale and tint the volumetric beam mesh to match the spotlight
            if (_beamGo != null && _beamMat != null)
            {
                bool wantsBeam = LumenPreferences.EnableVolumetricBeam.Value;
                if (_beamGo.activeSelf != wantsBeam) _beamGo.SetActive(wantsBeam);
                if (wantsBeam)
                {
                    // Beam length is 58% of range, capped at 7.5. At range 20 and angle 60, length
                    // is 7.5 and the radius is 7.5 × tan 30° × 0.88 ≈ 3.81. X and Y scale by the
                    // radius and Z by the length.
                    float length = UnityEngine.Mathf.Min(range * 0.58f, 7.5f);
                    float baseRadius = length * UnityEngine.Mathf.Tan(angle * 0.5f * Mathf.Deg2Rad) * 0.88f;
                    // The local pose is reset every frame so the beam stays at its parent's origin
                    // and orientation.
                    _beamGo.transform.localPosition = Vector3.zero;
                    _beamGo.transform.localRotation = Quaternion.identity;
                    _beamGo.transform.localScale = new Vector3(baseRadius, baseRadius, length);

                    // At intensity 2 the beam power is 0.17. Very low or very high intensities are
                    // held to the 0.04–0.28 range.
                    float beamPower = UnityEngine.Mathf.Clamp(dynIntensity * 0.085f, 0.04f, 0.28f);
                    // The alpha channel carries beam power, not opacity of the color itself.
                    _beamMat.SetVector(IdBeamColor, new Vector4(color.r, color.g, color.b, beamPower));
                }
            }
        }

        private static void UpdatePresenceLight()
        {
            if (_presenceLight == null) return;
            bool show = LumenPreferences.EnablePerPixelLighting.Value && LumenPreferences.EnableAvatarPresenceLight.Value;
            if (!show)
            {
                if (_presenceLight.enabled) _presenceLight.enabled = false;
                return;
            }

            // Uses the same chest-or-head fallback as the ChestRig mount.
            Transform chest = Player.PhysicsRig.torso?.rbChest != null
                ? Player.PhysicsRig.torso.rbChest.transform
                : Player.Head;

            // Placed 28 cm in front of the chest and 22 cm up.
            _presenceLight.transform.position = chest.position + (chest.forward * 0.28f) + (Vector3.up * 0.22f);
            if (!_presenceLight.enabled) _presenceLight.enabled = true;
        }

        private static void UpdateMuzzleFlashes(float dt)
        {
            for (int i = 0; i < MuzzlePoolSize; i++)
            {
                MuzzleFlashSlot s = _muzzlePool[i];
                // Skips null and idle slots, so finished flashes cost nothing.
                if (s?.Light == null || s.TimeRemaining <= 0f) continue;

                s.TimeRemaining -= dt;
                // On expiry the timer is pinned to zero and the light disabled, so the slot reads
                // as idle again.
                if (s.TimeRemaining <= 0f)
                {
                    s.TimeRemaining = 0f;
                    s.Light.enabled = false;
                    continue;
                }

                // t falls from 1 to 0 over the flash. Squaring it fades quickly, so at half time
                // intensity is 25% of peak.
                float t = s.TimeRemaining / 0.072f;
                s.Light.intensity = s.PeakIntensity * (t * t); // Quadratic fizzle
            }
        }

        private static void PlaceContactShadow(ContactShadowSlot slot, Vector3 origin, float baseDiameter, Vector3 flatSunShift)
        {
            if (slot?.Go == null) return;

            // Casts 2.5 m straight down. A normal y above 0.55 accepts surfaces within about 57
            // degrees of flat. Steeper hits or misses hide the shadow.
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 2.5f, SolidMask, QueryTriggerInteraction.Ignore) && hit.normal.y > 0.55f)
            {
                // Height beyond 0.55 m widens the shadow up to 38% over the next 1.5 m. A hit at
                // 1.3 m gives drop 0.75, t 0.5 and scale 1.19.
                float drop = UnityEngine.Mathf.Max(0f, (hit.distance - 0.55f));
                float softScale = UnityEngine.Mathf.Lerp(1.0f, 1.38f, UnityEngine.Mathf.Clamp01(drop / 1.5f));
                float scaledDiameter = baseDiameter * softScale;

                // The shift factor is drop × 0.25 clamped to 0.03–0.30. A drop of 0.75 gives
                // 0.1875 times flatSunShift.
                Vector3 flatOffset = flatSunShift * UnityEngine.Mathf.Clamp(drop * 0.25f, 0.03f, 0.30f);

                // Lifted 1.4 cm along the normal so the shadow sits just above the surface, and
                // aligned to the surface slope.
                slot.Trans.position = hit.point + (hit.normal * 0.014f) + flatOffset;
                slot.Trans.rotation = Quaternion.FromToRotation(Vector3.up, hit.normal);
                // The depth axis is stretched 12% more than the width.
                slot.Trans.localScale = new Vector3(scaledDiameter, 1f, scaledDiameter * 1.12f);
                if (!slot.Go.activeSelf) slot.Go.SetActive(true);
            }
            else
            {
                if (slot.Go.activeSelf) slot.Go.SetActive(false);
            }
        }

        /// <summary>
        /// Shows a notification with a cyan title and white message. Failures from Notifier are
        /// swallowed so a toast never interrupts the caller.
        /// </summary>
        public static void SendToast(string title, string message, NotificationType type = NotificationType.Information, float sec = 2.2f)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = new NotificationText { Text = title, Color = new Color(0.25f, 0.85f, 1f), RichText = true },
                    Message = new NotificationText { Text = message, Color = Color.white, RichText = true },
                    ShowTitleOnPopup = true,
                    PopupLength = sec,
                    Type = type
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// Postfix on Gun.OnFire. Exceptions are caught so a lighting error cannot propagate into the
    /// game's firing code.
    /// </summary>
    [HarmonyPatch(typeof(Gun), nameof(Gun.OnFire))]
    internal static class GunOnFireLightingPatch
    {
        private static void Postfix(Gun __instance)
        {
            try { LumenDynamicLights.NotifyGunFired(__instance); } catch { }
        }
    }
}
