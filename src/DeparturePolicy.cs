/*
 * Pure departure rules: leaving needs an entry, no interior survivors and no pending respawns;
 * AllDead needs a dead player, nobody living and no pending respawns.
 */
namespace TheFinalQuota
{
    public static class DeparturePolicy
    {
        public static bool CanLeave(bool hadEntry, int interiorSurvivors, int pendingRespawns)
        {
            return hadEntry && interiorSurvivors == 0 && pendingRespawns == 0;
        }

        public static bool AllDead(int livingPlayers, int pendingRespawns, bool hasDeadPlayer)
        {
            return hasDeadPlayer && livingPlayers == 0 && pendingRespawns == 0;
        }
    }
}
