/*
 * Controls departure while an arena round is landed. The ship may leave once someone has entered,
 * nobody is alive inside and no respawns are pending, or when Director reports failed preparation.
 * The host also ends the round once everyone is dead. Patches block timed departure, vanilla
 * early-leave voting and lever use that breaks these rules. For a dead player, the scan input
 * becomes a depart request to the host.
 */
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TheFinalQuota
{
    internal static class Departure
    {
        static bool Landed => Arena.IsMode && Arena.Instance != null &&
            StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;

        /// <summary>
        /// Callers check Landed first, so Arena.Instance is set here.
        /// </summary>
        static int Pending { get {
            int n = 0;
            foreach (var p in Arena.Instance.Players.Values)
                if (p.Pending) n++;
            return n;
        } }

        /// <summary>
        /// Survivors come from two sources. Arena records marked entered and alive count, and so
        /// does any living player inside the factory without such a record. A tracked survivor
        /// inside counts once, and an untracked player inside adds one more, so either blocks
        /// departure.
        /// </summary>
        public static bool CanDepart
        {
            get
            {
                if (!Landed) return false;
                // Failed preparation lets the crew leave with no entry and survivors still inside.
                if (Director.PreparationFailed) return true;
                int interior = 0;
                foreach (var r in Arena.Instance.Players.Values)
                    if (r.Entered && !r.Dead) interior++;
                foreach (var p in StartOfRound.Instance.allPlayerScripts)
                {
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory)
                        continue;
                    if (!Arena.Instance.Players.TryGetValue((int)p.playerClientId, out var r) ||
                        !r.Entered || r.Dead) interior++;
                }
                return DeparturePolicy.CanLeave(Arena.Instance.HadEntry, interior, Pending);
            }
        }

        /// <summary>
        /// True only when at least one player is dead, none is alive and controlled, and no respawn
        /// is pending. Disconnected players are ignored, and the result is false while a new game
        /// is loading.
        /// </summary>
        static bool AllDead
        {
            get
            {
                if (!Landed || StartOfRound.Instance.newGameIsLoading) return false;
                int alive = 0;
                bool anyDead = false;
                foreach (var p in StartOfRound.Instance.allPlayerScripts)
                {
                    if (p == null || p.disconnectedMidGame) continue;
                    if (p.isPlayerControlled && !p.isPlayerDead) alive++;
                    if (p.isPlayerDead) anyDead = true;
                }
                return DeparturePolicy.AllDead(alive, Pending, anyDead);
            }
        }

        /// <summary>
        /// Host-only, and only after landing and before leaving starts.
        /// </summary>
        public static void Tick()
        {
            if (!Landed || !Arena.Instance.IsHost || !StartOfRound.Instance.shipHasLanded ||
                StartOfRound.Instance.shipIsLeaving) return;
            if (AllDead) Leave();
        }

        /// <summary>
        /// Acts only when the sender matches a connected but dead player and CanDepart holds.
        /// </summary>
        public static void Request(ulong sender)
        {
            if (!Landed || !Arena.Instance.IsHost || !CanDepart || StartOfRound.Instance.shipIsLeaving) return;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
                if (p != null && p.actualClientId == sender && p.isPlayerDead && !p.disconnectedMidGame)
                { Leave(); return; }
        }

        /// <summary>
        /// Rechecks landing and leaving, so no end-game call is made before touchdown or once
        /// leaving has begun.
        /// </summary>
        static void Leave()
        {
            if (!StartOfRound.Instance.shipHasLanded || StartOfRound.Instance.shipIsLeaving) return;
            Plugin.Log.LogInfo($"TFQ departure approved: complex clear, pending respawns={Pending}");
            StartOfRound.Instance.EndGameServerRpc(0);
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeaveAutomatically))]
        static class NoTimedDeparture
        { static bool Prefix() => !Landed; }

        /// <summary>
        /// On the landed host, the end-game RPC proceeds only when CanDepart or AllDead holds;
        /// clients and non-arena rounds pass through.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndGameServerRpc))]
        static class AuthoritativeLever
        { static bool Prefix() => !Landed || !Arena.Instance.IsHost || CanDepart || AllDead; }

        /// <summary>
        /// Cancels the lever animation and shows a tip naming the condition still missing.
        /// </summary>
        [HarmonyPatch(typeof(StartMatchLever), "LeverAnimation")]
        static class LeverLock
        {
            static bool Prefix()
            {
                if (!Landed || CanDepart) return true;
                HUDManager.Instance?.DisplayTip("THE FINAL QUOTA", Arena.Instance.HadEntry
                    ? "Crew inside must finish their last lives before departure."
                    : "Someone must enter the complex before departure.", false, false, "LC_Tip1");
                return false;
            }
        }

        [HarmonyPatch(typeof(StartMatchLever), "EndGame")] static class LeverEnd
        { static bool Prefix() => !Landed || CanDepart; }
        /// <summary>
        /// Vanilla early-leave voting is off throughout arena mode: the local vote and both its
        /// RPCs.
        /// </summary>
        [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.VoteShipToLeaveEarly))] static class NoVanillaVote
        { static bool Prefix() => !Arena.IsMode; }
        [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetShipLeaveEarlyServerRpc))] static class NoVanillaVoteRpc
        { static bool Prefix() => !Arena.IsMode; }
        [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetShipLeaveEarlyClientRpc))] static class NoVanillaVoteResult
        { static bool Prefix() => !Arena.IsMode; }

        /// <summary>
        /// For a dead local player on a landed round, vanilla scanning never runs; a performed
        /// press outside menus and chat sends a depart request instead.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.PingScan_performed))] static class ImmediateSpectatorClick
        {
            static bool Prefix(InputAction.CallbackContext context)
            {
                var local = GameNetworkManager.Instance?.localPlayerController;
                if (!Landed || local == null || !local.isPlayerDead) return true;
                if (context.performed && !local.inSpecialMenu && !local.isTypingChat)
                    Arena.Instance.NotifyHost("depart", "");
                return false;
            }
        }

        [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.Update))]
        static class SpectatorPrompt
        {
            /// <summary>
            /// Keeps the vanilla hold-to-leave progress at zero throughout arena mode.
            /// </summary>
            static void Prefix(ref float ___holdButtonToEndGameEarlyHoldTime)
            { if (Arena.IsMode) ___holdButtonToEndGameEarlyHoldTime = 0f; }

            /// <summary>
            /// Hides the vanilla meter and vote count for a dead local player and shows the
            /// departure state instead, with an empty prompt once the ship is leaving.
            /// </summary>
            static void Postfix(HUDManager __instance)
            {
                var local = GameNetworkManager.Instance?.localPlayerController;
                if (!Landed || local == null || !local.isPlayerDead) return;
                if (__instance.holdButtonToEndGameEarlyMeter != null)
                    __instance.holdButtonToEndGameEarlyMeter.gameObject.SetActive(false);
                if (__instance.holdButtonToEndGameEarlyVotesText != null)
                    __instance.holdButtonToEndGameEarlyVotesText.text = "";
                if (__instance.holdButtonToEndGameEarlyText != null)
                    __instance.holdButtonToEndGameEarlyText.text =
                        StartOfRound.Instance.shipIsLeaving ? "" :
                        CanDepart ? "Depart now : [RMB]" :
                        Arena.Instance.HadEntry ? "Departure locked: crew still inside" :
                        "Departure locked: enter the complex first";
            }
        }
    }
}
