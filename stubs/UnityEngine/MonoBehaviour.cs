// Stand-in for the Unity engine: script components, their coroutines and delayed calls.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Base class of game scripts. The engine calls their message methods (Awake, OnEnable, Start,
    /// Update, LateUpdate, OnGUI, OnDisable, OnDestroy) by name, whatever their visibility.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>Awake has run.</summary>
        internal bool awoken;

        /// <summary>Start has run (or been started).</summary>
        internal bool started;

        /// <summary>OnEnable has been sent and OnDisable not yet.</summary>
        internal bool live;

        /// <summary>Starts a coroutine; it runs at once up to its first yield.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Runtime.StartCoroutine(this, routine);
        }

        /// <summary>Stops every coroutine this behaviour started.</summary>
        public void StopAllCoroutines()
        {
            Runtime.StopCoroutines(this);
        }

        /// <summary>Calls the named method of this behaviour after <paramref name="time"/> seconds of game time.</summary>
        public void Invoke(string methodName, float time)
        {
            Runtime.Invoke(this, methodName, time);
        }

        /// <summary>Cancels the pending Invoke calls of the named method on this behaviour.</summary>
        public void CancelInvoke(string methodName)
        {
            Runtime.CancelInvoke(this, methodName);
        }
    }

    /// <summary>Base of the values a coroutine yields to wait.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine; yielding it waits until it has finished.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;

        /// <summary>The routine and the nested routines it is waiting on, innermost last.</summary>
        internal readonly List<IEnumerator> stack = new List<IEnumerator>();

        internal bool finished;
        internal int resumeFrame;
        internal double resumeTime;
        internal bool atEndOfFrame;
        internal Coroutine waitingOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Add(routine);
        }
    }

    /// <summary>Waits the given number of seconds of game time (scaled by Time.timeScale).</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>Waits until the end of the frame, after OnGUI.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
        public WaitForEndOfFrame()
        {
        }
    }

    /// <summary>A wait that the coroutine polls once a frame until keepWaiting turns false.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        /// <summary>True while the coroutine should keep waiting.</summary>
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    /// <summary>Waits the given number of seconds of unscaled time, so it also runs while Time.timeScale is 0.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float waitTime;
        private float waitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public override bool keepWaiting
        {
            get
            {
                // As in Unity, the clock starts at the first poll, which is the moment of the yield.
                if (waitUntil < 0f)
                    waitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < waitUntil;
                if (!wait)
                    waitUntil = -1f;
                return wait;
            }
        }
    }
}
