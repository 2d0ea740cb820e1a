// Stand-in for UnityEngine (CoreModule, PhysicsModule, AudioModule, AnimationModule, UIModule): objects, the transform hierarchy, physics queries, time and audio capture.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11, LinuxPlayer = 13 }

    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> Live = new();
        private static readonly Dictionary<int, Object> ById = new();
        private static int _nextId;
        private readonly int _instanceId;

        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public Object() { _instanceId = System.Threading.Interlocked.Increment(ref _nextId); Live.Add(this); ById[_instanceId] = this; }
        internal static Object FindByInstanceId(int id) => ById.TryGetValue(id, out Object o) && o.IsAlive ? o : null;
        public Object(IntPtr pointer) : this() { }

        public int GetInstanceID() => _instanceId;
        internal bool IsAlive => Pointer != IntPtr.Zero;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || !a.IsAlive, bNull = b is null || !b.IsAlive;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object obj) => obj is Object o ? this == o : obj is null && !IsAlive;
        public override int GetHashCode() => _instanceId;
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once here: the pointer is cleared and the object unregistered
        /// before the call returns. Unity defers Destroy until after the current frame's update
        /// loop, so the object stays usable until then.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || !obj.IsAlive) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            ClearPointer();
            Live.Remove(this);
            ById.Remove(_instanceId);
        }

        /// <summary>Live objects of a type; components only where their object is active, as Unity does.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Live.OfType<T>().Where(o => o.IsAlive && (o is not Component c || c.gameObject.activeInHierarchy)).ToArray());

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; no OnEnable or OnDisable runs on the components, which Unity
        /// would call when the activation changes.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;
        public bool CompareTag(string t) => tag == t;

        private void Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
            c.OnAdded();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = type.GetConstructor(Type.EmptyTypes) != null
                ? (Component)Activator.CreateInstance(type)
                : (Component)Activator.CreateInstance(type, IntPtr.Zero);
            Attach(c);
            return c;
        }

        public T GetComponent<T>() where T : class => _components.FirstOrDefault(c => c.IsAlive && c is T) as T;
        public T[] GetComponents<T>() where T : class => _components.Where(c => c.IsAlive).OfType<T>().ToArray();
        internal void RemoveComponent(Component c) => _components.Remove(c);

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            transform.SelfAndDescendants(includeInactive).Select(t => t.gameObject.GetComponent<T>()).FirstOrDefault(c => c != null);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
            new Il2CppReferenceArray<T>(transform.SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray());

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public static GameObject Find(string name) =>
            FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            foreach (Component c in _components.ToArray()) c.DestroyWithObject();
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public bool CompareTag(string t) => gameObject.CompareTag(t);

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();

        internal void DestroyWithObject() => base.OnDestroyed();
        /// <summary>Adds what the engine's RequireComponent would.</summary>
        internal virtual void OnAdded() { }

        internal override void OnDestroyed()
        {
            if (this is Transform) return;
            gameObject?.RemoveComponent(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        internal IReadOnlyList<Transform> Children => _children;
        public int childCount => _children.Count;
        public Transform GetChild(int i) => _children[i];
        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = _parent == null ? p : _parent.InverseTransformPoint(p);
            return Vector3.Scale(Quaternion.Inverse(localRotation) * (local - localPosition), Reciprocal(localScale));
        }

        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);

        private static Vector3 Reciprocal(Vector3 s) => new Vector3(s.x != 0f ? 1f / s.x : 0f, s.y != 0f ? 1f / s.y : 0f, s.z != 0f ? 1f / s.z : 0f);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                localScale = p == null ? scale : Vector3.Scale(scale, Reciprocal(p.lossyScale));
            }
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }

        internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (Transform c in _children.ToArray())
                foreach (Transform d in c.SelfAndDescendants(includeInactive)) yield return d;
        }
    }

    public static class Time
    {
        /// <summary>
        /// The clocks move only when the host calls HostAdvance, by the dt it passes. There is no
        /// time scale, so deltaTime always equals unscaledDeltaTime, and before the first step both
        /// read 1/72 of a second.
        /// </summary>
        public static float deltaTime { get; private set; } = 1f / 72f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; } = 1f / 72f;
        public static float realtimeSinceStartup { get; private set; }

        /// <summary>The host's frame step: advances every clock by dt.</summary>
        public static void HostAdvance(float dt)
        {
            deltaTime = unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }
    }

    public static class Application
    {
        /// <summary>Set by the host before the mod starts; Android (the headset) unless it starts as a PC.</summary>
        public static RuntimePlatform HostPlatform { get; set; } = RuntimePlatform.Android;
        public static RuntimePlatform platform => HostPlatform;
    }

    public struct LayerMask
    {
        private static readonly string[] BuiltIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        /// <summary>
        /// Only the built-in names here resolve, to their index; any project layer name gives -1,
        /// where Unity resolves the names set in the project's tag and layer settings.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(BuiltIn, layerName) is int i && i >= 0 && layerName != "" ? i : -1;
    }

    // ── Physics ──────────────────────────────────────────────────────────────

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        private int _colliderId;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        // Kept as an instance id, as the engine's struct does, so the struct stays unmanaged.
        public Collider collider { get => Object.FindByInstanceId(_colliderId) as Collider; set => _colliderId = value is null ? 0 : value.GetInstanceID(); }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal bool Queryable(int mask, QueryTriggerInteraction q) =>
            IsAlive && enabled && gameObject.activeInHierarchy && (mask & (1 << gameObject.layer)) != 0 && !(isTrigger && q == QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Only BoxCollider and SphereCollider override this, so any other collider type is never
        /// hit by raycasts here and its ClosestPointAt gives just the pose position. In Unity every
        /// enabled collider shape can be hit.
        /// </summary>
        internal virtual bool Raycast(Vector3 o, Vector3 d, float maxDist, out RaycastHit hit) { hit = default; return false; }
        /// <summary>Closest point of this collider, placed at the given pose, to p.</summary>
        internal virtual Vector3 ClosestPointAt(Vector3 p, Vector3 pos, Quaternion rot) => pos;
        internal Vector3 ClosestPoint(Vector3 p) => ClosestPointAt(p, transform.position, transform.rotation);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Raycast(Vector3 o, Vector3 d, float maxDist, out RaycastHit hit)
        {
            hit = default;
            Vector3 lo = transform.InverseTransformPoint(o) - center;
            Vector3 ld = transform.InverseTransformVector(d);
            Vector3 half = size * 0.5f;
            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(ld[i]) < 1e-9f)
                {
                    if (lo[i] < -half[i] || lo[i] > half[i]) return false;
                    continue;
                }
                float t1 = (-half[i] - lo[i]) / ld[i], t2 = (half[i] - lo[i]) / ld[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tEnter) { tEnter = t1; axis = i; }
                if (t2 < tExit) tExit = t2;
            }
            // A ray that starts inside the box does not hit it, as in Unity.
            if (axis < 0 || tEnter > tExit || tEnter < 0f || tEnter > maxDist) return false;
            Vector3 ln = Vector3.zero;
            ln[axis] = ld[axis] > 0f ? -1f : 1f;
            Vector3 s = transform.lossyScale;
            Vector3 wn = transform.rotation * new Vector3(ln.x / s.x, ln.y / s.y, ln.z / s.z);
            hit = new RaycastHit { point = o + d * tEnter, normal = wn.normalized, distance = tEnter, collider = this };
            return true;
        }

        internal override Vector3 ClosestPointAt(Vector3 p, Vector3 pos, Quaternion rot)
        {
            Vector3 s = transform.lossyScale;
            Vector3 local = Quaternion.Inverse(rot) * (p - pos);
            local = new Vector3(local.x / s.x, local.y / s.y, local.z / s.z) - center;
            Vector3 half = size * 0.5f;
            Vector3 c = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z)) + center;
            return pos + rot * Vector3.Scale(c, s);
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))); }
        }

        internal override bool Raycast(Vector3 o, Vector3 d, float maxDist, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            Vector3 oc = o - c;
            if (oc.sqrMagnitude <= r * r) return false;
            float b = Vector3.Dot(oc, d);
            float disc = b * b - (oc.sqrMagnitude - r * r);
            if (disc < 0f) return false;
            float t = -b - MathF.Sqrt(disc);
            if (t < 0f || t > maxDist) return false;
            Vector3 p = o + d * t;
            hit = new RaycastHit { point = p, normal = (p - c).normalized, distance = t, collider = this };
            return true;
        }

        internal override Vector3 ClosestPointAt(Vector3 p, Vector3 pos, Quaternion rot)
        {
            Vector3 c = pos + rot * Vector3.Scale(center, transform.lossyScale);
            Vector3 d = p - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }
    }

    /// <summary>
    /// Holds settings only: nothing here simulates the body, so gravity and velocity never move it
    /// as Unity's physics step would.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.Queryable(mask, q));

        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(mask, q))
                if (c.Raycast(origin, d, maxDistance, out RaycastHit h)) hits.Add(h);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = CastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = CastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction).Any(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius);

        /// <summary>Overlap of two colliders at the given poses: the direction and distance that separate them.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA is SphereCollider sa) return SphereOverlap(sa, positionA, rotationA, colliderB, positionB, rotationB, out direction, out distance);
            if (colliderB is SphereCollider sb && SphereOverlap(sb, positionB, rotationB, colliderA, positionA, rotationA, out direction, out distance))
            {
                direction = -direction;
                return true;
            }
            return false;
        }

        private static bool SphereOverlap(SphereCollider s, Vector3 sPos, Quaternion sRot, Collider other, Vector3 oPos, Quaternion oRot, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            Vector3 c = sPos + sRot * Vector3.Scale(s.center, s.transform.lossyScale);
            float r = s.WorldRadius;
            Vector3 closest = other.ClosestPointAt(c, oPos, oRot);
            Vector3 away = c - closest;
            if (away.sqrMagnitude > r * r) return false;
            float m = away.magnitude;
            direction = m > 1e-6f ? away / m : (c - oPos).normalized;
            distance = r - m;
            return true;
        }
    }

    // ── Lights, probes and scene settings ────────────────────────────────────

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static UnityEngine.Rendering.SphericalHarmonicsL2 ambientProbe { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static Light sun { get; set; }
    }

    // ── Audio ───────────────────────────────────────────────────────────────

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioClip : Object
    {
        public int samples { get; internal set; }
        public int channels { get; internal set; } = 1;
        public int frequency { get; internal set; }

        /// <summary>A recording device's clip holds silence, so every read gives zeros.</summary>
        public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) data[i] = 0f;
            return true;
        }
    }

    /// <summary>A device that records silence at its frequency as time advances.</summary>
    public static class Microphone
    {
        private static AudioClip _clip;
        private static bool _loop;
        private static float _startedAt;

        /// <summary>
        /// deviceName is ignored and a single clip is shared: a second Start replaces the first,
        /// and End or IsRecording for any name acts on that one clip, while Unity tracks each
        /// device separately.
        /// </summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            _clip = new AudioClip { name = "Microphone", samples = lengthSec * frequency, frequency = frequency, channels = 1 };
            _loop = loop;
            _startedAt = Time.realtimeSinceStartup;
            return _clip;
        }

        public static void End(string deviceName) => _clip = null;

        public static bool IsRecording(string deviceName) => _clip != null;

        public static int GetPosition(string deviceName)
        {
            if (_clip == null) return 0;
            long recorded = (long)((Time.realtimeSinceStartup - _startedAt) * _clip.frequency);
            return _loop ? (int)(recorded % _clip.samples) : (int)Math.Min(recorded, _clip.samples);
        }
    }

    // ── Animation and UI ───────────────────────────────────────────────────

    public enum HumanBodyBones { LeftIndexDistal = 29, RightIndexDistal = 44 }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<HumanBodyBones, Transform> _bones = new();
        /// <summary>The avatar's bone map, which the host fills as Unity's avatar import would.</summary>
        public void HostSetBone(HumanBodyBones bone, Transform t) => _bones[bone] = t;
        public Transform GetBoneTransform(HumanBodyBones bone) => _bones.TryGetValue(bone, out Transform t) ? t : null;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public sealed class RectTransform : Component
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    public sealed class Canvas : Behaviour
    {
        internal override void OnAdded() { if (GetComponent<RectTransform>() == null) gameObject.AddComponent<RectTransform>(); }
        public RenderMode renderMode { get; set; }
    }

    /// <summary>No Android runtime here: a static call is printed as `[android] Class.method(args)`, and a static field reads as an empty object.</summary>
    public class AndroidJavaObject : IDisposable
    {
        protected string ClassName = "";
        public T GetStatic<T>(string fieldName) where T : AndroidJavaObject, new() => new T { ClassName = ClassName + "." + fieldName };
        public void CallStatic(string methodName, params object[] args) =>
            Console.WriteLine($"[android] {ClassName}.{methodName}({string.Join(", ", args.Select(a => a is string[] list ? string.Join(";", list) : a?.ToString() ?? "null"))})");
        public void Dispose() { }
        public override string ToString() => ClassName;
    }

    public sealed class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) => ClassName = className;
    }
}
