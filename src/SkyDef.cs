using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// One sky: the name of its picture and the colours measured off it (the horizon, which the
    /// fog takes, and the ambient light it casts), with the sun it shows. The blend material shows
    /// a picture at its own exposure, so the colours as shown can differ from the picture's own.
    /// </summary>
    public class SkyDef
    {
        /// <summary>Names the picture, DragonWars/skies/&lt;key&gt;, and the sky in logs and shots.</summary>
        public string key;
        public Color horizon;
        public Color ambient;
        public Color sunColor = Color.white;
        public float sunIntensity = 1f;
        /// <summary>The sun's height above the horizon in degrees, and its bearing.</summary>
        public float sunPitch = 40f;
        public float sunYaw = 30f;
        /// <summary>How bright the blend material shows the picture; 1 shows it as it is.</summary>
        public float exposure = 1f;

        public SkyDef(string key, Color horizon, Color ambient, Color sunColor, float sunIntensity, float sunPitch)
        {
            this.key = key;
            this.horizon = horizon;
            this.ambient = ambient;
            this.sunColor = sunColor;
            this.sunIntensity = sunIntensity;
            this.sunPitch = sunPitch;
        }

        /// <summary>The horizon colour as the blend material shows it.</summary>
        public Color ShownHorizon { get { return Shown(horizon); } }

        /// <summary>The ambient colour as the blend material shows it.</summary>
        public Color ShownAmbient { get { return Shown(ambient); } }

        private Color Shown(Color c)
        {
            Color s = c * exposure;
            s.a = 1f;
            return s;
        }
    }
}
