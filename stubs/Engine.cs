/*
 * The stand-in engine's own frame loop, which Unity runs inside the player: it keeps every live
 * object and component, sends the behaviours their messages (Awake, Start, FixedUpdate, Update,
 * OnDestroy), moves rigidbodies, resumes coroutines and carries out delayed destroys. Frames are a
 * fixed 0.02 s. Show is where the stand-ins report what the game would show or play.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stubs
{
    public static class Engine
    {
        public const float FrameTime = 0.02f;

        /// <summary>Raised for each line the stand-ins report; without a listener it goes to the console.</summary>
        public static event Action<string> Shown;
        public static event Action FrameEnded;

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Component> components = new List<Component>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object target, float due)> delayed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static int frameCount;

        public static IReadOnlyList<GameObject> Objects => objects;

        public static void Show(string line)
        {
            if (Shown != null) Shown(line);
            else Console.WriteLine(line);
        }

        /// <summary>Runs the game for the given seconds, one frame at a time.</summary>
        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameTime);
            for (int i = 0; i < frames; i++) Frame();
        }

        public static void Frame()
        {
            PhotonNetwork.BeforeFrame();
            Advance();
            PhotonNetwork.FrameStarted();
            Play();
        }

        /// <summary>Moves the clock on to the next frame.</summary>
        internal static void Advance()
        {
            frameCount++;
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
        }

        /// <summary>Runs the frame's scripts, physics, coroutines and due destroys.</summary>
        internal static void Play()
        {
            for (int i = 0; i < components.Count; i++)
                if (components[i] is MonoBehaviour b && !b.started && Runs(b))
                {
                    b.started = true;
                    Send(b, "Start");
                }
            // Each frame sends FixedUpdate exactly once, where Unity runs its fixed steps zero or
            // more times a frame. LateUpdate, OnEnable and OnDisable are never sent here, unlike
            // Unity.
            foreach (MonoBehaviour b in Running()) Send(b, "FixedUpdate");
            Physics.Simulate(FrameTime);
            foreach (MonoBehaviour b in Running()) Send(b, "Update");

            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) c.done = true;
                else if (c.waitFrame != frameCount && Time.time >= c.resumeAt) Step(c);
            }
            coroutines.RemoveAll(c => c.done);

            foreach (var entry in delayed.ToArray())
                if (Time.time >= entry.due)
                {
                    delayed.Remove(entry);
                    DestroyNow(entry.target);
                }

            PhotonNetwork.AfterFrame();
            FrameEnded?.Invoke();
        }

        /// <summary>
        /// Loads a new, empty scene: every object not kept by DontDestroyOnLoad goes, and the clock
        /// starts again from 0.
        /// </summary>
        public static void LoadScene()
        {
            foreach (GameObject go in objects.ToArray())
                if (go.transform.parent == null && !go.keepOnLoad) DestroyNow(go);
            delayed.Clear();
            // Unity keeps Time.time running across scene loads, and only Time.timeSinceLevelLoad
            // restarts. This stub sets Time.time back to 0, so a kept coroutine's resumeAt keeps
            // its old value. For example, a wait set at 12 s for 0.5 s has resumeAt 12.5 and now
            // resumes 12.5 s after the load.
            Time.time = 0f;
        }

        internal static IEnumerable<T> Live<T>() where T : Component
        {
            foreach (Component c in components.ToArray())
                if (c is T t && !t.destroyed && t.gameObject.activeInHierarchy) yield return t;
        }

        private static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (Component c in components)
                if (c is MonoBehaviour b && b.started && Runs(b)) list.Add(b);
            return list;
        }

        private static bool Runs(MonoBehaviour b) => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Register(GameObject root)
        {
            var tree = new List<GameObject>();
            Gather(root, tree);
            foreach (GameObject go in tree)
            {
                objects.Add(go);
                foreach (Component c in go.components)
                    if (!(c is Transform)) components.Add(c);
            }
            foreach (GameObject go in tree) Wake(go);
        }

        internal static void Attach(Component component)
        {
            components.Add(component);
            if (component.gameObject.activeInHierarchy) Awake(component);
        }

        internal static void WakeTree(GameObject root)
        {
            var tree = new List<GameObject>();
            Gather(root, tree);
            foreach (GameObject go in tree) Wake(go);
        }

        private static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray()) Awake(c);
        }

        private static void Awake(Component component)
        {
            if (component is MonoBehaviour b && !b.awoken && !b.destroyed)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
        }

        private static void Gather(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.transform.children) Gather(child.gameObject, tree);
        }

        internal static void DestroyLater(Object target, float due) => delayed.Add((target, due));

        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray())
                    if (!(c is Transform)) DestroyNow(c);
                go.transform.SetParent(null, false);
                objects.Remove(go);
                go.transform.destroyed = true;
                go.destroyed = true;
            }
            else if (target is Transform t)
            {
                DestroyNow(t.gameObject);
            }
            else if (target is Component c)
            {
                if (c is MonoBehaviour b && b.awoken) Send(b, "OnDestroy");
                c.gameObject.components.Remove(c);
                components.Remove(c);
                c.destroyed = true;
            }
            else
            {
                target.destroyed = true;
            }
        }

        internal static void Start(Coroutine coroutine)
        {
            coroutines.Add(coroutine);
            Step(coroutine);
        }

        private static void Step(Coroutine c)
        {
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { Show($"exception in a coroutine of {c.owner.GetType().Name}: {e}"); more = false; }
            if (!more)
            {
                c.done = true;
                return;
            }
            c.waitFrame = frameCount;
            // Only WaitForSeconds delays a coroutine here. Any other yielded value, such as a
            // nested IEnumerator, a Coroutine or WaitForFixedUpdate, resumes it on the next frame,
            // whereas Unity waits for a nested routine to finish.
            c.resumeAt = c.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
        }

        private static void Send(MonoBehaviour b, string message)
        {
            if (!messages.TryGetValue((b.GetType(), message), out MethodInfo method))
            {
                for (Type t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[(b.GetType(), message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Show($"exception in {b.GetType().Name}.{message}: {e.InnerException}"); }
        }
    }
}
