/*
 * Drives the case bar through the test loader and checks the order of its buttons, the pin
 * shortcut, mouse-wheel scrolling and shoulder navigation, each test on a fresh board. Keys and
 * the wheel are faked one input at a time, and a frame is stepped before the bar is read, because
 * the bar is reordered and moved on frame updates.
 */
using System.IO;
using System.Linq;
using SoDCaseboardExpanded;
using TMPro;
using UnityEngine;
using Xunit;

public class CaseBarTests
{
    /// <summary>
    /// Reads the bar's current order: the name of the case behind each button, in the order of the
    /// row's children.
    /// </summary>
    static string[] Shown(SavedBoard b)
        => Enumerable.Range(0, b.Row.childCount).Select(i => b.Row.GetChild(i).GetComponent<CaseButtonController>().thisCase.name).ToArray();

    /// <summary>
    /// Sets Left Alt to the wanted state, then holds the key for exactly one stepped frame. Alt
    /// stays as it was left until the next press or the next Game.Start.
    /// </summary>
    static void Press(KeyCode k, bool alt)
    {
        if (alt) Input.Hold(KeyCode.LeftAlt); else Input.Release(KeyCode.LeftAlt);
        Input.Press(k);
        Frames.Step();
        Input.Release(k);
    }

    [Fact]
    public void Bar_sorts_pinned_first_failed_last_then_by_the_order_setting()
    {
        var b = Game.Start(5);
        var cases = b.Panel.activeCases;
        int[] ids = { 3, 1, 5, 2, 4 };
        // Case 1 to Case 5 get ids 3, 1, 5, 2, 4, so the unmarked cases come out in a different
        // order under each setting. Case 4 is pinned by its star prefix and Case 2 is failed by
        // its suffix, and both keep their ends under every setting.
        for (int i = 0; i < 5; i++) cases[i].id = ids[i];
        cases[3].name = "* Case 4";
        cases[1].name = "Case 2 (failed)";

        Plugin.SortOrder.Value = "Newest";
        Frames.Step();
        // Newest sorts the rest by id, highest first: Case 3 (5), Case 5 (4), Case 1 (3). Oldest
        // reverses that, and Vanilla keeps the list order.
        Assert.Equal(new[] { "* Case 4", "Case 3", "Case 5", "Case 1", "Case 2 (failed)" }, Shown(b));
        Plugin.SortOrder.Value = "Oldest";
        Frames.Step();
        Assert.Equal(new[] { "* Case 4", "Case 1", "Case 5", "Case 3", "Case 2 (failed)" }, Shown(b));
        Plugin.SortOrder.Value = "Vanilla";
        Frames.Step();
        Assert.Equal(new[] { "* Case 4", "Case 1", "Case 3", "Case 5", "Case 2 (failed)" }, Shown(b));
    }

    [Fact]
    public void Alt_P_pins_and_unpins_the_open_case()
    {
        var b = Game.Start();
        var open = b.Panel.activeCase;
        var button = b.Panel.spawnedCaseButtons.First(x => x.thisCase == open);
        // The pin toggles the star prefix on the case name itself, and the button text and the
        // first place in the bar follow from that name.
        Press(KeyCode.P, alt: true);
        Assert.Equal("* Case 1", open.name);
        Assert.Equal("* Case 1", button.text);
        Assert.Equal("* Case 1", Shown(b)[0]);
        Press(KeyCode.P, alt: true);
        Assert.Equal("Case 1", open.name);
    }

    [Fact]
    public void Pin_key_needs_its_modifier_and_no_focused_text_field()
    {
        var b = Game.Start();
        // Without Alt the key does nothing. With Alt held but a text field focused it also does
        // nothing, so typing P into a search box does not pin.
        Press(KeyCode.P, alt: false);
        Assert.Equal("Case 1", b.Panel.activeCase.name);
        var box = new GameObject("Search");
        box.AddComponent<TMP_InputField>();
        UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject = box;
        Press(KeyCode.P, alt: true);
        Assert.Equal("Case 1", b.Panel.activeCase.name);
    }

    [Fact]
    public void Control_P_setting_is_moved_to_Alt_P_at_load()
    {
        Game.Start();
        Assert.Equal(KeyCode.LeftAlt, Plugin.PinModifier.Value);
        // The loader's file asked for LeftControl, and the plug-in must change both the live value
        // and the file.
        Assert.Contains("PinModifier = LeftAlt", File.ReadAllText(Game.Cfg));
    }

    [Fact]
    public void Wheel_scrolls_a_bar_that_no_longer_fits_within_its_buttons()
    {
        var b = Game.Start(8);
        Frames.Step();
        Assert.All(b.Panel.spawnedCaseButtons, x => Assert.Equal(130f, x.transform.rect.width));
        // eight buttons of 130 in a bar of 900: the row can move 140 to the left
        Input.Scroll(-1);
        Frames.Step();
        // One notch moves the row by one button width, 130.
        Assert.Equal(-130f, b.Row.anchoredPosition.x);
        Input.Scroll(-1);
        Frames.Step();
        // The second notch stops at the limit of 140 instead of reaching 260.
        Assert.Equal(-140f, b.Row.anchoredPosition.x);
        Input.Scroll(1);
        Frames.Step();
        Input.Scroll(1);
        Frames.Step();
        // Two notches back end at 0, the other limit.
        Assert.Equal(0f, b.Row.anchoredPosition.x);

        Plugin.InvertTabScroll.Value = true;
        Input.Scroll(1);
        Frames.Step();
        // With the inverted setting, an upward notch moves the row to the left.
        Assert.Equal(-130f, b.Row.anchoredPosition.x);
    }

    [Fact]
    public void Wheel_leaves_a_bar_whose_buttons_fit()
    {
        var b = Game.Start(3);
        Input.Scroll(-1);
        Frames.Step();
        // Three buttons fit in the bar, so a notch moves nothing.
        Assert.Equal(0f, b.Row.anchoredPosition.x);
    }

    [Fact]
    public void Shoulder_buttons_follow_the_bar_order()
    {
        var b = Game.Start(3);
        var c = b.Panel.activeCases;
        b.Panel.SetActiveCase(c[1]);
        Frames.Step();
        // Newest first: Case 3, Case 2, Case 1; the game's own order is Case 1, Case 2, Case 3
        b.Panel.ShoulderNavigate(true);
        // From Case 2, true steps to the next button in the bar, Case 1. Two steps the other way
        // pass Case 2 and land on Case 3.
        Assert.Same(c[0], b.Panel.activeCase);
        b.Panel.ShoulderNavigate(false);
        b.Panel.ShoulderNavigate(false);
        Assert.Same(c[2], b.Panel.activeCase);
    }

    [Fact]
    public void Shoulder_leaves_it_to_the_game_without_an_open_case_in_the_bar()
    {
        var b = Game.Start(3);
        b.Panel.activeCase = null;
        b.Panel.ShoulderNavigate(true);
        // With no open case the bar order has no starting point, and the game's own result stands:
        // the first active case.
        Assert.Same(b.Panel.activeCases[0], b.Panel.activeCase);
    }
}
