// Stand-in for the Unity engine: objects with instance ids and Unity's null rule, GameObjects with
// components and a transform hierarchy, MonoBehaviour messages, Time, Input and a few value types.
// EngineLoop is the host's part of it: it steps frames and presses keys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        readonly int _id = --_nextId;
        internal bool Destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID() => _id;

        // Unity's rule: a destroyed object equals null.
        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) || !Alive(b))
            {
                return !Alive(a) && !Alive(b);
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => Alive(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        public override int GetHashCode() => _id;

        public override string ToString() => name;

        // Unity's rule: Destroy only marks the object; the engine takes it apart after the frame's Update.
        public static void Destroy(Object obj)
        {
            if (Alive(obj))
            {
                EngineLoop.Doomed.Add(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj))
            {
                return;
            }

            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToList())
                {
                    DestroyNow(child.gameObject);
                }

                foreach (var component in go.Components.ToList())
                {
                    DestroyNow(component);
                }

                go.transform.SetParent(null);
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
                if (component is MonoBehaviour behaviour)
                {
                    EngineLoop.Behaviours.Remove(behaviour);
                    EngineLoop.Send(behaviour, "OnDestroy");
                }
            }

            obj.Destroyed = true;
        }

        /// <summary>
        /// Searches only the registered MonoBehaviours, so GameObjects, Transforms and other
        /// components are never found, unlike Unity, which returns any loaded object of the type.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.Behaviours.OfType<T>().Where(Alive).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { name = name };
            transform.Attach(this);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// Never finds the Transform, which is kept out of Components, unlike Unity, where
        /// GetComponent&lt;Transform&gt;() returns it.
        /// </summary>
        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        public T GetComponentInChildren<T>() where T : class =>
            GetComponent<T>() ?? transform.Children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { name = name };
            component.Attach(this);
            if (component is MonoBehaviour behaviour)
            {
                EngineLoop.Behaviours.Add(behaviour);
                // Only Awake is sent; OnEnable is not, unlike Unity, which calls it after Awake on
                // an enabled behaviour.
                EngineLoop.Send(behaviour, "Awake");
            }

            return component;
        }

        // For a loader that knows the type only at run time.
        public Component AddComponent(Type type) =>
            (Component)typeof(GameObject).GetMethod(nameof(AddComponent), Type.EmptyTypes).MakeGenericMethod(type).Invoke(this, null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;

        internal void Attach(GameObject go)
        {
            gameObject = go;
            if (!(this is Transform))
            {
                go.Components.Add(this);
            }
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public bool CompareTag(string value) => gameObject.tag == value;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;

        public Vector3 position { get; set; }
        public Transform parent => _parent;
        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform value)
        {
            _parent?.Children.Remove(this);
            _parent = value;
            value?.Children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }

    public class Collision
    {
        public Transform transform { get; set; }
    }

    /// <summary>The host's side of the engine: steps frames, presses keys, calls the messages.</summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> Doomed = new List<Object>();

        /// <summary>
        /// One frame: Start where due, Update, the objects destroyed since the last frame's Update taken apart,
        /// then OnGUI, whose labels stay readable until the next frame.
        /// </summary>
        public static void Step(float seconds = 1f / 60f)
        {
            Time.time += seconds;
            Time.frameCount++;
            foreach (var behaviour in Behaviours.ToList())
            {
                if (behaviour == null || !behaviour.enabled)
                {
                    continue;
                }

                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    Send(behaviour, "Start");
                }

                if (behaviour != null)
                {
                    Send(behaviour, "Update");
                }
            }

            while (Doomed.Count > 0)
            {
                var doomed = Doomed[0];
                Doomed.RemoveAt(0);
                Object.DestroyNow(doomed);
            }

            GUI.Labels.Clear();
            // OnGUI is sent once per frame here; Unity may call it several times, once for each
            // GUI event.
            foreach (var behaviour in Behaviours.ToList())
            {
                if (behaviour != null && behaviour.enabled)
                {
                    Send(behaviour, "OnGUI");
                }
            }

            Input.Pressed.Clear();
        }

        /// <summary>Steps frames until the given seconds have passed.</summary>
        public static void Run(float seconds, float frame = 0.1f)
        {
            for (var t = 0f; t < seconds - 0.0001f; t += frame)
            {
                Step(frame);
            }
        }

        /// <summary>The key counts as down in the next frame only.</summary>
        public static void Press(KeyCode key) => Input.Pressed.Add(key);

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            for (var type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(behaviour, null);
                    }
                    catch (TargetInvocationException e) when (!(e.InnerException is ExitGUIException))
                    {
                        // As in the engine, an exception in one message is logged and the frame goes on.
                        Console.WriteLine($"[Exception] {behaviour.GetType().Name}.{message}: {e.InnerException}");
                    }
                    catch (TargetInvocationException)
                    {
                    }

                    return;
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        /// <summary>
        /// True only in the frame the key was pressed, like GetKeyDown; in Unity GetKey stays true
        /// while the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => Pressed.Contains(key);
    }

    public enum KeyCode
    {
        None = 0,
        LeftShift = 304,
        LeftControl = 306,
        LeftAlt = 308,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Screen
    {
        /// <summary>
        /// Settable fixed values here; Unity's are read-only and give the real screen size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Quaternion
    {
        /// <summary>
        /// The default value here; in Unity identity has w = 1.
        /// </summary>
        public static Quaternion identity => default;
    }

    /// <summary>Only carried through: the overlay sets it and restores it; nothing is drawn.</summary>
    public struct Matrix4x4
    {
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => default;
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }
}
