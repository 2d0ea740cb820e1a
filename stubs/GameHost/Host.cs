// The game host: the loader's part, the world that `load` builds, the frame step and the commands (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace GameHost
{
    public sealed class Host
    {
        public const float DefaultFrameSeconds = 1f / 72f;
        public const int AudioSampleRate = 48000;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static bool _patched;

        private Il2CppStructArray<float> _audioBuffer;
        private long _audioSamplesPlayed;
        private Mesh _cube;

        public MelonMod Mod { get; private set; }
        public bool LevelLoaded { get; private set; }

        // The player rig and level that `load` builds.
        public RigManager Rig { get; private set; }
        public Camera HeadCamera { get; private set; }
        public Hand LeftHand { get; private set; }
        public Hand RightHand { get; private set; }
        public BaseController LeftController { get; private set; }
        public BaseController RightController { get; private set; }
        public Transform LeftIndexTip { get; private set; }
        public Transform RightIndexTip { get; private set; }
        public Gun Pistol { get; private set; }

        /// <summary>
        /// Starts the mod as the loader does: finds its class through the assembly's MelonInfo,
        /// registers its injected types, applies its Harmony patches and calls OnInitializeMelon.
        /// Anything left from an earlier start in this process is dropped first.
        /// </summary>
        public string Start(bool pcvr) => Capture(() =>
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>()) Object.Destroy(go);
            ClearPlayer();
            MelonPreferences.HostReset();
            Hooking.HostReset();
            Page.Root.RemoveAll();
            Application.HostPlatform = pcvr ? RuntimePlatform.WindowsPlayer : RuntimePlatform.Android;
            RenderSettings.reflectionIntensity = 1f;

            Assembly mod = Assembly.Load("QuestLumen");
            MelonInfoAttribute info = mod.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException("QuestLumen has no MelonInfo attribute");
            foreach (Type t in mod.GetTypes().Where(t => t.IsDefined(typeof(RegisterTypeInIl2CppAttribute), false)))
                ClassInjector.RegisterTypeInIl2Cpp(t);
            if (!_patched)
            {
                new Harmony("host").PatchAll(mod);
                _patched = true;
            }
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Console.WriteLine($"[host] {info.Name} v{info.Version} by {info.Author} on {Application.platform}");
            // MelonLoader follows OnInitializeMelon with further hooks such as
            // OnLateInitializeMelon; this stub calls only OnInitializeMelon.
            Mod.OnInitializeMelon();
        });

        /// <summary>Runs one command line and returns everything printed while it ran.</summary>
        public string Run(string commandLine) => Capture(() => Execute(commandLine.Trim()));

        private static string Capture(Action action)
        {
            var text = new StringWriter();
            TextWriter old = Console.Out;
            Console.SetOut(TextWriter.Synchronized(text));
            try { action(); }
            catch (Exception ex) { Console.WriteLine("[host] error: " + ex); }
            finally { Console.SetOut(old); }
            return text.ToString();
        }

        private void Execute(string line)
        {
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp);
            string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string[] args = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (cmd)
            {
                case "": break;
                case "menu": PrintMenu(); break;
                case "press": Press(arg); break;
                case "set": Set(arg); break;
                case "frames":
                    Frames(int.Parse(args[0], Inv), args.Length > 1 ? float.Parse(args[1], Inv) / 1000f : DefaultFrameSeconds);
                    break;
                case "load": Load(arg == "" ? "Host Level" : arg); break;
                case "unload": Unload(); break;
                case "dump": Dump(arg); break;
                case "mat": PrintMaterial(arg); break;
                case "pipeline": PrintPipeline(); break;
                default:
                    if (!LevelLoaded) Console.WriteLine("[host] no level loaded; `load` first");
                    else PlayerCommand(cmd, arg, args);
                    break;
            }
        }

        private void PlayerCommand(string cmd, string arg, string[] args)
        {
            switch (cmd)
            {
                case "fire": Pistol.OnFire(); break;
                case "grip": Controller(args[0]).HostGripForce = Mathf.Clamp01(float.Parse(args[1], Inv)); break;
                case "tapb":
                    RightController.HostBButtonDown = true;
                    Frames(1, DefaultFrameSeconds);
                    RightController.HostBButtonDown = false;
                    break;
                case "hand":
                    Transform hand = (args[0] == "left" ? LeftHand : RightHand).transform;
                    hand.position = args.Length == 4
                        ? new Vector3(float.Parse(args[1], Inv), float.Parse(args[2], Inv), float.Parse(args[3], Inv))
                        : Find(arg.Substring(args[0].Length).Trim()).transform.position;
                    break;
                case "poke":
                    GameObject target = Find(arg);
                    Vector3 rest = RightIndexTip.localPosition;
                    RightIndexTip.position = target.transform.position;
                    Frames(5, DefaultFrameSeconds);
                    RightIndexTip.localPosition = rest;
                    Frames(5, DefaultFrameSeconds);
                    break;
                case "look": HeadCamera.transform.rotation = Quaternion.Euler(0f, float.Parse(arg, Inv), 0f); break;
                default: Console.WriteLine("[host] unknown command: " + cmd); break;
            }
        }

        private BaseController Controller(string side) => side == "left" ? LeftController : RightController;

        private static GameObject Find(string name) =>
            Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name)
            ?? throw new ArgumentException("no object named " + name);

        // ── Frames and audio ──────────────────────────────────────────────

        /// <summary>Steps n frames: time, the mod's OnUpdate and OnLateUpdate, the main camera's render, then one frame of game audio.</summary>
        public void Frames(int n, float dt)
        {
            for (int i = 0; i < n; i++)
            {
                Time.HostAdvance(dt);
                KeepPistolInHand();
                // Unlike MelonLoader, which also calls OnFixedUpdate from the engine's physics
                // step, each step here calls only OnUpdate and then OnLateUpdate, once per frame.
                try { Mod.OnUpdate(); } catch (Exception ex) { MelonLogger.Error(ex.ToString()); }
                try { Mod.OnLateUpdate(); } catch (Exception ex) { MelonLogger.Error(ex.ToString()); }
                Camera.main?.Render();
                MixAudio(dt);
            }
        }

        private void KeepPistolInHand()
        {
            if (Pistol == null || RightHand == null) return;
            Transform hand = RightHand.transform;
            Pistol.transform.SetPositionAndRotation(hand.TransformPoint(new Vector3(0f, 0.02f, 0.04f)), hand.rotation);
        }

        /// <summary>Hands one frame of a steady 440 Hz stereo tone to OnAudioFilterRead on the listener's object.</summary>
        private void MixAudio(float dt)
        {
            AudioListener listener = Object.FindObjectOfType<AudioListener>();
            if (listener == null || !listener.isActiveAndEnabled) return;
            int frames = (int)Math.Round(AudioSampleRate * dt);
            if (_audioBuffer == null || _audioBuffer.Length != frames * 2) _audioBuffer = new Il2CppStructArray<float>(frames * 2);
            for (int i = 0; i < frames; i++)
            {
                float s = 0.25f * MathF.Sin(2f * MathF.PI * 440f * ((_audioSamplesPlayed + i) % AudioSampleRate) / AudioSampleRate);
                _audioBuffer[2 * i] = s;
                _audioBuffer[2 * i + 1] = s;
            }
            _audioSamplesPlayed += frames;
            // Unlike Unity, which calls OnAudioFilterRead on its audio thread with the mixed
            // output of the scene's sources in buffers sized by its DSP settings, this stub calls
            // it on the frame step with a synthetic tone. The buffer holds round(48000 × dt)
            // stereo frames, 667 at 1/72 s.
            foreach (MonoBehaviour mb in listener.gameObject.GetComponents<MonoBehaviour>())
            {
                MethodInfo filter = mb.GetType().GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (mb.enabled && filter != null) filter.Invoke(mb, new object[] { _audioBuffer, 2 });
            }
        }

        // ── Menu ─────────────────────────────────────────────────────────

        private static IEnumerable<Page> SubPages(Page page) =>
            page.Elements.OfType<PageLinkElement>().Select(l => l.LinkedPage);

        private static Page FindPage(string name)
        {
            var queue = new Queue<Page>(SubPages(Page.Root));
            while (queue.Count > 0)
            {
                Page p = queue.Dequeue();
                if (p.Name == name) return p;
                foreach (Page sub in SubPages(p)) queue.Enqueue(sub);
            }
            throw new ArgumentException("no menu page named " + name);
        }

        private static Element FindElement(string pageAndElement)
        {
            int split = pageAndElement.IndexOf(" > ", StringComparison.Ordinal);
            if (split < 0) throw new ArgumentException("expected <Page> > <Element>");
            string name = pageAndElement.Substring(split + 3).Trim();
            return FindPage(pageAndElement.Substring(0, split).Trim()).Elements.FirstOrDefault(e => e.ElementName == name)
                ?? throw new ArgumentException("no menu element named " + name);
        }

        private static void PrintMenu()
        {
            if (!SubPages(Page.Root).Any()) Console.WriteLine("[menu] (empty)");
            foreach (Page p in SubPages(Page.Root)) PrintPage(p);
        }

        private static void PrintPage(Page page)
        {
            Console.WriteLine($"[menu] {page.Name}");
            foreach (Element e in page.Elements)
            {
                string text = e switch
                {
                    PageLinkElement _ => "> " + e.ElementName,
                    FunctionElement _ => "* " + e.ElementName,
                    BoolElement b => $"{e.ElementName} = {b.Value}",
                    IntElement i => $"{e.ElementName} = {i.Value} [{i.MinValue}..{i.MaxValue} step {i.Increment}]",
                    FloatElement f => $"{e.ElementName} = {Fmt(f.Value)} [{Fmt(f.MinValue)}..{Fmt(f.MaxValue)} step {Fmt(f.Increment)}]",
                    EnumElement en => $"{e.ElementName} = {en.Value} ({string.Join("|", Enum.GetNames(en.Value.GetType()))})",
                    _ => e.ElementName
                };
                Console.WriteLine("    " + text);
            }
            foreach (Page sub in SubPages(page)) PrintPage(sub);
        }

        private static void Press(string arg)
        {
            Element e = FindElement(arg);
            if (e is FunctionElement f) f.Callback?.Invoke();
            else if (e is PageLinkElement link) PrintPage(link.LinkedPage);
            else Console.WriteLine("[host] not a button: " + e.ElementName);
        }

        private static void Set(string arg)
        {
            int eq = arg.LastIndexOf(" = ", StringComparison.Ordinal);
            if (eq < 0) throw new ArgumentException("expected <Page> > <Element> = <value>");
            Element e = FindElement(arg.Substring(0, eq));
            string value = arg.Substring(eq + 3).Trim();
            switch (e)
            {
                case BoolElement b:
                    b.Value = value is "on" or "1" || (value is not "off" and not "0" && bool.Parse(value));
                    b.Callback?.Invoke(b.Value);
                    break;
                case IntElement i:
                    i.Value = int.Parse(value, Inv);
                    i.Callback?.Invoke(i.Value);
                    break;
                case FloatElement f:
                    f.Value = float.Parse(value, Inv);
                    f.Callback?.Invoke(f.Value);
                    break;
                case EnumElement en:
                    en.Value = (Enum)Enum.Parse(en.Value.GetType(), value, true);
                    en.Callback?.Invoke(en.Value);
                    break;
                default:
                    Console.WriteLine("[host] not a value element: " + e.ElementName);
                    break;
            }
        }

        // ── Level ────────────────────────────────────────────────────────

        /// <summary>Builds the player rig and the level, then raises BoneLib's level-loaded hook.</summary>
        public void Load(string levelName)
        {
            if (LevelLoaded) Unload();
            BuildPlayerRig();
            BuildLevel();
            LevelLoaded = true;
            Console.WriteLine($"[host] level '{levelName}' loaded");
            Hooking.HostRaiseLevelLoaded(new LevelInfo(levelName, "Host.Level." + levelName.Replace(" ", "")));
        }

        /// <summary>Raises the level-unloaded hook, then the scene goes: every root object not marked DontSave.</summary>
        public void Unload()
        {
            if (!LevelLoaded) { Console.WriteLine("[host] no level loaded"); return; }
            Hooking.HostRaiseLevelUnloaded();
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
                if (go != null && go.transform.parent == null && (go.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
                    Object.Destroy(go);
            ClearPlayer();
            LevelLoaded = false;
            Console.WriteLine("[host] level unloaded");
        }

        private void ClearPlayer()
        {
            Player.RigManager = null;
            Player.PhysicsRig = null;
            Player.Head = null;
            Player.LeftHand = Player.RightHand = null;
            Player.LeftController = Player.RightController = null;
            Player.UIRig = null;
            Rig = null; HeadCamera = null; LeftHand = RightHand = null; LeftController = RightController = null;
            LeftIndexTip = RightIndexTip = null; Pistol = null;
        }

        private static GameObject Node(string name, Transform parent, Vector3 localPos)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go;
        }

        private static Material Mat(string name, Color color)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            m.SetColor("_BaseColor", color);
            return m;
        }

        private static Material Emissive(string name, Color emission)
        {
            Material m = Mat(name, Color.white);
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emission);
            return m;
        }

        private MeshRenderer Box(GameObject go, Vector3 scale, Material mat)
        {
            _cube ??= MakeCube();
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = _cube;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            return r;
        }

        private SkinnedMeshRenderer Skinned(string name, Transform parent, Vector3 localPos, Material mat)
        {
            _cube ??= MakeCube();
            SkinnedMeshRenderer r = Node(name, parent, localPos).AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh = _cube;
            r.sharedMaterial = mat;
            return r;
        }

        private static Mesh MakeCube()
        {
            var mesh = new Mesh { name = "HostCube" };
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            mesh.vertices = v;
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            return mesh;
        }

        private void BuildPlayerRig()
        {
            GameObject rigGo = Node("RigManager", null, Vector3.zero);
            Rig = rigGo.AddComponent<RigManager>();

            GameObject avatarGo = Node("Avatar", rigGo.transform, Vector3.zero);
            var avatar = avatarGo.AddComponent<Il2CppSLZ.VRMK.Avatar>();
            avatar.animator = avatarGo.AddComponent<Animator>();
            Material skin = Mat("AvatarSkin", new Color(0.8f, 0.65f, 0.55f));
            Skinned("Body", avatarGo.transform, new Vector3(0f, 1.1f, 0f), skin);
            avatar.headMeshes = new Il2CppReferenceArray<SkinnedMeshRenderer>(new[] { Skinned("HeadMesh", avatarGo.transform, new Vector3(0f, 1.62f, 0f), skin) });
            avatar.hairMeshes = new Il2CppReferenceArray<SkinnedMeshRenderer>(new[] { Skinned("Hair", avatarGo.transform, new Vector3(0f, 1.75f, 0f), Mat("AvatarHair", new Color(0.2f, 0.12f, 0.05f))) });
            Rig.avatar = avatar;

            GameObject physGo = Node("PhysicsRig", rigGo.transform, Vector3.zero);
            PhysicsRig phys = physGo.AddComponent<PhysicsRig>();
            GameObject torsoGo = Node("Torso", physGo.transform, Vector3.zero);
            phys.torso = torsoGo.AddComponent<PhysTorso>();
            phys.torso.rbPelvis = Node("Pelvis", torsoGo.transform, new Vector3(0f, 0.95f, 0f)).AddComponent<Rigidbody>();
            phys.torso.rbChest = Node("Chest", torsoGo.transform, new Vector3(0f, 1.3f, 0f)).AddComponent<Rigidbody>();
            Rig.physicsRig = phys;

            GameObject head = Node("Head", rigGo.transform, new Vector3(0f, 1.65f, 0f));
            head.tag = "MainCamera";
            HeadCamera = head.AddComponent<Camera>();
            head.AddComponent<AudioListener>();

            LeftController = Node("LeftController", rigGo.transform, Vector3.zero).AddComponent<BaseController>();
            RightController = Node("RightController", rigGo.transform, Vector3.zero).AddComponent<BaseController>();
            LeftHand = MakeHand("LeftHand", physGo.transform, -0.22f, LeftController);
            RightHand = MakeHand("RightHand", physGo.transform, 0.22f, RightController);
            phys.leftHand = LeftHand;
            phys.rightHand = RightHand;
            LeftIndexTip = Node("LeftIndexTip", LeftHand.transform, new Vector3(0f, 0f, 0.09f)).transform;
            RightIndexTip = Node("RightIndexTip", RightHand.transform, new Vector3(0f, 0f, 0.09f)).transform;
            avatar.animator.HostSetBone(HumanBodyBones.LeftIndexDistal, LeftIndexTip);
            avatar.animator.HostSetBone(HumanBodyBones.RightIndexDistal, RightIndexTip);

            GameObject uiGo = Node("UIRig", rigGo.transform, Vector3.zero);
            UIRig ui = uiGo.AddComponent<UIRig>();
            ui.popUpMenu = Node("PopUpMenu", uiGo.transform, Vector3.zero).AddComponent<PopUpMenuView>();

            // The pistol is its own object, held by the right hand's grip (KeepPistolInHand).
            GameObject pistolGo = Node("Pistol", null, Vector3.zero);
            Pistol = pistolGo.AddComponent<Gun>();
            pistolGo.AddComponent<Rigidbody>();
            Box(Node("PistolBody", pistolGo.transform, Vector3.zero), new Vector3(0.04f, 0.12f, 0.2f), Mat("PistolMetal", new Color(0.15f, 0.15f, 0.17f)));
            GameObject grip = Node("Grip", pistolGo.transform, new Vector3(0f, -0.04f, -0.03f));
            Pistol.firePointTransform = Node("FirePoint", pistolGo.transform, new Vector3(0f, 0.03f, 0.12f)).transform;
            RightHand.m_CurrentAttachedGO = grip;
            KeepPistolInHand();

            Player.RigManager = Rig;
            Player.PhysicsRig = phys;
            Player.Head = head.transform;
            Player.LeftHand = LeftHand;
            Player.RightHand = RightHand;
            Player.LeftController = LeftController;
            Player.RightController = RightController;
            Player.UIRig = ui;
        }

        private static Hand MakeHand(string name, Transform parent, float x, BaseController controller)
        {
            Hand hand = Node(name, parent, new Vector3(x, 1.1f, 0.35f)).AddComponent<Hand>();
            hand.Controller = controller;
            return hand;
        }

        private void BuildLevel()
        {
            GameObject floor = Node("Floor", null, new Vector3(0f, -0.1f, 0f));
            Box(floor, new Vector3(20f, 0.2f, 20f), Mat("FloorConcrete", new Color(0.5f, 0.5f, 0.5f)));
            floor.AddComponent<BoxCollider>();

            GameObject wall = Node("WallNorth", null, new Vector3(0f, 2f, 6f));
            Box(wall, new Vector3(20f, 4f, 0.2f), Mat("WallPlaster", new Color(0.7f, 0.7f, 0.68f)));
            wall.AddComponent<BoxCollider>();

            Box(Node("CeilingLamp", null, new Vector3(0f, 3.2f, 2f)), new Vector3(0.6f, 0.08f, 0.6f), Emissive("CeilingLampEmissive", new Color(2f, 1.9f, 1.7f)));
            Box(Node("NeonSign", null, new Vector3(-2f, 2.2f, 5.85f)), new Vector3(1.5f, 0.4f, 0.05f), Emissive("NeonSignPink", new Color(2.5f, 0.4f, 1.6f)));

            GameObject sunGo = Node("Sun", null, new Vector3(0f, 10f, 0f));
            sunGo.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            Light sun = sunGo.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.2f;
            sun.color = new Color(1f, 0.96f, 0.9f);
            RenderSettings.sun = sun;
            // The level's own lighting settings; the start scene keeps 1.
            RenderSettings.reflectionIntensity = 0.5f;

            Node("ReflectionProbe", null, new Vector3(0f, 1.5f, 2f)).AddComponent<ReflectionProbe>();

            // Ambient light bright from above.
            var sh = new SphericalHarmonicsL2();
            sh.AddAmbientLight(new Color(0.25f, 0.25f, 0.28f));
            sh.AddDirectionalLight(Vector3.up, new Color(0.9f, 0.9f, 0.95f), 1f);
            RenderSettings.ambientProbe = sh;

            GameObject npc = Node("Npc", null, new Vector3(1.5f, 0f, 3f));
            npc.AddComponent<AIBrain>();
            npc.AddComponent<Rigidbody>();
            Skinned("NpcBody", npc.transform, new Vector3(0f, 0.9f, 0f), Mat("NpcSkin", new Color(0.4f, 0.5f, 0.3f)));

            GameObject crate = Node("Crate", null, new Vector3(-1f, 0.25f, 2f));
            Box(crate, new Vector3(0.5f, 0.5f, 0.5f), Mat("CrateWood", new Color(0.55f, 0.4f, 0.25f)));
            crate.AddComponent<BoxCollider>();
            crate.AddComponent<Rigidbody>();

            var forward = new UniversalRenderer();
            var asset = new UniversalRenderPipelineAsset { name = "HostURPAsset" };
            asset.HostRenderers.Add(forward);
            GraphicsSettings.renderPipelineAsset = asset;
            HeadCamera.gameObject.AddComponent<UniversalAdditionalCameraData>().scriptableRenderer = forward;
        }

        // ── Inspection ───────────────────────────────────────────────────

        private static string Fmt(object v) => v switch
        {
            null => "null",
            float f => f.ToString("0.###", Inv),
            double d => d.ToString("0.###", Inv),
            Vector3 p => $"({Fmt(p.x)}, {Fmt(p.y)}, {Fmt(p.z)})",
            Vector4 p => $"({Fmt(p.x)}, {Fmt(p.y)}, {Fmt(p.z)}, {Fmt(p.w)})",
            Color c => $"RGBA({Fmt(c.r)}, {Fmt(c.g)}, {Fmt(c.b)}, {Fmt(c.a)})",
            Component c => c == null ? "null" : c.gameObject.name,
            Object o => o == null ? "null" : o.name,
            SphericalHarmonicsL2 sh => $"up {Fmt(Probe(sh, Vector3.up))} down {Fmt(Probe(sh, Vector3.down))}",
            string s => s,
            System.Collections.IEnumerable list => "[" + string.Join(", ", list.Cast<object>().Select(Fmt)) + "]",
            IFormattable x => x.ToString(null, Inv),
            _ => v.ToString()
        };

        private static Color Probe(SphericalHarmonicsL2 sh, Vector3 dir)
        {
            var result = new Il2CppStructArray<Color>(1);
            sh.Evaluate(new Il2CppStructArray<Vector3>(new[] { dir }), result);
            return result[0];
        }

        /// <summary>Objects in hierarchy order (only those whose name starts with the prefix) with their light, renderer and camera state.</summary>
        private static void Dump(string prefix)
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>().Where(g => g.transform.parent == null).OrderBy(g => g.GetInstanceID()))
                DumpTree(go.transform, prefix, 0);
        }

        private static void DumpTree(Transform t, string prefix, int depth)
        {
            GameObject go = t.gameObject;
            if (go.name.StartsWith(prefix, StringComparison.Ordinal))
            {
                string pad = new string(' ', prefix == "" ? depth * 2 : 0);
                Console.WriteLine($"{pad}{go.name} active={go.activeInHierarchy} pos={Fmt(t.position)}");
                Light l = go.GetComponent<Light>();
                if (l != null)
                    Console.WriteLine($"{pad}  light {l.type} enabled={l.enabled} intensity={Fmt(l.intensity)} range={Fmt(l.range)} spot={Fmt(l.spotAngle)} color={Fmt(l.color)} shadows={l.shadows}");
                foreach (Renderer r in go.GetComponents<Renderer>())
                    Console.WriteLine($"{pad}  {r.GetType().Name} enabled={r.enabled} materials={Fmt(r.sharedMaterials)} shadowCasting={r.shadowCastingMode}");
                Camera c = go.GetComponent<Camera>();
                if (c != null)
                    Console.WriteLine($"{pad}  camera enabled={c.enabled} fov={Fmt(c.fieldOfView)} target={Fmt(c.targetTexture)} cullingMask={c.cullingMask} background={Fmt(c.backgroundColor)}");
            }
            for (int i = 0; i < t.childCount; i++) DumpTree(t.GetChild(i), prefix, depth + 1);
        }

        private static void PrintMaterial(string name)
        {
            Material m = Object.FindObjectsOfType<Material>().FirstOrDefault(x => x.name == name);
            if (m == null) { Console.WriteLine("[host] no material named " + name); return; }
            Console.WriteLine($"material {m.name} shader={Fmt(m.shader)} renderQueue={m.renderQueue}");
            foreach (var p in m.Floats) Console.WriteLine($"  float {Shader.HostPropertyName(p.Key)} = {Fmt(p.Value)}");
            foreach (var p in m.Vectors) Console.WriteLine($"  vector {Shader.HostPropertyName(p.Key)} = {Fmt(p.Value)}");
            foreach (var p in m.Colors) Console.WriteLine($"  color {Shader.HostPropertyName(p.Key)} = {Fmt(p.Value)}");
            foreach (var p in m.Textures) Console.WriteLine($"  texture {Shader.HostPropertyName(p.Key)} = {Fmt(p.Value)}");
            Console.WriteLine($"  keywords {Fmt(m.shaderKeywords)}");
        }

        /// <summary>Every public setting of the URP asset, its renderers, the final blit pass and RenderSettings.</summary>
        private static void PrintPipeline()
        {
            var asset = GraphicsSettings.renderPipelineAsset as UniversalRenderPipelineAsset;
            if (asset == null) Console.WriteLine("[host] no URP asset (load a level)");
            else
            {
                PrintProperties("urp", asset);
                foreach (ScriptableRenderer r in asset.HostRenderers)
                {
                    PrintProperties("urp.renderer " + r.GetType().Name, r);
                    if (r is UniversalRenderer u) PrintProperties("urp.renderer UniversalRenderer.m_FinalBlitPass", u.m_FinalBlitPass);
                    foreach (ScriptableRendererFeature f in r.rendererFeatures) Console.WriteLine($"urp.renderer feature {f.name} active={f.isActive}");
                }
            }
            foreach (PropertyInfo p in typeof(RenderSettings).GetProperties(BindingFlags.Public | BindingFlags.Static))
                Console.WriteLine($"RenderSettings.{p.Name} = {Fmt(p.GetValue(null))}");
        }

        private static void PrintProperties(string label, object o)
        {
            foreach (PropertyInfo p in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (p.GetIndexParameters().Length == 0) Console.WriteLine($"{label}.{p.Name} = {Fmt(p.GetValue(o))}");
        }
    }
}
