// Stand-in for the Unity engine and Netcode: a small scene graph with only what the plug-in and the host's part call.
// No rendering, physics or frame loop: the host's part sends the frame's Update itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        public virtual string name { get; set; }
        public int GetInstanceID() { return id; }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            for (var index = 0; index < SceneManager.sceneCount; index++)
                foreach (var root in SceneManager.GetSceneAt(index).GetRootGameObjects())
                    found.AddRange(root.GetComponentsInChildren<T>(findObjectsInactive == FindObjectsInactive.Include));
            return sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.GetInstanceID()).ToArray() : found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        internal SceneData home;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            home = SceneManager.active;
            if (home != null) home.roots.Add(this);
        }
        public Transform transform { get; }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public Scene scene { get { return transform.parent == null ? new Scene(home) : transform.parent.gameObject.scene; } }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake is called; OnEnable and Start never run in this stub, unlike Unity.
            if (activeInHierarchy) component.Wake();
            return component;
        }
        /// <summary>As in Unity, the components that become active for the first time wake.</summary>
        public void SetActive(bool value)
        {
            active = value;
            foreach (var component in GetComponentsInChildren<Component>(false)) component.Wake();
        }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInParent<T>()
        {
            var found = GetComponent<T>();
            return found != null || transform.parent == null ? found : transform.parent.gameObject.GetComponentInParent<T>();
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
        /// <summary>Calls the method of that name, public or not, on each component of this object that has one.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray())
            {
                // A component with no such method is skipped silently, and inactive objects still
                // get the call, unlike Unity, which sends no messages to inactive objects and by
                // default logs an error when nothing receives one.
                var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method != null) method.Invoke(component, null);
            }
        }
    }

    public class Component : Object
    {
        bool awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        internal void Wake()
        {
            if (awake) return;
            awake = true;
            var method = GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(this, null);
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public void SetParent(Transform value)
        {
            var scene = gameObject.scene.data;
            if (parent != null) parent.children.Remove(this); else if (scene != null) scene.roots.Remove(gameObject);
            parent = value;
            gameObject.home = value == null ? scene : null;
            if (value != null) value.children.Add(this); else if (scene != null) scene.roots.Add(gameObject);
        }
        /// <summary>A direct child by name.</summary>
        public Transform Find(string n) { return children.FirstOrDefault(child => child.name == n); }
        public int GetSiblingIndex() { return parent != null ? parent.children.IndexOf(this) : gameObject.scene.IsValid() ? gameObject.scene.data.roots.IndexOf(gameObject) : 0; }
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }
    public class Collider : Component { public bool enabled { get; set; } = true; }
    public class BoxCollider : Collider { }

    public static class Time
    {
        /// <summary>
        /// The time moves within a frame here, unlike Unity, whose value holds for the whole frame.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>Real seconds since start.</summary>
        public static float unscaledTime { get { return (float)clock.Elapsed.TotalSeconds; } }
    }
}

namespace UnityEngine.SceneManagement
{
    sealed class SceneData
    {
        internal string name;
        internal int handle;
        internal bool loaded = true;
        internal readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public bool IsValid() { return data != null; }
        public bool isLoaded { get { return data != null && data.loaded; } }
        public int handle { get { return data == null ? 0 : data.handle; } }
        public string name { get { return data == null ? null : data.name; } }
        public GameObject[] GetRootGameObjects() { return data == null ? new GameObject[0] : data.roots.ToArray(); }
    }

    public static class SceneManager
    {
        static readonly List<SceneData> loaded = new List<SceneData>();
        static int lastHandle;
        internal static SceneData active;

        public static int sceneCount { get { return loaded.Count; } }
        public static Scene GetSceneAt(int index) { return new Scene(loaded[index]); }
        public static Scene CreateScene(string sceneName)
        {
            var data = new SceneData { name = sceneName, handle = ++lastHandle };
            loaded.Add(data);
            return new Scene(data);
        }
        /// <summary>
        /// The stub makes even an unloaded or invalid scene active and only returns false, where
        /// Unity leaves the active scene unchanged.
        /// </summary>
        public static bool SetActiveScene(Scene scene) { active = scene.data; return scene.isLoaded; }
        /// <summary>Unloads at once; the host's part calls it to start afresh.</summary>
        public static void UnloadSceneAsync(Scene scene)
        {
            // Any scene can be unloaded here, down to none, unlike Unity, which refuses to unload
            // the last loaded scene.
            scene.data.loaded = false;
            loaded.Remove(scene.data);
            if (active == scene.data) active = null;
        }
    }
}

namespace Unity.Netcode
{
    public class NetworkObject : UnityEngine.MonoBehaviour
    {
        static ulong lastId;
        public bool IsSpawned { get; private set; }
        public ulong NetworkObjectId { get; private set; }
        /// <summary>
        /// Spawns with no network manager or server, unlike Netcode, which throws when not
        /// listening as a server.
        /// </summary>
        public void Spawn() { NetworkObjectId = ++lastId; IsSpawned = true; }
    }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool IsSpawned { get { var owner = GetComponentInParent<NetworkObject>(); return owner != null && owner.IsSpawned; } }
    }
}
