using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// A giant clam at a place: its upper shell (the child named "Lid", else its first child) slowly opens
    /// and closes. A place that holds one goes away whole once it has nothing more to say.
    /// </summary>
    public class ShellClam : MonoBehaviour
    {
        // Degrees the shell opens at most.
        private const float Gape = 25f;

        private Transform lid;
        private Quaternion lidRest;
        private float phase;

        private void Start()
        {
            lid = transform.Find("Lid");
            if (lid == null && transform.childCount > 0) lid = transform.GetChild(0);
            if (lid != null) lidRest = lid.localRotation;
            phase = Random.value * 10f;
        }

        private void Update()
        {
            if (lid == null) return;
            phase += Time.deltaTime;
            lid.localRotation = lidRest * Quaternion.Euler(-Gape * (0.5f - 0.5f * Mathf.Cos(phase * 0.6f)), 0f, 0f);
        }
    }
}
