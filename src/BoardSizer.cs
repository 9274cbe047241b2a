/*
 * Grows the case board's zoom panel once, when it first becomes active, then keeps the view's
 * centre on it and logs where dropped pins end up. Update checks the panels listed in
 * ZoomWatch.All once a second and picks the case board by its axis and name. It multiplies the
 * board's normal size and container, divides its horizontal zoom limit and shifts left-anchored
 * strings. It then grows the background, hands its old half-size to PinDrag, and grows the cork
 * board and the pins' container through Grow. The Board it sets is read each frame by PanLimit,
 * and Dropped starts a short schedule that LateUpdate works through.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using RT = UnityEngine.RectTransform;

namespace SoDCaseboardExpanded
{
    using P = Plugin;

    /// <summary>
    /// Makes the case board bigger, inside the game's zoom system.
    ///
    /// The board's zoom panel gets its normal size and container multiplied by the configured scale, and
    /// the horizontal zoom limit divided by it. The background, the cork board and the pins' container
    /// are grown to match, and the strings are moved along with the wider board.
    /// </summary>
    public class BoardSizer : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time of the next scan in Update, so the panel search runs at most once a
        /// second.
        /// </summary>
        float next;
        /// <summary>
        /// Native pointers of panels already described in the log, so each one is logged only once.
        /// </summary>
        readonly HashSet<IntPtr> logged = new HashSet<IntPtr>();
        /// <summary>
        /// Native pointers of panels already grown; without this the sizes would be multiplied
        /// again on every scan.
        /// </summary>
        readonly HashSet<IntPtr> scaled = new HashSet<IntPtr>();

        /// <summary>The ZoomContent that fits snugly to the pinboard, which is the board.</summary>
        internal static ZoomContent Board;

        /// <summary>The pin last dropped, and where it was, followed for a few seconds to log whether it moves.</summary>
        internal static PinnedItemController dropped;
        /// <summary>
        /// Anchored position captured at the drop; each later log reports the distance from it.
        /// </summary>
        internal static Vector2 droppedAt;
        /// <summary>
        /// Unscaled time of the drop, from which the schedule in LateUpdate is measured.
        /// </summary>
        static float droppedTime;
        /// <summary>
        /// Index into LateUpdate's time marks; Dropped resets it to zero, so a new drop restarts
        /// the schedule.
        /// </summary>
        static int step;
        /// <summary>
        /// Counts corrections so that only the first and every 120th one is logged.
        /// </summary>
        static int panLogs;

        /// <summary>
        /// Il2CppInterop wraps this injected component's native object through this native-pointer
        /// constructor.
        /// </summary>
        public BoardSizer(IntPtr ptr) : base(ptr)
        {
        }

        /// <summary>Keeps the view's centre on the enlarged board.</summary>
        static void PanLimit()
        {
            var z = Board;
            if (z == null || z.scroll == null || P.BoardScale.Value <= 1.001f || !z.gameObject.activeInHierarchy)
                return; // the playfield has not been enlarged, so the game's own limit is right

            var scroll = z.scroll;
            var content = scroll.content;
            var view = scroll.viewport != null ? scroll.viewport : scroll.GetComponent<RT>();
            if (content == null || view == null)
                return;

            if (scroll.movementType != ScrollRect.MovementType.Unrestricted)
            {
                // Logged once, the first frame unrestricted panning is turned on
                scroll.movementType = ScrollRect.MovementType.Unrestricted;
                P.L.LogInfo($"[BOARD] view may now pan past the board's edge; content '{content.name}', view '{view.name}'");
            }

            // Moves the viewport's centre from world space into the content's local space, so it
            // can be compared with the content's rect.
            Vector2 vc = content.InverseTransformPoint(view.TransformPoint(view.rect.center));
            Vector2 half = content.rect.size / 2;
            // For example, with vc (1200, 0) and half (1000, 800), c is (1000, 0).
            Vector2 c = new Vector2(Mathf.Clamp(vc.x, -half.x, half.x), Mathf.Clamp(vc.y, -half.y, half.y));
            if ((c - vc).sqrMagnitude < 0.01f)
                return; // the view's centre is already on the board
            // Shifts the content by the overshoot, here 200 local units, so the fixed view centre
            // lands on (1000, 0) in content space.
            content.position += content.TransformVector(vc - c);
            // Clearing the velocity stops the ScrollRect's inertia from carrying the view off the
            // board again on the next frame.
            scroll.velocity = Vector2.zero;

            if (panLogs++ % 120 == 0)
                P.L.LogInfo($"[BOARD] view centre held on the board: {vc} -> {c}");
        }

        /// <summary>
        /// Grows a part of the board by s and keeps its anchored children in place. The background, the
        /// board itself and anything stretched with the board are left alone.
        /// </summary>
        static void Grow(RT rt, string what, float s, RT done, RT board)
        {
            if (rt == null) { P.L.LogInfo($"[BOARD] {what}: none"); return; }

            // Anchored to more than one edge: such a thing's size follows the board already
            bool stretched = rt.anchorMax.x - rt.anchorMin.x > 0.5f || rt.anchorMax.y - rt.anchorMin.y > 0.5f;
            string info = $"'{rt.name}' size {rt.rect.size}, anchors {rt.anchorMin}-{rt.anchorMax}, pivot {rt.pivot}";
            // The background and the board's container were already multiplied in Update; growing
            // them here would multiply them a second time.
            if (done != null && rt.Pointer == done.Pointer) { P.L.LogInfo($"[BOARD] {what} is the background, already grown: {info}"); return; }
            if (board != null && (rt.Pointer == board.Pointer || rt.gameObject.name == "ContentContainer"))
                { P.L.LogInfo($"[BOARD] {what} is the board itself, already grown: {info}"); return; }

            if (stretched) { P.L.LogInfo($"[BOARD] {what} stretches with the board: {info}"); return; }

            Vector2 before = rt.rect.size;
            // Where the anchors meet at a point, sizeDelta is the rect's size, so the size becomes
            // s times as large.
            rt.sizeDelta *= s; // normalSize times s, so the enlarged board really fits
            // The change in size is carried through the anchor points, or every anchored child slides
            Vector2 d = rt.rect.size - before;
            int moved = 0;
            for (int i = 0; i < rt.childCount; i++)
            {
                var ch = rt.GetChild(i).TryCast<RT>();
                if (ch == null) continue;
                // Where the anchors are at the pivot the correction is zero and the child stays
                Vector2 anchored = (ch.anchorMin + ch.anchorMax) / 2 - rt.pivot;
                // With pivot (0.5, 0.5), a child anchored at (1, 1) and a growth d of (400, 200),
                // the fix is (200, 100), which is how far that corner moved out.
                var fix = new Vector2(anchored.x * d.x, anchored.y * d.y);
                if (fix.sqrMagnitude < 0.01f) continue;
                ch.anchoredPosition -= fix;
                moved++;
            }
            P.L.LogInfo($"[BOARD] {what} grown: {info} -> {rt.rect.size}, {moved} children kept in place");
        }

        /// <summary>What things under a transform are called, how big and how placed they are, and whether they draw anything.</summary>
        static void Tree(Transform t, int depth)
        {
            // Logs at most four levels, from depth 0 to 3.
            if (depth > 3) return;
            // At most 40 children per level are listed.
            for (int i = 0; i < t.childCount && i < 40; i++)
            {
                Transform c = t.GetChild(i);
                var rt = c.TryCast<RT>();
                Graphic g = c.GetComponent<Graphic>();
                P.L.LogInfo($"[BOARD] tree {new string(' ', depth * 2)}'{c.name}' size {(rt != null ? rt.rect.size.ToString() : "-")}, " +
                    $"anchors {(rt != null ? rt.anchorMin.ToString() + "-" + rt.anchorMax : "-")}, " +
                    $"graphic {(g != null ? g.GetIl2CppType().Name : "none")}, active {c.gameObject.activeSelf}");
                // Does not descend into pins or cloned objects.
                if (!c.name.StartsWith("Pin") && !c.name.Contains("Clone")) Tree(c, depth + 1);
            }
        }

        /// <summary>
        /// Both tests must hold: the zoom axis contains "CaseBoard" in any case, and the object is
        /// named "ContentContainer".
        /// </summary>
        static bool IsBoard(ZoomContent z, string axis)
            => axis.IndexOf("CaseBoard", StringComparison.OrdinalIgnoreCase) >= 0
               && z.gameObject.name == "ContentContainer";

        void LateUpdate()
        {
            // Each step is wrapped on its own, so a failure in one never stops the others or the
            // drop tracking below.
            try { PanLimit(); } catch {}

            try { PinDrag.Guard(); } catch {}

            if (dropped == null) return;
            float t = Time.unscaledTime - droppedTime;
            // Seconds after the drop at which the pin's position is logged; at most one mark is
            // handled per frame.
            float[] at = { 0.05f, 0.3f, 1f, 3f };
            // After the last mark the pin is no longer followed.
            if (step >= at.Length) { dropped = null; return; }
            if (t < at[step]) return;
            try
            {
                P.L.LogInfo($"[DRAG] +{at[step]}s '{dropped.name}' at {dropped.rect.anchoredPosition}, moved {dropped.rect.anchoredPosition - droppedAt}");
            }
            catch { dropped = null; return; }
            step++;
        }

        /// <summary>The pin whose drag was seen ending, and where that was.</summary>
        internal static void Dropped(PinnedItemController p)
        {
            dropped = p;
            droppedTime = Time.unscaledTime;
            step = 0;
            try
            {
                droppedAt = p.rect.anchoredPosition;
                // The parts a pin is made of, so the controller can be picked on
                var names = new StringBuilder();
                // Lists every component's Il2Cpp type name on the pin's object, separated by
                // spaces.
                foreach (Component c in p.gameObject.GetComponents<Component>()) names.Append(c.GetIl2CppType().Name).Append(' ');
                RT parent = p.rect.parent?.TryCast<RT>();
                P.L.LogInfo($"[DRAG] dropped '{p.name}' at {p.rect.anchoredPosition} (local {p.rect.localPosition}), " +
                    $"parent '{parent?.name}' size {(parent != null ? parent.rect.size.ToString() : "-")}; parts: {names}");
            }
            catch (Exception e) { P.L.LogInfo($"[DRAG] {e.Message}"); }
        }

        /// <summary>Once a second, looks for the case board's zoom panel and grows it once.</summary>
        void Update()
        {
            try { EdgePan.Tick(); } catch { }

            try { PinDrag.RestoreLoaded(); } catch { }

            try { PinDrag.Guard(); } catch { }

            // Unscaled time keeps the once-a-second scan going even when the game's time scale is
            // zero.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            try
            {
                // Walks backwards so that RemoveAt does not skip the entry that follows a removed
                // one.
                for (int i = ZoomWatch.All.Count - 1; i >= 0; i--)
                {
                    ZoomContent z = ZoomWatch.All[i];
                    if (z == null) { ZoomWatch.All.RemoveAt(i); continue; }
                    if (!z.gameObject.activeInHierarchy) continue;

                    string axis = z.zoomAxis ?? "";
                    if (logged.Add(z.Pointer))
                        P.L.LogInfo($"[BOARD] zoom panel '{z.gameObject.name}' axis '{axis}', normal size {z.normalSize}, zoom limit {z.zoomLimit}, " +
                            $"container {(z.containerRect != null ? z.containerRect.rect.size.ToString() : "none")}, window '{(z.window != null ? z.window.name : "")}'");

                    float s = P.BoardScale.Value;
                    // A scale of 1, or within 0.001 of it, leaves every panel untouched.
                    if (s <= 1.001f) continue;
                    if (scaled.Contains(z.Pointer) || !IsBoard(z, axis)) continue;

                    scaled.Add(z.Pointer);
                    // Board is set only once a panel is actually grown, so PanLimit does nothing
                    // before that.
                    Board = z;
                    z.normalSize *= s;

                    // The playfield is grown round its middle
                    if (z.containerRect != null) z.containerRect.sizeDelta *= s;

                    // Extra room around the board, beyond its own growth; none at present
                    float room = 1f;
                    if (z.containerRect != null && room > 1.001f)
                    {
                        z.containerRect.sizeDelta *= room;
                        P.L.LogInfo($"[BOARD] room around the board: container now {z.containerRect.rect.size} ({room}x)");
                    }

                    z.zoomLimit = new Vector2(z.zoomLimit.x / s, z.zoomLimit.y);

                    P.L.LogInfo($"[BOARD] case board made {s}x: normal size {z.normalSize}, zoom limit {z.zoomLimit}");

                    // Strings anchored to the left edge are moved by half the width that was added
                    var strings = z.transform.Find("Strings");
                    if (strings != null)
                    {
                        // The original width times (s - 1) / 2: an original width of 2000 and s =
                        // 1.5 give a normal size of 3000 and extra = 3000 / 1.5 * 0.5 / 2 = 500,
                        // half of the 1000 added.
                        float extra = z.normalSize.x / s * (s * room - 1) / 2f;
                        for (int c = 0; c < strings.childCount; c++)
                        {
                            var r = strings.GetChild(c).TryCast<RT>();
                            if (r != null && r.anchorMin.x < 0.01f) r.anchoredPosition += new Vector2(extra, 0);
                        }
                        P.L.LogInfo($"[BOARD] moved {strings.childCount} strings by {extra}");
                    }

                    // The background behind the board, which the cork board sits on
                    var bg = z.transform.Find("BG")?.TryCast<RT>();
                    if (bg != null)
                    {
                        // Taken before the background grows, so PinDrag.Edge holds the half-size
                        // the background had originally.
                        PinDrag.Edge = bg.rect.size / 2;
                        bg.sizeDelta *= s;
                        var img = bg.GetComponent<UnityEngine.UI.Image>();
                        P.L.LogInfo($"[BOARD] background now {bg.rect.size}, image type {(img != null ? img.type.ToString() : "none")}");
                    }

                    // The cork board and the pins' container are brought too
                    var panel = CasePanelController.Instance;
                    if (panel != null)
                    {
                        // The background and the container are passed in so that Grow can
                        // recognise them and skip them.
                        Grow(panel.corkBoard, "cork board", s, bg, z.containerRect);
                        Grow(panel.pinnedContainer, "pinned container", s, bg, z.containerRect);
                    }
                }
            }
            catch (Exception e) { P.L.LogWarning($"[BOARD] {e.Message}"); }
        }
    }
}
