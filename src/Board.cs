using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SoDCaseboardExpanded;

/// <summary>
///  Pins that were set outside the old edge.
///
///  When the board is enlarged, a pin placed, dragged or loaded past the old
///  edge is kept where it was put. Its position is written back into the case
///  element so that it is saved, and the strings drawn from it are redrawn.
/// </summary>
internal static class PinDrag
{
    internal static Vector2 Edge = new(2000f, 1500f);
    static readonly Dictionary<IntPtr, Vector2> outside = new();
    static readonly List<(PinnedItemController pic, Vector2 pos, float until)> loaded = new();

    /// <summary>Offset between the grabbed point and the pin's anchor.</summary>
    static Vector2 offset;
    static bool have;
    static IntPtr who;

    /// <summary>Camera of the last pointer event.</summary>
    internal static Camera Cam;
    static int moved;

    /// <summary>
    ///  Start: records the grabbed pin, where it is and whether it lies past
    ///  the old edge, and stops restoring it as a loaded pin.
    /// </summary>
    internal static void BeforeDown(DragCasePanel d)
    {
        grabbedOutside = false;
        Forget(d.itemController);
        var rt = d.panelRect ?? d.itemController?.rect;
        if (rt == null) return;
        grabbedRect = rt;
        grabbedAt = rt.anchoredPosition;
        grabbedOutside = Mathf.Abs(grabbedAt.x) > Edge.x + 0.5f ||
                         Mathf.Abs(grabbedAt.y) > Edge.y + 0.5f;
    }

    /// <summary>Start: where the pin is and where the grab point is, bound together.</summary>
    internal static void Begin(DragCasePanel d, Vector2 screen)
    {
        have = false;
        who = ((Il2CppSystem.Object)d).Pointer;
        if (!grabbedOutside || grabbedRect == null || Plugin.BoardScale.Value <= 1.001f) return;
        var rt = grabbedRect;
        if ((rt.anchoredPosition - grabbedAt).sqrMagnitude > 0.25f)
        {
            Plugin.L.LogInfo($"[BOARD] grabbed pin was pulled back to {rt.anchoredPosition}, put back at {grabbedAt}");
            rt.anchoredPosition = grabbedAt;
            RedrawStrings(rt);
        }
        var cont = d.pinnedContainer ?? rt.parent?.TryCast<RectTransform>();
        if (cont != null && Local(cont, screen, out var local))
        {
            offset = grabbedAt - local;
            have = true;
        }
    }

    /// <summary>The screen point in the local coordinates of the container.</summary>
    static bool Local(RectTransform cont, Vector2 screen, out Vector2 local)
    {
        local = Vector2.zero;
        Vector3 wp;
        if (Cam == null)
        {
            wp = new Vector3(screen.x, screen.y, cont.position.z);
        }
        else
        {
            var r = Cam.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
            var pl = new Plane(cont.forward, cont.position);
            if (!pl.Raycast(r, out var e)) return false;
            wp = r.GetPoint(e);
        }
        local = cont.InverseTransformPoint(wp);
        return true;
    }

    /// <summary>Writes where the pin is into the case file, so it is not put
    /// back when that case is opened again.</summary>
    static void Store(PinnedItemController pic, Vector2 pos)
    {
        try
        {
            if (pic != null) pic.caseElement.v = pos;
        }
        catch { }
    }

    static bool Past(Vector2 p) =>
        Mathf.Abs(p.x) > Edge.x + 0.5f || Mathf.Abs(p.y) > Edge.y + 0.5f;

    /// <summary>Puts a pin back where it was last kept past the old edge.</summary>
    internal static void Keep(PinnedItemController pic)
    {
        if (Plugin.BoardScale.Value <= 1.001f || pic == null || pic.rect == null) return;
        if (!outside.TryGetValue(pic.rect.Pointer, out var keep)) return;
        if ((pic.rect.anchoredPosition - keep).sqrMagnitude > 0.25f)
        {
            pic.rect.anchoredPosition = keep;
            RedrawStrings(pic.rect);
        }
        Store(pic, keep);
    }

    /// <summary>SetPostion() has run: a position past the old edge is kept.</summary>
    internal static void Placed(PinnedItemController pic, Vector2 newPos)
    {
        float scale = Plugin.BoardScale.Value;
        if (scale <= 1.001f || pic == null || pic.rect == null) return;
        if (!Past(newPos)) { outside.Remove(pic.rect.Pointer); return; }
        var lim = Edge * scale;
        var keep = new Vector2(Mathf.Clamp(newPos.x, -lim.x, lim.x),
                               Mathf.Clamp(newPos.y, -lim.y, lim.y));
        outside[pic.rect.Pointer] = keep;
        if ((pic.rect.anchoredPosition - keep).sqrMagnitude > 0.25f)
        {
            pic.rect.anchoredPosition = keep;
            RedrawStrings(pic.rect);
        }
        Store(pic, keep);
        if (placedLogs++ < 30) Plugin.L.LogInfo($"[BOARD] pin '{pic.name}' put back past the old edge at {keep}");
    }

    /// <summary>Remembers the position saved in the caseElement of a pin being
    /// loaded past the old edge, for 15 seconds.</summary>
    internal static void Loading(PinnedItemController pic, Case.CaseElement ce)
    {
        if (pic == null || ce == null || !Past(ce.v)) return;
        loaded.Add((pic, ce.v, Time.unscaledTime + 15f));
    }

    internal static void Forget(PinnedItemController pic)
    {
        if (pic == null) return;
        loaded.RemoveAll(x => x.pic == null || x.pic.Pointer == pic.Pointer);
    }

    /// <summary>Puts loaded pins back at the position saved in their caseElement
    /// until their time runs out.</summary>
    internal static void RestoreLoaded()
    {
        if (loaded.Count == 0) return;
        float scale = Plugin.BoardScale.Value;
        for (int i = loaded.Count - 1; i >= 0; i--)
        {
            var (pic, pos, until) = loaded[i];
            if (Time.unscaledTime > until) { loaded.RemoveAt(i); continue; }
            try
            {
                if (pic == null || pic.rect == null) { loaded.RemoveAt(i); continue; }
                if (scale <= 1.001f || pic.isDragging) continue;
                var lim = Edge * scale;
                var want = new Vector2(Mathf.Clamp(pos.x, -lim.x, lim.x),
                                       Mathf.Clamp(pos.y, -lim.y, lim.y));
                outside[pic.rect.Pointer] = want;
                Store(pic, want);
                if ((pic.rect.anchoredPosition - want).sqrMagnitude <= 0.25f) continue;
                pic.rect.anchoredPosition = want;
                RedrawStrings(pic.rect);
                if (placedLogs++ < 60) Plugin.L.LogInfo($"[BOARD] loaded pin '{pic.name}' put back past the old edge at {want}");
            }
            catch { loaded.RemoveAt(i); }
        }
    }

    /// <summary>
    ///  Drag: moves a pin that is past the old edge with the pointer.
    ///
    ///  OnDrag(), ForceDrag() and ForceDragController() all end here. Inside
    ///  the old edge the offset between pointer and anchor is only recorded;
    ///  past it the pin is set to pointer plus offset, clamped to the
    ///  enlarged edge.
    /// </summary>
    internal static void After(DragCasePanel d, Vector2 screen, bool isLocal)
    {
        float scale = Plugin.BoardScale.Value;
        if (scale <= 1.001f || d == null) return;
        var rt = d.panelRect ?? d.itemController?.rect;
        var cont = d.pinnedContainer ?? rt?.parent?.TryCast<RectTransform>();
        if (rt == null || cont == null) return;
        if (who != ((Il2CppSystem.Object)d).Pointer) { have = false; who = ((Il2CppSystem.Object)d).Pointer; }
        // ForceDragController() gets what it moved the pin to in the panel's own
        // coordinates. ForceDrag() and OnDrag() get the cursor.
        var local = screen;
        if (!isLocal && !Local(cont, screen, out local)) return;

        var cur = rt.anchoredPosition;
        if (Mathf.Abs(cur.x) < Edge.x - 0.5f && Mathf.Abs(cur.y) < Edge.y - 0.5f)
        {
            // the pin is inside the old edge and dragged normally; the offset
            // is taken from this movement.
            offset = cur - local;
            have = true;
            outside.Remove(rt.Pointer);
            return;
        }
        if (!have)
        {
            // No offset yet: take it from the last position kept past the edge.
            if (!outside.TryGetValue(rt.Pointer, out var cached)) return;
            offset = cached - local;
            have = true;
        }
        var p = local + offset;
        // Clamp to the enlarged edge.
        var lim = Edge * scale;
        p = new Vector2(Mathf.Clamp(p.x, -lim.x, lim.x), Mathf.Clamp(p.y, -lim.y, lim.y));
        if ((p - cur).sqrMagnitude < 0.25f) return;
        rt.anchoredPosition = p;
        if (Past(p)) outside[rt.Pointer] = p; else outside.Remove(rt.Pointer);
        Store(d.itemController, p);
        RedrawStrings(rt);
        if (moved++ % 60 == 0)
            Plugin.L.LogInfo($"[BOARD] pin past the old edge ({moved} steps): {cur} -> {p}");

    }

    /// <summary>What was grabbed at pointer down, where it was, and whether
    /// it lay past the old edge.</summary>
    static bool grabbedOutside;
    static Vector2 grabbedAt;
    static RectTransform grabbedRect;

    static int placedLogs;

    /// <summary>Redraws the strings drawn from this transform or its children.</summary>
    static void RedrawStrings(RectTransform rt)
    {
        try
        {
            foreach (var sc in UnityEngine.Object.FindObjectsOfType<StringController>())
            {
                if (sc == null) continue;
                bool hits =
                    (sc.fromRect != null && (sc.fromRect.Pointer == rt.Pointer || sc.fromRect.IsChildOf(rt))) ||
                    (sc.toRect != null && (sc.toRect.Pointer == rt.Pointer || sc.toRect.IsChildOf(rt)));
                if (hits) sc.UpdatePosition();
            }
        }
        catch { }
    }


}

/// <summary>
///  DragCasePanel.ForceDrag() and ForceDragController() move the pin without
///  going through OnDrag(), so PinDrag.After() is called from their
///  postfixes as well.
///
///  OnPointerDown() records the grabbed pin first, in a prefix.
/// </summary>
[HarmonyPatch]
static class PinDragPatches
{
    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.Setup))]
    [HarmonyPrefix]
    static void Setup(PinnedItemController __instance, Case.CaseElement newElement)
    {
        try { PinDrag.Loading(__instance, newElement); } catch { }
    }

    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.SetPostion))]
    [HarmonyPostfix]
    static void Placed(PinnedItemController __instance, Vector2 newPos)
    {
        try { PinDrag.Placed(__instance, newPos); } catch { }
    }

    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.OnEndDrag))]
    [HarmonyPostfix]
    static void EndDrag(PinnedItemController __instance) { try { PinDrag.Keep(__instance); } catch { } }

    [HarmonyPatch(typeof(PinnedItemController), nameof(PinnedItemController.OnMoveThis))]
    [HarmonyPostfix]
    static void Moved(PinnedItemController __instance) { try { PinDrag.Keep(__instance); } catch { } }

    [HarmonyPatch(typeof(DragCasePanel), nameof(DragCasePanel.OnPointerDown))]
    [HarmonyPrefix]
    static void BeforeDown(DragCasePanel __instance) { try { PinDrag.BeforeDown(__instance); } catch { } }

    [HarmonyPatch(typeof(DragCasePanel), nameof(DragCasePanel.OnPointerDown))]
    [HarmonyPostfix]
    static void Down(DragCasePanel __instance, PointerEventData data)
    {
        try
        {
            PinDrag.Cam = data.pressEventCamera;
            PinDrag.Begin(__instance, data.position);
        }
        catch { }
    }

    [HarmonyPatch(typeof(DragCasePanel), nameof(DragCasePanel.OnDrag))]
    [HarmonyPostfix]
    static void Drag(DragCasePanel __instance, PointerEventData data)
    {
        try
        {
            PinDrag.Cam = data.pressEventCamera;
            PinDrag.After(__instance, data.position, false);
        }
        catch { }
    }

    [HarmonyPatch(typeof(DragCasePanel), nameof(DragCasePanel.ForceDrag))]
    [HarmonyPostfix]
    static void Force(DragCasePanel __instance, Vector2 cursorPosition)
    {
        try { PinDrag.After(__instance, cursorPosition, false); }
        catch { }
    }

    [HarmonyPatch(typeof(DragCasePanel), nameof(DragCasePanel.ForceDragController))]
    [HarmonyPostfix]
    static void Pad(DragCasePanel __instance, Vector2 newLocalPosition)
    {
        try { PinDrag.After(__instance, newLocalPosition, true); }
        catch { }
    }
}
