using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The skies over the outdoor maps. Each look has a few programmes of skies; a map's seed
    /// picks one, so a map keeps its weather. A sky's picture is loaded from
    /// DragonWars/skies/&lt;key&gt; when it ships; without it the sky still gives its colours to the
    /// fog, the ambient light and the sun, which is all the stand-in can show.
    /// Fog and ambient are mixed: the map sets a base (BaseFog, BaseAmbient), and the sky shown
    /// is blended over it by FogMix and AmbientMix.
    /// </summary>
    public static class Skies
    {
        private const string PicturePath = "DragonWars/skies/";

        public static Color BaseFog = new Color(0.6f, 0.65f, 0.7f);
        public static Color BaseAmbient = new Color(0.6f, 0.6f, 0.62f);
        public static float FogMix = 0.5f;
        public static float AmbientMix = 0.4f;

        // A missing picture is remembered too, so it is looked up only once.
        private static readonly Dictionary<string, Texture2D> pictures = new Dictionary<string, Texture2D>();
        private static Material blend;

        // The skies. The colours are the picture's own: the band at the horizon, and the light it
        // spreads over the ground.
        private static readonly SkyDef Clear = new SkyDef("clear", new Color(0.66f, 0.76f, 0.9f), new Color(0.72f, 0.74f, 0.8f), new Color(1f, 0.96f, 0.88f), 1.1f, 50f);
        private static readonly SkyDef Cloudy = new SkyDef("cloudy", new Color(0.68f, 0.7f, 0.74f), new Color(0.62f, 0.63f, 0.66f), new Color(0.95f, 0.93f, 0.88f), 0.8f, 45f);
        private static readonly SkyDef Overcast = new SkyDef("overcast", new Color(0.52f, 0.54f, 0.57f), new Color(0.47f, 0.48f, 0.52f), new Color(0.8f, 0.8f, 0.82f), 0.45f, 40f);
        private static readonly SkyDef Storm = new SkyDef("storm", new Color(0.27f, 0.27f, 0.31f), new Color(0.3f, 0.29f, 0.33f), new Color(0.6f, 0.62f, 0.7f), 0.25f, 35f);
        private static readonly SkyDef Dawn = new SkyDef("dawn", new Color(0.88f, 0.64f, 0.48f), new Color(0.58f, 0.48f, 0.45f), new Color(1f, 0.72f, 0.5f), 0.8f, 12f);
        private static readonly SkyDef Dusk = new SkyDef("dusk", new Color(0.78f, 0.46f, 0.36f), new Color(0.46f, 0.36f, 0.42f), new Color(1f, 0.55f, 0.35f), 0.6f, 8f);
        private static readonly SkyDef Smoke = new SkyDef("smoke", new Color(0.56f, 0.49f, 0.38f), new Color(0.5f, 0.44f, 0.36f), new Color(0.95f, 0.78f, 0.55f), 0.55f, 30f);
        private static readonly SkyDef Mist = new SkyDef("mist", new Color(0.7f, 0.74f, 0.76f), new Color(0.62f, 0.66f, 0.68f), new Color(0.92f, 0.92f, 0.9f), 0.5f, 30f);

        /// <summary>
        /// True when the blend material can show this sky: its picture ships and so does the
        /// shader that blends one picture into the next.
        /// </summary>
        public static bool Available(SkyDef sky)
        {
            return sky != null && Picture(sky.key) != null && BlendShader() != null;
        }

        /// <summary>The one material that blends two sky pictures; the director moves its blend.</summary>
        public static Material BlendMaterial()
        {
            if (blend == null && BlendShader() != null) blend = new Material(BlendShader());
            return blend;
        }

        /// <summary>A skybox of this sky's picture alone, or null when the picture is missing.</summary>
        public static Material Load(SkyDef sky)
        {
            Texture2D pic = sky != null ? Picture(sky.key) : null;
            Shader panoramic = Shader.Find("Skybox/Panoramic");
            if (pic == null || panoramic == null) return null;
            var m = new Material(panoramic);
            m.SetTexture("_MainTex", pic);
            m.SetFloat("_Exposure", sky.exposure);
            return m;
        }

        /// <summary>Puts the sky into both slots of the blend, so it shows alone until the director moves on.</summary>
        public static void Prime(SkyDef sky)
        {
            SetBlend(sky, sky, 0f);
        }

        /// <summary>
        /// Shows sky a blended into sky b by t (0 shows a). Does nothing without the blend
        /// material or the pictures.
        /// </summary>
        internal static void SetBlend(SkyDef a, SkyDef b, float t)
        {
            Material m = BlendMaterial();
            if (m == null || a == null || b == null) return;
            Texture2D pa = Picture(a.key), pb = Picture(b.key);
            if (pa == null || pb == null) return;
            m.SetTexture("_MainTex", pa);
            m.SetTexture("_BlendTex", pb);
            m.SetFloat("_Blend", Mathf.Clamp01(t));
            m.SetFloat("_Exposure", Mathf.Lerp(a.exposure, b.exposure, t));
        }

        /// <summary>
        /// The sky programme for a look, chosen by the seed (a map's id, or a scene's own number),
        /// so the same seed always gets the same weather. The order of each list matters: a seed
        /// picks its entry by remainder, and the pit's storm seed 9001 lands on the Wilds storm.
        /// </summary>
        public static SkyProgram ProgramFor(DungeonBuilder.Look look, int seed)
        {
            SkyProgram[] choices;
            switch (look)
            {
                case DungeonBuilder.Look.Town:
                    choices = new[]
                    {
                        new SkyProgram(0f, new SkyStep(Clear, 70f, 20f), new SkyStep(Cloudy, 60f, 20f)),
                        new SkyProgram(22f, new SkyStep(Overcast, 40f, 15f), new SkyStep(Storm, 60f, 15f)),
                        new SkyProgram(0f, new SkyStep(Smoke, 80f, 20f), new SkyStep(Overcast, 50f, 20f)),
                    };
                    break;
                case DungeonBuilder.Look.Ruins:
                    choices = new[]
                    {
                        new SkyProgram(0f, new SkyStep(Overcast, 60f, 20f), new SkyStep(Mist, 50f, 20f)),
                        new SkyProgram(18f, new SkyStep(Storm, 80f, 20f), new SkyStep(Overcast, 30f, 15f)),
                        new SkyProgram(0f, new SkyStep(Dusk, 70f, 25f), new SkyStep(Cloudy, 50f, 20f)),
                    };
                    break;
                case DungeonBuilder.Look.Bridge:
                    choices = new[]
                    {
                        new SkyProgram(0f, new SkyStep(Mist, 60f, 20f), new SkyStep(Clear, 60f, 20f)),
                        new SkyProgram(24f, new SkyStep(Overcast, 45f, 15f), new SkyStep(Storm, 55f, 15f)),
                    };
                    break;
                case DungeonBuilder.Look.Cave:
                    // Under rock only the mouth shows any sky.
                    choices = new[] { new SkyProgram(0f, new SkyStep(Overcast, 120f, 0f)) };
                    break;
                default:
                    choices = new[]
                    {
                        new SkyProgram(0f, new SkyStep(Clear, 80f, 20f), new SkyStep(Cloudy, 50f, 20f)),
                        new SkyProgram(16f, new SkyStep(Overcast, 30f, 15f), new SkyStep(Storm, 70f, 15f)),
                        new SkyProgram(0f, new SkyStep(Dawn, 40f, 20f), new SkyStep(Clear, 80f, 20f), new SkyStep(Dusk, 40f, 20f)),
                        new SkyProgram(0f, new SkyStep(Overcast, 60f, 20f), new SkyStep(Mist, 40f, 20f)),
                    };
                    break;
            }
            return choices[Mathf.Abs(seed) % choices.Length];
        }

        private static Texture2D Picture(string key)
        {
            if (key == null) return null;
            if (!pictures.TryGetValue(key, out Texture2D pic))
                pictures[key] = pic = Resources.Load<Texture2D>(PicturePath + key);
            return pic;
        }

        private static Shader BlendShader()
        {
            return Shader.Find("Skybox/Blend");
        }
    }
}
