// Stand-in for the Unity engine (UnityEngine), not the engine: objects and components, a frame
// loop that calls Awake, Update and OnDestroy by name, vectors and the clock the plug-in reads.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int _lastId;
        // Objects built directly stand for assets the game loads (positive ids); Instantiate
        // makes runtime copies with negative ids, as in Unity.
        int _id = Interlocked.Increment(ref _lastId);
        bool _destroyed;
        string _name;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        // A destroyed object equals null.
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Unity's Equals treats a destroyed object as equal to null, but here Equals is plain
        /// reference equality.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;

        internal Object RuntimeCopy()
        {
            Object copy = this is GameObject go ? new GameObject(go.name + "(Clone)") : (Object)MemberwiseClone();
            copy._id = -Interlocked.Increment(ref _lastId);
            return copy;
        }

        public static GameObject Instantiate(GameObject original) => original.Clone();

        /// <summary>
        /// Destroy takes effect at once here, while Unity defers it to the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go) foreach (Component c in go.Components.ToArray()) Destroy(c);
            if (o is Component comp) comp.gameObject.Components.Remove(comp);
            if (o is MonoBehaviour b) MonoBehaviour.Stop(b);
            o._destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour b) MonoBehaviour.Start(b);
            return c;
        }

        internal GameObject Clone()
        {
            GameObject copy = (GameObject)RuntimeCopy();
            copy.transform.position = transform.position;
            foreach (Component c in Components)
            {
                if (c is Transform) continue;
                // Components are copied shallowly, so their list and array fields stay shared with
                // the original, while Unity's Instantiate gives the copy its own serialized data.
                Component k = (Component)c.RuntimeCopy();
                k.gameObject = copy;
                copy.Components.Add(k);
            }
            foreach (MonoBehaviour b in copy.Components.OfType<MonoBehaviour>().ToArray()) MonoBehaviour.Start(b);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>No object here has a parent, so only its own object is searched.</summary>
        public T GetComponentInParent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        /// <summary>
        /// Awake runs here, but unlike Unity this stub never calls Start or OnEnable.
        /// </summary>
        internal static void Start(MonoBehaviour b)
        {
            lock (Live) Live.Add(b);
            Call(b, "Awake");
        }

        internal static void Stop(MonoBehaviour b)
        {
            lock (Live) Live.Remove(b);
            Call(b, "OnDestroy");
        }

        /// <summary>One frame of the engine's loop: Update on every live behaviour.</summary>
        public static void RunFrame()
        {
            MonoBehaviour[] now;
            lock (Live) now = Live.ToArray();
            // Unity calls Update only on enabled behaviours, but this stub has no enabled flag, so
            // every live one gets it.
            foreach (MonoBehaviour b in now) if (b) Call(b, "Update");
        }

        // Like Unity, a message method may be private, and an exception in it is logged, not thrown.
        static void Call(MonoBehaviour b, string method)
        {
            try { b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Round(float f) => (float)Math.Round(f);
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Real seconds since the engine started.</summary>
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
    }

    public sealed class AssetBundle : Object
    {
        readonly HashSet<string> _assets;

        public AssetBundle(IEnumerable<string> assetNames) { _assets = new HashSet<string>(assetNames); }

        public bool Contains(string name) => _assets.Contains(name);
    }
}
