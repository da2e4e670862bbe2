// Stand-in for the Unity engine: components, the parts attached to a GameObject.
namespace UnityEngine
{
    /// <summary>Anything attached to a GameObject.</summary>
    public class Component : Object
    {
        private GameObject owner;

        /// <summary>The object this component is attached to.</summary>
        public GameObject gameObject
        {
            get { return owner; }
            internal set { owner = value; }
        }

        internal override Object NameOwner()
        {
            return owner == null ? this : owner;
        }

        /// <summary>The Transform of the object this component is attached to.</summary>
        public Transform transform
        {
            get { return owner.transform; }
        }

        /// <summary>The tag of the object this component is attached to.</summary>
        public string tag
        {
            get { return owner.tag; }
            set { owner.tag = value; }
        }

        /// <summary>Called once the component is attached, for components that bring others along.</summary>
        internal virtual void Attached()
        {
        }

        /// <summary>The first component of the type on the same object.</summary>
        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        /// <summary>The first component of the type on the same object or its children.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentInChildren<T>(includeInactive);
        }

        /// <summary>Every component of the type on the same object and its active children.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            return owner.GetComponentsInChildren<T>(false);
        }

        /// <summary>Every component of the type on the same object and its children.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        /// <summary>The enabled flag itself; the setter also sends OnEnable/OnDisable.</summary>
        internal bool enabledFlag = true;

        /// <summary>Whether the component is enabled; a MonoBehaviour gets OnEnable/OnDisable when this changes on an active object.</summary>
        public bool enabled
        {
            get { return enabledFlag; }
            set
            {
                if (enabledFlag == value)
                    return;
                enabledFlag = value;
                if (this is MonoBehaviour behaviour)
                    Runtime.EnabledChanged(behaviour);
            }
        }
    }

    /// <summary>A collision shape. Nothing is simulated, so it only marks the object as solid.</summary>
    public class Collider : Component
    {
    }
}
