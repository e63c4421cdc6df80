// Stand-in for Unity (UnityEngine), written from the plug-in's calls: game time, live components,
// GameObject, Transform and Vector3. Not Unity itself; the host program plays the engine's part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    // Game seconds; the host advances it each frame, tests may set it.
    public static class Time
    {
        public static float time;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class Object
    {
        private static readonly List<Object> s_live = new List<Object>();

        // Every live component of type T.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            lock (s_live) return s_live.OfType<T>().ToArray();
        }

        internal static void Track(Object o)
        {
            lock (s_live) s_live.Add(o);
        }
    }

    public class GameObject : Object
    {
        public string name;
        public Transform transform = new Transform();
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name) { this.name = name; }

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Creates the component on this object and calls its Awake, as the engine does.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            Track(c);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
    }
}
