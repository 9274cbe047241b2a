// Does the loader's part and no more: a settings folder, the case board as a save has it, the
// plug-in created and loaded as BepInEx loads it, then a few seconds of frames. The log goes to
// the console.
using System;
using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "caseboard-example-" + Environment.ProcessId);
SavedBoard.Build();
IL2CPPChainloader.Instance.Load(typeof(SoDCaseboardExpanded.Plugin));
Frames.Run(3f);
Console.WriteLine("settings: " + Path.Combine(Paths.ConfigPath, "alnotra.sod.caseboardexpanded.cfg"));
