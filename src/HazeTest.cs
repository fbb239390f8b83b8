/*
 * Runs a brightness test in the city editor, moved forward one step per Poll. After a 12-second
 * wait, Build collects steps: each active Volume at weight 0, fog volumetrics off, fog albedo
 * changed, and selected effect types switched off. Lum measures a baseline. Each step is then
 * applied, given two polls to show, measured, undone and reported. at holds the test's state: -2
 * means not started, 0 up to steps.Count - 1 is the step running, steps.Count means done, and -1
 * means stopped after an error. Leaving the editor resets at to -2, so each new visit runs the
 * test once.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SoDCityDensity
{
    // Debug test in the city editor: once the city is built, finds the volumes and the post-processing
    // effects inside them, turns each one off in turn and logs how the city's brightness changes.
    internal static class HazeTest
    {
        /// <summary>
        /// Where the current step stands: 0 = not yet applied, 1 = applied, 2 = ready to measure.
        /// </summary>
        static int phase;
        /// <summary>
        /// Unscaled time before which Poll does nothing, giving at most one pass every 0.6 seconds.
        /// </summary>
        static float next;
        static readonly List<Step> steps = new List<Step>();
        static int at = -2;
        static float startAt = -1f;
        static float baseLum = -1f;

        /// <summary>
        /// On changes one setting and Off puts it back, using values captured when the step was
        /// built.
        /// </summary>
        sealed class Step { public string Name = ""; public Action On; public Action Off; }

        internal static void Poll()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.6f;
            try
            {
                var data = SessionData.Instance;
                if (data == null || !data.isCityEdit)
                {
                    // Left the editor: put back anything left off, and start again next time.
                    if (at >= 0 && at < steps.Count) Undo();
                    at = -2; startAt = -1f; return;
                }
                // Stopped or finished: nothing more happens until leaving the editor resets the
                // state.
                if (at == -1 || at >= steps.Count) return;
                // Wait for the city to finish building before the first test.
                if (startAt < 0f) { startAt = Time.unscaledTime + 12f; return; }
                if (Time.unscaledTime < startAt) return;

                if (at == -2)
                {
                    Build();
                    at = 0; phase = 0;
                    baseLum = Lum();
                    Plugin.Find(string.Format("[HAZE] TEST baseline: brightness {0:0.000} ({1} suspects to try)", baseLum, steps.Count));
                    return;
                }
                var s = steps[at];
                if (phase == 0)
                {
                    // Apply the step, then wait for the change to show before measuring.
                    s.On?.Invoke();
                    phase = 1;
                    return;
                }
                // The extra pass means each effect has been applied for about 1.2 seconds, two
                // poll intervals, before it is measured. Each step takes three polls.
                if (phase == 1) { phase = 2; return; }
                float now = Lum();
                s.Off?.Invoke();
                Plugin.Find(string.Format("[HAZE] TEST {0}: brightness {1:0.000} (baseline {2:0.000}, change {3:+0.000;-0.000})",
                    s.Name, now, baseLum, now - baseLum));
                at++;
                phase = 0;
                if (at >= steps.Count) Plugin.Find("[HAZE] TEST done, everything put back");
            }
            catch (Exception e)
            {
                // Turns the current step back off so the error leaves nothing switched off, then
                // stops the test.
                if (at >= 0 && at < steps.Count) Undo();
                at = -1;
                Plugin.Find("[HAZE] TEST failed: " + e.GetType().Name + " " + e.Message);
            }
        }

        static void Undo()
        {
            // Errors while undoing are ignored, so reporting the original failure still goes
            // ahead.
            try { steps[at].Off?.Invoke(); } catch { }
        }

        /// <summary>
        /// Averages Rec. 709 luma over a 20 x 18 grid of pixels at cell centres, 360 samples in
        /// all. The samples cover only the left 66% of the screen width. Returns -1 if no
        /// screenshot comes back.
        /// </summary>
        static float Lum()
        {
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            if (tex == null) return -1f;
            // The city view is everything left of the edit panel, so only that part counts.
            double sum = 0; int n = 0;
            for (int y = 0; y < 18; y++)
                for (int x = 0; x < 20; x++)
                {
                    var c = tex.GetPixel((int)((x + 0.5f) / 20 * tex.width * (1f - 0.34f)), (int)((y + 0.5f) / 18 * tex.height));
                    sum += 0.2126 * c.r + 0.7152 * c.g + 0.0722 * c.b; n++;
                }
            // The capture returns a new texture each time, so it is destroyed here so repeated
            // tests do not pile up textures.
            UnityEngine.Object.Destroy(tex);
            return (float)(sum / Math.Max(1, n));
        }

        static void Build()
        {
            steps.Clear();
            foreach (var v in UnityEngine.Object.FindObjectsOfType<Volume>())
            {
                if (v == null || !v.isActiveAndEnabled) continue;
                float oldw = v.weight;
                steps.Add(new Step { Name = "volume '" + v.name + "' weight 0",
                    On = () => v.weight = 0f, Off = () => v.weight = oldw });
                // Reading profile when no instance exists would make a new one, so the shared
                // profile is read instead in that case.
                var prof = v.HasInstantiatedProfile() ? v.profile : v.sharedProfile;
                if (prof == null) continue;
                var comps = prof.components.GetEnumerator();
                while (comps.MoveNext())
                {
                    var c = comps.Current;
                    if (c == null || !c.active) continue;
                    // The il2cpp type name is the name matched against the suspect list below.
                    string type = c.GetIl2CppType().Name;
                    // The fog's volumetric light and its colour are each tried on their own.
                    var fog = c.TryCast<Fog>();
                    if (fog != null)
                    {
                        // Override sets both the flag and the value, so Off puts back both
                        // captured values exactly rather than just clearing the override.
                        bool ov0 = fog.enableVolumetricFog.overrideState; bool v0 = fog.enableVolumetricFog.value;
                        steps.Add(new Step { Name = "'" + prof.name + "' fog volumetric off",
                            On = () => fog.enableVolumetricFog.Override(false),
                            Off = () => { fog.enableVolumetricFog.value = v0; fog.enableVolumetricFog.overrideState = ov0; } });
                        bool ao0 = fog.albedo.overrideState; var col0 = fog.albedo.value;
                        steps.Add(new Step { Name = "'" + prof.name + "' fog albedo grey (play value)",
                            On = () => fog.albedo.Override(new Color(0.944f, 0.925f, 0.926f, 1f)),
                            Off = () => { fog.albedo.value = col0; fog.albedo.overrideState = ao0; } });
                    }
                    // Components active but not in this list, and not fog, get no off step.
                    bool suspect = type.EndsWith("MidtonesHighlights") || type is "Bloom" or "DepthOfField"
                        or "ColorAdjustments" or "AmbientOcclusion" or "ScreenSpaceReflection" or "LiftGammaGain" or "Tonemapping";
                    if (!suspect) continue;
                    // Only active components get this far, so setting active back to true restores
                    // their earlier state.
                    steps.Add(new Step { Name = "'" + prof.name + "' " + type + " off",
                        On = () => { c.active = false; }, Off = () => { c.active = true; } });
                }
            }
        }
    }
}
