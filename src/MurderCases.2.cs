using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoDCaseboardExpanded
{
    /// <summary>
    /// SOD Caseboard Expanded — several murder cases at once.
    ///
    /// The game keeps one murder case itself. It works out its answers from the murder case it
    /// watches (currentActiveCase) and the active murders.
    /// This mod adds one case for every reported murder that the game's own case is not about.
    /// A new case is opened while the game is handed only that murder, so that
    /// MurderController.UpdateResolveQuestions and UpdateCorrectResolveAnswers fill in the
    /// questions and answers of that murder alone. The crime scene is pinned to it, and the
    /// game's own things are restored afterwards.
    /// After a load the cases are found again by their tag or their name and refreshed the
    /// same way.
    /// </summary>
    internal static class MurderCases
    {
        internal const string Prefix = "Murder of ";
        internal const string Tag = "alnotra.murder:";
        const string NewName = "New Murder Case";

        static void Log(string s)
        {
            Plugin.L.LogInfo("[MURDERS] " + s);
        }

        // =====================================================================================
        // THE PASS
        // =====================================================================================

        internal static void Tick()
        {
            try
            {
                if (MurderController.Instance != null && !Swapped)
                {
                    Retire(MurderController.Instance, "after solving");
                }
            }
            catch (Exception e) { Log("retire: " + e.Message); }

            if (!Plugin.OneCasePerMurder.Value) return;
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 3f;

            MurderController mc = MurderController.Instance;
            CasePanelController panel = CasePanelController.Instance;
            if (SessionData.Instance == null || !SessionData.Instance.startedGame)
            {
                playingSince = -1f;
                listed = false;
                mainRefreshed = false;
                mainBodyPinned = false;
                byCase.Clear();
                mainKillers.Clear();
                return;
            }
            if (playingSince < 0f) playingSince = Time.unscaledTime;
            if (mc == null || panel == null || mc.activeMurders == null) return;
            // the first seconds of a loaded game are the loading itself: whoever is asked about
            // there is asked about wrongly, and what the game did not do then is never done later
            if (Time.unscaledTime - playingSince < 20f) return;
            Relink(panel, mc);

            // the game's own murder case, too: once, after Relink has said which case is not its
            // own.
            if (!mainRefreshed && byCase.Count > 0)
            {
                mainRefreshed = true;
                try
                {
                    mc.UpdateCorrectResolveAnswers();
                    mainKillers.Clear();        // the names are what they are now
                    Log("the game's murder case answers refreshed without the murders that have a case of their own");
                }
                catch (Exception e) { Log("refresh main answers: " + e.Message); }
            }

            if (Time.unscaledTime > nextName)
            {
                nextName = Time.unscaledTime + 15f;
                Names();
            }

            HashSet<int> killers = MainKillers(mc);
            if (!mainBodyPinned)
            {
                mainBodyPinned = true;
                MainBody(panel, mc, killers);
            }

            for (int i = 0; i < mc.activeMurders.Count; i++)
            {
                MurderController.Murder m = mc.activeMurders[i];
                if (m == null || m.victim == null || m.murderer == null) continue;
                if (!m.victim.isDead || m.victim.death == null || !m.victim.death.reported) continue;
                if (m.state != MurderController.MurderState.Investigating
                    && m.state != MurderController.MurderState.CanBeSolved
                    && m.state != MurderController.MurderState.ReadyForReporting) continue;
                // one main murder case at a time. A murder the game's own case is about needs no
                // second.
                if (killers.Contains(m.murderer.humanID)) continue;
                if (HasCase(m)) continue;
                if (MotivesSplits())
                {
                    if (!toldMotives)
                    {
                        toldMotives = true;
                        Log("SOD Motives already opens a case per murder (SeparateCasePerKiller): no cases opened here");
                    }
                    continue;
                }
                Create(panel, mc, m);
            }
        }

        /// <summary>Whether SOD Motives is installed and set to split its case per killer. Then
        /// this mod would open a second case for a murder Motives has already opened a case
        /// for.</summary>
        static bool MotivesSplits()
        {
            if (motivesSplit >= 0) return motivesSplit == 1;
            motivesSplit = 0;
            try
            {
                foreach (KeyValuePair<string, BepInEx.PluginInfo> kv in BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins)
                {
                    if (!kv.Key.EndsWith(".sodmotives", StringComparison.OrdinalIgnoreCase)) continue;
                    BepInEx.Unity.IL2CPP.BasePlugin bp = kv.Value.Instance as BepInEx.Unity.IL2CPP.BasePlugin;
                    if (bp == null) continue;
                    // the setting is looked up by its key
                    foreach (KeyValuePair<BepInEx.Configuration.ConfigDefinition, BepInEx.Configuration.ConfigEntryBase> kc in bp.Config)
                    {
                        if (kc.Key.Key == "SeparateCasePerKiller" && kc.Value.BoxedValue is bool b && b)
                            motivesSplit = 1;
                    }
                    Log("SOD Motives found as " + kv.Key + ", SeparateCasePerKiller " + (motivesSplit == 1 ? "on" : "off"));
                }
            }
            catch (Exception e) { Log("Motives check: " + e.Message); }
            return motivesSplit == 1;
        }

        /// <summary>Whom the game's own murder case is about: the answers of its first
        /// person question, or else the game's current murderer. Kept until cleared.</summary>
        static HashSet<int> MainKillers(MurderController mc)
        {
            if (mainKillers.Count > 0) return mainKillers;
            Case cs = mc.currentActiveCase;
            // never a case that belongs to one of the murders with a case of their own
            if (cs != null && !byCase.ContainsKey(cs.Pointer) && cs.resolveQuestions != null)
                try
                {
                    for (int i = 0; i < cs.resolveQuestions.Count; i++)
                    {
                        Case.ResolveQuestion rq = cs.resolveQuestions[i];
                        if (rq == null || rq.inputType != Case.InputType.Human || rq.correctAnswers == null) continue;
                        for (int c = 0; c < rq.correctAnswers.Count; c++)
                        {
                            if (Int32.TryParse(rq.correctAnswers[c], out int id)) mainKillers.Add(id);
                        }
                        break;
                    }
                }
                catch { }
            if (mainKillers.Count == 0 && mc.currentMurderer != null)
                mainKillers.Add(mc.currentMurderer.humanID);
            Log("the game's murder case '" + cs?.name + "' is about killer(s) " + String.Join(", ", mainKillers));
            return mainKillers;
        }

        static bool HasCase(MurderController.Murder m)
        {
            foreach (KeyValuePair<IntPtr, MurderController.Murder> kv in byCase)
                if (kv.Value.murderID == m.murderID) return true;
            return false;
        }

        static string CaseName(MurderController.Murder m)
        {
            return Prefix + m.victim.GetCitizenName();
        }

        // =====================================================================================
        // FINDING CASES AGAIN
        // =====================================================================================

        static bool listed;

        // The murders bound to cases, by the case's memory address. Addresses change between
        // game sessions, so these are rebuilt after every load.
        static readonly Dictionary<IntPtr, MurderController.Murder> byCase = new Dictionary<IntPtr, MurderController.Murder>();

        /// <summary>Finds the murder cases of this mod again, by their tag or by their name, and
        /// binds them to their murders. A case whose murder is solved is marked finished.</summary>
        static void Relink(CasePanelController panel, MurderController mc)
        {
            if (panel.activeCases == null) return;
            if (!listed)
            {
                listed = true;
                List<string> all = new List<string>();
                for (int i = 0; i < panel.activeCases.Count; i++)
                {
                    Case c = panel.activeCases[i];
                    if (c != null) all.Add("'" + c.name + "' (" + c.caseType + ", tag '" + c.mainStoryChapter + "')");
                }
                Log("open cases after load: " + String.Join("; ", all));
                // a finished tag on a case that is not handed in is taken off again
                for (int i = 0; i < panel.activeCases.Count; i++)
                {
                    Case c = panel.activeCases[i];
                    if (c == null || c.caseType != Case.CaseType.Murder || c.isSolved) continue;
                    if (c.name == null || !c.name.EndsWith(" (finished)")) continue;
                    if (!(c.mainStoryChapter ?? "").StartsWith(Tag)) continue;
                    c.name = c.name.Substring(0, c.name.Length - " (finished)".Length);
                    Log("case '" + c.name + "' was tagged finished but is not handed in: tag removed");
                }
            }
            // a case that was closed is let go: not written to, and its murder gets a case again
            HashSet<IntPtr> open = new HashSet<IntPtr>();
            for (int i = 0; i < panel.activeCases.Count; i++)
                if (panel.activeCases[i] != null) open.Add(panel.activeCases[i].Pointer);
            foreach (IntPtr p in new List<IntPtr>(byCase.Keys))
                if (!open.Contains(p)) byCase.Remove(p);

            for (int i = 0; i < panel.activeCases.Count; i++)
            {
                Case cs = panel.activeCases[i];
                if (cs == null || byCase.ContainsKey(cs.Pointer) || cs.caseType != Case.CaseType.Murder) continue;
                string chapter = cs.mainStoryChapter ?? "";
                int id = -1;
                if (chapter.StartsWith(Tag)) Int32.TryParse(chapter.Substring(Tag.Length), out id);
                if (id < 0 && (cs.name == null || !cs.name.StartsWith(Prefix))) continue;

                for (int k = 0; k < mc.activeMurders.Count; k++)
                {
                    MurderController.Murder m = mc.activeMurders[k];
                    if (m?.victim == null) continue;
                    if (m.murderID != id && (id >= 0 || cs.name != CaseName(m))) continue;
                    if (HasCase(m))
                    {
                        Log("case '" + cs.name + "' is a second case for murder " + m.murderID + ": left alone");
                        break;
                    }
                    byCase[cs.Pointer] = m;
                    if (id < 0) cs.mainStoryChapter = Tag + m.murderID;
                    if (cs.name != null && cs.name.StartsWith(Prefix)) cs.name = NewName;
                    Log("found case '" + cs.name + "' again (murder " + m.murderID + ", killer " + m.murderer?.GetCitizenName() + ")");
                    Refresh(panel, mc, cs, m);
                    break;
                }

                if (!byCase.ContainsKey(cs.Pointer) && id >= 0 && mc.inactiveMurders != null && !Failed.IsFailed(cs))
                {
                    for (int k = 0; k < mc.inactiveMurders.Count; k++)
                    {
                        if (mc.inactiveMurders[k]?.murderID == id
                            && mc.inactiveMurders[k].state == MurderController.MurderState.Solved)
                        {
                            MarkDone(cs);
                            break;
                        }
                    }
                }
                if (byCase.TryGetValue(cs.Pointer, out MurderController.Murder bound)
                    && bound.state == MurderController.MurderState.Solved)
                    MarkDone(cs);
            }
        }

        // ---------------------------------------------------------------------------------
        // ONE CHANGE OF KILLERS IN THE GAME AT A TIME
        // ---------------------------------------------------------------------------------

        /// <summary>How deep Enter calls are nested. Only the outermost Enter saves the game's
        /// things, and only the matching Leave restores them.</summary>
        static int depth;

        struct Saved
        {
            public Human murderer;
            public Human victim;
            public NewGameLocation site;
            public MurderPreset preset;
            public MurderMO mo;
            public Case active;
            public Il2CppSystem.Collections.Generic.List<MurderController.Murder> murders;
        }
        static Saved saved;

        /// <summary>Hands the game the answers of one murder. Balanced with Leave: the game's
        /// things, restored whatever happens next.</summary>
        internal static bool Enter(MurderController.Murder m, Case c)
        {
            MurderController mc = MurderController.Instance;
            if (mc == null) return false;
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
            // the answers of one murder, and none of the others
            Il2CppSystem.Collections.Generic.List<MurderController.Murder> one =
                new Il2CppSystem.Collections.Generic.List<MurderController.Murder>();
            one.Add(m);
            mc.activeMurders = one;
            mc.currentMurderer = m.murderer;
            mc.currentVictim = m.victim;
            mc.murderPreset = m.preset;
            mc.chosenMO = m.mo;
            try
            {
                if (!m.victimSiteIsStreet
                    && CityData.Instance.addressDictionary.TryGetValue(m.victimSiteID, out NewAddress site))
                    mc.currentVictimSite = site;
                else mc.currentVictimSite = m.victim?.death?.GetDeathLocation();
            }
            catch { }
            if (c != null) mc.currentActiveCase = c;
            return true;
        }

        internal static void Leave()
        {
            if (depth <= 0) return;
            if (--depth > 0) return;
            MurderController mc = MurderController.Instance;
            if (mc == null) return;
            if (saved.murders != null) mc.activeMurders = saved.murders;
            mc.currentMurderer = saved.murderer;
            mc.currentVictim = saved.victim;
            mc.currentVictimSite = saved.site;
            mc.murderPreset = saved.preset;
            mc.chosenMO = saved.mo;
            mc.currentActiveCase = saved.active;
        }

        /// <summary>Set a few seconds ahead whenever a case has been opened.</summary>
        internal static float QuietUntil = -1f;

        internal static bool Swapped { get { return depth > 0; } }

        /// <summary>Takes the murders that have a case of their own out of the game's list of
        /// active murders, so that the game's own case is worked out without them.
        /// Returns what was there, or null when nothing was changed.</summary>
        internal static Il2CppSystem.Collections.Generic.List<MurderController.Murder> HideOwn(MurderController mc)
        {
            if (!Plugin.OneCasePerMurder.Value || Swapped) return null;
            if (byCase.Count == 0 || mc.activeMurders == null) return null;
            Il2CppSystem.Collections.Generic.List<MurderController.Murder> all = mc.activeMurders;
            Il2CppSystem.Collections.Generic.List<MurderController.Murder> hidden =
                new Il2CppSystem.Collections.Generic.List<MurderController.Murder>();
            for (int i = 0; i < all.Count; i++)
            {
                MurderController.Murder m = all[i];
                if (m != null && !HasCase(m)) hidden.Add(m);
            }
            if (hidden.Count == all.Count) return null;     // nothing of theirs in it
            mc.activeMurders = hidden;
            return all;
        }

        static readonly HashSet<int> mainKillers = new HashSet<int>();
        static float playingSince = -1f;
        static int motivesSplit = -1;
        static float next;
        static bool toldMotives;
        internal static bool Creating;

        /// <summary>Cases whose murder is solved but which are not handed in. They must not look
        /// handed in; the tag comes only once the hand-in has been done.</summary>
        static readonly HashSet<IntPtr> waiting = new HashSet<IntPtr>();

        /// <summary>A case that has been done, marked on the case's name and on the case
        /// button.</summary>
        static void MarkDone(Case c)
        {
            try
            {
                if (Failed.IsFailed(c)) return;
                // a case that is not handed in is not tagged
                if (!c.isSolved)
                {
                    if (waiting.Add(c.Pointer)) Log("murder of case '" + c.name + "' is solved, but the case is not handed in: no tag");
                    return;
                }
                if (c.name != null && c.name.EndsWith(" (finished)")) return;
                c.name = (c.name ?? NewName) + " (finished)";
                Il2CppSystem.Collections.Generic.List<CaseButtonController> spawned =
                    CasePanelController.Instance?.spawnedCaseButtons;
                for (int i = 0; spawned != null && i < spawned.Count; i++)
                    if (spawned[i]?.thisCase != null
                        && spawned[i].thisCase.Pointer == c.Pointer) spawned[i].UpdateVisuals();
                Log("case marked finished: '" + c.name + "'");
            }
            catch (Exception e) { Log("finished tag: " + e.Message); }
        }

        /// <summary>A solved murder is no longer an active murder: it moves to the list of
        /// inactive murders, once.</summary>
        internal static int Retire(MurderController mc, string why)
        {
            if (mc?.activeMurders == null || Swapped) return 0;
            List<MurderController.Murder> solved = new List<MurderController.Murder>();
            for (int i = 0; i < mc.activeMurders.Count; i++)
            {
                MurderController.Murder m = mc.activeMurders[i];
                if (m != null && m.state == MurderController.MurderState.Solved) solved.Add(m);
            }
            foreach (MurderController.Murder m in solved)
            {
                mc.activeMurders.Remove(m);
                bool already = false;
                if (mc.inactiveMurders != null)
                    for (int i = 0; i < mc.inactiveMurders.Count; i++)
                        if (mc.inactiveMurders[i]?.murderID == m.murderID) { already = true; break; }
                if (!already) mc.inactiveMurders?.Add(m);
                Log("solved murder " + m.murderID + " (" + m.victim?.GetCitizenName()
                    + ") moved out of the active murders (" + why + ")");
            }
            return solved.Count;
        }

        /// <summary>A case of this mod is solved: its murder is set solved and the case is marked.
        /// The main murder case is never touched.</summary>
        internal static void Solved(Case c)
        {
            MurderController.Murder m = For(c);
            if (m == null) return;
            // the murder goes out of the active murders at the next pass (Retire)
            try { m.SetMurderState(MurderController.MurderState.Solved, true, false); }
            catch (Exception e) { Log("solve state: " + e.Message); }
            MarkDone(c);
            Log("'" + c.name + "' solved: murder " + m.murderID + " by "
                + m.murderer?.GetCitizenName() + " marked solved; the main murder case is untouched");
        }

        static bool mainRefreshed;      // the game's own murder case, refreshed without the numbered killers
        static bool mainBodyPinned;     // once: the crime scene on the game's own murder case

        /// <summary>Pins where the bodies of the murders the game's own case is about lie onto
        /// that case, unless they are pinned already.</summary>
        static void MainBody(CasePanelController panel, MurderController mc, HashSet<int> killers)
        {
            try
            {
                // with SeparateCasePerKiller, SOD Motives takes care of the bodies itself
                if (MotivesSplits()) return;
                Case cs = mc.currentActiveCase;
                if (cs == null || byCase.ContainsKey(cs.Pointer)) return;
                for (int i = 0; i < mc.activeMurders.Count; i++)
                {
                    MurderController.Murder m = mc.activeMurders[i];
                    if (m?.victim == null || m.murderer == null) continue;
                    if (!m.victim.isDead || m.victim.death == null || !m.victim.death.reported) continue;
                    if (!killers.Contains(m.murderer.humanID)) continue;
                    NewGameLocation site = m.victim.currentGameLocation;
                    EvidenceLocation ev = site?.evidenceEntry;
                    if (ev == null) continue;
                    Il2CppSystem.Collections.Generic.List<Evidence.DataKey> keys =
                        new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>();
                    keys.Add(Evidence.DataKey.name);
                    bool pinned = false;
                    try { pinned = ev.GetPinned(keys) != null; } catch { }
                    if (pinned) continue;
                    panel.PinToCasePanel(cs, ev, keys, true, new Vector2(-200f, 0f), false);
                    Log("pinned where the body of " + m.victim.GetCitizenName() + " lies on the game's case: " + site.name);
                }
            }
            catch (Exception e) { Log("main body pin: " + e.Message); }
        }

        // =====================================================================================
        // NEW CASES
        // =====================================================================================

        /// <summary>A murder begins: its own case, exactly as the game makes the first one:
        /// CreateNewCase(Murder), the questions and their answers, the scene pinned. Every write
        /// of a resolve answer happens while this murder is the only one in the game's list of
        /// active murders.</summary>
        static void Create(CasePanelController panel, MurderController mc, MurderController.Murder m)
        {
            string cname = CaseName(m);
            Case cs = null;

            Enter(m, null);
            Creating = true;
            try
            {
                cs = panel.CreateNewCase(Case.CaseType.Murder, Case.CaseStatus.Active, true, NewName);
                if (cs == null) { Log("could not open a case for " + cname); return; }
                byCase[cs.Pointer] = m;                     // before anything else
                cs.mainStoryChapter = Tag + m.murderID;

                mc.currentActiveCase = cs;                  // whom UpdateResolveQuestions talks about
                try { mc.UpdateResolveQuestions(true); }
                catch (Exception e) { Log("questions: " + e.Message); }
                try { mc.UpdateCorrectResolveAnswers(); }   // only the current murder to speak about
                catch (Exception e) { Log("answers: " + e.Message); }

                int nq = cs.resolveQuestions != null ? cs.resolveQuestions.Count : -1;
                Log("opened '" + cs.name + "' for " + cname + ": killer " + m.murderer.GetCitizenName() + " ("
                    + m.murderer.humanID + "), preset " + m.preset?.name + ", " + nq + " questions, state " + m.state);
                LogAnswers(cs);
            }
            catch (Exception e) { Log("opening '" + cname + "' failed: " + e); }
            finally { Creating = false; Leave(); QuietUntil = Time.unscaledTime + 5f; }

            if (cs == null) return;
            PinScene(panel, cs, m);
        }

        /// <summary>A case found again after a load: its answers worked out again for its own
        /// murder, and its scene pinned.</summary>
        static void Refresh(CasePanelController panel, MurderController mc, Case cs, MurderController.Murder m)
        {
            Enter(m, cs);
            Creating = true;
            try
            {
                try { mc.UpdateCorrectResolveAnswers(); }
                catch (Exception e) { Log("answers: " + e.Message); }
                Log("case '" + cs.name + "' (killer " + m.murderer?.GetCitizenName() + " (" + m.murderer?.humanID
                    + "), victim " + m.victim?.GetCitizenName() + "):");
                LogAnswers(cs);
            }
            finally { Creating = false; Leave(); }

            PinScene(panel, cs, m);
        }

        /// <summary>Lets the game apply its moniker to each case's name while that case's murder
        /// is handed to it.</summary>
        static float nextName;
        static void Names()
        {
            foreach (KeyValuePair<IntPtr, MurderController.Murder> kv in byCase)
            {
                Case cs = null;
                try { cs = new Case(kv.Key); }
                catch { }
                if (cs == null || Failed.IsFailed(cs)) continue;
                // A case still in its first status keeps "New Murder Case" instead of the
                // victim's name.
                if (cs.caseStatus == Case.CaseStatus.Active)
                {
                    if (cs.name != NewName && cs.name != null && !cs.name.StartsWith("*"))
                        cs.name = NewName;
                    continue;
                }
                string before = cs.name;
                Enter(kv.Value, cs);
                Creating = true;
                try { cs.ApplyMonikerToCaseCheck(); }
                catch { }
                finally { Creating = false; Leave(); }
                if (cs.name != before) Log("case '" + before + "' is now called '" + cs.name + "' (killer " + kv.Value.murderer?.GetCitizenName() + ")");
            }
        }

        static void PinScene(CasePanelController panel, Case cs, MurderController.Murder m)
        {
            try
            {
                NewGameLocation site = null;
                try
                {
                    if (m.victim != null && m.victim.isDead) site = m.victim.currentGameLocation;
                }
                catch { }
                if (site == null && !m.victimSiteIsStreet
                    && CityData.Instance.addressDictionary.TryGetValue(m.victimSiteID, out NewAddress vsite)) site = vsite;
                if (site == null && CityData.Instance.addressDictionary.TryGetValue(m.addressID, out NewAddress hsite)) site = hsite;
                if (site == null) site = m.victim.currentGameLocation;
                if (site?.evidenceEntry != null)
                {
                    panel.PinToCasePanel(cs, site.evidenceEntry, Evidence.DataKey.name, true, new Vector2(200f, 0f), false);
                    Log("pinned crime scene " + site.name);
                }
                else Log("no crime scene to pin");
            }
            catch (Exception e) { Log("pin scene: " + e.Message); }
        }

        internal static void LogAnswers(Case cs)
        {
            if (cs.resolveQuestions == null) return;
            for (int q = 0; q < cs.resolveQuestions.Count; q++)
            {
                Case.ResolveQuestion rq = cs.resolveQuestions[q];
                if (rq == null) continue;
                List<string> ans = new List<string>();
                try { if (rq.correctAnswers != null) for (int k = 0; k < rq.correctAnswers.Count; k++) ans.Add(rq.correctAnswers[k]); }
                catch { }
                Log("   question '" + rq.name + "' (" + rq.inputType + "): correct [" + String.Join(", ", ans) + "]");
            }
        }

        /// <summary>The murder a case of mine is about, or null for the game's own case.</summary>
        internal static MurderController.Murder For(Case c)
        {
            return (c == null) ? null : (byCase.TryGetValue(c.Pointer, out MurderController.Murder m) ? m : null);
        }
    }
}
