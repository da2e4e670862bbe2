namespace DragonWars
{
    /// <summary>One step of a sky programme: a sky held for a while, then faded into the next.</summary>
    public class SkyStep
    {
        public SkyDef sky;
        /// <summary>Seconds the sky is shown alone.</summary>
        public float hold;
        /// <summary>Seconds it takes to blend into the next step's sky.</summary>
        public float fade;

        public SkyStep(SkyDef sky, float hold, float fade)
        {
            this.sky = sky;
            this.hold = hold;
            this.fade = fade;
        }
    }
}
