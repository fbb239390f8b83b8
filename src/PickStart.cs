/*
 * A Harmony prefix on the preset lookup starts one building pick per frame, only when a
 * constructor generating a new town is in load state 5 and a CityBuildings object exists. It sets
 * the shared Picking flag, resets Results and Facing, then runs the density pass; FirstBuilding
 * does nothing unless that flag is set.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoDCityDensity
{
    // The moment the town's buildings are picked. Fresh town only; whether the City Editor is
    // open is only noted in the log.
    [HarmonyPatch(typeof(AssetLoader), "GetAllBuildingPresets")]
    internal static class PickStart
    {
        internal static bool Picking;
        private static CityConstructor cc;
        /// <summary>
        /// Starting at -1 means the first call is never skipped as a repeat.
        /// </summary>
        private static int lastFrame = -1;
        private static void Prefix()
        {
            try
            {
                // One pick per frame: a second call on the frame already handled is ignored.
                if (Time.frameCount == lastFrame) return;
                // The constructor is looked up again only when the cache is empty or its native
                // object was collected.
                if (cc == null || cc.WasCollected) cc = UnityEngine.Object.FindObjectOfType<CityConstructor>();
                if (cc == null || !cc.generateNew) return;
                // A city is picked only while the constructor is in load state 5.
                bool editor = UnityEngine.Object.FindObjectOfType<CityEditorController>() != null;
                if ((int)cc.loadState != 5) return;
                var cb = UnityEngine.Object.FindObjectOfType<CityBuildings>();
                if (cb == null) return;
                // The frame is recorded only after every check passes, so a rejected call leaves
                // that frame open.
                lastFrame = Time.frameCount;
                Picking = true;
                Plugin.Find($"building pick starts ({(editor ? "City Editor" : "new city")}, load state {cc.loadState})");
                Results.Begin();
                Facing.NewCity();
                DensityPass.Prefix(cb);
            }
            catch (Exception e) { Plugin.Find("building pick hook failed: " + e.GetType().Name + " " + e.Message); }
        }
        // The first preset read back after a pick ends it; the landmark pass runs now.
        internal static void FirstBuilding()
        {
            if (!Picking) return;
            // Clearing the flag first makes later reads return early until the next pick.
            Picking = false;
            LandmarksAfterPick.Postfix();
        }
    }
}
