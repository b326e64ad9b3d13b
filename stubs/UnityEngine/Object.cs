// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform). Plain behaviour for running QuaroZa outside the game: components
// live in a list on their GameObject, Awake runs on AddComponent, Destroy makes an object compare
// equal to null, and the message methods (Awake, Update, OnDisable, OnDestroy) are found by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = ++_nextInstanceId;
        private string _name = string.Empty;
        internal bool m_destroyed;

        public virtual string name { get => _name; set => _name = value ?? string.Empty; }

        public int GetInstanceID() => _instanceId;

        /// <summary>
        /// Unity puts off the destruction until after the current frame's Update loop, and it
        /// refuses to destroy a Transform. This stub destroys at once, so the object compares equal
        /// to null straight after the call, and a Transform is removed like any other component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.OnDestroyObject();
        }

        internal virtual void OnDestroyObject() => m_destroyed = true;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => _instanceId;
        public override string ToString() => name;

        /// <summary>Calls a Unity message method such as Awake by name, declared on the type or a base type.</summary>
        internal static void SendMessage(object target, string method)
        {
            for (Type type = target.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info == null) continue;
                try { info.Invoke(target, null); }
                catch (TargetInvocationException ex) { Debug.LogError(ex.InnerException ?? ex); }
                return;
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
        }

        public Transform transform => (Transform)m_components[0];

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is Behaviour behaviour) Engine.Register(behaviour);
            // Only Awake is sent here. Unity also calls OnEnable right after Awake when the
            // component is enabled on an active object.
            if (component is MonoBehaviour) SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(true).FirstOrDefault();

        /// <summary>Every object here is active, so inactive children are always included.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>(m_components.OfType<T>());
            foreach (Transform child in transform.m_children)
                found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal override void OnDestroyObject()
        {
            transform.parent = null;
            foreach (Transform child in transform.m_children.ToArray())
                Destroy(child.gameObject);
            foreach (Component component in m_components.Skip(1).ToArray())
                Destroy(component);
            base.OnDestroyObject();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void OnDestroyObject()
        {
            if (this is Behaviour behaviour)
            {
                if (behaviour.enabled) behaviour.enabled = false;
                if (this is MonoBehaviour) SendMessage(this, "OnDestroy");
            }
            m_gameObject?.m_components.Remove(this);
            base.OnDestroyObject();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        /// <summary>Turning a MonoBehaviour off calls its OnDisable, as Unity does.</summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour) SendMessage(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        /// <summary>
        /// This is a setter only. Unity's property can also be read back as angles.
        /// </summary>
        public Vector3 localEulerAngles { set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// The stub only relinks the child lists and keeps the local position and rotation as they
        /// are, so the world rotation changes with the new parent. Unity's parent setter keeps the
        /// world pose by adjusting the local values.
        /// </summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.m_children.Remove(this);
                _parent = value;
                value?.m_children.Add(this);
            }
        }

        public Transform GetChild(int index) => m_children[index];
        public int childCount => m_children.Count;
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.m_children.IndexOf(this);
    }
}
