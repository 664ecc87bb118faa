// Stand-in for the Unity engine: the few types and members that the plug-in and the game's
// stand-ins use, doing their work on plain objects. There is no renderer; Engine.RunFrame is the
// one step of the engine's player loop that the plug-in needs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Every object created and not yet destroyed, in order of creation.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        private bool destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public string name { get; set; }

        // Unity's objects compare false once destroyed, although the reference stays valid.
        public static implicit operator bool(Object value)
        {
            return !ReferenceEquals(value, null) && !value.destroyed;
        }

        internal Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            Live.Add(copy);
            return copy;
        }

        public static GameObject Instantiate(GameObject original)
        {
            var clone = original.Copy(null);
            clone.name = original.name + "(Clone)";
            clone.Wake();
            return clone;
        }

        /// <summary>
        /// Destroys at once, children and components included; Unity's Destroy waits until the end
        /// of the current frame, and the object still compares true until then.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target)
                target.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = Add(new Transform());
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy
        {
            get
            {
                var parent = transform.parent;
                return activeSelf && (parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        public SceneManagement.Scene scene
        {
            get { return new SceneManagement.Scene(this ? 1 : 0); }
        }

        /// <summary>
        /// Deactivating sends no OnDisable here, and activating only runs pending Awake calls, with
        /// no OnEnable, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Add(new T());
            Wake();
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            return Hierarchy().Where(item => includeInactive || item.activeInHierarchy)
                .SelectMany(item => item.components.OfType<T>()).ToArray();
        }

        private T Add<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        /// <summary>This object and all its descendants, depth first.</summary>
        private IEnumerable<GameObject> Hierarchy()
        {
            return new[] { this }.Concat(
                transform.Children.SelectMany(child => child.gameObject.Hierarchy()));
        }

        /// <summary>Runs Awake once on each behaviour that has become active.</summary>
        internal void Wake()
        {
            foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(false))
            {
                if (behaviour.awake)
                    continue;
                behaviour.awake = true;
                behaviour.Send("Awake");
            }
        }

        internal GameObject Copy(Transform parent)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.transform.localScale = transform.localScale;
            copy.transform.Attach(parent);
            foreach (var component in components.Skip(1))
                copy.Add(component.Clone());
            foreach (var child in transform.Children)
                child.gameObject.Copy(copy.transform);
            return copy;
        }

        internal override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToArray())
                child.gameObject.OnDestroyed();
            foreach (var component in components)
                component.OnDestroyed();
            transform.Attach(null);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        /// <summary>
        /// A shallow member copy: a field pointing at another object of the copied hierarchy still
        /// points at the original, whereas Unity's Instantiate points such references at the
        /// matching clones.
        /// </summary>
        internal virtual Component Clone()
        {
            return (Component)Copy();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                Attach(value);
                gameObject.Wake();
            }
        }

        internal void Attach(Transform value)
        {
            parentTransform?.Children.Remove(this);
            parentTransform = value;
            value?.Children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake;

        internal override Component Clone()
        {
            var clone = (MonoBehaviour)base.Clone();
            clone.awake = false;
            return clone;
        }

        /// <summary>Calls a message such as Awake or Update, private methods included.</summary>
        internal void Send(string message)
        {
            var method = GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal override void OnDestroyed()
        {
            // The behaviour is marked destroyed before OnDestroy runs, so it compares false inside
            // that message; in Unity it still compares true there.
            base.OnDestroyed();
            if (awake)
                Send("OnDestroy");
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    /// <summary>
    /// Reading materials here returns the stored array itself and creates nothing, unlike Unity,
    /// where each read returns a new array and the first read gives the renderer copies of its
    /// shared materials.
    /// </summary>
    public class Renderer : Component
    {
        /// <summary>The renderer's own material instances; a clone gets copies of them.</summary>
        public Material[] materials { get; set; } = new Material[0];

        internal override Component Clone()
        {
            var clone = (Renderer)base.Clone();
            clone.materials = materials.Select(material => new Material(material)).ToArray();
            return clone;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material()
        {
            colors["_Color"] = Color.white;
        }

        public Material(Material source)
        {
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public bool HasProperty(string property)
        {
            return colors.ContainsKey(property);
        }

        public Color GetColor(string property)
        {
            return colors[property];
        }

        public void SetColor(string property, Color value)
        {
            colors[property] = value;
        }
    }

    public sealed class ParticleSystem : Component
    {
        private float startSize = 1f;
        private float rateOverTime = 10f;

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }

        // As in Unity, the modules are handles: setting a copy's value changes the system.
        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }

            public float startSizeMultiplier
            {
                get { return system.startSize; }
                set { system.startSize = value; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }

            public float rateOverTimeMultiplier
            {
                get { return system.rateOverTime; }
                set { system.rateOverTime = value; }
            }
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

        public static Color white { get { return new Color(1f, 1f, 1f); } }

        public override string ToString()
        {
            return string.Format("RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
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

        public override string ToString()
        {
            return string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live.OfType<T>().ToArray();
        }
    }

    public static class SystemInfo
    {
        // Read-only in Unity; a host run may set Null to act as a headless server.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } =
            Rendering.GraphicsDeviceType.Vulkan;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; private set; }
    }

    public static class GUILayout
    {
        // There is no GUI here: a label is drawn as a line of text on the console.
        public static void Label(string text)
        {
            Console.WriteLine(text);
        }
    }

    /// <summary>Not a Unity type: the one step of the engine's loop that a host needs.</summary>
    public static class Engine
    {
        /// <summary>Update on every live behaviour, then LateUpdate, in execution order.</summary>
        public static void RunFrame()
        {
            // No Start message is ever sent, unlike Unity, which calls Start once before a
            // behaviour's first Update.
            var behaviours = Object.Live.OfType<MonoBehaviour>()
                .Where(item => item.awake && item.enabled && item.gameObject.activeInHierarchy)
                .OrderBy(item =>
                    item.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0)
                .ToList();
            foreach (var behaviour in behaviours.Where(item => item))
                behaviour.Send("Update");
            foreach (var behaviour in behaviours.Where(item => item))
                behaviour.Send("LateUpdate");
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4,
        Vulkan = 21
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The one scene of the stand-in: every live GameObject is in it.</summary>
    public struct Scene
    {
        private readonly int handle;
        internal Scene(int handle) { this.handle = handle; }

        public bool isLoaded { get { return handle != 0; } }
        public bool IsValid() { return handle != 0; }
    }
}
