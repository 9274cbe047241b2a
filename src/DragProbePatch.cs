/*
 * Passes each pin whose drag ends to BoardSizer.Dropped while the DragProbe setting is on.
 */
using HarmonyLib;

namespace SoDCaseboardExpanded
{
    /// <summary>
    /// Looks at whether a pin moved by dragging ends up back where the game puts it: the pin is handed
    /// to BoardSizer when its drag ends, which logs where it is over the next few seconds.
    /// </summary>
    [HarmonyPatch(typeof(PinnedItemController), "OnEndDrag")]
    internal static class DragProbePatch
    {
        static void Postfix(PinnedItemController __instance)
        {
            // As a postfix this runs after OnEndDrag itself, so the recorded start is where the
            // game left the pin.
            if (Plugin.DragProbe.Value) BoardSizer.Dropped(__instance);
        }
    }
}
