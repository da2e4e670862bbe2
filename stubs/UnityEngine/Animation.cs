// Stand-in for the Unity engine: animation components; none ships with a clip, so nothing animates.
namespace UnityEngine
{
    /// <summary>Legacy animation player.</summary>
    public class Animation : Behaviour
    {
    }

    /// <summary>An animation clip.</summary>
    public class AnimationClip : Object
    {
    }

    /// <summary>Mecanim animator; only its speed is kept.</summary>
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }
}
