/*
 * Step returns 1 when a pull starts on a target, 2 when it finishes after 0.55 seconds, and 3 when
 * an active pull is cancelled, otherwise 0.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TheFinalQuota;

internal sealed class LassoCombat
{
    private int victim = -1;
    private float remaining;
    public bool Pulling { get; private set; }

    public int Step(
        float elapsed, int target, bool allowed)
    {
        elapsed = Math.Max(0f, elapsed);
        if (!allowed || target < 0 || (Pulling && target != victim))
        {
            bool active = Pulling; Pulling = false; victim = -1;
            // A cancel still drains the remaining cooldown or pull time.
            remaining = Math.Max(0f, remaining - elapsed);
            return active ? 3 : 0;
        }
        remaining -= elapsed;
        if (Pulling)
        {
            if (remaining > 0) return 0;
            // After a finished pull, a new one waits 0.85 seconds.
            Pulling = false; remaining = .85f; return 2;
        }
        if (remaining > 0) return 0;
        victim = target; Pulling = true; remaining = .55f;
        return 1;
    }
}
