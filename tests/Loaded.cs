// The plug-in loaded once for the whole run, as the loader does, with a few settings written into
// its config file first. Harmony patches and the plug-in's state are process-wide, so every test
// shares this one load and none run in parallel.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using SoDCityDensity;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Tests.ByName", "Tests")]

namespace Tests;

public sealed class Loaded
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "citydensity-tests-" + Environment.ProcessId);
    public static readonly string Finds;
    public static readonly string ConfigPath;

    static Loaded()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Paths.SetRoot(Root);
        var meta = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
        ConfigPath = Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg");
        File.WriteAllText(ConfigPath, "[Debug]\nDiagnosticLog = true\n\n[City]\nDeepBasementLimit = -250\n");
        var plugin = new Plugin();
        IL2CPPChainloader.Instance.Plugins[meta.GUID] = new PluginInfo(meta, plugin);
        Finds = Path.Combine(Root, "SoDCityDensity-finds.log");
        MainThread.Run(plugin.Load);
    }

    /// <summary>Runs a call on the thread that ran Load, as the game calls in from its main thread.</summary>
    public static void OnMainThread(Action call) => MainThread.Run(call);

    /// <summary>Loads the plug-in if this run has not yet.</summary>
    public static void Ensure() { _ = Root; }

    /// <summary>The finds log as it stands.</summary>
    public static string Log() => File.Exists(Finds) ? File.ReadAllText(Finds) : "";

    /// <summary>The finds log written since mark, a length of it taken earlier.</summary>
    public static string Since(int mark) => Log().Substring(mark);
}

/// <summary>Plug-in settings put back on Dispose: those set through it, or every one when made by All.</summary>
internal sealed class Settings : IDisposable
{
    readonly List<(ConfigEntryBase entry, object value)> old = new();

    /// <summary>Every plug-in setting as it is now.</summary>
    public static Settings All()
    {
        Loaded.Ensure();
        var s = new Settings();
        foreach (var kv in Plugin.DiagnosticLog.ConfigFile) s.old.Add((kv.Value, kv.Value.BoxedValue));
        return s;
    }

    public Settings Set<T>(ConfigEntry<T> e, T v) { old.Add((e, e.BoxedValue)); e.Value = v; return this; }
    public void Dispose() { for (int i = old.Count - 1; i >= 0; i--) old[i].entry.BoxedValue = old[i].value; }
}

/// <summary>The game's main thread: Load runs on it, and so does what a test hands to it.</summary>
static class MainThread
{
    static readonly BlockingCollection<Action> work = new();

    static MainThread() => new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();

    public static void Run(Action call)
    {
        ExceptionDispatchInfo failed = null;
        using var done = new ManualResetEventSlim();
        work.Add(() => { try { call(); } catch (Exception e) { failed = ExceptionDispatchInfo.Capture(e); } done.Set(); });
        done.Wait();
        failed?.Throw();
    }
}

/// <summary>Test classes run in the order of their names, the same in every run.</summary>
public sealed class ByName : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
}
