// Stand-in for Unity's player loop and object bookkeeping: the list of live GameObjects, lifecycle
// messages (Awake, Start, Update, LateUpdate, OnGUI, OnDestroy) found by name through reflection,
// deferred destruction and Instantiate's copying. Written from the mod's calls only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    internal static class EngineRuntime
    {
        /// <summary>Every live GameObject, in creation order.</summary>
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();

        /// <summary>Objects passed to Destroy, destroyed at the end of the frame step.</summary>
        internal static readonly List<Object> pendingDestroy = new List<Object>();

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Calls the named parameterless instance method (any accessibility, declared on the type or
        /// a base type) if there is one. Called through MethodInfo.Invoke so Harmony patches apply;
        /// an exception thrown inside is rethrown as is.
        /// </summary>
        internal static void Send(Component target, string message)
        {
            MethodInfo method = FindMessage(target.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            MethodInfo found;
            if (messages.TryGetValue((type, message), out found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
            }
            messages[(type, message)] = found;
            return found;
        }

        /// <summary>Sends Awake once to a live MonoBehaviour.</summary>
        internal static void Wake(Component c)
        {
            if (c.awoken || c.isDestroyed || !(c is MonoBehaviour)) return;
            c.awoken = true;
            Send(c, "Awake");
        }

        /// <summary>Wakes the not yet awoken components of go and its descendants that are active in the hierarchy.</summary>
        internal static void WakeTree(GameObject go)
        {
            if (go.isDestroyed || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
            {
                Wake(c);
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                WakeTree(child.gameObject);
            }
        }

        /// <summary>A MonoBehaviour that gets frame messages: live, awake, enabled and on an object active in the hierarchy.</summary>
        internal static bool Runs(MonoBehaviour m)
        {
            return !m.isDestroyed && m.awoken && m.enabled && m.gameObject.activeInHierarchy;
        }

        internal static List<MonoBehaviour> SnapshotBehaviours()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (go.isDestroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                {
                    if (c is MonoBehaviour m && Runs(m)) list.Add(m);
                }
            }
            return list;
        }

        /// <summary>Destroys everything passed to Destroy, including objects destroyed by OnDestroy meanwhile.</summary>
        internal static void FlushDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch)
                {
                    DestroyNow(o);
                }
            }
        }

        /// <summary>
        /// Destroys at once. A GameObject takes its components and descendants with it; awoken
        /// MonoBehaviours get OnDestroy first. A Transform is not destroyed on its own.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.isDestroyed || obj.isDestroying) return;

            if (obj is GameObject go)
            {
                List<GameObject> tree = new List<GameObject>();
                CollectTree(go, tree);
                foreach (GameObject g in tree)
                {
                    g.isDestroying = true;
                }
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.components.ToArray())
                    {
                        c.isDestroying = true;
                        if (c.awoken && !c.isDestroyed) Send(c, "OnDestroy");
                    }
                }
                go.transform.Detach();
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.components)
                    {
                        c.isDestroyed = true;
                    }
                    g.isDestroyed = true;
                    gameObjects.Remove(g);
                }
                return;
            }

            if (obj is Component component)
            {
                if (component is Transform) return;
                component.isDestroying = true;
                if (component.awoken) Send(component, "OnDestroy");
                component.isDestroyed = true;
                component.gameObject.components.Remove(component);
                return;
            }

            obj.isDestroyed = true;
        }

        private static void CollectTree(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.transform.children)
            {
                CollectTree(child.gameObject, tree);
            }
        }
    }

    /// <summary>Instantiate's copying of a GameObject hierarchy.</summary>
    internal static class Cloner
    {
        /// <summary>
        /// Copies source and its descendants with every component and its fields, parents the
        /// copy under parent with its local values, then wakes it if it is active in the
        /// hierarchy. map takes each original GameObject and component to its copy.
        /// </summary>
        internal static GameObject Clone(GameObject source, Transform parent, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<(Component, Component)> pairs = new List<(Component, Component)>();
            GameObject copy = CopyObject(source, source.name + "(Clone)", map, pairs);

            foreach ((Component original, Component duplicate) in pairs)
            {
                CopyFields(original, duplicate, map);
            }

            Stack<GameObject> stack = new Stack<GameObject>();
            stack.Push(copy);
            while (stack.Count > 0)
            {
                GameObject g = stack.Pop();
                EngineRuntime.gameObjects.Add(g);
                for (int i = g.transform.children.Count - 1; i >= 0; i--)
                {
                    stack.Push(g.transform.children[i].gameObject);
                }
            }

            if ((object)parent != null) copy.transform.SetParent(parent, false);
            else EngineRuntime.WakeTree(copy);
            return copy;
        }

        private static GameObject CopyObject(GameObject source, string name, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            Transform sourceTransform = source.transform;
            GameObject copy = new GameObject(name, sourceTransform.GetType(), false);
            copy.layer = source.layer;
            copy.SetActiveSilently(source.activeSelf);

            Transform copyTransform = copy.transform;
            copyTransform.localPosition = sourceTransform.localPosition;
            copyTransform.localRotation = sourceTransform.localRotation;
            copyTransform.localScale = sourceTransform.localScale;
            map[source] = copy;
            map[sourceTransform] = copyTransform;
            pairs.Add((sourceTransform, copyTransform));

            foreach (Component c in source.components)
            {
                if (c is Transform || c.isDestroyed) continue;
                Component duplicate = copy.CreateComponent(c.GetType());
                map[c] = duplicate;
                pairs.Add((c, duplicate));
            }

            foreach (Transform child in sourceTransform.children)
            {
                if (child.gameObject.isDestroyed) continue;
                GameObject childCopy = CopyObject(child.gameObject, child.gameObject.name, map, pairs);
                childCopy.transform.AttachSilently(copyTransform);
            }
            return copy;
        }

        /// <summary>Copies the instance fields declared below the engine's own Object, Component, GameObject and Transform.</summary>
        private static void CopyFields(Component original, Component duplicate, Dictionary<Object, Object> map)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = original.GetType(); t != null && !IsEngineBookkeeping(t); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(flags))
                {
                    field.SetValue(duplicate, Remap(field.GetValue(original), map));
                }
            }
        }

        private static bool IsEngineBookkeeping(Type t)
        {
            return t == typeof(Component) || t == typeof(Transform) || t == typeof(Object) || t == typeof(GameObject) || t == typeof(object);
        }

        /// <summary>
        /// References into the copied hierarchy become references to the copies; arrays and
        /// List&lt;T&gt; get new containers with remapped elements; anything else is kept.
        /// </summary>
        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            if (value is Object o)
            {
                Object copy;
                return map.TryGetValue(o, out copy) ? copy : o;
            }
            if (value is Array array && array.Rank == 1)
            {
                Array result = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    result.SetValue(Remap(array.GetValue(i), map), i);
                }
                return result;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList result = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    result.Add(Remap(item, map));
                }
                return result;
            }
            return value;
        }
    }
}
