/*
 * Part of the stand-in game: builds the case board as a loaded save has it, for the example and
 * the tests. A canvas the size of the screen holds the case bar (its row of case buttons) and the
 * board's window, whose scroll content is the zoom panel ContentContainer (axis CaseBoard) with
 * BG, Strings, the cork board and the pins' container. The first case is open, with pins of
 * people, places, times, documents, traces and other evidence, and a string between two pins.
 * The interface and gameplay controllers are made and set as the game's instances.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Build pins Screen at 1920 by 1080 and CasePanelController.OldFrame at 2000 by 1500. It puts
/// every controller on one Controllers object, and it gives each pin an evID made from its native
/// pointer before adding it to the evidence dictionary and pinning it to the first case. With cases
/// set to 0, no pin and no string is made.
/// </summary>
public class SavedBoard
{
    public RectTransform Canvas, Bar, Row, Window, Content, BG, Strings, CorkBoard, Pinned;
    public ZoomContent Zoom;
    public ScrollRect Scroll;
    public CasePanelController Panel;
    public StringController String;

    static RectTransform Part(string name, RectTransform parent, float w, float h)
    {
        var rt = new GameObject(name).transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    static T Controller<T>(GameObject host) where T : Component => host.AddComponent<T>();

    public static SavedBoard Build(int cases = 3)
    {
        var b = new SavedBoard();
        Screen.width = 1920; Screen.height = 1080;
        CasePanelController.OldFrame = new Vector2(2000f, 1500f);
        var host = new GameObject("Controllers");
        InterfaceController.Instance = Controller<InterfaceController>(host);
        InterfaceController.Instance.desktopMode = true;
        GameplayControls.Instance = Controller<GameplayControls>(host);
        GameplayController.Instance = Controller<GameplayController>(host);
        SideJobController.Instance = Controller<SideJobController>(host);
        MurderController.Instance = Controller<MurderController>(host);
        SessionData.Instance = Controller<SessionData>(host);
        SessionData.Instance.startedGame = true;
        CityData.Instance = Controller<CityData>(host);
        CityConstructor.Instance = Controller<CityConstructor>(host);
        EventSystem.current = Controller<EventSystem>(host);

        b.Canvas = new GameObject("Canvas").transform;
        b.Canvas.sizeDelta = new Vector2(1920, 1080);
        b.Canvas.anchoredPosition = new Vector2(960, 540);

        b.Bar = Part("CaseBar", b.Canvas, 900, 50);
        b.Bar.anchoredPosition = new Vector2(0, 500);
        b.Row = Part("Row", b.Bar, 0, 40);
        b.Row.anchorMin = b.Row.anchorMax = b.Row.pivot = new Vector2(0, .5f);

        b.Window = Part("CaseBoardWindow", b.Canvas, 1920, 1000);
        b.Scroll = b.Window.gameObject.AddComponent<ScrollRect>();
        b.Content = Part("ContentContainer", b.Window, 4000, 3000);
        b.Zoom = b.Content.gameObject.AddComponent<ZoomContent>();
        b.Zoom.scroll = b.Scroll; b.Zoom.containerRect = b.Content; b.Zoom.window = b.Window;
        b.Zoom.zoomAxis = "CaseBoard"; b.Zoom.normalSize = new Vector2(4000, 3000); b.Zoom.zoomLimit = new Vector2(0.3f, 2f);
        b.Scroll.content = b.Content; b.Scroll.viewport = b.Window;
        b.BG = Part("BG", b.Content, 4000, 3000);
        b.BG.gameObject.AddComponent<Image>();
        b.Strings = Part("Strings", b.Content, 0, 0);
        b.Strings.anchorMin = Vector2.zero; b.Strings.anchorMax = Vector2.one;
        b.CorkBoard = Part("CorkBoard", b.Content, 4000, 3000);
        b.Pinned = Part("Pinned", b.Content, 4000, 3000);

        var cp = b.Panel = Controller<CasePanelController>(host);
        CasePanelController.Instance = cp;
        cp.corkBoard = b.CorkBoard; cp.pinnedContainer = b.Pinned; cp.caseButtonRow = b.Row;
        for (int i = 1; i <= cases; i++) cp.CreateNewCase(Case.CaseType.Custom, Case.CaseStatus.CURRENT_CASE, false, "Case " + i);

        (Evidence ev, Vector2 at)[] pins =
        {
            (new EvidenceCitizen { name = "Carl Dunn" }, new Vector2(-600, 400)),
            (new EvidenceCitizen { name = "Anna Berg" }, new Vector2(-200, 400)),
            (new EvidenceLocation { name = "Apartment 12" }, new Vector2(300, 300)),
            (new EvidenceTime { name = "10:45" }, new Vector2(700, -100)),
            (new EvidenceReceipt { name = "Receipt" }, new Vector2(-500, -300)),
            (new EvidenceFingerprint { name = "Fingerprint" }, new Vector2(100, -500)),
            (new Evidence { name = "Note" }, new Vector2(900, 500)),
        };
        for (int i = 0; i < pins.Length && cases > 0; i++)
        {
            pins[i].ev.evID = "ev" + pins[i].ev.Pointer;
            GameplayController.Instance.evidenceDictionary[pins[i].ev.evID] = pins[i].ev;
            cp.PinToCasePanel(cp.activeCases[0], pins[i].ev, Evidence.DataKey.Name, false, pins[i].at, false);
        }
        if (cp.spawnedPins.Count >= 2)
        {
            var s = Part("String", b.Strings, 10, 4);
            s.anchorMin = s.anchorMax = new Vector2(0, .5f);
            b.String = s.gameObject.AddComponent<StringController>();
            b.String.fromRect = cp.spawnedPins[0].rect; b.String.toRect = cp.spawnedPins[1].rect;
            cp.spawnedPins[0].connectedStrings.Add(b.String); cp.spawnedPins[1].connectedStrings.Add(b.String);
            b.String.UpdatePosition();
        }
        return b;
    }
}
