// Stand-in for the Unity engine's object model: objects that read as null once destroyed, game
// objects with components and a transform hierarchy, behaviour messages, renderers, and a frame
// call (Time.RunFrame) that the real engine's player loop would make.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int lastId;
        private readonly int id = ++lastId;
        private string objectName = "";
        internal bool destroyed;

        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get { return objectName; } set { objectName = value; } }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return id; }

        /// <summary>Immediate here; a destroyed object compares equal to null from then on.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.OnDestroyed();
        }

        /// <summary>The stand-in has one scene that never unloads, so nothing is to be kept.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void OnDestroyed() { destroyed = true; }

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = a is not null && !a.destroyed, aliveB = b is not null && !b.destroyed;
            return aliveA ? ReferenceEquals(a, b) : !aliveB;
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// Compares references only, so a destroyed object does not Equal null here, while Unity's
        /// Equals follows the same rule as ==.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return id; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(IntPtr.Zero) { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes; Unity also sends OnEnable or OnDisable to the behaviours it
        /// activates or deactivates.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component
        {
            // Plug-in behaviours must be injected first, as on the real host; the engine's and the
            // game's own types are known to it already.
            if (typeof(MonoBehaviour).IsAssignableFrom(typeof(T)) && typeof(T).Assembly != typeof(Object).Assembly
                && !ClassInjector.IsRegistered(typeof(T)))
                throw new InvalidOperationException($"{typeof(T).FullName} was not registered in Il2Cpp");
            var c = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                MonoBehaviour.live.Add(b);
                // Only OnEnable is sent; Unity calls Awake first when a component is added to an
                // active object.
                if (activeInHierarchy) b.Send("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() where T : Component { return components.OfType<T>().FirstOrDefault(); }

        internal override void OnDestroyed()
        {
            foreach (var c in components.ToArray()) if (c is not Transform) Destroy(c);
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            transform.destroyed = true;
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        /// <summary>This object's components first, then each child's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, Il2CppSystem.Collections.Generic.List<T> result)
        {
            result.Clear();
            foreach (var c in GetComponentsInChildren<T>(includeInactive)) result.Add(c);
        }

        internal override void OnDestroyed()
        {
            gameObject.components.Remove(this);
            base.OnDestroyed();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform(IntPtr pointer) : base(pointer) { }

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentTransform;

        public Matrix4x4 localToWorldMatrix =>
            (parentTransform is null ? Matrix4x4.identity : parentTransform.localToWorldMatrix)
            * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        /// <summary>The local pose is kept as it is; every caller here passes false.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var old = parentTransform;
            if (ReferenceEquals(old, newParent)) return;
            old?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            old?.ChildrenChanged();
            newParent?.ChildrenChanged();
        }

        /// <summary>
        /// Matches direct children by exact name only; Unity's Find also accepts slash-separated
        /// paths to deeper children.
        /// </summary>
        public Transform Find(string n) { return children.FirstOrDefault(c => c.name == n); }

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t is not null; t = t.parentTransform) if (t == ancestor) return true;
            return false;
        }

        private void ChildrenChanged()
        {
            if (destroyed) return;
            foreach (var b in gameObject.components.OfType<MonoBehaviour>().ToArray()) b.Send("OnTransformChildrenChanged");
        }
    }

    public class Behaviour : Component
    {
        public Behaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// Changing this sends no OnEnable or OnDisable message, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>Calls a message method of this behaviour by name, as the engine does.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
                messages[key] = method = GetType().GetMethod(message,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{GetType().Name}.{message}: {e.InnerException}"); }
        }

        internal static void RunAll(string message)
        {
            foreach (var b in live.ToArray())
                if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) b.Send(message);
        }

        internal override void OnDestroyed()
        {
            live.Remove(this);
            // No OnDisable is sent first, whereas Unity disables an enabled behaviour before
            // calling OnDestroy.
            Send("OnDestroy");
            base.OnDestroyed();
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; private set; }

        /// <summary>Stand-in only: one frame of the player loop, Update then LateUpdate.</summary>
        public static void RunFrame()
        {
            // Advances by exactly one sixtieth of a second per frame; Unity's value is the real
            // elapsed time.
            realtimeSinceStartup += 1f / 60f;
            // Start is never sent; Unity calls it once before a behaviour's first Update.
            MonoBehaviour.RunAll("Update");
            MonoBehaviour.RunAll("LateUpdate");
        }
    }

    public sealed class MeshFilter : Component
    {
        public MeshFilter(IntPtr pointer) : base(pointer) { }

        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();

        public Renderer(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get { return materials.Length > 0 ? materials[0] : null; } set { materials = new[] { value }; } }
        public Material[] sharedMaterials { get { return (Material[])materials.Clone(); } set { materials = (Material[])value.Clone(); } }

        public void GetSharedMaterials(Il2CppSystem.Collections.Generic.List<Material> m)
        {
            m.Clear();
            foreach (var material in materials) m.Add(material);
        }

        /// <summary>World box of the mesh's bounds; an empty box at the object without a mesh.</summary>
        public Bounds bounds
        {
            get
            {
                var world = transform.localToWorldMatrix;
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var b = new Bounds(world.MultiplyPoint3x4(mesh == null ? Vector3.zero : mesh.bounds.center), Vector3.zero);
                if (mesh == null) return b;
                Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(world.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        public MeshRenderer(IntPtr pointer) : base(pointer) { }
    }
}
