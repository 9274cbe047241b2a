/*
 * Routes dragging on the case board through PinDrag and, when the board is scaled above 1, takes
 * over the game's cursor placement of the carried panel. Pointer and pad hooks pass positions to
 * PinDrag. The SetPositionCursor prefix records a per-pointer grip in the shared grips dictionary,
 * clamps the pointer so every recent grip stays within the board's half-size, and places the panel
 * itself. Drop hooks run Settle first, realigning recent cards to the last clamped pointer, then
 * the PinDrag drop calls. EdgePan reads what the cursor prefix armed and scrolls the board each
 * Tick, and ZoomWatch collects every ZoomContent as it wakes.
 */
using HarmonyLib;
using UnityEngine;

namespace SoDCaseboardExpanded;

[HarmonyPatch]
internal static class PinDragPatches
{
    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.Setup))]
    [HarmonyPrefix]
    private static void Setup(PinnedItemController __instance, Case.CaseElement newElement)
    {
        // Every hook swallows its own exceptions, so a failure here never stops the game's method;
        // void prefixes always let the original run.
        try { PinDrag.Loading(__instance, newElement); } catch { }
    }

    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.SetPostion))]
    [HarmonyPostfix]
    private static void Placed(PinnedItemController __instance, Vector2 newPos)
    {
        try { PinDrag.Placed(__instance, newPos); } catch { }
    }

    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.OnEndDrag))]
    [HarmonyPostfix]
    private static void EndDrag(PinnedItemController __instance)
    {
        // Settle runs before the PinDrag calls, so they see cards already realigned to the last
        // clamped pointer position.
        try { Settle(); PinDrag.Keep(__instance); PinDrag.Watch(__instance); PinDrag.StoreSelected(__instance); } catch { }
    }

    // A pad drop comes through ForcePointerUp, not OnEndDrag.
    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.ForcePointerUp))]
    [HarmonyPostfix]
    private static void PadDrop(PinnedItemController __instance)
    {
        // Same drop sequence as EndDrag, plus a Dropped report when DragProbe is enabled.
        try { Settle(); PinDrag.Keep(__instance); PinDrag.Watch(__instance); PinDrag.StoreSelected(__instance); if (Plugin.DragProbe.Value) BoardSizer.Dropped(__instance); } catch { }
    }

    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.OnMoveThis))]
    [HarmonyPostfix]
    private static void Moved(PinnedItemController __instance)
    {
        try { PinDrag.Keep(__instance); } catch { }
    }

    [HarmonyPatch(typeof(DragCasePanel), nameof(DragCasePanel.OnPointerDown))]
    [HarmonyPrefix]
    private static void BeforeDown(DragCasePanel __instance)
    {
        try { PinDrag.BeforeDown(__instance); } catch { }
    }

    [HarmonyPatch(typeof(DragCasePanel), nameof(DragCasePanel.OnPointerDown))]
    [HarmonyPostfix]
    private static void Down(DragCasePanel __instance, UnityEngine.EventSystems.PointerEventData data)
    {
        // The press camera is stored before Begin so PinDrag has the camera for this press.
        try { PinDrag.Cam = data.pressEventCamera; PinDrag.Begin(__instance, data.position); } catch { }
    }

    [HarmonyPatch(typeof(DragCasePanel), nameof(DragCasePanel.OnDrag))]
    [HarmonyPostfix]
    private static void Drag(DragCasePanel __instance, UnityEngine.EventSystems.PointerEventData data)
    {
        try { PinDrag.Cam = data.pressEventCamera; PinDrag.After(__instance, data.position); } catch { }
    }

    [HarmonyPatch(typeof(DragCasePanel), nameof(DragCasePanel.ForceDrag))]
    [HarmonyPostfix]
    private static void Force(DragCasePanel __instance, Vector2 cursorPosition)
    {
        try { PinDrag.After(__instance, cursorPosition); } catch { }
    }

    // Places the carried panel under the pointer itself when the board is enlarged,
    // keeping each dragged card's grip and the whole group inside the board.
    [HarmonyPatch(typeof(DragCasePanel), nameof(DragCasePanel.SetPositionCursor))]
    [HarmonyPrefix]
    private static bool Cursor(DragCasePanel __instance, Vector2 pointerPosition)
    {
        try
        {
            // The 1.001 limit absorbs float error, so a scale of exactly 1.0 leaves placement to
            // the game.
            if (Plugin.BoardScale.Value <= 1.001f) return true;

            Vector2 offset = __instance.pointerOffset;
            RectTransform rt = __instance.panelRect ?? __instance.itemController?.rect;
            // True when either coordinate's absolute value is within 2 units of PinDrag.Edge; with
            // Edge.x 1000, x = -999 gives 1 < 2.
            bool entering = rt != null && (Mathf.Abs(Mathf.Abs(rt.anchoredPosition.x) - PinDrag.Edge.x) < 2f
                                           || Mathf.Abs(Mathf.Abs(rt.anchoredPosition.y) - PinDrag.Edge.y) < 2f);
            var pic = __instance.itemController;
            var sel = InterfaceController.Instance != null ? InterfaceController.Instance.selectedPinned : null;
            bool grabbingTheWholeGroup = sel is not null && sel.Count > 1;
            // A single new pin held far from the pointer at the board edge is hung just below it.
            if (!grabbingTheWholeGroup && entering && offset.sqrMagnitude > 250000f && pic != null && !pic.isSelected && PinDrag.TakeNew(pic))
            {
                __instance.pointerOffset = new Vector2(0f, 80f);
                if (gapLogs++ < 20) Plugin.L.LogInfo($"[BOARD] carried pin '{(__instance.itemController != null ? __instance.itemController.name : "?")}' hung {offset} from the pointer, now {__instance.pointerOffset}");
            }

            RectTransform board = __instance.pinnedContainer;
            if (board == null) return true;

            if (!PinDrag.Local(board, pointerPosition, out Vector2 local))
                return true;

            if (rt != null)
            {
                var now = Time.unscaledTime;
                // A grip older than 0.3 s is taken afresh.
                if (!grips.TryGetValue(__instance.Pointer, out var grabbed) || now - grabbed.at > 0.3f)
                {
                    // fromNotebook is true only when the branch above replaced pointerOffset, and
                    // then that offset is used; otherwise the grip is pointer minus panel
                    // position, e.g. local (300,200) and anchored (250,120) give (50,80).
                    bool fromNotebook = offset != __instance.pointerOffset;
                    grabbed.off = fromNotebook ? __instance.pointerOffset : local - rt.anchoredPosition;
                    if (gripLogs++ < 10) Plugin.L.LogInfo($"[BOARD] drag grip for '{(pic != null ? pic.name : "?")}': {grabbed.off} (the game had {offset})");
                }
                // Refreshed on every step, so a continuous drag never lets its grip go stale.
                grabbed.at = now;
                grabbed.rt = rt; grabbed.pic = pic;
                grips[__instance.Pointer] = grabbed;

                // Clamp the pointer so that every recently moved grip stays inside the board.
                Vector2 hlf = PinDrag.Max(Mathf.Max(1f, Plugin.BoardScale.Value));
                // The bounds intersect every live grip's allowed range. With hlf.x 2000 and grips
                // 50 and -30: lo = -1950, hi = 1970, so pointer x 2500 becomes 1970 and the cards
                // land at 1920 and 2000, both within ±2000.
                float lo = float.MinValue, hi = float.MaxValue, bo = float.MinValue, to = float.MaxValue;
                foreach (var g in grips)
                {
                    if (now - g.Value.at > 0.3f) continue;
                    Vector2 o = g.Value.off;
                    lo = Mathf.Max(lo, -hlf.x + o.x); hi = Mathf.Min(hi, hlf.x + o.x);
                    bo = Mathf.Max(bo, -hlf.y + o.y); to = Mathf.Min(to, hlf.y + o.y);
                }
                // If the grips spread wider than the board, the range is empty and that axis is
                // left unclamped.
                if (lo <= hi) local.x = Mathf.Clamp(local.x, lo, hi);
                if (bo <= to) local.y = Mathf.Clamp(local.y, bo, to);

                // Remember where this carried card should land, and arm the edge pan.
                lastLocal = local; lastAt = now;
                // EdgePan reads these on its next Tick.
                EdgePan.Carried = __instance; EdgePan.Screen = pointerPosition; EdgePan.At = now;

                // The grip is written back so the game's pointerOffset agrees with where the panel
                // is placed; returning false skips the original.
                __instance.pointerOffset = grabbed.off;
                __instance.SetPositionDirect(local - grabbed.off);
                return false;
            }

            // With no panel rect, the game handles a pointer still inside the container.
            if (board.rect.Contains(local))
                return true;

            // The header was about to leave the old boundary; follow the pointer instead.
            __instance.SetPositionDirect(local - __instance.pointerOffset);
            if (cursorLogs++ < 20)
                Plugin.L.LogInfo($"[BOARD] carried new pin follows the pointer past the old edge at {local}, board part {board.rect}");
            return false;
        }
        catch
        {
            return true;
        }
    }

    // Settle: shortly after a drag step, put every recently moved card back at its grip
    // offset from the last pointer position.
    private static void Settle()
    {
        float now = Time.unscaledTime;
        // Only acts within 0.5 s of the last cursor step; resetting lastAt to -1 below makes a
        // second drop hook in the same drop return here.
        if (now - lastAt > 0.5f) return;
        int repaired = 0;
        foreach (var g in grips)
        {
            var grip = g.Value;
            // Entries are only overwritten, never removed, so old ones stay in the dictionary and
            // are skipped by age.
            if (now - grip.at > 0.5f || grip.rt == null) continue;
            Vector2 want = lastLocal - grip.off;
            // 0.25 is 0.5 units squared; smaller differences are left alone.
            if ((grip.rt.anchoredPosition - want).sqrMagnitude > 0.25f)
            {
                grip.rt.anchoredPosition = want;
                repaired++;
            }
        }
        lastAt = -1f;
        if (repaired > 0 && gripLogs++ < 40) Plugin.L.LogInfo($"[BOARD] drop: {repaired} card(s) put back in line with the group");
    }

    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.AutoPinPostion))]
    [HarmonyPostfix]
    private static void AutoPin(PinnedItemController __instance)
    {
        try { PinDrag.AutoPinned(__instance); } catch { }
    }

    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.ForceDrag))]
    [HarmonyPrefix]
    private static void BeforeStep()
    {
        // Runs before every pin ForceDrag step.
        try { PinDrag.Guard(); } catch { }
    }

    [HarmonyPatch(typeof(DragCasePanel), nameof(DragCasePanel.SetPositionDirect))]
    [HarmonyPostfix]
    private static void Direct(DragCasePanel __instance, object[]? __args)
    {
        try
        {
            // The first argument is read from __args and only used when it is a Vector2.
            if (__args == null || __args.Length == 0 || __args[0] is not Vector2 p)
                return;
            PinDrag.Direct(__instance, p);
        }
        catch { }
    }

    // The pad's step is scaled by the configured speed and by the zoom-out amount.
    [HarmonyPatch(typeof(DragCasePanel), nameof(DragCasePanel.ForceDragController))]
    [HarmonyPrefix]
    private static void PadSpeed(DragCasePanel __instance, ref Vector2 newLocalPosition)
    {
        try
        {
            float speed = Plugin.PadMoveSpeed.Value;
            try
            {
                var v = BoardSizer.Board;
                // Zooming out raises speed: speed 2 at zoom 0.25 gives 2 × 4 = 8, and zoom 0.1 is
                // capped at ×6.
                if (v != null && v.zoom > 0.01f) speed *= Mathf.Clamp(1f / v.zoom, 1f, 6f);
            }
            catch { }
            if (speed <= 1.001f) return;
            RectTransform rt = __instance.panelRect ?? __instance.itemController?.rect;
            if (rt == null) return;
            Vector2 d = newLocalPosition - rt.anchoredPosition;
            // Steps shorter than 0.01 units and jumps over 60 units pass unchanged; otherwise the
            // step from the current position is multiplied, so (5,0) at speed 8 becomes (40,0).
            if (d.sqrMagnitude < 0.0001f || d.magnitude > 60f) return;
            newLocalPosition = rt.anchoredPosition + d * speed;
        }
        catch { }
    }

    [HarmonyPatch(typeof(DragCasePanel), nameof(DragCasePanel.ForceDragController))]
    [HarmonyPostfix]
    private static void Pad(DragCasePanel __instance, Vector2 newLocalPosition)
    {
        try
        {
            // The position given to PinDrag is the one already scaled by PadSpeed.
            PinDrag.After(__instance, newLocalPosition, isLocal: true);
        }
        catch { }
    }

    private static int cursorLogs, gapLogs;

    // Where the grabbed card is held relative to the pointer, per dragged panel.
    private struct Grip
    {
        public Vector2 off;
        public float at;
        public RectTransform rt;
        public PinnedItemController pic;
    }
    private static int gripLogs;
    /// <summary>
    /// Shared by Cursor, which writes it, and Settle, which realigns from it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<System.IntPtr, Grip> grips = new();

    // The pointer's last clamped board position, and when it was taken.
    private static Vector2 lastLocal;
    /// <summary>
    /// Starting at -1 makes Settle return until the first cursor step.
    /// </summary>
    private static float lastAt = -1f;
}

[HarmonyPatch(typeof(ZoomContent), nameof(ZoomContent.Awake))]
internal static class ZoomWatch
{
    private static void Postfix(ZoomContent __instance)
    {
        // Every ZoomContent that runs Awake is appended to All.
        try { ZoomWatch.All.Add(__instance); } catch { }
    }

    internal static readonly System.Collections.Generic.List<ZoomContent> All = new();
}

internal static class EdgePan
{
    /// <summary>
    /// Carried, Screen and At are set by each cursor step of the Cursor prefix.
    /// </summary>
    internal static DragCasePanel Carried;
    internal static Vector2 Screen;
    internal static float At;
    private static int logs;

    internal static void Tick()
    {
        var carried = Carried;
        if (carried == null || Plugin.BoardScale.Value <= 1.001f)
            return;
        var ic = carried.itemController;
        // Disarms once the item stops dragging or 5 s pass without a cursor step.
        if (ic == null || !ic.isDragging || Time.unscaledTime - At > 5f) { Carried = null; return; }

        var zoom = BoardSizer.Board;
        var content = zoom != null && zoom.scroll != null ? zoom.scroll.content : null;
        if (content == null) return;

        // A band inside the window, fast enough to be usable at any sensitivity.
        float band = 40f, speed = 1400f;
        float sw = UnityEngine.Screen.width, sh = UnityEngine.Screen.height;
        // Each axis is -1 or +1 within 40 px of a screen edge; on a 1920-wide screen, x 1900 >
        // 1880 gives dx 1.
        float dx = Screen.x < band ? -1f : Screen.x > sw - band ? 1f : 0f;
        float dy = Screen.y < band ? -1f : Screen.y > sh - band ? 1f : 0f;
        if (dx == 0f && dy == 0f) return;

        Vector2 before = content.anchoredPosition;
        // The content moves against the edge direction at 1400 units per second, about 23 units
        // per frame at 60 fps.
        content.anchoredPosition = before - new Vector2(dx, dy) * speed * Time.unscaledDeltaTime;

        // Put the carried panel back under the pointer after the board moved.
        carried.SetPositionCursor(Screen, carried.pointerOffset);

        // Logs the first pan and then every 60th.
        if (logs++ % 60 == 0)
            Plugin.L.LogInfo($"[BOARD] edge pan ({logs}): pointer {Screen}, board moved {before} -> {content.anchoredPosition}");
    }
}
