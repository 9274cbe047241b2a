/*
 * Checks the option that gives each later murder a case of its own beside the game's murder case.
 * Scene sets up a game whose main case covers some murders while others start later. The tests
 * then run simulated seconds and inspect Main-type cases, their mainStoryChapter tags and their ID
 * answers, which are killer humanIDs. Murder n has victim 100+n and killer 200+n, so murder 2
 * expects 202 and its victim's home evidence is home102.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SoDCaseboardExpanded;
using UnityEngine;
using Xunit;

/// <summary>
/// A second plug-in whose SeparateCasePerKiller setting is bound to true. Only the splitting test
/// loads it.
/// </summary>
[BepInPlugin("tester.sodmotives", "Motives", "1.0")]
public class Motives : BasePlugin
{
    public override void Load() => Config.Bind("General", "SeparateCasePerKiller", true, "One case per killer.");
}

public class MurderTests
{
    /// <summary>
    /// Each person lives at an address with its own evidence entry. A dead person also has a
    /// reported death, which the unreported-body test clears.
    /// </summary>
    static Human Person(int id, string name, bool dead = false)
    {
        var home = new NewAddress { name = "Home of " + name, evidenceEntry = new EvidenceLocation { evID = "home" + id, name = "Home of " + name } };
        return new Human { humanID = id, citizenName = name, isDead = dead, death = dead ? new Human.Death { reported = true } : null, currentGameLocation = home };
    }

    static MurderController.Murder Murder(int id)
        => new MurderController.Murder { murderID = id, victim = Person(100 + id, "Victim " + id, true), murderer = Person(200 + id, "Killer " + id), state = MurderController.MurderState.CASE_CREATED, victimSiteIsStreet = true };

    static MurderController Mc => MurderController.Instance;

    // The game's murder case is about murder 1 (and those in covered); the others started later.
    static Case Scene(SavedBoard b, MurderController.Murder[] covered, params MurderController.Murder[] later)
    {
        // The order matters. First the plug-in sees a game not yet started for 3.1 seconds. Then
        // the main case's questions and answers are computed while only the covered murders are
        // active. Only after that are the later murders added and the game marked as started.
        Plugin.OneCasePerMurder.Value = true;
        InterfaceController.Instance.desktopMode = false;
        SessionData.Instance.startedGame = false;
        Frames.Run(3.1f, 0.1f);
        var main = b.Panel.CreateNewCase(Case.CaseType.Murder, Case.CaseStatus.CURRENT_CASE, false, "Murder of Victim 1");
        Mc.currentActiveCase = main;
        Mc.activeMurders.AddRange(covered);
        Mc.currentMurderer = covered[0].murderer; Mc.currentVictim = covered[0].victim;
        Mc.UpdateResolveQuestions(true);
        Mc.UpdateCorrectResolveAnswers();
        Mc.activeMurders.AddRange(later);
        SessionData.Instance.startedGame = true;
        return main;
    }

    /// <summary>
    /// Main is the type of the plug-in's own cases and of Saved ones, while the game's case is of
    /// type Murder.
    /// </summary>
    static Case[] Own(SavedBoard b) => b.Panel.activeCases.Where(c => c.caseType == Case.CaseType.Main).ToArray();
    static string[] Answers(Case c) => c.resolveQuestions.First(q => q.inputType == Case.InputType.ID).correctAnswers.ToArray();

    // A case kept in a save, tagged for the given murder.
    static Case Saved(SavedBoard b, int murder)
    {
        // Archived, so the case is not current, and it carries the tag text and an empty ID
        // question.
        var c = b.Panel.CreateNewCase(Case.CaseType.Main, Case.CaseStatus.ARCHIVED, false, "Whoever");
        c.mainStoryChapter = "sm3gm.murder:" + murder;
        c.resolveQuestions.Add(new Case.ResolveQuestion { inputType = Case.InputType.ID });
        return c;
    }

    static Case Opened(SavedBoard b)
    {
        // Steps up to 400 frames of 0.1 s, which is 40 seconds, until a Main case appears. Single
        // fails if more than one opened.
        for (int i = 0; i < 400 && Own(b).Length == 0; i++) Frames.Step(0.1f);
        return Own(b).Single();
    }

    [Fact]
    public void Second_murder_gets_a_case_of_its_own()
    {
        var b = Game.Start(1);
        var main = Scene(b, new[] { Murder(1) }, Murder(2));
        var own = Opened(b);
        Assert.Equal("New Murder Case", own.name);
        Assert.Equal("sm3gm.murder:2", own.mainStoryChapter);
        // The own case asks for killer 202 and holds victim 102's home. The main case still
        // expects only 201 after the game recomputes, and both murders stay active.
        Assert.Equal(new[] { "202" }, Answers(own));
        Assert.Contains("home102", own.caseElements.Select(e => e.id));
        Mc.UpdateCorrectResolveAnswers();
        Assert.Equal(new[] { "201" }, Answers(main));
        Assert.Equal(2, Mc.activeMurders.Count);
    }

    [Fact]
    public void A_closed_case_is_let_go_and_its_murder_gets_a_new_one()
    {
        var b = Game.Start(1);
        Scene(b, new[] { Murder(1) }, Murder(2));
        var closed = Opened(b);
        closed.caseStatus = Case.CaseStatus.CLOSED;
        b.Panel.activeCases.Remove(closed);
        var again = Opened(b);
        Frames.Run(16f, 0.1f);
        // The closed case object is not reused: a new case opens for murder 2, and the old one
        // keeps its name.
        Assert.NotSame(closed, again);
        Assert.Equal("sm3gm.murder:2", again.mainStoryChapter);
        Assert.Equal("New Murder Case", closed.name);
    }

    [Fact]
    public void Messages_are_held_back_while_a_case_opens()
    {
        var b = Game.Start(1);
        Scene(b, new[] { Murder(1) }, Murder(2));
        Opened(b);
        InterfaceController.Instance.NewGameMessage("New case");
        // Right after a case opens, the game's message is held back. After 5.1 seconds, messages
        // show again.
        Assert.DoesNotContain("New case", InterfaceController.Instance.shownMessages);
        Frames.Run(5.1f, 0.1f);
        InterfaceController.Instance.NewGameMessage("Later");
        Assert.Contains("Later", InterfaceController.Instance.shownMessages);
    }

    [Fact]
    public void No_case_for_an_unreported_body_or_a_killer_the_game_covers()
    {
        var b = Game.Start(1);
        var hidden = Murder(2);
        hidden.victim.death.reported = false;
        Scene(b, new[] { Murder(1), Murder(3) }, hidden);
        // Murder 2's body is unreported and murder 3 is covered by the main case, so 27 seconds
        // open no case.
        Frames.Run(27f, 0.1f);
        Assert.Empty(Own(b));
    }

    [Fact]
    public void Cases_are_found_again_after_a_load_by_tag_and_by_name()
    {
        var b = Game.Start(1);
        var tagged = Saved(b, 2);
        var named = b.Panel.CreateNewCase(Case.CaseType.Main, Case.CaseStatus.CURRENT_CASE, false, "Murder of Victim 3");
        Scene(b, new[] { Murder(1) }, Murder(2), Murder(3));
        Frames.Run(27f, 0.1f);
        // No new case opens. The archived case tagged for murder 2 and the current one named for
        // victim 3 are taken up, which makes two.
        Assert.Equal(2, Own(b).Length);
        Assert.Equal(new[] { "202" }, Answers(tagged));
        // a case that is not current is named by the game, through a wrapper made from its pointer
        Assert.Equal("Murder of Victim 2", tagged.name);
        // The case found by name gains the tag for murder 3 and the plug-in's case name.
        Assert.Equal("sm3gm.murder:3", named.mainStoryChapter);
        Assert.Equal("New Murder Case", named.name);
    }

    [Fact]
    public void A_case_about_a_killer_the_game_covers_is_renamed_once_and_left_out()
    {
        var b = Game.Start(1);
        var copy = Saved(b, 3);
        int found = Game.Logged("found case"), renamed = Game.Logged("renamed for closing");
        var first = Murder(1);
        var again = Murder(3);
        // Murder 3 shares murder 1's killer, whom the main case already covers.
        again.murderer = first.murderer;
        Scene(b, new[] { first }, again);
        // Over 60 seconds of passes, the copy is found once and renamed once, each measured
        // against the counts taken before.
        Frames.Run(60f, 0.1f);
        Assert.Equal("Duplicate case, close me", copy.name);
        Assert.Equal(found + 1, Game.Logged("found case"));
        Assert.Equal(renamed + 1, Game.Logged("renamed for closing"));
    }

    [Fact]
    public void Solving_the_own_case_finishes_its_murder_and_leaves_the_main_case()
    {
        var b = Game.Start(1);
        var main = Scene(b, new[] { Murder(1) }, Murder(2));
        var own = Opened(b);
        var m2 = Mc.activeMurders[1];
        own.resolveQuestions[0].input = "202";
        // Answering 202 solves the own case and its murder only. The main case stays current and
        // active, and murder 1 is not solved.
        own.Resolve();
        Assert.True(own.isSolved);
        Assert.Equal("New Murder Case (finished)", own.name);
        Assert.Equal(MurderController.MurderState.SOLVED, m2.state);
        Assert.Equal(Case.CaseStatus.CURRENT_CASE, main.caseStatus);
        Assert.Contains(main, b.Panel.activeCases);
        Assert.NotEqual(MurderController.MurderState.SOLVED, Mc.activeMurders[0].state);
        // The solved murder moves from activeMurders to inactiveMurders on the next frame.
        Frames.Step();
        Assert.DoesNotContain(m2, Mc.activeMurders);
        Assert.Contains(m2, Mc.inactiveMurders);
    }

    [Fact]
    public void Murders_solved_while_the_game_starts_are_marked_after_it_started()
    {
        var b = Game.Start(1);
        var m = Murder(4);
        Mc.activeMurders.Add(m);
        CityConstructor.Instance.solvedInSave.Add(m);
        // A murder listed as solved in the save is held until StartGame has run, then marked
        // solved and moved to inactive.
        CityConstructor.Instance.StartGame();
        Assert.True(Game.Logged("held 'solved' for murder 4 until the game has started") > 0);
        Assert.Equal(MurderController.MurderState.SOLVED, m.state);
        Assert.Contains(m, Mc.inactiveMurders);
        Assert.DoesNotContain(m, Mc.activeMurders);
    }

    [Fact]
    public void No_case_when_another_plugin_splits_cases()
    {
        // A private static field of MurderCases, read by reflection. It is set to -1 before the
        // other plug-in loads and again in finally, so no value left by one test reaches another.
        var cache = typeof(MurderCases).GetField("motivesSplit", BindingFlags.NonPublic | BindingFlags.Static);
        var b = Game.Start(1);
        cache.SetValue(null, -1);
        IL2CPPChainloader.Instance.Load(typeof(Motives));
        try
        {
            Scene(b, new[] { Murder(1) }, Murder(2));
            Frames.Run(27f, 0.1f);
            Assert.Empty(Own(b));
        }
        finally
        {
            // Removing the plug-in from the chainloader's list keeps it out of later tests.
            IL2CPPChainloader.Instance.Plugins.Remove("tester.sodmotives");
            cache.SetValue(null, -1);
        }
    }

    [Fact]
    public void With_the_option_off_only_solved_murders_are_retired()
    {
        var b = Game.Start(1);
        Scene(b, new[] { Murder(1) }, Murder(2));
        // The option is turned off after the scene is built. A solved murder is still moved to
        // inactiveMurders, but no own case opens.
        Plugin.OneCasePerMurder.Value = false;
        var m1 = Mc.activeMurders[0];
        m1.state = MurderController.MurderState.SOLVED;
        Frames.Run(27f, 0.1f);
        Assert.Empty(Own(b));
        Assert.Contains(m1, Mc.inactiveMurders);
    }
}
