// Stand-in for the Unity engine: game objects, their components, activity and tags.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>An object in the scene: a name, a tag, an active flag, a Transform and other components.</summary>
    public sealed class GameObject : Object
    {
        /// <summary>Components in the order they were added; the Transform is always first.</summary>
        internal readonly List<Component> components = new List<Component>();

        /// <summary>The object's own active flag; set directly only while Instantiate assembles a copy.</summary>
        internal bool activeFlag = true;
        private readonly Transform ownTransform;

        /// <summary>Makes a new active object at the world origin.</summary>
        public GameObject(string name)
        {
            this.name = name;
            tag = "Untagged";
            ownTransform = new Transform();
            ownTransform.gameObject = this;
            components.Add(ownTransform);
            Runtime.Register(this);
        }

        /// <summary>The object's Transform.</summary>
        public Transform transform
        {
            get { return ownTransform; }
        }

        /// <summary>The tag, "Untagged" unless set.</summary>
        public string tag { get; set; }

        /// <summary>The object's own active flag.</summary>
        public bool activeSelf
        {
            get { return activeFlag; }
        }

        /// <summary>True when this object and all its parents are active.</summary>
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = ownTransform; t != null; t = t.parentTransform)
                {
                    if (!t.gameObject.activeFlag)
                        return false;
                }
                return !destroyed;
            }
        }

        /// <summary>Activates or deactivates the object; the behaviours below it get OnEnable/OnDisable as in Unity.</summary>
        public void SetActive(bool value)
        {
            if (activeFlag == value || destroyed)
                return;
            List<GameObject> wereActive = Runtime.ActiveInHierarchyBelow(this);
            activeFlag = value;
            Runtime.ActivationChanged(this, wereActive);
        }

        /// <summary>Adds a new component of the type; a MonoBehaviour gets Awake and OnEnable before this returns.</summary>
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Adds a component of a type given at run time.</summary>
        internal Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            component.Attached();
            if (component is MonoBehaviour behaviour)
                Runtime.Added(behaviour);
            return component;
        }

        /// <summary>The first live component of exactly this type, or null.</summary>
        internal Component GetComponentExact(Type type)
        {
            return components.Find(c => c.GetType() == type && !c.destroyed);
        }

        /// <summary>The first component of the type on this object, or null.</summary>
        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found && !c.destroyed)
                    return found;
            }
            return default;
        }

        /// <summary>The first component of the type on this object or an active child.</summary>
        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        /// <summary>The first component of the type on this object or its children, depth first.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (T found in ComponentsBelow<T>(includeInactive))
                return found;
            return default;
        }

        /// <summary>Every component of the type on this object and its active children.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        /// <summary>Every component of the type on this object and its children, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return new List<T>(ComponentsBelow<T>(includeInactive)).ToArray();
        }

        /// <summary>Walks this object and its descendants depth first, skipping inactive ones unless asked.</summary>
        internal IEnumerable<T> ComponentsBelow<T>(bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy))
                yield break;
            foreach (Component c in components.ToArray())
            {
                if (c is T found && !c.destroyed)
                    yield return found;
            }
            foreach (Transform child in ownTransform.children.ToArray())
            {
                foreach (T found in child.gameObject.ComponentsBelow<T>(includeInactive))
                    yield return found;
            }
        }

        /// <summary>Finds an active object by name, or by a path of names separated by '/'.</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            string[] parts = name.TrimStart('/').Split('/');
            foreach (GameObject go in Runtime.LiveGameObjects())
            {
                if (go.name != parts[parts.Length - 1] || !go.activeInHierarchy)
                    continue;
                // A path must match the names of the parents, upward from the end.
                Transform t = go.transform;
                bool match = true;
                for (int i = parts.Length - 2; i >= 0 && match; i--)
                {
                    t = t.parentTransform;
                    match = t != null && t.gameObject.name == parts[i];
                }
                if (match && (!name.StartsWith("/") || t.parentTransform == null))
                    return go;
            }
            return null;
        }

        /// <summary>Makes an object with a small real mesh of the shape, a MeshFilter, a MeshRenderer and a Collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.MeshFor(type);
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Primitives.DefaultMaterial();
            go.AddComponent<Collider>();
            return go;
        }
    }
}
