/*
 * Checks the plug-in's case bookkeeping over simulated seconds. It covers the case limit written
 * into the game, the (failed) and (finished) tags on case names, job messages narrowed to one
 * case, Ctrl-click pin selection with its context-menu entries and moves between cases, and
 * arranging a board with undo. The open case on the default board holds seven pins, and the
 * element counts below build on that. Log checks use Game.Logged, whose counts cover the whole
 * run.
 */
using System.Linq;
using SoDCaseboardExpanded;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class CaseTests
{
    [Fact]
    public void Case_limit_is_written_to_the_game_every_two_seconds()
    {
        Game.Start();
        Plugin.MaxCases.Value = 0;
        // The limit is written on a two-second period, so 2.1 seconds passes at least one write. A
        // setting of 0 is written as 999.
        Frames.Run(2.1f);
        Assert.Equal(999, GameplayControls.Instance.maxCases);
        Plugin.MaxCases.Value = 12;
        Frames.Run(2.1f);
        Assert.Equal(12, GameplayControls.Instance.maxCases);
        // The log line gives the old limit and the new one.
        Assert.True(Game.Logged("[CASES] case limit 999 -> 12") > 0);
        // The plug-in is loaded once and Game.Start does not reset this setting, so it is put back
        // here.
        Plugin.MaxCases.Value = 0;
    }

    [Fact]
    public void Failed_and_finished_jobs_tag_their_cases_once()
    {
        var b = Game.Start(4);
        var c = b.Panel.activeCases;
        // A job that is both failed and finished is tagged (failed), not (finished). A job that is
        // only started leaves its case name alone.
        c[0].job = new SideJob { jobID = 7, failed = true, state = SideJob.JobState.Finished, accepted = true, thisCase = c[0] };
        c[1].job = new SideJob { jobID = 8, state = SideJob.JobState.Finished, accepted = true, thisCase = c[1] };
        c[2].job = new SideJob { jobID = 9, state = SideJob.JobState.Started, thisCase = c[2] };
        foreach (var j in new[] { c[0].job, c[1].job, c[2].job }) SideJobController.Instance.allJobsDictionary[j.jobID] = j;
        // Three seconds cover more than one pass, and the exact names show that a tag is never
        // added twice.
        Frames.Run(3f);
        Assert.Equal("Case 1 (failed)", c[0].name);
        Assert.Equal("Case 2 (finished)", c[1].name);
        Assert.Equal("Case 3", c[2].name);
        Assert.Equal("Case 1 (failed)", b.Panel.spawnedCaseButtons[0].text);
        // Within the next 16 seconds an [ORDER-DIAG] line is logged. Two more seconds add none, so
        // the line does not repeat on every pass.
        Frames.Run(16f);
        int diag = Game.Logged("[ORDER-DIAG]");
        Assert.True(diag > 0);
        Frames.Run(2f);
        Assert.Equal(diag, Game.Logged("[ORDER-DIAG]"));
    }

    [Fact]
    public void Murder_case_without_a_job_is_tagged_only_when_solved()
    {
        var b = Game.Start(2);
        var m = b.Panel.activeCases[1];
        m.caseType = Case.CaseType.Murder;
        // A murder case without a job keeps its plain name while unsolved. On the next pass after
        // isSolved is set, both the case and its button get (finished).
        Frames.Run(1.1f);
        Assert.Equal("Case 2", m.name);
        m.isSolved = true;
        Frames.Run(1.1f);
        Assert.Equal("Case 2 (finished)", m.name);
        Assert.Equal("Case 2 (finished)", b.Panel.spawnedCaseButtons[1].text);
    }

    /// <summary>
    /// Sends a game message and returns the text actually shown, after any rewrite by the plug-in.
    /// </summary>
    static string Message(string text)
    {
        InterfaceController.Instance.NewGameMessage(text);
        return InterfaceController.Instance.shownMessages.Last();
    }

    [Fact]
    public void Job_message_names_the_one_case_that_changed()
    {
        var b = Game.Start(3);
        var c = b.Panel.activeCases;
        foreach (var x in c) x.job = new SideJob { jobID = x.id, thisCase = x };
        // After the first pass, with no objective changed, the message stays generic.
        Frames.Run(1.1f);
        Assert.Equal("Job information updated!", Message("Job information updated!"));
        c[1].currentActiveObjectives.Add(new Case.Objective());
        // One case gained an objective, so the message names that case.
        Assert.Equal("Job information updated: Case 2", Message("Job information updated!"));
        c[0].currentActiveObjectives.Add(new Case.Objective());
        c[2].endedObjectives.Add(new Case.Objective());
        // Two cases changed, one by a new objective and one by an ended objective, so no single
        // case can be named and the text is left as it is.
        Assert.Equal("Job information updated!", Message("Job information updated!"));
        // Messages that are not about jobs pass through unchanged.
        Assert.Equal("A new lead", Message("A new lead"));
    }

    /// <summary>
    /// A left-button press at the pin's rect position, shifted when a drag needs to move.
    /// </summary>
    static PointerEventData Click(PinnedItemController p, Vector2 shift = default)
        => new PointerEventData { button = PointerEventData.InputButton.Left, position = (Vector2)p.rect.position + shift };

    /// <summary>
    /// Builds a context menu for the pin holding only the game's OpenEvidence entry and opens it,
    /// so anything else in spawned was added on opening.
    /// </summary>
    static ContextMenuController Menu(PinnedItemController pin)
    {
        var cmc = new GameObject("ContextMenu").AddComponent<ContextMenuController>();
        cmc.menuButtons.Add(new ContextMenuController.ContextMenuButtonSetup { commandString = "OpenEvidence" });
        cmc.commandObject = pin;
        cmc.OpenMenu();
        return cmc;
    }

    [Fact]
    public void Ctrl_click_selects_a_pin_and_takes_the_whole_press()
    {
        var b = Game.Start();
        var pin = b.Panel.spawnedPins[0];
        var at = pin.rect.anchoredPosition;
        Input.Hold(KeyCode.LeftControl);
        // With Ctrl held, the press selects the pin and takes the whole gesture: the 300-unit drag
        // that follows leaves the pin where it was.
        pin.OnPointerDown(Click(pin));
        pin.OnDrag(Click(pin));
        pin.OnDrag(Click(pin, new Vector2(300, 0)));
        pin.OnEndDrag(Click(pin, new Vector2(300, 0)));
        Input.Release(KeyCode.LeftControl);
        Assert.True(PinSelect.IsSelected(pin));
        Assert.Equal(at, pin.rect.anchoredPosition);
        // The cbx-selected highlight is checked after 0.3 seconds of frames, not at once.
        Frames.Run(0.3f);
        Assert.True(pin.rect.Find("cbx-selected").gameObject.activeSelf);

        // without Ctrl the press is the game's: a drag moves the pin
        pin.OnPointerDown(Click(pin));
        pin.OnDrag(Click(pin));
        pin.OnDrag(Click(pin, new Vector2(300, 0)));
        Assert.Equal(at + new Vector2(300, 0), pin.rect.anchoredPosition);

        var menu = Menu(pin);
        // The four selection entries follow the game's own entry, and the last one clears the
        // selection.
        Assert.Equal(new[] { "OpenEvidence", "cbxsel_toggle", "cbxsel_move1", "cbxsel_move2", "cbxsel_clear" }, menu.spawned.Select(x => x.setup.commandString));
        menu.OnCommand(menu.spawned.Last());
        Assert.Equal(0, PinSelect.Count);
        Assert.False(menu.isOpen);
        // Clearing also closes the menu and records no last command.
        Assert.Null(menu.lastCommand);
    }

    [Fact]
    public void Selected_pins_move_to_another_case_with_place_and_colour()
    {
        var b = Game.Start();
        var cp = b.Panel;
        var from = cp.activeCase;
        var pins = cp.spawnedPins.Take(2).ToArray();
        // Colouring one pin green lets the move check that the colour goes with it.
        pins[0].caseElement.color = InterfaceControls.EvidenceColours.GREEN;
        Input.Hold(KeyCode.LeftControl);
        foreach (var p in pins) p.OnPointerDown(Click(p));
        Input.Release(KeyCode.LeftControl);

        var menu = Menu(cp.spawnedPins[2]);
        // The entry is found by its text, which counts the selected pins and names the other case.
        var move = menu.spawned.First(x => x.setup.overrideText == "Move 2 selected to: Case 2");
        move.OnLeftClick();
        Assert.False(menu.isOpen);
        var to = cp.activeCases[1];
        // Both pins arrive in Case 2 at these places, in order. The open case drops from 7 pins to
        // 5, the selection empties, and the moved pin's object is hidden.
        Assert.Equal(new[] { new Vector2(-600, 400), new Vector2(-200, 400) }, to.caseElements.Select(e => e.v));
        Assert.Equal(InterfaceControls.EvidenceColours.GREEN, to.caseElements[0].color);
        Assert.Equal(5, from.caseElements.Count);
        Assert.Equal(0, PinSelect.Count);
        Assert.False(pins[0].gameObject.activeSelf);
    }

    [Fact]
    public void Move_skips_pins_already_in_the_target_and_keeps_pins_without_evidence()
    {
        var b = Game.Start();
        var cp = b.Panel;
        var lost = new Evidence { evID = "not-in-the-game", name = "Lost" };
        // An evidence whose ID is not in the game's evidence dictionary, pinned far below the
        // others.
        cp.PinToCasePanel(cp.activeCase, lost, Evidence.DataKey.Name, false, new Vector2(0, -900), false);
        var lostPin = cp.spawnedPins.Last();
        Input.Hold(KeyCode.LeftControl);
        lostPin.OnPointerDown(Click(lostPin));
        cp.spawnedPins[0].OnPointerDown(Click(cp.spawnedPins[0]));
        var target = cp.activeCases[1];
        // Case 2 gets one pin of its own, which is then selected while Case 2 is open, giving
        // three selected pins across two boards.
        cp.PinToCasePanel(target, GameplayController.Instance.evidenceDictionary.Values.Last(), Evidence.DataKey.Name, false, new Vector2(50, 50), false);
        cp.SetActiveCase(target);
        cp.spawnedPins[0].OnPointerDown(Click(cp.spawnedPins[0]));
        Input.Release(KeyCode.LeftControl);
        Assert.Equal(3, PinSelect.Count);

        // Of the three, only the first pin of Case 1 moves. Case 2 ends with its own pin plus that
        // one, 2. Case 1 ends with 7 + 1 lost − 1 moved = 7, the lost pin still among them. The
        // pin already in Case 2 counts as neither moved nor not moved in the log line.
        PinSelect.MoveTo(target);
        Assert.Equal(2, target.caseElements.Count);
        Assert.Equal(7, cp.activeCases[0].caseElements.Count);
        Assert.Contains(lost.evID, cp.activeCases[0].caseElements.Select(e => e.id));
        Assert.True(Game.Logged("moved 1 pins to 'Case 2', 1 could not be moved") > 0);
    }

    [Fact]
    public void Arrange_lays_pins_out_by_category_and_undo_puts_them_back_once()
    {
        var b = Game.Start();
        var els = b.Panel.activeCase.caseElements;
        var before = els.Select(e => e.v).ToArray();
        // The expected places put the first two names in a row 240 apart, starting at x = -600.
        // The address and the time sit at that same x in bands 418.5 lower each.
        Arrange.ThisBoard();
        Vector2 At(string n) => els.First(e => e.n == n).v;
        Assert.Equal(new Vector2(-600, 500), At("Anna Berg"));
        Assert.Equal(new Vector2(-360, 500), At("Carl Dunn"));
        Assert.Equal(new Vector2(-600, 81.5f), At("Apartment 12"));
        Assert.Equal(new Vector2(-600, -337f), At("10:45"));
        // The pin controller's rect moves together with the element, not only the stored v.
        Assert.Equal(At("Anna Berg"), els.First(e => e.n == "Anna Berg").pinnedController.rect.anchoredPosition);
        Assert.True(Arrange.CanUndo(b.Panel.activeCase));

        // Undo restores every saved place and works only once: after it CanUndo is false, and a
        // second Undo leaves a later manual move at (1, 1) alone.
        Arrange.Undo();
        Assert.Equal(before, els.Select(e => e.v));
        Assert.False(Arrange.CanUndo(b.Panel.activeCase));
        els[0].v = new Vector2(1, 1);
        Arrange.Undo();
        Assert.Equal(new Vector2(1, 1), els[0].v);
    }

    [Fact]
    public void Arrange_leaves_a_board_of_fewer_than_two_pins()
    {
        var b = Game.Start();
        var one = b.Panel.activeCases[1];
        b.Panel.PinToCasePanel(one, new EvidenceTime { evID = "t1", name = "Noon" }, Evidence.DataKey.Name, false, new Vector2(70, 80), false);
        b.Panel.SetActiveCase(one);
        // A board with one pin keeps that pin in place and records no undo.
        Arrange.ThisBoard();
        Assert.Equal(new Vector2(70, 80), one.caseElements[0].v);
        Assert.False(Arrange.CanUndo(one));
    }
}
