namespace TheFinalQuota
{
    /// <summary>
    /// Twelve supply slots in a 4 by 3 grid, 0.8 apart around the middle of the ship, so an item
    /// within 0.55 of one slot never counts against a neighbour. Example: Offset(0) is (-1.2, -0.8)
    /// and Offset(5) is (-0.4, 0).
    /// </summary>
    public sealed class SupplySlots
    {
        private int next;

        public static (float, float) Offset(int slot) => ((slot % 4) * .8f - 1.2f, (slot / 4) * .8f - .8f);

        /// <summary>
        /// The slot with floor holding the fewest items. Among equals the search starts after the
        /// last slot taken, so consecutive deliveries spread out. int.MaxValue marks no floor.
        /// </summary>
        public int Take(int[] occupied)
        {
            int best = -1;
            for (int i = 0; i < occupied.Length; i++)
            {
                int slot = (next + i) % occupied.Length;
                if (occupied[slot] == int.MaxValue) continue;
                if (best < 0 || occupied[slot] < occupied[best]) best = slot;
            }
            if (best < 0) return 0;
            next = (best + 1) % occupied.Length;
            return best;
        }
    }
}
