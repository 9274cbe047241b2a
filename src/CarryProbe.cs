/*
 * Hooks a fixed list of drag and pin methods on the caseboard panel and item types with a Harmony
 * prefix and postfix, and writes one indented line per call to a log file. The prefix saves the
 * component's position into Harmony's per-call state and raises a shared nesting depth. The
 * postfix lowers the depth and reports the new position, the distance moved and, for the clamp
 * methods, the returned vector. A pointer-down or auto-pin at depth zero opens a new section and
 * resets the millisecond clock.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SoDCaseboardExpanded;

/// <summary>
/// Traces the calls that move a caseboard item while it is picked up and
/// carried.
///
/// Caseboard-carry-finds.log, written when Plugin.DragProbe is on. Lines are
/// buffered and appended to the file every two seconds or every 16000
/// characters. It stops by itself at 12000 lines, and goes quiet when the
/// setting is off.
///
/// One entry per call, and inside it every nested call indented beneath it
/// and the component's position at the time. On return each entry shows where
/// the component is now, how far it moved and, for the clamps, what they
/// returned.
///</summary>
internal static class CarryProbe
{
    private static int lines;
    /// <summary>
    /// Nesting level of hooked calls now running, used for the indent; raised in Pre and lowered in
    /// Done.
    /// </summary>
    private static int depth;
    /// <summary>
    /// Time of the last section start; every line shows its offset from it in milliseconds.
    /// </summary>
    private static float start;
    private static string file = "";
    private static float flushedAt;
    private static readonly StringBuilder buf = new();

    /// <summary>
    /// Ret marks the methods that return a Vector2, which get PostV so the result is logged.
    /// </summary>
    private static readonly (Type T, string M, bool Ret)[] Targets =
    {
        (typeof(DragCasePanel), "OnPointerDown", false),
        (typeof(DragCasePanel), "OnDrag", false),
        (typeof(DragCasePanel), "ForceDrag", false),
        (typeof(DragCasePanel), "ForceDragController", false),
        (typeof(DragCasePanel), "ClampCursor", true),
        (typeof(DragCasePanel), "SetPositionCursor", false),
        (typeof(DragCasePanel), "SetPositionDirect", false),
        (typeof(DragCasePanel), "ClampToCorkboard", true),
        (typeof(DragCasePanel), "RadiusClamp", true),
        (typeof(PinnedItemController), "AutoPinPostion", false),
        (typeof(PinnedItemController), "SetPostion", false),
        (typeof(PinnedItemController), "ForceDrag", false),
        (typeof(PinnedItemController), "OnPointerDown", false),
        (typeof(PinnedItemController), "OnPointerUp", false),
        (typeof(PinnedItemController), "OnEndDrag", false),
        (typeof(PinnedItemController), "ForcePointerUp", false),
        (typeof(PinnedItemController), "ForceCancelDrag", false),
    };

    internal static void Install(Harmony h)
    {
        file = Path.Combine(Paths.BepInExRootPath, "caseboard-carry-finds.log");
        var ok = 0;
        // Prefix first and postfix last, so the recorded movement includes whatever other patches
        // on the same method do.
        var pre = new HarmonyMethod(typeof(CarryProbe), nameof(Pre)) { priority = Priority.First };
        var post = new HarmonyMethod(typeof(CarryProbe), nameof(Post)) { priority = Priority.Last };
        var postRet = new HarmonyMethod(typeof(CarryProbe), nameof(PostV)) { priority = Priority.Last };
        foreach (var (t, m, ret) in Targets)
        {
            try
            {
                var orig = AccessTools.Method(t, m);
                // A method missing from the game type is skipped with a warning, so the rest still
                // get hooked.
                if (orig == null) { Plugin.L.LogWarning($"[CARRY] {t.Name}.{m} not found"); continue; }
                h.Patch(orig, prefix: pre, postfix: ret ? postRet : post);
                ok++;
            }
            catch (Exception e) { Plugin.L.LogWarning($"[CARRY] {t.Name}.{m}: {e.Message}"); }
        }
        Write($"=== Caseboard Expanded {Plugin.VER} carry probe, {ok} of {Targets.Length} hooks, {DateTime.Now:yyyy-MM-dd HH:mm} ===");
        Plugin.L.LogInfo($"[CARRY] probe on, {ok} of {Targets.Length} hooks, writing to caseboard-carry-finds.log");
    }

    private static void Write(string s)
    {
        // Lines are counted before the check, so at most 12001 lines reach the buffer and later
        // calls are dropped.
        if (lines++ > 12000) return;
        pending.Append(s).Append('\n');
        if (pending.Length > 16000 || Time.unscaledTime - flushedAt > 2f) Flush();
    }

    internal static void Flush()
    {
        // The timer restarts even when nothing is pending, so the next flush comes two seconds
        // later.
        flushedAt = Time.unscaledTime;
        if (pending.Length == 0) return;
        // A failed append is ignored and the buffer is still cleared, so those lines are dropped.
        try { File.AppendAllText(file, pending.ToString()); } catch { }
        pending.Clear();
    }
    private static readonly StringBuilder pending = new();

    private static RectTransform? Rect(object? o)
    {
        try
        {
            return o switch
            {
                DragCasePanel d => d.panelRect ?? d.itemController?.rect,
                PinnedItemController p => p.rect,
                _ => null,
            };
        }
        catch { return null; }
    }

    private static string Name(object? o)
    {
        try
        {
            return o switch
            {
                DragCasePanel d => "D:" + (d.itemController != null ? d.itemController.name : d.name),
                PinnedItemController p => "P:" + p.name,
                _ => "?",
            };
        }
        catch { return "?"; }
    }

    /// <summary>
    /// Rounds to whole units, so (12.4, -3.6) becomes "(12,-4)".
    /// </summary>
    private static string V(Vector2 v) => $"({v.x:0},{v.y:0})";

    private static string Args(object?[]? a)
    {
        if (a == null || a.Length == 0) return "";
        var s = new StringBuilder();
        foreach (var x in a)
        {
            if (s.Length > 0) s.Append(", ");
            s.Append(x switch
            {
                Vector2 v => V(v),
                Vector3 v => V(v),
                float f => f.ToString("0.##"),
                PointerEventData p => $"ptr {V(p.position)} delta {V(p.delta)}",
                null => "null",
                _ => x.GetType().Name,
            });
        }
        return s.ToString();
    }

    private static string Board()
    {
        try
        {
            var b = BoardSizer.Board;
            if (b == null) return "";
            // Appends the board zoom and the container's scroll position to a return line; any
            // failure gives an empty suffix.
            return $" | zoom {b.zoom:0.###} view {(b.containerRect != null ? V(b.containerRect.anchoredPosition) : "-")}";
        }
        catch { return ""; }
    }

    private static void Pre(object __instance, object?[]? __args, MethodBase __originalMethod, out Vector2 __state)
    {
        // The state has to be set before the early return, since it is an out value.
        __state = Vector2.zero;
        // With the probe off, depth is left alone; Done's clamp keeps it from going below zero.
        if (!Plugin.DragProbe.Value) return;
        try
        {
            var n = __originalMethod.Name;
            if (depth == 0 && (n == "OnPointerDown" || n == "AutoPinPostion"))
            {
                start = Time.unscaledTime;
                Write("--- " + n + " " + Name(__instance) + " ---");
            }
            var r = Rect(__instance);
            // Without a rect the logged start position stays (0,0).
            if (r != null) __state = r.anchoredPosition;
            buf.Clear();
            // Two spaces per nesting level, so a call at depth 2 is indented by four.
            buf.Append($"f{Time.frameCount} +{(Time.unscaledTime - start) * 1000f:0}ms ").Append(' ', depth * 2)
               .Append(n + "(" + Args(__args) + ") " + Name(__instance) + " at " + V(__state));
            Write(buf.ToString());
        }
        catch { }
        // Raised outside the try so a logging failure cannot leave the depth out of step with
        // Done.
        depth++;
    }

    private static void Done(object inst, MethodBase orig, Vector2 before, string result)
    {
        // Lowered before the setting is checked, so turning the probe off mid-call still balances
        // the Pre that ran.
        depth = Math.Max(0, depth - 1);
        if (!Plugin.DragProbe.Value) return;
        try
        {
            var r = Rect(inst);
            var now = r != null ? r.anchoredPosition : Vector2.zero;
            // For a start of (100,50) and a position of (130,90) this logs moved (30,40) (50).
            var d = now - before;
            Write($"f{Time.frameCount} +{(Time.unscaledTime - start) * 1000f:0}ms " + new string(' ', depth * 2)
                  + $"  <- {orig.Name}{result} now {V(now)} moved {V(d)} ({d.magnitude:0}){Board()}");
        }
        catch { }
    }

    /// <summary>
    /// Used for the void targets; an empty result suffix.
    /// </summary>
    private static void Post(object __instance, MethodBase __originalMethod, Vector2 __state) =>
        Done(__instance, __originalMethod, __state, "");

    /// <summary>
    /// Used for the clamp targets, whose Vector2 return is passed in as __result.
    /// </summary>
    private static void PostV(object __instance, MethodBase __originalMethod, Vector2 __state, Vector2 __result) =>
        Done(__instance, __originalMethod, __state, " returned " + V(__result));
}
