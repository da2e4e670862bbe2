namespace DragonWars
{
    /// <summary>
    /// A map's sky over time: steps played in order and round again. A stormy programme strikes
    /// lightning on its own, about every stormGap seconds; a calm one has a gap of 0.
    /// </summary>
    public class SkyProgram
    {
        public SkyStep[] steps;
        public float stormGap;

        public SkyProgram(float stormGap, params SkyStep[] steps)
        {
            this.stormGap = stormGap;
            this.steps = steps;
        }

        /// <summary>The sky the programme opens with.</summary>
        public SkyDef First { get { return steps != null && steps.Length > 0 ? steps[0].sky : null; } }

        /// <summary>Seconds for one pass through every hold and fade.</summary>
        public float Length
        {
            get
            {
                float total = 0f;
                if (steps != null)
                    foreach (SkyStep s in steps) total += s.hold + s.fade;
                return total;
            }
        }
    }
}
