/*
 * Sets up the add-on and runs its periodic work. Load binds the settings, applies the Harmony
 * patches and adds two per-frame components. Keeper's Update drives job watching, murder cases
 * and, in desktop mode, the case bar and pin selection, and every two seconds it writes the case
 * limit back to the game's controls. The case name itself holds the shared state: Order reads and
 * writes a "* " pin prefix, and Failed appends " (failed)" or " (finished)", which Order uses to
 * push those cases to the end. JobWatch takes a snapshot of each case's objective count about once
 * a second, and JobInfo compares against those snapshots when the job-update message appears.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SoDCaseboardExpanded
{
    [BepInPlugin("alnotra.sod.caseboardexpanded", "Caseboard Expanded", VER)]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// A const so it can appear both in the BepInPlugin attribute and in the load log line.
        /// </summary>
        public const string VER = "1.4.33";
        internal static BepInEx.Logging.ManualLogSource L;
        internal static ConfigEntry<bool> DragProbe;
        internal static ConfigEntry<bool> InvertTabScroll;
        internal static ConfigEntry<float> PadMoveSpeed;
        internal static ConfigEntry<int> MaxCases;
        internal static ConfigEntry<float> MinButtonWidth;
        internal static ConfigEntry<string> SortOrder;
        internal static ConfigEntry<KeyCode> PinKey;
        internal static ConfigEntry<KeyCode> PinModifier;
        internal static ConfigEntry<float> BoardScale;
        internal static ConfigEntry<bool> OneCasePerMurder;

        public override void Load()
        {
            // Plugin.L is still unset at this point and is assigned only on the next line.
            ConfigWatch.Start(this);
            L = Log;
            // The default of 0 makes Limit return 999, and a value like 2000 is clamped to 999.
            MaxCases = Config.Bind("Cases", "MaxOpenCases", 0,
                "How many cases you can have open at once. 0 means no limit (vanilla 5).");
            SortOrder = Config.Bind("CaseBar", "SortOrder", "Newest",
                new ConfigDescription(
                    "Order of the cases in the bar: Newest first, Oldest first, or Vanilla " +
                    "(as the game adds them). Pinned cases always come first.",
                    new AcceptableValueList<string>("Newest", "Oldest", "Vanilla")));
            PinKey = Config.Bind("CaseBar", "PinKey", KeyCode.P,
                "Pins or unpins the open case while the case board is shown (Alt plus P). " +
                "A pinned case starts with * and stays at the front.");
            PinModifier = Config.Bind("CaseBar", "PinModifier", KeyCode.LeftAlt,
                "Held with PinKey. None means PinKey alone. (Control plus P is taken by the game.)");
            // migrate the old setting (Control + P) onto Alt + P
            if (PinModifier.Value == KeyCode.LeftControl && PinKey.Value == KeyCode.P)
                PinModifier.Value = KeyCode.LeftAlt;
            InvertTabScroll = Config.Bind("CaseBar", "InvertTabScroll", false,
                "Flips which way the mouse wheel scrolls the case bar at the top. false = as before, true = the other way round.");
            MinButtonWidth = Config.Bind("CaseBar", "MinButtonWidth", 130f,
                "Case buttons never get narrower than this, so their names stay readable. When they no longer fit, the case bar scrolls.");
            BoardScale = Config.Bind("Board", "BoardScale", 3.0f,
                "How much bigger the case board is than vanilla, with room for more pins. You can zoom out the same amount further. 1 = vanilla size.");
            OneCasePerMurder = Config.Bind("Murders", "OneCasePerMurder", false,
                "When mods start several murders at once, each murder gets a case of its own " +
                "(\"Murder of\" the victim), with its own questions and answers. Off = vanilla: " +
                "only the latest murder has a case.");
            var h = new Harmony("alnotra.sod.caseboardexpanded");
            h.PatchAll(typeof(ShoulderPatch));
            h.PatchAll(typeof(JobMessagePatch));
            PadMoveSpeed = Config.Bind("Board", "PadMoveSpeed", 2.5f,
                "How fast notes and pins move on the case board when you carry them with the controller stick. 1 = vanilla speed. The bigger board makes vanilla speed feel slow.");
            DragProbe = Config.Bind("Debug", "DragProbe", false,
                "Log where a dropped pin lands and where it is a moment later.");
            h.PatchAll(typeof(DragProbePatch));
            // DragProbe is read once here at load, so the carry probe is installed only when it
            // was true at startup.
            if (DragProbe.Value)
                CarryProbe.Install(h);
            h.PatchAll(typeof(PinDragPatches));
            PinDrag.DirectOn = true;
            h.PatchAll(typeof(MurderCasePatches));
            PinSelect.Bind(Config, h);
            // Keeper's Update runs every frame from here on and drives the ticking classes below.
            AddComponent<Keeper>();
            h.PatchAll(typeof(ZoomWatch));
            AddComponent<BoardSizer>();
            L.LogInfo($"Caseboard Expanded {VER} loaded");
        }

        // 0 = no limit
        internal static int Limit
            => MaxCases.Value > 0 ? Mathf.Clamp(MaxCases.Value, 1, 999) : 999;
    }

    public class Keeper : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop needs this pointer constructor to wrap the native object of an injected
        /// MonoBehaviour.
        /// </summary>
        public Keeper(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// The unscaled time before which the case-limit check is skipped.
        /// </summary>
        float next;

        static int murderErr;
        /// <summary>
        /// Only the first five murder errors are logged. The counter keeps rising, so later errors
        /// are dropped silently.
        /// </summary>
        static void LogMurderError(Exception e)
        {
            if (murderErr++ < 5) Plugin.L.LogWarning("[MURDERS] " + e);
        }

        void Update()
        {
            // Job-watch errors are swallowed without logging, so one bad case does not stop the
            // rest of Update.
            try { JobWatch.Tick(); } catch { }
            try { MurderCases.Tick(); } catch (Exception e) { LogMurderError(e); }
            try
            {
                // The case bar and pin selection tick only while the game is in desktop mode. An
                // exception from either one goes to CaseBar.Fail.
                bool visible = InterfaceController.Instance != null && InterfaceController.Instance.desktopMode;
                if (visible) CaseBar.Tick(CasePanelController.Instance);
                if (visible) PinSelect.Tick(CasePanelController.Instance);
            }
            catch (Exception e) { CaseBar.Fail(e); }
            // Unscaled time keeps the throttle running while the game is paused. A check at 10.3 s
            // sets the next one for 12.3 s.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 2f;
            try
            {
                var gc = GameplayControls.Instance;
                if (gc == null) return;
                var want = Plugin.Limit;
                // The value is written only when it differs, so the log line appears only when the
                // game's value has changed, for example 5 -> 999.
                if (gc.maxCases != want)
                {
                    Plugin.L.LogInfo($"[CASES] case limit {gc.maxCases} -> {want}");
                    gc.maxCases = want;
                }
            }
            catch { }
        }
    }

    // The controller's shoulder buttons move through the cases; the case bar
    // decides whether the game's own handling runs.
    [HarmonyPatch(typeof(CasePanelController), nameof(CasePanelController.ShoulderNavigate))]
    static class ShoulderPatch
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the game's ShoulderNavigate. On an exception
        /// this returns true, so the game's own navigation still runs.
        /// </summary>
        static bool Prefix(CasePanelController __instance, bool right)
        {
            try { return CaseBar.Shoulder(__instance, right); }
            catch (Exception e) { CaseBar.Fail(e); return true; }
        }
    }

    // "Job information updated" does not say which case changed.
    // Add the changed case's name when exactly one changed.
    [HarmonyPatch(typeof(InterfaceController), nameof(InterfaceController.NewGameMessage))]
    static class JobMessagePatch
    {
        static void Prefix(ref string newMessage)
        {
            // Name returns any other message unchanged. On an error the original message is kept.
            try { newMessage = JobInfo.Name(newMessage); }
            catch { }
        }
    }

    internal static class Keys
    {
        /// <summary>
        /// The methods are cached after one lookup, and looked stops the lookup from repeating even
        /// when it found nothing.
        /// </summary>
        static MethodInfo down, held;
        static bool looked;
        static void Find()
        {
            if (looked) return;
            looked = true;
            // The legacy Input class is looked up by reflection at runtime. If that module is
            // absent, t is null and both Down and Held always return false.
            Type t = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule");
            down = t?.GetMethod("GetKeyDown", new[] { typeof(KeyCode) });
            held = t?.GetMethod("GetKey", new[] { typeof(KeyCode) });
            if (down == null) Plugin.L.LogWarning("[ORDER] keyboard not found, the pin key is off");
        }
        internal static bool Down(KeyCode k) { Find(); return down != null && (bool)down.Invoke(null, new object[] { k }); }
        internal static bool Held(KeyCode k) { Find(); return held != null && (bool)held.Invoke(null, new object[] { k }); }
    }

    internal static class Order
    {
        internal const string Mark = "* ";
        /// <summary>
        /// Any leading '*' counts as pinned, not only the full "* " mark, so a name that already
        /// begins with '*' reads as pinned.
        /// </summary>
        internal static bool IsPinned(Case c) => c?.name != null && c.name.StartsWith("*");

        // pin or unpin the case behind the panel that is open right now
        internal static void Pin(CasePanelController cp)
        {
            if (!Keys.Down(Plugin.PinKey.Value)) return;
            if (Plugin.PinModifier.Value != KeyCode.None && !Keys.Held(Plugin.PinModifier.Value)) return;
            // Nothing happens while a text field has focus, so typing P into a box does not pin
            // the case.
            var f = EventSystem.current?.currentSelectedGameObject;
            if (f != null && f.GetComponent<TMP_InputField>() != null) return; // typing in a box
            if (cp.activeCase != null) Toggle(cp.activeCase);
        }

        internal static void Toggle(Case c)
        {
            var cp = CasePanelController.Instance;
            // Unpinning strips every leading '*' and space, so "* Case" becomes "Case". Pinning
            // puts "* " in front.
            c.name = IsPinned(c) ? c.name.TrimStart('*', ' ') : Mark + c.name;
            var buttons = cp != null ? cp.spawnedCaseButtons : null;
            // Buttons are matched by native Pointer, so different managed wrappers of the same
            // case still match.
            for (int i = 0; buttons != null && i < buttons.Count; i++)
                if (buttons[i]?.thisCase != null && buttons[i].thisCase.Pointer == c.Pointer)
                    buttons[i].UpdateVisuals();
            Plugin.L.LogInfo($"[ORDER] {(IsPinned(c) ? "pinned" : "unpinned")} '{c.name}'");
        }

        // pinned first, then the rest; failed cases last
        static int Rank(CaseButtonController b)
        {
            // Rank is 0 for pinned, 1 for normal and 2 for failed or finished. A pinned case that
            // also failed stays at rank 0.
            if (IsPinned(b.thisCase)) return 0;
            return Failed.IsFailed(b.thisCase) ? 2 : 1;
        }

        // Reorder the case buttons inside their row. They stay in the same
        // positions, so the layout does not move; only which case is in which.
        internal static void Sort(RectTransform row, Il2CppSystem.Collections.Generic.List<CaseButtonController> buttons)
        {
            if (buttons == null || buttons.Count < 2) return;
            string mode = Plugin.SortOrder.Value;
            // the buttons in this row, in the row's current order
            var items = new List<CaseButtonController>();
            var idxs = new List<int>();
            for (int i = 0; i < buttons.Count; i++)
            {
                var b = buttons[i];
                // Only buttons that are direct children of this row are sorted; buttons in other
                // rows are ignored.
                if (b == null || b.thisCase == null || b.transform.parent == null || b.transform.parent.Pointer != row.Pointer) continue;
                items.Add(b);
                idxs.Add(b.transform.GetSiblingIndex());
            }
            if (items.Count < 2) return;
            // The row's occupied sibling slots are sorted ascending, and the j-th case in sorted
            // order is placed in the j-th smallest slot.
            idxs.Sort();
            var keyed = new List<(int rank, int key, int spot, CaseButtonController b)>();
            for (int i = 0; i < items.Count; i++)
            {
                int id = items[i].thisCase.id;
                // Newest uses -id so higher ids come first: ids 3 and 7 give keys -3 and -7, so 7
                // leads. Vanilla gives every key 0, which leaves the original list order.
                int key = mode == "Newest" ? -id : (mode == "Oldest" ? id : 0);
                keyed.Add((Rank(items[i]), key, i, items[i]));
            }
            // spot breaks ties, so equal rank and key keep their list order even though List.Sort
            // is not stable.
            keyed.Sort((x, y) => x.rank != y.rank ? x.rank.CompareTo(y.rank)
                : (x.key != y.key ? x.key.CompareTo(y.key) : x.spot.CompareTo(y.spot)));
            for (int j = 0; j < keyed.Count; j++)
            {
                var t = keyed[j].b.transform;
                // Buttons already in their target slot are not moved.
                if (t.GetSiblingIndex() != idxs[j]) t.SetSiblingIndex(idxs[j]);
            }
        }
    }

    // Checks about once a second whether the jobs behind the open cases
    // have failed or finished.
    internal static class JobWatch
    {
        /// <summary>
        /// Unscaled time before which Tick does nothing, renewed one second ahead on each run.
        /// </summary>
        static float next;
        static bool diagDone;

        // Logs the game's job state once, 15 s in.
        static float diagAt = -1f;
        static void Diag(CasePanelController cp)
        {
            if (diagDone) return;
            // The first call only sets the timer 15 s ahead, and the dump runs once after that.
            if (diagAt < 0) { diagAt = Time.unscaledTime + 15f; return; }
            if (Time.unscaledTime < diagAt) return;
            diagDone = true;
            try
            {
                for (int i = 0; i < cp.activeCases.Count; i++)
                {
                    var c = cp.activeCases[i];
                    if (c == null) continue;
                    var own = c.job;
                    Plugin.L.LogInfo($"[ORDER-DIAG] case '{c.name}' type {c.caseType} status {c.caseStatus}: "
                        + (own == null ? "no job" : $"job {own.jobID} failed {own.failed} state {own.state} accepted {own.accepted}"));
                }
                var all = SideJobController.Instance?.allJobsDictionary;
                int s = 0;
                if (all != null) foreach (var kv in all)
                {
                    var j = kv.Value;
                    if (j == null) continue;
                    if (!(j.failed || j.state == SideJob.JobState.Finished)) continue;
                    if (!j.accepted) continue;
                    // The check happens before the increment, so at most 31 accepted finished or
                    // failed jobs are logged.
                    if (s++ > 30) break;
                    Plugin.L.LogInfo($"[ORDER-DIAG] accepted job {j.jobID} failed {j.failed} state {j.state}, case '{(j.thisCase?.name ?? "(none)")}'");
                }
            }
            catch (Exception e) { Plugin.L.LogInfo("[ORDER-DIAG] " + e.Message); }
        }

        internal static void Tick()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            var cp = CasePanelController.Instance;
            if (cp?.activeCases == null) return;
            Diag(cp);
            for (int i = 0; i < cp.activeCases.Count; i++)
            {
                var c = cp.activeCases[i];
                if (c == null) continue;
                // Murder cases without a job are judged by whether they are solved. Cases with a
                // job get a tag check and a new objective-count baseline for JobInfo.
                if (c.job == null && c.caseType == Case.CaseType.Murder)
                    Failed.CheckMurder(c);
                else if (c.job != null)
                { Failed.Check(c, c.job); JobInfo.Snapshot(c); }
            }
        }
    }

    // A case whose job failed or finished (while it was still on the board) gets
    // "(failed)" or "(finished)" in its name, so it stays identifiable.
    internal static class Failed
    {
        internal const string Tag = " (failed)";
        internal const string DoneTag = " (finished)";
        /// <summary>
        /// Both suffixes count, so finished cases also sort last. Check calls this first, so each
        /// tag is added once.
        /// </summary>
        internal static bool IsFailed(Case c) => c?.name != null && (c.name.EndsWith(Tag) || c.name.EndsWith(DoneTag));

        // last logged status of each murder case
        static readonly System.Collections.Generic.Dictionary<IntPtr, string> seen = new System.Collections.Generic.Dictionary<IntPtr, string>();

        internal static void CheckMurder(Case c)
        {
            // A status such as "Active/False" is logged only when it differs from the last one
            // logged for that case.
            var status = c.caseStatus + "/" + c.isSolved;
            if (!seen.TryGetValue(c.Pointer, out var was) || was != status)
            { seen[c.Pointer] = status; Plugin.L.LogInfo($"[ORDER] murder case '{c.name}' status {status}"); }
            if (IsFailed(c)) return;
            // Only a solved murder gets a tag.
            var tag = c.isSolved ? DoneTag : "";   // only solved counts as finished for a murder
            if (tag.Length == 0) return;
            // A null name becomes "Case (finished)".
            c.name = (c.name ?? "Case") + tag;
            var buttons = CasePanelController.Instance?.spawnedCaseButtons;
            for (int i = 0; buttons != null && i < buttons.Count; i++)
                if (buttons[i]?.thisCase != null && buttons[i].thisCase.Pointer == c.Pointer)
                    buttons[i].UpdateVisuals();
            Plugin.L.LogInfo($"[ORDER] murder case {(tag == DoneTag ? "solved" : "handed in unsolved")}, renamed '{c.name}'");
        }

        internal static void Check(Case c, SideJob j)
        {
            if (IsFailed(c)) return;
            // failed takes priority, so a job that is both failed and Finished gets " (failed)".
            var tag = j.failed ? Tag : (j.state == SideJob.JobState.Finished ? DoneTag : "");
            if (tag.Length == 0) return;
            c.name = (c.name ?? "Case") + tag;
            // re-draw the board button
            var buttons = CasePanelController.Instance?.spawnedCaseButtons;
            for (int i = 0; buttons != null && i < buttons.Count; i++)
                if (buttons[i]?.thisCase != null && buttons[i].thisCase.Pointer == c.Pointer)
                    buttons[i].UpdateVisuals();
            Plugin.L.LogInfo($"[ORDER] job {(j.failed ? "failed" : "finished")}, case renamed '{c.name}'");
        }
    }

    // Which case does the "Job information updated" message mean?
    internal static class JobInfo
    {
        static int logs;
        static readonly System.Collections.Generic.Dictionary<IntPtr, int> seen = new System.Collections.Generic.Dictionary<IntPtr, int>();
        /// <summary>
        /// This is the total across the three objective lists and the case elements; only a change
        /// in that total counts.
        /// </summary>
        static int Count(Case c) => (c.currentActiveObjectives?.Count ?? 0)
            + (c.inactiveCurrentObjectives?.Count ?? 0)
            + (c.endedObjectives?.Count ?? 0) + (c.caseElements?.Count ?? 0);
        internal static void Snapshot(Case c) => seen[c.Pointer] = Count(c);

        // The game's text for the message, from its string table
        static string toast;
        static string Toast()
        {
            // The text is cached after the first successful lookup. After an exception nothing is
            // cached, so the lookup runs again on the next call.
            if (toast != null) return toast;
            try
            {
                var s = Strings.Get("ui.gamemessage", "job information updated!", Strings.Casing.Unchanged);
                // A blank result, or the key returned unchanged, falls back to the English text.
                // The trailing '!' is trimmed so the prefix matches with or without it.
                toast = string.IsNullOrWhiteSpace(s) || s == "job information updated!"
                    ? "Job information updated" : s.Trim().TrimEnd('!');
            }
            catch { return "Job information updated"; }
            return toast;
        }

        internal static string Name(string msg)
        {
            // Both the English text and the game's own text are accepted as a job-update message.
            if (msg == null || !(msg.StartsWith("Job information updated") || msg.StartsWith(Toast()))) return msg;
            var cp = CasePanelController.Instance;
            if (cp?.activeCases == null) return msg;
            Case first = null;
            int changed = 0;
            for (int i = 0; i < cp.activeCases.Count; i++)
            {
                var c = cp.activeCases[i];
                if (c?.job == null) continue;
                int now = Count(c);
                // A case with no stored count has no baseline, so it is recorded here but not
                // counted. A case going from 6 to 7 counts as changed.
                if (seen.TryGetValue(c.Pointer, out var was) && was != now) { first = c; changed++; }
                seen[c.Pointer] = now;
            }
            if (logs++ < 10) Plugin.L.LogDebug($"[JOBINFO] job information message, {changed} case(s) changed{(first != null ? ": '" + first.name + "'" : "")}");
            // With exactly one change, "Job information updated!" becomes "Job information
            // updated: <case name>". With zero or several changes the message stays as it was.
            return changed == 1 && first?.name != null ? msg.TrimEnd('!') + ": " + first.name : msg;
        }
    }
}
