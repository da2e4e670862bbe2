using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The motions of a model body: idle, walk, attack, hit, die, cheer, a pose held still, or a named clip.
    /// The motions are made here rather than played from clips: they turn the body's rig (the first child
    /// of the model that has children of its own, the armature), never the model's own transform, which
    /// the callers place, scale and lay down themselves. A body with no rig stays as it is.
    /// A clip asked for by PlayClip is remembered, so Playing can tell the callers it is on, but no clip is
    /// sampled; so no body has a death clip, and the callers lay dead bodies down by hand.
    /// </summary>
    public class FoeModel : MonoBehaviour
    {
        private enum Motion { Still, Idle, Walk, Attack, Hit, Die, Cheer, Clip }

        private const float AttackLength = 0.6f;
        private const float HitLength = 0.35f;
        private const float DieLength = 1.2f;

        private Transform rig;
        private Quaternion rigRest;
        private Motion motion = Motion.Idle;
        // Seconds into the current motion.
        private float time;
        // Offsets the idle and cheer cycles, so a crowd does not move as one.
        private float phase;
        private bool walking;
        private AnimationClip clip;

        /// <summary>Seconds the death motion takes.</summary>
        public float DeathLength
        {
            get { return DieLength; }
        }

        /// <summary>False: no clip is played, so a death is laid down by the caller.</summary>
        public bool HasDeathClip
        {
            get { return false; }
        }

        /// <summary>
        /// Adds the motions to a model made from entry (whose clips are not sampled); phase (seconds) offsets its
        /// idle cycle.
        /// </summary>
        public static FoeModel Attach(GameObject go, FoeModels.Entry entry, float phase)
        {
            if (go == null) return null;
            FoeModel fm = go.AddComponent<FoeModel>();
            fm.phase = phase;
            foreach (Transform child in go.transform)
                if (child.childCount > 0) { fm.rig = child; break; }
            if (fm.rig != null) fm.rigRest = fm.rig.localRotation;
            return fm;
        }

        /// <summary>A swing at someone, then back to idling (or walking).</summary>
        public void Attack()
        {
            Begin(Motion.Attack);
        }

        /// <summary>A flinch from a blow.</summary>
        public void Hit()
        {
            Begin(Motion.Hit);
        }

        /// <summary>Slumps and stays down.</summary>
        public void Die()
        {
            Begin(Motion.Die);
        }

        /// <summary>The idle cycle.</summary>
        public void Idle()
        {
            walking = false;
            Begin(Motion.Idle);
        }

        /// <summary>Stands still in the rest pose, the one the callers measure the body in.</summary>
        public void Pose()
        {
            Begin(Motion.Still);
        }

        /// <summary>Cheers (bounces with joy) from the given phase, or goes back to idling.</summary>
        public void Cheer(bool on, float phase)
        {
            this.phase = phase;
            Begin(on ? Motion.Cheer : Motion.Idle);
        }

        /// <summary>Walks in place while the caller moves the body, or stops walking.</summary>
        public void SetWalking(bool walking)
        {
            if (walking == this.walking) return;
            this.walking = walking;
            if (motion == Motion.Idle || motion == Motion.Walk || motion == Motion.Still)
                Begin(walking ? Motion.Walk : Motion.Idle);
        }

        /// <summary>
        /// Takes up one of the model's own clips (from its entry). sustainFrom and sustainTo mark the share of
        /// the clip that would hold; without sampling the body keeps its idle motion.
        /// </summary>
        public void PlayClip(AnimationClip clip, bool loop, float sustainFrom, float sustainTo)
        {
            this.clip = clip;
            Begin(Motion.Clip);
        }

        /// <summary>True while the given clip is the one taken up last.</summary>
        public bool Playing(AnimationClip clip)
        {
            return motion == Motion.Clip && clip != null && this.clip == clip;
        }

        /// <summary>Jumps the current motion to t seconds, e.g. to the end of a death.</summary>
        public void Seek(float t)
        {
            time = Mathf.Max(0f, t);
            Apply();
        }

        private void Begin(Motion next)
        {
            motion = next;
            time = 0f;
            if (next != Motion.Clip) clip = null;
            Apply();
        }

        private void Update()
        {
            time += Time.deltaTime;
            // One-off motions end in the cycle the body was in before.
            if ((motion == Motion.Attack && time >= AttackLength) || (motion == Motion.Hit && time >= HitLength))
                Begin(walking ? Motion.Walk : Motion.Idle);
            Apply();
        }

        // Turns the rig from its rest pose: x leans forward, z rocks from side to side.
        private void Apply()
        {
            if (rig == null) return;
            float lean = 0f, rock = 0f;
            float t = time + phase;
            switch (motion)
            {
                case Motion.Idle:
                case Motion.Clip:
                    lean = 1.5f * Mathf.Sin(t * 1.3f);
                    rock = 2f * Mathf.Sin(t * 0.7f);
                    break;
                case Motion.Walk:
                    lean = 5f;
                    rock = 6f * Mathf.Sin(t * 2f * Mathf.PI * 1.6f);
                    break;
                case Motion.Attack:
                    lean = 25f * Mathf.Sin(Mathf.Clamp01(time / AttackLength) * Mathf.PI);
                    break;
                case Motion.Hit:
                    lean = -12f * Mathf.Sin(Mathf.Clamp01(time / HitLength) * Mathf.PI);
                    break;
                case Motion.Die:
                    lean = 35f * Mathf.SmoothStep(0f, 1f, time / DieLength);
                    rock = 10f * Mathf.SmoothStep(0f, 1f, time / DieLength);
                    break;
                case Motion.Cheer:
                    lean = -6f * Mathf.Abs(Mathf.Sin(t * Mathf.PI * 1.5f));
                    rock = 8f * Mathf.Sin(t * Mathf.PI * 1.5f);
                    break;
            }
            rig.localRotation = rigRest * Quaternion.Euler(lean, 0f, rock);
        }
    }
}
