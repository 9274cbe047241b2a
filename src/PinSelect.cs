/*
 * Lets the player select pins on the case board and move them together to another open case. A
 * Ctrl+left press on a pin, or a context-menu entry, toggles the pin in a list that records the
 * case it was picked from. The pin then ignores the rest of that press. Selected pins get a yellow
 * child image as a highlight. Tick, four times a second, drops entries whose case or element is
 * gone and brings highlights in line with the list. The context menu gets mod buttons whose
 * prefixed command strings are caught in two click paths and handled here. Moving copies each pin
 * onto the target before unpinning the original, then clears the selection.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Configuration;
using UnityEngine.EventSystems;

namespace SoDCaseboardExpanded
{
    public static class PinSelect
    {
        /// <summary>
        /// Bound by Bind. Each patch still checks the value, yet the patches are applied only if it
        /// was true at bind time.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Prefix on every command string this class adds. It lets the class find and remove its
        /// own menu buttons and tell its clicks from the game's.
        /// </summary>
        const string Cmd = "cbxsel_";
        const string MarkName = "cbx-selected";
        /// <summary>
        /// Next unscaled time at which Tick does work; it throttles Tick to once every 0.25
        /// seconds.
        /// </summary>
        static float nextTick;
        /// <summary>
        /// Counts calls to Log; only the first 200 messages are written.
        /// </summary>
        static int logs;
        /// <summary>
        /// Native pointer of the pin whose current press was consumed by a Ctrl+click. Zero means
        /// none.
        /// </summary>
        static nint ctrlTook;

        /// <summary>
        /// Registers the option with a default of true.
        /// </summary>
        internal static void Bind(ConfigFile cfg, Harmony h)
        {
            Enabled = cfg.Bind("Board", "BatchMove", true,
                "Pins can be selected with Ctrl + click or from their menu (or by holding A on them with a controller, with the controller fix) and moved to another case together.");
            if (Enabled.Value) h.PatchAll(typeof(PinSelect));
        }

        static void Log(string s) { if (logs++ < 200) Plugin.L.LogInfo("[SELECT] " + s); }

        /// <summary>
        /// Each entry pairs the case that was active when the pin was selected with that pin's case
        /// element. MoveTo uses the case as the source to unpin from.
        /// </summary>
        static readonly System.Collections.Generic.List<(Case, Case.CaseElement)> picked
            = new System.Collections.Generic.List<(Case, Case.CaseElement)>();
        public static int Count => picked.Count;

        /// <summary>
        /// Matches by Il2Cpp native Pointer, not by the managed reference, so two wrappers of the
        /// same native element count as one. Returns -1 for null or no match.
        /// </summary>
        static int IndexOf(Case.CaseElement el)
        {
            if (el == null) return -1;
            for (int i = 0; i < picked.Count; i++)
                if (picked[i].Item2 != null && picked[i].Item2.Pointer == el.Pointer) return i;
            return -1;
        }

        public static bool IsSelected(PinnedItemController pic)
        {
            return pic != null && IndexOf(pic.caseElement) >= 0;
        }

        /// <summary>Toggles selection and shows it. Returns true while selected.</summary>
        public static bool Toggle(PinnedItemController pic)
        {
            // The active case becomes the recorded source case, and with no active case nothing
            // changes.
            if (!Enabled.Value || pic == null || pic.caseElement == null) return false;
            var c = CasePanelController.Instance?.activeCase;
            if (c == null) return false;
            int i = IndexOf(pic.caseElement);
            // A pin that is already selected is removed, and any other pin is added. The return
            // value and the highlight follow the same i < 0 test.
            if (i >= 0) picked.RemoveAt(i); else picked.Add((c, pic.caseElement));
            Mark(pic, i < 0);
            Log($"{(i < 0 ? "selected" : "unselected")} a pin, {picked.Count} selected");
            return i < 0;
        }

        public static void Clear()
        {
            // Clears the list and then removes the highlight from every spawned pin, selected or
            // not.
            picked.Clear();
            var pins = CasePanelController.Instance?.spawnedPins;
            for (int i = 0; pins != null && i < pins.Count; i++)
                if (pins[i] != null) Mark(pins[i], false);
        }

        static bool CtrlHeld()
        {
            return Keys.Held(KeyCode.LeftControl) || Keys.Held(KeyCode.RightControl);
        }

        // ------------------------------------------------------------
        // Selecting happens on press (OnPointerDown); the rest of that
        // press (release and drag) is then ignored by the pin.
        // ------------------------------------------------------------
        [HarmonyPrefix][HarmonyPatch(typeof(PinnedItemController), "OnPointerDown")]
        private static bool CtrlDown(PinnedItemController __instance, PointerEventData eventData)
        {
            try
            {
                if (!Enabled.Value || __instance == null || eventData == null) return true;
                // Reset on every press, so a pin that took an earlier Ctrl+click handles its next
                // plain press normally.
                ctrlTook = System.IntPtr.Zero;
                // Only a left-button press with either Ctrl key held is taken. Any other press
                // goes to the game.
                if (eventData.button != PointerEventData.InputButton.Left || !CtrlHeld()) return true;
                ctrlTook = __instance.Pointer;
                Toggle(__instance);
                // Returning false stops the game from handling the press. If an exception occurs,
                // the press is passed through instead.
                return false;
            }
            catch (Exception ex) { Log("ctrl click: " + ex.Message); return true; }
        }

        static bool Took(PinnedItemController p)
        {
            // True only for the exact pin that took the last Ctrl+press. The three prefixes below
            // then skip release, drag and end of drag for it.
            return ctrlTook != System.IntPtr.Zero && p != null && p.Pointer == ctrlTook;
        }

        [HarmonyPrefix][HarmonyPatch(typeof(PinnedItemController), "OnPointerUp")]
        private static bool CtrlUp(PinnedItemController __instance) { return !Took(__instance); }

        [HarmonyPrefix][HarmonyPatch(typeof(PinnedItemController), "OnDrag")]
        private static bool CtrlDrag(PinnedItemController __instance) { return !Took(__instance); }

        [HarmonyPrefix][HarmonyPatch(typeof(PinnedItemController), "OnEndDrag")]
        private static bool CtrlEndDrag(PinnedItemController __instance) { return !Took(__instance); }

        // ------------------------------------------------------------
        // Yellow highlight under selected pins (a child image)
        // ------------------------------------------------------------
        static void Mark(PinnedItemController pic, bool on)
        {
            try
            {
                // Falls back to GetComponent when the pin's rect field is null.
                var rt = pic.rect ?? pic.GetComponent<RectTransform>();
                if (rt == null) return;
                // The highlight is found by name among the pin's direct children. It is created
                // once per pin and afterwards only switched on or off.
                var t = rt.Find(MarkName);
                if (!on)
                {
                    // Unmarking hides the child instead of destroying it, and does nothing if no
                    // highlight was ever made.
                    if (t != null) t.gameObject.SetActive(false);
                    return;
                }
                if (t == null)
                {
                    var go = new GameObject(MarkName);
                    var m = go.AddComponent<RectTransform>();
                    m.SetParent(rt, false);
                    m.anchorMin = Vector2.zero; m.anchorMax = Vector2.one;
                    // The anchors stretch the image over the whole pin, and the offsets extend it
                    // 14 units past each edge, so it shows as a border around the pin.
                    m.offsetMin = new Vector2(-14, -14); m.offsetMax = new Vector2(14, 14);
                    var img = go.AddComponent<Image>();
                    img.color = new Color(1f, 0.82f, 0.1f, 0.55f);
                    // Not a raycast target, so clicks pass through the highlight to the pin.
                    img.raycastTarget = false;
                    t = m;
                }
                // As the first sibling it is drawn before the pin's other children, which puts it
                // behind the pin's own graphics.
                t.SetAsFirstSibling();
                t.gameObject.SetActive(true);
            }
            catch (Exception ex) { Log("mark: " + ex.Message); }
        }

        /// <summary>Called from the mod's Update: tidies highlights and the selection.</summary>
        internal static void Tick(CasePanelController cp)
        {
            // Uses unscaled time, so the 0.25-second throttle keeps running while the game is
            // paused.
            if (!Enabled.Value || cp == null || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.25f;

            // Drop selections whose case element no longer exists there.
            for (int i = picked.Count - 1; i >= 0; i--)
                if (!StillThere(picked[i].Item1, picked[i].Item2, cp)) picked.RemoveAt(i);

            // Keep the highlight on exactly the selected pins.
            var pins = cp.spawnedPins;
            // Mark is called only when the wanted and actual visibility differ. For example, a
            // selected pin whose highlight is hidden is marked on, and an unselected pin with no
            // highlight is left alone.
            for (int i = 0; pins != null && i < pins.Count; i++)
            {
                var p = pins[i];
                if (p == null) continue;
                bool want = IndexOf(p.caseElement) >= 0;
                var rt = p.rect;
                var t = rt != null ? rt.Find(MarkName) : null;
                bool have = t != null && t.gameObject.activeSelf;
                if (want != have) Mark(p, want);
            }
        }

        /// <summary>
        /// An entry stays valid only while its case is still among the open cases and its element,
        /// compared by Pointer, is still in that case's elements.
        /// </summary>
        static bool StillThere(Case c, Case.CaseElement el, CasePanelController cp)
        {
            if (c == null || el == null) return false;
            bool caseOpen = false;
            var open = cp.activeCases;
            for (int i = 0; open != null && i < open.Count && !caseOpen; i++)
                caseOpen = open[i] != null && open[i].Pointer == c.Pointer;
            if (!caseOpen) return false;
            var els = c.caseElements;
            for (int i = 0; els != null && i < els.Count; i++)
                if (els[i] != null && els[i].Pointer == el.Pointer) return true;
            return false;
        }

        // ------------------------------------------------------------
        // Context menu entries
        // ------------------------------------------------------------
        static string CaseName(Case c)
        {
            string n = c?.name ?? "";
            // Null, empty and whitespace-only names all show as "untitled case".
            return string.IsNullOrWhiteSpace(n) ? "untitled case" : n;
        }

        static ContextMenuController.ContextMenuButtonSetup Button(string cmd, string text)
        {
            return new ContextMenuController.ContextMenuButtonSetup
            { commandString = Cmd + cmd, useText = true, overrideText = text };
        }

        [HarmonyPrefix][HarmonyPatch(typeof(ContextMenuController), "OpenMenu")]
        private static void Opening(ContextMenuController __instance)
        {
            try
            {
                // Buttons this class added on an earlier opening are removed first, scanning
                // backwards so RemoveAt doesn't skip entries. This keeps entries from piling up
                // when the same list is used again.
                var buttons = __instance.menuButtons;
                if (buttons == null) return;
                for (int i = buttons.Count - 1; i >= 0; i--)
                    if (buttons[i]?.commandString != null && buttons[i].commandString.StartsWith(Cmd))
                        buttons.RemoveAt(i);

                // Our entries are added only when the menu was opened on a pin that has a case
                // element.
                var pic = __instance.commandObject?.TryCast<PinnedItemController>();
                var cp = CasePanelController.Instance;
                if (pic == null || pic.caseElement == null || cp == null) return;

                // The label shows "Unselect" for a selected pin, otherwise the selection count
                // once anything is selected.
                buttons.Add(Button("toggle", IsSelected(pic) ? "Unselect" :
                    picked.Count == 0 ? "Select for moving" : $"Select for moving ({picked.Count} selected)"));
                if (picked.Count == 0) return;

                var list = cp.activeCases;
                int shown = 0;
                // At most 12 move buttons are added. A case gets one only if at least one selected
                // pin comes from another case.
                for (int i = 0; list != null && i < list.Count && shown < 12; i++)
                {
                    var c = list[i];
                    if (c == null) continue;
                    if (AnyNotIn(c))
                    {
                        bool isMain = cp.activeCase != null && cp.activeCase.Pointer == c.Pointer;
                        // The command carries the case's index in activeCases, for example
                        // "cbxsel_move2". Handle looks the case up again by that index when
                        // clicked. The active case is labelled "here".
                        buttons.Add(Button("move" + i, isMain
                            ? $"Move {picked.Count} selected here"
                            : $"Move {picked.Count} selected to: {CaseName(c)}"));
                        shown++;
                    }
                }
                buttons.Add(Button("clear", "Clear selection"));
            }
            catch (Exception ex) { Log("menu: " + ex.Message); }
        }

        static bool AnyNotIn(Case c)
        {
            // True if any entry has a null source case or a different one. Entries that are
            // already in c alone give false.
            foreach (var (cc, _) in picked)
                if (cc == null || cc.Pointer != c.Pointer) return true;
            return false;
        }

        [HarmonyPrefix][HarmonyPatch(typeof(ContextButtonController), "OnLeftClick")]
        private static bool Click(ContextButtonController __instance)
        {
            string cmd;
            // If reading the command throws, the click goes to the game unchanged.
            try { cmd = __instance?.setup?.commandString ?? ""; } catch { return true; }
            if (!cmd.StartsWith(Cmd) || __instance.cmc == null) return true;
            // Both this button click and the menu's OnCommand route our commands to Handle, so the
            // command runs whichever path the game takes.
            return Handle(__instance.cmc, cmd);
        }

        [HarmonyPrefix][HarmonyPatch(typeof(ContextMenuController), "OnCommand")]
        private static bool Command(ContextMenuController __instance, ContextButtonController button)
        {
            string cmd;
            try { cmd = button?.setup?.commandString ?? ""; } catch { return true; }
            if (!cmd.StartsWith(Cmd)) return true;
            return Handle(__instance, cmd);
        }

        private static bool Handle(ContextMenuController __instance, string cmd)
        {
            Log("command " + cmd);
            try
            {
                // The object the menu was opened on is commandObject.
                var pic = __instance.commandObject?.TryCast<PinnedItemController>();
                // The prefix is stripped, leaving "toggle", "clear" or "move" followed by an
                // index. A move with an unparsable or out-of-range index does nothing.
                string what = cmd.Substring(Cmd.Length);
                if (what == "toggle") Toggle(pic);
                else if (what == "clear") { Clear(); Log("selection cleared"); }
                else if (what.StartsWith("move") && int.TryParse(what.Substring(4), out int i))
                {
                    var list = CasePanelController.Instance?.activeCases;
                    if (list != null && i >= 0 && i < list.Count && list[i] != null) MoveTo(list[i]);
                }
            }
            catch (Exception ex) { Log("command: " + ex.Message); }
            // The menu is closed and false returned for every command with our prefix, even a
            // failed one, so the game never runs its own command handling for it.
            try { __instance.ForceClose(); } catch { }
            return false;
        }

        // ------------------------------------------------------------
        // Moving pins between cases
        //
        // A copy (position, colour and flags) is made on the target case
        // with PinToCasePanel, and only then is the original removed with
        // UnPinFromCasePanel.
        // ------------------------------------------------------------
        static void Paint(PinnedItemController pic, InterfaceControls.EvidenceColours c)
        {
            if (pic == null) return;
            try
            {
                // Colour values not listed leave the pin's current look unchanged.
                switch (c)
                {
                    case InterfaceControls.EvidenceColours.RED: pic.SetColourRed(); break;
                    case InterfaceControls.EvidenceColours.BLUE: pic.SetColourBlue(); break;
                    case InterfaceControls.EvidenceColours.YELLOW: pic.SetColourYellow(); break;
                    case InterfaceControls.EvidenceColours.GREEN: pic.SetColourGreen(); break;
                    case InterfaceControls.EvidenceColours.PURPLE: pic.SetColourPurple(); break;
                    case InterfaceControls.EvidenceColours.WHITE: pic.SetColourWhite(); break;
                    case InterfaceControls.EvidenceColours.BLACK: pic.SetColourBlack(); break;
                }
            }
            catch { }
        }

        internal static Evidence EvidenceOf(Case.CaseElement el)
        {
            // The pin's own controller is tried first. Otherwise the evidence is looked up by the
            // element's id in the game's evidence dictionary, and null is returned if neither
            // finds it.
            try { var e = el.pinnedController?.evidence; if (e != null) return e; } catch { }
            var dict = GameplayController.Instance?.evidenceDictionary;
            if (dict != null && el.id != null && dict.TryGetValue(el.id, out Evidence ev)) return ev;
            return null;
        }

        internal static void MoveTo(Case target)
        {
            var cp = CasePanelController.Instance;
            if (cp == null || target == null) return;
            int moved = 0, failed = 0;
            // Iterates over a copy of the selection. Entries with a null case or element, or
            // already in the target, are skipped without counting. For example, with three
            // selected, one already in the target and one without evidence, the result is moved 1
            // and failed 1.
            foreach (var (src, el) in picked.ToArray())
            {
                if (src == null || el == null) continue;
                if (src.Pointer == target.Pointer) continue;
                try
                {
                    Evidence ev = EvidenceOf(el);
                    if (ev == null) { failed++; continue; }

                    // Position, colour and flags are read before pinning, so they can be put on
                    // the new element afterwards.
                    Vector2 v = el.v;
                    InterfaceControls.EvidenceColours colour = el.color;
                    bool co = el.co, m = el.m;
                    // Two separate lists get the same keys: one is handed to PinToCasePanel and
                    // the other to UnPinFromCasePanel, so the two calls never share a list.
                    var dk = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>();
                    var dk2 = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>();
                    for (int i = 0; el.dk != null && i < el.dk.Count; i++)
                    { dk.Add(el.dk[i]); dk2.Add(el.dk[i]); }
                    // An element without data keys is pinned and unpinned with NAME alone.
                    if (dk.Count == 0) { dk.Add(Evidence.DataKey.NAME); dk2.Add(Evidence.DataKey.NAME); }

                    // The count before pinning shows later whether PinToCasePanel added a new
                    // element.
                    int before = target.caseElements?.Count ?? 0;
                    cp.PinToCasePanel(target, ev, dk, false, v, false);

                    Case.CaseElement made = null;
                    var tels = target.caseElements;
                    // Searches from the end for an element with the same id, so the most recently
                    // added match is used.
                    for (int i = (tels != null ? tels.Count : 0) - 1; tels != null && i >= 0; i--)
                        if (tels[i] != null && tels[i].id == el.id) { made = tels[i]; break; }
                    // If no element with that id turns up in the target, the original is left
                    // pinned and the pin counts as failed.
                    if (made == null) { failed++; continue; }

                    made.color = colour; made.co = co; made.m = m;
                    Paint(made.pinnedController, colour);
                    // The old position is restored only if the target gained an element. A match
                    // that was already in the target keeps its position.
                    if (tels.Count > before) made.v = v;

                    // The original is unpinned only after its copy exists in the target, so a
                    // failure earlier in this iteration leaves the pin where it was.
                    cp.UnPinFromCasePanel(src, ev, dk2, false, el);
                    moved++;
                }
                catch (Exception ex) { failed++; Log("move: " + ex.Message); }
            }
            // The selection is emptied after every move, including pins that failed or were
            // skipped.
            picked.Clear();
            // Each remaining step is wrapped on its own, so a failure in UpdatePinned or in
            // clearing highlights still lets the summary be logged.
            try { cp.UpdatePinned(); } catch { }
            try
            {
                var pins = cp.spawnedPins;
                for (int i = 0; pins != null && i < pins.Count; i++)
                    if (pins[i] != null) Mark(pins[i], false);
            }
            catch { }
            Log($"moved {moved} pins to '{CaseName(target)}'" + (failed > 0 ? $", {failed} could not be moved" : ""));
        }
    }
}
