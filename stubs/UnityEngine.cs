// Stand-in for the Unity engine (UnityEngine): objects, components and the input and time state
// that the plug-in reads. The host (examples/Host or a test) sets what the engine would set each frame.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastInstanceId;
        private readonly int instanceId = ++lastInstanceId;

        public int GetInstanceID() => instanceId;
    }

    public class GameObject : Object
    {
        internal readonly List<GameObject> children = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private readonly GameObject parent;

        public GameObject(string name, GameObject parent = null)
        {
            this.name = name;
            this.parent = parent;
            parent?.children.Add(this);
        }

        public string name { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (parent == null || parent.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Attaches a new component and, as Unity does, calls its Awake.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            // Awake runs here even when the object is inactive; Unity defers Awake of a component
            // added to an inactive object until the object is activated.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(gameObject, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject obj, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !obj.activeInHierarchy) return;
            found.AddRange(obj.components.OfType<T>());
            foreach (var child in obj.children)
            {
                Collect(child, includeInactive, found);
            }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class RectTransform : Component
    {
    }

    public enum IMECompositionMode
    {
        Auto,
        On,
        Off
    }

    public static class Input
    {
        public static IMECompositionMode imeCompositionMode { get; set; } = IMECompositionMode.Auto;

        /// <summary>What was typed this frame; set by the host.</summary>
        public static string inputString { get; set; } = "";
    }

    public static class Time
    {
        /// <summary>Seconds since the start; set by the host each frame.</summary>
        public static float unscaledTime { get; set; }
    }
}
