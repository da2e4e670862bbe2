using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// Films of the slums and the four roads of magic, and what every film shares: whether a
    /// film may play, beams of light across a set, trees, and the story's own lines for captions.
    /// </summary>
    public partial class Game : MonoBehaviour
    {
        // ---------- when a film may play ----------

        /// <summary>
        /// Whether a film may start now. Never over another film, an arena or hall, or the pit:
        /// a film parks the world it cuts away from and puts it back when it ends, and those
        /// scenes have parked it already. Nor while a self-test tour holds the story back: the
        /// films are the story's set pieces and wait with its beats.
        /// </summary>
        bool FilmsAllowed()
        {
            return !filmOn && !arenaOn && !pitOn && !tourHideHud && !BeatsHeldBackForTour();
        }

        // ---------- beams, glows and trees for a film's set ----------

        /// <summary>A beam of light between two points of the set, fading out over its life.</summary>
        void FilmBeam(Vector3 from, Vector3 to, Color color, float width, float life)
        {
            StartCoroutine(FilmBeamCo(from, to, color, width, life));
        }

        /// <summary>
        /// The beam itself: a soft-edged strip from one point of the set to another, turned about
        /// its own length to face the camera. It flares in, flickers, and is gone by the end of
        /// its life.
        /// </summary>
        IEnumerator FilmBeamCo(Vector3 from, Vector3 to, Color color, float width, float life)
        {
            // With the set gone, or the two ends on one spot, there is nothing to draw.
            if (filmRoot == null || (to - from).sqrMagnitude < 0.0001f) yield break;
            Transform root = FR;
            Material mat = PitSprite(PitBeamTex(), new Color(color.r, color.g, color.b, 0f), 3150);
            GameObject beam = HallQuad(root, (from + to) * 0.5f, Vector3.zero,
                                       new Vector2(width, (to - from).magnitude), mat);
            beam.name = "Film beam";
            for (float t = 0f; t < life && beam != null && root != null; t += Time.unscaledDeltaTime)
            {
                // The strip's length lies along the beam; it turns about that line toward the eye.
                Vector3 a = root.TransformPoint(from), b = root.TransformPoint(to);
                Vector3 axis = (b - a).normalized;
                Vector3 look = Vector3.ProjectOnPlane(beam.transform.position - cam.transform.position, axis);
                if (look.sqrMagnitude > 0.0001f) beam.transform.rotation = Quaternion.LookRotation(look, axis);
                // Full in a sixth of a second, then down to nothing at the end.
                float k = Mathf.Clamp01(t / 0.16f) * (1f - t / life);
                mat.color = new Color(color.r, color.g, color.b,
                                      color.a * k * (0.85f + 0.15f * Mathf.Sin(t * 37f)));
                yield return null;
            }
            if (beam != null) Destroy(beam);
        }

        /// <summary>A soft glow on the set that always turns to face the camera.</summary>
        GameObject FilmGlowSprite(Vector3 pos, float size, Color c)
        {
            GameObject g = FilmHalo(pos, new Vector2(size, size), c, Vector3.zero);
            g.AddComponent<FilmFaceCam>().cam = cam;
            return g;
        }

        /// <summary>
        /// A tree for a film's set: a tapering trunk under a crown of leaf clumps. Its shape comes
        /// from where it stands, so a set built again grows the same wood.
        /// </summary>
        void FilmTree(Vector3 at, float height, Material bark, Material leaf)
        {
            // A fixed hash of the spot stands in for a random draw, so the caller's own sequence
            // of draws is left alone.
            float h1 = Mathf.Repeat(Mathf.Sin(at.x * 12.9898f + at.z * 78.233f) * 43758.547f, 1f);
            float h2 = Mathf.Repeat(h1 * 91.7f + 0.37f, 1f);
            float trunk = height * 0.62f;
            float r = 0.16f + height * 0.022f;
            PitObj("Tree", FR, PitCone(r, r * 0.5f, -0.2f, trunk + 0.4f, 7, false, false, 2f), bark)
                .transform.localPosition = at;
            // Three or four clumps round the top of the trunk, and one above them.
            int clumps = 3 + (h1 > 0.5f ? 1 : 0);
            for (int i = 0; i < clumps; i++)
            {
                float a = (i / (float)clumps + h2) * Mathf.PI * 2f;
                float s = height * (0.26f + 0.1f * Mathf.Repeat(h1 * 7f + i * 0.37f, 1f));
                Vector3 c = at + new Vector3(Mathf.Sin(a) * height * 0.13f,
                                             trunk + height * (0.04f + 0.08f * i / clumps),
                                             Mathf.Cos(a) * height * 0.13f);
                FilmPrim(PrimitiveType.Sphere, c, new Vector3(s * 1.2f, s * 0.85f, s * 1.1f), leaf)
                    .transform.localRotation = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f);
            }
            FilmPrim(PrimitiveType.Sphere, at + Vector3.up * (trunk + height * 0.24f),
                     new Vector3(0.3f, 0.34f, 0.3f) * height, leaf);
        }

        // ---------- the story's own words, for captions ----------

        /// <summary>The chronicle's line for a deed, by its id; null for an unknown id.</summary>
        static string ChronicleLine(string id)
        {
            foreach (Chron c in Chronicle) if (c.id == id) return c.text;
            return null;
        }

        /// <summary>The text of a story beat, by its id; null for an unknown id.</summary>
        static string BeatText(string id)
        {
            foreach (Beat b in Beats) if (b.id == id) return b.text;
            return null;
        }

        /// <summary>
        /// Some sentences out of a text: count of them from the first (counted from 0). A text
        /// shorter than that gives what it has.
        /// </summary>
        static string Sentences(string text, int first, int count)
        {
            if (text == null) return null;
            string[] s = SentenceEnd.Split(text);
            if (first >= s.Length) return null;
            return string.Join(" ", s, first, Mathf.Min(count, s.Length - first));
        }

        /// <summary>The road of magic taught in a school.</summary>
        static MagicRoad RoadOf(Skill school)
        {
            foreach (MagicRoad r in MagicRoads) if (r.school == school) return r;
            return null;
        }

        // ---------- meeting Marrow ----------

        /// <summary>
        /// The slums at night: a back alley, the gnome's lit shop window, and the hedge-wizard
        /// beside it, calling the party over to his cellar.
        /// </summary>
        IEnumerator FilmMarrowMeet()
        {
            FilmBegin("marrowmeet", true, 0, false);
            Color night = new Color(0.03f, 0.035f, 0.06f);
            RenderSettings.ambientLight = new Color(0.2f, 0.21f, 0.3f);
            RenderSettings.fogColor = night; RenderSettings.fogDensity = 0.035f;
            cam.backgroundColor = night;
            Material mud = new Material(Shader.Find("Standard"))
            {
                mainTexture = ProceduralArt.Flagstones(new Color(0.3f, 0.27f, 0.23f), 3),
                mainTextureScale = new Vector2(6f, 14f)
            };
            Material plank = new Material(Shader.Find("Standard"))
            {
                mainTexture = ProceduralArt.Planks(new Color(0.36f, 0.27f, 0.18f), 7),
                mainTextureScale = new Vector2(2f, 1f)
            };
            Material wall = FilmStone(new Color(0.4f, 0.37f, 0.33f), 3, 3f, 2f);
            Material dark = FilmMat(new Color(0.12f, 0.09f, 0.07f), 0.1f, 0f);
            Material window = FilmGlow(new Color(0.95f, 0.7f, 0.35f), 1.6f);

            // The alley runs north between two rows of shacks.
            FilmBox(new Vector3(0f, -0.1f, 2f), new Vector3(14f, 0.2f, 40f), mud);
            for (int i = 0; i < 6; i++)
                foreach (float side in new[] { -1f, 1f })
                {
                    float z = -14f + i * 5.5f + (side > 0 ? 1.2f : 0f);
                    float h = 3.2f + ((i * 7 + (side > 0 ? 3 : 0)) % 4) * 0.45f;
                    FilmBox(new Vector3(side * 5f, h * 0.5f, z), new Vector3(3.6f, h, 5f), i % 2 == 0 ? plank : wall);
                    FilmBox(new Vector3(side * 4.6f, h + 0.15f, z), new Vector3(4.4f, 0.3f, 5.4f), dark)
                        .transform.localRotation = Quaternion.Euler(0f, 0f, side * -8f);
                }
            // The gnome's shop on the left: its window lit, a sign over the door.
            FilmBox(new Vector3(-3.18f, 1.6f, 6f), new Vector3(0.06f, 1.1f, 1.6f), window);
            FilmLight(new Vector3(-2.2f, 1.8f, 6f), new Color(1f, 0.72f, 0.4f), 7f, 1.6f, true);
            FilmBox(new Vector3(-2.7f, 3f, 8.2f), new Vector3(0.08f, 0.6f, 1.4f), plank);
            // The cellar hatch on the right, in front of Marrow's door.
            Transform hatch = new GameObject("Cellar hatch").transform;
            hatch.SetParent(FR, false);
            hatch.localPosition = new Vector3(1.9f, 0.02f, 9.6f);
            FilmBox(new Vector3(0.6f, 0.03f, 0f), new Vector3(1.2f, 0.06f, 1.3f), plank, hatch);
            // A lantern on a post halfway down.
            FilmBox(new Vector3(2.6f, 1.3f, 0f), new Vector3(0.14f, 2.6f, 0.14f), dark);
            FilmPrim(PrimitiveType.Sphere, new Vector3(2.6f, 2.7f, 0f), Vector3.one * 0.22f,
                     FilmGlow(new Color(1f, 0.75f, 0.4f), 1.4f));
            FilmLight(new Vector3(2.3f, 2.8f, 0f), new Color(1f, 0.7f, 0.4f), 9f, 1.4f, true);
            FilmLight(new Vector3(0f, 9f, 4f), new Color(0.45f, 0.5f, 0.8f), 30f, 0.7f);
            FilmMotes(new Vector3(0f, 2f, 2f), new Color(0.8f, 0.8f, 0.75f, 0.4f), 6f, 7f, 0.15f, 0.05f, 8f, 0f);

            GameObject marrow = FilmActor("Marrow", "BRB_Druid_B_brown", new Vector3(1.5f, 0f, 8.2f), 200f, 1.65f);
            FilmTalkSetup(marrow, "MARROW");
            List<GameObject> heroes = FilmParty(new Vector3(0f, 0f, -12f), 0f, 1.1f);
            List<Vector3> from = FilmSpots(heroes);
            FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.08f, 0.8f, true);

            // The alley, walked in from its south end.
            string found = RoadOf(Skill.LowMagic).found;
            FilmNote(Sentences(found, 0, 1));
            FilmCam(new Vector3(0.8f, 4.5f, -17f), new Vector3(0f, 1.6f, 6f), 58f, true);
            filmBlack = 1f;
            yield return FilmRun(7f, k =>
            {
                filmBlack = Mathf.Clamp01(1f - k * 3f);
                FilmWalk(heroes, from, new Vector3(0f, 0f, 9f), k, true);
                filmPos = Vector3.Lerp(new Vector3(0.8f, 4.5f, -17f), new Vector3(-1.6f, 2f, -6.5f), Ease(k));
            });

            // The shop window, then the figure beside it.
            FilmNote(Sentences(found, 1, 1));
            FilmCam(new Vector3(-0.6f, 1.7f, 2.4f), new Vector3(-3.2f, 1.7f, 6f), 46f, true);
            yield return FilmRun(ReadSecs(filmCap, 5f, 8f), k =>
            {
                filmLook = Vector3.Lerp(new Vector3(-3.2f, 1.7f, 6f), new Vector3(1.5f, 1.5f, 8.2f), Ease(Mathf.Clamp01(k * 1.4f)));
                filmPos = Vector3.Lerp(new Vector3(-0.6f, 1.7f, 2.4f), new Vector3(0.2f, 1.65f, 4.8f), Ease(k));
            });

            // He calls them over.
            FoeModel mfm = FilmModel("Marrow");
            if (mfm != null) mfm.Attack();
            FilmNote("\"Psst. You, with the walked-out look. Yes, you.\"", "MARROW");
            FilmCam(new Vector3(0.4f, 1.6f, 6.3f), new Vector3(1.5f, 1.45f, 8.2f), 38f, true);
            yield return FilmRun(4.5f, k => filmPos = Vector3.Lerp(new Vector3(0.4f, 1.6f, 6.3f), new Vector3(0.7f, 1.55f, 6.8f), k));

            // Something stirs under the hatch.
            Sfx.Play("mgrowl", 0.5f, 1.9f);
            filmShake = 0.02f;
            ParticleSystem dust = FilmBurst(new Vector3(2.5f, 0.1f, 9.6f), new Color(0.6f, 0.55f, 0.5f), 1.2f, 0.12f, 1.2f, 0.3f);
            dust.Emit(30);
            FilmNote(ChronicleLine("marrow"));
            FilmCam(new Vector3(-0.8f, 2.6f, 5.6f), new Vector3(2.2f, 0.3f, 9.6f), 50f, true);
            yield return FilmRun(5f, k =>
            {
                // The hatch lifts and drops twice as the vermin push at it.
                hatch.localRotation = Quaternion.Euler(0f, 0f, Mathf.Abs(Mathf.Sin(k * Mathf.PI * 4f)) * 9f * (1f - k));
                if (Mathf.Repeat(k * 4f, 1f) < 0.04f) Sfx.Play("hit", 0.3f, 1.6f);
                filmPos = Vector3.Lerp(new Vector3(-0.8f, 2.6f, 5.6f), new Vector3(-1.6f, 3.4f, 3.4f), Ease(k));
                filmLook = Vector3.Lerp(new Vector3(2.2f, 0.3f, 9.6f), new Vector3(1.4f, 1.2f, 8.4f), Ease(k));
            });
            FilmNote();
            FilmEnd();
        }

        // ---------- the four roads ----------

        /// <summary>
        /// A master teaches a road of magic: 0 Marrow the low arts, 1 Mystalvision the Sun, 2
        /// Utnapishtim High Magic, 3 Enkidu the Druid way. The party comes before the teacher,
        /// hears him, and the road passes into them as light.
        /// </summary>
        IEnumerator FilmTeach(int road)
        {
            road = Mathf.Clamp(road, 0, 3);
            string[] ids = { "lowroad", "sunroad", "highroad", "druidroad" };
            FilmBegin(ids[road], true, road == 3 ? 1 : 0, false);
            Skill school = road == 0 ? Skill.LowMagic : road == 1 ? Skill.SunMagic : road == 2 ? Skill.HighMagic : Skill.DruidMagic;
            string lore = RoadOf(school).lore;
            string speaker, quote, deed;
            Color light;
            Vector3 teacherAt, partyAt;
            GameObject teacher;
            if (road == 0)
            {
                speaker = "MARROW";
                quote = "\"The low arts are nothing grand: a little light, a little mending, a little luck.\"";
                deed = ChronicleLine("lowroad");
                light = new Color(0.7f, 0.85f, 1f);
                teacherAt = new Vector3(0f, 0f, 6f); partyAt = new Vector3(0f, 0f, -4.5f);
                TeachRoomLow();
                teacher = FilmActor("Teacher", "BRB_Druid_B_brown", teacherAt, 180f, 1.65f);
            }
            else if (road == 1)
            {
                speaker = "MYSTALVISION";
                quote = "\"The Sun is the school that mends and shines. It will heal you and light your way, "
                    + "and it will burn what is dark in this world.\"";
                deed = ChronicleLine("sunroad");
                light = new Color(1f, 0.8f, 0.35f);
                teacherAt = new Vector3(0f, 0.6f, 7f); partyAt = new Vector3(0f, 0f, -5f);
                TeachRoomSun();
                teacher = FilmActor("Teacher", "WK_Mage_A_white", teacherAt, 180f, 1.9f);
                FilmActor("Berengaria", "NPC_Character_female_02", new Vector3(-2.6f, 0f, 5.2f), 150f, 1.75f);
            }
            else if (road == 2)
            {
                speaker = "UTNAPISHTIM";
                quote = "\"Fire, ice, and the things between. Spend them as if each one were your last.\"";
                deed = ChronicleLine("highroad");
                light = new Color(0.62f, 0.5f, 1f);
                teacherAt = new Vector3(0.8f, 0f, 6.4f); partyAt = new Vector3(0f, 0f, -4.5f);
                TeachRoomHigh();
                teacher = FilmActor("Teacher", "WK_Mage_B_blue", teacherAt, 190f, 1.8f);
            }
            else
            {
                speaker = "ENKIDU";
                quote = "\"The wood remembers the old ways. Take what the Druids knew: the way of the elements and the beasts.\"";
                deed = ChronicleLine("druid");
                light = new Color(0.5f, 1f, 0.45f);
                teacherAt = new Vector3(0f, 0f, 14f); partyAt = new Vector3(0f, 0f, 2f);
                Material bark, leaf;
                FilmGroveSet(out bark, out leaf);
                teacher = FilmActor("Teacher", "BRB_Druid_A_green", teacherAt, 180f, 2.5f);
                if (teacher != null) Scenery.EnkiduDress(teacher);
                FilmActor("Hollin", "BRB_Druid_B_brown", new Vector3(2.4f, 0f, 11.6f), 215f, 1.7f);
            }
            FilmTalkSetup(teacher, speaker);
            List<GameObject> heroes = FilmParty(partyAt, 0f, 1.1f);
            List<Vector3> from = FilmSpots(heroes);
            Vector3 walk = new Vector3(0f, 0f, (teacherAt.z - partyAt.z) - 4.5f);

            // 1. The party comes before the master; the road's old lore over it.
            FilmNote(Sentences(lore, 0, 2));
            Vector3 p0 = partyAt + new Vector3(3.4f, 2.6f, -5.5f), p1 = partyAt + new Vector3(-2.4f, 1.9f, 1.5f);
            Vector3 l0 = teacherAt + Vector3.up * 1.4f;
            FilmCam(p0, l0, 56f, true);
            filmBlack = 1f;
            yield return FilmRun(ReadSecs(filmCap, 6f, 9f), k =>
            {
                filmBlack = Mathf.Clamp01(1f - k * 3f);
                FilmWalk(heroes, from, walk, Mathf.Clamp01(k * 1.3f), true);
                filmPos = Vector3.Lerp(p0, p1, Ease(k));
            });

            // 2. The master speaks.
            Vector3 face = teacherAt + Vector3.up * 1.45f;
            Vector3 c0 = teacherAt + new Vector3(-1.2f, 1.55f, -3.2f), c1 = teacherAt + new Vector3(-0.7f, 1.5f, -2.5f);
            FilmNote(quote, speaker);
            FilmCam(c0, face, 38f, true);
            yield return FilmRun(ReadSecs(quote, 5f, 9f), k => filmPos = Vector3.Lerp(c0, c1, Ease(k)));

            // 3. The road passes into them: light from the master's hands to every hero.
            FilmNote();
            FoeModel tfm = FilmModel("Teacher");
            if (tfm != null) tfm.Attack();
            Sfx.Play(road == 1 ? "sun" : "heal", 0.8f, 0.9f);
            FilmSound("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 0.7f, 1.1f, false);
            Vector3 hands = teacherAt + new Vector3(0f, 1.3f, -0.4f);
            Vector3 centre = partyAt + walk + Vector3.up * 1.2f;
            if (heroes.Count == 0) FilmBeam(hands, centre, light, 0.4f, 3.4f);
            for (int i = 0; i < heroes.Count; i++)
                if (heroes[i] != null)
                    FilmBeam(hands, heroes[i].transform.localPosition + Vector3.up * 1.2f, light, 0.24f, 3.4f);
            FilmLight(centre + Vector3.up * 1.5f, light, 12f, 2.4f, true);
            FilmMotes(centre, new Color(light.r, light.g, light.b, 0.8f), 60f, 1.8f, 0.6f, 0.08f, 2.2f, -0.05f);
            FilmHeroesGlow(light);
            filmWhite = 0.3f; filmShake = 0.02f;
            Vector3 w0 = centre + new Vector3(5.5f, 1.2f, -2.5f), w1 = centre + new Vector3(4.2f, 2.4f, 1.8f);
            FilmCam(w0, (hands + centre) * 0.5f, 54f, true);
            yield return FilmRun(4f, k => filmPos = Vector3.Lerp(w0, w1, Ease(k)));

            // 4. What the chronicle keeps of it, over the party standing in the light.
            Sfx.Play("levelup", 0.7f, 1f);
            FilmNote(deed);
            Vector3 e0 = centre + new Vector3(-1.5f, 1.4f, -5f), e1 = centre + new Vector3(-2.5f, 3.6f, -9f);
            FilmCam(e0, teacherAt + Vector3.up * 1.2f, 56f, true);
            yield return FilmRun(ReadSecs(deed, 4.5f, 7f), k => filmPos = Vector3.Lerp(e0, e1, Ease(k)));
            FilmNote();
            FilmEnd();
        }

        /// <summary>Marrow's room over the cellar: a table of scrolls, candles and a small hearth.</summary>
        void TeachRoomLow()
        {
            RenderSettings.ambientLight = new Color(0.26f, 0.22f, 0.2f);
            RenderSettings.fogColor = new Color(0.05f, 0.04f, 0.03f); RenderSettings.fogDensity = 0.02f;
            cam.backgroundColor = RenderSettings.fogColor;
            Material floor = new Material(Shader.Find("Standard"))
            {
                mainTexture = ProceduralArt.Planks(new Color(0.4f, 0.3f, 0.2f), 5),
                mainTextureScale = new Vector2(4f, 6f)
            };
            Material wall = FilmStone(new Color(0.45f, 0.4f, 0.34f), 8, 4f, 2f);
            Material wood = FilmMat(new Color(0.3f, 0.2f, 0.12f), 0.15f, 0f);
            Material paper = FilmMat(new Color(0.85f, 0.8f, 0.65f), 0.05f, 0f);
            FilmBox(new Vector3(0f, -0.1f, 1f), new Vector3(10f, 0.2f, 18f), floor);
            FilmBox(new Vector3(0f, 1.8f, 10f), new Vector3(10f, 3.6f, 0.4f), wall);
            foreach (float side in new[] { -1f, 1f })
                FilmBox(new Vector3(side * 5f, 1.8f, 1f), new Vector3(0.4f, 3.6f, 18f), wall);
            FilmBox(new Vector3(0f, 3.7f, 1f), new Vector3(10f, 0.2f, 18f), wood);
            // The table between the master and the party, with scrolls and candles.
            FilmBox(new Vector3(0f, 0.8f, 4.4f), new Vector3(2.4f, 0.1f, 1.1f), wood);
            foreach (float x in new[] { -1f, 1f })
                FilmBox(new Vector3(x, 0.4f, 4.4f), new Vector3(0.1f, 0.8f, 0.9f), wood);
            for (int i = 0; i < 4; i++)
                FilmPrim(PrimitiveType.Cylinder, new Vector3(-0.8f + i * 0.5f, 0.9f, 4.3f + (i % 2) * 0.2f),
                         new Vector3(0.08f, 0.18f, 0.08f), paper).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            foreach (float x in new[] { -1.05f, 1.05f })
            {
                FilmPrim(PrimitiveType.Cylinder, new Vector3(x, 0.95f, 4.6f), new Vector3(0.06f, 0.1f, 0.06f), paper);
                HallFlame(FR, new Vector3(x, 1.08f, 4.6f), 0.25f);
                FilmLight(new Vector3(x, 1.4f, 4.4f), new Color(1f, 0.75f, 0.45f), 6f, 1.1f, true);
            }
            // Shelves of jars along the back wall, and the hearth in the corner.
            for (int s = 0; s < 3; s++)
            {
                FilmBox(new Vector3(-2.4f, 0.9f + s * 0.8f, 9.6f), new Vector3(3f, 0.08f, 0.5f), wood);
                for (int j = 0; j < 5; j++)
                    FilmPrim(PrimitiveType.Cylinder, new Vector3(-3.6f + j * 0.6f, 1.08f + s * 0.8f, 9.6f),
                             new Vector3(0.18f, 0.12f, 0.18f), FilmMat(Color.Lerp(new Color(0.3f, 0.5f, 0.3f), new Color(0.6f, 0.3f, 0.5f), (j + s) % 3 / 2f), 0.6f, 0f));
            }
            FilmBrazier(new Vector3(3.6f, 0f, 8.6f), 0.5f, wall, 1.2f);
            // The cellar hatch, shut and quiet now.
            FilmBox(new Vector3(-2.8f, 0.02f, 1.5f), new Vector3(1.3f, 0.05f, 1.3f), wood);
        }

        /// <summary>The atrium of the Temple of the Sun: columns, braziers and the golden disc.</summary>
        void TeachRoomSun()
        {
            RenderSettings.ambientLight = new Color(0.45f, 0.4f, 0.32f);
            RenderSettings.fogColor = new Color(0.2f, 0.16f, 0.1f); RenderSettings.fogDensity = 0.012f;
            cam.backgroundColor = RenderSettings.fogColor;
            Material stone = FilmStone(new Color(0.86f, 0.76f, 0.56f), 2, 3f, 3f);
            Material floor = new Material(Shader.Find("Standard"))
            {
                mainTexture = ProceduralArt.Flagstones(new Color(0.74f, 0.66f, 0.5f), 6),
                mainTextureScale = new Vector2(10f, 10f)
            };
            Material gold = FilmGlow(new Color(1f, 0.78f, 0.3f), 1.4f);
            FilmBox(new Vector3(0f, -0.1f, 2f), new Vector3(18f, 0.2f, 24f), floor);
            FilmBox(new Vector3(0f, 5f, 12.5f), new Vector3(18f, 10f, 0.6f), stone);
            FilmBox(new Vector3(0f, 0.3f, 7.4f), new Vector3(6f, 0.6f, 3f), stone);
            for (int i = 0; i < 4; i++)
                foreach (float side in new[] { -1f, 1f })
                    FilmColumn(new Vector3(side * 5.5f, 0f, -6f + i * 5f), 8f, 0.5f, stone);
            // The disc of the Sun over the dais, bright again.
            GameObject sun = PitObj("Sun", FR, FilmDisc(2.4f, 0f, 32, 0f), gold);
            sun.transform.localPosition = new Vector3(0f, 5.6f, 12.1f);
            sun.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            FilmLight(new Vector3(0f, 5.6f, 10.5f), new Color(1f, 0.85f, 0.5f), 26f, 2.2f);
            foreach (float side in new[] { -1f, 1f })
                FilmBrazier(new Vector3(side * 3.6f, 0f, 6.6f), 1.1f, stone, 2f, new Color(1f, 0.8f, 0.4f));
            Material shaft = PitSprite(HallShaftTex(), new Color(1f, 0.9f, 0.6f, 0.3f), 3050);
            for (int i = 0; i < 3; i++)
                HallQuad(FR, new Vector3(-3f + i * 3f, 5f, 2f + i), new Vector3(0f, 0f, 12f), new Vector2(2.6f, 11f), shaft);
        }

        /// <summary>Utnapishtim's house: a stone hall, his cold hearth, and the stair going down.</summary>
        void TeachRoomHigh()
        {
            RenderSettings.ambientLight = new Color(0.2f, 0.21f, 0.28f);
            RenderSettings.fogColor = new Color(0.03f, 0.03f, 0.05f); RenderSettings.fogDensity = 0.025f;
            cam.backgroundColor = RenderSettings.fogColor;
            Material stone = FilmStone(new Color(0.42f, 0.42f, 0.46f), 11, 4f, 2f);
            Material floor = new Material(Shader.Find("Standard"))
            {
                mainTexture = ProceduralArt.Flagstones(new Color(0.38f, 0.38f, 0.4f), 9),
                mainTextureScale = new Vector2(6f, 8f)
            };
            Material dark = FilmMat(new Color(0.08f, 0.08f, 0.1f), 0.2f, 0f);
            FilmBox(new Vector3(0f, -0.1f, 1f), new Vector3(12f, 0.2f, 20f), floor);
            FilmBox(new Vector3(0f, 2.5f, 11f), new Vector3(12f, 5f, 0.5f), stone);
            foreach (float side in new[] { -1f, 1f })
                FilmBox(new Vector3(side * 6f, 2.5f, 1f), new Vector3(0.5f, 5f, 20f), stone);
            // The cold hearth at the back: ash and no fire.
            FilmBox(new Vector3(0f, 1.2f, 10.4f), new Vector3(3f, 2.4f, 0.8f), stone);
            FilmBox(new Vector3(0f, 0.7f, 10f), new Vector3(1.8f, 1.2f, 0.4f), dark);
            // The stair down to where the guardians kept their watch.
            for (int s = 0; s < 6; s++)
                FilmBox(new Vector3(-4.2f, -0.1f - s * 0.25f, 4f + s * 0.6f), new Vector3(2f, 0.2f, 0.6f), stone);
            // His staff against the wall, and a few candles.
            FilmPrim(PrimitiveType.Cylinder, new Vector3(2.2f, 1f, 9.6f), new Vector3(0.07f, 1f, 0.07f), dark)
                .transform.localRotation = Quaternion.Euler(8f, 0f, 0f);
            foreach (float x in new[] { -2.5f, 2.8f })
            {
                HallFlame(FR, new Vector3(x, 1.2f, 8f), 0.3f);
                FilmLight(new Vector3(x, 1.6f, 7.6f), new Color(1f, 0.72f, 0.45f), 8f, 1.2f, true);
            }
            FilmLight(new Vector3(0f, 4.4f, 2f), new Color(0.5f, 0.55f, 0.9f), 18f, 0.9f);
            // The lesson is fire and ice: a brazier stands ready, and frost hangs in the air.
            FilmBrazier(new Vector3(-2.2f, 0f, 7.6f), 0.9f, stone, 1.6f, new Color(0.6f, 0.5f, 1f));
            FilmMotes(new Vector3(2f, 1.6f, 6.5f), new Color(0.75f, 0.85f, 1f, 0.6f), 10f, 2.4f, 0.2f, 0.05f, 5f, 0.02f);
        }

        // ---------- out of Purgatory ----------

        /// <summary>
        /// The weak place in Purgatory's wall gives, and the party walks out through it under the
        /// open sky of Dilmun.
        /// </summary>
        IEnumerator FilmEscape()
        {
            FilmBegin("escape", true, 1, false);
            RenderSettings.fogColor = new Color(0.55f, 0.6f, 0.66f); RenderSettings.fogDensity = 0.006f;
            RenderSettings.ambientLight = new Color(0.46f, 0.46f, 0.48f);
            cam.backgroundColor = RenderSettings.fogColor;
            Material brick = FilmStone(new Color(0.5f, 0.46f, 0.4f), 6, 16f, 4f);
            Material mud = FilmRock(new Color(0.34f, 0.3f, 0.25f), 3, 12f);
            Material grass = FilmRock(new Color(0.36f, 0.46f, 0.26f), 8, 30f);
            Material road = FilmRock(new Color(0.5f, 0.44f, 0.34f), 5, 6f);
            Material hill = FilmRock(new Color(0.3f, 0.4f, 0.26f), 2, 8f);
            Material plank = new Material(Shader.Find("Standard"))
            {
                mainTexture = ProceduralArt.Planks(new Color(0.34f, 0.26f, 0.17f), 2),
                mainTextureScale = new Vector2(2f, 1f)
            };
            FilmSun(new Vector3(38f, 200f, 0f), new Color(1f, 0.95f, 0.85f), 1.1f);

            // The slum side, the wall across the world, and the open land beyond.
            FilmBox(new Vector3(0f, -0.1f, -20f), new Vector3(90f, 0.2f, 40f), mud);
            PitObj("Land", FR, FilmDisc(260f, -0.12f, 40, 12f), grass).transform.localPosition = new Vector3(0f, 0f, 120f);
            foreach (float side in new[] { -1f, 1f })
                FilmBox(new Vector3(side * 21.5f, 6f, 0f), new Vector3(40f, 12f, 2.4f), brick);
            FilmBox(new Vector3(0f, 8.6f, 0f), new Vector3(3f, 6.8f, 2.4f), brick);
            for (int i = 0; i < 8; i++)
                FilmBox(new Vector3(-16f + i * 4.6f + (i % 2) * 0.8f, 1.4f, -6.5f - (i % 3) * 2.2f),
                        new Vector3(3.2f, 2.8f, 3f), plank);
            // The weak place: loose stones stacked in the gap, to fall outward.
            var stones = new List<Transform>();
            var rest = new List<Vector3>();
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 3; col++)
                {
                    Vector3 p = new Vector3(-1f + col, 0.6f + row * 1.3f, 0f);
                    GameObject s = FilmBox(p, new Vector3(0.96f, 1.26f, 2.2f), brick);
                    stones.Add(s.transform); rest.Add(p);
                }
            // The road beyond, the hills, and far towers.
            FilmBox(new Vector3(0f, -0.05f, 60f), new Vector3(3f, 0.1f, 120f), road);
            var rng = new System.Random(72);
            for (int i = 0; i < 12; i++)
            {
                float a = -1.2f + i * 0.22f, d = 70f + (float)rng.NextDouble() * 90f;
                PitObj("Hill", FR, PitCone(18f + (float)rng.NextDouble() * 14f, 3f, -1f, 8f + (float)rng.NextDouble() * 14f, 9, true, false, 4f), hill)
                    .transform.localPosition = new Vector3(Mathf.Sin(a) * d, 0f, 20f + Mathf.Cos(a) * d);
            }
            foreach (float x in new[] { -40f, 55f })
                PitObj("Tower", FR, PitCone(2.2f, 1.8f, 0f, 14f, 10, true, false, 3f), brick).transform.localPosition = new Vector3(x, 0f, 150f);

            List<GameObject> heroes = FilmParty(new Vector3(0f, 0f, -12f), 0f, 1.1f);
            List<Vector3> from = FilmSpots(heroes);
            FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.1f, 0.9f, true);

            // 1. At the foot of the wall, in its shadow.
            FilmNote(Sentences(Guide[0].how, 2, 1));
            FilmCam(new Vector3(4f, 1.6f, -20f), new Vector3(0f, 6f, 0f), 60f, true);
            yield return FilmRun(7f, k =>
            {
                FilmWalk(heroes, from, new Vector3(0f, 0f, 7f), k, true);
                filmPos = Vector3.Lerp(new Vector3(4f, 1.6f, -20f), new Vector3(2.5f, 2f, -9f), Ease(k));
                filmLook = Vector3.Lerp(new Vector3(0f, 6f, 0f), new Vector3(0f, 2.6f, 0f), Ease(k));
            });

            // 2. The stones give: they tumble outward and the light comes through the gap.
            FilmNote();
            FilmCam(new Vector3(-2.4f, 1.8f, -6f), new Vector3(0f, 2.4f, 0f), 52f, true);
            FilmSound("DESTRUCTION_Rocks_01_mono", 0.8f, 1f, false);
            Sfx.Play("chop", 0.8f, 0.5f);
            filmShake = 0.05f;
            ParticleSystem dust = FilmBurst(new Vector3(0f, 2.4f, 0.6f), new Color(0.7f, 0.66f, 0.6f), 2.2f, 0.3f, 1.6f, 0.4f);
            dust.Emit(60);
            Light through = FilmLight(new Vector3(0f, 2.5f, 1.8f), new Color(1f, 0.95f, 0.8f), 14f, 0f);
            FilmHalo(new Vector3(0f, 2.6f, 1.3f), new Vector2(4f, 6f), new Color(1f, 0.96f, 0.85f, 0.5f), Vector3.zero);
            yield return FilmRun(2.2f, k =>
            {
                for (int i = 0; i < stones.Count; i++)
                {
                    // Each stone falls in turn from the top row down, outward and to the ground.
                    float u = Mathf.Clamp01(k * 1.8f - (3 - i / 3) * 0.22f);
                    Vector3 p = rest[i] + new Vector3((i % 3 - 1) * 0.4f * u, -rest[i].y * u * u + 0.3f, 2.6f * u + (i % 3) * 0.3f * u);
                    stones[i].localPosition = p;
                    stones[i].localRotation = Quaternion.Euler(70f * u, (i % 3 - 1) * 25f * u, 15f * u);
                }
                through.intensity = 2.2f * k;
            });
            Sfx.Play("hit", 0.6f, 0.6f);
            yield return FilmWait(0.6f);

            // 3. Through the gap and out.
            List<Vector3> from2 = FilmSpots(heroes);
            FilmNote(ChronicleLine("out"));
            FilmCam(new Vector3(2.5f, 1.4f, 9f), new Vector3(0f, 1.8f, 0f), 54f, true);
            yield return FilmRun(ReadSecs(filmCap, 6.5f, 8f), k =>
            {
                FilmWalk(heroes, from2, new Vector3(0f, 0f, 12f), k, true);
                filmPos = Vector3.Lerp(new Vector3(2.5f, 1.4f, 9f), new Vector3(3.5f, 2.2f, 14f), Ease(k));
                filmLook = Vector3.Lerp(new Vector3(0f, 1.8f, 0f), new Vector3(0f, 1.8f, 12f), Ease(k));
            });

            // 4. Up over their heads: the road, the hills, the land laid open.
            FilmNote();
            Sfx.Play("whoosh", 0.5f, 0.6f);
            yield return FilmRun(5.5f, k =>
            {
                filmPos = Vector3.Lerp(new Vector3(3.5f, 2.2f, 14f), new Vector3(-3f, 11f, 2f), Ease(k));
                filmLook = Vector3.Lerp(new Vector3(0f, 1.8f, 12f), new Vector3(4f, 4f, 90f), Ease(k));
                filmFov = Mathf.Lerp(54f, 64f, Ease(k));
            });
            FilmEnd();
        }
    }
}
