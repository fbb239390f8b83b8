// The host's part: does for the plug-in what the loader does in the game (folders, the plug-in
// object, the chainloader's list, Load), runs a few engine frames, and prints what was logged.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

var root = Path.GetFullPath(args.Length > 0 ? args[0] : "BepInEx");
Paths.SetRoot(root);
var meta = typeof(SoDCityDensity.Plugin).GetCustomAttribute<BepInPlugin>();
var cfg = Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg");
// The diagnostic log is what a user turns on to see every line the plug-in writes.
if (!File.Exists(cfg)) File.WriteAllText(cfg, "[Debug]\nDiagnosticLog = true\n");

var plugin = new SoDCityDensity.Plugin();
IL2CPPChainloader.Instance.Plugins[meta.GUID] = new PluginInfo(meta, plugin);
plugin.Load();
for (int i = 0; i < 10; i++) Engine.RunFrame();

Console.WriteLine("config file: " + cfg);
Console.WriteLine("finds log:   " + Path.Combine(Paths.BepInExRootPath, "SoDCityDensity-finds.log"));
