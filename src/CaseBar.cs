/*
 * The case bar at the top of the case board. Keeper's Update runs Tick each frame in desktop mode:
 * it pins or unpins the open case on the pin key (Order.Pin), sorts every row of case buttons
 * (Order.Sort), keeps each button at least MinButtonWidth wide, and lets the mouse wheel scroll a
 * row that no longer fits in its bar. ShoulderPatch asks Shoulder which case the controller's
 * shoulder buttons move to, in the order the bar shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SoDCaseboardExpanded
{
    internal static class CaseBar
    {
        static int fails;
        /// <summary>
        /// The legacy Input's mouseScrollDelta, looked up once by reflection as Keys does.
        /// </summary>
        static PropertyInfo wheel;
        static bool looked;

        internal static void Tick(CasePanelController cp)
        {
            if (cp == null) return;
            Order.Pin(cp);
            var buttons = cp.spawnedCaseButtons;
            if (buttons == null) return;
            // A row is the parent of case buttons; each one is sorted and fitted on its own.
            var rows = new List<RectTransform>();
            for (int i = 0; i < buttons.Count; i++)
            {
                var row = buttons[i]?.transform.parent?.TryCast<RectTransform>();
                if (row != null && !rows.Exists(r => r.Pointer == row.Pointer)) rows.Add(row);
            }
            foreach (var row in rows)
            {
                Order.Sort(row, buttons);
                Fit(row);
            }
        }

        // Buttons never get narrower than MinButtonWidth. A row wider than its bar scrolls with
        // the wheel, from its first button at the bar's left edge to its last at the right edge.
        static void Fit(RectTransform row)
        {
            float min = Plugin.MinButtonWidth.Value, width = 0f;
            for (int i = 0; i < row.childCount; i++)
            {
                var b = row.GetChild(i).TryCast<RectTransform>();
                if (b == null || b.GetComponent<CaseButtonController>() == null) continue;
                if (b.rect.width < min) b.sizeDelta = new Vector2(b.sizeDelta.x + min - b.rect.width, b.sizeDelta.y);
                width += b.rect.width;
            }
            var bar = row.parent?.TryCast<RectTransform>();
            if (bar == null) return;
            float room = Mathf.Max(0f, width - bar.rect.width);
            float x = row.anchoredPosition.x;
            // Wheel up moves the row right, towards its first button; InvertTabScroll flips it.
            // One notch moves one narrowest button.
            float notches = Wheel();
            if (room > 0f && notches != 0f) x += (Plugin.InvertTabScroll.Value ? -notches : notches) * min;
            x = Mathf.Clamp(x, -room, 0f);
            if (x != row.anchoredPosition.x) row.anchoredPosition = new Vector2(x, row.anchoredPosition.y);
        }

        static float Wheel()
        {
            if (!looked)
            {
                looked = true;
                Type t = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule");
                wheel = t?.GetProperty("mouseScrollDelta");
                if (wheel == null) Plugin.L.LogWarning("[CASEBAR] mouse wheel not found, the case bar does not scroll");
            }
            return wheel != null ? ((Vector2)wheel.GetValue(null)).y : 0f;
        }

        // The next (right) or previous case in the bar's order, chosen as a click on its button
        // chooses it. Without an open case among at least two buttons the game decides.
        internal static bool Shoulder(CasePanelController cp, bool right)
        {
            var shown = new List<CaseButtonController>();
            for (int i = 0; cp.spawnedCaseButtons != null && i < cp.spawnedCaseButtons.Count; i++)
            {
                var b = cp.spawnedCaseButtons[i];
                if (b?.thisCase != null && b.transform.parent != null) shown.Add(b);
            }
            shown = shown.OrderBy(b => b.transform.parent.GetSiblingIndex()).ThenBy(b => b.transform.GetSiblingIndex()).ToList();
            int at = cp.activeCase == null ? -1 : shown.FindIndex(b => b.thisCase.Pointer == cp.activeCase.Pointer);
            if (shown.Count < 2 || at < 0) return true;
            shown[(at + (right ? 1 : shown.Count - 1)) % shown.Count].OnLeftClick();
            return false;
        }

        internal static void Fail(Exception e)
        {
            if (fails++ < 5) Plugin.L.LogWarning("[CASEBAR] " + e);
        }
    }
}
