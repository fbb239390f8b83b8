/*
 * A Harmony prefix and finalizer around the game's job creation check call Begin and End, which
 * bracket one pass on the main thread. The first Begin decides once whether to install the hook.
 * Question, the native replacement, uses the shared answers table only while a pass is open. Init
 * must run on the main thread first, because every entry point compares the current managed thread
 * with the id it stores and calls from other threads go straight to the game. All state is static
 * and unsynchronised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SoDCityDensity
{
    // Remembers the answer of the game's motive check for each rules/citizen pair for
    // the length of one job creation pass, so a repeated question is not computed again.
    // The cache is cleared at the start and end of every pass. The first passes with
    // enough questions compute the game's own answer as well and compare; if any
    // remembered answer differs, the shortcut is off for the rest of the session.
    // When Faster Loading already remembers repeat checks, this stands down.
    //
    // The check is hooked natively: the method pointer is read from the class's
    // native method info field and a detour is installed through BepInEx's own
    // native detour machinery.
    internal static class JobCheck
    {
        /// <summary>
        /// A pass counts toward verification only if it asked at least VerifyMinAsked questions;
        /// smaller passes leave 'verified' unchanged.
        /// </summary>
        private const int VerifyPasses = 3;
        private const int VerifyMinAsked = 1000;

        internal static void Init() => mainThread = Environment.CurrentManagedThreadId;

        private static bool OffMain => Environment.CurrentManagedThreadId != mainThread;

        /// <summary>
        /// Runs once. The setting is checked first, then the other plugin, and the hook is tried
        /// only if both allow it. 'mode' becomes the note End prints.
        /// </summary>
        private static void Decide()
        {
            decided = true;
            if (!Plugin.FasterJobCheck.Value)
            {
                mode = "off (setting)";
                return;
            }
            if (FasterLoadingHasIt())
            {
                standDown = true;
                mode = "off (Faster Loading does this)";
                return;
            }
            hooked = TryHook();
            mode = hooked ? "on" : "off (hook failed)";
            Plugin.Find("faster job check: " + mode);
        }

        /// <summary>
        /// Returns false only when the other plugin is absent, or its setting is found and is not a
        /// true bool. A plugin that cannot be read, a missing setting or any exception counts as
        /// that plugin doing the caching.
        /// </summary>
        private static bool FasterLoadingHasIt()
        {
            try
            {
                if (!IL2CPPChainloader.Instance.Plugins.TryGetValue("alnotra.sod.loadfix", out var info))
                    return false;
                if (!(info.Instance is BasePlugin bp)) return true;
                foreach (var kv in bp.Config)
                    if (kv.Key.Section == "Fixes" && kv.Key.Key == "RememberRepeatChecks")
                        return kv.Value.BoxedValue is bool on && on;
                return true;
            }
            catch { return true; }
        }

        // Finds the native motive check method and installs the detour on it.
        private static bool TryHook()
        {
            try
            {
                FieldInfo ptrField = null;
                // Takes the one static IntPtr field whose name starts with the prefix; two matches
                // make the overload ambiguous, so nothing is hooked.
                foreach (var f in typeof(SideJobController).GetFields(
                             BindingFlags.Static | BindingFlags.NonPublic))
                    if (f.Name.StartsWith("NativeMethodInfoPtr_MotivePass_") &&
                        f.FieldType == typeof(IntPtr))
                    {
                        if (ptrField != null) return false; // ambiguous
                        ptrField = f;
                    }
                if (ptrField == null) return false;
                var methodInfo = (IntPtr)ptrField.GetValue(null);
                if (methodInfo == IntPtr.Zero) return false;
                var target = Marshal.ReadIntPtr(methodInfo, 0); // the method pointer is the first field
                if (target == IntPtr.Zero) return false;

                // Stored in a static field before it is handed to native code, so the delegate is
                // not collected.
                detourFn = Question;
                // The detour interface is found by name through reflection. The public static
                // generic CreateAndApply with three parameters is taken, and the last match wins.
                var nd = typeof(IL2CPPChainloader).Assembly.GetType(
                    "BepInEx.Unity.IL2CPP.Hook.INativeDetour");
                MethodInfo create = null;
                if (nd != null)
                    foreach (var m in nd.GetMethods(BindingFlags.Public | BindingFlags.Static))
                        if (m.Name == "CreateAndApply" && m.IsGenericMethodDefinition &&
                            m.GetParameters().Length == 3)
                            create = m;
                if (create == null) return false;
                // The third argument is an out parameter; after the call it holds the delegate
                // that runs the game's own code.
                var args = new object[] { target, detourFn, null };
                detour = create.MakeGenericMethod(typeof(MotivePassFn)).Invoke(null, args);
                original = args[2] as MotivePassFn;
                return detour != null && original != null;
            }
            catch (Exception e)
            {
                Plugin.Find("faster job check hook failed: " + e.GetType().Name + " " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Key is (rules object pointer, citizen pointer); value is the returned bool and the score
        /// that was written.
        /// </summary>
        private static readonly Dictionary<(nint, nint), (bool, int)> answers = new();
        private static object detour;       // BepInEx's managed INativeDetour instance
        private static MotivePassFn original;
        private static MotivePassFn detourFn; // kept alive; a freed native stub is a crash
        /// <summary>
        /// 'failed' is never cleared, so one parity difference turns the shortcut off for the rest
        /// of the session.
        /// </summary>
        private static bool decided, hooked, standDown, failed;
        private static bool inPass, verifying;
        /// <summary>
        /// 'shown' caps the logged parity differences at five for the whole session.
        /// </summary>
        private static int mainThread, passes, verified, asked, remembered, differed, allDiffered, shown;
        private static long started, totalTicks;
        private static string mode = "off";

        /// <summary>
        /// Mirrors the native signature: instance, pointer to the rules reference, citizen, pointer
        /// to the int score out value, and method info; the byte is the bool result.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate byte MotivePassFn(nint self, nint rulesRef, nint cit, nint scoreRef, nint method);

        internal static void Begin()
        {
            // A call from another thread does nothing at all, not even a decision or a cache
            // clear.
            if (OffMain) return;
            if (!decided) Decide();
            answers.Clear();
            asked = remembered = differed = 0;
            // The first passes check the remembered answers against the game's own.
            verifying = hooked && !failed && verified < VerifyPasses;
            started = Stopwatch.GetTimestamp();
            inPass = true;
        }

        internal static void End()
        {
            // End without a matching Begin on this thread is ignored.
            if (OffMain || !inPass) return;
            inPass = false;
            answers.Clear(); // never keep one pass's answers into the next
            var ticks = Stopwatch.GetTimestamp() - started;
            totalTicks += ticks;
            passes++;
            double ms = ticks * 1000.0 / Stopwatch.Frequency;
            var note = mode;
            // A difference turns the shortcut off even in a pass too small to count as a check.
            if (differed > 0) failed = true;
            // Example: while verifying, a pass of 1200 questions with 300 repeats and no
            // differences counts as check 1 of 3. After the third such pass, the next Begin turns
            // verifying off and memory answers start.
            if (verifying && asked >= VerifyMinAsked)
            {
                verified++;
                allDiffered += differed;
                note = $"parity check {verified} of {VerifyPasses}: " +
                       $"{differed} different of {remembered} repeats";
                if (differed > 0)
                {
                    failed = true;
                    note += ", shortcut OFF for this session";
                }
                else if (verified == VerifyPasses) note += ", all matched, shortcut on from the next pass";
            }
            else if (hooked && !failed && !verifying)
                note = $"on, {remembered} of {asked} from memory";
            else if (failed) note = "off (parity check found a difference)";
            // Logs only slow passes (500 ms or more) and passes that counted as a parity check.
            if (ms >= 500.0 || (verifying && asked >= VerifyMinAsked))
                Plugin.Find($"[JOBTIME] job check pass {passes}: {ms:0} ms ({note}); " +
                            $"all passes {totalTicks / (double)Stopwatch.Frequency:0.0} s");
        }

        private static byte Question(nint self, nint rulesRef, nint cit, nint scoreRef, nint method)
        {
            // rulesRef points at the rules object, not at the object itself: read its pointer.
            nint rules = rulesRef != IntPtr.Zero ? Marshal.ReadIntPtr(rulesRef) : IntPtr.Zero;
            // Any missing pointer, a closed pass, a failed check or another thread means the game
            // answers uncached.
            if (!inPass || failed || rules == IntPtr.Zero || cit == IntPtr.Zero ||
                scoreRef == IntPtr.Zero || OffMain)
                return original(self, rulesRef, cit, scoreRef, method);
            asked++;
            var key = (rules, cit);
            if (verifying)
            {
                // Check mode: always let the game answer, and compare with the memory.
                byte theirs = original(self, rulesRef, cit, scoreRef, method);
                // If the game's call changed the rules reference, the answer is neither compared
                // nor stored.
                if (Marshal.ReadIntPtr(rulesRef) != rules) return theirs;
                int theirScore = Marshal.ReadInt32(scoreRef);
                if (answers.TryGetValue(key, out var again))
                {
                    remembered++;
                    // A difference in either the bool or the score counts.
                    if (again.Item1 != (theirs != 0) || again.Item2 != theirScore)
                    {
                        differed++;
                        if (shown++ < 5)
                            Plugin.Find($"[JOBTIME] parity difference: rules {rules:X} citizen {cit:X} " +
                                        $"remembered {again.Item1}/{again.Item2}, game {theirs != 0}/{theirScore}");
                    }
                }
                else answers[key] = (theirs != 0, theirScore);
                return theirs;
            }
            if (answers.TryGetValue(key, out var hit))
            {
                remembered++;
                // A hit returns without calling the game at all.
                Marshal.WriteInt32(scoreRef, hit.Item2); // the caller reads the out value on return
                return hit.Item1 ? (byte)1 : (byte)0;
            }
            byte result = original(self, rulesRef, cit, scoreRef, method);
            // Only remembered if the rules pointer did not change during the call.
            if (Marshal.ReadIntPtr(rulesRef) == rules)
                answers[key] = (result != 0, Marshal.ReadInt32(scoreRef));
            return result;
        }
    }

    // Marks the start and end of one job creation pass; never throws into the game.
    [HarmonyPatch(typeof(SideJobController), nameof(SideJobController.JobCreationCheck))]
    internal static class JobCheckPatch
    {
        /// <summary>
        /// Opens the pass before the game's JobCreationCheck runs.
        /// </summary>
        private static void Prefix()
        {
            try { JobCheck.Begin(); }
            catch { }
        }

        private static Exception Finalizer(Exception __exception)
        {
            // Runs even when the game's method throws, so the pass is always closed and the cache
            // emptied.
            try { JobCheck.End(); }
            catch { }
            return __exception; // a Finalizer must hand back the exception it was given
        }
    }
}
