/*
 * Each fact starts a game with Game.Start, whose returned board exposes the parts SavedBoard
 * builds; an optional callback changes that board or the settings first. Time advances only
 * through Frames.Step and Frames.Run, and the pins are driven through their own pointer and drag
 * handlers. Most expectations assume the default scale of 3, so the 4000 by 3000 board becomes
 * 12000 by 9000. On that board 6000 across and 4500 down are the outer limits, and 2000 across is
 * the old edge.
 */
using System.IO;
using System.Linq;
using BepInEx;
using SoDCaseboardExpanded;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class BoardTests
{
    /// <summary>
    /// A left-button event at a screen position, which is all the pin handlers read here.
    /// </summary>
    static PointerEventData At(Vector2 screen) => new PointerEventData { button = PointerEventData.InputButton.Left, position = screen };
    /// <summary>
    /// Inside this class the name hides UnityEngine.Screen; the world position of a pin's rect is
    /// its screen position in the stub geometry.
    /// </summary>
    static Vector2 Screen(PinnedItemController p) => p.rect.position;

    // presses the pin at its place plus grip, then drags in two steps to the pointer
    static void Drag(PinnedItemController p, Vector2 grip, Vector2 pointer)
    {
        p.OnPointerDown(At(Screen(p) + grip));
        // The first OnDrag is at the press point, so all movement comes from the second.
        p.OnDrag(At(Screen(p) + grip));
        p.OnDrag(At(pointer));
    }

    [Fact]
    public void Board_scale_grows_the_board_once_and_its_parts()
    {
        var b = Game.Start();
        Frames.Run(3f);
        // 4000 by 3000 times 3 gives 12000 by 9000, for the content, the zoom's normal size and
        // each full-size layer.
        Assert.Equal(new Vector2(12000, 9000), b.Content.sizeDelta);
        Assert.Equal(new Vector2(12000, 9000), b.Zoom.normalSize);
        Assert.Equal(new Vector2(12000, 9000), b.BG.sizeDelta);
        Assert.Equal(new Vector2(12000, 9000), b.CorkBoard.sizeDelta);
        Assert.Equal(new Vector2(12000, 9000), b.Pinned.sizeDelta);
        // The lower zoom limit of 0.3 is divided by the same factor of 3, giving 0.1.
        Assert.Equal(0.1f, b.Zoom.zoomLimit.x, 4);
        // The edge is half the unscaled background: 4000 by 3000 gives 2000 by 1500.
        Assert.Equal(new Vector2(2000, 1500), PinDrag.Edge);
        // the string, anchored to the left of the Strings layer that grew with the board, still lies
        // midway between its two pins before anything redraws it
        var pins = b.Panel.spawnedPins;
        Assert.Equal((Screen(pins[0]) + Screen(pins[1])) / 2, (Vector2)b.String.transform.position);
    }

    [Fact]
    public void Board_parts_that_stretch_stay_and_the_edge_comes_from_the_background()
    {
        var b = Game.Start(3, x =>
        {
            // A CorkBoard stretched over its parent has sizeDelta zero, which must stay zero
            // rather than be multiplied.
            x.CorkBoard.anchorMin = Vector2.zero; x.CorkBoard.anchorMax = Vector2.one; x.CorkBoard.sizeDelta = Vector2.zero;
            x.BG.sizeDelta = new Vector2(3000, 2000);
        });
        Assert.Equal(Vector2.zero, b.CorkBoard.sizeDelta);
        // With BG set to 3000 by 2000, the edge becomes half of that, 1500 by 1000.
        Assert.Equal(new Vector2(1500, 1000), PinDrag.Edge);
        Game.Start();
    }

    [Fact]
    public void Board_scale_1_leaves_the_board_as_it_is()
    {
        var b = Game.Start(3, x => Plugin.BoardScale.Value = 1f);
        Assert.Equal(new Vector2(4000, 3000), b.Content.sizeDelta);
        Assert.Equal(new Vector2(4000, 3000), b.Pinned.sizeDelta);
        // At scale 1 the board's zoom panel is expected not to be taken up as BoardSizer.Board.
        Assert.NotSame(b.Zoom, BoardSizer.Board);
    }

    [Fact]
    public void View_centre_is_held_on_the_board()
    {
        var b = Game.Start();
        b.Content.anchoredPosition = new Vector2(8000, 0);
        Frames.Step();
        // 8000 is past the half-width of 12000, so one frame brings the content back to 6000.
        Assert.Equal(new Vector2(6000, 0), b.Content.anchoredPosition);
        Assert.Equal(UnityEngine.UI.ScrollRect.MovementType.Unrestricted, b.Scroll.movementType);
    }

    [Fact]
    public void Pin_dragged_past_the_old_edge_stays_there_and_is_saved()
    {
        var b = Game.Start();
        var pin = b.Panel.spawnedPins[0];
        Drag(pin, new Vector2(30, -20), Screen(pin) + new Vector2(30, -20) + new Vector2(-2000, 0));
        // The pin starts at -600 across; moving the pointer 2000 left puts it at -2600, beyond the
        // old edge of -2000.
        Assert.Equal(new Vector2(-2600, 400), pin.rect.anchoredPosition);
        pin.OnDrag(At(Screen(pin) + new Vector2(30, -20) + new Vector2(-9000, 0)));
        pin.OnEndDrag(null);
        // -2600 - 9000 = -11600 is held at the half-width, -6000, and the drop stores that place
        // in the case element.
        Assert.Equal(new Vector2(-6000, 400), pin.rect.anchoredPosition);
        Assert.Equal(new Vector2(-6000, 400), pin.caseElement.v);

        // the game pulls it back to its old edge: Guard puts it back out
        pin.rect.anchoredPosition = new Vector2(-2000, 400);
        // The pin had been set back to -2000 as if by the game; one frame returns it to its
        // dragged place.
        Frames.Step();
        Assert.Equal(new Vector2(-6000, 400), pin.rect.anchoredPosition);

        // the game sets it inside the old frame: a later move keeps it there
        pin.SetPostion(new Vector2(300, 200));
        // After SetPostion inside the old frame, OnMoveThis is expected to keep the pin at 300,
        // 200 rather than restore -6000.
        pin.OnMoveThis();
        Assert.Equal(new Vector2(300, 200), pin.rect.anchoredPosition);

        // a pin inside the old frame is the game's to move
        var other = b.Panel.spawnedPins[1];
        other.SetPostion(new Vector2(500, 500));
        other.rect.anchoredPosition = new Vector2(100, 100);
        // A pin whose set place is inside the old frame keeps whatever the game gives it.
        Frames.Step();
        Assert.Equal(new Vector2(100, 100), other.rect.anchoredPosition);
    }

    [Fact]
    public void Pad_steps_are_sped_up_and_kept_past_the_old_edge()
    {
        var b = Game.Start();
        var d = b.Panel.spawnedPins[0].dragController;
        d.panelRect.anchoredPosition = new Vector2(1990, 0);
        // A 20-unit step from 1990 across the old edge is expected to land at 2040 rather than
        // 2010.
        d.ForceDragController(new Vector2(2010, 0));
        Assert.Equal(new Vector2(2040, 0), d.panelRect.anchoredPosition);
        // The next request, to 2140, lands exactly there: nothing pulls it back under 2000.
        d.ForceDragController(new Vector2(2140, 0));
        Assert.Equal(new Vector2(2140, 0), d.panelRect.anchoredPosition);
    }

    [Fact]
    public void Pin_loaded_past_the_old_edge_is_held_at_its_saved_place_for_15_seconds()
    {
        var b = Game.Start();
        var cp = b.Panel;
        // The pin is created at 3000 across, past the old edge, as a loaded pin would be.
        cp.PinToCasePanel(cp.activeCase, new EvidenceTime { evID = "far", name = "Far" }, Evidence.DataKey.Name, false, new Vector2(3000, 0), false);
        var pin = cp.spawnedPins.Last();
        Assert.Equal(new Vector2(3000, 0), pin.rect.anchoredPosition);
        pin.rect.anchoredPosition = new Vector2(500, 0);
        Frames.Step();
        // One frame after the game moves it to 500, the pin is back at its saved place.
        Assert.Equal(new Vector2(3000, 0), pin.rect.anchoredPosition);
        pin.isDragging = true;
        pin.rect.anchoredPosition = new Vector2(500, 0);
        Frames.Step();
        // While isDragging is set, the move to 500 is left as it is.
        Assert.Equal(new Vector2(500, 0), pin.rect.anchoredPosition);
        pin.isDragging = false;
        // 21 seconds run past the 15-second hold, so a later move to 400 stands.
        Frames.Run(21f);
        pin.rect.anchoredPosition = new Vector2(400, 0);
        Frames.Step();
        Assert.Equal(new Vector2(400, 0), pin.rect.anchoredPosition);
    }

    [Fact]
    public void New_pins_land_in_the_middle_of_the_view_on_a_ring()
    {
        var b = Game.Start();
        var cp = b.Panel;
        // Content moved 3000 to the left puts the middle of the view at 3000 across on the board.
        b.Content.anchoredPosition = new Vector2(-3000, 0);
        PinnedItemController Pin(string n)
        {
            cp.PinToCasePanel(cp.activeCase, new EvidenceReceipt { evID = n, name = n }, Evidence.DataKey.Name, false, Vector2.zero, false);
            var p = cp.spawnedPins.Last();
            p.AutoPinPostion();
            return p;
        }
        Assert.Equal(new Vector2(3000, 0), Pin("first").rect.anchoredPosition);
        // The first new pin lands on the view's middle; the second lands 230 to its right.
        Assert.Equal(new Vector2(3230, 0), Pin("second").rect.anchoredPosition);
    }

    [Fact]
    public void Carried_card_keeps_its_grip_and_the_board_pans_at_the_screen_edge()
    {
        var b = Game.Start();
        var pin = b.Panel.spawnedPins[2];
        var grip = new Vector2(30, -20);
        // The pointer rests 20 pixels from the right edge of the 1920-wide screen.
        var pointer = new Vector2(1900, 540);
        Drag(pin, grip, pointer);
        Assert.True((pointer - Screen(pin) - grip).magnitude < 0.01f);
        var content = b.Content.anchoredPosition;
        Frames.Run(0.5f);
        // Half a second at that edge is expected to pan the content more than 500 to the left,
        // while the card stays under the pointer with its grip.
        Assert.True(b.Content.anchoredPosition.x < content.x - 500);
        Assert.True((pointer - Screen(pin) - grip).magnitude < 0.01f);
    }

    [Fact]
    public void Two_carried_cards_stay_on_the_board_and_settle_in_line_on_drop()
    {
        var b = Game.Start();
        var a = b.Panel.spawnedPins[0];
        var c = b.Panel.spawnedPins[1];
        // Both pins are selected, so dragging either is expected to carry both.
        InterfaceController.Instance.selectedPinned.Add(a);
        InterfaceController.Instance.selectedPinned.Add(c);
        var start = Screen(a);
        a.OnPointerDown(At(start));
        c.OnPointerDown(At(start));
        a.OnDrag(At(start)); c.OnDrag(At(start));
        var far = start + new Vector2(20000, 0);
        // 20000 to the right is far beyond the board's half-width of 6000.
        a.OnDrag(At(far)); c.OnDrag(At(far));
        // c lies 400 right of a, so the pointer is held where c meets the board's half-width
        Assert.Equal(new Vector2(6000, 400), c.rect.anchoredPosition);
        // a keeps the 400 gap by stopping at 5600.
        Assert.Equal(new Vector2(5600, 400), a.rect.anchoredPosition);
        // c is set to 2000 across as if by the game; ending a's drag is expected to put it back at
        // 6000.
        c.rect.anchoredPosition = new Vector2(2000, 400);
        a.OnEndDrag(null);
        Assert.Equal(new Vector2(6000, 400), c.rect.anchoredPosition);
        InterfaceController.Instance.selectedPinned.Clear();
    }

    [Fact]
    public void Drag_probe_logs_a_dropped_pin_and_the_carry_calls()
    {
        var b = Game.Start();
        var pin = b.Panel.spawnedPins[3];
        // Counts taken before the drag, so only lines added by this test are compared.
        int before = Game.Logged("[DRAG] +"), dropped = Game.Logged("[DRAG] dropped");
        Drag(pin, Vector2.zero, Screen(pin) + new Vector2(100, 0));
        // A forced pointer-up during the drag is expected to add one dropped line.
        pin.ForcePointerUp();
        Assert.Equal(dropped + 1, Game.Logged("[DRAG] dropped"));
        Frames.Run(3.2f);
        // In 3.2 seconds exactly four follow-up lines come, at 0.05, 0.3, 1 and 3 seconds, each
        // naming the pin by its label.
        Assert.Equal(before + 4, Game.Logged("[DRAG] +"));
        foreach (var mark in new[] { "+0.05s", "+0.3s", "+1s", "+3s" })
            Assert.True(Game.Logged("[DRAG] " + mark + " 'Pin 10:45'") > 0);
        pin.OnPointerDown(At(Screen(pin)));
        // The carry log under the BepInEx root gets a header for the new press and a timed entry
        // naming the pin.
        var log = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "caseboard-carry-finds.log"));
        Assert.Contains("--- OnPointerDown P:Pin 10:45 ---", log);
        Assert.Matches(@"ms   OnPointerDown\(ptr .*\) D:Pin 10:45 at", log);
    }

    [Fact]
    public void Drag_probe_off_logs_nothing()
    {
        var b = Game.Start();
        var pin = b.Panel.spawnedPins[3];
        Frames.Run(2.1f);
        pin.OnPointerUp(null);
        // The probe is turned off only after a settled press and release, so the counts after this
        // point measure the off state alone.
        Plugin.DragProbe.Value = false;
        var file = Path.Combine(Paths.BepInExRootPath, "caseboard-carry-finds.log");
        var size = new FileInfo(file).Length;
        int before = Game.Logged("[DRAG]");
        Drag(pin, Vector2.zero, Screen(pin) + new Vector2(100, 0));
        pin.ForcePointerUp();
        pin.OnEndDrag(null);
        Frames.Run(3.2f);
        pin.OnPointerDown(At(Screen(pin)));
        Assert.Equal(before, Game.Logged("[DRAG]"));
        // The carry log is expected not to grow either: its length is compared byte for byte.
        Assert.Equal(size, new FileInfo(file).Length);
    }
}
