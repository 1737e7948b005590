/*
 * In arena mode, keeps group credits at or above Reserve: the server raises and resyncs a low
 * balance before saving, and values passed to SyncGroupCreditsClientRpc are clamped the same way.
 */
using System;
using UnityEngine;

namespace TheFinalQuota
{
    public static class CreditPolicy
    {
        public const int Reserve = 100000;
        /// <summary>
        /// Only raises: Clamp(2500, true) gives 100000, Clamp(250000, true) stays 250000, and with
        /// active false any value passes through.
        /// </summary>
        public static int Clamp(int credits, bool active) => active ? Math.Max(Reserve, credits) : credits;
    }

    internal static class CreditReserve
    {
        private static Terminal cached;

        /// <summary>
        /// Finds and caches the Terminal when none is given. Only the server writes and syncs, and
        /// nothing is sent when credits already meet Reserve.
        /// </summary>
        internal static void Ensure(Terminal terminal = null)
        {
            if (!Arena.IsMode) return;
            if (terminal == null)
            {
                if (cached == null) cached = UnityEngine.Object.FindObjectOfType<Terminal>();
                terminal = cached;
            }
            if (terminal == null || !terminal.IsServer) return;
            int credits = CreditPolicy.Clamp(terminal.groupCredits, true);
            if (credits == terminal.groupCredits) return;
            terminal.groupCredits = credits;
            terminal.SyncGroupCreditsClientRpc(credits, terminal.numberOfItemsInDropship);
        }

        [HarmonyLib.HarmonyPatch(typeof(Terminal), nameof(Terminal.SyncGroupCreditsClientRpc))]
        private static class SyncedReserve
        { private static void Prefix(ref int newGroupCredits)
            { newGroupCredits = CreditPolicy.Clamp(newGroupCredits, Arena.IsMode); } }

        [HarmonyLib.HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGame))]
        private static class SavedReserve
        { private static void Prefix() => Ensure(); }
    }
}
