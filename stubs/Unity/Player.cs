// Stand-in for the Unity player loop: loads a scene that the host builds, runs frames (messages
// called by name, coroutines, pointer enter/exit, Destroy at the end of the frame) and takes the
// mouse and keys for the next frame from the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object wait;
        internal float resumeAt;
        internal int frame;
        internal bool done;
    }

    public static class Player
    {
        static readonly List<GameObject> scene = new List<GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static HashSet<IPointerEnterHandler> hovered = new HashSet<IPointerEnterHandler>();
        static bool loading;
        static int frame;
        internal static float time;
        internal static float deltaTime;
        internal static Vector3 mouse;
        internal static readonly HashSet<int> mouseDown = new HashSet<int>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        // Replaces the scene with the one that build makes: every field is wired before any Awake.
        public static void LoadScene(Action build)
        {
            scene.ToList().ForEach(Destroy);
            FlushDestroyed();
            coroutines.Clear();
            hovered.Clear();
            time = 0;
            loading = true;
            try { build(); }
            finally { loading = false; }
            foreach (GameObject root in scene.Where(go => go.transform.parent == null).ToList())
                Awaken(root);
        }

        // Keeps a prefab out of the scene; Instantiate clones it in.
        public static void MakeAsset(GameObject prefab)
        {
            foreach (GameObject go in Tree(prefab))
            {
                go.inScene = false;
                scene.Remove(go);
            }
        }

        public static void MoveMouse(Vector2 position) => mouse = position;

        /// <summary>
        /// Only marks the button for Input.GetMouseButtonDown during the next Frame. Unlike Unity's
        /// event system, no press here sends OnPointerClick to any handler, so a Button's click
        /// must be called directly.
        /// </summary>
        public static void PressMouse(int button) => mouseDown.Add(button);

        public static void PressKey(KeyCode key) => keysDown.Add(key);

        // One frame: pointer events, Start, Update, coroutines, LateUpdate, then pending Destroys.
        public static void Frame(float seconds)
        {
            frame++;
            time += seconds;
            deltaTime = seconds;
            PointerEvents();
            foreach (MonoBehaviour b in Running().Where(b => !b.started))
            {
                b.started = true;
                Send(b, "Start");
            }
            foreach (MonoBehaviour b in Running().Where(b => b.started))
                Send(b, "Update");
            RunCoroutines();
            foreach (MonoBehaviour b in Running().Where(b => b.started))
                Send(b, "LateUpdate");
            FlushDestroyed();
            mouseDown.Clear();
            keysDown.Clear();
        }

        internal static IEnumerable<GameObject> Live() => scene.Where(go => go.activeInHierarchy).ToList();

        static IEnumerable<MonoBehaviour> Running() =>
            Live().SelectMany(go => go.components.OfType<MonoBehaviour>()).Where(b => b.enabled && b.awoken).ToList();

        static IEnumerable<GameObject> Tree(GameObject root) =>
            new[] { root }.Concat(root.transform.Cast<Transform>().SelectMany(t => Tree(t.gameObject)));

        internal static void Add(GameObject root)
        {
            foreach (GameObject go in Tree(root))
            {
                go.inScene = true;
                scene.Add(go);
            }
            Awaken(root);
        }

        internal static void Awaken(GameObject root)
        {
            if (loading || !root.activeInHierarchy) return;
            foreach (GameObject go in Tree(root).Where(go => go.activeInHierarchy))
            {
                foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToList())
                {
                    b.awoken = true;
                    // Only Awake is sent here. Unlike Unity, this stub never sends OnEnable after
                    // Awake, nor OnDisable when an object is turned off or destroyed.
                    Send(b, "Awake");
                }
            }
        }

        // Unity calls these messages by name, private or not; an exception is logged and play goes on.
        static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method != null)
                Safely(() => method.Invoke(b, null));
        }

        static void Safely(Action action)
        {
            try { action(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            c.frame = frame;
            try
            {
                if (!c.routine.MoveNext())
                {
                    c.done = true;
                    return;
                }
                c.wait = c.routine.Current;
                c.resumeAt = c.wait is WaitForSeconds w ? time + w.seconds : 0;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                c.done = true;
            }
        }

        // A coroutine resumes in a later frame than it yielded, once what it waits for is over.
        static void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToList())
            {
                if (c.done || c.frame == frame) continue;
                if (!c.owner || !c.owner.gameObject.activeInHierarchy)
                    c.done = true;
                else if (c.wait is Coroutine inner ? inner.done : time >= c.resumeAt)
                    Step(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // The event system's part: enter and exit for handlers whose rect holds the mouse.
        static void PointerEvents()
        {
            // Unlike Unity, whose event system raycasts only Graphics with raycastTarget set and
            // lets the topmost hit cover those beneath, this stub gives enter to every handler on
            // any live object whose rect holds the mouse, even if it is covered.
            var now = new HashSet<IPointerEnterHandler>(Live()
                .Where(go => go.transform is RectTransform rt && RectTransformUtility.RectangleContainsScreenPoint(rt, mouse, null) && !CanvasGroup.OffAbove(go.transform, g => g.blocksRaycasts))
                .SelectMany(go => go.components.OfType<IPointerEnterHandler>()));
            foreach (IPointerExitHandler h in hovered.Where(h => !now.Contains(h)).OfType<IPointerExitHandler>())
                Safely(() => h.OnPointerExit(new PointerEventData()));
            foreach (IPointerEnterHandler h in now.Where(h => !hovered.Contains(h)))
                Safely(() => h.OnPointerEnter(new PointerEventData()));
            hovered = now;
        }

        internal static void Destroy(Object obj)
        {
            if (obj) doomed.Add(obj);
        }

        static void FlushDestroyed()
        {
            while (doomed.Count > 0)
            {
                List<Object> batch = doomed.ToList();
                doomed.Clear();
                foreach (Object obj in batch.Where(o => o))
                {
                    if (obj is GameObject root)
                    {
                        List<GameObject> tree = Tree(root).ToList();
                        root.transform.SetParent(null);
                        foreach (GameObject go in tree)
                        {
                            go.components.ForEach(Kill);
                            go.destroyed = true;
                            scene.Remove(go);
                        }
                    }
                    else
                    {
                        Kill((Component)obj);
                        ((Component)obj).gameObject.components.Remove((Component)obj);
                    }
                }
            }
        }

        static void Kill(Component c)
        {
            if (c is MonoBehaviour b && b.awoken)
                Send(b, "OnDestroy");
            c.destroyed = true;
        }
    }
}
