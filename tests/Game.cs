// The tests' loader: loads the plug-in once per run, as BepInEx does, over a settings file that
// an older version left (Control + P, DragProbe on), and builds a fresh case board per test.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Shared by every test class. Tests run one at a time because they share this static state and the
/// game's singletons.
/// </summary>
static class Game
{
    /// <summary>
    /// Set on the first Start. The plug-in is loaded once per run and never reloaded.
    /// </summary>
    static bool loaded;
    internal static SavedBoard Board;
    internal static string Cfg => Path.Combine(Paths.ConfigPath, "alnotra.sod.caseboardexpanded.cfg");

    internal static SavedBoard Start(int cases = 3, System.Action<SavedBoard> setup = null)
    {
        // The previous board is only hidden, not destroyed, so its objects stay inactive while the
        // new board is built.
        Board?.Canvas.gameObject.SetActive(false);
        Board?.Panel.gameObject.SetActive(false);
        foreach (var k in new[] { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.P }) Input.Release(k);
        Board = SavedBoard.Build(cases);
        // On the first call only, a temporary BepInEx root holds the settings file before the
        // chainloader loads the plug-in.
        if (!loaded)
        {
            loaded = true;
            Paths.BepInExRootPath = Directory.CreateTempSubdirectory("caseboard-tests").FullName;
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Cfg, "[CaseBar]\nPinKey = P\nPinModifier = LeftControl\n\n[Debug]\nDragProbe = true\n");
            IL2CPPChainloader.Instance.Load(typeof(SoDCaseboardExpanded.Plugin));
        }
        // Settings outlive each test, so the ones tests change are reset to known values here.
        SoDCaseboardExpanded.Plugin.SortOrder.Value = "Newest";
        SoDCaseboardExpanded.Plugin.InvertTabScroll.Value = false;
        SoDCaseboardExpanded.Plugin.BoardScale.Value = 3f;
        SoDCaseboardExpanded.Plugin.OneCasePerMurder.Value = false;
        SoDCaseboardExpanded.Plugin.DragProbe.Value = true;
        UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject = null;
        setup?.Invoke(Board);
        // Runs 1.1 seconds of frames so the plug-in's first passes happen before the test body
        // starts.
        Frames.Run(1.1f);
        return Board;
    }

    /// <summary>
    /// Counts matching lines across the whole run's log, so a test that expects one event compares
    /// against a count taken beforehand.
    /// </summary>
    internal static int Logged(string part) => ManualLogSource.Lines.Count(l => l.Contains(part));
}
