// Stand-in for the Unity engine: the attribute that marks static methods the host calls at start-up.
using System;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0
    }

    /// <summary>Marks a static method to be called once when the game starts.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            this.loadType = loadType;
        }

        /// <summary>When, relative to loading the first scene, the method runs.</summary>
        public RuntimeInitializeLoadType loadType { get; }
    }
}
