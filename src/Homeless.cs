/*
 * Scales the game's homeless multiplier on CityControls by the chosen level, and keeps the game's
 * value so Restore can put it back. Apply always restores first, so changing the level never
 * builds on an earlier change.
 */
using System;
using UnityEngine;

namespace SoDCityDensity
{
    // How many homeless NPCs live in the city: scales the game's homeless multiplier by the
    // chosen level, and puts the game's value back on Restore.
    internal static class Homeless
    {
        /// <summary>
        /// Choices offered for the setting. "Game" keeps the game's own value.
        /// </summary>
        internal static readonly string[] Levels = { "None", "Half", "Game", "Double", "Triple" };

        private static float? saved;

        /// <summary>
        /// "Game" and any name not listed give 1, which leaves the game's value alone.
        /// </summary>
        static float Factor(string v)
        {
            switch (v)
            {
                case "None": return 0f;
                case "Half": return 0.5f;
                case "Double": return 2f;
                case "Triple": return 3f;
                default: return 1f;
            }
        }

        internal static void Apply()
        {
            try
            {
                Restore();
                float factor = Factor(Plugin.Homeless.Value);
                // The Restore call above has already put back the game's value, so returning here
                // leaves it untouched.
                if (factor == 1f) return;
                var cc = CityControls.Instance;
                if (cc == null) { Results.Add("Homeless", false, "the game's city settings were not found", false); return; }
                // For example, a game value of 0.8 with "Double" becomes 1.6. Later choosing
                // "Triple" first restores 0.8 and then gives 2.4, not 4.8.
                saved = cc.homelessMultiplier;
                cc.homelessMultiplier = saved.Value * factor;
                Results.Add("Homeless", true, string.Format("homeless per tile {0:0.###} -> {1:0.###} ({2})",
                    saved.Value, cc.homelessMultiplier, Plugin.Homeless.Value), false);
            }
            catch (Exception e)
            {
                Plugin.Find("Homeless failed, the game's value is kept: " + e.GetType().Name + " " + e.Message);
            }
        }

        internal static void Restore()
        {
            if (saved == null) return;
            try
            {
                var cc = CityControls.Instance;
                if (cc != null) cc.homelessMultiplier = saved.Value;
            }
            catch { }
            // Cleared even if the instance is missing or the write fails, so the next Apply reads
            // the game's value afresh.
            saved = null;
        }
    }
}
