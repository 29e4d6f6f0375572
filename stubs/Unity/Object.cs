// Stand-in for UnityEngine.Object (name, hideFlags, destroyed-equals-null, Destroy, Instantiate,
// Find...) and HideFlags: written from the mod's calls only; no rendering, no serialisation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 1
    }

    public class Object
    {
        private string objectName = "";
        private HideFlags objectHideFlags;

        /// <summary>Set once the object has been destroyed; it then compares equal to null.</summary>
        internal bool isDestroyed;

        /// <summary>Set while OnDestroy messages run, so a second destroy of the same object is ignored.</summary>
        internal bool isDestroying;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public HideFlags hideFlags
        {
            get { return objectHideFlags; }
            set { objectHideFlags = value; }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.isDestroyed;
            bool bNull = (object)b == null || b.isDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return (object)o != null && !o.isDestroyed;
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>Destroys the object at the end of the current frame step.</summary>
        public static void Destroy(Object obj)
        {
            if (obj) EngineRuntime.pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            EngineRuntime.DestroyNow(obj);
        }

        /// <summary>Keeps the root of the object's hierarchy across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component c) go = c.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Instantiate(original, null);
        }

        /// <summary>
        /// Copies a GameObject (or a component's GameObject) with its children, components and
        /// field values, under parent with its local values kept. Returns the copy, or for a
        /// component the matching component of the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!original) throw new ArgumentException("The object to instantiate is null or destroyed.");
            GameObject source = original as GameObject;
            Component component = original as Component;
            if (source == null && component != null) source = component.gameObject;
            if (source == null) throw new NotSupportedException("Instantiate supports GameObjects and components only.");

            Dictionary<Object, Object> map;
            GameObject copy = Cloner.Clone(source, parent, out map);
            if (component != null) return (T)map[component];
            return (T)(Object)copy;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] found = FindObjectsOfType<T>();
            return found.Length > 0 ? found[0] : null;
        }

        /// <summary>Live components of type T on GameObjects that are active in the hierarchy.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in EngineRuntime.gameObjects.ToArray())
            {
                if (go.isDestroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                {
                    if (!c.isDestroyed && c is T t) found.Add(t);
                }
            }
            return found.ToArray();
        }
    }
}
