// Stand-in for the Unity engine: physics queries. No physics is simulated, so rays hit nothing.
namespace UnityEngine
{
    /// <summary>Physics queries.</summary>
    public class Physics
    {
        /// <summary>Casts a ray; with no physics world, nothing is ever hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
    }
}
