using System;

namespace TheFinalQuota
{
    /// <summary>
    /// The arena clock. Example: with a deadline of 600, a clock at 599 moved by 5 stops at 600 and
    /// holds there; a delta of -3 leaves it where it was.
    /// </summary>
    public static class ExpeditionClock
    {
        public static float Advance(float before, float delta, float deadline)
            => before >= deadline ? deadline : Math.Min(deadline, before + Math.Max(0f, delta));
    }

    /// <summary>
    /// Director limits and world rules. Example: IndoorCap(300) is 8, as DirectorBalance.LivingCap
    /// gives; Noon(600, 100) is true, Noon(590, 100) is false.
    /// </summary>
    public static class WorldPolicy
    {
        public static int IndoorCap(float elapsed) => DirectorBalance.LivingCap(elapsed);
        public static int OutdoorCap(float elapsed) => DirectorBalance.LivingCap(elapsed);
        public static float OutdoorInterval(float elapsed) => DirectorBalance.Interval(elapsed);
        /// <summary>
        /// The native rarity as a weight, never below 0: 5 stays 5, -2 becomes 0.
        /// </summary>
        public static float NativeWeight(int rarity) => Math.Max(0, rarity);
        /// <summary>
        /// From six hours into the day. The small tolerance keeps a clock held at the deadline,
        /// which float rounding may leave a hair short of it, at noon.
        /// </summary>
        public static bool Noon(float currentDayTime, float lengthOfHours) => currentDayTime + .01f >= lengthOfHours * 6f;
        /// <summary>
        /// The ghost is never spawned anywhere.
        /// </summary>
        public static bool Excluded(string aiName) => aiName == "DressGirlAI";
    }
}
