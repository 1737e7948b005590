/*
 * When Arena.IsMode is true, weather is forced clear on every level and in TimeOfDay, and the
 * game's own weather and meteor routines are blocked. Apply does the clearing. The prefixes on
 * SetPlanetsWeather and SetWeatherBasedOnVariables call Apply and then skip the original. The
 * StartGame prefix calls Apply every time and relies on Apply's own mode check. The other prefixes
 * only skip their originals in arena mode.
 */
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TheFinalQuota
{
    internal static class ClearWeather
    {
        public static void Apply()
        {
            // Outside arena mode nothing changes, which is why LandingWeather can call this
            // without checking the mode itself.
            if (!Arena.IsMode) return;
            var round = StartOfRound.Instance;
            if (round != null)
            {
                // Null entries in the levels array are skipped, and currentLevel is cleared
                // separately.
                foreach (var level in round.levels) if (level != null) level.currentWeather = LevelWeatherType.None;
                if (round.currentLevel != null) round.currentLevel.currentWeather = LevelWeatherType.None;
            }
            var day = TimeOfDay.Instance;
            if (day == null) return;
            day.currentLevelWeather = LevelWeatherType.None;
            day.meteorShowerAtTime = -1f;
            day.currentWeatherVariable = 0f;
            day.currentWeatherVariable2 = 0f;
            if (day.effects != null)
            {
                // DisableAllWeather runs first; any permanent effect object that is still active
                // afterwards is switched off by hand.
                day.DisableAllWeather(true);
                foreach (var effect in day.effects) if (effect != null && effect.effectPermanentObject != null && effect.effectPermanentObject.activeSelf) effect.effectPermanentObject.SetActive(false);
            }
            // The meteor reset runs only when meteors are currently enabled.
            if (day.MeteorWeather != null && day.MeteorWeather.meteorsEnabled) day.MeteorWeather.ResetMeteorWeather();
        }

        [HarmonyPatch(typeof(StartOfRound), "SetPlanetsWeather")]
        static class PlanetWeather
        {
            /// <summary>
            /// Returning false skips the original; Apply does the clearing in its place.
            /// </summary>
            static bool Prefix() { if (!Arena.IsMode) return true; Apply(); return false; }
        }
        [HarmonyPatch(typeof(StartOfRound), "StartGame")]
        static class LandingWeather
        {
            static void Prefix() => Apply();
        }
        [HarmonyPatch(typeof(TimeOfDay), "SetWeatherEffects")]
        static class WeatherEffects
        {
            /// <summary>
            /// This returns true outside arena mode, so the original still runs there; in arena
            /// mode it returns false and the original is skipped.
            /// </summary>
            static bool Prefix() => !Arena.IsMode;
        }
        [HarmonyPatch(typeof(TimeOfDay), "SetWeatherBasedOnVariables")]
        static class WeatherVariables
        {
            static bool Prefix() { if (!Arena.IsMode) return true; Apply(); return false; }
        }
        [HarmonyPatch(typeof(MeteorShowers), "SetStartMeteorShower")]
        static class MeteorStart
        {
            static bool Prefix() => !Arena.IsMode;
        }
        [HarmonyPatch(typeof(MeteorShowers), "BeginDay")]
        static class MeteorDay
        {
            static bool Prefix() => !Arena.IsMode;
        }
        [HarmonyPatch(typeof(TimeOfDay), "SetBeginMeteorShowerClientRpc")]
        static class MeteorAnnouncement
        {
            static bool Prefix() => !Arena.IsMode;
        }
    }
}
