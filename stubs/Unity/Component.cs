// Stand-in for UnityEngine's Component, Behaviour, MonoBehaviour and the RequireComponent
// attribute: written from the mod's calls only. Lifecycle messages are sent by EngineRuntime.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        /// <summary>The GameObject this component is attached to.</summary>
        internal GameObject owner;

        /// <summary>Lifecycle bookkeeping: Awake and Start have been sent.</summary>
        internal bool awoken;
        internal bool started;

        public GameObject gameObject { get { return owner; } }

        public Transform transform { get { return owner.transform; } }

        /// <summary>The GameObject's name.</summary>
        public override string name
        {
            get { return owner.name; }
            set { owner.name = value; }
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            return owner.GetComponentInParent<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return owner.GetComponentsInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// Base of scripts. Awake, Start, Update, LateUpdate, OnGUI and OnDestroy are found by name
    /// (any accessibility, parameterless) and sent by the engine.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
        }
    }
}
