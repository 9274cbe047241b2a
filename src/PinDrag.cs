/*
 * Keeps pins of the case board at places past the old frame (Edge, 2000 by 1500 half-extents
 * unless changed) while the board scale is above 1.001. Every correction follows the same path:
 * clamp to Max, write anchoredPosition, record the place in the outside map keyed by the rect
 * pointer, start a five-second watch, save it through Store and redraw the pin's strings. A drag
 * runs BeforeDown, then Begin, then After or Direct on each step. A load runs Loading per pin;
 * RestoreLoaded and Guard then correct the pins in their timed lists each time they run.
 */
using static Case;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoDCaseboardExpanded {
    // Pinned pictures: pull them past the old edge and HOLD them there.
    //
    // The game moves a pin two ways, so we cover both:
    //   1) a pin you drag or drop: the game clamps it to the panel's own size,
    //      so the asked place is written straight onto the pin;
    //   2) the tidy / reset: the game re-assigns the pin's anchoredPosition, so
    //      a watch for a few seconds puts such a move back when it is outside.
    internal static class PinDrag {
        /// <summary>
        /// Half-extents of the old frame in anchored units; Past, Max, RestoreOne and Guard all
        /// measure against it.
        /// </summary>
        internal static Vector2 Edge = new Vector2(2000f, 1500f);
        /// <summary>
        /// Grip offset per drag panel pointer: the pin's anchored place minus the pointer's local
        /// point, so the pin keeps the same distance from the cursor.
        /// </summary>
        static readonly Dictionary<IntPtr, Vector2> offsets = new Dictionary<IntPtr, Vector2>();
        /// <summary>
        /// Held place past the old edge per pin rect pointer; Keep, RestoreOne and Guard put a pin
        /// back here.
        /// </summary>
        static readonly Dictionary<IntPtr, Vector2> outside = new Dictionary<IntPtr, Vector2>();
        // the camera the screen point is cast from onto the container's own plane
        internal static Camera Cam;
        // pics put outside during a save load, held there for a while
        static readonly List<(PinnedItemController pic, Vector2 pos, float until)> loaded =
            new List<(PinnedItemController, Vector2, float)>();

        /// <summary>
        /// Casts a screen point onto the container's plane and converts it to the container's local
        /// space; it returns false only when the ray misses that plane. Without a camera, the
        /// screen point itself is used as the world point at the container's depth.
        /// </summary>
        internal static bool Local(RectTransform cont, Vector2 screen, out Vector2 local) {
            local = Vector2.zero;
            Vector3 world;
            if (Cam == null) {
                world = new Vector3(screen.x, screen.y, cont.position.z);
            } else {
                Ray ray = Cam.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
                var plane = new Plane(cont.forward, cont.position);
                float dist;
                if (!plane.Raycast(ray, out dist)) return false;
                world = ray.GetPoint(dist);
            }
            local = cont.InverseTransformPoint(world);
            return true;
        }

        /// <summary>
        /// Drag steps counted by After, used only to thin its log.
        /// </summary>
        static int moved;
        /// <summary>
        /// Place, outside flag and rect recorded by BeforeDown for Begin to read in the same drag.
        /// </summary>
        static Vector2 grabbedAt;
        static bool grabbedOutside;
        static RectTransform grabbedRect;
        /// <summary>
        /// Time at which Loading marked each pin, read and cleared by TakeNew.
        /// </summary>
        static readonly Dictionary<IntPtr, float> fresh = new Dictionary<IntPtr, float>();
        static int placedLogs;
        /// <summary>
        /// While set, After does nothing, leaving drag steps to Direct.
        /// </summary>
        internal static bool DirectOn;
        static int directLogs;
        static int autoLogs;
        /// <summary>
        /// Ring index for the next AutoPinned pin and the time of the last one; a gap of more than
        /// 2 s starts a new batch.
        /// </summary>
        static int autoN;
        static float autoAt;

        // redraws every string whose end sits on this rect or inside it
        static void RedrawStrings(RectTransform rt) {
            try {
                // Searches every StringController in the scene, so this is the slow fallback used
                // by Strings.
                var all = UnityEngine.Object.FindObjectsOfType<StringController>();
                for (int i = 0; i < all.Length; i++) {
                    var sc = all[i];
                    if (sc == null) continue;
                    // A string counts when either end is this rect itself or a child of it.
                    bool hit = (sc.fromRect != null && (sc.fromRect.Pointer == rt.Pointer
                                                        || sc.fromRect.IsChildOf(rt)))
                        || (sc.toRect != null && (sc.toRect.Pointer == rt.Pointer
                                                  || sc.toRect.IsChildOf(rt)));
                    if (hit) sc.UpdatePosition();
                }
            } catch { }
        }

        internal static void BeforeDown(DragCasePanel d) {
            // about to drag a pin: put it back where we held it first
            grabbedOutside = false;
            // RestoreOne must run before the grab place is read, or a pin the game has snapped to
            // the edge would be grabbed from that edge.
            RestoreOne(d.itemController);
            // a pin that is carried again is not waiting for a load restore
            Forget(d.itemController);
            RectTransform rt = d.panelRect;
            // Falls back to the item's rect when the panel rect reference is null.
            if (ReferenceEquals(rt, null)) rt = d.itemController?.rect;
            if (rt == null) return;
            grabbedRect = rt;
            grabbedAt = rt.anchoredPosition;
            // Uses the same half-pixel margin as Past.
            grabbedOutside = Mathf.Abs(grabbedAt.x) > Edge.x + .5f || Mathf.Abs(grabbedAt.y) > Edge.y + .5f;
        }

        internal static void Begin(DragCasePanel d, Vector2 screen) {
            // Offsets from the last drag are always dropped; After rebuilds them when this drag is
            // not started outside.
            offsets.Clear();
            if (!grabbedOutside || grabbedRect == null || Plugin.BoardScale.Value <= 1.001f) return;
            RectTransform rt = grabbedRect;
            // the game can already have SETTLED the pin against the old edges:
            // put it back first, then use THAT place for the grab point
            if ((rt.anchoredPosition - grabbedAt).sqrMagnitude > 0.25f) {
                Plugin.L.LogInfo($"[BOARD] grabbed pin was pulled back to {rt.anchoredPosition}, put back at {grabbedAt}");
                rt.anchoredPosition = grabbedAt;
                Strings(d.itemController, rt);
            }
            RectTransform cont = d.pinnedContainer ?? rt.parent?.TryCast<RectTransform>();
            Vector2 local;
            // The offset keeps the pin at grabbedAt under the cursor; no offset is set when the
            // cast fails, so After falls back to the outside map.
            if (cont != null && Local(cont, screen, out local))
                offsets[d.Pointer] = grabbedAt - local;
        }

        // the pin's place in the save: PinnedItemController.caseElement
        // (Case.CaseElement), v = anchoredPosition.
        static void Store(PinnedItemController pic, Vector2 pos) {
            try {
                // Errors while reaching the case element are swallowed, so a failed save write
                // never stops a move.
                CaseElement ce = pic != null ? pic.caseElement : null;
                if (ce != null) ce.v = pos;
            } catch { }
        }

        // the dropped pin and, with more than one selected, every selected pin
        // gets its current place written
        internal static void StoreSelected(PinnedItemController dropped) {
            if (Plugin.BoardScale.Value <= 1.001f) return;
            if (dropped != null && dropped.rect != null) Store(dropped, dropped.rect.anchoredPosition);
            var sel = InterfaceController.Instance != null ? InterfaceController.Instance.selectedPinned : null;
            // With one or no selected pin, only the dropped pin is written.
            if (sel == null || sel.Count < 2) return;
            for (int i = 0; i < sel.Count; i++) {
                var pic = sel[i];
                if (pic != null && pic.rect != null) Store(pic, pic.rect.anchoredPosition);
            }
        }

        // how far a pin may go at this board scale
        internal static Vector2 Max(float s) {
            try {
                // the board's own measure: half of its size less one margin
                RectTransform cr = BoardSizer.Board != null ? BoardSizer.Board.containerRect : null;
                if (cr != null) {
                    // Example: a 10000 by 7000 container gives (4940, 3440). At scale 2 this beats
                    // (4000, 3000) and is used; a smaller container falls back to Edge times the
                    // scale.
                    Vector2 g = cr.rect.size / 2f - new Vector2(60f, 60f);
                    // only trust it when it really is bigger than the old frame
                    if (g.x > Edge.x * s && g.y > Edge.y * s) return g;
                }
            } catch { }
            return Edge * s;
        }

        // past the OLD edge is really past the EDGE: half a pixel still inside is not
        static bool Past(Vector2 p) {
            // Strictly beyond the edge plus 0.5, so a pin resting exactly on the edge is not
            // outside.
            return Mathf.Abs(p.x) > Edge.x + .5f || Mathf.Abs(p.y) > Edge.y + .5f;
        }

        // a pin held past the old edge goes back there when the game moved it
        internal static void Keep(PinnedItemController pic) {
            if (Plugin.BoardScale.Value <= 1.001f || pic == null || pic.rect == null) return;
            Vector2 g;
            // Only pins with a held place are touched; the save always gets the held place, even
            // when the pin did not move.
            if (!outside.TryGetValue(pic.rect.Pointer, out g)) return;
            if ((pic.rect.anchoredPosition - g).sqrMagnitude > 0.25f) {
                pic.rect.anchoredPosition = g;
                Strings(pic, pic.rect);
            }
            Store(pic, g);
        }

        // a place the game asked for past the old edge is held there
        internal static void Placed(PinnedItemController pic, Vector2 newPos) {
            float s = Plugin.BoardScale.Value;
            // Only places past the old edge are taken; a place inside is left to the game and
            // drops any old held place, so the pin is no longer pulled back out.
            if (s <= 1.001f || pic == null || pic.rect == null) return;
            if (!Past(newPos)) { outside.Remove(pic.rect.Pointer); return; }
            Vector2 mx = Max(s);
            // Clamped to the bound that Max gives for the current board scale.
            Vector2 dest = new Vector2(Mathf.Clamp(newPos.x, -mx.x, mx.x), Mathf.Clamp(newPos.y, -mx.y, mx.y));
            outside[pic.rect.Pointer] = dest;
            Watch(pic);
            if ((pic.rect.anchoredPosition - dest).sqrMagnitude > 0.25f) {
                pic.rect.anchoredPosition = dest;
                Strings(pic, pic.rect);
            }
            Store(pic, dest);
            // Logs only the first 30 of these moves.
            if (placedLogs++ < 30)
                Plugin.L.LogInfo($"[BOARD] pin '{pic.name}' put back past the old edge at {dest}");
        }

        // a new pin at the board's middle is put in the middle of the VIEW,
        // on a ring of free places around it
        internal static void AutoPinned(PinnedItemController pic) {
            if (Plugin.BoardScale.Value <= 1.001f || pic == null || pic.rect == null) return;
            // Acts only on a pin placed within 1 unit of the board's origin.
            if (pic.rect.anchoredPosition.sqrMagnitude > 1f) return;   // not there yet
            RectTransform ac = pic.rect.parent?.TryCast<RectTransform>();
            if (ac == null) return;
            Vector2 centre = new Vector2(Screen.width / 2f, Screen.height / 2f);
            Vector2 local;
            if (!Local(ac, centre, out local)) return;
            // where the point of THIS pin would meet that centre, then the next
            // place on the ring
            Vector2 spot = local - ((Vector2)pic.rect.localPosition - pic.rect.anchoredPosition);
            // The first pin of a batch gets RingSpot(0), the view centre itself.
            if (Time.unscaledTime - autoAt > 2f) autoN = 0;            // a new batch
            autoAt = Time.unscaledTime;
            spot += RingSpot(autoN++);
            Vector2 mx = Max(Plugin.BoardScale.Value);
            spot = new Vector2(Mathf.Clamp(spot.x, -mx.x, mx.x), Mathf.Clamp(spot.y, -mx.y, mx.y));
            // Skips moves of under 2 units (squared 4).
            if ((spot - pic.rect.anchoredPosition).sqrMagnitude < 4f) return;
            pic.rect.anchoredPosition = spot;
            // Only a spot past the old edge is held and watched; one inside is saved but left to
            // the game.
            if (Past(spot)) {
                outside[pic.rect.Pointer] = spot;
                Watch(pic);
            }
            Store(pic, spot);
            Strings(pic, pic.rect);
            if (autoLogs++ < 20)
                Plugin.L.LogInfo($"[BOARD] new pin '{pic.name}' put in the middle of the view at {spot}");
        }

        // eight places around the middle and then further rings further out
        static Vector2 RingSpot(int n) {
            // Index 0 is the centre; indexes 1 to 8 make ring 1, 9 to 16 ring 2, and so on.
            if (n <= 0) return Vector2.zero;
            Vector2[] dirs = { new Vector2(1,0), new Vector2(-1,0), new Vector2(0,1), new Vector2(0,-1),
                               new Vector2(1,1), new Vector2(-1,1), new Vector2(1,-1), new Vector2(-1,-1) };
            int ring = (n - 1) / 8 + 1;
            Vector2 d = dirs[(n - 1) % 8];
            // Example: n=5 gives dirs[4] (1,1) in ring 1, so (230, 200); n=9 gives (460, 0).
            return new Vector2(d.x * 230f * ring, d.y * 200f * ring);
        }

        internal static void After(DragCasePanel d, Vector2 screen, bool isLocal = false) {
            float sf = Plugin.BoardScale.Value;
            if (sf <= 1.001f || d == null || DirectOn) return;
            RectTransform rt = d.panelRect;
            if (rt == null) rt = d.itemController?.rect;
            RectTransform cont = d.pinnedContainer ?? rt?.parent?.TryCast<RectTransform>();
            if (rt == null || cont == null) return;
            Vector2 local = screen;
            // When isLocal is set the point is already in container space and no cast is made.
            if (!isLocal && !Local(cont, screen, out local)) return;
            Vector2 now = rt.anchoredPosition;
            // Inside the old frame with half a pixel to spare on both axes, the game's own place
            // is taken as right.
            if (Mathf.Abs(now.x) < Edge.x - .5f && Mathf.Abs(now.y) < Edge.y - .5f) {
                // back on the old ground: start again from the grip the game saw
                offsets[d.Pointer] = now - local;
                outside.Remove(rt.Pointer);
                return;
            }
            Vector2 o;
            if (!offsets.TryGetValue(d.Pointer, out o)) {
                // the drag began OUTSIDE: take the remembered place past the
                // edge as this drag's grip
                Vector2 gone;
                if (!outside.TryGetValue(rt.Pointer, out gone)) return;
                o = gone - local;
                offsets[d.Pointer] = o;
            }
            // Example: local (1900, 0) with offset (300, 0) gives dest (2200, 0), past the old
            // edge and kept there.
            Vector2 dest = local + o;
            Vector2 mx = Max(sf);
            dest = new Vector2(Mathf.Clamp(dest.x, -mx.x, mx.x), Mathf.Clamp(dest.y, -mx.y, mx.y));
            // Moves of under 0.5 units are skipped, so the save and strings are not rewritten for
            // a pin at rest.
            if ((dest - now).sqrMagnitude < .25f) return;
            rt.anchoredPosition = dest;
            // A pin dragged in off the old edge is the game's again; only a place past it is held.
            if (Past(dest)) outside[rt.Pointer] = dest; else outside.Remove(rt.Pointer);
            if (d.itemController != null) Watch(d.itemController);
            Store(d.itemController, dest);
            Strings(d.itemController, rt);
            // Logs the first step and then every 60th.
            if (moved++ % 60 == 0)
                Plugin.L.LogInfo($"[BOARD] pin past the old edge ({moved} steps): {now} -> {dest}");
        }

        // a pin being opened from a save: marked as new, and held at its
        // saved place when that lies past the old edge
        internal static void Loading(PinnedItemController pic, CaseElement ce) {
            // The mark is set before the null case-element check, so every non-null pin is marked.
            if (pic != null) fresh[pic.Pointer] = Time.unscaledTime;
            if (pic == null || ce == null) return;
            if (!Past(ce.v)) {
                // A saved place inside the frame drops any old held place, so the pin is no longer
                // pulled back out.
                if (pic.rect != null) outside.Remove(pic.rect.Pointer);
                return;
            }
            // The saved place is held for 15 s from now.
            loaded.Add((pic, ce.v, Time.unscaledTime + 15f));
        }

        // a pin marked by Loading counts as new once, within 10 s
        internal static bool TakeNew(PinnedItemController pic) {
            float t;
            if (!fresh.TryGetValue(pic.Pointer, out t)) return false;
            fresh.Remove(pic.Pointer);
            // The mark is removed whether or not it is still inside the 10 s window.
            return Time.unscaledTime - t < 10f;
        }

        internal static void Forget(PinnedItemController pic) {
            if (pic == null) return;
            // Also drops entries whose pin is null.
            loaded.RemoveAll(x => x.Item1 == null || x.Item1.Pointer == pic.Pointer);
        }

        // loaded pins are put back at their saved place past the old edge
        // until their time runs out
        internal static void RestoreLoaded() {
            if (loaded.Count == 0) return;
            float s = Plugin.BoardScale.Value;
            // Walks backwards so RemoveAt does not skip entries.
            for (int i = loaded.Count - 1; i >= 0; i--) {
                var (pic, pos, until) = loaded[i];
                if (Time.unscaledTime > until) {
                    loaded.RemoveAt(i);
                    continue;
                }
                try {
                    if (pic == null || pic.rect == null) {
                        loaded.RemoveAt(i);
                        continue;
                    }
                    // A pin being dragged, or any pin while the scale is off, keeps its entry but
                    // is not moved this pass.
                    if (s <= 1.001f || pic.isDragging) continue;
                    Vector2 mx = Max(s);
                    Vector2 dest = new Vector2(Mathf.Clamp(pos.x, -mx.x, mx.x), Mathf.Clamp(pos.y, -mx.y, mx.y));
                    // Every pass renews the hold, the five-second watch and the save, even when
                    // the pin is already in place.
                    outside[pic.rect.Pointer] = dest;
                    Watch(pic);
                    Store(pic, dest);
                    if ((pic.rect.anchoredPosition - dest).sqrMagnitude <= 0.25f) continue;
                    pic.rect.anchoredPosition = dest;
                    Strings(pic, pic.rect);
                    if (placedLogs++ < 60)
                        Plugin.L.LogInfo($"[BOARD] loaded pin '{pic.name}' put back past the old edge at {dest}");
                } catch {
                    // Any error drops only this entry.
                    loaded.RemoveAt(i);
                }
            }
        }

        // a pin held outside that the game put back on the old edge goes back out
        internal static void RestoreOne(PinnedItemController pic) {
            Vector2 g;
            if (pic == null || pic.rect == null || !outside.TryGetValue(pic.rect.Pointer, out g) || !Past(g)) return;
            Vector2 now = pic.rect.anchoredPosition;
            // Acts only when the pin sits within 1 unit of the old edge on at least one axis.
            // Example: held at (2600, 100), game put (2000, 100), so x is 0 from the edge and the
            // pin goes back out.
            if (Mathf.Abs(Mathf.Abs(now.x) - Edge.x) >= 1f && Mathf.Abs(Mathf.Abs(now.y) - Edge.y) >= 1f) return;
            pic.rect.anchoredPosition = g;
            Store(pic, g);
            Strings(pic, pic.rect);
        }

        // re-offers after the game has done its own, so the last word is ours
        internal static void Direct(DragCasePanel d, Vector2 asked) {
            float s = Plugin.BoardScale.Value;
            if (s <= 1.001f || d == null) return;
            RectTransform rt = d.panelRect;
            if (ReferenceEquals(rt, null)) rt = d.itemController?.rect;
            if (rt == null) return;
            Vector2 mx = Max(s);
            // The asked place is clamped to Max, then held when past the old edge and released
            // when inside.
            Vector2 dest = new Vector2(Mathf.Clamp(asked.x, -mx.x, mx.x), Mathf.Clamp(asked.y, -mx.y, mx.y));
            if (Past(dest)) {
                outside[rt.Pointer] = dest;
                if (d.itemController != null) Watch(d.itemController);
            } else {
                outside.Remove(rt.Pointer);
            }
            Vector2 now = rt.anchoredPosition;
            // The save gets dest even when the pin is not moved below.
            Store(d.itemController, dest);
            if ((dest - now).sqrMagnitude < .25f) return;
            rt.anchoredPosition = dest;
            Strings(d.itemController, rt);
            // Logs the first step and then every 120th.
            if (directLogs++ % 120 == 0)
                Plugin.L.LogInfo($"[BOARD] drag step past the old frame ({directLogs}): game put {now}, asked {asked}, now {dest}");
        }

        // watch a pin held outside for the next 5 s
        internal static void Watch(PinnedItemController pic) {
            if (pic == null || Plugin.BoardScale.Value <= 1.001f) return;
            // Re-watching a pin replaces its entry, so the five seconds restart.
            watched.RemoveAll(x => x.pic == null || x.pic.Pointer == pic.Pointer);
            watched.Add((pic, Time.unscaledTime + 5f));
        }

        // a watched pin the game moved back onto the old edge, or far back
        // inside it while the watch runs, is put back where we hold it
        internal static void Guard() {
            // Entries are dropped only when the pin is gone, has no held place past the edge, or
            // throws; an expired entry stays.
            for (int i = watched.Count - 1; i >= 0; i--) {
                var (pic, until) = watched[i];
                try {
                    if (pic == null || pic.rect == null) {
                        watched.RemoveAt(i);
                        continue;
                    }
                    RectTransform rt = pic.rect;
                    Vector2 g;
                    if (!outside.TryGetValue(rt.Pointer, out g) || !Past(g)) {
                        watched.RemoveAt(i);
                        continue;
                    }
                    bool rest = Time.unscaledTime > until;
                    Vector2 now = rt.anchoredPosition;
                    // Within 1 unit of the old edge on either axis counts as the game's clamp.
                    bool onEdge = Mathf.Abs(Mathf.Abs(now.x) - Edge.x) < 1f || Mathf.Abs(Mathf.Abs(now.y) - Edge.y) < 1f;
                    // A pin on the edge is always put back, even while carried or after its watch
                    // ends. Off the edge it is put back only while the watch runs, it is not
                    // carried, it is more than 40 units from the held place (squared 1600) and it
                    // is inside the old frame.
                    if (!onEdge && (pic.isDragging || rest || (now - g).sqrMagnitude <= 1600f || Past(now))) continue;
                    rt.anchoredPosition = g;
                    Store(pic, g);
                    Strings(pic, rt);
                    // Logs only the first 80 put-backs.
                    if (guardLogs++ < 80)
                        Plugin.L.LogInfo($"[BOARD] pin '{pic.name}'{(pic.isDragging ? " (carried)" : rest ? " (at rest)" : "")} was moved to {now}, put back at {g}");
                } catch {
                    watched.RemoveAt(i);
                }
            }
        }

        static void Strings(PinnedItemController pic, RectTransform rt) {
            try {
                var list = pic != null ? pic.connectedStrings : null;
                // Without a string list, or on any error, falls back to the scene-wide search.
                if (list == null) { RedrawStrings(rt); return; }
                for (int i = 0; i < list.Count; i++) {
                    var sc = list[i];
                    if (sc != null) sc.UpdatePosition();
                }
            } catch { RedrawStrings(rt); }
        }

        static readonly List<(PinnedItemController pic, float t)> watched = new List<(PinnedItemController, float)>();
        static int guardLogs;
    }
}
