/*
 * Stand-in for the game's own classes (global namespace), not the game: only the members the
 * plug-in calls, each with a plain body that does the game's part from its input. Methods that a
 * Harmony patch targets take the parameter names the patches use. The game keeps pins inside its
 * old frame, CasePanelController.OldFrame (half-sizes), as the plug-in expects it to.
 */
using System;
using System.Linq;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class Case : Il2CppSystem.Object
{
    public enum CaseType { Main, Murder, SideJob, Custom }
    public enum CaseStatus { CURRENT_CASE, HANDED_IN, ARCHIVED, CLOSED }
    public enum InputType { ID, Location, Item, Text }

    // The state a wrapper shares with the case it was made from (new Case(pointer)).
    readonly Case self;
    string _name, _chapter;
    CaseStatus _status;
    bool _solved;

    public Case() { self = this; }
    public Case(IntPtr ptr) : base(ptr) { self = Native(ptr) as Case ?? this; }

    public string name { get => self._name; set => self._name = value; }
    public string mainStoryChapter { get => self._chapter; set => self._chapter = value; }
    public CaseStatus caseStatus { get => self._status; set => self._status = value; }
    public bool isSolved { get => self._solved; set => self._solved = value; }
    public int id;
    public CaseType caseType;
    public SideJob job;
    public List<Objective> currentActiveObjectives = new List<Objective>();
    public List<Objective> inactiveCurrentObjectives = new List<Objective>();
    public List<Objective> endedObjectives = new List<Objective>();
    public List<CaseElement> caseElements = new List<CaseElement>();
    public List<ResolveQuestion> resolveQuestions = new List<ResolveQuestion>();

    public class Objective : Il2CppSystem.Object { }

    public class CaseElement : Il2CppSystem.Object
    {
        public string id, n;
        public Vector2 v;
        public PinnedItemController pinnedController;
        public InterfaceControls.EvidenceColours color;
        public bool co, m;
        public List<Evidence.DataKey> dk = new List<Evidence.DataKey>();
    }

    public class ResolveQuestion : Il2CppSystem.Object
    {
        public string name, input;
        public InputType inputType;
        public List<string> correctAnswers = new List<string>();
        public bool isCorrect, isValid;

        public void UpdateCorrect(Case forCase) => isCorrect = input != null && correctAnswers.Contains(input);
        public void UpdateValid(Case forCase) => isValid = !string.IsNullOrEmpty(input);
    }

    /// <summary>Hands the case in: solved when every answer is right, and then the game closes its murder.</summary>
    public void Resolve()
    {
        foreach (var q in self.resolveQuestions) q.UpdateCorrect(this);
        isSolved = self.resolveQuestions.Count > 0 && self.resolveQuestions.All(q => q.isCorrect);
        if (isSolved) MurderController.Instance?.OnCaseSolved();
    }

    public void ValidationCheck() { foreach (var q in self.resolveQuestions) q.UpdateValid(this); }
    public void OnQuestionProgressChange() => ValidationCheck();

    /// <summary>Names the case after the current murder's victim.</summary>
    public void ApplyMonikerToCaseCheck()
    {
        var v = MurderController.Instance?.currentVictim;
        if (v != null) name = "Murder of " + v.GetCitizenName();
    }
}

public class SideJob : Il2CppSystem.Object
{
    public enum JobState { Posted, Started, Finished }
    public int jobID;
    public bool failed, accepted;
    public JobState state;
    public Case thisCase;
}

public class SideJobController : MonoBehaviour
{
    public static SideJobController Instance;
    public Dictionary<int, SideJob> allJobsDictionary = new Dictionary<int, SideJob>();
}

public static class InterfaceControls
{
    public enum EvidenceColours { RED, BLUE, YELLOW, GREEN, PURPLE, WHITE, BLACK }
}

public static class Strings
{
    public enum Casing { Unchanged, LowerCase, UpperCase, FirstLetterCaptial }
    /// <summary>The game's string table: (dictionary, key) to text.</summary>
    public static readonly System.Collections.Generic.Dictionary<(string, string), string> Table = new()
    {
        [("ui.gamemessage", "job information updated!")] = "Job information updated!",
    };
    public static string Get(string dictionary, string key, Casing casing) => Table.TryGetValue((dictionary, key), out var s) ? s : key;
}

public class Interactable : Il2CppSystem.Object { }

public class Evidence : Il2CppSystem.Object
{
    public enum DataKey { NAME, Name, photo }
    public string evID, name;
    public Interactable interactable;

    public string GetNameForDataKey(DataKey key) => name;

    /// <summary>The element this evidence is pinned as on the open case, or null.</summary>
    public Case.CaseElement GetPinned(List<DataKey> keys)
        => CasePanelController.Instance?.activeCase?.caseElements.FirstOrDefault(e => e.id == evID);
}

public class EvidenceCitizen : Evidence { }
public class EvidenceLocation : Evidence { }
public class EvidenceTime : Evidence { }
public class EvidenceReceipt : Evidence { }
public class EvidenceFingerprint : Evidence { }

public class GameplayControls : MonoBehaviour
{
    public static GameplayControls Instance;
    public int maxCases = 5;
}

public class GameplayController : MonoBehaviour
{
    public static GameplayController Instance;
    public Dictionary<string, Evidence> evidenceDictionary = new Dictionary<string, Evidence>();
}

public class InterfaceController : MonoBehaviour
{
    public static InterfaceController Instance;
    public bool desktopMode;
    public List<PinnedItemController> selectedPinned = new List<PinnedItemController>();
    /// <summary>Every message shown, in order.</summary>
    public readonly System.Collections.Generic.List<string> shownMessages = new System.Collections.Generic.List<string>();

    public void NewGameMessage(string newMessage) => shownMessages.Add(newMessage);
}

public class StringController : MonoBehaviour
{
    public RectTransform fromRect, toRect;

    /// <summary>Lays the string between its two ends.</summary>
    public void UpdatePosition()
    {
        var rt = transform;
        if (fromRect == null || toRect == null || rt.parent == null) return;
        Vector2 a = rt.parent.InverseTransformPoint(fromRect.position), b = rt.parent.InverseTransformPoint(toRect.position);
        rt.localPosition = (a + b) / 2;
        rt.sizeDelta = new Vector2((b - a).magnitude, rt.sizeDelta.y);
    }
}

public class PinnedItemController : MonoBehaviour
{
    public RectTransform rect;
    public Case.CaseElement caseElement;
    public Evidence evidence;
    public DragCasePanel dragController;
    public bool isDragging, isSelected;
    public List<StringController> connectedStrings = new List<StringController>();

    public void Setup(Case.CaseElement newElement)
    {
        caseElement = newElement;
        newElement.pinnedController = this;
        SetPostion(newElement.v);
    }

    /// <summary>Places the pin, kept inside the old frame.</summary>
    public void SetPostion(Vector2 newPos)
    {
        var f = CasePanelController.OldFrame;
        rect.anchoredPosition = new Vector2(Mathf.Clamp(newPos.x, -f.x, f.x), Mathf.Clamp(newPos.y, -f.y, f.y));
    }

    public void AutoPinPostion() => rect.anchoredPosition = Vector2.zero;

    public void OnPointerDown(PointerEventData eventData) => dragController?.OnPointerDown(eventData);
    public void OnDrag(PointerEventData eventData) => dragController?.OnDrag(eventData);
    public void OnPointerUp(PointerEventData eventData) => isDragging = false;
    public void OnEndDrag(PointerEventData eventData) => Drop();
    /// <summary>A pad drop ends the drag itself, without OnEndDrag.</summary>
    public void ForcePointerUp() => Drop();
    void Drop()
    {
        isDragging = false;
        if (caseElement != null) caseElement.v = rect.anchoredPosition;
    }
    public void OnMoveThis() => isDragging = true;
    public void ForceDrag() => isDragging = true;
    public void ForceCancelDrag() => isDragging = false;

    void Paint(InterfaceControls.EvidenceColours c) { if (caseElement != null) caseElement.color = c; }
    public void SetColourRed() => Paint(InterfaceControls.EvidenceColours.RED);
    public void SetColourBlue() => Paint(InterfaceControls.EvidenceColours.BLUE);
    public void SetColourYellow() => Paint(InterfaceControls.EvidenceColours.YELLOW);
    public void SetColourGreen() => Paint(InterfaceControls.EvidenceColours.GREEN);
    public void SetColourPurple() => Paint(InterfaceControls.EvidenceColours.PURPLE);
    public void SetColourWhite() => Paint(InterfaceControls.EvidenceColours.WHITE);
    public void SetColourBlack() => Paint(InterfaceControls.EvidenceColours.BLACK);
}

/// <summary>The drag handle of a pin.</summary>
public class DragCasePanel : MonoBehaviour
{
    public PinnedItemController itemController;
    public RectTransform panelRect, pinnedContainer;
    public Vector2 pointerOffset;

    Vector2 Local(Vector2 screen) => pinnedContainer.InverseTransformPoint(screen);

    public void OnPointerDown(PointerEventData data)
    {
        pointerOffset = Local(data.position) - panelRect.anchoredPosition;
        if (itemController != null) itemController.isDragging = true;
    }
    public void OnDrag(PointerEventData data) => SetPositionCursor(data.position, pointerOffset);
    public void ForceDrag(Vector2 cursorPosition) => SetPositionCursor(cursorPosition, pointerOffset);
    public void ForceDragController(Vector2 newLocalPosition) => SetPositionDirect(newLocalPosition);

    public void SetPositionCursor(Vector2 pointerPosition, Vector2 offset)
        => SetPositionDirect(ClampToCorkboard(ClampCursor(Local(pointerPosition))) - offset);

    public void SetPositionDirect(Vector2 newPosition) => panelRect.anchoredPosition = ClampToCorkboard(RadiusClamp(newPosition));

    /// <summary>Keeps the cursor on the pins' container.</summary>
    public Vector2 ClampCursor(Vector2 cursor)
    {
        var r = pinnedContainer.rect;
        return new Vector2(Mathf.Clamp(cursor.x, r.x, r.x + r.width), Mathf.Clamp(cursor.y, r.y, r.y + r.height));
    }

    public Vector2 ClampToCorkboard(Vector2 pos)
    {
        var f = CasePanelController.OldFrame;
        return new Vector2(Mathf.Clamp(pos.x, -f.x, f.x), Mathf.Clamp(pos.y, -f.y, f.y));
    }

    /// <summary>Keeps the place within the old frame's corner distance of the middle.</summary>
    public Vector2 RadiusClamp(Vector2 pos)
    {
        float r = CasePanelController.OldFrame.magnitude;
        return pos.magnitude > r ? pos * (r / pos.magnitude) : pos;
    }
}

public class ZoomContent : MonoBehaviour
{
    public UnityEngine.UI.ScrollRect scroll;
    public float zoom = 1f;
    public Vector2 normalSize, zoomLimit;
    public RectTransform containerRect, window;
    public string zoomAxis;

    public void Awake() { }
}

public class ContextMenuController : MonoBehaviour
{
    public class ContextMenuButtonSetup
    {
        public string commandString, overrideText;
        public bool useText;
    }

    /// <summary>The menu's entries: the game's own ones, set when the menu is made.</summary>
    public List<ContextMenuButtonSetup> menuButtons = new List<ContextMenuButtonSetup>();
    public MonoBehaviour commandObject;
    public readonly System.Collections.Generic.List<ContextButtonController> spawned = new System.Collections.Generic.List<ContextButtonController>();
    public bool isOpen;
    public string lastCommand;

    /// <summary>Opens the menu with a button for each entry.</summary>
    public void OpenMenu()
    {
        spawned.Clear();
        foreach (var s in menuButtons) spawned.Add(new ContextButtonController { setup = s, cmc = this });
        isOpen = true;
    }

    public void OnCommand(ContextButtonController button) { lastCommand = button.setup.commandString; ForceClose(); }
    public void ForceClose() { isOpen = false; spawned.Clear(); }
}

public class ContextButtonController
{
    public ContextMenuController.ContextMenuButtonSetup setup;
    public ContextMenuController cmc;
    public void OnLeftClick() => cmc.OnCommand(this);
}

public class CaseButtonController : MonoBehaviour
{
    public Case thisCase;
    public string text;
    public void UpdateVisuals() => text = thisCase?.name;
    public void OnLeftClick() => CasePanelController.Instance.SetActiveCase(thisCase);
}

public class CasePanelController : MonoBehaviour
{
    public static CasePanelController Instance;
    /// <summary>Half-sizes of the frame the game keeps pins in.</summary>
    public static Vector2 OldFrame = new Vector2(2000f, 1500f);
    public List<Case> activeCases = new List<Case>();
    public Case activeCase;
    public List<CaseButtonController> spawnedCaseButtons = new List<CaseButtonController>();
    public List<PinnedItemController> spawnedPins = new List<PinnedItemController>();
    public RectTransform corkBoard, pinnedContainer, caseButtonRow;
    int lastCaseId;

    public Case CreateNewCase(Case.CaseType newType, Case.CaseStatus newStatus, bool makeActive, string newName)
    {
        var c = new Case { id = ++lastCaseId, caseType = newType, caseStatus = newStatus, name = newName };
        activeCases.Add(c);
        var go = new GameObject("CaseButton " + c.id);
        go.transform.SetParent(caseButtonRow, false);
        go.transform.sizeDelta = new Vector2(100f, 40f);
        var b = go.AddComponent<CaseButtonController>();
        b.thisCase = c;
        b.UpdateVisuals();
        spawnedCaseButtons.Add(b);
        if (makeActive || activeCase == null) SetActiveCase(c);
        return c;
    }

    /// <summary>Opens a case on the board, its pins spawned.</summary>
    public void SetActiveCase(Case newCase)
    {
        activeCase = newCase;
        foreach (var p in spawnedPins) p.gameObject.SetActive(false);
        spawnedPins.Clear();
        if (newCase != null) foreach (var e in newCase.caseElements) Spawn(e);
    }

    /// <summary>Steps to the next or previous open case, in the list's order.</summary>
    public void ShoulderNavigate(bool right)
    {
        if (activeCases.Count == 0) return;
        int i = activeCases.IndexOf(activeCase);
        SetActiveCase(activeCases[((i + (right ? 1 : -1)) % activeCases.Count + activeCases.Count) % activeCases.Count]);
    }

    public PinnedItemController Spawn(Case.CaseElement e)
    {
        var go = new GameObject("Pin " + e.n);
        go.transform.SetParent(pinnedContainer, false);
        go.transform.sizeDelta = new Vector2(180f, 240f);
        var pic = go.AddComponent<PinnedItemController>();
        pic.rect = go.transform;
        pic.evidence = GameplayController.Instance != null && GameplayController.Instance.evidenceDictionary.TryGetValue(e.id, out var ev) ? ev : null;
        var d = go.AddComponent<DragCasePanel>();
        d.itemController = pic; d.panelRect = pic.rect; d.pinnedContainer = pinnedContainer;
        pic.dragController = d;
        pic.Setup(e);
        spawnedPins.Add(pic);
        return pic;
    }

    public void PinToCasePanel(Case forCase, Evidence evidence, Evidence.DataKey key, bool forceAutoPin, Vector2 position, bool openCaseBoard)
        => PinToCasePanel(forCase, evidence, new List<Evidence.DataKey> { key }, forceAutoPin, position, openCaseBoard);

    /// <summary>Pins evidence to a case, unless it is there already.</summary>
    public void PinToCasePanel(Case forCase, Evidence evidence, List<Evidence.DataKey> keys, bool forceAutoPin, Vector2 position, bool openCaseBoard)
    {
        if (forCase.caseElements.Any(e => e.id == evidence.evID)) return;
        var el = new Case.CaseElement { id = evidence.evID, n = evidence.name, v = position };
        el.dk.AddRange(keys);
        forCase.caseElements.Add(el);
        if (activeCase == forCase) Spawn(el);
    }

    public void UnPinFromCasePanel(Case forCase, Evidence evidence, List<Evidence.DataKey> keys, bool removeStrings, Case.CaseElement element)
    {
        forCase.caseElements.Remove(element);
        var pin = spawnedPins.FirstOrDefault(p => p.caseElement == element);
        if (pin == null) return;
        spawnedPins.Remove(pin);
        pin.gameObject.SetActive(false);
    }

    /// <summary>Redraws the open case's pins at their saved places.</summary>
    public void UpdatePinned() { foreach (var p in spawnedPins) p.SetPostion(p.caseElement.v); }
    public void UpdateStrings() { foreach (var p in spawnedPins) foreach (var s in p.connectedStrings) s.UpdatePosition(); }

    public void DisplayCorrectMurderQuestions() { foreach (var q in activeCase.resolveQuestions) q.UpdateValid(activeCase); }
    public void ValidateCase() => activeCase?.Resolve();
}

public class NewGameLocation : Il2CppSystem.Object
{
    public string name;
    public Evidence evidenceEntry;
}

public class NewAddress : NewGameLocation { }

public class Human : Il2CppSystem.Object
{
    public class Death : Il2CppSystem.Object
    {
        public bool reported;
        public NewGameLocation location;
        public NewGameLocation GetDeathLocation() => location;
    }

    public int humanID;
    public string citizenName;
    public bool isDead, removedFromWorld;
    public Death death;
    public NewGameLocation currentGameLocation;
    public string GetCitizenName() => citizenName;
}

public class MurderPreset : Il2CppSystem.Object { public string name; }
public class MurderMO : Il2CppSystem.Object { public string name; }

public class MurderController : MonoBehaviour
{
    public enum MurderState { NONE, FULLY_DISCOVERED, CASE_CREATED, UNSOLVED, SOLVED }

    public class Murder : Il2CppSystem.Object
    {
        public int murderID, victimSiteID, addressID;
        public Human victim, murderer;
        public MurderState state;
        public MurderPreset preset;
        public MurderMO mo;
        public bool victimSiteIsStreet;

        public void SetMurderState(MurderState newState, bool forceUpdate, bool triggerEvents) => state = newState;
    }

    public static MurderController Instance;
    public List<Murder> activeMurders = new List<Murder>(), inactiveMurders = new List<Murder>();
    public Human currentMurderer, currentVictim;
    public NewGameLocation currentVictimSite;
    public MurderPreset murderPreset;
    public MurderMO chosenMO;
    public Case currentActiveCase;

    /// <summary>Gives the current case its questions: who the killer is.</summary>
    public void UpdateResolveQuestions(bool forceUpdate)
    {
        var c = currentActiveCase;
        if (c == null || (!forceUpdate && c.resolveQuestions.Any(q => q.inputType == Case.InputType.ID))) return;
        c.resolveQuestions.Clear();
        c.resolveQuestions.Add(new Case.ResolveQuestion { name = "Who is the killer?", inputType = Case.InputType.ID });
    }

    /// <summary>The killer question's answers: the murderers of the active murders.</summary>
    public void UpdateCorrectResolveAnswers()
    {
        var q = currentActiveCase?.resolveQuestions.FirstOrDefault(x => x.inputType == Case.InputType.ID);
        if (q == null) return;
        q.correctAnswers.Clear();
        foreach (var m in activeMurders)
            if (m?.murderer != null) q.correctAnswers.Add(m.murderer.humanID.ToString());
    }

    /// <summary>The murder case is solved: its murders are solved and the case is closed.</summary>
    public void OnCaseSolved()
    {
        foreach (var m in activeMurders.ToArray())
            if (m.murderer == currentMurderer) m.SetMurderState(MurderState.SOLVED, true, true);
        var c = currentActiveCase;
        if (c == null) return;
        c.caseStatus = Case.CaseStatus.CLOSED;
        CasePanelController.Instance?.activeCases.Remove(c);
    }
}

public class SessionData : MonoBehaviour
{
    public static SessionData Instance;
    public bool startedGame;
}

public class CityData : MonoBehaviour
{
    public static CityData Instance;
    public Dictionary<int, NewAddress> addressDictionary = new Dictionary<int, NewAddress>();
}

public class CityConstructor : MonoBehaviour
{
    public static CityConstructor Instance;
    /// <summary>The murders the loaded save holds as solved.</summary>
    public System.Collections.Generic.List<MurderController.Murder> solvedInSave = new System.Collections.Generic.List<MurderController.Murder>();

    public void StartGame()
    {
        foreach (var m in solvedInSave) m.SetMurderState(MurderController.MurderState.SOLVED, true, false);
        SessionData.Instance.startedGame = true;
    }
}
