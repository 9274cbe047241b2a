/*
 * Lays the pins of a case board out in a category grid and keeps one snapshot per board so the
 * move can be reverted. Board reads each pin's evidence, ranks it with Group, measures the largest
 * pin to size the cells, and saves the old positions in undo. It then places pins group by group
 * downward from the board's top-left pin. ThisBoard and AllBoards run Board and then Refresh, and
 * Undo replays the saved positions through Place before refreshing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SoDCaseboardExpanded;

/// <summary>
/// Tidies up pinned evidence.
///
///   * "Arrange" lays the pins out in a grid sorted by category: people, then
///     places, then times, then documents, then traces, then everything else.
///   * Arrange saves where everything was and "Undo" puts it back, which
///     makes it safe to try.
///
/// Grouping is by the evidence class, read off the pin itself, so there is no
/// list of evidence to maintain.
/// </summary>
public static class Arrange
{
    /// <summary>
    /// Caps logging at the first 100 messages; later calls still increment the counter but print
    /// nothing.
    /// </summary>
    private static int logs;
    private static void Log(string s) { if (logs++ < 100) Plugin.L.LogInfo($"[ARRANGE] {s}"); }

    /// <summary>Where each category sits on the board.</summary>
    private static int Group(Evidence ev)
    {
        if (ev == null) return 5;
        string name;
        // The native class name is preferred; if reading it throws, the managed type name is
        // matched instead.
        try { name = ev.GetIl2CppType().Name; }
        catch { name = ev.GetType().Name; }
        switch (name)
        {
            case "EvidenceCitizen":
            case "EvidenceWitness":
                return 0; // people

            case "EvidenceLocation":
            case "EvidenceBuilding":
                return 1; // places

            case "EvidenceTime":
            case "EvidenceDate":
                return 2; // times

            case "EvidenceFingerprint":
            case "EvidenceDNA":
            case "EvidenceBlood":
            case "EvidenceWound":
            case "EvidenceFootprint":
                return 4; // traces

            case "EvidenceReceipt":
            case "EvidenceKey":
            case "EvidenceMultiPage":
            case "EvidenceSalesNote":
            case "EvidenceStickyNote":
            case "EvidencePrintedVmail":
            case "EvidenceBirthdayCard":
            case "EvidenceSurveillance":
            case "EvidenceTelephoneCall":
                return 3; // documents
        }
        // Any class not listed falls through to here: evidence with a world object counts as a
        // document, and the rest, errors and null evidence included, go to group 5.
        try
        {
            if (ev.interactable != null) return 3; // an object in the world counts as a document
        }
        catch { }
        return 5;
    }

    /// <summary>
    /// Indexed by Group's return value, so this order must match 0 to 5.
    /// </summary>
    private static readonly string[] Groups = { "people", "places", "times", "documents", "traces", "other" };

    /// <summary>
    /// Keyed by the case's native pointer; arranging again overwrites the snapshot, so Undo only
    /// goes back one step.
    /// </summary>
    private static readonly Dictionary<nint, List<(Case.CaseElement el, Vector2 at)>> undo =
        new Dictionary<nint, List<(Case.CaseElement, Vector2)>>();

    /// <summary>Whether there is an arrangement to put back on this board.</summary>
    public static bool CanUndo(Case c) => c != null && undo.ContainsKey(c.Pointer);

    /// <summary>Tidies the board you have open.</summary>
    public static void ThisBoard()
    {
        var c = CasePanelController.Instance?.activeCase;
        if (c == null) return;
        Board(c);
        Refresh();
    }

    /// <summary>Tidies every board that is open.</summary>
    public static void AllBoards()
    {
        var all = CasePanelController.Instance?.activeCases;
        int n = 0;
        for (int i = 0; all != null && i < all.Count; i++)
            if (all[i] != null && Board(all[i])) n++;
        Refresh();
        Log($"arranged {n} boards");
    }

    /// <summary>Puts the current board back the way it was before arranging.</summary>
    public static void Undo()
    {
        var c = CasePanelController.Instance?.activeCase;
        // Without a snapshot nothing happens; a pin that fails to move is skipped so the rest
        // still return.
        if (c == null || !undo.TryGetValue(c.Pointer, out var was)) return;
        foreach (var (el, at) in was)
        {
            try { Place(el, at); } catch { }
        }
        // Each snapshot is used once, so CanUndo is false afterwards.
        undo.Remove(c.Pointer);
        Refresh();
        Log($"'{c.name}' put back as before ({was.Count} pins)");
    }

    private static void Place(Case.CaseElement el, Vector2 at)
    {
        // Both the stored position and the on-screen rect are set, so the data and the display
        // agree; a pin without a controller gets only the data.
        el.v = at;
        try
        {
            var ctrl = el.pinnedController;
            if (ctrl != null && ctrl.rect != null) ctrl.rect.anchoredPosition = at;
        }
        catch { }
    }

    private static void Refresh()
    {
        var cpc = CasePanelController.Instance;
        if (cpc == null) return;
        // Each update runs in its own try so a failure in one does not skip the other.
        try { cpc.UpdatePinned(); } catch { }
        try { cpc.UpdateStrings(); } catch { }
    }

    private static bool Board(Case c)
    {
        var all = c.caseElements;
        if (all == null || all.Count < 2) return false;

        var rows = new List<(Case.CaseElement el, int group, string title)>();
        // The leftmost x and topmost y become the grid origin, so the layout stays near where the
        // pins were.
        float minX = float.MaxValue, maxY = float.MinValue;
        float w = 0f, h = 0f;
        for (int i = 0; i < all.Count; i++)
        {
            var p = all[i];
            if (p == null) continue;
            var ev = PinSelect.EvidenceOf(p);
            string title = "";
            // Falls back to the pin's own name, then to "", so sorting never sees null.
            try { title = ev?.GetNameForDataKey(Evidence.DataKey.Name) ?? p.n ?? ""; }
            catch { title = p.n ?? ""; }
            rows.Add((p, Group(ev), title));
            minX = Mathf.Min(minX, p.v.x);
            maxY = Mathf.Max(maxY, p.v.y);
            try
            {
                var rt = p.pinnedController?.rect;
                if (rt != null)
                {
                    w = Mathf.Max(w, rt.rect.width);
                    h = Mathf.Max(h, rt.rect.height);
                }
            }
            catch { }
        }
        // Null pins are skipped, so fewer than two may remain.
        if (rows.Count < 2) return false;

        // A cell a little bigger than a pin, so nothing overlaps.
        float cw = (w > 10 ? w : 200f) + 60f;
        // A 180-wide pin gives 240-wide cells; if no size above 10 was measured, cells are 260 by
        // 330.
        float ch = (h > 10 ? h : 260f) + 70f;

        // About sqrt(1.6n) columns, kept between 4 and 10: 20 pins give ceil(5.66) = 6, and 3 pins
        // give 3, raised to 4.
        int cols = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(rows.Count * 1.6f)), 4, 10);

        // Remember where everything was, so Undo can put it back.
        undo[c.Pointer] = rows.Select(x => (x.el, x.el.v)).ToList();

        // Rows run downward, so y decreases from the top.
        float y = maxY;
        var counts = new List<string>();
        // Groups come in key order, people first; a category with no pins gets no block.
        foreach (var g in rows.GroupBy(x => x.group).OrderBy(g => g.Key))
        {
            var part = g.OrderBy(x => x.title, StringComparer.OrdinalIgnoreCase).ToList();
            int k = 0;
            foreach (var r in part)
            {
                // k % cols picks the column and k / cols the row within this group.
                Place(r.el, new Vector2(minX + (k % cols) * cw, y - (k / cols) * ch));
                k++;
            }
            // Drops by the group's rows, rounded up, plus a 0.35-cell gap: 7 pins in 4 columns
            // move y down by 2.35 cells.
            y -= (((k + cols - 1) / cols) * ch) + ch * 0.35f;
            counts.Add($"{Groups[g.Key]} {k}");
        }

        Log($"'{c.name}': {string.Join(", ", counts)} ({cols} per row)");
        return true;
    }
}
