using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The tavern hall: a room the party walks into, with whoever would join them standing at the
    /// bar under their names, while the tavern's own script runs its business over it.
    /// </summary>
    public partial class Game : MonoBehaviour
    {
        /// <summary>The names the next tavern build stands at the bar.</summary>
        private List<string> tavernNames = new List<string>();

        /// <summary>Figures for the volunteers at the bar, taken in turn.</summary>
        private static readonly string[] TavernFolk = {
            "BRB_Worker_brown", "WK_Light_Infantry_A_green", "NPC_Character_female_02", "BRB_Worker_tan",
            "WK_Spearman_A_red", "BRB_Druid_B_brown", "NPC_Character_female_03" };

        /// <summary>
        /// A tavern is entered as a room of its own: any tavern or inn, whenever a film could
        /// play, since its first visit opens with one.
        /// </summary>
        bool TavernDue(Place p)
        {
            return p != null && p.kind == 2 && p.sub == 2 && FilmsAllowed();
        }

        /// <summary>
        /// Who the tavern's script would offer as volunteers, read off a dry run of it: each
        /// name follows its letter in the volunteer list, as in "|C|)|Pell|".
        /// </summary>
        List<string> TavernVolunteers(Place tp)
        {
            var names = new List<string>();
            if (tp == null) return names;
            string text = TavernProbeText(tp);
            // Neighbouring entries share the bar between them, so each search starts on the bar
            // that closed the last name.
            Match m = TavernNameRx.Match(text);
            while (m.Success)
            {
                string n = m.Groups[1].Value.Trim();
                if (n.Length > 0 && !names.Contains(n)) names.Add(n);
                m = TavernNameRx.Match(text, m.Index + m.Length - 1);
            }
            return names;
        }

        /// <summary>
        /// Into the tavern: the room is raised with the volunteers at the bar, the party walks
        /// in (on a first visit, or when replayed), and then the tavern's business goes on
        /// through then. A replay only shows the room.
        /// </summary>
        IEnumerator TavernEnter(Place tp, bool first, List<string> volunteers, Action then, bool replay)
        {
            tavernNames = volunteers ?? new List<string>();
            tavernScriptAsked = false;
            tavernIdle = 0f;
            if (!hallOn) HallBegin(false, 8);
            // Another scene holds the arena; the tavern's business goes on without the room.
            if (!hallOn || hallKind != 8)
            {
                if (then != null) then();
                yield break;
            }
            if (first || replay) yield return TavernWalkIn(tp);
            else
            {
                Sfx.Play("step_wood", 0.5f, 0.8f);
                if (tavernDoor != null) tavernDoor.localRotation = Quaternion.Euler(0f, -100f, 0f);
            }
            if (then != null)
            {
                tavernScriptAsked = true;
                then();
            }
        }

        /// <summary>The walk in: through the door, and round to the bar and who stands at it.</summary>
        IEnumerator TavernWalkIn(Place tp)
        {
            FilmBegin("tavern", true, 0, true);
            List<GameObject> heroes = FilmParty(new Vector3(0f, 0f, -6.5f), 0f, 1f);
            List<Vector3> from = FilmSpots(heroes);
            // In the slums the room is Purgatory's own; elsewhere it goes by its name.
            string where = tp != null && !string.IsNullOrEmpty(tp.label) && map != null && map.id != 71
                ? tp.label : Sentences(BeatText("purgatory"), 1, 1);
            Sfx.Play("step_wood", 0.6f, 0.7f);
            FilmSound("CROWD_Cheer_On_01_mono_loop", 0.08f, 0.7f, true);

            // 1. The door swings and the party comes in out of the street.
            FilmNote(where);
            FilmCam(new Vector3(2.6f, 2.2f, 7.5f), new Vector3(0f, 1.4f, -4f), 54f, true);
            yield return FilmRun(6f, k =>
            {
                if (tavernDoor != null) tavernDoor.localRotation = Quaternion.Euler(0f, -100f * Ease(Mathf.Clamp01(k * 4f)), 0f);
                FilmWalk(heroes, from, new Vector3(0f, 0f, 8f), Mathf.Clamp01(k * 1.2f - 0.1f), true);
                filmPos = Vector3.Lerp(new Vector3(2.6f, 2.2f, 7.5f), new Vector3(3.2f, 2f, 5f), Ease(k));
                filmLook = Vector3.Lerp(new Vector3(0f, 1.4f, -4f), new Vector3(0f, 1.5f, 1f), Ease(k));
            });

            // 2. Round to the bar, along the faces and their names.
            FilmNote(tavernSeats.Count > 0 ? null
                : "Nobody here is looking to join you, but you can still change who travels with you.");
            FilmCam(new Vector3(-3.2f, 1.75f, 4.5f), new Vector3(-2.5f, 1.6f, 9.5f), 50f, true);
            yield return FilmRun(ReadSecs(filmCap, 6f, 8f), k =>
            {
                filmPos = Vector3.Lerp(new Vector3(-3.2f, 1.75f, 4.5f), new Vector3(2.6f, 1.75f, 4.8f), Ease(k));
                filmLook = Vector3.Lerp(new Vector3(-2.5f, 1.6f, 9.5f), new Vector3(2.5f, 1.6f, 9.5f), Ease(k));
            });
            FilmNote();
            FilmEnd();
            // The view is now the party's own, standing where they came to; their figures go.
            foreach (GameObject h in heroes) if (h != null) h.SetActive(false);
        }

        /// <summary>The reel's tavern: the room of a tavern on this map, else a bar of the names the game suggests for recruits.</summary>
        IEnumerator FilmTavernShow()
        {
            Place tp = null;
            foreach (Place p in places) if (p.kind == 2 && p.sub == 2) { tp = p; break; }
            List<string> names = TavernVolunteers(tp);
            // With no script to ask, the bar is stood with the first of the suggested names.
            for (int i = 0; names.Count < 4 && i < SuggestedNames.Length; i++)
                if (!names.Contains(SuggestedNames[i])) names.Add(SuggestedNames[i]);
            yield return TavernEnter(tp, true, names, null, true);
            if (arenaOn) LeaveArena();
        }

        /// <summary>
        /// The tavern room: plank floor, brick walls, the door behind the party, the bar ahead
        /// with a volunteer at it for each name, tables, a hearth and lanterns.
        /// </summary>
        void TavernBuild()
        {
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear();
            pitFolk.Clear(); pitFolkPos.Clear(); pitAssetFx.Clear();
            hallCast.Clear(); hallModels.Clear(); tavernSeats.Clear();
            hallRoot = new GameObject("Tavern");
            hallRoot.transform.position = pitOrigin;
            Transform r = hallRoot.transform;
            Material floor = HallMat(ProceduralArt.Planks(new Color(0.42f, 0.3f, 0.19f), 11), Color.white, 4f, 5f, 0.12f);
            Material wall = HallMat(ProceduralArt.Bricks(new Color(0.46f, 0.38f, 0.3f), 23), Color.white, 3f, 1.5f, 0.05f);
            Material wood = HallMat(null, new Color(0.3f, 0.19f, 0.11f), 1f, 1f, 0.2f);
            Material dark = HallMat(null, new Color(0.15f, 0.1f, 0.06f), 1f, 1f, 0.1f);
            Material pewter = HallMat(null, new Color(0.5f, 0.5f, 0.52f), 1f, 1f, 0.5f);

            // The room runs from the street door at z = -4 to the wall behind the bar at z = 14.
            PitBox(r, new Vector3(0f, -0.15f, 5f), new Vector3(14f, 0.3f, 18.4f), floor);
            PitBox(r, new Vector3(0f, 4.35f, 5f), new Vector3(14f, 0.3f, 18.4f), dark);
            PitBox(r, new Vector3(0f, 2.1f, 14.2f), new Vector3(14f, 4.2f, 0.4f), wall);
            foreach (float side in new[] { -1f, 1f })
            {
                PitBox(r, new Vector3(side * 7.2f, 2.1f, 5f), new Vector3(0.4f, 4.2f, 18.4f), wall);
                PitBox(r, new Vector3(side * 4.1f, 2.1f, -4.2f), new Vector3(6.2f, 4.2f, 0.4f), wall);
            }
            PitBox(r, new Vector3(0f, 3.3f, -4.2f), new Vector3(2f, 1.8f, 0.4f), wall);
            foreach (float z in new[] { -1f, 3f, 7f, 11f })
                PitBox(r, new Vector3(0f, 4.05f, z), new Vector3(14f, 0.3f, 0.35f), wood);
            // The door, hung at its left post.
            var hinge = new GameObject("Tavern door").transform;
            hinge.SetParent(r, false);
            hinge.localPosition = new Vector3(-1f, 0f, -4.1f);
            PitBox(hinge, new Vector3(1f, 1.2f, 0f), new Vector3(2f, 2.4f, 0.12f), wood);
            tavernDoor = hinge;

            // The bar, the shelves behind it and their bottles.
            PitBox(r, new Vector3(0f, 0.55f, 10.8f), new Vector3(10f, 1.1f, 0.8f), wood);
            PitBox(r, new Vector3(0f, 1.14f, 10.8f), new Vector3(10.4f, 0.08f, 1f), dark);
            for (int s = 0; s < 3; s++)
            {
                PitBox(r, new Vector3(0f, 1.4f + s * 0.7f, 13.7f), new Vector3(9f, 0.06f, 0.45f), wood);
                for (int b = 0; b < 9; b++)
                {
                    var bottle = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    Destroy(bottle.GetComponent<Collider>());
                    bottle.transform.SetParent(r, false);
                    bottle.transform.localPosition = new Vector3(-4f + b * 1f, 1.58f + s * 0.7f, 13.7f);
                    bottle.transform.localScale = new Vector3(0.14f, 0.15f, 0.14f);
                    bottle.GetComponent<Renderer>().sharedMaterial =
                        HallMat(null, Color.Lerp(new Color(0.2f, 0.4f, 0.2f), new Color(0.5f, 0.25f, 0.1f), (b + s) % 3 / 2f), 1f, 1f, 0.7f);
                }
            }
            // Tables with stools and mugs.
            foreach (Vector3 t in new[] { new Vector3(-3.8f, 0f, 4.5f), new Vector3(3.9f, 0f, 5.5f), new Vector3(-3.4f, 0f, 0.2f) })
            {
                PitBox(r, t + new Vector3(0f, 0.78f, 0f), new Vector3(1.5f, 0.07f, 1.5f), wood);
                PitBox(r, t + new Vector3(0f, 0.38f, 0f), new Vector3(0.16f, 0.76f, 0.16f), dark);
                for (int s = 0; s < 3; s++)
                {
                    float a = s * 2.1f;
                    PitBox(r, t + new Vector3(Mathf.Sin(a) * 1.2f, 0.24f, Mathf.Cos(a) * 1.2f), new Vector3(0.4f, 0.48f, 0.4f), wood);
                }
                PitBox(r, t + new Vector3(0.3f, 0.9f, 0.2f), new Vector3(0.12f, 0.16f, 0.12f), pewter);
            }
            // The hearth in the left wall.
            PitBox(r, new Vector3(-6.6f, 0.9f, 6f), new Vector3(0.9f, 1.8f, 2.6f), wall);
            PitBox(r, new Vector3(-6.2f, 0.12f, 6f), new Vector3(0.6f, 0.24f, 1.6f), dark);
            HallFlame(r, new Vector3(-6.1f, 0.3f, 6f), 1.4f);
            var fire = new GameObject("Hearth light").AddComponent<Light>();
            fire.transform.SetParent(r, false);
            fire.transform.localPosition = new Vector3(-5.2f, 1.2f, 6f);
            fire.type = LightType.Point; fire.range = 11f; fire.intensity = 1.4f; fire.color = new Color(1f, 0.58f, 0.28f);
            pitBraziers.Add(fire);
            // Lanterns over the bar and the tables.
            foreach (Vector3 p in new[] { new Vector3(-3f, 3.4f, 9.4f), new Vector3(3f, 3.4f, 9.4f), new Vector3(0f, 3.4f, 3f) })
            {
                PitBox(r, p, new Vector3(0.2f, 0.3f, 0.2f), HallMat(null, new Color(1f, 0.8f, 0.5f), 1f, 1f, 0f));
                var l = new GameObject("Lantern").AddComponent<Light>();
                l.transform.SetParent(r, false);
                l.transform.localPosition = p + Vector3.down * 0.4f;
                l.type = LightType.Point; l.range = 9f; l.intensity = 1.2f; l.color = new Color(1f, 0.72f, 0.42f);
                pitBraziers.Add(l);
            }

            // The keeper behind the bar, drinkers at two tables.
            HallActor(r, "Barkeep", "BRB_Worker_brown", new Vector3(0.6f, 0f, 12.3f), 180f, 1.8f);
            HallActor(r, "Drinker0", "BRB_Worker_tan", new Vector3(-3.8f, 0f, 5.7f), 170f, 1.72f);
            HallActor(r, "Drinker1", "BRB_Worker_green", new Vector3(3.9f, 0f, 4.3f), 20f, 1.75f);
            // The volunteers, at the bar and facing the room, each with a mark over the head
            // where the name is written.
            int n = Mathf.Min(tavernNames.Count, 7);
            for (int i = 0; i < n; i++)
            {
                float x = (i - (n - 1) * 0.5f) * 1.3f;
                HallActor(r, "Volunteer" + i, TavernFolk[i % TavernFolk.Length], new Vector3(x, 0f, 9.7f),
                          180f + (i % 2 == 0 ? -10f : 10f), 1.72f + (i % 3) * 0.05f);
                var mark = new GameObject("Name " + tavernNames[i]).transform;
                mark.SetParent(r, false);
                mark.localPosition = new Vector3(x, 2.2f, 9.7f);
                tavernSeats.Add(new TavernSeat { t = mark, name = tavernNames[i] });
            }

            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.3f, 0.23f, 0.17f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = 0.02f;
            RenderSettings.fogColor = new Color(0.06f, 0.04f, 0.03f);
            cam.backgroundColor = new Color(0.03f, 0.02f, 0.02f);
            // No portrait from an earlier hall speaks for anyone here.
            hallSpeakers.Clear();
        }

        /// <summary>
        /// While the tavern stands: once its business is done and the party is free again, they
        /// step back out into the street.
        /// </summary>
        void TavernTick()
        {
            if (filmOn || !tavernScriptAsked) return;
            bool free = state == State.Explore && !ScriptRunning && !scriptFinishing && !encounterPending && !busy
                && rosterMode == RosterMode.None && !rosterHub && questDlg == null && !beatOpenFlag;
            // A moment's grace, so a script that hands over to another scene is not cut short.
            tavernIdle = free ? tavernIdle + Time.unscaledDeltaTime : 0f;
            if (tavernIdle < 0.6f) return;
            tavernScriptAsked = false;
            tavernIdle = 0f;
            tavernSeats.Clear();
            Sfx.Play("step_wood", 0.5f, 0.8f);
            LeaveArena();
        }

        /// <summary>The names over the volunteers' heads, in the tavern and in its film.</summary>
        void DrawTavernNames()
        {
            if (tavernSeats.Count == 0 || cam == null) return;
            if (filmOn ? filmName != "tavern" : !(hallOn && hallKind == 8)) return;
            // The GUI is drawn on a 1280 by 720 canvas scaled to the screen's height and centred.
            float scale = Screen.height / 720f;
            float left = (Screen.width - 1280f * scale) * 0.5f;
            var st = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontSize = 18 };
            Color was = GUI.color;
            foreach (TavernSeat s in tavernSeats)
            {
                if (s == null || s.t == null || !s.t.gameObject.activeInHierarchy) continue;
                Vector3 sp = cam.WorldToScreenPoint(s.t.position);
                // Behind the camera, or too far off to read.
                if (sp.z < 0.3f || sp.z > 16f) continue;
                float x = (sp.x - left) / scale, y = (Screen.height - sp.y) / scale;
                float a = Mathf.Clamp01((16f - sp.z) / 4f);
                GUI.color = new Color(0f, 0f, 0f, 0.7f * a);
                GUI.Label(new Rect(x - 100f + 1.5f, y - 14f + 1.5f, 200f, 28f), s.name, st);
                GUI.color = new Color(1f, 0.88f, 0.55f, a);
                GUI.Label(new Rect(x - 100f, y - 14f, 200f, 28f), s.name, st);
            }
            GUI.color = was;
        }
    }
}
