// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): only the members that
// ShadowThrottle calls, plus the player loop (StandIn) that the example and the tests drive.
// No renderer, physics or editor.
#pragma warning disable CS0660, CS0661 // == as Unity has it; Equals and GetHashCode stay by reference
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None, Hard, Soft }

    /// <summary>Base of the engine's objects: equal to null once destroyed, yet still usable as a dictionary key.</summary>
    public class Object
    {
        internal bool destroyed;
        private string _name;
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        private static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o)
        {
            if (!Dead(o)) o.OnDestroyed();
        }

        internal virtual void OnDestroyed() => destroyed = true;

        public static void DontDestroyOnLoad(Object o)
        {
            if (o is Component c) o = c.gameObject;
            if (o is GameObject go) go.kept = true;
        }

        /// <summary>Components of type T (subclasses included) on active GameObjects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.All)
                if (go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        internal bool kept;
        private bool _active = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            All.Add(this);
        }

        public bool activeInHierarchy => _active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Activating runs OnEnable on the enabled behaviours that become active.</summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy) Enable(this);
        }

        private static void Enable(GameObject go)
        {
            foreach (var c in go.components.ToArray())
                if (c is Behaviour b && b.enabled) b.Send("OnEnable");
            foreach (var t in go.transform.children.ToArray())
                if (t.gameObject._active) Enable(t.gameObject);
        }

        /// <summary>Runs the component's Awake, then OnEnable when it is active and enabled, as Unity's messages do.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = Activator.CreateInstance<T>();
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b)
            {
                b.Send("Awake");
                if (b.isActiveAndEnabled) b.Send("OnEnable");
            }
            return c;
        }

        internal T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t) return t;
            return default;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            All.Remove(this);
            foreach (var c in components) c.destroyed = true;
            foreach (var t in transform.children.ToArray()) Destroy(t.gameObject);
            transform.parent = null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>Components of this GameObject and its children; inactive children are skipped unless asked for.</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            foreach (var c in gameObject.components)
                if (c is T t) result.Add(t);
            foreach (var child in transform.children)
                child.GetComponentsInChildren(includeInactive, result);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.components.Remove(this);
        }
    }

    public class Transform : Component
    {
        private Vector3 _position, _forward = new(0, 0, 1);
        private Transform _parent;
        internal readonly List<Transform> children = new();

        /// <summary>True when created and after each change, until someone clears it.</summary>
        public bool hasChanged { get; set; } = true;
        public Vector3 position { get => _position; set { _position = value; hasChanged = true; } }
        public Vector3 forward { get => _forward; set { _forward = value.normalized; hasChanged = true; } }

        public Transform parent
        {
            get => _parent;
            set { _parent?.children.Remove(this); _parent = value; value?.children.Add(this); }
        }
    }

    public class Behaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        private bool _enabled = true;

        /// <summary>Enabling runs OnEnable.</summary>
        public bool enabled
        {
            get => _enabled;
            set { bool was = isActiveAndEnabled; _enabled = value; if (!was && isActiveAndEnabled) Send("OnEnable"); }
        }

        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject.activeInHierarchy;

        /// <summary>Calls the message method (Awake, OnEnable, LateUpdate) of the most derived class that has one, private ones too.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var m))
            {
                for (var t = key.Item1; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            m?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public LightShadows shadows = LightShadows.None;
        public float range = 10f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, aspect = 16f / 9f, nearClipPlane = 0.3f, farClipPlane = 1000f;

        /// <summary>The first active and enabled camera.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled) return c;
                return null;
            }
        }
    }

    /// <summary>Its bounds are set by the scene: nothing here has a mesh.</summary>
    public class Renderer : Component
    {
        public Bounds bounds { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float magnitude => (float)Math.Sqrt(Dot(this, this));
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : new Vector3();

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        /// <summary>Equal when less than 1e-5 apart, as in Unity.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => Dot(a - b, a - b) < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// <summary>The angle between two directions in degrees.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            double d = Math.Sqrt((double)Dot(from, from) * Dot(to, to));
            return d < 1e-15 ? 0f : (float)(Math.Acos(Math.Max(-1.0, Math.Min(1.0, Dot(from, to) / d))) * 180.0 / Math.PI);
        }

        internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

        public Vector3 extents => size * 0.5f;

        /// <summary>Squared distance from the point to the box, 0 inside.</summary>
        public float SqrDistance(Vector3 point)
        {
            var e = extents;
            return Out(point.x - center.x, e.x) + Out(point.y - center.y, e.y) + Out(point.z - center.z, e.z);
        }

        private static float Out(float d, float extent)
        {
            float v = Math.Abs(d) - extent;
            return v > 0 ? v * v : 0f;
        }
    }

    public struct Plane
    {
        public Vector3 normal;
        public float distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = inNormal.normalized;
            distance = -Vector3.Dot(normal, inPoint);
        }
    }

    public static class GeometryUtility
    {
        /// <summary>The camera's left, right, bottom, top, near and far planes, normals pointing inwards.</summary>
        public static void CalculateFrustumPlanes(Camera cam, Plane[] planes)
        {
            Vector3 p = cam.transform.position, f = cam.transform.forward;
            var r = Vector3.Cross(Math.Abs(f.y) > 0.999f ? new Vector3(0, 0, 1) : new Vector3(0, 1, 0), f).normalized;
            var u = Vector3.Cross(f, r);
            float tv = (float)Math.Tan(cam.fieldOfView * Math.PI / 360.0), th = tv * cam.aspect;
            planes[0] = new Plane(r + f * th, p);
            planes[1] = new Plane(f * th - r, p);
            planes[2] = new Plane(u + f * tv, p);
            planes[3] = new Plane(f * tv - u, p);
            planes[4] = new Plane(f, p + f * cam.nearClipPlane);
            planes[5] = new Plane(f * -1f, p + f * cam.farClipPlane);
        }

        /// <summary>False when the box lies wholly behind one of the planes.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            var e = bounds.extents;
            foreach (var pl in planes)
            {
                var n = pl.normal;
                float reach = Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z;
                if (Vector3.Dot(n, bounds.center) + pl.distance + reach < 0) return false;
            }
            return true;
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        internal static int frameCount;
    }

    public static class QualitySettings
    {
        public static RenderPipelineAsset renderPipeline { get; set; }
    }

    /// <summary>Stand-in only: the engine's player loop and process, driven by the example and the tests.</summary>
    public static class StandIn
    {
        public const float FrameTime = 1f / 60f;

        /// <summary>Runs frames: time moves on, the render pipeline is built from the asset when there is none,
        /// and every active and enabled MonoBehaviour gets LateUpdate. A key pressed before a frame counts in it only.</summary>
        public static void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                Time.unscaledTime += FrameTime;
                RenderPipelineManager.BuildIfMissing();
                foreach (var go in GameObject.All.ToArray())
                    foreach (var c in go.components.ToArray())
                        if (c is MonoBehaviour b && b.isActiveAndEnabled) b.Send("LateUpdate");
            }
        }

        /// <summary>As a new process: every object destroyed, kept ones too, no render pipeline or asset; then a scene load.
        /// Time goes on.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.All.ToArray()) Object.Destroy(go);
            QualitySettings.renderPipeline = null;
            GraphicsSettings.defaultRenderPipeline = null;
            RenderPipelineManager.currentPipeline = null;
            SceneManager.LoadScene("empty");
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Destroys what DontDestroyOnLoad did not keep and raises sceneLoaded; the caller then builds the level.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var go in GameObject.All.ToArray())
                if (!go.kept && go.transform.parent is null) Object.Destroy(go);
            sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
        }
    }
}
