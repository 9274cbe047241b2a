/*
 * A MonoBehaviour that scans every ZoomContent panel once a second, logs each panel the first time
 * it sees it, and enlarges the panel that passes the case-board test by the configured BoardScale,
 * once per panel instance. After enlarging the panel it moves left-anchored strings, grows the
 * background, and grows the cork board and pinned container while keeping their children in place.
 * The background's pre-growth half size is handed to PinDrag.Edge. Each frame it also calls
 * PinDrag.RestoreLoaded. When the drag probe is on, a Harmony postfix on OnEndDrag passes the
 * dropped pin to Dropped, and LateUpdate logs that pin's position at fixed delays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoDCaseboardExpanded
{
    // Looks for the case board's zoom panel once a second and makes it bigger the first time it is found.
    public class BoardSizer : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time of the next scan, which limits the scans to one per second.
        /// </summary>
        private float next;
        /// <summary>
        /// Il2Cpp object pointers of panels already logged, so each panel is logged only once.
        /// </summary>
        private readonly HashSet<IntPtr> logged = new HashSet<IntPtr>();
        /// <summary>
        /// Pointers of panels already enlarged; without this check a 2x scale would compound to 4x
        /// on the next scan.
        /// </summary>
        private readonly HashSet<IntPtr> scaled = new HashSet<IntPtr>();

        /// <summary>
        /// Il2CppInterop needs this pointer constructor for injected MonoBehaviour types.
        /// </summary>
        public BoardSizer(IntPtr ptr) : base(ptr) { }

        // Set by the drag probe: the pin that was dropped and the anchored position it had right after the drop
        internal static PinnedItemController dropped;
        internal static Vector2 droppedAt;
        private static float droppedTime;
        /// <summary>
        /// Index into the probe delays in LateUpdate.
        /// </summary>
        private static int step;

        internal static void Dropped(PinnedItemController p)
        {
            dropped = p;
            droppedTime = Time.unscaledTime;
            // A new drop restarts the probe schedule, even if the previous pin's probes had not
            // finished.
            step = 0;
            try
            {
                droppedAt = p.rect.anchoredPosition;
                var parts = new StringBuilder();
                foreach (var c in p.gameObject.GetComponents<Component>())
                    parts.Append(c.GetIl2CppType().Name).Append(' ');
                var parent = p.rect.parent?.TryCast<RectTransform>();
                Plugin.L.LogInfo($"[DRAG] dropped '{p.name}' at {p.rect.anchoredPosition} (local {p.rect.localPosition}), parent '{parent?.name}' size {(parent != null ? parent.rect.size.ToString() : "-")}; parts: {parts}");
            }
            catch (Exception e) { Plugin.L.LogInfo($"[DRAG] {e.Message}"); }
        }

        // log the dropped pin's position a few times after the drop, with how far it has moved since
        private void LateUpdate()
        {
            if (dropped == null) return;
            float age = Time.unscaledTime - droppedTime;
            float[] probes = { 0.05f, 0.3f, 1f, 3f };
            // Once the 3s probe has been logged, the pin is cleared so later frames return
            // immediately.
            if (step >= probes.Length) { dropped = null; return; }
            // At most one probe is logged per frame, so a late frame logs the earlier delay's
            // label first and catches up on later frames.
            if (age < probes[step]) return;
            try { Plugin.L.LogInfo($"[DRAG] +{probes[step]}s '{dropped.name}' at {dropped.rect.anchoredPosition}, moved {dropped.rect.anchoredPosition - droppedAt}"); }
            catch { dropped = null; return; }
            step++;
        }

        private void Update()
        {
            // Runs every frame, before the throttle, and its failures are swallowed so the board
            // scan still runs.
            try { PinDrag.RestoreLoaded(); }
            catch { }
            if (Time.unscaledTime < next)
                return;
            next = Time.unscaledTime + 1f;
            try
            {
                foreach (var z in UnityEngine.Object.FindObjectsOfType<ZoomContent>())
                {
                    if (z == null)
                        continue;
                    // A null axis becomes empty so the IndexOf call in IsBoard cannot throw.
                    string axis = z.zoomAxis ?? "";
                    if (logged.Add(z.Pointer))
                        Plugin.L.LogInfo($"[BOARD] zoom panel '{z.gameObject.name}' axis '{axis}', normal size {z.normalSize}, zoom limit {z.zoomLimit}, container {(z.containerRect != null ? z.containerRect.rect.size.ToString() : "none")}, window '{(z.window != null ? z.window.name : "")}'");
                    float scale = Plugin.BoardScale.Value;
                    // Scales at or barely above 1 count as off.
                    if (scale <= 1.001f || scaled.Contains(z.Pointer) || !IsBoard(z, axis))
                        continue;
                    // The panel is marked before the work is done, so if a later step throws, the
                    // panel is left partly grown and is not retried.
                    scaled.Add(z.Pointer);
                    z.normalSize *= scale;
                    if (z.containerRect != null) z.containerRect.sizeDelta *= scale;
                    // Only the x zoom limit is divided, e.g. at scale 2 an x limit of 2 becomes 1.
                    z.zoomLimit = new Vector2(z.zoomLimit.x / scale, z.zoomLimit.y);
                    Plugin.L.LogInfo($"[BOARD] case board made {scale}x: normal size {z.normalSize}, zoom limit {z.zoomLimit}");
                    // strings anchored to the left edge are shifted right by half the added width
                    var strings = z.transform.Find("Strings");
                    if (strings != null)
                    {
                        // normalSize is already scaled, so dividing by scale gives the original
                        // width. For example, a width of 2000 at 2x gives 4000 / 2 * 1 / 2 = 1000,
                        // which is half the added 2000.
                        float shift = z.normalSize.x / scale * (scale - 1) / 2;
                        for (int i = 0; i < strings.childCount; i++)
                        {
                            var sr = strings.GetChild(i).TryCast<RectTransform>();
                            // An anchorMin.x near 0 marks a string as tied to the left edge.
                            if (sr != null && sr.anchorMin.x < 0.01f) sr.anchoredPosition += new Vector2(shift, 0);
                        }
                        Plugin.L.LogInfo($"[BOARD] moved {strings.childCount} strings by {shift}");
                    }
                    var bg = z.transform.Find("BG")?.TryCast<RectTransform>();
                    if (bg != null)
                    {
                        // the pin drag gets half the background's size from before the growth
                        PinDrag.Edge = bg.rect.size / 2;
                        bg.sizeDelta *= scale;
                        var img = bg.GetComponent<Image>();
                        Plugin.L.LogInfo($"[BOARD] background now {bg.rect.size}, image type {(img != null ? img.type.ToString() : "none")}");
                    }
                    // grow the cork board and the pinned container too, unless they are the background or the board
                    // itself or already stretch with it
                    var cc = CasePanelController.Instance;
                    if (cc != null)
                    {
                        // The background and container are passed in so that Grow skips anything
                        // already grown.
                        Grow(cc.corkBoard, "cork board", scale, bg, z.containerRect);
                        Grow(cc.pinnedContainer, "pinned container", scale, bg, z.containerRect);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure ends the rest of this scan; the remaining panels are tried on the next
                // scan.
                Plugin.L.LogWarning($"[BOARD] {e.Message}");
            }
        }

        private static void Grow(RectTransform rt, string what, float s, RectTransform done, RectTransform board)
        {
            if (rt == null) { Plugin.L.LogInfo($"[BOARD] {what}: none"); return; }
            // An element counts as stretching when its anchors span more than half the parent on
            // either axis, e.g. anchors 0 to 1 on x.
            bool stretches = rt.anchorMax.x - rt.anchorMin.x > .5f || rt.anchorMax.y - rt.anchorMin.y > .5f;
            string meta = $"'{rt.name}' size {rt.rect.size}, anchors {rt.anchorMin}-{rt.anchorMax}, pivot {rt.pivot}";
            if (done != null && rt.Pointer == done.Pointer) { Plugin.L.LogInfo($"[BOARD] {what} is the background, already grown: {meta}"); return; }
            if (board != null && (rt.Pointer == board.Pointer || rt.gameObject.name == "ContentContainer")) { Plugin.L.LogInfo($"[BOARD] {what} is the board itself, already grown: {meta}"); return; }
            if (stretches) { Plugin.L.LogInfo($"[BOARD] {what} stretches with the board: {meta}"); return; }
            var before = rt.rect.size;
            rt.sizeDelta *= s;
            // The growth is measured from the actual rect rather than derived from s.
            var diff = rt.rect.size - before;
            int moved = 0;
            for (int i = 0; i < rt.childCount; i++)
            {
                var child = rt.GetChild(i).TryCast<RectTransform>();
                if (child == null) continue;
                // parent local position is (anchorPos - pivot)*size: keeping it fixed means that offset stays too
                var d = (child.anchorMin + child.anchorMax) / 2 - rt.pivot;
                var shift = new Vector2(d.x * diff.x, d.y * diff.y);
                // Shifts under 0.1 pixels are skipped and not counted.
                if (shift.sqrMagnitude < .01f) continue;
                // Example: a child anchored at (1, 0.5) under pivot (0.5, 0.5) has d = (0.5, 0). A
                // width growth of 1000 moves its anchor point 500 to the right, so subtracting 500
                // from its anchoredPosition keeps the child where it was.
                child.anchoredPosition -= shift;
                moved++;
            }
            Plugin.L.LogInfo($"[BOARD] {what} grown: {meta} -> {rt.rect.size}, {moved} children kept in place");
        }

        // log the board's hierarchy a few levels deep
        private static void Tree(Transform t, int depth)
        {
            // Logs at most four levels below the root and at most 40 children per level.
            if (depth > 3) return;
            for (int i = 0; i < t.childCount && i < 40; i++)
            {
                var c = t.GetChild(i);
                var r = c.TryCast<RectTransform>();
                var g = c.GetComponent<Graphic>();
                Plugin.L.LogInfo($"[BOARD] tree {new string(' ', depth*2)}'{c.name}' size {r?.rect.size.ToString() ?? "-"}, anchors {(r != null ? r.anchorMin + "-" + r.anchorMax : "-")}, graphic {(g != null ? g.GetIl2CppType().Name : "none")}, active {c.gameObject.activeSelf}");
                // Does not descend into pins or cloned objects.
                if (!c.name.StartsWith("Pin") && !c.name.Contains("Clone")) Tree(c, depth + 1);
            }
        }

        private static bool IsBoard(ZoomContent z, string axis)
        {
            // The case-insensitive axis match and the exact GameObject name must both hold.
            return axis.IndexOf("CaseBoard", StringComparison.OrdinalIgnoreCase) >= 0
                && z.gameObject.name == "ContentContainer";
        }
    }

    // after the game's OnEndDrag, hands the dropped pin to the probe when it is enabled
    [HarmonyPatch(typeof(PinnedItemController), "OnEndDrag")]
    internal static class DragProbePatch
    {
        private static void Postfix(PinnedItemController __instance)
        {
            // The probe only runs while its config entry is enabled.
            if (Plugin.DragProbe.Value) BoardSizer.Dropped(__instance);
        }
    }
}
