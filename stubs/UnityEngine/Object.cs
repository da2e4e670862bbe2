// Stand-in for the Unity engine: the base of every engine object, with Unity's "destroyed equals null" rule.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Base class of everything the engine owns. Once destroyed, an object compares equal to null,
    /// as in Unity, while the C# reference itself stays valid.
    /// </summary>
    public class Object
    {
        /// <summary>Set when the object has been destroyed; it then compares equal to null.</summary>
        internal bool destroyed;

        private string objectName = "";

        /// <summary>The object's name; a component shares its GameObject's name.</summary>
        public string name
        {
            get { return NameOwner().objectName; }
            set { NameOwner().objectName = value; }
        }

        /// <summary>The object that keeps the name: itself, or for a component its GameObject.</summary>
        internal virtual Object NameOwner()
        {
            return this;
        }

        /// <summary>True when the reference is null or the object has been destroyed.</summary>
        internal static bool IsDead(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xDead = IsDead(x), yDead = IsDead(y);
            if (xDead || yDead)
                return xDead && yDead;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsDead(exists);
        }

        public override bool Equals(object other)
        {
            // Equals follows == so that a destroyed object also equals null here.
            if (other is Object o)
                return this == o;
            return other == null && destroyed;
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        /// <summary>Destroys the object once <paramref name="t"/> seconds of game time have passed, at a frame's end.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsDead(obj))
                return;
            Runtime.QueueDestroy(obj, t);
        }

        /// <summary>Destroys the object at once.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (IsDead(obj))
                return;
            Runtime.DestroyNow(obj);
        }

        /// <summary>Finds the first live object of the type on an active GameObject.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T found in Runtime.FindLive<T>())
                return found;
            return null;
        }

        /// <summary>Finds every live object of the type on active GameObjects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return new List<T>(Runtime.FindLive<T>()).ToArray();
        }

        /// <summary>Clones an object; a GameObject or component is cloned with its whole hierarchy.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            return Instantiate(original, null);
        }

        /// <summary>Clones an object under a parent, keeping the original's local position, rotation and scale.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsDead(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            return (T)Cloning.Instantiate(original, parent);
        }

        /// <summary>Copies an asset-like object (materials, meshes, textures); GameObjects and components go through Cloning.</summary>
        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.name = name + "(Clone)";
            return copy;
        }

        /// <summary>Called when the object is destroyed, so that subclasses can release what they hold.</summary>
        internal virtual void OnDestroyed()
        {
        }
    }
}
