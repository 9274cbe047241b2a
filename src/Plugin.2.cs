/*
 * Sets up the mod and keeps its case-list features running each frame. On load it reads the
 * config, applies the Harmony patch classes and adds the Keeper and BoardSizer components.
 * Keeper's Update then checks job and murder cases for a new status, sorts and refreshes the case
 * bar, and every two seconds pushes the configured case limit into the game. Pinning and the
 * failed or finished marks are kept only as a prefix or suffix on each case's name, so sorting and
 * ranking read state from the name alone. The murder patches wrap game methods in prefix and
 * postfix pairs and pass a __state flag between them, so that a murder is swapped out only after
 * it was swapped in.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SoDCaseboardExpanded;

[BepInPlugin("alnotra.sod.caseboardexpanded", "Caseboard Expanded", "1.3.0")]
public sealed class Plugin : BasePlugin
{
    public const string VER = "1.3.0";
    internal static ManualLogSource L;
    internal static ConfigEntry<bool> DragProbe;

    internal static ConfigEntry<int> MaxCases;
    internal static ConfigEntry<float> MinButtonWidth;
    internal static ConfigEntry<string> SortOrder;
    internal static ConfigEntry<KeyCode> PinKey, PinModifier;
    internal static ConfigEntry<float> BoardScale;
    internal static ConfigEntry<bool> OneCasePerMurder;

    public override void Load()
    {
        L = Log;
        // Every setting is bound before the patches and components below are added, because their
        // code reads these entries directly.
        MaxCases = Config.Bind("Cases", "MaxOpenCases", 0,
            "How many cases you can have open at once. 0 means no limit (vanilla 5).");
        SortOrder = Config.Bind("CaseBar", "SortOrder", "Newest",
            new ConfigDescription("Order of the cases in the bar: Newest first, Oldest first, or Vanilla (as the game adds them). Pinned cases always come first.",
                new AcceptableValueList<string>("Newest", "Oldest", "Vanilla")));
        PinKey = Config.Bind("CaseBar", "PinKey", KeyCode.P,
            "Pins or unpins the open case while the case board is shown (Alt plus P). A pinned case starts with * and stays at the front.");
        PinModifier = Config.Bind("CaseBar", "PinModifier", KeyCode.LeftAlt,
            "Held with PinKey. None means PinKey alone. (Control plus P is taken by the game.)");

        // Upgrade from the test default (Shift plus P).
        if (PinModifier.Value == KeyCode.LeftShift && PinKey.Value == KeyCode.P)
            PinModifier.Value = KeyCode.LeftAlt;
        MinButtonWidth = Config.Bind("CaseBar", "MinButtonWidth", 130f,
            "Case buttons never get narrower than this, so their names stay readable. When they " +
            "no longer fit, the case bar scrolls.");
        BoardScale = Config.Bind("Board", "BoardScale", 3f,
            "How much bigger the case board is than vanilla, with room for more pins. You can zoom out the same amount further. 1 = vanilla size.");
        OneCasePerMurder = Config.Bind("Murders", "OneCasePerMurder", false,
            "When mods start several murders at once, each murder gets a case of its own " +
            "(\"Murder of\" the victim), with its own questions and answers. " +
            "Off = vanilla: only the latest murder has a case.");
        // Each class is patched by its own PatchAll call, so only these types' attributes are
        // scanned and applied.
        var h = new Harmony("alnotra.sod.caseboardexpanded");
        h.PatchAll(typeof(ShoulderPatch));
        h.PatchAll(typeof(JobMessagePatch));
        DragProbe = Config.Bind("Debug", "DragProbe", false,
            "Log where a dropped pin lands and where it is a moment later.");
        h.PatchAll(typeof(DragProbePatch));
        h.PatchAll(typeof(PinDragPatches));
        h.PatchAll(typeof(MurderCasePatches));
        AddComponent<Keeper>();
        AddComponent<BoardSizer>();
        L.LogInfo($"Caseboard Expanded {VER} loaded");
    }

    // 0 in the config means no limit, which the game gets as 999.
    internal static int Limit =>
        MaxCases.Value > 0 ? Mathf.Clamp(MaxCases.Value, 1, 999) : 999;
}

/// <summary>
/// Runs once per frame as a Unity component. Each subsystem is wrapped in its own try, so a failure
/// in one does not stop the others or the case-limit sync.
/// </summary>
public class Keeper : MonoBehaviour
{
    /// <summary>
    /// Counts murder errors so that only the first five are logged (the values 0 to 4 pass the
    /// test) and a repeating error does not flood the log.
    /// </summary>
    static int murderErr;
    static void LogMurderError(Exception e) { if (murderErr++ < 5) Plugin.L.LogWarning("[MURDERS] " + e); }

    /// <summary>
    /// IL2CPP needs this pointer constructor to wrap the native object behind this component.
    /// </summary>
    public Keeper(IntPtr ptr) : base(ptr) { }

    void Update()
    {
        // Job check errors are swallowed without any log.
        try { JobWatch.Tick(); } catch { }
        try { MurderCases.Tick(); } catch (Exception e) { LogMurderError(e); }
        // The case bar is only updated in desktop mode, and only while the InterfaceController
        // instance exists.
        try { if (InterfaceController.Instance != null && InterfaceController.Instance.desktopMode) CaseBar.Tick(CasePanelController.Instance); }
        catch (Exception e) { CaseBar.Fail(e); }
        // next starts at 0, so the limit is synced on the first frame and then at most once every
        // two seconds of unscaled time, which keeps running while the game is paused.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 2f;
        try
        {
            var g = GameplayControls.Instance;
            if (g == null) return;
            int want = Plugin.Limit;
            // The value is only written, and logged, when it differs, so the log shows each change
            // once.
            if (g.maxCases != want)
            {
                Plugin.L.LogInfo($"[CASES] case limit {g.maxCases} -> {want}");
                g.maxCases = want;
            }
        }
        catch { }
    }
    float next;
}

// Shoulder buttons in the case list.
[HarmonyPatch(typeof(CasePanelController), nameof(CasePanelController.ShoulderNavigate))]
static class ShoulderPatch
{
    /// <summary>
    /// Whatever CaseBar.Shoulder returns decides if the game's own shoulder navigation runs. If it
    /// throws, true is returned so the game's navigation still runs.
    /// </summary>
    static bool Prefix(CasePanelController __instance, bool right)
    {
        try { return CaseBar.Shoulder(__instance, right); }
        catch (Exception e) { CaseBar.Fail(e); return true; }
    }
}

// Gig names in the game's news messages.
[HarmonyPatch(typeof(InterfaceController), nameof(InterfaceController.NewGameMessage))]
static class JobMessagePatch
{
    /// <summary>
    /// Rewrites the message before the game shows it. On any exception the message is left as it
    /// was.
    /// </summary>
    static void Prefix(ref string newMessage)
    {
        try { newMessage = JobInfo.Name(newMessage); } catch { }
    }
}

// Legacy keyboard input: UnityEngine.InputLegacyModule is not a reference of
// this plugin, so its methods are looked up by reflection.
internal static class Keys
{
    static System.Reflection.MethodInfo down, held;
    static bool looked;
    /// <summary>
    /// looked is set before the lookup, so a failed lookup is not tried again and the warning is
    /// logged at most once.
    /// </summary>
    static void Find()
    {
        if (looked) return;
        looked = true;
        var t = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule");
        down = t?.GetMethod("GetKeyDown", new[] { typeof(KeyCode) });
        held = t?.GetMethod("GetKey", new[] { typeof(KeyCode) });
        if (down == null) Plugin.L.LogWarning("[ORDER] keyboard not found, the pin key is off");
    }
    /// <summary>
    /// Returns false while the method was not found, so the pin key does nothing instead of
    /// throwing.
    /// </summary>
    internal static bool Down(KeyCode k)
    { Find(); return down != null && (bool)down.Invoke(null, new object[] { k }); }
    internal static bool Held(KeyCode k)
    { Find(); return held != null && (bool)held.Invoke(null, new object[] { k }); }
}

// Pinning and ordering. A pinned case's name starts with "* ".
internal static class Order
{
    internal const string Mark = "* ";

    /// <summary>
    /// Tests for "*" alone, not the full Mark, so a name whose first character is "*" counts as
    /// pinned even with no space after it.
    /// </summary>
    internal static bool IsPinned(Case c) => c?.name != null && c.name.StartsWith("*");

    /// <summary>
    /// Meant to be called each frame: the key must go down on this frame, and the modifier must be
    /// held unless it is None.
    /// </summary>
    internal static void Pin(CasePanelController cp)
    {
        if (!Keys.Down(Plugin.PinKey.Value)) return;
        if (Plugin.PinModifier.Value != KeyCode.None && !Keys.Held(Plugin.PinModifier.Value)) return;
        // Not while typing in a field.
        var cur = EventSystem.current?.currentSelectedGameObject;
        // Skipped while a text field has focus, so typing the key into a field does not pin the
        // case.
        if (cur != null && cur.GetComponent<TMP_InputField>() != null) return;

        if (cp.activeCase != null) Toggle(cp.activeCase);
    }

    internal static void Toggle(Case c)
    {
        var cp = CasePanelController.Instance;
        // Unpinning trims every leading '*' and space, so "* Bank" becomes "Bank", but so does a
        // name that started with those characters before it was pinned.
        c.name = IsPinned(c) ? c.name.TrimStart('*', ' ') : Mark + c.name;
        var bs = cp?.spawnedCaseButtons;
        // Buttons are matched by native pointer to find every button showing this case, and each
        // one redraws its label with the new name.
        for (int i = 0; bs != null && i < bs.Count; i++)
            if (bs[i]?.thisCase != null
                && bs[i].thisCase.Pointer == c.Pointer) bs[i].UpdateVisuals();
        Plugin.L.LogInfo($"[ORDER] {(IsPinned(c) ? "pinned" : "unpinned")} '{c.name}'");
    }

    // Pinned first, then the others, then failed or finished cases.
    static int Rank(CaseButtonController b)
    {
        if (IsPinned(b.thisCase)) return 0;
        if (Failed.IsFailed(b.thisCase)) return 2;   // failed or finished: at the end
        return 1;
    }

    // Reorders the buttons within the sibling slots they already occupy in the row.
    internal static void Sort(RectTransform row, Il2CppSystem.Collections.Generic.List<CaseButtonController> buttons)
    {
        if (buttons == null || buttons.Count < 2) return;
        string order = Plugin.SortOrder.Value;

        // Only the buttons that sit in this row.
        var live = new List<CaseButtonController>();
        var sib = new List<int>();
        for (int i = 0; i < buttons.Count; i++)
        {
            var b = buttons[i];
            // Buttons that are destroyed, have no case, or belong to another parent are left out,
            // so the list passed in may hold more than this row.
            if (b == null || b.thisCase == null || b.transform.parent == null
                || b.transform.parent.Pointer != row.Pointer) continue;
            live.Add(b);
            sib.Add(b.transform.GetSiblingIndex());
        }
        if (live.Count < 2) return;
        sib.Sort();

        var keyed = new List<(int, int, int, CaseButtonController)>();
        for (int i = 0; i < live.Count; i++)
        {
            int id = live[i].thisCase.id;
            // Vanilla gives every button the key 0, so within a rank the third element, the index
            // in the list, keeps the game's own order.
            int key = order == "Newest" ? -id : order == "Oldest" ? id : 0;
            keyed.Add((Rank(live[i]), key, i, live[i]));
        }
        // Sorts by rank, then the order key, then the original index. The index makes the result
        // the same every time even when ranks and keys tie.
        keyed.Sort((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1)
            : x.Item2 != y.Item2 ? x.Item2.CompareTo(y.Item2)
            : x.Item3.CompareTo(y.Item3));

        for (int i = 0; i < keyed.Count; i++)
        {
            var t = keyed[i].Item4.transform;
            // SetSiblingIndex is only called when the slot differs, so a row that is already
            // sorted is not touched.
            if (t.GetSiblingIndex() != sib[i]) t.SetSiblingIndex(sib[i]);
        }
    }
}

internal static class JobWatch
{
    static float next;
    /// <summary>
    /// Runs at most once per second of unscaled time.
    /// </summary>
    internal static void Tick()
    {
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;
        var cp = CasePanelController.Instance;
        if (cp?.activeCases == null) return;
        // Check every open case, not just the active one.
        for (int i = 0; i < cp.activeCases.Count; i++)
        {
            var c = cp.activeCases[i];
            if (c == null) continue;
            // Cases without a job are only checked when they are murder cases. Every other case
            // without a job is skipped.
            if (c.job == null)
            {
                if (c.caseType == Case.CaseType.Murder) Failed.CheckMurder(c);
                continue;
            }
            // Status is checked before the snapshot.
            Failed.Check(c, c.job);
            JobInfo.Snapshot(c);
        }
    }
}

// Marks failed and finished cases in their names.
internal static class Failed
{
    internal const string Tag = " (failed)";

    /// <summary>
    /// Keyed by the case's native pointer, so each case's status is logged only when it changes.
    /// </summary>
    static readonly Dictionary<nint, string> seen = new();  // per-case last status line
    internal const string DoneTag = " (finished)";

    /// <summary>
    /// Both suffixes count as failed for ranking, so finished cases also sort to the end.
    /// </summary>
    internal static bool IsFailed(Case c) => c?.name != null
        && (c.name.EndsWith(Tag) || c.name.EndsWith(DoneTag));

    // Murder cases are marked once solved.
    internal static void CheckMurder(Case c)
    {
        // Example: a status of Active with isSolved false gives "Active/False" (the status text
        // comes from the enum's name).
        string st = $"{c.caseStatus}/{c.isSolved}";
        if (!seen.TryGetValue(c.Pointer, out var last) || last != st)
        {
            seen[c.Pointer] = st;
            Plugin.L.LogInfo($"[ORDER] murder case '{c.name}' status {st}");
        }
        // Once a case name carries either suffix it is not tagged again, so each case gets at most
        // one tag.
        if (IsFailed(c)) return;
        string tag = c.isSolved ? " (finished)" : "";
        if (tag.Length == 0) return;
        c.name = (c.name ?? "Case") + tag;
        var bs = CasePanelController.Instance?.spawnedCaseButtons;
        for (int k = 0; bs != null && k < bs.Count; k++)
            if (bs[k]?.thisCase != null
                && bs[k].thisCase.Pointer == c.Pointer) bs[k].UpdateVisuals();
        Plugin.L.LogInfo($"[ORDER] murder case {(tag == DoneTag ? "solved" : "handed in unsolved")}, renamed '{c.name}'");

    }

    internal static void Check(Case c, SideJob j)
    {
        if (IsFailed(c)) return;
        // Failure is checked first, so a job that is both failed and in the Success state gets "
        // (failed)". A job that is neither leaves the name as it is.
        string tag = j.failed ? Tag : (j.state == SideJob.JobState.Success ? DoneTag : "");
        if (tag.Length == 0) return;
        // A null name becomes "Case" plus the tag.
        c.name = (c.name ?? "Case") + tag;
        var bs = CasePanelController.Instance?.spawnedCaseButtons;
        for (int k = 0; bs != null && k < bs.Count; k++)
            if (bs[k]?.thisCase != null
                && bs[k].thisCase.Pointer == c.Pointer) bs[k].UpdateVisuals();
        Plugin.L.LogInfo($"[ORDER] job {(j.failed ? "failed" : "finished")}, case renamed '{c.name}'");

    }
}

// One case per murder: while the game works on an extra murder's case, the
// murder it belongs to is swapped in, and swapped out again afterwards.
[HarmonyPatch]
internal static class MurderCasePatches
{
    /// <summary>
    /// True only between the prefix and the finalizer of CityConstructor.StartGame. While it is
    /// set, HoldSolved defers 'solved' states.
    /// </summary>
    static bool starting;
    static readonly List<MurderController.Murder> deferred = new();

    /// <summary>
    /// The result goes into the prefix's __state. It is true only when the feature is on, the case
    /// belongs to a murder, and Enter reports that it swapped the murder in. Only then will the
    /// matching postfix call Leave.
    /// </summary>
    static bool On(Case c, out bool state)
    {
        state = false;
        if (!Plugin.OneCasePerMurder.Value) return false;
        var m = MurderCases.For(c);
        if (m is null) return false;
        state = MurderCases.Enter(m, c);
        return state;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Case), "Resolve")]
    static void ResolveIn(Case __instance, out bool __state) => On(__instance, out __state);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Case), "Resolve")]
    static void ResolveOut(Case __instance, bool __state)
    {
        // Solved is called before Leave, so it runs while the case's own murder is still swapped
        // in.
        if (!__state) return;
        try { if (__instance.isSolved) MurderCases.Solved(__instance); } catch { }
        MurderCases.Leave();
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Case), "ValidationCheck")]
    static void ValidIn(Case __instance, out bool __state) => On(__instance, out __state);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Case), "ValidationCheck")]
    static void ValidOut(bool __state) { if (__state) MurderCases.Leave(); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Case), "OnQuestionProgressChange")]
    static void ProgIn(Case __instance, out bool __state) => On(__instance, out __state);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Case), "OnQuestionProgressChange")]
    static void ProgOut(bool __state) { if (__state) MurderCases.Leave(); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Case.ResolveQuestion), "UpdateCorrect")]
    static void CorrectIn(Case forCase, out bool __state) => On(forCase, out __state);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Case.ResolveQuestion), "UpdateCorrect")]
    static void CorrectOut(bool __state) { if (__state) MurderCases.Leave(); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Case.ResolveQuestion), "UpdateValid")]
    static void ValidQIn(Case forCase, out bool __state) => On(forCase, out __state);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Case.ResolveQuestion), "UpdateValid")]
    static void ValidQOut(bool __state) { if (__state) MurderCases.Leave(); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(CasePanelController), "DisplayCorrectMurderQuestions")]
    static void ShowIn(CasePanelController __instance, out bool __state) => On(__instance.activeCase, out __state);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CasePanelController), "DisplayCorrectMurderQuestions")]
    static void ShowOut(bool __state) { if (__state) MurderCases.Leave(); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(CasePanelController), "ValidateCase")]
    static void CheckIn(CasePanelController __instance, out bool __state) => On(__instance.activeCase, out __state);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CasePanelController), "ValidateCase")]
    static void CheckOut(bool __state) { if (__state) MurderCases.Leave(); }

    // The main murder case only sees the murders that have no case of their own.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MurderController), "UpdateCorrectResolveAnswers")]
    static void MainAnswersIn(MurderController __instance, out Il2CppSystem.Collections.Generic.List<MurderController.Murder> __state)
        => __state = MurderCases.HideOwn(__instance);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MurderController), "UpdateCorrectResolveAnswers")]
    static void MainAnswersOut(MurderController __instance, Il2CppSystem.Collections.Generic.List<MurderController.Murder> __state)
    {
        if (__state != null) __instance.activeMurders = __state;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MurderController), "UpdateResolveQuestions")]
    static void MainQuestionsIn(MurderController __instance, out Il2CppSystem.Collections.Generic.List<MurderController.Murder> __state)
        => __state = MurderCases.HideOwn(__instance);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MurderController), "UpdateResolveQuestions")]
    static void MainQuestionsOut(MurderController __instance, Il2CppSystem.Collections.Generic.List<MurderController.Murder> __state)
    {
        if (__state != null) __instance.activeMurders = __state;
    }

    // No game messages while a murder case is being opened.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(InterfaceController), "NewGameMessage")]
    static bool Quiet(string newMessage)
    {
        // Passes the message through unless a murder case is being created or the quiet window set
        // by MurderCases has not ended yet.
        if (!MurderCases.Creating && Time.unscaledTime >= MurderCases.QuietUntil) return true;
        string from = "";
        try
        {
            // Skips this method's own frame and joins the caller frames onto one line, cut to 400
            // characters, so the log shows what tried to post the message.
            from = new System.Diagnostics.StackTrace(1, false).ToString().Replace(Environment.NewLine, " < ");
            if (from.Length > 400) from = from.Substring(0, 400);
        }
        catch { }
        Plugin.L.LogInfo($"[MURDERS] message held back while opening a case: {newMessage} | {from}");
        // Returning false keeps the game from showing the message.
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(CityConstructor), "StartGame")]
    static void BeforeStart()
    {
        starting = true;
        try
        {
            // Retire gets called again in AfterStart. Here it clears solved murders a save still
            // lists as active before the game's start code sees them.
            int n = MurderCases.Retire(MurderController.Instance, "before the game starts");
            if (n > 0)
                Plugin.L.LogInfo($"[MURDERS] rescued a save: {n} solved murder(s) were still listed as active");
        }
        catch (Exception e) { Plugin.L.LogWarning("[MURDERS] before start: " + e.Message); }
    }

    // A murder solved while the game is still starting is set solved afterwards.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MurderController.Murder), "SetMurderState")]
    static bool HoldSolved(MurderController.Murder __instance, MurderController.MurderState newState)
    {
        // Only a change to 'solved' during startup is held back. Every other state, and every call
        // after startup, goes through to the game.
        if (!starting || newState != MurderController.MurderState.solved) return true;
        // The list holds each murder at most once, however often the game tries to solve it during
        // startup.
        if (!deferred.Contains(__instance)) deferred.Add(__instance);
        Plugin.L.LogInfo($"[MURDERS] held 'solved' for murder {__instance.murderID} until the game has started");
        return false;
    }

    /// <summary>
    /// A finalizer runs even if StartGame throws, so starting is cleared and the deferred states
    /// are not left pending.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(CityConstructor), "StartGame")]
    static void AfterStart()
    {
        starting = false;
        if (deferred.Count == 0) return;
        foreach (var m in deferred)
        {
            // Each deferred murder gets its own try, so one failure does not stop the rest from
            // being solved.
            try { m.SetMurderState(MurderController.MurderState.solved, true, false); }
            catch (Exception e) { Plugin.L.LogWarning("[MURDERS] solved after start: " + e.Message); }
        }
        // Cleared after the loop, so a later StartGame starts with an empty list.
        deferred.Clear();
        try { MurderCases.Retire(MurderController.Instance, "after the game started"); } catch { }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MurderController), "OnCaseSolved")]
    static bool KeepMain()
    {
        // The game's handling only runs when no extra murder is swapped in, so solving an extra
        // murder's case does not close the main murder case.
        if (!MurderCases.Swapped) return true;
        Plugin.L.LogInfo("[MURDERS] game wanted to close the main murder case after an extra case was solved: skipped");
        return false;
    }
}
