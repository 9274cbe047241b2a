/*
 * Runs a throttled pass from Tick that links the game's open cases to reported murders, opens a
 * main-type case for each murder the game's own case does not cover, and keeps names, pins and
 * finished marks up to date. All per-case state lives in byCase, which is keyed by native case
 * pointer and maps each case to its murder. Every per-murder answer, rename or creation runs
 * between Enter and Leave. Enter saves the controller's current-murder fields and narrows
 * activeMurders to one murder, and Leave puts them back, so each Enter must be matched by one
 * Leave in the same frame. Solved murders are moved out of the active list on every frame, outside
 * any swap.
 */
using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SoDCaseboardExpanded
{
    /// <summary>
    /// One case per murder.  The game has no second murder case type, so this class opens one
    /// main-type case per reported murder that the game's own murder case does not cover, and
    /// answers it from that murder alone.
    ///
    /// It does that by moving the game's current-murder state to the murder and back (Enter and
    /// Leave), not by rewriting what is being asked: while a murder is entered, the controller's
    /// list of active murders holds only that murder, so the game's own answers apply to it alone.
    /// </summary>
    internal static class MurderCases
    {
        /// <summary>
        /// Starts each case name built by CaseName, which lets Relink recognise untagged cases.
        /// Shown hides names that start with it from the log.
        /// </summary>
        internal const string Prefix = "Murder of ";
        /// <summary>
        /// Written into a case's mainStoryChapter followed by the murder ID, so murder 17 gives the
        /// tag Tag + "17". Relink parses the text after it to relink the case after a load.
        /// </summary>
        internal const string Tag = "sm3gm.murder:";

        /// <summary>True while this class is opening or renaming a case itself.</summary>
        internal static bool Creating;

        /// <summary>
        /// Create sets it to five seconds past the end of each case creation; -1 means no creation
        /// has happened yet.
        /// </summary>
        internal static float QuietUntil = -1f;

        /// <summary>
        /// Unscaled time at which Tick next runs Names; it is moved 15 seconds ahead on each run.
        /// </summary>
        private static float nextName;

        /// <summary>
        /// The key is the case's native pointer, so a wrapper made anew with new Case(pointer)
        /// finds the same entry as the one the panel returned.
        /// </summary>
        private static readonly Dictionary<nint, MurderController.Murder> byCase =
            new Dictionary<nint, MurderController.Murder>();
        /// <summary>
        /// Cached humanIDs of the killers the game's own case covers. It is cleared when
        /// currentActiveCase points to a different case, and after the main answers are refreshed.
        /// </summary>
        private static readonly HashSet<int> mainKillers = new HashSet<int>();
        /// <summary>
        /// Victim humanIDs MainBody has already looked at, so each body is checked for pinning only
        /// once per session.
        /// </summary>
        private static readonly HashSet<int> bodyHandled = new HashSet<int>();
        /// <summary>
        /// Pointer of the game's case as last seen by MainKillers; IntPtr.Zero when there is none.
        /// </summary>
        private static nint mainCase;
        /// <summary>
        /// Set once the game's case answers have been rebuilt after per-murder cases were found;
        /// reset when no game is running.
        /// </summary>
        private static bool mainRefreshed;
        /// <summary>
        /// Throttle for the main pass in Tick, which runs at most once every 3 seconds of unscaled
        /// time.
        /// </summary>
        private static float next;
        /// <summary>
        /// Makes the after-load case listing and the removal of stale finished marks run once per
        /// session.
        /// </summary>
        private static bool listed;
        /// <summary>
        /// Nesting count of Enter calls. Only the call that raises it from 0 saves state, and only
        /// the Leave that brings it back to 0 restores it.
        /// </summary>
        private static int depth;
        /// <summary>
        /// -1 while no game is started; otherwise the unscaled time the session was first seen,
        /// used for the 20-second settle delay.
        /// </summary>
        private static float playingSince = -1f;
        /// <summary>
        /// Cached result of MotivesSplits: -1 means not checked yet, 0 off, 1 on. Nothing sets it
        /// back to -1, so the check runs once per process.
        /// </summary>
        private static int motivesSplit = -1;

        /// <summary>
        /// The controller fields Enter overwrites, kept so Leave can write back exactly the same
        /// set.
        /// </summary>
        private struct Saved
        {
            public Human murderer;
            public Human victim;
            public NewGameLocation site;
            public MurderPreset preset;
            public MurderMO mo;
            public Case active;
            public Il2CppSystem.Collections.Generic.List<MurderController.Murder> murders;
        }
        /// <summary>
        /// One slot is enough because only the outermost Enter writes it.
        /// </summary>
        private static Saved saved;

        /// <summary>
        /// The name MarkDuplicates gives a copy of the game's case. Comparing against it keeps the
        /// rename and its log line from repeating on every pass.
        /// </summary>
        private const string DuplicateName = "Duplicate case, close me";
        /// <summary>
        /// Given at creation and held while a case is the current case. Relink also applies it to
        /// older cases named with Prefix.
        /// </summary>
        private const string NewName = "New Murder Case";
        /// <summary>
        /// Makes the "other plugin splits cases" message appear in the log once instead of on every
        /// pass.
        /// </summary>
        private static bool toldMotives;

        private static void Log(string s)
        {
            Plugin.L.LogInfo("[MURDERS] " + s);
        }

        /// <summary>A case's name for the log.</summary>
        private static string Shown(Case c)
        {
            if (c == null) return "?";
            var m = For(c);
            if (m != null) return "case of murder " + m.murderID;
            var nm = c.name ?? "";
            // A case that is not linked in byCase but still carries a Prefix name is logged
            // generically, without the victim's name.
            return nm.StartsWith(Prefix) ? "a per-murder case" : nm;
        }

        /// <summary>
        /// Called once per frame. Retiring solved murders runs every frame; everything after it
        /// runs only with the option on, at most every 3 seconds, in this order: relink, refresh
        /// the main answers, rename, read the main killers, pin bodies, mark duplicates, open new
        /// cases.
        /// </summary>
        internal static void Tick()
        {
            // A depth above zero here means an Enter was never matched by a Leave. Forcing depth
            // to 1 makes the single Leave below restore the saved controller state.
            if (depth > 0)
            {
                Log("a murder swap was still open between frames (depth " + depth + "): undone");
                depth = 1;
                Leave();
            }
            // Solving one can move it out of the controller's active list.  Watched on every frame.
            try
            {
                // Skipped during a swap, because activeMurders then holds only the entered murder
                // and removing from it would lose nothing from the real list.
                if (MurderController.Instance != null && !Swapped)
                    Retire(MurderController.Instance, "after solving");
            }
            catch (Exception e) { Log("retire: " + e.Message); }
            // Retiring above still runs when the option is off; only the case work below depends
            // on it.
            if (!Plugin.OneCasePerMurder.Value) return;
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 3f;

            var mc = MurderController.Instance;
            var panel = CasePanelController.Instance;
            // Outside a started game all per-session state is dropped, so the next load relinks
            // its cases from scratch.
            if (!(SessionData.Instance != null && SessionData.Instance.startedGame))
            {
                playingSince = -1;
                listed = false;
                mainRefreshed = false;
                bodyHandled.Clear();
                byCase.Clear();
                mainKillers.Clear();
                return;
            }
            if (playingSince < 0) playingSince = Time.unscaledTime;
            if (mc == null || panel == null || mc.activeMurders == null) return;
            // Nothing is done while the game is in desktop mode.
            if (InterfaceController.Instance != null && InterfaceController.Instance.desktopMode) return;
            // A load is given time to settle before cases are looked at.
            if (Time.unscaledTime - playingSince < 20f) return;

            // Runs first so cases kept in a save are back in byCase before HasCase is asked.
            // Otherwise a murder that already has a case would look uncovered and get a second
            // one.
            Relink(panel, mc);
            // Once per-murder cases are known, the game's own case answers are made again,
            // without the murders that have a case of their own.
            if (!mainRefreshed && byCase.Count > 0)
            {
                // Set before the call, so a refresh that throws is not retried on every pass.
                mainRefreshed = true;
                try
                {
                    mc.UpdateCorrectResolveAnswers();
                    // Clearing the cache makes MainKillers read the killers again from the
                    // refreshed questions.
                    mainKillers.Clear();
                    Log("the game's murder case answers refreshed without the murders that have a case of their own");
                }
                catch (Exception e) { Log("refresh main answers: " + e.Message); }
            }
            if (Time.unscaledTime > nextName)
            {
                nextName = Time.unscaledTime + 15f;
                Names();
            }

            // Whose case is the game's one?  A killer of that murder is someone the main case
            // already covers, so no case of this mod's own is opened for them.
            var main = MainKillers(mc);
            // MainBody and MarkDuplicates share the set of killers just read, so both judge
            // against the same view of the game's case.
            MainBody(panel, mc, main);
            MarkDuplicates(mc, main);

            // A murder gets a case only when its victim is dead, the death is reported, and its
            // state is FULLY_DISCOVERED, CASE_CREATED or UNSOLVED. For example, a murder whose
            // body has not been reported yet is passed over until a later pass.
            for (int i = 0; i < mc.activeMurders.Count; i++)
            {
                var m = mc.activeMurders[i];
                if (m == null || m.victim == null || m.murderer == null) continue;
                if (!m.victim.isDead || m.victim.death == null || !m.victim.death.reported) continue;
                if (m.state != MurderController.MurderState.FULLY_DISCOVERED &&
                    m.state != MurderController.MurderState.CASE_CREATED &&
                    m.state != MurderController.MurderState.UNSOLVED) continue;
                if (main.Contains(m.murderer.humanID)) continue;
                // The controller's current murderer is skipped even if the question-based set
                // missed them.
                if (mc.currentMurderer != null && m.murderer.humanID == mc.currentMurderer.humanID) continue;
                // One case per murder: HasCase compares murder IDs across byCase.
                if (HasCase(m)) continue;
                // SOD Motives opens its own separate case per murder when set to, so none is opened here.
                if (MotivesSplits())
                {
                    if (!toldMotives)
                    {
                        toldMotives = true;
                        Log("SOD Motives already opens a case per murder (SeparateCasePerKiller): no cases opened here");
                    }
                    continue;
                }
                // Opens the case and links it in byCase, so the next pass finds it through
                // HasCase.
                Create(panel, mc, m);
            }
        }

        /// <summary>True when SOD Motives is installed and its SeparateCasePerKiller is on.</summary>
        private static bool MotivesSplits()
        {
            // After the first call the cached answer is returned and the plugin list is not read
            // again.
            if (motivesSplit >= 0) return motivesSplit == 1;
            // Set to off before the scan, so an exception anywhere below leaves the answer off
            // instead of retrying.
            motivesSplit = 0;
            try
            {
                // Any install's key, so the check's own spelling cannot quietly miss a renamed plugin.
                foreach (var kv in IL2CPPChainloader.Instance.Plugins)
                {
                    if (!kv.Key.EndsWith(".sodmotives", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!(kv.Value.Instance is BepInEx.Unity.IL2CPP.BasePlugin bp)) continue;
                    // Only a setting with that exact key name and a boolean value of true turns
                    // the flag on.
                    foreach (var entry in bp.Config)
                        if (entry.Key.Key == "SeparateCasePerKiller" &&
                            entry.Value.BoxedValue is bool b && b) motivesSplit = 1;
                    Log("SOD Motives found as " + kv.Key + ", SeparateCasePerKiller " +
                        (motivesSplit == 1 ? "on" : "off"));
                }
            }
            catch (Exception e) { Log("SOD Motives check: " + e.Message); }
            return motivesSplit == 1;
        }

        /// <summary>Who the game's murder case is about, right now.</summary>
        private static HashSet<int> MainKillers(MurderController mc)
        {
            // The game's case is tracked by native pointer, because two wrappers of one case need
            // not be the same object.
            var c = mc.currentActiveCase;
            var p = c == null ? IntPtr.Zero : c.Pointer;
            if (p != mainCase)
            {
                mainCase = p;
                mainKillers.Clear();
            }
            // While the same case stays current, the killers read once are reused.
            if (mainKillers.Count > 0) return mainKillers;
            // The first ID question that carries answers holds the killers as its correct answers.
            if (c != null && !byCase.ContainsKey(c.Pointer) && c.resolveQuestions != null)
                try
                {
                    // A case of this mod's is never read here, because its answers belong to one
                    // murder only.
                    for (int i = 0; i < c.resolveQuestions.Count; i++)
                    {
                        var q = c.resolveQuestions[i];
                        if (q == null || q.inputType != Case.InputType.ID || q.correctAnswers == null) continue;
                        for (int j = 0; j < q.correctAnswers.Count; j++)
                            if (int.TryParse(q.correctAnswers[j], out int h)) mainKillers.Add(h);
                        break;
                    }
                }
                catch { }
            // Fallback when no ID question with a parsable answer exists: the controller's current
            // murderer alone is treated as covered.
            if (mainKillers.Count == 0 && mc.currentMurderer != null) mainKillers.Add(mc.currentMurderer.humanID);
            // Logged on every pass, cached or not.
            Log("the game's murder case '" + Shown(c) + "' is about killer(s) " +
                string.Join(", ", mainKillers));
            return mainKillers;
        }

        /// <summary>
        /// A case of this mod's about the same killer as the game's own case is a second
        /// copy of it.  It is renamed, so closing it is explained, and is no longer
        /// treated as one of this mod's cases.
        /// </summary>
        private static void MarkDuplicates(MurderController mc, HashSet<int> main)
        {
            // Nothing is marked until both a game case and its killers are known.
            if (main.Count == 0 || mainCase == IntPtr.Zero) return;
            List<nint> hidden = null;
            foreach (var kv in byCase)
            {
                // The game's own case is never renamed, and an entry without a murderer cannot be
                // compared.
                if (kv.Key == mainCase || kv.Value.murderer == null) continue;
                if (!main.Contains(kv.Value.murderer.humanID)) continue;
                try
                {
                    var c = new Case(kv.Key);
                    if (c.name != DuplicateName)
                    {
                        Log(string.Format("case '{0}' is about killer {1}, whom the game's own case covers: renamed for closing",
                            Shown(c), kv.Value.murderer?.humanID));
                        c.name = DuplicateName;
                    }
                }
                catch (Exception e) { Log("duplicate: " + e.Message); }
                (hidden ?? (hidden = new List<nint>())).Add(kv.Key);
            }
            // Removed after the loop because a Dictionary cannot be changed while it is being
            // enumerated. The renamed case stays open in the panel but no longer counts as a
            // per-murder case.
            if (hidden != null) foreach (var p in hidden) byCase.Remove(p);
        }

        /// <summary>
        /// Linear scan by murderID; byCase is keyed by case, not by murder.
        /// </summary>
        private static bool HasCase(MurderController.Murder m)
        {
            foreach (var kv in byCase)
                if (kv.Value.murderID == m.murderID) return true;
            return false;
        }

        /// <summary>
        /// The exact name is also how Relink matches an untagged older case to its murder, so both
        /// must use this one method.
        /// </summary>
        private static string CaseName(MurderController.Murder m)
        {
            return Prefix + m.victim.GetCitizenName();
        }

        /// <summary>
        /// Finds the cases this mod opened before, from their tag, or from the older
        /// "Murder of" name where no tag is set.
        /// </summary>
        private static void Relink(CasePanelController panel, MurderController mc)
        {
            if (panel.activeCases == null) return;
            if (!listed)
            {
                listed = true;
                // Lists every open case once after a load, with its type and tag, for the log.
                var all = new List<string>();
                for (int i = 0; i < panel.activeCases.Count; i++)
                {
                    var c = panel.activeCases[i];
                    if (c != null) all.Add(string.Format("'{0}' ({1}, tag '{2}')", Shown(c), c.caseType, c.mainStoryChapter));
                }
                Log("open cases after load: " + string.Join("; ", all));
                // A tagged case named "(finished)" that is not solved loses that mark.
                for (int i = 0; i < panel.activeCases.Count; i++)
                {
                    var c = panel.activeCases[i];
                    // Only main-type, unsolved cases with a name are checked.
                    if (c == null || c.caseType != Case.CaseType.Main || c.isSolved || c.name == null) continue;
                    if (!c.name.EndsWith(Failed.DoneTag)) continue;
                    var tagged = c.mainStoryChapter ?? "";
                    if (!tagged.StartsWith(Tag)) continue;
                    // Strips the suffix; for example "New Murder Case (finished)" becomes "New
                    // Murder Case".
                    c.name = c.name.Substring(0, c.name.Length - Failed.DoneTag.Length);
                    Log("case '" + Shown(c) + "' was tagged finished but is not handed in: tag removed");
                }
            }
            // A case the player has closed is no longer open: it is let go, so it is not written
            // to and its murder can get a case again.
            var open = new HashSet<nint>();
            for (int i = 0; i < panel.activeCases.Count; i++)
                if (panel.activeCases[i] != null) open.Add(panel.activeCases[i].Pointer);
            foreach (var p in new List<nint>(byCase.Keys))
                if (!open.Contains(p)) byCase.Remove(p);
            // Runs on every pass, so cases that appear after load are linked too.
            for (int i = 0; i < panel.activeCases.Count; i++)
            {
                var c = panel.activeCases[i];
                if (c == null || byCase.ContainsKey(c.Pointer)) continue;
                if (c.caseType != Case.CaseType.Main) continue;
                // A case MarkDuplicates renamed keeps its tag but stays out, also after a load.
                if (c.name == DuplicateName) continue;
                var tag = c.mainStoryChapter ?? "";
                int id = -1;
                // For example, a tag of Tag + "17" gives id 17. Without a tag, id stays -1 and
                // only the name can match.
                if (tag.StartsWith(Tag)) int.TryParse(tag.Substring(Tag.Length), out id);
                // A case with neither the tag nor the Prefix name is not one of this mod's and is
                // ignored.
                if (id < 0 && !(c.name != null && c.name.StartsWith(Prefix))) continue;
                for (int j = 0; j < mc.activeMurders.Count; j++)
                {
                    var m = mc.activeMurders[j];
                    if (m == null || m.victim == null) continue;
                    // A tagged case matches by ID; an untagged one matches by the exact name
                    // CaseName builds.
                    if (m.murderID != id && !(id < 0 && c.name == CaseName(m))) continue;
                    if (HasCase(m))
                    {
                        // Two cases for one murder: the second is left alone.
                        Log(string.Format("case '{0}' is a second case for murder {1}: left alone",
                            Shown(c), m.murderID));
                        break;
                    }
                    // Linked first; an untagged case then receives the tag, so later loads match
                    // it by ID instead of by name.
                    byCase[c.Pointer] = m;
                    if (id < 0) c.mainStoryChapter = Tag + m.murderID;
                    // The victim-based name is replaced by NewName; Names later lets the game
                    // rename a case that is not current.
                    if (c.name != null && c.name.StartsWith(Prefix))
                        c.name = NewName;
                    Log(string.Format("found case '{0}' again (murder {1}, killer {2})",
                    Shown(c), m.murderID, m.murderer?.humanID));
                    // The answers are rebuilt from this murder alone, since answers made before
                    // the link may cover other murders.
                    Refresh(panel, mc, c, m);
                    break;
                }
                // A tagged case whose murder has left the active list solved is marked finished.
                if (!byCase.ContainsKey(c.Pointer) && id >= 0 && mc.inactiveMurders != null && !Failed.IsFailed(c))
                    for (int j = 0; j < mc.inactiveMurders.Count; j++)
                        if (mc.inactiveMurders[j]?.murderID == id && mc.inactiveMurders[j].state == MurderController.MurderState.SOLVED)
                        {
                            MarkDone(c);
                            break;
                        }
                // A case still linked to a murder that is now solved is marked finished on each
                // pass; MarkDone does nothing until the case itself is solved.
                if (byCase.TryGetValue(c.Pointer, out var rm) && rm.state == MurderController.MurderState.SOLVED)
                    MarkDone(c);
            }
        }

        // ---------------------------------------------------------------- create

        private static void Create(CasePanelController panel, MurderController mc, MurderController.Murder m)
        {
            // Enter runs before the case is made, so everything the game does while creating it
            // sees only this murder.
            Case c = null;
            Enter(m, null);
            Creating = true;
            try
            {
                // Created as the current case with NewName; Names keeps that name for as long as
                // the case stays current.
                c = panel.CreateNewCase(Case.CaseType.Main, Case.CaseStatus.CURRENT_CASE, true, NewName);
                if (c == null)
                {
                    Log(string.Format("could not open a case for murder {0}", m.murderID));
                    return;
                }
                // Linked and tagged at once, so For finds the case right away and Relink can find
                // it again after a save.
                byCase[c.Pointer] = m;
                c.mainStoryChapter = Tag + m.murderID;

                // The controller is held by this murder while its case is set up.
                mc.currentActiveCase = c;
                // The questions are put in first, so the correct answers have questions to go to.
                try { mc.UpdateResolveQuestions(true); } catch (Exception e) { Log("questions: " + e.Message); }
                try { mc.UpdateCorrectResolveAnswers(); } catch (Exception e) { Log("answers: " + e.Message); }
                // -1 in the log means the case has no question list at all.
                int nq = c.resolveQuestions != null ? c.resolveQuestions.Count : -1;
                Log(string.Format("opened '{0}': killer {1}, preset {2}, {3} questions, state {4}",
                    Shown(c), m.murderer?.humanID, m.preset?.name, nq, m.state));
                LogAnswers(c);
            }
            catch (Exception e)
            {
                Log(string.Format("opening a case for murder {0} failed: {1}", m.murderID, e));
            }
            finally
            {
                // Order matters here: the flag goes off, Leave puts back the controller's murders
                // and its own current case, and a five-second quiet time starts.
                Creating = false;
                Leave();
                QuietUntil = Time.unscaledTime + 5f;
            }
            // The scene is pinned after Leave, outside the swap.
            if (c == null) return;

            PinScene(panel, c, m);
        }

        /// <summary>Answers a case found again from its own murder, and pins its scene.</summary>
        private static void Refresh(CasePanelController panel, MurderController mc, Case cs, MurderController.Murder m)
        {
            // The case is passed to Enter, so currentActiveCase is this case while its answers are
            // rebuilt.
            Enter(m, cs);
            Creating = true;
            try
            {
                try { mc.UpdateCorrectResolveAnswers(); } catch (Exception e) { Log("answers: " + e.Message); }
                Log(string.Format("case '{0}' (killer {1}, victim {2}):",
                    Shown(cs), m.murderer?.humanID, m.victim?.humanID));
                LogAnswers(cs);
            }
            finally
            {
                Creating = false;
                Leave();
            }
            PinScene(panel, cs, m);
        }

        // -------------------------------------------------------- names and bodies

        /// <summary>
        /// Names this mod's cases: a current case keeps the new-case name, any other lets the
        /// game name it while its own murder is entered.
        /// </summary>
        private static void Names()
        {
            // The main pass calls this every 15 seconds.
            foreach (var kv in byCase)
            {
                Case c = null;
                // A wrapper is rebuilt from the stored pointer; if that throws, the entry is
                // skipped.
                try { c = new Case(kv.Key); } catch { }
                // A failed case keeps the name it has.
                if (c == null || Failed.IsFailed(c)) continue;
                // A current case is held at NewName, except a name starting with "*", which is
                // left as it is.
                if (c.caseStatus == Case.CaseStatus.CURRENT_CASE)
                {
                    if (c.name != NewName && c.name != null && !c.name.StartsWith("*"))
                        c.name = NewName;
                    continue;
                }
                // Any other case gets the game's own naming while its murder and the case are
                // entered, so the name comes from that murder.
                var before = c.name;
                Enter(kv.Value, c);
                Creating = true;
                try { c.ApplyMonikerToCaseCheck(); }
                catch { }
                finally { Creating = false; Leave(); }
                if (c.name != before)
                    Log(string.Format("case '{0}' is now called '{1}' (killer {2})",
                        before.StartsWith(Prefix) ? "a per-murder case" : before, Shown(c),
                        kv.Value.murderer?.humanID));
            }
        }

        /// <summary>
        /// Pins where the body lies, once per victim, on the game's own case for the murders
        /// of the killers it covers, unless it is pinned already.
        /// </summary>
        private static void MainBody(CasePanelController panel, MurderController mc,
            HashSet<int> killers)
        {
            try
            {
                // Nothing is pinned when the other plugin splits cases itself.
                if (MotivesSplits()) return;
                var main = mc.currentActiveCase;
                // Only a game case that is not one of this mod's gets bodies pinned.
                if (main == null || byCase.ContainsKey(main.Pointer)) return;
                for (int i = 0; i < mc.activeMurders.Count; i++)
                {
                    var m = mc.activeMurders[i];
                    if (m?.victim == null || m.murderer == null) continue;
                    if (!m.victim.isDead || m.victim.death == null || !m.victim.death.reported) continue;
                    if (!killers.Contains(m.murderer.humanID)) continue;
                    // The victim counts as handled even if it is skipped below for lacking an
                    // evidence entry or being pinned already, so it is never looked at again.
                    if (!bodyHandled.Add(m.victim.humanID)) continue;
                    var place = BodyPlace(m.victim);
                    var ev = place?.evidenceEntry;
                    if (ev == null) continue;
                    // The same photo key is used for the pinned check and for the pin itself.
                    var key = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>();
                    key.Add(Evidence.DataKey.photo);
                    bool has = false;
                    // A failed pinned check counts as not pinned, and the case's element list is
                    // then consulted.
                    try { has = ev.GetPinned(key) != null; } catch { }
                    try
                    {
                        var ce = main.caseElements;
                        for (int j = 0; !has && ce != null && j < ce.Count; j++)
                            if (ce[j] != null && ce[j].id == ev.evID) has = true;
                    }
                    catch { has = true; }
                    if (has) continue;
                    // Placed at a horizontal offset of -200 on the panel, while PinScene places
                    // its pin at +200.
                    panel.PinToCasePanel(main, ev, key, true, new Vector2(-200f, 0f), false);
                    Log(string.Format("pinned where the body of victim {0} {1} on the game's case: {2}",
                        m.victim?.humanID, m.victim.removedFromWorld ? "was found (taken away since)" : "lies", place.name));
                }
            }
            catch (Exception e) { Log("main body pin: " + e.Message); }
        }

        /// <summary>
        /// Where a victim's body is: where it lies, or, once it has been taken away, where it died.
        /// </summary>
        private static NewGameLocation BodyPlace(Human v)
        {
            // A body still in the world is where the victim currently is.
            if (!v.removedFromWorld) return v.currentGameLocation;
            NewGameLocation d = null;
            // Null when there is no death record or its lookup throws.
            try { d = v.death?.GetDeathLocation(); } catch { }
            return d;
        }

        /// <summary>
        /// Pins where the murder took place: where the body is, else the victim site unless it is
        /// a street, else the murder's address, else where the victim is now.
        /// </summary>
        private static void PinScene(CasePanelController panel, Case c, MurderController.Murder m)
        {
            try
            {
                NewGameLocation place = null;
                // The body's place is tried first, but only for a dead victim.
                try { if (m.victim != null && m.victim.isDead) place = BodyPlace(m.victim); }
                catch { }
                // A street victim site is never used; the address dictionary is looked up by
                // victimSiteID, then by addressID.
                if (place == null && !m.victimSiteIsStreet &&
                    CityData.Instance.addressDictionary.TryGetValue(m.victimSiteID, out var site))
                    place = site;
                if (place == null && CityData.Instance.addressDictionary.TryGetValue(m.addressID, out var own))
                    place = own;
                // Last resort: wherever the victim currently is. Any exception goes to the outer
                // catch and is only logged.
                if (place == null) place = m.victim.currentGameLocation;
                if (place?.evidenceEntry != null)
                {
                    panel.PinToCasePanel(c, place.evidenceEntry, Evidence.DataKey.photo, true,
                        new Vector2(200f, 0f), false);
                    Log("pinned crime scene " + place.name);
                }
                else
                    Log("no crime scene to pin");
            }
            catch (Exception e) { Log("pin scene: " + e.Message); }
        }

        /// <summary>How many correct answers the controller gave each question.</summary>
        internal static void LogAnswers(Case cs)
        {
            // Only the count of correct answers per question is logged, never their values.
            if (cs.resolveQuestions == null) return;
            for (int qi = 0; qi < cs.resolveQuestions.Count; qi++)
            {
                var q = cs.resolveQuestions[qi];
                if (q == null) continue;
                var vals = new List<string>();
                try
                {
                    if (q.correctAnswers != null)
                        for (int i = 0; i < q.correctAnswers.Count; i++) vals.Add(q.correctAnswers[i]);
                }
                catch { }
                Log(string.Format("   question '{0}' ({1}): {2} correct answer(s)",
                    q.name, q.inputType, vals.Count));
            }
        }

        // ------------------------------------------------------- answering one murder

        /// <summary>The murder a case of this mod's is about, or none (the game's own case).</summary>
        internal static MurderController.Murder For(Case c)
        {
            // Null means the case is not linked in byCase, which includes the game's own case.
            if (c == null) return null;
            if (byCase.TryGetValue(c.Pointer, out var m)) return m;
            return null;
        }

        /// <summary>
        /// Puts one murder where the game looks for the murder at hand, so the game's own checks
        /// answer about it.  Nests: only the outermost call saves and swaps.
        /// </summary>
        internal static bool Enter(MurderController.Murder m, Case c)
        {
            // Returns false only when there is no controller. Callers still call Leave, and Leave
            // does nothing at depth 0.
            var mc = MurderController.Instance;
            if (mc == null) return false;
            // A nested call only raises depth and keeps the murder the outer call entered.
            if (depth++ > 0) return true;
            saved = new Saved
            {
                murderer = mc.currentMurderer,
                victim = mc.currentVictim,
                site = mc.currentVictimSite,
                preset = mc.murderPreset,
                mo = mc.chosenMO,
                active = mc.currentActiveCase,
                murders = mc.activeMurders,
            };
            // A fresh one-item list is given to the controller, so the saved original list is left
            // as it was.
            var one = new Il2CppSystem.Collections.Generic.List<MurderController.Murder>();
            one.Add(m);
            mc.activeMurders = one;
            mc.currentMurderer = m.murderer;
            mc.currentVictim = m.victim;
            mc.murderPreset = m.preset;
            mc.chosenMO = m.mo;
            try
            {
                // When the site is a street or not found, currentVictimSite is where the victim
                // died, not the previous murder's site.
                if (!m.victimSiteIsStreet
                    && CityData.Instance.addressDictionary.TryGetValue(m.victimSiteID, out var site))
                    mc.currentVictimSite = site;
                else mc.currentVictimSite = m.victim?.death?.GetDeathLocation();
            }
            catch { }
            // Without a case, currentActiveCase is left as it is.
            if (c != null) mc.currentActiveCase = c;
            return true;
        }

        internal static void Leave()
        {
            if (depth <= 0) return;
            // Inner Leaves only lower depth; the restore happens once, when depth reaches 0.
            if (--depth > 0) return;
            var mc = MurderController.Instance;
            if (mc == null) return;
            // The list is put back only if one was saved; all other fields are written back as
            // saved, null or not.
            if (saved.murders != null) mc.activeMurders = saved.murders;
            mc.currentMurderer = saved.murderer;
            mc.currentVictim = saved.victim;
            mc.currentVictimSite = saved.site;
            mc.murderPreset = saved.preset;
            mc.chosenMO = saved.mo;
            mc.currentActiveCase = saved.active;
        }

        internal static bool Swapped { get { return depth > 0; } }

        /// <summary>
        /// Takes the murders that have a case of their own off the controller's active list.
        /// Returns the full list to put back, or null when nothing was taken off.
        /// </summary>
        internal static Il2CppSystem.Collections.Generic.List<MurderController.Murder> HideOwn(MurderController mc)
        {
            // Returns null when the option is off, a swap is open, or no case is linked. A caller
            // given a list must set it back on the controller itself.
            if (!Plugin.OneCasePerMurder.Value || Swapped || byCase.Count == 0) return null;
            var all = mc.activeMurders;
            if (all == null) return null;
            var filtered = new Il2CppSystem.Collections.Generic.List<MurderController.Murder>();
            for (int i = 0; i < all.Count; i++)
            {
                var m = all[i];
                if (m == null || HasCase(m)) continue;
                filtered.Add(m);
            }
            // Null also when no murder was taken off, so the caller knows there is nothing to put
            // back.
            if (filtered.Count == all.Count) return null;
            mc.activeMurders = filtered;
            return all;
        }

        /// <summary>
        /// Pointers of cases already logged as solved but not handed in, so that message is written
        /// once per case.
        /// </summary>
        private static readonly HashSet<nint> waiting = new HashSet<nint>();

        /// <summary>
        /// A case of this mod's was solved: its murder is set solved and the case is marked
        /// finished.  The main murder case is not touched.
        /// </summary>
        internal static void Solved(Case c)
        {
            var m = For(c);
            // Only a case linked in byCase is handled; the game's own case returns here.
            if (m == null) return;
            try { m.SetMurderState(MurderController.MurderState.SOLVED, true, false); }
            catch (Exception e) { Log("solve state: " + e.Message); }
            // If setting the state throws, the case is still marked, provided the case itself is
            // solved.
            MarkDone(c);
            Log(string.Format("'{0}' solved: murder {1} by {2} marked solved; the main murder case is untouched",
                Shown(c), m.murderID, m.murderer?.humanID));
        }

        /// <summary>Marks a solved case "(finished)" and repaints its button.  A case that is
        /// not solved yet, or a failed one, is left as it is.</summary>
        private static void MarkDone(Case c)
        {
            try
            {
                if (Failed.IsFailed(c)) return;
                // A murder solved before its case is handed in gets no mark; Relink calls this
                // again on later passes until it does.
                if (!c.isSolved)
                {
                    if (waiting.Add(c.Pointer))
                        Log("murder of case '" + Shown(c) + "' is solved, but the case is not handed in: no tag");
                    return;
                }
                // Already marked, so the suffix is never added twice.
                if (c.name != null && c.name.EndsWith(Failed.DoneTag)) return;
                // A case with no name becomes "New Murder Case (finished)".
                c.name = (c.name ?? NewName) + Failed.DoneTag;
                // The case's button is repainted so the new name shows at once.
                var spawned = CasePanelController.Instance?.spawnedCaseButtons;
                for (int i = 0; spawned != null && i < spawned.Count; i++)
                    if (spawned[i]?.thisCase != null && spawned[i].thisCase.Pointer == c.Pointer)
                        spawned[i].UpdateVisuals();
                Log("case marked finished: '" + Shown(c) + "'");
            }
            catch (Exception e) { Log("finished tag: " + e.Message); }
        }

        /// <summary>
        /// Moves solved murders out of the controller's active list and into inactiveMurders,
        /// once each.
        /// </summary>
        internal static int Retire(MurderController mc, string why)
        {
            // Skipped during a swap, when activeMurders is the one-murder list Enter made.
            if (mc?.activeMurders == null || Swapped) return 0;
            // Solved murders are collected first, so removing them does not shift the indexes of
            // the loop that finds them.
            var gone = new List<MurderController.Murder>();
            for (int i = 0; i < mc.activeMurders.Count; i++)
            {
                var m = mc.activeMurders[i];
                if (m != null && m.state == MurderController.MurderState.SOLVED) gone.Add(m);
            }
            foreach (var m in gone)
            {
                mc.activeMurders.Remove(m);
                bool known = false;
                if (mc.inactiveMurders != null)
                    for (int i = 0; i < mc.inactiveMurders.Count; i++)
                        if (mc.inactiveMurders[i]?.murderID == m.murderID) { known = true; break; }
                if (!known) mc.inactiveMurders?.Add(m);
                Log(string.Format("solved murder {0} ({1}) moved out of the active murders ({2})",
                    m.murderID, m.victim?.humanID, why));
            }
            // Returns how many murders were taken off the active list; zero when none were solved.
            return gone.Count;
        }
    }
}
