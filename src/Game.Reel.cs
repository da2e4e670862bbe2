using System;
using System.Collections;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The reel's staged scenes: driving a scripted scene as someone sitting through it would,
    /// and the last scene, the Pit.
    /// </summary>
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Drives a scene the scripts are playing, for the reel. Each prompt stays up long
        /// enough to be read (wait seconds, else its reading time) and is then answered: a
        /// yes-or-no question by yes, a menu by the key answer gives (else its first choice),
        /// anything else with Enter. Fights are won once they have been seen, story cards close
        /// once read, and cutscenes play out untouched. It ends when the scene is over and the
        /// party stands free again, when the scene has left the map mapId, when the Pit or the
        /// credits take over, or after seconds.
        /// </summary>
        IEnumerator ReelDrive(float seconds, Func<string, bool> yes, Func<string, char> answer = null, float wait = 0f, int mapId = 0)
        {
            float t0 = Time.unscaledTime;
            bool begun = false;
            float promptSince = -1f, freeSince = -1f, fightSince = -1f;
            while (Time.unscaledTime - t0 < seconds)
            {
                if (creditsOpen || pitOn) yield break;
                float now = Time.unscaledTime;
                bool free = state == State.Explore && !hallOn && !arenaOn && !filmOn && !ScriptRunning
                    && !scriptFinishing && !busy && !beatOpenFlag && !encounterPending;
                if (!free) begun = true;
                if (begun && mapId != 0 && map != null && map.id != mapId) yield break;
                // A scene that has ended, or one that never began.
                if (!free) freeSince = -1f;
                else if (freeSince < 0f) freeSince = now;
                else if (now - freeSince > (begun ? 1.5f : 10f)) yield break;

                if (filmOn || hallCine || arenaCine)
                {
                    promptSince = -1f;
                    yield return null;
                    continue;
                }
                if (state == State.Script && scriptHost != null)
                {
                    if (scriptHost.Pending != ScriptHost.None && scriptHost.Pending != ScriptHost.Fight)
                    {
                        string text = scriptHost.Snapshot();
                        if (promptSince < 0f) promptSince = now;
                        if (now - promptSince >= ReelHold(text, wait))
                        {
                            if (scriptHost.Pending == ScriptHost.YesNoReq) scriptHost.YesAnswer = yes == null || yes(text);
                            else if (scriptHost.Pending == ScriptHost.MenuReq) scriptHost.KeyAnswer = answer != null ? answer(text) | 0x80 : 155;
                            else if (scriptHost.Pending == ScriptHost.Line) scriptHost.LineAnswer = "";
                            else scriptHost.KeyAnswer = 141;
                            scriptHost.Release();
                            promptSince = -1f;
                        }
                    }
                    else if (scriptFinishing && !ScriptRunning)
                    {
                        // The last words of a script wait for a key; they get their reading time.
                        if (promptSince < 0f) promptSince = now;
                        if (now - promptSince >= ReelHold(scriptHost.Snapshot(), wait)) { FinishScript(); promptSince = -1f; }
                    }
                    else promptSince = -1f;
                }
                else promptSince = -1f;

                if (state == State.Combat)
                {
                    // The foes march in and the fight is seen a moment, then it is won.
                    if (fightSince < 0f) fightSince = now;
                    if (!busy && now - fightSince > 2.5f)
                    {
                        foreach (var a in actors) if (a != null) a.Lunge();
                        yield return new WaitForSecondsRealtime(0.9f);
                        if (state == State.Combat)
                        {
                            foreach (var m in foes) m.hp = 0;
                            Victory();
                        }
                        fightSince = -1f;
                        continue;
                    }
                }
                else fightSince = -1f;

                if (beatOpenFlag && beat != null && BeatShown() >= beat.text.Length
                    && now - beatStart > ReelHold(beat.text, wait))
                    beatOpenFlag = false;
                yield return null;
            }
        }

        /// <summary>How long the reel leaves a prompt up: the given wait, else its reading time.</summary>
        static float ReelHold(string text, float wait)
        {
            return wait > 0f ? wait : ReadSecs(text, 2.5f, 8f);
        }

        /// <summary>
        /// The reel's last scene. The party, carrying Namtar's remains, stands on the finger of
        /// rock on Magan; the rite plays as a player would play it, up the stair to the ledge and
        /// the remains into the Pit, and the game runs on by itself to its closing cards and the
        /// credits.
        /// </summary>
        IEnumerator ReelPit()
        {
            int at = Array.FindIndex(file.maps, m => m.id == FinalMapId);
            if (at < 0 || party.Length == 0) { Debug.Log("[Reel] the pit needs map " + FinalMapId + " and a party"); yield break; }
            if (!HasRemains()) party[0].items.Add(new Item { name = RemainsName });
            // Cards and credits close by themselves, and the way out is taken when it opens.
            finaleAuto = true;
            LoadMap(at, FinalEdgeX, FinalEdgeY - 1);
            yield return ReelSettle(1.5f);
            Pose(FinalEdgeX, FinalEdgeY, 2);
            reelCard = null;
            reelShow = true;
            reelInT0 = Time.unscaledTime;
            if (!finaleBusy) StartCoroutine(FinaleRitual());
            for (float t = 0f; t < 60f && !pitOn; t += Time.unscaledDeltaTime) yield return null;
            // Along the causeway and up the stair, at a walk; the pit's own step eases the eye
            // to the ground and takes the ledge once it is reached.
            while (pitOn && pitPhase == PitPhase.Walk)
            {
                if (!beatOpenFlag)
                {
                    float dt = Time.unscaledDeltaTime;
                    float z = Mathf.Min(pitPos.z + 4.2f * dt, -11f);
                    float x = Mathf.MoveTowards(pitPos.x, 0f, 2f * dt);
                    // The stair is taken from its foot, straight on.
                    if (z > -28.3f && Mathf.Abs(x) < 2.45f) pitInLedge = true;
                    else if (z > -28.3f) z = -28.3f;
                    pitPos = new Vector3(x, pitPos.y, z);
                    pitYaw = Mathf.MoveTowardsAngle(pitYaw, 0f, 60f * dt);
                }
                yield return null;
            }
            // A moment on the ledge, then the remains go over.
            for (float t = 0f; t < 12f && pitOn && pitPhase == PitPhase.Ledge; t += Time.unscaledDeltaTime)
            {
                if (t > 1.5f && !beatOpenFlag) pitAutoThrow = true;
                yield return null;
            }
            for (float t = 0f; t < 300f && !creditsOpen && (pitOn || finaleBusy); t += Time.unscaledDeltaTime)
                yield return null;
        }
    }
}
