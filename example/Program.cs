// The start. A plug-in has no main: BepInEx's chainloader starts it inside the game. This plays
// that part once, on the stand-ins in stubs/: it points BepInEx at a folder, loads NorriDor's
// Plugin as the chainloader does (so Plugin.Awake runs), runs about two seconds of frames and
// exits, leaving LogOutput.log, LogOutput_full.log and config/ in that folder.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

string root = Path.GetFullPath(args.Length > 0 ? args[0] : "BepInEx");
Paths.SetRoot(root);
Chainloader.Initialize();
Chainloader.LoadPlugin(typeof(NorriDor.Plugin));
Host.Frames(120);
Console.WriteLine("The log is in " + Path.Combine(root, "LogOutput.log"));
