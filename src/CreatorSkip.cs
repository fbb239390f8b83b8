/*
 * Finds another plugin's bool setting once, by plugin id, section and key, and lets this plugin
 * read and change it; when that setting is missing, Value is false and Set does nothing.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace SoDCityDensity
{
    // Skip the character creator: finds the character creator mod's own setting
    // so it can be read and changed from here.
    internal static class CreatorSkip
    {
        private static ConfigEntry<bool> entry;
        private static bool looked;

        internal static ConfigEntry<bool> Entry()
        {
            // 'looked' makes the search one-shot: after a miss, later calls return null without
            // searching or logging again.
            if (entry != null || looked) return entry;
            looked = true;
            try
            {
                if (IL2CPPChainloader.Instance.Plugins.TryGetValue("alnotra.kestrel47", out var info) &&
                    info.Instance is BasePlugin bp &&
                    bp.Config.TryGetEntry<bool>("Flow", "SkipCharacterCreator", out var cfg))
                    entry = cfg;
            }
            catch (Exception e)
            {
                Plugin.Find("Skip Character Creator row: setting not found: " +
                            e.GetType().Name + " " + e.Message);
            }
            if (entry == null)
                Plugin.Find("Skip Character Creator row not added: the character creator mod or its setting is not there");
            return entry;
        }

        internal static bool Value => Entry()?.Value ?? false;

        internal static void Set(bool on)
        {
            var e = Entry();
            if (e != null) e.Value = on;
        }
    }
}
