using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim
{
    /// <summary>What a settlement's land can support, counted in slots per resource.</summary>
    public sealed class Land
    {
        readonly float[] _richness = new float[ResourceInfo.Count];
        readonly int[] _slots = new int[ResourceInfo.Count];

        public float Richness(Resource resource) => _richness[(int)resource];
        public int Slots(Resource resource) => _slots[(int)resource];
        /// <summary>
        /// A slot counts only when its richness is above zero, and a richness counts only when
        /// there is a slot.
        /// </summary>
        public bool Has(Resource resource) => _slots[(int)resource] > 0 && _richness[(int)resource] > 0f;

        /// <summary>
        /// Turns one slot of <paramref name="from"/> into one of <paramref name="to"/>; the new kind
        /// keeps its richness if it had any, and takes <paramref name="newRichness"/> otherwise.
        /// </summary>
        public void Convert(Resource from, Resource to, float newRichness)
        {
            // The caller must make sure a slot of from exists. Nothing here stops the count going
            // below zero.
            _slots[(int)from]--;
            _slots[(int)to]++;
            if (_richness[(int)to] <= 0f) _richness[(int)to] = newRichness;
        }

        /// <summary>
        /// This overwrites rather than adds, and it returns this so a land can be built in one
        /// chained expression.
        /// </summary>
        public Land With(Resource resource, float richness, int slots)
        {
            _richness[(int)resource] = richness;
            _slots[(int)resource] = slots;
            return this;
        }
    }
}
