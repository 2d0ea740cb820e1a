using UnityEngine;
using UnityEngine.Rendering;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using BoneLib;
using System;

namespace QuestLumen
{
    public static partial class LumenDynamicLights
    {
        // Nearest-NPC pick for the blob shadows: slot 0 is the player, the rest go to NPCs.
        private const int MaxNpcBlobs = ContactShadowPoolSize - 1;
        private static readonly int[] _npcBestIdx = new int[MaxNpcBlobs];
        private static readonly float[] _npcBestDist = new float[MaxNpcBlobs];

        // ── Rig lifetime ───────────────────────────────────────────────────

        private static void EnsureRigBuilt()
        {
            if (_dynRoot != null) return;
            // Without the shader bundle there is nothing to draw the beam or the blobs with.
            if (LumenShaderBank.VolumetricBeamShader == null || LumenShaderBank.ContactShadowShader == null) return;

            _dynRoot = new GameObject("QuestLumen_DynamicLights");

            // Tactical spotlight, posed and tuned every frame by UpdateTacticalLightAndBeam.
            _tacGo = new GameObject("QuestLumen_TacLight");
            _tacGo.transform.SetParent(_dynRoot.transform, false);
            _tacLight = _tacGo.AddComponent<Light>();
            _tacLight.type = LightType.Spot;
            _tacLight.shadows = LightShadows.None;
            _tacLight.enabled = false;

            // Volumetric cone under the spotlight, so it follows the light's pose.
            _beamMat = new Material(LumenShaderBank.VolumetricBeamShader);
            _beamMat.name = "QuestLumen_VolumetricBeam";
            _beamMat.hideFlags = HideFlags.HideAndDontSave;

            _beamGo = new GameObject("QuestLumen_VolumetricBeam");
            _beamGo.transform.SetParent(_tacGo.transform, false);
            MeshFilter beamFilter = _beamGo.AddComponent<MeshFilter>();
            beamFilter.sharedMesh = LumenShaderBank.SharedConeMesh;
            _beamRenderer = _beamGo.AddComponent<MeshRenderer>();
            ConfigureUnlitRenderer(_beamRenderer, _beamMat);
            _beamGo.SetActive(false);

            // Soft point light in front of the chest that picks out the avatar's speculars.
            GameObject presenceGo = new GameObject("QuestLumen_PresenceLight");
            presenceGo.transform.SetParent(_dynRoot.transform, false);
            _presenceLight = presenceGo.AddComponent<Light>();
            _presenceLight.type = LightType.Point;
            _presenceLight.color = new Color(1f, 0.95f, 0.88f);
            _presenceLight.intensity = 0.55f;
            _presenceLight.range = 1.6f;
            _presenceLight.shadows = LightShadows.None;
            _presenceLight.enabled = false;

            // Muzzle flash ring, every light off until NotifyGunFired lights one.
            for (int i = 0; i < MuzzlePoolSize; i++)
            {
                GameObject flashGo = new GameObject("QuestLumen_MuzzleFlash_" + i);
                flashGo.transform.SetParent(_dynRoot.transform, false);
                Light flash = flashGo.AddComponent<Light>();
                flash.type = LightType.Point;
                flash.color = new Color(1f, 0.72f, 0.38f);
                flash.range = 5.5f;
                flash.intensity = 0f;
                flash.shadows = LightShadows.None;
                flash.enabled = false;
                _muzzlePool[i] = new MuzzleFlashSlot { Trans = flashGo.transform, Light = flash };
            }
            _muzzleCursor = 0;

            // Blob shadow quads, hidden until PlaceContactShadow finds a floor for them.
            _contactShadowMat = new Material(LumenShaderBank.ContactShadowShader);
            _contactShadowMat.name = "QuestLumen_ContactShadow";
            _contactShadowMat.hideFlags = HideFlags.HideAndDontSave;
            _contactShadowMat.SetFloat(IdShadowStrength, UnityEngine.Mathf.Clamp01(LumenPreferences.ContactShadowStrength.Value));

            for (int i = 0; i < ContactShadowPoolSize; i++)
            {
                GameObject blobGo = new GameObject("QuestLumen_ContactShadow_" + i);
                blobGo.transform.SetParent(_dynRoot.transform, false);
                MeshFilter blobFilter = blobGo.AddComponent<MeshFilter>();
                blobFilter.sharedMesh = LumenShaderBank.SharedQuadMesh;
                MeshRenderer blobRenderer = blobGo.AddComponent<MeshRenderer>();
                ConfigureUnlitRenderer(blobRenderer, _contactShadowMat);
                blobGo.SetActive(false);
                _shadowSlots[i] = new ContactShadowSlot { Go = blobGo, Trans = blobGo.transform, Renderer = blobRenderer };
            }

            // The new materials still need their stereo keywords.
            _stereoSynced = false;
        }

        private static void ConfigureUnlitRenderer(MeshRenderer r, Material mat)
        {
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        private static void DestroyAll()
        {
            // Destroying the root takes every light, the beam and the blob quads with it. The
            // materials are HideAndDontSave and must go explicitly.
            try { if (_dynRoot != null) UnityEngine.Object.Destroy(_dynRoot); } catch { }
            try { if (_beamMat != null) UnityEngine.Object.Destroy(_beamMat); } catch { }
            try { if (_contactShadowMat != null) UnityEngine.Object.Destroy(_contactShadowMat); } catch { }

            _dynRoot = null;
            _tacGo = null;
            _tacLight = null;
            _beamGo = null;
            _beamRenderer = null;
            _beamMat = null;
            _presenceLight = null;
            _contactShadowMat = null;
            for (int i = 0; i < MuzzlePoolSize; i++) _muzzlePool[i] = null;
            for (int i = 0; i < ContactShadowPoolSize; i++) _shadowSlots[i] = null;
            _muzzleCursor = 0;
        }

        // ── Held gun lookup ────────────────────────────────────────────────

        /// <summary>Pose of the fire point of a gun held in either hand, the right hand first.</summary>
        private static bool TryFindHeldGunMuzzle(out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;

            Gun gun = null;
            try
            {
                gun = Player.GetComponentInHand<Gun>(Player.RightHand);
                if (gun == null || gun.Pointer == IntPtr.Zero) gun = Player.GetComponentInHand<Gun>(Player.LeftHand);
            }
            catch { }
            if (gun == null || gun.Pointer == IntPtr.Zero) return false;

            // Same fallback as NotifyGunFired: a gun without a fire point uses its own transform.
            UnityEngine.Transform muzzle = gun.firePointTransform != null ? gun.firePointTransform : gun.transform;
            if (muzzle == null || muzzle.Pointer == IntPtr.Zero) return false;

            pos = muzzle.position;
            rot = muzzle.rotation;
            return true;
        }

        // ── Blob shadows ───────────────────────────────────────────────────

        private static void UpdateContactShadows()
        {
            bool show = LumenPreferences.EnableContactShadows.Value
                && LumenPreferences.EnablePerPixelLighting.Value
                && !LumenRealtimeShadows.IsRenderingShadows
                && _contactShadowMat != null;
            if (!show)
            {
                HideContactShadowsFrom(0);
                return;
            }

            _contactShadowMat.SetFloat(IdShadowStrength, UnityEngine.Mathf.Clamp01(LumenPreferences.ContactShadowStrength.Value));

            // The blob leans away from the dominant light, flattened onto the ground plane.
            Vector3 lightDir = LumenPipelineAndWorldLighting.DominantLightDirection;
            Vector3 flatSunShift = new Vector3(lightDir.x, 0f, lightDir.z);
            flatSunShift = flatSunShift.sqrMagnitude > 0.0001f ? flatSunShift.normalized : Vector3.zero;

            // Player: from the pelvis, or 0.72 m below the head without one.
            Rigidbody pelvis = Player.PhysicsRig.torso?.rbPelvis;
            Vector3 playerOrigin = pelvis != null ? pelvis.position : Player.Head.position - (Vector3.up * 0.72f);
            PlaceContactShadow(_shadowSlots[0], playerOrigin, 0.62f, flatSunShift);

            float now = Time.unscaledTime;
            if (now >= _nextNpcScanTime)
            {
                // A full AIBrain search costs too much for every frame, so it runs every 3 s.
                _nextNpcScanTime = now + 3f;
                ScanNpcs();
            }

            // Nearest NPCs within 12 m of the head (144 = 12²), closest first.
            Vector3 headPos = Player.Head.position;
            for (int i = 0; i < MaxNpcBlobs; i++) { _npcBestIdx[i] = -1; _npcBestDist[i] = 144f; }
            for (int n = 0; n < _cachedNpcs.Count; n++)
            {
                AIBrain brain = _cachedNpcs[n];
                if (brain == null || brain.Pointer == IntPtr.Zero || !brain.gameObject.activeInHierarchy) continue;
                float d2 = (brain.transform.position - headPos).sqrMagnitude;
                if (d2 >= _npcBestDist[MaxNpcBlobs - 1]) continue;
                int insert = MaxNpcBlobs - 1;
                while (insert > 0 && d2 < _npcBestDist[insert - 1]) { _npcBestDist[insert] = _npcBestDist[insert - 1]; _npcBestIdx[insert] = _npcBestIdx[insert - 1]; insert--; }
                _npcBestDist[insert] = d2; _npcBestIdx[insert] = n;
            }

            int used = 1;
            for (int i = 0; i < MaxNpcBlobs; i++)
            {
                if (_npcBestIdx[i] < 0) break;
                // The ray starts 0.5 m above the NPC's root so it does not begin inside the floor.
                Vector3 npcOrigin = _cachedNpcs[_npcBestIdx[i]].transform.position + (Vector3.up * 0.5f);
                PlaceContactShadow(_shadowSlots[used], npcOrigin, 0.7f, flatSunShift);
                used++;
            }
            HideContactShadowsFrom(used);
        }

        private static void ScanNpcs()
        {
            _cachedNpcs.Clear();
            try
            {
                var brains = UnityEngine.Object.FindObjectsOfType<AIBrain>();
                if (brains == null) return;
                foreach (var brain in brains)
                {
                    if (brain == null || brain.Pointer == IntPtr.Zero || !brain.gameObject.activeInHierarchy) continue;
                    _cachedNpcs.Add(brain);
                }
            }
            catch { }
        }

        private static void HideContactShadowsFrom(int first)
        {
            for (int i = first; i < ContactShadowPoolSize; i++)
            {
                ContactShadowSlot slot = _shadowSlots[i];
                if (slot?.Go != null && slot.Go.activeSelf) slot.Go.SetActive(false);
            }
        }
    }
}
