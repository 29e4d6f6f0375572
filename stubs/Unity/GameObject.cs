// Stand-in for UnityEngine.GameObject: a named, layered, activatable holder of components with a
// Transform. Written from the mod's calls only.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        private Transform ownTransform;
        private bool ownActiveSelf = true;
        private int ownLayer;

        public GameObject(string name)
            : this(name, typeof(Transform), true)
        {
        }

        /// <summary>Adds the given components; a Transform type among them (RectTransform) replaces the Transform.</summary>
        public GameObject(string name, params Type[] components)
            : this(name, TransformTypeOf(components), true)
        {
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        /// <summary>The engine's constructor; register is false for copies made by Instantiate, which register themselves.</summary>
        internal GameObject(string name, Type transformType, bool register)
        {
            this.name = name;
            ownTransform = (Transform)CreateComponent(transformType);
            if (register) EngineRuntime.gameObjects.Add(this);
        }

        private static Type TransformTypeOf(Type[] types)
        {
            foreach (Type type in types)
            {
                if (typeof(Transform).IsAssignableFrom(type)) return type;
            }
            return typeof(Transform);
        }

        public Transform transform { get { return ownTransform; } }

        public int layer
        {
            get { return ownLayer; }
            set { ownLayer = value; }
        }

        public bool activeSelf { get { return ownActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (!ownActiveSelf) return false;
                Transform parent = ownTransform.parent;
                return (object)parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        /// <summary>Activating wakes the components that become active in the hierarchy and have not had Awake yet.</summary>
        public void SetActive(bool value)
        {
            ownActiveSelf = value;
            if (value) EngineRuntime.WakeTree(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Adds a component; it gets Awake at once if this object is active in the hierarchy.</summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(ownTransform)) return ownTransform;
                throw new NotSupportedException("A Transform can only be chosen when the GameObject is created.");
            }
            Component c = CreateComponent(componentType);
            if (activeInHierarchy) EngineRuntime.Wake(c);
            return c;
        }

        /// <summary>Creates and attaches a component without any lifecycle message.</summary>
        internal Component CreateComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.owner = this;
            components.Add(c);
            return c;
        }

        /// <summary>First live component assignable to T (a class or an interface); null when there is none.</summary>
        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (!c.isDestroyed && c is T t) return t;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (!c.isDestroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        /// <summary>Looks on this object first, then on each parent in turn.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = ownTransform; (object)t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        /// <summary>This object and its descendants, depth first; inactive ones only with includeInactive.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
            {
                if (!c.isDestroyed && c is T t) found.Add(t);
            }
            foreach (Transform child in go.transform.children)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        internal void SetActiveSilently(bool value)
        {
            ownActiveSelf = value;
        }
    }
}
