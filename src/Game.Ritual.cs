using System.Collections;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The sword rite at the shrine on Nisir, played in the world itself when films may not
    /// play: the sky darkens, lightning strikes the raised blade three times, and the party is
    /// charged.
    /// </summary>
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// The rite for a hero's sword, without the film: the blade is held up before the view,
        /// the storm strikes it, then the quest moves on and the item is used, as after the film.
        /// </summary>
        IEnumerator SwordRitual(int heroIndex, int slot)
        {
            ritualBusy = true;
            Say(party[heroIndex].name + " lifts the Sword of Freedom before the faceless god.");
            // The view shivers under each strike.
            RitualShaker shaker = cam.gameObject.AddComponent<RitualShaker>();
            shaker.g = this;
            GameObject sword = MakeRitualSword(cam.transform);
            Vector3 low = new Vector3(0.2f, -0.95f, 1.25f), high = new Vector3(0.12f, -0.4f, 1.2f);
            sword.transform.localPosition = low;
            sword.transform.localRotation = Quaternion.Euler(-8f, 0f, -6f);
            RitualSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.6f, 0.8f);

            // The blade comes up and the sky goes dark over it.
            for (float t = 0f; t < 1.6f; t += Time.unscaledDeltaTime)
            {
                float k = Ease(t / 1.6f);
                ritualDim = 0.55f * k;
                sword.transform.localPosition = Vector3.Lerp(low, high, k);
                yield return null;
            }
            // Three strikes, each sold with a crash and the shiver under it.
            string[] crash = { "THUNDER_Clap_Rumble_01_stereo", "DESTRUCTION_Rocks_01_mono", "THUNDER_Clap_Rumble_03_stereo" };
            for (int pass = 0; pass < 3; pass++)
            {
                Vector3 tip = sword.transform.position + sword.transform.up * 1.3f;
                Vector3 sky = tip + cam.transform.forward * 12f + cam.transform.right * ((pass - 1) * 9f) + Vector3.up * 45f;
                StartCoroutine(FlashBolt(sky, tip, 0.45f, 3f, 0.55f, 6f, true));
                ritualFlash = 1f;
                ritualShake = 0.02f + pass * 0.01f;
                RitualSound(crash[pass], 0.9f, 1f - pass * 0.1f);
                Sfx.Play("sun", 0.6f, 0.8f + pass * 0.15f);
                for (float t = 0f; t < 1.1f; t += Time.unscaledDeltaTime)
                {
                    ritualFlash = Mathf.MoveTowards(ritualFlash, 0f, Time.unscaledDeltaTime * 2.2f);
                    ritualShake = Mathf.MoveTowards(ritualShake, 0f, Time.unscaledDeltaTime * 0.04f);
                    yield return null;
                }
            }
            // The storm lets go; the light comes back and the blade goes down.
            for (float t = 0f; t < 1.2f; t += Time.unscaledDeltaTime)
            {
                float k = t / 1.2f;
                ritualDim = 0.55f * (1f - k);
                ritualFlash = Mathf.MoveTowards(ritualFlash, 0f, Time.unscaledDeltaTime * 2.2f);
                ritualShake = Mathf.MoveTowards(ritualShake, 0f, Time.unscaledDeltaTime * 0.04f);
                sword.transform.localPosition = Vector3.Lerp(high, low, Ease(k));
                yield return null;
            }
            ritualDim = 0f; ritualFlash = 0f; ritualShake = 0f;
            Destroy(shaker);
            Destroy(sword);
            ritualBusy = false;
            Float("The party is charged with supernatural energy!", new Vector2(640f, 150f), new Color(0.85f, 0.93f, 1f), true, 1.3f);
            // As after the film: the stage and the mark first, the item used last.
            questStage["swordraised"] = 1;
            ritualDone = true;
            UseItemHere(heroIndex, slot);
        }

        /// <summary>The rite's darkened sky and the white of each strike, over the whole view.</summary>
        void DrawRitual()
        {
            if (ritualDim <= 0.001f && ritualFlash <= 0.001f) return;
            Color was = GUI.color;
            if (ritualDim > 0.001f)
            {
                GUI.color = new Color(0.01f, 0.01f, 0.04f, Mathf.Clamp01(ritualDim));
                // Drawn far past the 1280 by 720 canvas so wide screens are covered too.
                GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
            }
            if (ritualFlash > 0.001f)
            {
                GUI.color = new Color(0.86f, 0.9f, 1f, Mathf.Clamp01(ritualFlash) * 0.85f);
                GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
            }
            GUI.color = was;
        }
    }
}
