/*
 * Tuning formulas for spawning enemies, keyed on elapsed seconds or an enemy kind name: caps,
 * spawn interval, and per-kind cost, limit, unlock time and weight, with separate limits and
 * weights for the company setting. Unlisted kinds fall through to defaults.
 */
using System;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TheFinalQuota
{
    static class DirectorBalance
    {
        /// <summary>
        /// Starts at 6 and adds one per full 120 seconds, up to 14; 500 seconds gives 10, and 14 is
        /// reached at 960 seconds.
        /// </summary>
        public static int LivingCap(float elapsed) { return Math.Min(14, 6 + (int)(Math.Max(0f, elapsed) / 120f)); }
        /// <summary>
        /// Starts at 8 and adds two per 120 seconds, reaching its cap of 20 at 720 seconds.
        /// </summary>
        public static int DangerCap(float elapsed) { return Math.Min(20, 8 + 2 * (int)(Math.Max(0f, elapsed) / 120f)); }
        /// <summary>
        /// Falls linearly from 35 to 18 over 900 seconds, then holds; 450 seconds gives 26.5.
        /// </summary>
        public static float Interval(float elapsed) { return 35f - 17f * Math.Min(1f, Math.Max(0f, elapsed) / 900f); }
        public static int Cost(string kind) { return kind == "Hoarder" ? 1 : kind == "Spider" || kind == "Abunga" || kind == "LassoManAI" ? 2 : kind == "Bracken" || kind == "Jester" ? 4 : 3; }
        public static int Limit(string kind) { return kind == "Jester" || kind == "Bracken" || kind == "CaveDwellerAI" || kind == "ClaySurgeonAI" ? 1 : kind == "Hoarder" ? 4 : 3; }
        public static float Unlock(string kind) { return kind == "Jester" ? 120f : kind == "Bracken" ? 240f : 0f; }
        public static float Weight(string kind) { return kind == "Nutcracker" ? 3f : kind == "Jester" ? .25f : 1f; }
        public static int CompanyLimit(string kind) { return kind == "CadaverBloomAI" ? 0 : kind == "Abunga" ? 1 : kind == "CadaverGrowthAI" || kind == "Jester" || kind == "Bracken" || kind == "CaveDwellerAI" ? 1 : 2; }
        /// <summary>
        /// Kinds not yet seen weigh six times as much.
        /// </summary>
        public static float CompanyWeight(string kind, bool seen) { return (seen ? 1f : 6f) * (kind == "CadaverGrowthAI" ? 2f : kind == "BushWolfEnemy" ? 1.5f : kind == "Jester" ? .75f : 1f); }
        public static bool CompanyCountsActive(bool bloom, bool hasBurst) { return !bloom || hasBurst; }
        /// <summary>
        /// A bloom costs the default 3, so with dangerCap 20 a threat of 17 admits it and 18 does
        /// not.
        /// </summary>
        public static bool CompanyBloomAdmission(int active, int threat, int livingCap, int dangerCap) { return active < livingCap && threat + Cost("CadaverBloomAI") <= dangerCap; }
        public static int ExplosionDamage(float distance) { return MoonPolicy.ExplosionDamage(distance); }
    }
}
