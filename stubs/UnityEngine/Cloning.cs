// Stand-in for the Unity engine: Object.Instantiate's copying (not part of Unity's API).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Copies objects for Instantiate. A GameObject (or a component's GameObject) is copied with
    /// its whole hierarchy and components; each component's serialized fields are copied as Unity
    /// copies them (public fields of MonoBehaviours not marked [NonSerialized], every field of the
    /// engine's own components), and references into the copied hierarchy point at the copies.
    /// Awake and OnEnable run once the whole copy exists.
    /// </summary>
    internal static class Cloning
    {
        private const BindingFlags DeclaredFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Instantiate(Object original, Transform parent)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
                return original.CloneAsset();

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
            GameObject copy = CopyHierarchy(source, map, pairs);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Component, Component> pair in pairs)
                CopyFields(pair.Key, pair.Value, map);

            // The copy starts inactive in the world until placed, so Awake runs only once it is in its final place.
            List<GameObject> wereActive = new List<GameObject>();
            bool rootActive = source.activeSelf;
            SetActiveQuietly(copy, false);
            if (parent != null)
                copy.transform.SetParent(parent, false);
            SetActiveQuietly(copy, rootActive);
            if (rootActive)
                Runtime.ActivationChanged(copy, wereActive);
            return map[original];
        }

        /// <summary>Copies a GameObject, its transform and its children; components are made bare and filled in later.</summary>
        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject copy = new GameObject(source.name);
            // Made inactive so no behaviour wakes before its fields are copied.
            SetActiveQuietly(copy, false);
            copy.tag = source.tag;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed)
                    continue;
                // Components that bring others along (particle renderers) may already be there.
                Component made = copy.GetComponentExact(c.GetType());
                if (made == null || pairs.Exists(p => p.Value == made))
                    made = copy.AddComponent(c.GetType());
                map[c] = made;
                pairs.Add(new KeyValuePair<Component, Component>(c, made));
            }
            foreach (Transform child in source.transform.children)
            {
                if (child.gameObject.destroyed)
                    continue;
                GameObject childCopy = CopyHierarchy(child.gameObject, map, pairs);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
                SetActiveQuietly(childCopy, child.gameObject.activeSelf);
            }
            return copy;
        }

        private static void SetActiveQuietly(GameObject go, bool active)
        {
            go.activeFlag = active;
        }

        /// <summary>Copies the fields Unity would serialize from one component to its copy.</summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour behaviour)
                ((Behaviour)to).enabledFlag = behaviour.enabledFlag;
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Component).Assembly;
                foreach (FieldInfo f in t.GetFields(DeclaredFields))
                {
                    if (f.IsInitOnly && !engineType)
                        continue;
                    // Game scripts: only what Unity serializes. Engine components: their whole state.
                    if (!engineType && (!f.IsPublic || f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)))
                        continue;
                    f.SetValue(to, Remap(f.GetValue(from), map, engineType));
                }
            }
        }

        /// <summary>A field value for the copy: references into the copied hierarchy become the copies; lists and arrays are new.</summary>
        private static object Remap(object value, Dictionary<Object, Object> map, bool engineType)
        {
            if (value is Object obj)
                return map.TryGetValue(obj, out Object copy) ? copy : obj;
            if (value is Array array && !engineType)
            {
                Array copyArray = (Array)array.Clone();
                for (int i = 0; i < copyArray.Length; i++)
                    copyArray.SetValue(Remap(copyArray.GetValue(i), map, false), i);
                return copyArray;
            }
            if (value is IList list && !engineType && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copyList = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                    copyList.Add(Remap(item, map, false));
                return copyList;
            }
            return value;
        }
    }
}
