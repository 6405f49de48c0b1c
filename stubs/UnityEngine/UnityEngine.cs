// Stand-in for the Unity engine (UnityEngine.dll), which can't be had here: only the members that the plug-in and the
// game stand-in use. Engine plays the part of Unity's player loop: AddComponent runs Awake, Destroy runs OnDestroy,
// Engine.Frame runs Start, Update and LateUpdate of live behaviours and moves Time on, SceneManager.LoadScene raises
// activeSceneChanged, and Instantiate copies an object with its components and children.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Differs from Unity in that objects have no active state, rotation or deferred work:
    /// destruction, OnDestroy and scene loads happen at the call instead of at the end of the
    /// frame.
    /// </summary>
    public class Object
    {
        public string name;
        internal bool destroyed;
        /// <summary>An object is true while it exists and has not been destroyed.</summary>
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        internal Object Clone() => (Object)MemberwiseClone();

        /// <summary>Copies the object's GameObject with its components and children; references inside the copy point at the copy.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var copy = Engine.Copy(original as GameObject ?? ((Component)(Object)original).gameObject, null, map);
            // The rotation argument is ignored here, while Unity gives the copy that rotation.
            copy.transform.position = position;
            foreach (var component in map.Values.OfType<Component>().ToArray()) Engine.Remap(component, map);
            foreach (var behaviour in map.Values.OfType<MonoBehaviour>().ToArray()) Engine.Send(behaviour, "Awake");
            return (T)map[original];
        }
        /// <summary>
        /// Destruction and OnDestroy happen at once here, while Unity delays them until the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject g)
            {
                foreach (var child in g.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in g.components.AsEnumerable().Reverse().ToArray()) Destroy(c);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour b) Engine.Send(b, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }
        public static T FindObjectOfType<T>() where T : Object => Engine.Scene().SelectMany(g => g.components).OfType<T>().FirstOrDefault();
        /// <summary>Keeps the object's root when another scene is loaded.</summary>
        public static void DontDestroyOnLoad(Object target) => (target as GameObject ?? ((Component)target).gameObject).Root.kept = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset, kept;
        public string tag = "Untagged";
        public Transform transform { get; }
        public GameObject(string name = null) { this.name = name; transform = AddComponent<Transform>(); Engine.Objects.Add(this); }
        internal GameObject Root => transform.parent ? transform.parent.gameObject.Root : this;
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this; components.Add(c);
            if (c is MonoBehaviour b && !Root.asset) Engine.Send(b, "Awake");
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// includeInactive is ignored here and in GetComponentsInChildren, while Unity uses it to
        /// decide whether inactive objects are searched.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t; t = t.parent) if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        public bool CompareTag(string tag) => this.tag == tag;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
    }
    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && this;
    }
    public class MonoBehaviour : Behaviour { internal bool started; }
    public class Collider : Component { }
    public class SphereCollider : Collider { public float radius; }

    public sealed class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition, localScale = new Vector3(1, 1, 1);
        public Transform parent
        {
            get => parentTransform;
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }
        public Vector3 position
        {
            // World position here is only the parent's position plus the local offset, while Unity
            // also applies the parents' rotation and scale.
            get => parent ? parent.position + localPosition : localPosition;
            set => localPosition = parent ? value - parent.position : value;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }
    /// <summary>
    /// identity is the all-zero quaternion here, while Unity's identity has w = 1.
    /// </summary>
    public struct Quaternion { public static Quaternion identity => default; }
    public enum KeyCode { F10 }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Min(max, Math.Max(min, value));
        public static int Clamp(int value, int min, int max) => Math.Min(max, Math.Max(min, value));
    }
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float timeScale { get; set; } = 1;
    }
    public static class Random
    {
        static readonly System.Random source = new System.Random();
        /// <summary>
        /// NextDouble never reaches 1 here, while Unity's Random.value can return 1.
        /// </summary>
        public static float value => (float)source.NextDouble();
        /// <summary>A whole number from min up to, but not including, max.</summary>
        public static int Range(int min, int max) => source.Next(min, max);
    }

    /// <summary>The host's side of the engine: frames, prefabs and quitting.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static IEnumerable<GameObject> Scene() => Objects.Where(g => g && !g.Root.asset);

        /// <summary>Runs one frame of the given real seconds: Start once, then Update, then LateUpdate of every live, enabled behaviour.</summary>
        public static void Frame(float seconds)
        {
            Time.deltaTime = seconds * Time.timeScale; Time.time += Time.deltaTime; Time.unscaledTime += seconds;
            var live = Scene().SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();
            foreach (var b in live) if (b.isActiveAndEnabled && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in live) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var b in live) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            Objects.RemoveAll(g => !g);
        }
        /// <summary>A prefab: an object outside the scene that gets no messages and is only copied by Instantiate.</summary>
        public static GameObject Prefab(string name) => new GameObject(name) { asset = true };
        /// <summary>Destroys every object, as quitting the game does.</summary>
        public static void Clear() { foreach (var g in Objects.ToArray()) Object.Destroy(g); Objects.Clear(); }

        internal static void Send(MonoBehaviour b, string message)
            => b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
        internal static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { tag = source.tag };
            map[source] = copy; map[source.transform] = copy.transform;
            copy.transform.parent = parent; copy.transform.localPosition = source.transform.localPosition; copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components.Where(c => !(c is Transform)))
            {
                var k = (Component)c.Clone(); if (k is MonoBehaviour b) b.started = false;
                copy.components.Add(k); map[c] = k;
            }
            foreach (var child in source.transform.children.ToArray()) Copy(child.gameObject, copy.transform, map);
            return copy;
        }
        internal static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (var t = component.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(component) is Object o && map.TryGetValue(o, out var copy)) f.SetValue(component, copy);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } }
    public static class SceneManager
    {
        static Scene active = new Scene { name = "" };
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;
        /// <summary>Destroys the scene's objects but those kept by DontDestroyOnLoad, and makes the named scene the active one.</summary>
        public static void LoadScene(string sceneName)
        {
            // The scene changes within this call here, while Unity's LoadScene completes in the
            // next frame.
            foreach (var g in Engine.Scene().Where(g => !g.Root.kept).ToArray()) Object.Destroy(g);
            var old = active; active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(old, active);
        }
    }
}
