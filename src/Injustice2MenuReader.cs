/*
 * Turns a game's menu interface into speech by hooking native functions that are located through
 * byte-pattern scans. The text-apply detour stores every displayed string by element path in
 * _textByName, stamped with a global write sequence and a tick, and raises pending flags for the
 * screens whose texts just changed. The state, focus and localize detours add focus, visual-state
 * and dialogue events in the same way. OnFrame then runs one handler per screen. Each handler
 * waits a short settle time after its flag, rebuilds a line from the freshest recorded texts, and
 * speaks it unless it repeats the last line. TryInstall must run before any detour can fire, and
 * Dispose disables every hook.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AccessKit.Core;
using AccessKit.Speech;
using Reloaded.Hooks.Definitions;

namespace AccessKit.Games.Injustice2;

/// <summary>
/// Reads the Scaleform menu.
///
/// Grid focus arrives through two GainFocus overloads:
///   GainFocus(grid, index, …)   index is a flat row-major index over all cells,
///                               including empty placeholders.
///   GainFocus(grid, elem, x, y) x is resolved the same way as the index.
/// grid+40 is the total cell count including empties and grid+80 points at one
/// flag per slot. Counting only the slots whose flag is zero gives the spoken
/// "n of m" position.
/// </summary>
internal sealed class Injustice2MenuReader : IGameReader, IDisposable
{
    /// <summary>
    /// Byte patterns passed to SigScan.Find in TryInstall, one per native function. A result of
    /// zero means the pattern was not found, and TryInstall then skips that hook or delegate.
    /// </summary>
    private const string SIG_GAIN_INDEX =
        "48 89 5C 24 08 48 89 6C 24 10 48 89 74 24 18 " +
        "57 48 83 EC 20 48 8B 79 20 33 F6 4C 8B 59 30 " +
        "48 8B E9 44 8B 49 38 44 8B C6";
    private const string SIG_GAIN_COORD =
        "40 53 48 83 EC 20 41 8B D0 45 8B C1 E8 ?? ?? ?? ?? 48 8B D8 48 85 C0 " +
        "74 1F F6 80 90 00 00 00 02";
    private const string SIG_SELECTED =
        "48 89 5C 24 08 48 89 6C 24 10 48 89 74 24 18 48 89 7C 24 20 41 56 48 83 EC " +
        "20 41 8B F0 41 8B F9 8B D6 45 8B C1 48 8B D9";
    private const string SIG_APPLY  =
        "40 57 48 83 EC 30 48 C7 44 24 20 FE FF FF FF 48 89 5C 24 48 48 89 74 24 50 " +
        "48 8B FA 48 8B D9 48 8B 49 30 48 85 C9";
    private const string SIG_CELLGETTER =
        "48 89 74 24 10 57 48 83 EC 40 48 8B F1 E8 ?? ?? ?? ?? 8B F8 85 C0 0F 88 BB " +
        "00 00 00 3B 86 B8 00 00 00";
    // UIInterfaceObject::UpdateVisualState — hooked to catch each element's
    // new AS state (e.g. "GainFocus", "Selected", "BuildOn").
    private const string SIG_STATE =
        "40 57 48 83 EC 30 48 C7 44 24 20 FE FF FF FF 48 89 5C 24 48 48 89 74 24 50 " +
        "48 8B F2 48 8B F9 83 79 38 00 74 56";

    // UIObject::Localize(char* section, char* key, char* default,
    //                    char* package) returning wchar_t*
    private const string SIG_LOCALIZE =
        "48 89 5C 24 08 48 89 6C 24 10 48 89 74 24 18 57 48 83 EC 20 48 83 3D " +
        "?? ?? ?? ?? 00 49 8B E9";

    /// <summary>
    /// Offsets read by ElementName: the element's path-string pointer sits at +32 and its length, a
    /// 32-bit int, at +40. ElementName checks 12 readable bytes from +32 so that both reads are
    /// covered.
    /// </summary>
    private const int ELEM_NAME_PTR = 32;
    private const int ELEM_NAME_LEN = 40;
    private const int GRID_COUNT = 40;
    private const int GRID_FLAGS = 80;
    private const int GRID_CAP = 184;

    /// <summary>
    /// Hook handles are kept so that each detour can call the original through OriginalFunction and
    /// so that Dispose can disable them. A handle stays null when its pattern was not found, and
    /// then its detour is never installed.
    /// </summary>
    private IHook<PainterDelegate>? _gainIndexHook;
    private IHook<PainterDelegate>? _gainCoordHook;
    private IHook<PainterDelegate>? _selectedHook;
    private IHook<ApplyDelegate>? _applyHook;
    private IHook<StateDelegate>? _stateHook;
    private IHook<LocalizeDelegate>? _localizeHook;
    /// <summary>
    /// Called directly rather than hooked: ResolveSelection uses it to turn a grid index into a
    /// cell element. While it is null, every focus leaves the cell unresolved and count at zero, so
    /// HandleSelection drops the focus.
    /// </summary>
    private CellGetterDelegate? _cellGetter;
    /// <summary>
    /// LocalizeDetour appends strategy lines to _strategyText while _strategyPending is set.
    /// HandleStrategy speaks the joined text once 220 ms have passed since the last appended line,
    /// and _lastStrategy with its tick suppresses a repeat within 5 s.
    /// </summary>
    private volatile bool _strategyPending;
    private int _strategyTick;
    private string? _strategyText;
    private string? _lastStrategy;
    private string? _lastLocDiag;
    /// <summary>
    /// Incremented once for every recorded text write. Its values order writes across all paths,
    /// and handlers subtract small windows from a saved value to decide which texts belong to the
    /// same paint pass.
    /// </summary>
    private long _applySeq;

    // Every text written to the UI, keyed by element path: text, element, write sequence, tick.
    private readonly ConcurrentDictionary<string, (string Text, nint Item, long Seq, int Tick)> _textByName = new();

    /// <summary>
    /// Snapshot of the latest grid focus. ResolveSelection writes it and HandleSelection reads it:
    /// the grid pointer, the count of filled cells, the 1-based position, and the resolved name,
    /// value and description texts.
    /// </summary>
    private nint _selGrid;
    private int _selCount;
    private int _selPos;
    private string? _selName;
    private string? _selValue;
    private string? _selDesc;
    private volatile bool _selPending;          // selection changed, awaiting announcement
    private string? _curPrefix;                 // current cell's element-path prefix
    private string? _curValue;                  // live value of the selected cell
    /// <summary>
    /// Lower-cased path of the focused cell, tested by the gear, portal, dye and stat helpers. An
    /// empty string stands for no resolved cell.
    /// </summary>
    private string _selCellLow = "";
    /// <summary>
    /// Last gear-slot callout added to a selection line. For non-unlock cards, GearCardFields
    /// strips it from the end of the character text so the slot is not spoken twice.
    /// </summary>
    private string _lastSlotName = "";
    private volatile bool _gearCardPending;     // gear card text arrived
    private int _gearCardTick;
    /// <summary>
    /// Write sequence of the first character-text write in a gear-card burst. GearCardLine only
    /// looks at writes from 4 before it onward.
    /// </summary>
    private long _gearCardBaseline;
    private string? _lastGearCard;
    private int _lastGearCardTick;
    private bool _gearUnlockFocus;
    private bool _cellHasInlineCard;
    private volatile bool _heroPending;         // hero card repainted
    private int _heroTick;
    private int _lastHeroTick;
    private string? _lastHero;
    private volatile bool _announced;           // this selection was already spoken
    private string? _lastLine;
    /// <summary>
    /// The spoken line and the grid it came from. An identical line on a different grid pointer is
    /// still announced.
    /// </summary>
    private nint _lastLineGrid;
    private int _lastGridTick;
    private string? _lastFull;
    private string _lastControls = "";
    private volatile bool _dualPending;         // dual-grid focus/name event arrived
    private string? _dualNameKey;
    private int _dualPlayer;
    /// <summary>
    /// Sequence at the moment of dual focus. The name text must be written after it before
    /// HandleStateScreens speaks. The arena path sets long.MinValue so that any text already
    /// recorded qualifies.
    /// </summary>
    private long _dualFocusSeq;
    private int _dualTick;
    private string? _lastDualSpoken;
    private volatile bool _tabPending;          // tab-grid focus arrived
    private string? _tabName;
    private string? _lastTabSpoken;
    private bool _queueNextItem;                // next selection line joins the tab speech
    private volatile bool _confirmPending;      // confirm-dialog option focus arrived
    private string? _confirmOption;
    private string? _lastConfirmSpoken;
    private volatile bool _confirmActive;       // a yes/no confirm is displayed
    private volatile bool _confirmHeaderPending;
    private string? _confirmHeader;
    private bool _confirmQueueOption;
    private int _confirmTick;                   // last time a confirm-cell state fired
    private string? _pressStartText;
    private volatile bool _pressStartPending;
    private string? _lastPressStartSpoken;
    private int _lastPressStartTick;
    private volatile bool _pressStartVisible;
    private string? _chapScene; private string? _chapName;
    private string? _lastChapSpoken;
    private volatile bool _chapPending;
    private int _lastChapTick;
    private string? _dlgMsg; private string? _dlgYes; private string? _dlgNo;
    private string? _dlgYesBtn; private string? _dlgNoBtn;
    private string? _lastDlgSpoken;
    /// <summary>
    /// Dialog option texts are attached only when their write sequence is within 16 of the
    /// message's. They start at long.MinValue, and until an option is first written its text is
    /// still null, so the null check excludes it first.
    /// </summary>
    private long _dlgMsgSeq;
    private long _dlgYesSeq = long.MinValue;
    private long _dlgNoSeq = long.MinValue;
    private volatile bool _dlgPending;
    private int _lastDlgTick;
    private volatile bool _qtePending;          // fighter-choice quick-time event shown
    private int _qteTick;
    private string? _lastQte;
    private int _lastQteTick;

    private int _shotSpeakTick;                 // F6: read the capture result shortly after the request
    private volatile bool _dyePending;          // dye highlight event pending
    private int _dyeTick;
    private int _dyePos;                        // 1-based tile position
    private int _dyeCount;
    private int _dyeSpokeTick;
    private string? _lastDye;
    private int _arenaSpokeTick;                // 5 s dedup windows for the lines below
    private int _diffSpokeTick;
    private int _dualSpokeTick;
    private int _tabSpokeTick;
    private int _strategySpokeTick;
    private int _vaultSpokeTick;
    private int _endSpokeTick;
    private int _hubCatSpokeTick;

    // TUTORIAL popup
    private volatile bool _tutPending;
    private int _tutTick;
    private int _lastTutWriteTick;
    private string? _lastTutInstr;
    private string? _lastTutInfo;
    private string? _lastTutCounter;

    // PORTAL DETAILS / EVENTS menu: 1 portal, 2 event, 0 neither.
    private int _portalKind;

    // END OF MATCH / VAULT REWARD / HUB CATEGORY speech
    private volatile bool _endPending;          // match-end screen content arrived
    private int _endTick;
    private long _endBaseline;
    private string? _lastEnd;
    private volatile bool _vaultPending;        // Krypt reward popup shown
    private int _vaultTick;
    private long _vaultBaseline;
    private string? _lastVault;
    private volatile bool _hubCatPending;       // hub category cell focused
    private int _hubCatTick;
    private int _hubPos;                        // 1-based position
    private int _hubCount;                      // total categories
    private string? _lastHubCat;

    // Matchmaking options: only the switched option's line is spoken.
    private readonly Dictionary<string, string> _matchOpt = new(StringComparer.OrdinalIgnoreCase);
    private volatile bool _matchOptPending;
    private string? _matchOptSay;
    private volatile bool _arenaPending;
    private int _arenaTick;
    private string? _arenaText;
    /// <summary>
    /// Shared by HandleArena and the dual-focus path in HandleStateScreens. An arena name already
    /// spoken through focus is therefore not spoken again by the arena handler within 5 s.
    /// </summary>
    private string? _arenaNameLast;

    public string Name => "Injustice 2";

    /// <summary>
    /// True when the focused cell's path contains the move-list layer. HandleSelection then waits
    /// for its focus texts to settle and appends the frame-data extras.
    /// </summary>
    private bool _isMoveListSel;
    private int _moveTextTick;                  // last focus-text write on the move list
    /// <summary>
    /// Latest visual state per move-list focus element, keyed by full path. StateDetour fills it
    /// and the map is cleared wholesale once it passes 4096 entries. ResolveSelection reads the row
    /// state (Centered rows are headers), and MoveDataExtras reads the ability and buff flags.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _moveCellState = new(StringComparer.Ordinal);
    private const string CellNormal = "Normal";
    private const string CellBullet = "Bullet";
    private const string CellCentered = "Centered";
    private const string MoveListRoot = "_root.MoveListBaseLayer.";
    private const string MoveListCellMark = ".GridSelectInterface.Cell_";
    private const string MoveListElements = ".Elements.";
    /// <summary>
    /// MoveDataExtras scans frame-data cells 0 through 8. A value counts as part of the same
    /// repaint when written within 150 ms of the newest one. The whole panel is dropped when its
    /// newest write is more than 3000 ms older than the focus.
    /// </summary>
    private const int MoveDataCells = 9;
    private const int MoveDataRepaintMs = 150;
    private const int MoveDataFocusSkewMs = 3000;
    // MOVE TAG: swap announcement + pacing
    private volatile bool _tagPending;
    private int _tagTick;
    private int _tagCountLast = -1;
    private int _moveListBuildTick;             // BuildOn/BuildOff time of the move list
    // _tagSeen is the latest tag header; the first one seen is only recorded,
    // later changes are spoken.
    private string? _tagText;
    private string? _tagSeen;
    /// <summary>
    /// ResolveTexts ignores move-list children written more than 400 ms before the cell's newest
    /// child write. Rows reuse element paths, so this keeps leftovers from the previous row's
    /// content out of the result.
    /// </summary>
    private const int MoveListBleedMs = 400;
    // DIFFICULTY readout
    private volatile bool _diffPending;
    private int _diffTick;
    private string? _diffText;
    private string? _diffLast;

    private long _statBaseline;
    /// <summary>
    /// CollectStats accepts non-panel stat texts only when their sequence is at least _statBaseline
    /// minus 32, where ResolveSelection stores the baseline at focus time.
    /// </summary>
    private const long STAT_WINDOW = 32;        // same paint pass only

    /// <summary>
    /// Matches cell paths ending like gearBaseLeft.gearVis3 or gearBaseRight.gearVis12, ignoring
    /// case. Such cells read their inline gear card in ResolveSelection and are checked against the
    /// last spoken card in HandleSelection.
    /// </summary>
    private static readonly Regex GearUnlockCell = new(@"gearBase(Left|Right)\.gearVis\d+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Whole-string numeric test used by CollectStats. Examples that match: "1,250", "+12.5", "-3"
    /// and "300 / 450". A text such as "STR 30" does not match.
    /// </summary>
    private static readonly Regex StatNumber = new(@"^[+\-]?\d[\d,]*(\.\d+)?(\s*/\s*[+\-]?\d[\d,]*(\.\d+)?)?$",
        RegexOptions.Compiled);

    // Path token, label-text word and spoken name per stat.
    private static readonly (string Token, string Word, string Label)[] Stats =
    {
        ("strstat", "strength", "Strength"),
        ("ablstat", "ability", "Ability"),
        ("defstat", "defense", "Defense"),
        ("hrtstat", "health", "Health"),
    };

    /// <summary>
    /// Listed in the same order as Stats, so index i in GearCardFields picks the matching spoken
    /// label.
    /// </summary>
    private static readonly string[] CardStatKeys = { "strStat", "ablStat", "defStat", "hrtStat" };

    /// <summary>
    /// Bracketed glyph tokens mapped to spoken words, ignoring case. Several controller naming
    /// schemes map to the same words, for example LB, LSH and L1 all become "left bumper".
    /// </summary>
    private static readonly Dictionary<string, string> MoveToken = new(StringComparer.OrdinalIgnoreCase)
    {
        ["FP"] = "Front Punch", ["BP"] = "Back Punch", ["FK"] = "Front Kick", ["BK"] = "Back Kick",
        ["Towards"] = "Towards", ["Away"] = "Away", ["Down"] = "Down", ["Up"] = "Up", ["+"] = "plus",
        ["X"] = "X button", ["Y"] = "Y button", ["A"] = "A button", ["B"] = "B button",
        ["LB"] = "left bumper", ["RB"] = "right bumper", ["LT"] = "left trigger", ["RT"] = "right trigger",
        ["LSH"] = "left bumper", ["RSH"] = "right bumper", ["LTRIG"] = "left trigger", ["RTRIG"] = "right trigger",
        ["L1"] = "left bumper", ["R1"] = "right bumper", ["L2"] = "left trigger", ["R2"] = "right trigger",
        ["L3"] = "left stick click", ["R3"] = "right stick click", ["LS"] = "left stick", ["RS"] = "right stick",
        ["LSc"] = "left stick click", ["RSc"] = "right stick click",
        ["Start"] = "Start", ["Back"] = "Back", ["Select"] = "Select", ["Menu"] = "Menu",
        ["Confirm"] = "Confirm", ["Cancel"] = "Back",
        ["NavScrLeft"] = "scroll left", ["NavScrRight"] = "scroll right",
        ["DpadUp"] = "D-pad up", ["DpadDown"] = "D-pad down", ["DpadLeft"] = "D-pad left", ["DpadRight"] = "D-pad right",
        ["Interact"] = "Interact", ["LThumb"] = "left stick", ["RThumb"] = "right stick",
        ["LThumb_UD"] = "left stick up or down", ["RThumb_UD"] = "right stick up or down",
        ["LThumb_LR"] = "left stick left or right", ["RThumb_LR"] = "right stick left or right",
    };

    /// <summary>
    /// Tokens that TranslateToken turns into nothing, so colour markup inside brackets is not
    /// spoken.
    /// </summary>
    private static readonly HashSet<string> ColorTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "CLR", "YEL", "RED", "GRN", "BLU", "ORN", "ORG", "PUR", "CYN", "MAG",
        "WHT", "BLK", "GRY", "GRA", "PNK", "GLD", "BRN", "LBL", "CYA",
    };

    /// <summary>
    /// Returns the index into Stats of the first stat whose path token or "&lt;word&gt;text"
    /// appears in the path. It returns 4, one past the last stat, when the path is a generic stat
    /// field that names none, and -1 otherwise. For example "…hrtstat.stattext" gives 3, and
    /// "…statvalue" with no stat name gives 4. Classify treats any result of 0 or more as Stat,
    /// while CollectStats discards 4 through its range check.
    /// </summary>
    private static int StatOf(string lowerPath)
    {
        bool ss = lowerPath.Contains("statvalue") || lowerPath.Contains("statname")
               || lowerPath.Contains("stattext") || lowerPath.Contains("statbufftext")
               || lowerPath.Contains("titletext");
        for (int i = 0; i < Stats.Length; i++)
        {
            if (lowerPath.Contains(Stats[i].Token)) return i;
            if (lowerPath.Contains(Stats[i].Word + "text")) return i;
        }
        return ss ? 4 : -1;
    }

    /// <summary>Arrow direction from the value's colour markup: gold #FFD700
    /// reads as up, red #FF0000 as down, anything else as unchanged.</summary>
    private static int ColorDir(string raw)
    {
        // Text without any '#' is treated as unmarked and gives 0 before the colour searches run.
        // When the raw text contains both colours, gold is found first and wins.
        if (string.IsNullOrEmpty(raw) || raw.IndexOf('#') < 0) return 0;
        if (raw.IndexOf("FFD700", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
        if (raw.IndexOf("FF0000", StringComparison.OrdinalIgnoreCase) >= 0) return -1;
        return 0;
    }

    private static string DirWord(int dir) => dir > 0 ? " up" : dir < 0 ? " down" : "";

    /// <summary>Some stat cells pack the difference into the value:
    /// "24935 (-379)". Speak "(-379)" as "379 lower than equipped" and
    /// pass any value without the tag through untouched.</summary>
    private static string StatValueSpoken(string raw)
    {
        // An example trace: "1,200 (+50)" becomes "1,200, 50 higher than equipped". The base value
        // is trimmed before joining. Callers append the colour direction word only when this
        // function returned the text unchanged.
        var m = System.Text.RegularExpressions.Regex.Match(raw, @"^(.*?)\s*\(([+\-])(\d[\d,]*)\)\s*$");
        if (!m.Success) return raw;
        string baseVal = m.Groups[1].Value.Trim();
        string word = m.Groups[2].Value == "-" ? "lower" : "higher";
        return $"{baseVal}, {m.Groups[3].Value} {word} than equipped";
    }

    /// <summary>True for a bare stat label such as "STRENGTH:" or "DEF" —
    /// speech drops it.</summary>
    private static bool IsStatLabelOnly(string t)
    {
        // Trailing colons are cut and the text is upper-cased before comparison, so "def:" and
        // "Strength" both count as labels only.
        string l = t.Trim().TrimEnd(':').ToUpperInvariant();
        return l == "STRENGTH" || l == "STR" || l == "ABILITY" || l == "ABL"
            || l == "DEFENSE" || l == "DEFENCE" || l == "DEF" || l == "HEALTH" || l == "HRT"
            || l == "HP";
    }

    /// <summary>
    /// Returns false only when neither GainFocus pattern is found. Every other missing pattern is
    /// logged and skipped, so the reader still runs with fewer screens covered.
    /// </summary>
    public bool TryInstall(IReloadedHooks hooks)
    {
        // Both GainFocus overloads plus the Selected painter.
        nuint gainIdx  = SigScan.Find("GainFocus_index", SIG_GAIN_INDEX);
        nuint gainCoord = SigScan.Find("GainFocus_coord", SIG_GAIN_COORD);
        nuint selOut   = SigScan.Find("Selected_paint", SIG_SELECTED);
        if (gainIdx == 0 && gainCoord == 0)
        {
            Logger.Info("IJ2", "FAILED: no GainFocus painter found");
            return false;
        }
        // Each hook is created and then both activated and enabled. Only painters whose pattern
        // was found get a hook, which is why the detours can safely dereference their own handle.
        if (gainIdx != 0)
        {
            _gainIndexHook = hooks.CreateHook<PainterDelegate>(GainFocusIndexDetour, (long)gainIdx);
            _gainIndexHook.Activate().Enable();
        }
        if (gainCoord != 0)
        {
            _gainCoordHook = hooks.CreateHook<PainterDelegate>(GainFocusCoordDetour, (long)gainCoord);
            _gainCoordHook.Activate().Enable();
        }
        if (selOut != 0)
        {
            _selectedHook = hooks.CreateHook<PainterDelegate>(SelectedDetour, (long)selOut);
            _selectedHook.Activate().Enable();
        }
        Logger.Info("IJ2", $"painters index=0x{gainIdx:X} coord=0x{gainCoord:X} selected=0x{selOut:X}");

        // SetText hook gives us the displayed string per element path.
        nuint applyOff = SigScan.Find("Text_apply", SIG_APPLY);
        if (applyOff != 0)
        {
            _applyHook = hooks.CreateHook<ApplyDelegate>(ApplyDetour, (long)applyOff);
            _applyHook.Activate().Enable();
            Logger.Info("IJ2", $"text-apply hook @ 0x{applyOff:X16}");
        }
        else Logger.Info("IJ2", "WARNING: text-apply sig missing — names disabled");

        // Resolves a grid index to its cell element.
        nuint cgOff = SigScan.Find("CellGetter", SIG_CELLGETTER);
        // The cell getter is wrapped as a callable delegate instead of a hook. No detour runs for
        // it, and ResolveSelection calls it on demand.
        if (cgOff != 0) _cellGetter = Marshal.GetDelegateForFunctionPointer<CellGetterDelegate>((nint)cgOff);
        Logger.Info("IJ2", $"cellGetter=0x{cgOff:X}");

        // UIInterfaceObject::UpdateVisualState — fires on every state change.
        nuint stOff = SigScan.Find("StateSet", SIG_STATE);
        if (stOff != 0)
        {
            _stateHook = hooks.CreateHook<StateDelegate>(StateDetour, (long)stOff);
            _stateHook.Activate().Enable();
            Logger.Info("IJ2", $"state hook @ 0x{stOff:X16}");
        }
        else Logger.Info("IJ2", "WARNING: state-setter sig missing");

        // UIObject::Localize hook — reads the character-tutorial strategy text,
        // which never passes through ApplyDetour. Filtered to
        // section=="Training" so unrelated UI strings don't flood the speech.
        try
        {
            // The localize hook is installed inside its own try block, so an exception here is
            // logged and TryInstall still returns true with the other hooks in place.
            nuint locOff = SigScan.Find("Localize", SIG_LOCALIZE);
            if (locOff != 0)
            {
                _localizeHook = hooks.CreateHook<LocalizeDelegate>(LocalizeDetour, (long)locOff);
                _localizeHook.Activate().Enable();
                Logger.Info("IJ2", $"localize hook @ 0x{locOff:X16}");
            }
            else Logger.Info("IJ2", "WARNING: localize sig missing — char-tutorial dialogue disabled");
        }
        catch (Exception ex) { Logger.Info("IJ2", "localize hook failed: " + ex.Message); }

        // The diagnostic dump starts disabled. PollHotkeys toggles it later, and every Dump call
        // in the detours checks Dump.Enabled first.
        Dump.SetEnabled(false);
        Logger.Info("IJ2", "dump disabled at startup (F10 arms it -> AccessKit_dump.log)");
        return true;
    }

    // ----- detours ---------------------------------------------------------

    /// <summary>SetText(TextItem*, FormattedText*). Track every element name + its
    /// latest displayed string so the focused cell's Name/Value/Desc sub-elements
    /// can be read out, and flag the screens whose texts just changed.</summary>
    private void ApplyDetour(nint textItem, nint str)
    {
        // All bookkeeping sits inside the try so that any exception is swallowed. The original
        // SetText is invoked after the catch, so the game's text is applied whether or not
        // recording succeeded.
        try
        {
            // Only the first two bytes (one wide character) are checked before the whole string is
            // marshalled as UTF-16.
            if (str != IntPtr.Zero && textItem != IntPtr.Zero && SafeMemory.IsReadable(str, 2))
            {
                string? s = Marshal.PtrToStringUni(str);
                if (!string.IsNullOrEmpty(s))
                {
                    // Elements whose path cannot be read give an empty key, and their text is not
                    // recorded at all.
                    string key = ElementName(textItem);
                    if (key.Length > 0)
                    {
                        // The sequence, the text, the element pointer and the current tick are
                        // stored together. Every later freshest-text lookup compares these
                        // sequences, not the ticks.
                        long seq = Interlocked.Increment(ref _applySeq);
                        _textByName[key] = (s, textItem, seq, Environment.TickCount);
                        // Past 8192 paths the whole map is cleared. Handlers that look up older
                        // texts see nothing until the game repaints them.
                        if (_textByName.Count > 8192) _textByName.Clear();

                        if (Dump.Enabled)
                        {
                            var kind = Classify(key);
                            Dump.Pair(kind.ToString(), key, TextProcessor.Clean(s));
                        }

                        // QTE fighter names
                        if (key.Contains("leftPlayerName", StringComparison.OrdinalIgnoreCase)
                            || key.Contains("rightPlayerName", StringComparison.OrdinalIgnoreCase))
                        {
                            // Each write to a fighter-name field restarts the 700 ms wait in
                            // HandleQte and sets its pending flag.
                            _qteTick = Environment.TickCount; _qtePending = true;
                            Dump.NoteThrottled(key, "[QTE] " + key + " = " + TextProcessor.Clean(s), 1000);
                        }

                        // Tutorial popup texts and the input visualizer title.
                        bool visualizerTitle = key.Contains("InputVisualizer", StringComparison.OrdinalIgnoreCase)
                            && key.Contains("Title", StringComparison.OrdinalIgnoreCase);
                        if (key.Contains("topMessage", StringComparison.OrdinalIgnoreCase)
                            || key.Contains("mainMessage", StringComparison.OrdinalIgnoreCase)
                            || key.Contains("SlideOutMoreInfo", StringComparison.OrdinalIgnoreCase)
                            || visualizerTitle)
                        {
                            // _lastTutWriteTick moves on every tutorial write, but _tutTick is
                            // only set at the first write of a burst. HandleTutorial therefore
                            // fires 180 ms after the burst began, not after its last write.
                            _lastTutWriteTick = Environment.TickCount;
                            if (!_tutPending)
                            {
                                _tutTick = Environment.TickCount;
                                _tutPending = true;
                            }
                        }

                        // Match-end detection uses the lower-cased key. The baseline is captured
                        // only at the first matching write, and HandleMatchEnd looks back 128
                        // writes before it.
                        string lower = key.ToLowerInvariant();
                        if (lower.Contains("winnername") || lower.Contains("rewardname.text")
                            || lower.Contains("matchreward") || lower.Contains("winnertext.text"))
                        {
                            if (!_endPending)
                            {
                                _endTick = Environment.TickCount;
                                _endBaseline = Interlocked.Read(ref _applySeq);
                                _endPending = true;
                            }
                        }

                        // Exact-suffix routing for the press-start text, the dialog message and
                        // its options, and the chapter title. At most one branch of this chain
                        // runs per write.
                        if (key.EndsWith(".pressStart.message.text", StringComparison.Ordinal))
                        {
                            _pressStartText = s;
                            _pressStartPending = true;
                        }
                        else if (key.EndsWith(".msgBoxAnim.mainText.messaging", StringComparison.Ordinal))
                        {
                            // The message's own sequence is kept so that HandleStateScreens can
                            // tell which option texts were painted with it.
                            _dlgMsg = s;
                            _dlgMsgSeq = seq;
                            _dlgPending = true;
                        }
                        else if (key.EndsWith(".navigationGroup.Pos.optionLeftButton", StringComparison.Ordinal))
                            _dlgYesBtn = s;
                        else if (key.EndsWith(".navigationGroup.Pos.optionRightButton", StringComparison.Ordinal))
                            _dlgNoBtn = s;
                        else if (key.EndsWith(".navigationGroup.Pos.optionLeft", StringComparison.Ordinal))
                        {
                            _dlgYes = s;
                            _dlgYesSeq = seq;
                        }
                        else if (key.EndsWith(".navigationGroup.Pos.optionRight", StringComparison.Ordinal))
                        {
                            _dlgNo = s;
                            _dlgNoSeq = seq;
                        }
                        else if (key.EndsWith(".elements.title.sceneText.Text", StringComparison.Ordinal))
                        {
                            _chapScene = s;
                            _chapPending = true;
                        }
                        else if (key.EndsWith(".elements.title.nameText.Text", StringComparison.Ordinal))
                        {
                            _chapName = s;
                            _chapPending = true;
                        }

                        // A reward popup is detected by its large header. The vault baseline is
                        // recorded, and the flag is only set when it is not already pending.
                        if (lower.Contains("unlockpopupkrypt") && lower.EndsWith("unlockheaderlarge.text") && !_vaultPending)
                        {
                            _vaultTick = Environment.TickCount;
                            _vaultBaseline = seq;
                            _vaultPending = true;
                        }
                        if (lower.EndsWith("titletextelement.statstitle.text"))
                        {
                            _heroTick = Environment.TickCount;
                            _heroPending = true;
                        }
                        if (lower.EndsWith("dyes.dyeheader.dyename.text"))
                        {
                            _dyeTick = Environment.TickCount;
                            _dyePending = true;
                        }
                        // While a hub category is pending, each completion-title write pushes back
                        // its 90 ms wait, so the handler reads the title after the game finishes
                        // repainting it.
                        if (lower.EndsWith("completion.title.text") && _hubCatPending)
                            _hubCatTick = Environment.TickCount;

                        // Only the player-one switch rows of the match options are tracked. The
                        // option number is taken from a path segment such as "option3.".
                        if (lower.Contains("matchoptions") && lower.Contains("switchmodule_p1") && lower.EndsWith("settingtext.text"))
                        {
                            var optMatch = Regex.Match(lower, @"option(\d+)\.");
                            if (optMatch.Success)
                            {
                                string option = "option" + optMatch.Groups[1].Value;
                                // The first value seen for an option is only stored. A later,
                                // different value is spoken together with the label text recorded
                                // under that option's optionLine path, joined with ", ".
                                if (_matchOpt.TryGetValue(option, out string? previous) && previous != s)
                                {
                                    string optionLine = "";
                                    foreach (var kv in _textByName)
                                    {
                                        string k = kv.Key.ToLowerInvariant();
                                        if (k.Contains("matchoptions") && k.EndsWith(option + ".optionline.text"))
                                        {
                                            optionLine = TextProcessor.Clean(kv.Value.Text);
                                            break;
                                        }
                                    }
                                    _matchOptSay = (optionLine.Length > 0 ? optionLine + ", " : "") + TextProcessor.Clean(s);
                                    _matchOptPending = true;
                                }
                                _matchOpt[option] = s;
                            }
                        }

                        // A difficulty text is queued whenever it differs from the last spoken
                        // one. HandleDifficulty still applies its 5 s repeat check.
                        if (lower.Contains("optionbox.optiontext") || lower.Contains("aidifficultytext"))
                        {
                            string diff = TextProcessor.Clean(s);
                            if (diff.Length > 0 && diff != _diffLast)
                            {
                                _diffText = diff;
                                _diffTick = Environment.TickCount;
                                _diffPending = true;
                            }
                        }

                        // Move-list focus-text writes are timestamped so that HandleSelection can
                        // hold the announcement while a row is still being repainted.
                        if (lower.Contains("movelistbaselayer") && lower.Contains("focustext"))
                            _moveTextTick = Environment.TickCount;

                        // The first tag header seen is only stored in _tagSeen. Later different
                        // headers are spoken by HandleMoveTag, so opening the list does not
                        // announce a change.
                        if (lower.EndsWith("taggedtextvis.moveheader_2.text", StringComparison.Ordinal))
                        {
                            string tag = TextProcessor.Clean(s);
                            if (tag.Length > 0 && !string.Equals(tag, _tagSeen, StringComparison.Ordinal))
                            {
                                bool firstSeen = _tagSeen == null;
                                _tagSeen = tag;
                                if (!firstSeen)
                                {
                                    _tagText = tag;
                                    _tagTick = Environment.TickCount;
                                    _tagPending = true;
                                }
                            }
                        }

                        // An arena name is queued only when it differs from the last name spoken
                        // by either the arena or the dual-focus path.
                        if (lower.Contains("p1arenaname") && lower.EndsWith("arenaname.text"))
                        {
                            string arena = TextProcessor.Clean(s);
                            if (arena.Length > 0 && arena != _arenaNameLast)
                            {
                                _arenaText = arena;
                                _arenaTick = Environment.TickCount;
                                _arenaPending = true;
                            }
                        }

                        // The first non-shadow character-text write under a gearCard path starts a
                        // card burst. Its sequence becomes the baseline that GearCardLine searches
                        // from, and further writes are ignored until HandleGearCard clears the
                        // flag.
                        if (key.EndsWith("characterText.Text", StringComparison.Ordinal)
                            && key.IndexOf("Shadow", StringComparison.Ordinal) < 0
                            && key.IndexOf("gearCard", StringComparison.OrdinalIgnoreCase) >= 0
                            && !_gearCardPending)
                        {
                            _gearCardTick = Environment.TickCount;
                            _gearCardBaseline = seq;
                            _gearCardPending = true;
                        }

                        // Writes under the focused cell's prefix keep the selection current. Once
                        // the line has been spoken, a changed Value text, such as a slider moving,
                        // is spoken at once. Before that, a late Name write replaces _selName and
                        // re-arms the selection so it is spoken with the name.
                        string? prefix = _curPrefix;
                        if (prefix != null && key.StartsWith(prefix, StringComparison.Ordinal)
                            && Classify(key) == Kind.Value && s != _curValue)
                        {
                            _curValue = s;
                            if (_announced)
                                SpeechManager.Instance?.Speak(TranslateInput(s), true);
                        }
                        else if (prefix != null && !_announced && key.StartsWith(prefix, StringComparison.Ordinal)
                            && Classify(key) == Kind.Name && s != _selName)
                        {
                            _selName = s;
                            _selPending = true;
                        }
                    }
                }
            }
        }
        catch { /* never let our hook affect the game */ }
        // The original is invoked unconditionally after recording, including when the recording
        // code threw.
        _applyHook!.OriginalFunction.Invoke(textItem, str);
    }

    /// <summary>
    /// Selection is resolved before the original painter runs, using texts already recorded under
    /// the cell. Writes that arrive later are picked up by the prefix checks in ApplyDetour.
    /// </summary>
    private void GainFocusIndexDetour(nint grid, nint index, nint a3, nint a4)
    {
        ResolveSelection(grid, (int)index);
        _gainIndexHook!.OriginalFunction.Invoke(grid, index, a3, a4);
    }

    /// <summary>
    /// The x argument is treated as the flat cell index, the same way as the index overload.
    /// </summary>
    private void GainFocusCoordDetour(nint grid, nint a2, nint x, nint y)
    {
        ResolveSelection(grid, (int)x);
        _gainCoordHook!.OriginalFunction.Invoke(grid, a2, x, y);
    }

    /// <summary>
    /// A pass-through: the hook is installed but records nothing.
    /// </summary>
    private void SelectedDetour(nint grid, nint a2, nint x, nint y)
    {
        _selectedHook!.OriginalFunction.Invoke(grid, a2, x, y);
    }

    /// <summary>
    /// Receives each element's new visual-state name as an ANSI string. It records move-list row
    /// states, dual-grid focus, tab focus, confirm dialogs and press-start visibility, then always
    /// calls the original.
    /// </summary>
    private void StateDetour(nint elem, nint asciiState)
    {
        try
        {
            // Only a single byte is checked before marshalling the ANSI state string.
            if (elem != IntPtr.Zero && asciiState != IntPtr.Zero && SafeMemory.IsReadable(asciiState, 1))
            {
                string? state = Marshal.PtrToStringAnsi(asciiState);
                if (!string.IsNullOrEmpty(state))
                {
                    string name = ElementName(elem);
                    if (Dump.Enabled) Dump.Pair("State", name, state);

                    string lower = name.ToLowerInvariant();
                    // Buff-type and ability-move states are stored for every value they take. Row
                    // focus elements keep only the three layout states that ResolveSelection and
                    // MoveDataExtras test for.
                    if (lower.EndsWith(".focuselement.bufftype", StringComparison.Ordinal)
                        || lower.EndsWith(".focuselement.abilitymove", StringComparison.Ordinal))
                    {
                        _moveCellState[name] = state;
                        if (_moveCellState.Count > 4096) _moveCellState.Clear();
                    }
                    else if (lower.Contains("movelistbaselayer", StringComparison.Ordinal)
                        && lower.EndsWith(".focuselement", StringComparison.Ordinal)
                        && (state == CellNormal || state == CellBullet || state == CellCentered))
                    {
                        _moveCellState[name] = state;
                        if (_moveCellState.Count > 4096) _moveCellState.Clear();
                    }
                    else if (name.Equals("_root.MoveListBaseLayer", StringComparison.Ordinal)
                        && (state == "BuildOn" || state == "BuildOff"))
                    {
                        // Building or tearing down the move list is timestamped so HandleMoveTag
                        // can treat the next 1500 ms of tag headers as initial values.
                        _moveListBuildTick = Environment.TickCount;
                    }

                    // Diagnostic output only. Elements related to the quick-time event are logged,
                    // throttled per element, and for 15 s after a name write every state change is
                    // logged.
                    if (lower.Contains("playername") || lower.Contains("arrowexpand")
                        || lower.Contains("stick") || lower.Contains("qte"))
                        Dump.NoteThrottled(name, "[QTE-STATE] " + name + " = " + state, 1000);
                    else if (Environment.TickCount - _qteTick < 15000)
                        Dump.NoteAlways("[QTE-SCREEN] " + name + " = " + state, true);

                    // Only these five states lead to announcements. Any other state ends here
                    // after the diagnostics.
                    bool isGain = state == "GainFocus";
                    bool isArena = state == "ToArenaSelect";
                    bool isConfirmBuild = state == "BuildOnConfirm" || state == "BuildOffConfirm";
                    bool isBuild = state == "BuildOn" || state == "BuildOff";
                    bool isSelected = state == "Selected";
                    if (isGain || isArena || isConfirmBuild || isBuild || isSelected)
                    {
                        string elemName = ElementName(elem);
                        // A highlight gaining focus on player 1 or player 2 points to a name text
                        // derived by DualNameKey. The handler waits for that text to be written
                        // after the current sequence.
                        if (isGain && (elemName.EndsWith(".highlightP1", StringComparison.Ordinal)
                            || elemName.EndsWith(".highlightP2", StringComparison.Ordinal)))
                        {
                            int player = elemName.EndsWith("P2", StringComparison.Ordinal) ? 2 : 1;
                            string? nameKey = DualNameKey(elemName, player);
                            if (nameKey != null)
                            {
                                _dualNameKey = nameKey;
                                _dualPlayer = player;
                                _dualFocusSeq = Interlocked.Read(ref _applySeq);
                                _dualTick = Environment.TickCount;
                                _dualPending = true;
                            }
                        }
                        else if (isArena)
                        {
                            // The arena-select state uses a fixed name path. Its focus sequence of
                            // long.MinValue means the arena name already recorded is accepted
                            // immediately.
                            _dualNameKey = "_root.grid.p1ArenaName.arenaName.Text";
                            _dualPlayer = 1;
                            _dualFocusSeq = long.MinValue;
                            _dualTick = Environment.TickCount;
                            _dualPending = true;
                        }
                        else if (isGain && elemName.Contains(".NavigationInterfaceLayer.Cell", StringComparison.Ordinal))
                        {
                            // Tab names come from ResolveTexts on the tab cell. ResolveSelection
                            // returns early for these cells, so a tab is announced only through
                            // this path.
                            string? tab = ResolveTexts(elemName).name;
                            if (!string.IsNullOrEmpty(tab))
                            {
                                _tabName = tab;
                                _tabPending = true;
                            }
                        }
                        else if (isGain && elemName.Contains(".confirmDialog.option", StringComparison.Ordinal))
                        {
                            // The option's label is looked up under the exact path
                            // "<element>.option.text". An option with no recorded label is not
                            // announced.
                            if (_textByName.TryGetValue(elemName + ".option.text", out var option)
                                && !string.IsNullOrEmpty(option.Text))
                            {
                                _confirmOption = option.Text;
                                _confirmPending = true;
                                _confirmTick = Environment.TickCount;
                            }
                        }
                        else if (isConfirmBuild)
                        {
                            // Opening a confirm dialog clears _lastConfirmSpoken, so its first
                            // option is spoken even when it matches the last dialog's. A non-empty
                            // header is spoken first, and the option is then queued behind it.
                            if (state == "BuildOnConfirm")
                            {
                                _confirmActive = true;
                                _confirmTick = Environment.TickCount;
                                _lastConfirmSpoken = null;
                                _confirmHeader = ResolveTexts(elemName).name;
                                _confirmHeaderPending = !string.IsNullOrEmpty(_confirmHeader);
                            }
                            else _confirmActive = false;
                        }
                        else if (isSelected && elemName.Contains(".confirmDialog.option", StringComparison.Ordinal))
                        {
                            // Choosing an option ends the confirm state, and grid selections are
                            // spoken again.
                            _confirmActive = false;
                        }
                        else if (isBuild && elemName.EndsWith(".pressStart", StringComparison.Ordinal))
                        {
                            // BuildOn shows the press-start text and queues it. BuildOff only
                            // marks it hidden, which blocks any later pending speech.
                            _pressStartVisible = state == "BuildOn";
                            if (_pressStartVisible) _pressStartPending = true;
                        }
                    }
                }
            }
        }
        catch { /* never let our hook affect the game */ }
        // Called after the catch, so the game always receives its state change.
        _stateHook!.OriginalFunction.Invoke(elem, asciiState);
    }

    /// <summary>
    /// Compares the native string byte by byte with the ASCII text and requires a terminator right
    /// after it, so only an exact match passes and no managed string is built. For "Training" it
    /// checks 9 readable bytes.
    /// </summary>
    private static unsafe bool IsAnsi(nint p, string s)
    {
        if (p == 0 || !SafeMemory.IsReadable(p, s.Length + 1)) return false;
        byte* bytes = (byte*)p;
        for (int i = 0; i < s.Length; i++)
            if (bytes[i] != (byte)s[i]) return false;
        return bytes[s.Length] == 0;
    }

    /// <summary>
    /// The original runs first because the speech text is the wide string it returns. The result is
    /// handed back unchanged, whatever the recording does.
    /// </summary>
    private nint LocalizeDetour(nint section, nint key, nint def, nint package)
    {
        nint result = _localizeHook!.OriginalFunction.Invoke(section, key, def, package);
        try
        {
            if (Dump.Enabled && result != IntPtr.Zero && SafeMemory.IsReadable(result, 2))
            {
                string? text = Marshal.PtrToStringUni(result);
                // Diagnostics only: localized strings longer than 24 characters are logged,
                // skipping a repeat of the previous one and the literal "BUG_ME".
                if (text != null && text.Length > 24 && text != _lastLocDiag && text != "BUG_ME")
                {
                    _lastLocDiag = text;
                    string sectionName = section == IntPtr.Zero || !SafeMemory.IsReadable(section, 1)
                        ? "?" : Marshal.PtrToStringAnsi(section) ?? "?";
                    string keyName = key == IntPtr.Zero || !SafeMemory.IsReadable(key, 1)
                        ? "?" : Marshal.PtrToStringAnsi(key) ?? "?";
                    Dump.Note($"[LOC-DIAG] [{sectionName}] {keyName} = {text}");
                }
            }

            // The key must have 8 readable bytes before it is marshalled. Only the exact
            // "Training" section gets this far.
            if (IsAnsi(section, "Training") && key != IntPtr.Zero && SafeMemory.IsReadable(key, 8))
            {
                string? locKey = Marshal.PtrToStringAnsi(key);
                // `&&` binds tighter than `||`, so a hint is a key containing both "Section_" and
                // "Training", or any key containing "_Hint". Character text needs the
                // "Training_Char_" prefix plus either a "_Text" ending or "Overview".
                bool charText = locKey != null && locKey.StartsWith("Training_Char_", StringComparison.Ordinal)
                    && (locKey.EndsWith("_Text", StringComparison.Ordinal) || locKey.Contains("Overview"));
                bool hint = locKey != null
                    && (locKey.Contains("Section_", StringComparison.Ordinal) && locKey.Contains("Training", StringComparison.Ordinal)
                        || locKey.Contains("_Hint", StringComparison.Ordinal));
                if (locKey != null && (charText || hint) && result != IntPtr.Zero && SafeMemory.IsReadable(result, 2))
                {
                    string? line = Marshal.PtrToStringUni(result);
                    if (!string.IsNullOrEmpty(line) && line != "BUG_ME")
                    {
                        // While a batch is pending, new lines are appended with a space unless
                        // already contained. After HandleStrategy clears the flag, the next line
                        // starts a new batch. For example, lines A then B within 220 ms are spoken
                        // as "A B".
                        if (_strategyPending && _strategyText != null && !_strategyText.Contains(line, StringComparison.Ordinal))
                            _strategyText = _strategyText + " " + line;
                        else if (!_strategyPending || _strategyText == null)
                            _strategyText = line;
                        _strategyTick = Environment.TickCount;
                        _strategyPending = true;
                        if (Dump.Enabled) Dump.Note("[LOCALIZE] " + locKey + " = " + line);
                    }
                }
            }
        }
        catch { /* never let our hook affect the game */ }
        return result;
    }

    /// <summary>
    /// Builds the path of the fighter or arena name that belongs to a highlighted cell. For
    /// example, "x.cells.c3.highlightP2" gives "x.P2module.charNameVis.nameText.Text". ".cells." is
    /// tested first because ".cell" would also match inside it.
    /// </summary>
    private static string? DualNameKey(string focusElem, int player)
    {
        int cells = focusElem.IndexOf(".cells.", StringComparison.Ordinal);
        if (cells > 0)
            return focusElem.Substring(0, cells) + $".P{player}module.charNameVis.nameText.Text";
        // Without a ".cells." segment, the first ".cell" segment marks an arena grid, and the
        // arena-name path for that player is returned. Paths with neither segment return null, so
        // no dual event is raised.
        int cell = focusElem.IndexOf(".cell", StringComparison.Ordinal);
        if (cell > 0)
            return focusElem.Substring(0, cell) + $".p{player}ArenaName.arenaName.Text";
        return null;
    }

    /// <summary>
    /// Turns a button glyph into a spoken button name. Unknown glyphs lose their brackets, for
    /// example "[Foo]" becomes "Foo", and null or empty gives an empty string, which the dialog
    /// code trims away.
    /// </summary>
    private static string ButtonName(string? glyph) => glyph switch
    {
        "[Confirm]" => "A button",
        "[Cancel]" => "B button",
        "[Select]" => "X button",
        "[Special]" or "[Menu]" => "Y button",
        null or "" => "",
        _ => glyph.Trim('[', ']'),
    };

    // ----- selection -------------------------------------------------------

    private void ResolveSelection(nint grid, int index)
    {
        // The write sequence at focus time is the baseline for the stat, portal and diagnostic
        // gates used while this selection is announced.
        _statBaseline = Interlocked.Read(ref _applySeq);
        string? name = null;
        string? value = null;
        string? desc = null;
        string? cellName = null;
        // The defaults cover the case where no cell is resolved. The count stays 0, which makes
        // HandleSelection drop the focus.
        int pos = index + 1;
        int count = 0;
        bool hubCategory = false;
        bool inlineCard = false;
        try
        {
            // Both the grid and the returned cell must be live objects before their names are
            // read.
            if (_cellGetter != null && index >= 0 && SafeMemory.IsLiveObject(grid))
            {
                // The cell is requested as column index, row 0.
                nint cell = _cellGetter(grid, index, 0);
                if (cell != IntPtr.Zero && SafeMemory.IsLiveObject(cell))
                {
                    cellName = ElementName(cell);
                    // Tab-bar and confirm-dialog cells leave every selection field untouched and
                    // never set _selPending. StateDetour announces them instead.
                    if (cellName.Contains(".NavigationInterfaceLayer.Cell", StringComparison.Ordinal)
                        || cellName.Contains(".confirmDialog.", StringComparison.Ordinal))
                        return;

                    (name, value, desc) = ResolveTexts(cellName);

                    // Screen-specific overrides are chained, so the first matching path pattern
                    // decides how the name, value and description are rebuilt.
                    if (cellName.IndexOf("mainCategories", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hubCategory = true;
                    }
                    else if (string.IsNullOrEmpty(desc)
                        && (cellName.IndexOf("subCategories", StringComparison.OrdinalIgnoreCase) >= 0
                            || cellName.IndexOf("subCell", StringComparison.OrdinalIgnoreCase) >= 0
                            || cellName.IndexOf("lessonItem", StringComparison.OrdinalIgnoreCase) >= 0
                            || cellName.IndexOf("lessonName", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        // Lesson and sub-category cells without their own description borrow the
                        // newest lesson header.
                        string header = HubLessonHeader();
                        if (!string.IsNullOrEmpty(header)) desc = header;
                    }
                    else if (cellName.IndexOf("lootDropCells", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Loot-drop cells read their whole gear card inline. The card replaces the
                        // name and marks the cell so that HandleSelection skips the separate
                        // rarity and stat lookups. Without a card, only the gear name is used.
                        string cardPrefix = cellName + ".cellVis.items.gearModule.";
                        string who = _textByName.TryGetValue(cardPrefix + "characterText.Text", out var whoEntry)
                            ? TextProcessor.Clean(whoEntry.Text) : "";
                        string card = GearCardFields(cardPrefix, who, false);
                        if (card.Length > 0)
                        {
                            name = card;
                            inlineCard = true;
                        }
                        else
                        {
                            string gearName = CellChild(cellName, "gearmodule.gearname.text");
                            if (gearName.Length > 0) name = gearName;
                        }
                    }
                    else if (cellName.IndexOf("chestSelect.cell", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string title = CellChild(cellName, "title.titletext");
                        string owned = CellChild(cellName, "count.counttext");
                        if (title.Length > 0) name = title;
                        // An owned count is used only when the cell has no description of its own.
                        // For example, "3" becomes "3 owned".
                        if (owned.Length > 0) desc = string.IsNullOrEmpty(desc) ? owned + " owned" : desc;
                    }
                    else if (cellName.IndexOf("guildCard", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string guildName = CellChild(cellName, "guildname.text");
                        if (guildName.Length > 0) name = guildName;
                        var guildStats = new List<string>(3);
                        // Appends "label number" for each guild sub-field that has a number. The
                        // list becomes the description only when at least one is present.
                        void Stat(string sub, string label)
                        {
                            string num = CellChild(cellName!, sub + ".numtext");
                            if (num.Length > 0) guildStats.Add(label + " " + num);
                        }
                        Stat("members", "members");
                        Stat("points", "level required");
                        Stat("trophies", "trophies");
                        if (guildStats.Count > 0) desc = string.Join(", ", guildStats);
                    }
                    else if (cellName.IndexOf("guildID", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string title = CellChild(cellName, "titletext.text");
                        if (title.Length > 0) name = title;
                        string id = CellChild(cellName, "idtext.text");
                        // An ID made only of '-', ' ' or '_' characters is not used as the
                        // description.
                        if (id.Trim('-', ' ', '_').Length > 0) desc = id;
                    }
                    else if (GearUnlockCell.IsMatch(cellName))
                    {
                        // Unlock cells that have a recorded card replace the name with the full
                        // card and clear the value and description, so the card text is not mixed
                        // with the plain cell texts.
                        string cardPrefix = cellName + ".gearVis.gearCard.module.";
                        string who = _textByName.TryGetValue(cardPrefix + "characterText.Text", out var whoEntry)
                            ? TextProcessor.Clean(whoEntry.Text) : "";
                        string card = GearCardFields(cardPrefix, who, false);
                        if (card.Length > 0)
                        {
                            name = card;
                            value = null;
                            desc = null;
                            inlineCard = true;
                        }
                    }
                    else if (cellName.IndexOf("PlayerSlotGridSelectElement", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Maps a player-slot focus element to its cell. For example,
                        // "…PlayerSlotGridSelectElement.Focus_2" becomes
                        // "…PlayerSlotGridSelectElement.Cell_2.FocusElement.PlayerSlotElement.". A
                        // slot without a gamertag is spoken as "Empty slot".
                        var focus = Regex.Match(cellName, @"Focus_(\d+)$", RegexOptions.IgnoreCase);
                        if (focus.Success)
                        {
                            string slot = cellName.Substring(0, cellName.Length - focus.Value.Length)
                                + "Cell_" + focus.Groups[1].Value + ".FocusElement.PlayerSlotElement.";
                            string gamertag = CellChildAbs(slot, "playermoduleelement.gamertag.gamertagtext.text");
                            if (gamertag.Length > 0)
                            {
                                name = gamertag;
                                var playerStats = new List<string>(5);
                                void PStat(string sub, string label)
                                {
                                    string v = CellChildAbs(slot, "playerstatselement." + sub + ".value.valuetext");
                                    if (v.Length > 0) playerStats.Add(label + " " + v);
                                }
                                string level = CellChildAbs(slot, "playermoduleelement.playerlevel.centertext.text");
                                if (level.Length > 0) playerStats.Add("level " + level);
                                PStat("wins", "wins");
                                PStat("losses", "losses");
                                PStat("streak", "streak");
                                string ping = CellChildAbs(slot, "playerstatselement.pingtext.text");
                                if (ping.Length > 0) playerStats.Add("ping " + ping);
                                if (playerStats.Count > 0) desc = string.Join(", ", playerStats);
                            }
                            else name = "Empty slot";
                        }
                    }
                    else if (cellName.IndexOf("MoveListBaseLayer", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Centered rows are headers read from text slot 2. Other rows read slots 0
                        // and 1, or slots 3 and 4 when IsSubRow says the sub-row texts are newer.
                        // Sub-rows also name the row they sit under.
                        _moveCellState.TryGetValue(cellName + ".FocusElement", out string? rowState);
                        if (rowState == CellCentered)
                        {
                            string header = CellSlot(cellName, 2);
                            if (header.Length > 0)
                            {
                                name = header;
                                value = null;
                            }
                        }
                        else
                        {
                            bool subRow = IsSubRow(cellName);
                            string move = CellSlot(cellName, subRow ? 3 : 0);
                            if (move.Length > 0)
                            {
                                name = move;
                                string input = CellSlot(cellName, subRow ? 4 : 1);
                                value = input.Length > 0 ? input : null;
                            }
                            string owner = MoveListOwner(cellName);
                            if (owner.Length > 0)
                                desc = string.IsNullOrEmpty(desc) ? "under " + owner : desc + ", under " + owner;
                        }
                    }
                    else if (CellChild(cellName, "charhighlight.info.chartext").Length > 0)
                    {
                        if (string.IsNullOrEmpty(name))
                            name = CellChild(cellName, "charhighlight.info.chartext");
                        var info = new List<string>(2);
                        string level = CellChild(cellName, "charhighlight.info.leveltext.text");
                        if (level.Length > 0) info.Add("Level " + level);
                        string items = CellChild(cellName, "charhighlight.info.itemcounttext");
                        if (items.Length > 0) info.Add(items + " gear");
                        if (info.Count > 0)
                            desc = string.IsNullOrEmpty(desc) ? string.Join(", ", info) : desc + ", " + string.Join(", ", info);
                    }
                }

                (pos, count) = GridPosition(grid, index);
                Logger.Debug("IJ2", $"resolve idx={index} cell='{cellName}' name='{name}' val='{value}' desc='{desc}' pos={pos}/{count}");
                if (Dump.Enabled)
                    Dump.Note($"[FOCUS] grid=0x{grid:X} idx={index} pos={pos}/{count} cell='{cellName}' name='{name}' val='{value}' desc='{desc}'");
                // Cells that resolve to nothing are written to the diagnostic log with their
                // children and recent nearby texts.
                if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(value) && string.IsNullOrEmpty(desc)
                    && !string.IsNullOrEmpty(cellName))
                    LogUnresolvedFocus(cellName);
            }
        }
        catch { }

        // This block runs even when resolution threw or found no cell. The previous selection is
        // replaced in every case, and _announced is reset so live value writes wait for the new
        // line.
        _curPrefix = string.IsNullOrEmpty(cellName) ? null : cellName + ".";
        _selCellLow = (cellName ?? "").ToLowerInvariant();
        _isMoveListSel = _selCellLow.Contains("movelistbaselayer");
        _gearUnlockFocus = cellName != null && GearUnlockCell.IsMatch(cellName);
        _cellHasInlineCard = inlineCard;
        // Portal cells are kind 1. Tower and event cells are kind 2, and HandleSelection rebuilds
        // both kinds from the detail panels.
        _portalKind = _selCellLow.Contains("menulines") && _selCellLow.Contains("groupselect") ? 1
            : _selCellLow.Contains("menulines") && _selCellLow.Contains("towerselect") ? 2
            : _selCellLow.Contains("eventsall") ? 2 : 0;
        _curValue = value;
        _announced = false;
        _lastGridTick = Environment.TickCount;
        _selGrid = grid;
        _selName = name;
        _selValue = value;
        _selDesc = desc;
        _selCount = count;
        _selPos = pos;
        // Hub categories and dye tiles store only their position. Their own handlers speak them,
        // so _selPending is cleared.
        if (hubCategory)
        {
            _hubPos = pos;
            _hubCount = count;
            _hubCatTick = Environment.TickCount;
            _hubCatPending = true;
            _selPending = false;
            return;
        }
        if (_selCellLow.Contains("dyes.dyegrid"))
        {
            _dyePos = pos;
            _dyeCount = count;
            _selPending = false;
            return;
        }
        _selPending = true;
    }

    // ----- per-frame -------------------------------------------------------

    public void OnFrame()
    {
        // Handlers run in a fixed order each frame. Most speak with interrupt, so a later handler
        // in the same frame can cut off an earlier one. HandleSelection runs near the end, and
        // controls are queued last without interrupting.
        PollHotkeys();
        HandleQte();
        HandleTutorial();
        HandleMatchEnd();
        HandleStrategy();
        // A switched match option is spoken at once, with no settle time.
        if (_matchOptPending)
        {
            _matchOptPending = false;
            string? say = _matchOptSay;
            if (!string.IsNullOrEmpty(say))
            {
                _lastFull = say;
                SpeechManager.Instance?.Speak(say, true);
            }
        }
        HandleHubCategory();
        HandleVaultReward();
        HandleHeroCard();
        HandleDye();
        HandleGearCard();
        HandleStateScreens();
        HandleArena();
        HandleDifficulty();
        HandleMoveTag();
        HandleSelection();
        AnnounceControls();
    }

    private void HandleStrategy()
    {
        if (!_strategyPending) return;
        // The wait runs from the last appended strategy line, because LocalizeDetour restamps
        // _strategyTick on each one.
        if (Environment.TickCount - _strategyTick < 220) return;
        _strategyPending = false;
        string line = TranslateInput(TextProcessor.Clean(_strategyText ?? ""));
        if (line.Length == 0 || SameAsLast(line, ref _lastStrategy, ref _strategySpokeTick, 5000)) return;
        _lastFull = line;
        SpeechManager.Instance?.Speak(line, true);
        Logger.Info("IJ2", "[STRATEGY] " + line);
    }

    private void HandleArena()
    {
        if (!_arenaPending) return;
        // The arena, difficulty and similar handlers share one pattern: wait a fixed settle time
        // after the flag, clear the flag, then speak unless SameAsLast reports the same line
        // within 5 s.
        if (Environment.TickCount - _arenaTick < 150) return;
        _arenaPending = false;
        string arena = _arenaText ?? "";
        if (arena.Length == 0 || SameAsLast(arena, ref _arenaNameLast, ref _arenaSpokeTick, 5000)) return;
        _lastFull = arena;
        SpeechManager.Instance?.Speak(arena, true);
        Logger.Info("IJ2", "[ARENA] " + arena);
    }

    private void HandleDifficulty()
    {
        if (!_diffPending) return;
        if (Environment.TickCount - _diffTick < 120) return;
        _diffPending = false;
        string diff = _diffText ?? "";
        if (diff.Length == 0 || SameAsLast(diff, ref _diffLast, ref _diffSpokeTick, 5000)) return;
        string line = TranslateInput(diff);
        _lastFull = line;
        SpeechManager.Instance?.Speak(line, true);
        Logger.Info("IJ2", "[DIFFICULTY] " + line);
    }

    /// <summary>
    /// Handles the state-driven screens: press start, message dialogs, chapter titles, dual-grid
    /// fighter names, tabs and confirm dialogs. Each block consumes its own pending flag.
    /// </summary>
    private void HandleStateScreens()
    {
        int now = Environment.TickCount;
        if (_pressStartPending)
        {
            _pressStartPending = false;
            string? text = _pressStartText;
            // Press-start text is spoken only while visible, only when no grid focus happened in
            // the last second, and not again within 1500 ms unless it changed.
            if (!string.IsNullOrEmpty(text) && _pressStartVisible && now - _lastGridTick > 1000
                && (text != _lastPressStartSpoken || now - _lastPressStartTick > 1500))
            {
                _lastPressStartSpoken = text;
                _lastPressStartTick = now;
                SpeechManager.Instance?.Speak(text, true);
            }
        }

        if (_dlgPending)
        {
            _dlgPending = false;
            string? msg = _dlgMsg;
            if (!string.IsNullOrEmpty(msg) && (msg != _lastDlgSpoken || now - _lastDlgTick > 1500))
            {
                _lastDlgSpoken = msg;
                _lastDlgTick = now;
                var parts = new List<string>(3) { TextProcessor.Clean(msg) };
                // Options are attached only when painted within 16 writes of the message. For
                // example, a message at seq 500 keeps a yes option at 503 and drops one left over
                // at 300.
                if (!string.IsNullOrEmpty(_dlgYes) && Math.Abs(_dlgYesSeq - _dlgMsgSeq) <= 16)
                    parts.Add((ButtonName(_dlgYesBtn) + " " + _dlgYes).Trim());
                if (!string.IsNullOrEmpty(_dlgNo) && Math.Abs(_dlgNoSeq - _dlgMsgSeq) <= 16)
                    parts.Add((ButtonName(_dlgNoBtn) + " " + _dlgNo).Trim());
                string line = string.Join(", ", parts);
                _lastFull = line;
                SpeechManager.Instance?.Speak(line, true);
            }
        }

        // The chapter line is the scene followed by the name when both are present. A line without
        // a scene is never spoken.
        if (_chapPending)
        {
            _chapPending = false;
            if (!string.IsNullOrEmpty(_chapScene))
            {
                var parts = new List<string>(2) { _chapScene };
                if (!string.IsNullOrEmpty(_chapName)) parts.Add(_chapName);
                string line = string.Join(", ", parts);
                if (line != _lastChapSpoken || now - _lastChapTick > 1500)
                {
                    _lastChapSpoken = line;
                    _lastChapTick = now;
                    _lastFull = line;
                    SpeechManager.Instance?.Speak(line, true);
                }
            }
        }

        // Waits until the name text for the focused slot has been written after the focus
        // sequence. If that does not happen within 600 ms, the event is dropped without speaking.
        if (_dualPending)
        {
            string? nameKey = _dualNameKey;
            if (nameKey != null && _textByName.TryGetValue(nameKey, out var entry)
                && entry.Seq > _dualFocusSeq && !string.IsNullOrEmpty(entry.Text))
            {
                _dualPending = false;
                string fighter = TextProcessor.Clean(entry.Text);
                string line = _dualPlayer == 2 ? "Player 2, " + fighter : fighter;
                if (!SameAsLast(line, ref _lastDualSpoken, ref _dualSpokeTick, 5000))
                {
                    _lastFull = line;
                    SpeechManager.Instance?.Speak(line, true);
                    Logger.Info("IJ2", "[CHARSEL] " + line);
                    // When the dual path spoke an arena name, the arena handler's last name and
                    // tick are updated so it does not repeat it.
                    if (nameKey.IndexOf("arenaname", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _arenaNameLast = fighter;
                        _arenaSpokeTick = Environment.TickCount;
                    }
                }
            }
            else if (now - _dualTick > 600)
            {
                _dualPending = false;
            }
        }

        // A newly spoken tab sets _queueNextItem, so the following selection line is queued after
        // the tab name instead of interrupting it.
        if (_tabPending)
        {
            _tabPending = false;
            if (!string.IsNullOrEmpty(_tabName) && !SameAsLast(_tabName, ref _lastTabSpoken, ref _tabSpokeTick, 5000))
            {
                SpeechManager.Instance?.Speak(_tabName, true);
                _queueNextItem = true;
            }
        }

        // The header interrupts, and _confirmQueueOption makes the next option queue behind it.
        // Options after that interrupt as usual.
        if (_confirmHeaderPending)
        {
            _confirmHeaderPending = false;
            if (!string.IsNullOrEmpty(_confirmHeader))
            {
                SpeechManager.Instance?.Speak(_confirmHeader, true);
                _confirmQueueOption = true;
            }
        }

        if (_confirmPending)
        {
            _confirmPending = false;
            if (!string.IsNullOrEmpty(_confirmOption) && _confirmOption != _lastConfirmSpoken)
            {
                _lastConfirmSpoken = _confirmOption;
                bool interrupt = !_confirmQueueOption;
                _confirmQueueOption = false;
                SpeechManager.Instance?.Speak(_confirmOption, interrupt);
            }
        }
    }

    private void HandleSelection()
    {
        if (!_selPending) return;
        // While a confirm dialog is shown, grid selections are discarded for up to 5000 ms after
        // the last confirm event. After that the dialog is assumed gone.
        if (_confirmActive)
        {
            if (Environment.TickCount - _confirmTick <= 5000)
            {
                _selPending = false;
                return;
            }
            _confirmActive = false;
        }
        // The stored grid must still be live, and the position must lie within 1 to 256. A stale
        // or unresolved focus is dropped instead of being spoken.
        nint grid = _selGrid;
        if (grid == IntPtr.Zero || !SafeMemory.IsLiveObject(grid))
        {
            _selPending = false;
            return;
        }
        int count = _selCount;
        int pos = _selPos;
        if (count <= 0 || count > 256 || pos < 1 || pos > count)
        {
            _selPending = false;
            return;
        }
        // Wait for the move list's focus texts to settle.
        if (_isMoveListSel && Environment.TickCount - _moveTextTick < 110 && Environment.TickCount - _lastGridTick < 450)
            return;

        // Portal and event cells take their name and details from the detail panels. When the
        // panel has no name yet, the name is blanked so the empty-name wait below applies.
        if (_portalKind != 0)
        {
            var (portalName, portalDesc) = PortalDetail(_portalKind);
            if (portalName.Length > 0)
            {
                _selName = portalName;
                if (portalDesc.Length > 0) _selDesc = portalDesc;
            }
            else _selName = "";
        }
        // Without a name, the line is held for up to 200 ms after focus so that a late Name write
        // in ApplyDetour can fill it.
        if (string.IsNullOrEmpty(_selName) && Environment.TickCount - _lastGridTick < 200) return;
        _selPending = false;
        _announced = true;

        // The line is built in this order: gear-slot callout, name, translated live value,
        // description, rarity, slot or stat details, "n of m", then move-list extras.
        var parts = new List<string>(8);
        string slot = GearSlotOverview();
        if (slot.Length > 0)
        {
            parts.Add(slot);
            _lastSlotName = slot;
        }
        if (!string.IsNullOrEmpty(_selName)) parts.Add(_selName);
        if (!string.IsNullOrEmpty(_curValue)) parts.Add(TranslateInput(_curValue));
        if (!string.IsNullOrEmpty(_selDesc)) parts.Add(_selDesc);
        // Cells whose inline card already carries rarity and stats skip both lookups.
        string rarity = _cellHasInlineCard ? "" : CollectGearRarity();
        if (rarity.Length > 0) parts.Add(rarity);
        List<string> slotDetail = _cellHasInlineCard ? new List<string>() : SlotOverviewDetail();
        if (slotDetail.Count > 0)
            parts.AddRange(slotDetail);
        else if (!_cellHasInlineCard)
        {
            List<string> stats = CollectStats();
            // Outside the parts and inventory panels, stats in a gear context describe the whole
            // loadout, so the first entry is prefixed to say so.
            if (stats.Count > 0 && GearPanelScope() == null && IsGearContext())
                stats[0] = "loadout total " + stats[0];
            parts.AddRange(stats);
        }
        parts.Add($"{pos} of {count}");
        if (_isMoveListSel)
            parts.AddRange(MoveDataExtras(_curPrefix?.TrimEnd('.')));

        string line = string.Join(", ", parts);
        // The gear unlock card already spoke this piece.
        if (_gearUnlockFocus && _lastGearCard != null && string.Equals(_selName, _lastGearCard, StringComparison.Ordinal)
            && Environment.TickCount - _lastGearCardTick < 3000)
        {
            // The line is recorded without speaking, so repeat and the duplicate check still see
            // it.
            _lastLine = line;
            _lastLineGrid = grid;
            _lastFull = line;
            return;
        }
        // Only a line that differs from the last one, or comes from another grid, is spoken.
        // Refocusing the same cell stays silent.
        if (line != _lastLine || grid != _lastLineGrid)
        {
            _lastLine = line;
            _lastLineGrid = grid;
            _lastFull = line;
            bool interrupt = !_queueNextItem;
            _queueNextItem = false;
            SpeechManager.Instance?.Speak(line, interrupt);
            Logger.Info("IJ2", "[SPEAK] " + line);
        }
    }

    /// <summary>
    /// Builds the fighter-choice prompt from the newest left name, right name and message text
    /// recorded anywhere.
    /// </summary>
    private void HandleQte()
    {
        if (!_qtePending) return;
        string? left = null;
        string? right = null;
        string? message = null;
        long leftSeq = long.MinValue;
        long rightSeq = long.MinValue;
        long messageSeq = long.MinValue;
        foreach (var kv in _textByName)
        {
            string k = kv.Key;
            if (k.Contains("leftPlayerName", StringComparison.OrdinalIgnoreCase))
            {
                if (kv.Value.Seq > leftSeq) { leftSeq = kv.Value.Seq; left = kv.Value.Text; }
            }
            else if (k.Contains("rightPlayerName", StringComparison.OrdinalIgnoreCase))
            {
                if (kv.Value.Seq > rightSeq) { rightSeq = kv.Value.Seq; right = kv.Value.Text; }
            }
            else if (k.Contains("messageText", StringComparison.OrdinalIgnoreCase) && kv.Value.Seq > messageSeq)
            {
                messageSeq = kv.Value.Seq;
                message = kv.Value.Text;
            }
        }
        string leftName = TextProcessor.Clean(left ?? "");
        string rightName = TextProcessor.Clean(right ?? "");
        // Both names are required. The handler retries each frame and gives up 700 ms after the
        // last name write.
        if (leftName.Length == 0 || rightName.Length == 0)
        {
            if (Environment.TickCount - _qteTick > 700) _qtePending = false;
            return;
        }
        // Both names from the same paint, or give up waiting.
        if (Math.Abs(leftSeq - rightSeq) > 64 && Environment.TickCount - _qteTick <= 700) return;
        // Names written more than 64 writes apart are treated as different paints and waited on,
        // until 700 ms have passed.
        _qtePending = false;
        string prompt = TextProcessor.Clean(message ?? "");
        // A message older than the names by more than 64 writes is ignored, and a default prompt
        // is used instead.
        if (prompt.Length == 0 || messageSeq < Math.Min(leftSeq, rightSeq) - 64)
            prompt = "Choose your fighter";
        string line = $"{prompt}. Push left for {leftName}, push right for {rightName}.";
        if (SameAsLast(line, ref _lastQte, ref _lastQteTick, 5000)) return;
        _lastFull = line;
        SpeechManager.Instance?.Speak(line, true);
        Logger.Info("IJ2", "[QTE] " + line);
    }

    private void HandleTutorial()
    {
        if (!_tutPending) return;
        // Fires 180 ms after the first tutorial write of the burst.
        if (Environment.TickCount - _tutTick < 180) return;
        _tutPending = false;
        string? title = null, main = null, mainMessage = null, moreInfo = null, counter = null, visualizer = null;
        long titleSeq = long.MinValue, mainSeq = long.MinValue, mainMessageSeq = long.MinValue;
        long moreInfoSeq = long.MinValue, counterSeq = long.MinValue, visualizerSeq = long.MinValue;
        // Every recorded path is sorted into one tutorial field, keeping the newest write per
        // field. Shadow copies of the title and more-info texts are excluded.
        foreach (var kv in _textByName)
        {
            string k = kv.Key.ToLowerInvariant();
            long seq = kv.Value.Seq;
            if (k.Contains("topmessage"))
            {
                if (k.Contains("countertext"))
                {
                    if (seq > counterSeq) { counterSeq = seq; counter = kv.Value.Text; }
                }
                else if (k.Contains("title.text") && !k.Contains("titleshadow"))
                {
                    if (seq > titleSeq) { titleSeq = seq; title = kv.Value.Text; }
                }
                else if (k.Contains("maintext"))
                {
                    if (seq > mainSeq) { mainSeq = seq; main = kv.Value.Text; }
                }
                else if (k.Contains("slideoutmoreinfo") && k.Contains("msg.text") && !k.Contains("msgshadow") && seq > moreInfoSeq)
                {
                    moreInfoSeq = seq;
                    moreInfo = kv.Value.Text;
                }
            }
            else if (k.Contains("mainmessage") && k.Contains("maintext"))
            {
                if (seq > mainMessageSeq) { mainMessageSeq = seq; mainMessage = kv.Value.Text; }
            }
            else if (k.Contains("inputvisualizer") && k.Contains("title") && seq > visualizerSeq)
            {
                visualizerSeq = seq;
                visualizer = kv.Value.Text;
            }
        }
        string titleText = TranslateInput(TextProcessor.Clean(title ?? ""));
        string mainText = TranslateInput(TextProcessor.Clean(main ?? ""));
        string mainMessageText = TranslateInput(TextProcessor.Clean(mainMessage ?? ""));
        string visualizerText = TranslateInput(TextProcessor.Clean(visualizer ?? ""));
        // Instruction parts are joined with ". " in the order visualizer title, title, main text,
        // then the main-message text when it differs from the main text.
        var instr = new List<string>(4);
        if (visualizerText.Length > 0) instr.Add(visualizerText);
        if (titleText.Length > 0) instr.Add(titleText);
        if (mainText.Length > 0) instr.Add(mainText);
        if (mainMessageText.Length > 0 && mainMessageText != mainText) instr.Add(mainMessageText);
        string instruction = string.Join(". ", instr);
        string info = TranslateInput(TextProcessor.Clean(moreInfo ?? ""));
        string counterText = TextProcessor.Clean(counter ?? "");
        string task = "";
        if (counterText.Length > 0)
        {
            // A counter such as "2/5" becomes "task 2 of 5". Counters without that shape are
            // dropped.
            var m = Regex.Match(counterText, @"(\d+)\s*/\s*(\d+)");
            task = m.Success ? "task " + m.Groups[1].Value + " of " + m.Groups[2].Value : "";
        }

        var say = new List<string>(3);
        // Only parts that changed since the last announcement are spoken, so a counter tick alone
        // says just the task.
        if (instruction.Length > 0 && instruction != _lastTutInstr)
        {
            _lastTutInstr = instruction;
            say.Add(instruction);
        }
        if (info.Length > 0 && info != _lastTutInfo)
        {
            _lastTutInfo = info;
            say.Add(info);
        }
        if (task.Length > 0 && task != _lastTutCounter)
        {
            _lastTutCounter = task;
            say.Add(task);
        }
        if (say.Count == 0) return;
        string line = string.Join(". ", say);
        _lastFull = line;
        SpeechManager.Instance?.Speak(line, true);
        Logger.Info("IJ2", "[TUT] " + line);
    }

    /// <summary>
    /// Rereads the tutorial on demand with the same field scan as HandleTutorial, but speaks every
    /// part regardless of earlier announcements. It returns false when nothing is recorded, and the
    /// caller then falls back. Because it ignores how old the texts are, any tutorial text still
    /// recorded is read.
    /// </summary>
    private bool ReadTutorialNow()
    {
        string? visualizer = null, title = null, main = null, mainMessage = null, moreInfo = null, counter = null;
        long visualizerSeq = long.MinValue, titleSeq = long.MinValue, mainSeq = long.MinValue;
        long mainMessageSeq = long.MinValue, moreInfoSeq = long.MinValue, counterSeq = long.MinValue;
        foreach (var kv in _textByName)
        {
            string k = kv.Key.ToLowerInvariant();
            long seq = kv.Value.Seq;
            if (k.Contains("topmessage"))
            {
                if (k.Contains("countertext"))
                {
                    if (seq > counterSeq) { counterSeq = seq; counter = kv.Value.Text; }
                }
                else if (k.Contains("title.text") && !k.Contains("titleshadow"))
                {
                    if (seq > titleSeq) { titleSeq = seq; title = kv.Value.Text; }
                }
                else if (k.Contains("maintext"))
                {
                    if (seq > mainSeq) { mainSeq = seq; main = kv.Value.Text; }
                }
                else if (k.Contains("slideoutmoreinfo") && k.Contains("msg.text") && !k.Contains("msgshadow") && seq > moreInfoSeq)
                {
                    moreInfoSeq = seq;
                    moreInfo = kv.Value.Text;
                }
            }
            else if (k.Contains("mainmessage") && k.Contains("maintext"))
            {
                if (seq > mainMessageSeq) { mainMessageSeq = seq; mainMessage = kv.Value.Text; }
            }
            else if (k.Contains("inputvisualizer") && k.Contains("title") && seq > visualizerSeq)
            {
                visualizerSeq = seq;
                visualizer = kv.Value.Text;
            }
        }

        var say = new List<string>(6);
        // Identical cleaned texts are added once, so a title repeated in the main text is not
        // doubled.
        void Add(string? raw)
        {
            string text = TranslateInput(TextProcessor.Clean(raw ?? ""));
            if (text.Length > 0 && !say.Contains(text)) say.Add(text);
        }
        Add(visualizer);
        Add(title);
        Add(main);
        Add(mainMessage);
        Add(moreInfo);
        string counterText = TextProcessor.Clean(counter ?? "");
        if (counterText.Length > 0)
        {
            var m = Regex.Match(counterText, @"(\d+)\s*/\s*(\d+)");
            if (m.Success) say.Add("task " + m.Groups[1].Value + " of " + m.Groups[2].Value);
        }
        if (say.Count == 0) return false;
        string line = string.Join(". ", say);
        _lastFull = line;
        SpeechManager.Instance?.Speak(line, true);
        Logger.Info("IJ2", "[TUT-REREAD] " + line);
        return true;
    }

    // ----- END OF MATCH / VAULT REWARD / HERO CARD speech -------------------

    private void HandleMatchEnd()
    {
        // Waits 250 ms after the first match-end write, so the winner, the rewards and the prompt
        // have time to arrive.
        if (!_endPending) return;
        if (Environment.TickCount - _endTick < 250) return;
        _endPending = false;
        // The gate looks 128 writes back from the first match-end write, because the winner and
        // rewards may be painted just before it.
        long gate = _endBaseline - 128;
        string winner = FreshestPath(gate, k => k.Contains("winnername"));
        List<string> rewards = CollectMatchRewards(gate);
        string prompt = FreshestPath(gate, k => k.Contains("messagetext") || k.Contains("prompttextvis"));
        var parts = new List<string>(4);
        if (winner.Length > 0) parts.Add("Winner, " + winner);
        if (rewards.Count > 0) parts.Add("Rewards: " + string.Join(", ", rewards));
        if (prompt.Length > 0) parts.Add(TranslateInput(prompt));
        if (parts.Count == 0) return;
        string line = string.Join(". ", parts);
        if (SameAsLast(line, ref _lastEnd, ref _endSpokeTick, 5000)) return;
        _lastFull = line;
        SpeechManager.Instance?.Speak(line, true);
        Logger.Info("IJ2", "[END] " + line);
    }

    /// <summary>
    /// Collects reward names written since the gate, excluding shadow copies. `&amp;&amp;` binds
    /// tighter than `||`, so gear names count only under reward paths, while any reward-name path
    /// counts.
    /// </summary>
    private List<string> CollectMatchRewards(long gate)
    {
        var found = new List<(string Text, long Seq)>();
        foreach (var kv in _textByName)
        {
            if (kv.Value.Seq < gate) continue;
            string k = kv.Key.ToLowerInvariant();
            if (k.IndexOf("shadow", StringComparison.Ordinal) >= 0) continue;
            if (k.Contains("rewardname.text") || k.Contains("gearname.text") && (k.Contains("reward") || k.Contains("rewardsvis")))
            {
                string text = TextProcessor.Clean(kv.Value.Text);
                if (text.Length != 0) found.Add((text, kv.Value.Seq));
            }
        }
        // Sorting by sequence keeps the on-screen paint order. The header text and
        // case-insensitive duplicates are then dropped, and at most 12 rewards remain.
        found.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (text, _) in found)
        {
            if (!text.Equals("MATCH REWARDS", StringComparison.OrdinalIgnoreCase) && seen.Add(text))
                result.Add(text);
        }
        if (result.Count > 12) result.RemoveRange(12, result.Count - 12);
        return result;
    }

    private void HandleVaultReward()
    {
        if (!_vaultPending) return;
        if (Environment.TickCount - _vaultTick < 150) return;
        _vaultPending = false;
        // A gate near long.MinValue admits every recorded write, so each popup field uses its
        // freshest text whatever its age.
        string preamble = FreshestPath(long.MinValue + 1, k => k.Contains("unlockpopupkrypt") && k.EndsWith("contextpreambletext.text"));
        string header = FreshestPath(long.MinValue + 1, k => k.Contains("unlockpopupkrypt") && k.EndsWith("unlockheader.text"));
        string headerLarge = FreshestPath(long.MinValue + 1, k => k.Contains("unlockpopupkrypt") && k.EndsWith("unlockheaderlarge.text"));
        var parts = new List<string>(3);
        if (preamble.Length > 0) parts.Add(preamble);
        if (header.Length > 0) parts.Add(header);
        if (headerLarge.Length > 0) parts.Add(headerLarge);
        if (parts.Count == 0) return;
        string line = string.Join(". ", parts);
        if (SameAsLast(line, ref _lastVault, ref _vaultSpokeTick, 5000)) return;
        _lastFull = line;
        SpeechManager.Instance?.Speak(line, true);
        Logger.Info("IJ2", "[VAULT] " + line);
    }

    private void HandleDye()
    {
        if (!_dyePending) return;
        if (Environment.TickCount - _dyeTick < 120) return;
        _dyePending = false;
        string dyeName = FreshestPath(long.MinValue + 1, k => k.EndsWith("dyes.dyeheader.dyename.text"));
        if (dyeName.Length == 0) return;
        string price = FreshestPath(long.MinValue + 1, k => k.Contains("dyes.pricevis") && k.EndsWith("pricetext"));
        string dyeDesc = FreshestPath(long.MinValue + 1, k => k.Contains("dyes.genmsgvis") && k.EndsWith("desctext"));
        var parts = new List<string>(4) { dyeName };
        // The tile position comes from ResolveSelection, which stores it for dye grids instead of
        // announcing them.
        if (_dyeCount > 0 && _dyePos >= 1) parts.Add($"{_dyePos} of {_dyeCount}");
        if (price.Length > 0)
        {
            // A price shaped "have / cost" is reworded. For example, "500 / 1,200" becomes "costs
            // 1,200, you have 500". Any other price text is spoken as is.
            var m = Regex.Match(price, @"^\s*([\d,]+)\s*/\s*([\d,]+)\s*$");
            parts.Add(m.Success ? "costs " + m.Groups[2].Value + ", you have " + m.Groups[1].Value : price);
        }
        if (dyeDesc.Length > 0) parts.Add(TranslateInput(dyeDesc));
        string line = string.Join(", ", parts);
        if (SameAsLast(line, ref _lastDye, ref _dyeSpokeTick, 5000)) return;
        _lastFull = line;
        SpeechManager.Instance?.Speak(line, true);
        Logger.Info("IJ2", "[DYE] " + line);
    }

    /// <summary>
    /// Builds the hero card from the gamertag, level, stats title and numbered stat cells, with 200
    /// ms of settle time after the stats title is repainted.
    /// </summary>
    private void HandleHeroCard()
    {
        if (!_heroPending) return;
        if (Environment.TickCount - _heroTick < 200) return;
        _heroPending = false;
        string gamertag = FreshestPath(long.MinValue + 1, k => k.EndsWith("playermoduleinterface.gamertag.gamertagtext.text"));
        string level = FreshestPath(long.MinValue + 1, k => k.EndsWith("playermoduleinterface.playerlevel.centertext.text"));
        string statsTitle = FreshestPath(long.MinValue + 1, k => k.EndsWith("titletextelement.statstitle.text"));
        // Titles and values are keyed by cell number, and each keeps its newest write. Values are
        // spoken in cell order, with their title when one exists. A title without a value is not
        // spoken.
        var titles = new SortedDictionary<int, (string Text, long Seq)>();
        var values = new SortedDictionary<int, (string Text, long Seq)>();
        foreach (var kv in _textByName)
        {
            string k = kv.Key.ToLowerInvariant();
            if (!k.Contains("stattextinterface.cell_") || k.IndexOf("shadow", StringComparison.Ordinal) >= 0) continue;
            var m = Regex.Match(k, @"stattextinterface\.cell_(\d+)\.");
            if (!m.Success || !int.TryParse(m.Groups[1].Value, out int cell)) continue;
            string text = TextProcessor.Clean(kv.Value.Text);
            if (text.Length == 0) continue;
            if (k.EndsWith("title.titletext", StringComparison.Ordinal))
            {
                if (!titles.TryGetValue(cell, out var old) || kv.Value.Seq > old.Seq)
                    titles[cell] = (text, kv.Value.Seq);
            }
            else if (k.EndsWith("value.valuetext", StringComparison.Ordinal))
            {
                if (!values.TryGetValue(cell, out var old) || kv.Value.Seq > old.Seq)
                    values[cell] = (text, kv.Value.Seq);
            }
        }
        var parts = new List<string>(20);
        if (gamertag.Length > 0) parts.Add(gamertag);
        if (level.Length > 0) parts.Add("level " + level);
        if (statsTitle.Length > 0) parts.Add(statsTitle);
        foreach (var kv in values)
            parts.Add(titles.TryGetValue(kv.Key, out var t) ? t.Text + " " + kv.Value.Text : kv.Value.Text);
        if (parts.Count == 0) return;
        string line = string.Join(", ", parts);
        // An unchanged hero line is suppressed for 4 s.
        if (line == _lastHero && Environment.TickCount - _lastHeroTick < 4000) return;
        _lastHero = line;
        _lastHeroTick = Environment.TickCount;
        _lastFull = line;
        SpeechManager.Instance?.Speak(line, true);
        Logger.Info("IJ2", "[HEROCARD] " + line);
    }

    // ----- text lookup helpers ---------------------------------------------

    private string CellChild(string cellName, string childSuffixLower) => CellChildAbs(cellName + ".", childSuffixLower);

    /// <summary>
    /// Returns the newest non-shadow text whose path starts with the prefix and ends with the
    /// suffix, both compared in lower case. The suffix must already be lower-case, and an empty
    /// string means nothing matched.
    /// </summary>
    private string CellChildAbs(string parentPrefix, string childSuffixLower)
    {
        string prefix = parentPrefix.ToLowerInvariant();
        string best = "";
        long bestSeq = long.MinValue;
        foreach (var kv in _textByName)
        {
            string k = kv.Key.ToLowerInvariant();
            if (k.StartsWith(prefix, StringComparison.Ordinal) && k.EndsWith(childSuffixLower, StringComparison.Ordinal)
                && k.IndexOf("shadow", StringComparison.Ordinal) < 0 && kv.Value.Seq > bestSeq)
            {
                bestSeq = kv.Value.Seq;
                best = kv.Value.Text;
            }
        }
        return TextProcessor.Clean(best);
    }

    private (string name, string desc) PortalDetail(int kind)
    {
        // Detail texts must come from at most 8 writes before this selection's focus, so details
        // of a previously focused portal are not reused.
        long gate = _statBaseline - 8;
        if (kind == 1)
        {
            string title = FreshestPath(gate, k => k.Contains("portaldetails") && k.Contains("titletext.text"));
            string earth = FreshestPath(gate, k => k.Contains("threatlevel.earthtext.text"));
            string difficulty = FreshestPath(gate, k => k.Contains("threatlevel.difficultytext.text"));
            string type = FreshestPath(gate, k => k.Contains("portalalign.typetext.text"));
            var details = new List<string>(3);
            if (earth.Length > 0) details.Add(earth);
            if (difficulty.Length > 0) details.Add(difficulty);
            if (type.Length > 0) details.Add(TranslateInput(type));
            return (title, string.Join(". ", details));
        }
        // Kinds other than 1 are events: the lore becomes the name, and the requirement lines and
        // chest rewards become the description.
        string lore = FreshestPath(gate, k => k.Contains("eventdesc") && k.Contains("eventloretext"));
        List<string> requirements = CollectEventLines(gate);
        List<string> rewards = CollectChestRewards(gate);
        var parts = new List<string>(2);
        if (requirements.Count > 0) parts.Add("Requires: " + string.Join(", ", requirements));
        if (rewards.Count > 0) parts.Add("Rewards: " + string.Join(", ", rewards));
        return (TranslateInput(lore), string.Join(". ", parts));
    }

    /// <summary>
    /// Chest names are taken at any age, but scores must be written since the gate. The result
    /// follows score indices, so a chest without a score is not listed. For example, chestReward2
    /// with chest "Gold" and score "500" gives "Gold at 500".
    /// </summary>
    private List<string> CollectChestRewards(long gate)
    {
        var chests = new Dictionary<int, (string Text, long Seq)>();
        var scores = new Dictionary<int, (string Text, long Seq)>();
        foreach (var kv in _textByName)
        {
            string k = kv.Key.ToLowerInvariant();
            if (k.IndexOf("shadow", StringComparison.Ordinal) >= 0 || !k.Contains("chestreward")) continue;
            var m = Regex.Match(k, @"chestreward(\d+)");
            // A path without a number after chestreward falls into index 0.
            int idx = m.Success && int.TryParse(m.Groups[1].Value, out int n) ? n : 0;
            string text = TextProcessor.Clean(kv.Value.Text);
            if (text.Length == 0) continue;
            if (k.Contains("chesttext.text"))
            {
                if (!chests.TryGetValue(idx, out var old) || kv.Value.Seq > old.Seq)
                    chests[idx] = (text, kv.Value.Seq);
            }
            else if (k.Contains("scoretext.text") && kv.Value.Seq >= gate)
            {
                if (!scores.TryGetValue(idx, out var old) || kv.Value.Seq > old.Seq)
                    scores[idx] = (text, kv.Value.Seq);
            }
        }
        var result = new List<string>();
        // Indices are emitted in ascending order, so rewards are spoken in chest order.
        foreach (int idx in new SortedSet<int>(scores.Keys))
        {
            string score = scores[idx].Text;
            string chest = chests.TryGetValue(idx, out var c) ? c.Text : "";
            result.Add(chest.Length > 0 ? chest + " at " + score : score);
        }
        return result;
    }

    /// <summary>
    /// Requirement lines written since the gate are keyed by their eventline number, keeping the
    /// newest write per number, and returned in ascending number order.
    /// </summary>
    private List<string> CollectEventLines(long gate)
    {
        var lines = new SortedDictionary<int, (string Text, long Seq)>();
        foreach (var kv in _textByName)
        {
            if (kv.Value.Seq < gate) continue;
            string k = kv.Key.ToLowerInvariant();
            if (k.IndexOf("shadow", StringComparison.Ordinal) >= 0 || !k.Contains("eventline") || !k.Contains(".event.text")) continue;
            var m = Regex.Match(k, @"eventline(\d+)");
            int idx = m.Success && int.TryParse(m.Groups[1].Value, out int n) ? n : 0;
            string text = TextProcessor.Clean(kv.Value.Text);
            if (text.Length == 0) continue;
            if (!lines.TryGetValue(idx, out var old) || kv.Value.Seq > old.Seq)
                lines[idx] = (text, kv.Value.Seq);
        }
        var result = new List<string>(lines.Count);
        foreach (var kv in lines) result.Add(kv.Value.Text);
        return result;
    }

    /// <summary>
    /// Returns the cleaned text of the newest non-shadow path at or after the gate that the
    /// lower-cased predicate accepts. Empty cleaned texts are skipped, so an older non-empty text
    /// can win.
    /// </summary>
    private string FreshestPath(long gate, Func<string, bool> match)
    {
        string best = "";
        long bestSeq = long.MinValue;
        foreach (var kv in _textByName)
        {
            // The sequence checks come before lower-casing the key, so older entries are skipped
            // cheaply.
            if (kv.Value.Seq < gate || kv.Value.Seq <= bestSeq) continue;
            string k = kv.Key.ToLowerInvariant();
            if (k.IndexOf("shadow", StringComparison.Ordinal) >= 0 || !match(k)) continue;
            string text = TextProcessor.Clean(kv.Value.Text);
            if (text.Length == 0) continue;
            bestSeq = kv.Value.Seq;
            best = text;
        }
        return best;
    }

    /// <summary>
    /// Newest controls-bar text anywhere, with no gate. `&amp;&amp;` binds tighter than `||`, so
    /// "nav.text" counts only under lowmsg paths.
    /// </summary>
    private string FreshestControl()
    {
        string best = "";
        long bestSeq = long.MinValue;
        foreach (var kv in _textByName)
        {
            if (kv.Value.Seq <= bestSeq) continue;
            string k = kv.Key.ToLowerInvariant();
            if (k.Contains("navtext") || k.Contains("buttonprompts") || k.Contains("buttoncallouts")
                || k.Contains("navcallout") || k.Contains("nav.text") && k.Contains("lowmsg"))
            {
                string text = TranslateInput(TextProcessor.Clean(kv.Value.Text));
                if (text.Length == 0) continue;
                bestSeq = kv.Value.Seq;
                best = text;
            }
        }
        return best;
    }

    private void AnnounceControls()
    {
        string controls = FreshestControl();
        // Controls are queued without interrupting and only when they change. An empty read leaves
        // _lastControls as it was, so the same bar reappearing is not spoken again.
        if (controls.Length == 0 || controls == _lastControls) return;
        _lastControls = controls;
        SpeechManager.Instance?.Speak(controls, false);
    }

    /// <summary>
    /// Speaks up to the 50 newest distinct texts in paint order. Duplicates are merged by their
    /// spoken form, ignoring case, keeping the newest write.
    /// </summary>
    private void ReadWholeScreen()
    {
        var unique = new Dictionary<string, (string Text, long Seq)>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in _textByName)
        {
            if (kv.Key.IndexOf("hadow", StringComparison.Ordinal) >= 0) continue;
            string text = TranslateInput(TextProcessor.Clean(kv.Value.Text));
            if (text.Length == 0) continue;
            string k = text.ToLowerInvariant();
            if (!unique.TryGetValue(k, out var old) || kv.Value.Seq > old.Seq)
                unique[k] = (text, kv.Value.Seq);
        }
        if (unique.Count == 0)
        {
            SpeechManager.Instance?.Speak("Nothing on screen", true);
            return;
        }
        var items = new List<(string Text, long Seq)>(unique.Values);
        // The list is first sorted newest first so the cut keeps the latest 50, then re-sorted
        // oldest first for reading.
        items.Sort((a, b) => b.Seq.CompareTo(a.Seq));
        if (items.Count > 50) items.RemoveRange(50, items.Count - 50);
        items.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        var texts = new List<string>(items.Count);
        foreach (var item in items) texts.Add(item.Text);
        string line = string.Join(", ", texts);
        _lastFull = line;
        SpeechManager.Instance?.Speak(line, true);
        Logger.Info("IJ2", "[READALL] " + texts.Count + " items");
    }

    private void PollHotkeys()
    {
        // No hotkey or gesture is read while the game window lacks focus.
        if (!Hotkeys.AppHasFocus()) return;
        // The repeat gesture rereads the tutorial when any tutorial text is recorded. Otherwise it
        // repeats the last full line.
        if (Controller.RepeatGesturePressed() && !ReadTutorialNow() && !string.IsNullOrEmpty(_lastFull))
            SpeechManager.Instance?.Speak(_lastFull, true);
        if (Hotkeys.Pressed(112))   // F1: read the whole screen
            ReadWholeScreen();
        // F4 tries the tutorial, then the gear detail card in a gear context, and reads the whole
        // screen only when both have nothing.
        if (Hotkeys.Pressed(115) && !ReadTutorialNow() && !ReadGearDetail())   // F4
            ReadWholeScreen();
        if (Hotkeys.Pressed(117))   // F6: screenshot
        {
            // The capture is tagged "qte" while a fighter choice is pending or has been spoken.
            ScreenCapture.Request(_qtePending || _lastQte != null ? "qte" : null);
            SpeechManager.Instance?.Speak("Screenshot requested", true);
            _shotSpeakTick = Environment.TickCount;
        }
        // The capture result is read back 250 ms after the request. A tick of 0 means no request
        // is waiting.
        if (_shotSpeakTick != 0 && Environment.TickCount - _shotSpeakTick > 250)
        {
            _shotSpeakTick = 0;
            string result = ScreenCapture.LastResult;
            if (result.Length > 0) SpeechManager.Instance?.Speak(result, true);
        }
        if (Hotkeys.Pressed(118))   // F7: controls
        {
            string controls = FreshestControl();
            SpeechManager.Instance?.Speak(controls.Length > 0 ? controls : "No controls shown", true);
        }
        if (Hotkeys.Pressed(119))   // F8: last fighter choice
        {
            if (!string.IsNullOrEmpty(_lastQte)) SpeechManager.Instance?.Speak(_lastQte, true);
            else SpeechManager.Instance?.Speak("No choice to repeat", true);
        }
        if (Hotkeys.Pressed(120))   // F9: repeat
        {
            string? last = _lastFull ?? _lastLine;
            if (!string.IsNullOrEmpty(last)) SpeechManager.Instance?.Speak(last, true);
            else SpeechManager.Instance?.Speak("Nothing to repeat", true);
        }
        if (Hotkeys.Pressed(122))   // F11: report bundle
            ReportBundle.Begin(m => SpeechManager.Instance?.Speak(m, true));
        if (Hotkeys.Pressed(121))   // F10: diagnostic dump
        {
            bool on = !Dump.Enabled;
            Dump.SetEnabled(on);
            SpeechManager.Instance?.Speak(on ? "Diagnostic log on" : "Diagnostic log off", true);
            Logger.Info("IJ2", "field dump " + (on ? "ON" : "OFF"));
        }
    }

    /// <summary>Name/Value/Desc of a cell from the texts under its path. Value and
    /// Desc must not be older than the chosen Name; without a Name the shortest
    /// unclassified child path stands in. On the move list only texts written
    /// close to the cell's newest write count.</summary>
    private (string? name, string? value, string? desc) ResolveTexts(string? cellName)
    {
        // A null or empty cell name resolves to nothing. Otherwise every recorded path below
        // "<cell>." is sorted by Classify into names, values and descriptions.
        if (string.IsNullOrEmpty(cellName)) return (null, null, null);
        string prefix = cellName + ".";
        (string Text, long Seq) bestName = ("", long.MinValue);
        bool hasName = false;
        (string Text, int Len) shortest = ("", int.MaxValue);
        bool hasShortest = false;
        var values = new List<(string, long)>(2);
        var descs = new List<(string, long)>(2);
        // On the move list a first pass finds the newest write tick under the cell, and the second
        // pass skips children more than MoveListBleedMs older than it.
        bool moveList = cellName.IndexOf("MoveListBaseLayer", StringComparison.OrdinalIgnoreCase) >= 0;
        int newestTick = 0;
        bool haveTick = false;
        if (moveList)
        {
            foreach (var kv in _textByName)
            {
                string k = kv.Key;
                if (k.Length > prefix.Length && k.StartsWith(prefix, StringComparison.Ordinal)
                    && (!haveTick || kv.Value.Tick - newestTick > 0))
                {
                    newestTick = kv.Value.Tick;
                    haveTick = true;
                }
            }
        }
        foreach (var kv in _textByName)
        {
            string k = kv.Key;
            if (k.Length <= prefix.Length || !k.StartsWith(prefix, StringComparison.Ordinal)) continue;
            if (moveList && haveTick && newestTick - kv.Value.Tick > MoveListBleedMs) continue;
            // The newest Name wins. Values and descriptions are collected with their sequences and
            // filtered after the loop.
            switch (Classify(k))
            {
                case Kind.Name:
                    if (kv.Value.Seq > bestName.Seq)
                    {
                        bestName = (kv.Value.Text, kv.Value.Seq);
                        hasName = true;
                    }
                    continue;
                case Kind.Value:
                    values.Add((kv.Value.Text, kv.Value.Seq));
                    continue;
                case Kind.Desc:
                    descs.Add((kv.Value.Text, kv.Value.Seq));
                    continue;
            }
            // Paths classed as Stat or None compete for the fallback name, and the shortest path
            // wins, so the cell's most direct child text is used.
            if (k.Length < shortest.Len)
            {
                shortest = (kv.Value.Text, k.Length);
                hasShortest = true;
            }
        }
        // Values and descriptions must be at least as new as the chosen name. For example, with a
        // name at seq 120, values at 100 and 130 give 130, and a description at 90 gives none.
        long gate = hasName ? bestName.Seq : long.MinValue;
        string? value = Freshest(values, gate);
        string? desc = Freshest(descs, gate);
        return (hasName ? bestName.Text : hasShortest ? shortest.Text : null, value, desc);
    }

    private List<string> CollectStats()
    {
        var result = new List<string>();
        // Three sources compete per stat, in priority order: panel stat lines scoped to the open
        // gear panel, then value texts, then label texts. The last two only count when written
        // since the gate.
        long gate = _statBaseline - STAT_WINDOW;
        var panel = new (string Text, int Dir, long Seq)[Stats.Length];
        var values = new (string Text, int Dir, long Seq)[Stats.Length];
        var labels = new (string Text, long Seq)[Stats.Length];
        for (int i = 0; i < Stats.Length; i++)
        {
            panel[i] = ("", 0, long.MinValue);
            values[i] = ("", 0, long.MinValue);
            labels[i] = ("", long.MinValue);
        }
        string? scope = GearPanelScope();
        foreach (var kv in _textByName)
        {
            long seq = kv.Value.Seq;
            string k = kv.Key.ToLowerInvariant();
            // Panel stat lines outside the current scope are dropped here and never fall through
            // to the value and label checks.
            if (k.Contains("statsline") && k.Contains("stattext"))
            {
                if (scope != null && k.Contains(scope))
                {
                    int stat = StatOf(k);
                    if (stat >= 0 && stat < Stats.Length)
                    {
                        string text = TextProcessor.Clean(kv.Value.Text);
                        if (text.Length != 0 && seq > panel[stat].Seq)
                            panel[stat] = (text, ColorDir(kv.Value.Text), seq);
                    }
                }
            }
            else if (seq >= gate)
            {
                int stat = StatOf(k);
                if (stat < 0 || stat >= Stats.Length) continue;
                string raw = kv.Value.Text;
                string text = TextProcessor.Clean(raw);
                if (text.Length == 0) continue;
                bool numeric = StatNumber.IsMatch(text);
                bool valueSlot = k.Contains("statvalue") || k.Contains("stattext");
                // Bare labels such as "DEF" are skipped. A numeric text or a value-slot text
                // becomes the value, and other text becomes the label.
                if (IsStatLabelOnly(text)) continue;
                if ((valueSlot || numeric) && seq > values[stat].Seq)
                    values[stat] = (text, ColorDir(raw), seq);
                else if (!numeric && seq > labels[stat].Seq)
                    labels[stat] = (text, seq);
            }
        }
        // Each stat yields one entry from its highest-priority source. For example, a gold "1,250"
        // in the defense value slot gives "Defense 1,250 up".
        for (int i = 0; i < Stats.Length; i++)
        {
            string label = Stats[i].Label;
            if (panel[i].Seq != long.MinValue)
            {
                string spoken = StatValueSpoken(panel[i].Text);
                result.Add(label + " " + spoken + (spoken == panel[i].Text ? DirWord(panel[i].Dir) : ""));
            }
            else if (values[i].Seq != long.MinValue)
            {
                string spoken = StatValueSpoken(values[i].Text);
                result.Add(label + " " + spoken + (spoken == values[i].Text ? DirWord(values[i].Dir) : ""));
            }
            else if (labels[i].Seq != long.MinValue)
            {
                string text = labels[i].Text;
                // A label that already starts with the stat's spoken name is used as is. Otherwise
                // the name is prefixed.
                result.Add(text.StartsWith(label, StringComparison.OrdinalIgnoreCase) ? text : label + " " + text);
            }
        }
        return result;
    }

    /// <summary>
    /// Newest non-empty rarity text inside the current gear panel scope. It is empty outside the
    /// parts and inventory panels.
    /// </summary>
    private string CollectGearRarity()
    {
        string? scope = GearPanelScope();
        if (scope == null) return "";
        string best = "";
        long bestSeq = long.MinValue;
        foreach (var kv in _textByName)
        {
            string k = kv.Key.ToLowerInvariant();
            if (k.Contains("raritytext") && k.Contains(scope) && k.IndexOf("shadow", StringComparison.Ordinal) < 0
                && kv.Value.Seq > bestSeq)
            {
                string text = TextProcessor.Clean(kv.Value.Text);
                if (text.Length == 0) continue;
                best = text;
                bestSeq = kv.Value.Seq;
            }
        }
        return best;
    }

    /// <summary>
    /// A focus counts as gear context when its lower-cased cell path contains any of these
    /// fragments.
    /// </summary>
    private bool IsGearContext() =>
        _selCellLow.Contains("gear") || _selCellLow.Contains("parts") || _selCellLow.Contains("slotmodule")
        || _selCellLow.Contains("customize") || _selCellLow.Contains("loadout")
        || _selCellLow.Contains("inventory") || _selCellLow.Contains("lootdrop");

    /// <summary>
    /// Only the parts grid and the inventory popup have a scope. Other gear contexts return null,
    /// which disables panel stats and rarity.
    /// </summary>
    private string? GearPanelScope()
    {
        if (!IsGearContext()) return null;
        if (_selCellLow.Contains("parts.partsgrid")) return "parts.partsgrid";
        if (_selCellLow.Contains("inventorypopup")) return "inventorypopup";
        return null;
    }

    private static bool IsUnlockPrefix(string prefix) =>
        prefix.IndexOf("gearBase", StringComparison.OrdinalIgnoreCase) >= 0
        && prefix.IndexOf(".gearVis", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// The newest non-shadow character-text write at or after the gate selects the card. Its path,
    /// minus the character-text suffix, is the prefix for every other card field.
    /// </summary>
    private (string line, string prefix) GearCardLine(long gate)
    {
        string who = "";
        string prefix = "";
        // Starting one below the gate lets a write exactly at the gate be accepted.
        long bestSeq = gate - 1;
        foreach (var kv in _textByName)
        {
            if (kv.Value.Seq < gate || kv.Value.Seq <= bestSeq) continue;
            string k = kv.Key;
            if (k.IndexOf("Shadow", StringComparison.Ordinal) < 0 && k.EndsWith("characterText.Text", StringComparison.Ordinal))
            {
                bestSeq = kv.Value.Seq;
                who = TextProcessor.Clean(kv.Value.Text);
                prefix = k.Substring(0, k.Length - "characterText.Text".Length);
            }
        }
        // Unlock cards keep the full character text. Other cards strip the trailing slot name that
        // was already spoken.
        if (prefix.Length == 0) return ("", "");
        return (GearCardFields(prefix, who, !IsUnlockPrefix(prefix)), prefix);
    }

    /// <summary>
    /// Reads card fields by exact, case-sensitive path under the prefix and joins the non-empty
    /// ones with ", ". Returns an empty string when none are present.
    /// </summary>
    private string GearCardFields(string prefix, string who, bool stripSlot)
    {
        string Field(string suffix) =>
            _textByName.TryGetValue(prefix + suffix, out var entry) ? TextProcessor.Clean(entry.Text) : "";

        var parts = new List<string>(10);
        // For example, with "Head" as the last slot, "Fighter Head" becomes "Fighter".
        if (stripSlot && who.Length > 0 && _lastSlotName.Length > 0
            && who.EndsWith(" " + _lastSlotName, StringComparison.OrdinalIgnoreCase))
            who = who.Substring(0, who.Length - _lastSlotName.Length - 1).TrimEnd();
        if (who.Length > 0) parts.Add(who);
        string gearName = Field("gearName.Text");
        if (gearName.Length > 0) parts.Add(gearName);
        string rarity = Field("rarityState.rarityText.Text");
        if (rarity.Length > 0) parts.Add(rarity);
        string level = Field("level.Text");
        if (level.Length > 0) parts.Add("Level " + level);
        // Each stat tries the statState path first and then the plain one. Label-only texts are
        // skipped, and packed differences are reworded by StatValueSpoken.
        for (int i = 0; i < CardStatKeys.Length; i++)
        {
            string stat = Field("statsLine." + CardStatKeys[i] + ".statState.statText.Text");
            if (stat.Length == 0) stat = Field("statsLine." + CardStatKeys[i] + ".statText.Text");
            if (stat.Length > 0 && !IsStatLabelOnly(stat))
                parts.Add(Stats[i].Label + " " + StatValueSpoken(stat));
        }
        string setText = Field("gearSetList.setEquipText.Text");
        if (setText.Length > 0) parts.Add(setText);
        string sell = Field("sellPrice.Text");
        if (sell.Length > 0) parts.Add(sell);
        return parts.Count != 0 ? string.Join(", ", parts) : "";
    }

    private void HandleGearCard()
    {
        if (!_gearCardPending) return;
        if (Environment.TickCount - _gearCardTick < 150) return;
        _gearCardPending = false;
        // The card search starts 4 writes before the first character-text write of the burst. An
        // identical card is not spoken twice in a row.
        var (card, prefix) = GearCardLine(_gearCardBaseline - 4);
        if (card.Length == 0 || card == _lastGearCard) return;
        _lastGearCard = card;
        _lastGearCardTick = Environment.TickCount;
        bool unlock = IsUnlockPrefix(prefix);
        string line = unlock ? "New gear acquired. " + card : card;
        _lastFull = line;
        SpeechManager.Instance?.Speak(line, true);
        Logger.Info("IJ2", (unlock ? "[GEARUNLOCK] " : "[GEARCARD] ") + line);
    }

    /// <summary>
    /// On the customize overview, the cell number is taken from the focused path and the newest
    /// matching callout is read. For example, "cell_2" matches "callout_2." or "callout2.".
    /// </summary>
    private string GearSlotOverview()
    {
        if (!_selCellLow.Contains("customizemain.sections.grid")) return "";
        var m = Regex.Match(_selCellLow, @"cell_?(\d+)");
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out int cell)) return "";
        string tokA = $"callout_{cell}.";
        string tokB = $"callout{cell}.";
        string best = "";
        long bestSeq = long.MinValue;
        foreach (var kv in _textByName)
        {
            string k = kv.Key.ToLowerInvariant();
            if (k.Contains("callouttext.text") && (k.Contains(tokA) || k.Contains(tokB)) && kv.Value.Seq > bestSeq)
            {
                bestSeq = kv.Value.Seq;
                best = kv.Value.Text;
            }
        }
        return TextProcessor.Clean(best);
    }

    private List<string> SlotOverviewDetail()
    {
        var result = new List<string>(5);
        if (!_selCellLow.Contains("customizemain.sections.grid")) return result;
        var m = Regex.Match(_selCellLow, @"cell_?(\d+)");
        // Only cells 0 to 4 have slot modules. Details are added only when the slot's gear name
        // equals the selected name, so a stale slot panel is ignored.
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out int cell) || cell > 4) return result;
        string tok = $".slotmodule{cell}.";
        string Slot(string suffixLower)
        {
            string best = "";
            long bestSeq = long.MinValue;
            foreach (var kv in _textByName)
            {
                string k = kv.Key.ToLowerInvariant();
                if (k.Contains(tok) && k.EndsWith(suffixLower, StringComparison.Ordinal)
                    && k.IndexOf("shadow", StringComparison.Ordinal) < 0 && kv.Value.Seq > bestSeq)
                {
                    bestSeq = kv.Value.Seq;
                    best = kv.Value.Text;
                }
            }
            return TextProcessor.Clean(best);
        }
        string gearName = Slot("gearheader.gearname.text");
        if (gearName.Length == 0 || !string.Equals(gearName, TextProcessor.Clean(_selName ?? ""), StringComparison.OrdinalIgnoreCase))
            return result;
        string level = Slot("gearheader.leveltext.text");
        if (level.Length > 0) result.Add("Level " + level);
        List<string> stats = SlotStatLine(Slot("stattext.text"));
        if (stats.Count > 0)
        {
            stats[0] = "this piece " + stats[0];
            result.AddRange(stats);
        }
        return result;
    }

    /// <summary>
    /// Splits a packed stat string into spoken stats. For example, "[STR] 120 [DEF] -5" gives
    /// "Strength 120" and "Defense -5".
    /// </summary>
    private static List<string> SlotStatLine(string packed)
    {
        var result = new List<string>(4);
        if (packed.Length == 0) return result;
        foreach (Match m in Regex.Matches(packed, @"\[(STR|ABL|DEF|HRT)\]\s*([+\-]?[\d,]+)", RegexOptions.IgnoreCase))
        {
            string label = m.Groups[1].Value.ToUpperInvariant() switch
            {
                "STR" => "Strength",
                "ABL" => "Ability",
                "DEF" => "Defense",
                _ => "Health",
            };
            result.Add(label + " " + m.Groups[2].Value);
        }
        return result;
    }

    private bool ReadGearDetail()
    {
        if (!IsGearContext()) return false;
        // A gate of 0 admits every recorded write, so the newest card on screen is read.
        string card = GearCardLine(0).line;
        if (card.Length == 0) return false;
        _lastFull = card;
        SpeechManager.Instance?.Speak(card, true);
        Logger.Info("IJ2", "[GEAR-F2] " + card);
        return true;
    }

    private (string name, string desc) HubCategory()
    {
        string title = "";
        string desc = "";
        long titleSeq = long.MinValue;
        long descSeq = long.MinValue;
        foreach (var kv in _textByName)
        {
            string k = kv.Key.ToLowerInvariant();
            if (k.Contains("completionbar") && k.Contains("completion.title"))
            {
                if (kv.Value.Seq > titleSeq) { titleSeq = kv.Value.Seq; title = kv.Value.Text; }
            }
            else if (k.EndsWith("topdesc.text") && kv.Value.Seq > descSeq)
            {
                descSeq = kv.Value.Seq;
                desc = kv.Value.Text;
            }
        }
        title = TextProcessor.Clean(title);
        // The completion suffix is cut from the title. For example, "STORY COMPLETION 40%" becomes
        // "STORY".
        int cut = title.IndexOf(" COMPLETION", StringComparison.OrdinalIgnoreCase);
        if (cut > 0) title = title.Substring(0, cut);
        return (title, TextProcessor.Clean(desc));
    }

    private void HandleHubCategory()
    {
        if (!_hubCatPending) return;
        // Waits 90 ms after focus or after the last completion-title write, whichever came later.
        if (Environment.TickCount - _hubCatTick < 90) return;
        _hubCatPending = false;
        var (category, desc) = HubCategory();
        if (string.IsNullOrEmpty(category) && string.IsNullOrEmpty(desc)) return;
        var parts = new List<string>(3);
        if (!string.IsNullOrEmpty(category)) parts.Add(category);
        if (_hubCount > 0 && _hubPos >= 1) parts.Add($"{_hubPos} of {_hubCount}");
        if (!string.IsNullOrEmpty(desc)) parts.Add(desc);
        string line = string.Join(", ", parts);
        if (SameAsLast(line, ref _lastHubCat, ref _hubCatSpokeTick, 5000)) return;
        _lastFull = line;
        SpeechManager.Instance?.Speak(line, true);
        Logger.Info("IJ2", "[HUBCAT] " + line);
    }

    /// <summary>
    /// Newest non-shadow lesson header. ResolveSelection uses it as the description of lesson cells
    /// that have none.
    /// </summary>
    private string HubLessonHeader()
    {
        string best = "";
        long bestSeq = long.MinValue;
        foreach (var kv in _textByName)
        {
            string k = kv.Key.ToLowerInvariant();
            if (k.IndexOf("shadow", StringComparison.Ordinal) < 0 && k.EndsWith("lessonheader.text") && kv.Value.Seq > bestSeq)
            {
                bestSeq = kv.Value.Seq;
                best = kv.Value.Text;
            }
        }
        return TextProcessor.Clean(best);
    }

    /// <summary>
    /// Diagnostics for a focus that resolved to nothing. It logs up to 6 child texts under the
    /// cell, or notes that none exist, plus the 6 newest nearby texts written since 48 writes
    /// before the focus.
    /// </summary>
    private void LogUnresolvedFocus(string cellName)
    {
        try
        {
            string prefix = (cellName + ".").ToLowerInvariant();
            var children = new List<string>(4);
            var nearby = new List<(string Key, string Text, long Seq)>(8);
            long gate = _statBaseline - 48;
            foreach (var kv in _textByName)
            {
                string k = kv.Key.ToLowerInvariant();
                if (k.StartsWith(prefix, StringComparison.Ordinal))
                {
                    if (children.Count < 6) children.Add(kv.Key + "=" + TextProcessor.Clean(kv.Value.Text));
                }
                else if (kv.Value.Seq >= gate && k.IndexOf("shadow", StringComparison.Ordinal) < 0)
                {
                    string text = TextProcessor.Clean(kv.Value.Text);
                    if (text.Length != 0) nearby.Add((kv.Key, text, kv.Value.Seq));
                }
            }
            nearby.Sort((a, b) => b.Seq.CompareTo(a.Seq));
            if (nearby.Count > 6) nearby.RemoveRange(6, nearby.Count - 6);
            var near = new List<string>(nearby.Count);
            foreach (var n in nearby) near.Add(n.Key + "=" + n.Text);
            string tag = children.Count == 0 ? "FOCUS-EMPTY" : "FOCUS-FILTERED";
            string why = children.Count == 0
                ? "no text recorded under this path"
                : $"{children.Count} child field(s) existed but resolved to nothing: {string.Join(" | ", children)}";
            Dump.NoteAlways($"[{tag}] {cellName} — {why}; nearby: {string.Join(" | ", near)}", true);
        }
        catch { }
    }

    /// <summary>
    /// Reports a repeat only when the line matches the last one within the window. Otherwise it
    /// records the line and the time and returns false. For example, the same line at 1 s and 4 s
    /// is suppressed, but at 6 s it is spoken again.
    /// </summary>
    private static bool SameAsLast(string line, ref string? last, ref int tick, int ms = 5000)
    {
        if (line == last && Environment.TickCount - tick < ms) return true;
        last = line;
        tick = Environment.TickCount;
        return false;
    }

    /// <summary>
    /// Newest item at or after the gate, or null when none qualifies. The gate is inclusive.
    /// </summary>
    private static string? Freshest(List<(string, long)> items, long gate)
    {
        string? best = null;
        long bestSeq = long.MinValue;
        foreach (var (text, seq) in items)
        {
            if (seq >= gate && seq > bestSeq)
            {
                bestSeq = seq;
                best = text;
            }
        }
        return best;
    }

    // ----- move list -------------------------------------------------------

    private string MoveListOwner(string cellName)
    {
        // Only move-list sub-rows have an owner. It is the nearest earlier row, up to 12 rows
        // back, that is not itself a sub-row and has a slot-0 text.
        if (string.IsNullOrEmpty(cellName)) return "";
        if (cellName.IndexOf("MoveListBaseLayer", StringComparison.OrdinalIgnoreCase) < 0) return "";
        if (!IsSubRow(cellName)) return "";
        // The row number follows the last "Cell_". A row 0 or a non-numeric row has no owner.
        int at = cellName.LastIndexOf("Cell_", StringComparison.Ordinal);
        if (at < 0) return "";
        if (!int.TryParse(cellName.Substring(at + 5), out int row) || row <= 0) return "";
        string basePath = cellName.Substring(0, at);
        for (int i = row - 1; i >= 0 && i >= row - 12; i--)
        {
            string parent = basePath + "Cell_" + i;
            if (IsSubRow(parent)) continue;
            string owner = CellSlot(parent, 0);
            if (owner.Length > 0) return owner;
        }
        return "";
    }

    /// <summary>
    /// Frame-data labels lose their colon and are lower-cased, with two abbreviations spelled out.
    /// For example, "ADV:" becomes "advantage".
    /// </summary>
    private static string SpeakableStatLabel(string label)
    {
        string text = label.Trim().TrimEnd(':').Trim();
        if (text.Length == 0) return "";
        text = Regex.Replace(text, @"\bADV\b", "advantage", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"\bRECOVER\b", "recover", RegexOptions.IgnoreCase);
        return text.ToLowerInvariant();
    }

    /// <summary>
    /// Numbers made only of digits, '.' and '-' are tidied: trailing zeros after a decimal point
    /// go, and a leading minus is spoken. For example, "12.50" gives "12.5" and "-3.0" gives "minus
    /// 3". Any other text is returned as is.
    /// </summary>
    private static string TrimStatNumber(string v)
    {
        v = v.Trim();
        if (v.Length == 0) return v;
        foreach (char ch in v)
            if (!char.IsDigit(ch) && ch != '.' && ch != '-') return v;
        if (v.IndexOf('.') >= 0)
        {
            v = v.TrimEnd('0').TrimEnd('.');
            if (v.Length == 0 || v == "-") return "0";
        }
        if (v.Length > 1 && v[0] == '-') v = "minus " + v.Substring(1);
        return v;
    }

    /// <summary>
    /// Extras for a move-list row: the ability and buff flags from the recorded states, then the
    /// additional-info text and the frame-data cells. Header rows get none, and any exception
    /// yields whatever was collected.
    /// </summary>
    private List<string> MoveDataExtras(string? focusPath)
    {
        var result = new List<string>(4);
        try
        {
            if (string.IsNullOrEmpty(focusPath)) return result;
            if (focusPath.IndexOf(MoveListCellMark, StringComparison.Ordinal) < 0) return result;
            // Flag states are read for any move-list cell. The panel texts are only read when the
            // path starts at the root layer, because their paths are built from it.
            bool rooted = focusPath.StartsWith(MoveListRoot, StringComparison.Ordinal);
            if (_moveCellState.TryGetValue(focusPath + ".FocusElement", out string? rowState) && rowState == CellCentered)
                return result;
            if (_moveCellState.TryGetValue(focusPath + ".FocusElement.abilityMove", out string? ability)
                && string.Equals(ability, "On", StringComparison.OrdinalIgnoreCase))
                result.Add("ability move");
            if (_moveCellState.TryGetValue(focusPath + ".FocusElement.buffType", out string? buff))
            {
                if (string.Equals(buff, "Strength", StringComparison.OrdinalIgnoreCase)) result.Add("affected by strength");
                else if (string.Equals(buff, "Ability", StringComparison.OrdinalIgnoreCase)) result.Add("affected by ability");
            }
            if (!rooted) return result;
            int el = focusPath.IndexOf(MoveListElements, StringComparison.Ordinal);
            if (el < 0) return result;
            string elements = focusPath.Substring(0, el + MoveListElements.Length);
            string frameData = elements + "FrameDataLayer.";

            // The anchor is the newest frame-data value tick. Fresh accepts writes no more than
            // 150 ms older than the anchor.
            int anchor = int.MinValue;
            bool Fresh(int tick) => anchor - tick <= MoveDataRepaintMs;

            for (int i = 0; i < MoveDataCells; i++)
            {
                if (_textByName.TryGetValue(frameData + "Cell_" + i + ".Text1.Text", out var cell) && cell.Tick > anchor)
                    anchor = cell.Tick;
            }
            if (anchor == int.MinValue) return result;
            // A panel whose newest write is more than 3000 ms older than the focus belongs to an
            // earlier row and is dropped.
            if (_lastGridTick - anchor > MoveDataFocusSkewMs)
            {
                Logger.Debug("IJ2", $"[MOVEDATA] panel stale by {_lastGridTick - anchor} ms — dropped");
                return result;
            }
            if (_textByName.TryGetValue(elements + "AdditionalInfoTextBox.text", out var info) && Fresh(info.Tick))
            {
                string extra = TranslateInput(TextProcessor.Clean(info.Text)).Replace('\n', ' ').Replace('\r', ' ').Replace("·", " ");
                extra = Regex.Replace(extra, @"\s+", " ").Trim();
                if (extra.Length > 0) result.Add(extra);
            }
            var cells = new List<string>(MoveDataCells);
            int outsideRepaint = 0;
            // Each cell pairs its label with its value. Empty values and "N/A" are skipped, and
            // values outside the repaint window are only counted for diagnostics.
            for (int i = 0; i < MoveDataCells; i++)
            {
                if (!_textByName.TryGetValue(frameData + "Cell_" + i + ".Text0.Text", out var labelEntry)) continue;
                string label = SpeakableStatLabel(TextProcessor.Clean(labelEntry.Text));
                if (label.Length == 0 || !_textByName.TryGetValue(frameData + "Cell_" + i + ".Text1.Text", out var valueEntry)) continue;
                if (!Fresh(valueEntry.Tick)) outsideRepaint++;
                string number = TrimStatNumber(TextProcessor.Clean(valueEntry.Text));
                if (number.Length != 0 && !number.Equals("N/A", StringComparison.OrdinalIgnoreCase))
                    cells.Add(label + " " + number);
            }
            if (cells.Count > 0) result.Add(string.Join(", ", cells));
            if (Dump.Enabled)
                Dump.Note($"[MOVEDATA] cells={cells.Count} outsideRepaint={outsideRepaint} anchorSkew={_lastGridTick - anchor}ms");
        }
        catch { }
        return result;
    }

    private void HandleMoveTag()
    {
        if (!_tagPending) return;
        if (Environment.TickCount - _tagTick < 120) return;
        _tagPending = false;
        string tag = _tagText ?? "";
        if (tag.Length == 0) return;
        // A move list that just built only records the count.
        if (Environment.TickCount - _moveListBuildTick < 1500)
        {
            // Tag headers within 1500 ms of the list being built only record the count, so opening
            // a list that already has tags says nothing.
            _tagCountLast = CountIn(tag);
            return;
        }
        // A lower count than the last one is spoken as untagged, and any other count as tagged.
        // For example, "Tagged 3/10" after a count of 4 gives "untagged, 3 of 10".
        int tagCount = CountIn(tag);
        string verb = _tagCountLast >= 0 && tagCount < _tagCountLast ? "untagged" : "tagged";
        _tagCountLast = tagCount;
        string rest = tag.Replace("/", " of ", StringComparison.Ordinal);
        int at = rest.IndexOf("Tagged", StringComparison.OrdinalIgnoreCase);
        if (at >= 0) rest = rest.Remove(at, "Tagged".Length);
        rest = rest.Trim();
        string line = rest.Length > 0 ? verb + ", " + rest : verb;
        _lastFull = line;
        SpeechManager.Instance?.Speak(line, true);
        Logger.Info("IJ2", "[MOVETAG] " + line);
    }

    /// <summary>
    /// First run of digits in the text, or -1 when there is none.
    /// </summary>
    private static int CountIn(string s)
    {
        var m = Regex.Match(s, @"\d+");
        return m.Success && int.TryParse(m.Value, out int n) ? n : -1;
    }

    /// <summary>
    /// A row is a sub-row when its slot-3 text was written more recently than its slot-0 text.
    /// </summary>
    private bool IsSubRow(string cellName) => SlotSeq(cellName, 3) > SlotSeq(cellName, 0);

    /// <summary>
    /// Sequence of a row's focus-text slot, or long.MinValue when it was never written.
    /// </summary>
    private long SlotSeq(string cellName, int slot) =>
        _textByName.TryGetValue(cellName + ".FocusElement.FocusText" + slot + ".Text", out var entry)
            ? entry.Seq : long.MinValue;

    /// <summary>
    /// Cleaned text of a row's focus-text slot, or an empty string when it was never written.
    /// </summary>
    private string CellSlot(string cellName, int slot) =>
        _textByName.TryGetValue(cellName + ".FocusElement.FocusText" + slot + ".Text", out var entry)
            ? TextProcessor.Clean(entry.Text) : "";

    // ----- classification / memory -----------------------------------------

    private static Kind Classify(string path)
    {
        // Tests run in a fixed order: Desc, then Stat, then Value, then Name. For example,
        // "…statvalue" is Stat, "focustext1" is Value and "focustext0" is Name.
        string p = path.ToLowerInvariant();
        if (p.Contains("desctext") || p.Contains("audiotext") || p.Contains("helpertext") || p.Contains("descriptionname"))
            return Kind.Desc;
        if (StatOf(p) >= 0)
            return Kind.Stat;
        if (p.Contains("valuetext") || p.Contains("textlayer") || p.Contains("sliderhead") || p.Contains(".value.")
            || p.Contains("focustext1") || p.Contains("focustext4") || p.Contains("metertext"))
            return Kind.Value;
        if (p.Contains("toggletext") || p.Contains("meterlabel") || p.Contains("titletext") || p.Contains("centerjust")
            || p.Contains("focustext.") || p.Contains("focustext0") || p.Contains("focustext3") || p.Contains("menulabel")
            || p.Contains("chartext") || p.Contains("lessonname") || p.Contains("subcelltext") || p.EndsWith(".title"))
            return Kind.Name;
        return Kind.None;
    }

    /// <summary>
    /// Reads a 32-bit field of the grid, or returns -1 when it is unreadable.
    /// </summary>
    private static unsafe int GridField(nint grid, int off)
    {
        if (grid == IntPtr.Zero || !SafeMemory.IsReadable(grid + off, 4)) return -1;
        return *(int*)(grid + off);
    }

    private static unsafe (int pos, int count) GridPosition(nint grid, int idx)
    {
        int total = GridField(grid, GRID_COUNT);
        // A count outside 1 to 256 falls back to the raw index plus one.
        if (total <= 0 || total > 256) return (idx + 1, total > 0 ? total : 0);
        if (SafeMemory.IsReadable(grid + GRID_FLAGS, 8))
        {
            nint flags = *(nint*)(grid + GRID_FLAGS);
            if (flags != IntPtr.Zero && SafeMemory.IsReadable(flags, total * 4))
            {
                int filled = 0;
                int pos = 0;
                // Counts slots whose flag is zero, both in total and up to the index. For example,
                // with flags [0,1,0,0,1,0] and index 3, slots 0, 2 and 3 come before the cursor,
                // so the result is "3 of 4".
                for (int i = 0; i < total; i++)
                {
                    if (*(int*)(flags + i * 4) == 0)
                    {
                        filled++;
                        if (i <= idx) pos++;
                    }
                }
                if (filled > 0) return (pos, filled);
            }
        }
        // When the flags are unreadable or no slot is filled, the raw index and the total count
        // are used.
        return (idx + 1, total);
    }

    private static unsafe string ElementName(nint elem)
    {
        try
        {
            // Reads the length at +40 and the pointer at +32. A length outside 1 to 512 or an
            // unreadable buffer yields an empty string.
            if (elem == IntPtr.Zero || !SafeMemory.IsReadable(elem + ELEM_NAME_PTR, 12)) return "";
            int len = *(int*)(elem + ELEM_NAME_LEN);
            if (len <= 0 || len > 512) return "";
            nint text = *(nint*)(elem + ELEM_NAME_PTR);
            if (!SafeMemory.IsReadable(text, len)) return "";
            string name = Marshal.PtrToStringAnsi(text, len) ?? "";
            // The name is cut at the first NUL and trimmed, so padding inside the counted length
            // is dropped.
            int nul = name.IndexOf('\0');
            if (nul >= 0) name = name.Substring(0, nul);
            return name.Trim();
        }
        catch
        {
            return "";
        }
    }

    // ----- input glyphs ----------------------------------------------------

    private static string TranslateInput(string s)
    {
        // Text without '[' is returned untouched. Otherwise each closed bracket token is replaced
        // by its spoken form, separated by a space, and an unclosed '[' is copied literally.
        if (s.IndexOf('[') < 0) return s;
        var sb = new StringBuilder(s.Length + 16);
        int i = 0;
        while (i < s.Length)
        {
            if (s[i] == '[')
            {
                int close = s.IndexOf(']', i + 1);
                if (close > i)
                {
                    string token = s.Substring(i + 1, close - i - 1);
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
                    sb.Append(TranslateToken(token));
                    i = close + 1;
                    continue;
                }
            }
            sb.Append(s[i++]);
        }
        // Runs of whitespace collapse to single spaces. For example, "Press [!2FP] now" becomes
        // "Press Front Punch now".
        return Regex.Replace(sb.ToString().Trim(), @"\s+", " ");
    }

    /// <summary>
    /// Converts one bracket token to words. A leading '!' and the digits after it are dropped,
    /// colour tokens become empty, and known tokens map to words. A token with an underscore falls
    /// back to its head, for example "LB_Hold" gives "left bumper". Unknown tokens are returned
    /// unchanged.
    /// </summary>
    private static string TranslateToken(string tok)
    {
        if (tok.Length > 1 && tok[0] == '!')
        {
            int i = 1;
            while (i < tok.Length && char.IsDigit(tok[i])) i++;
            tok = tok.Substring(i);
        }
        if (tok.Length == 0) return "";
        if (ColorTokens.Contains(tok)) return "";
        if (MoveToken.TryGetValue(tok, out string? spoken)) return spoken;
        int underscore = tok.IndexOf('_');
        if (underscore > 0)
        {
            string head = tok.Substring(0, underscore);
            if (MoveToken.TryGetValue(head, out string? headSpoken)) return headSpoken;
        }
        return tok;
    }

    /// <summary>
    /// Disables each installed hook so that the game's originals run again.
    /// </summary>
    public void Dispose()
    {
        _gainIndexHook?.Disable();
        _gainCoordHook?.Disable();
        _selectedHook?.Disable();
        _applyHook?.Disable();
        _stateHook?.Disable();
        _localizeHook?.Disable();
        Logger.Info("IJ2", "disposed");
    }

    /// <summary>
    /// Role of a text path under its cell, as decided by Classify. ResolveTexts uses Name, Value
    /// and Desc. Stat and None paths only compete for the fallback name.
    /// </summary>
    private enum Kind
    {
        None,
        Name,
        Value,
        Desc,
        Stat,
    }

    /// <summary>
    /// Native signatures for the hooked and called functions. Every detour passes its arguments on
    /// to OriginalFunction unchanged.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ApplyDelegate(nint textItem, nint str);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint CellGetterDelegate(nint grid, int x, int y);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint LocalizeDelegate(nint section, nint key, nint def, nint package);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void PainterDelegate(nint grid, nint a2, nint a3, nint a4);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void StateDelegate(nint elem, nint asciiState);
}
