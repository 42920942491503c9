/*
 * Builds, shows and tears down the task window for one nest on the game's GUI layer, and carries
 * out the item moves that some of its views start. Update waits for the task or pause key over a
 * nest or worker and calls Open. Open picks a view from its flags, adds up the height of every
 * band (task rows, limit boxes, log, colony and so on) from height and builder pairs, sizes the
 * wood panel to match, then calls each builder from the top down. Each change of view, page or
 * mode goes through Close and then Open again, so all widget references are dropped and rebuilt
 * each time. While a view stands open, Update refreshes the orders, colony, log and confirm state
 * on timers. Gather and Pull run as coroutines on this component after the window has closed; they
 * ask for each chest in turn and report back in one message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Crafting;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Mining;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GreydwarfSorter.Pieces
{
    /// <summary>
    /// The nest's task window, built from the game's own wood panel and
    /// stone buttons. Every task has priority buttons 1 to 4 and Off, with
    /// 1 done first. Other views of the same window show the work orders,
    /// gathering, scavenging, the colony, the log, the labelled chests and
    /// pulling from other nests.
    /// </summary>
    public class TaskWindow : MonoBehaviour
    {
        /// <summary>
        /// Priority button order from left to right; 0 stands for Off wherever a priority is passed
        /// to Set, SetAll or the station.
        /// </summary>
        private static readonly int[] Choices = { 1, 2, 3, 4, 0 };

        /// <summary>
        /// The priority each listed task shows for the current mode. Open fills it from the
        /// station, and Set and SetAll write it at once so Refresh can highlight the clicked button
        /// without waiting for the station.
        /// </summary>
        private readonly Dictionary<WorkTask, int> _shown = new();
        /// <summary>
        /// Per task, the value each of its buttons stands for and that button's label; Refresh
        /// lights the label whose value equals the shown priority.
        /// </summary>
        private readonly Dictionary<WorkTask, List<KeyValuePair<int, Text>>> _buttons = new();
        /// <summary>
        /// Tasks drawn as an On/Off pair instead of five priority buttons; Refresh treats any
        /// positive stored value for these as On.
        /// </summary>
        private readonly HashSet<WorkTask> _toggles = new();
        /// <summary>
        /// Every limit field made by BuildLimits, so Typing can see when one holds the keyboard;
        /// Close empties it with the panel.
        /// </summary>
        private readonly List<InputField> _limitFields = new();

        /// <summary>
        /// The eight order search buttons and, at the same index in the next list, the prefab each
        /// one shows; PickResult relies on the two lining up.
        /// </summary>
        private readonly List<KeyValuePair<Button, Text>> _results = new();
        private readonly List<string> _resultPrefabs = new();
        /// <summary>
        /// One text and one Pick label per order slot. UpdateOrders takes a live first entry as the
        /// sign that the orders view is open.
        /// </summary>
        private readonly Text[] _slotTexts = new Text[SorterStation.OrderSlots];
        private readonly Text[] _slotButtons = new Text[SorterStation.OrderSlots];
        /// <summary>
        /// Biome and focus labels keyed by their index, so RefreshScavenge can recolour the current
        /// choice.
        /// </summary>
        private readonly List<KeyValuePair<int, Text>> _biomeTexts = new();
        private readonly List<KeyValuePair<int, Text>> _focusTexts = new();

        /// <summary>
        /// Layout sizes in panel pixels. Every widget is anchored to the panel's top-left corner,
        /// so y positions run negative downwards from the top edge.
        /// </summary>
        private const float RowHeight = 28f;
        private const float HeaderHeight = 26f;
        private const float ColumnWidth = 500f;
        private const float LabelWidth = 230f;
        private const float ButtonWidth = 44f;
        private const float OffWidth = 52f;
        private const float ArrowWidth = 36f;
        private const float Pad = 20f;
        private const float Gap = 10f;
        private const float ButtonGap = 10f;
        private const float MinWidth = 560f;
        private const float TitleHeight = 64f;
        private const float HintHeight = 40f;
        private const float BottomRowHeight = 44f;
        private const float FooterHeight = 168f;

        private GameObject _panel;
        private SorterStation _station;
        private SorterStation.Mode _mode;
        private bool _ordersOnly;
        /// <summary>
        /// A nest to open again once its mode change shows, set by SwitchMode and read each frame
        /// by Update.
        /// </summary>
        private SorterStation _reopen;
        private SorterStation.Mode _reopenMode;
        private float _reopenBy;
        private float _reopenNotBefore;
        private const float ModeRow = 28f;
        private const float ModeGap = 4f;
        /// <summary>
        /// Room for the two rows of mode buttons: 2 × 32 + 4 = 68.
        /// </summary>
        private const float ModeGridHeight = 2f * ForageRowHeight + ModeGap;
        /// <summary>
        /// View flags set by Open; only one single-purpose view is on at a time in the calls shown.
        /// </summary>
        private bool _bringOnly;
        private bool _scavengeOnly;
        private bool _villageOnly;

        /// <summary>How long the second click on Dig a trench stays armed.</summary>
        private const float TrenchConfirmSeconds = 10f;

        /// <summary>Until when a click on Dig a trench will be taken as confirmation.</summary>
        private float _trenchConfirmUntil;

        /// <summary>
        /// Gather lists outlive the window, kept per nest by its network id and shared by every
        /// TaskWindow, so a half-filled list is still there when the nest's window opens again.
        /// PlaceBring empties it when sent.
        /// </summary>
        private static readonly Dictionary<ZDOID, KeyValuePair<string, int>[]> _bringLists = new();

        /// <summary>
        /// Orderable items near the nest as prefab and display name pairs, read once when the
        /// orders view is built.
        /// </summary>
        private List<KeyValuePair<string, string>> _orderable;
        /// <summary>
        /// The order slot the next Order click fills; BuildOrders starts it on the first empty or
        /// finished slot.
        /// </summary>
        private int _slot;
        private string _picked;
        private InputField _search;
        private InputField _amount;
        private Text _pickedText;
        /// <summary>
        /// True when the next order should keep stock topped up instead of being made once.
        /// </summary>
        private bool _standing;
        /// <summary>
        /// The time after which UpdateOrders redraws the slots; actions push it to 0.3 s ahead so
        /// their change shows soon.
        /// </summary>
        private float _nextOrdersRefresh;

        // ---- Bring things to it ----
        private readonly Text[] _bringSlotTexts = new Text[BringSlots];
        private readonly Text[] _bringSlotButtons = new Text[BringSlots];
        private readonly List<KeyValuePair<Button, Text>> _bringResults = new();
        private readonly List<string> _bringPrefabs = new();
        /// <summary>
        /// What the chests in range hold, counted once when the gather view is built: display pairs
        /// for the search and counts for the labels.
        /// </summary>
        private List<KeyValuePair<string, string>> _stocked;
        private Dictionary<string, int> _stockCounts;
        private string _bringPicked;
        /// <summary>
        /// The gather slot the next Add fills.
        /// </summary>
        private int _bringSlot;
        /// <summary>
        /// The list for the open nest, the same array that is kept in the shared per-nest store.
        /// </summary>
        private KeyValuePair<string, int>[] _bringList;

        /// <summary>How long a pull or gather waits for a chest before skipping it.</summary>
        private const float PullWait = 3f;
        /// <summary>
        /// Nests ticked in the pull view. Null means nothing chosen yet, and BuildPull then ticks
        /// every nest it lists; the pull button resets it to null.
        /// </summary>
        private HashSet<SorterStation> _pullPicked;
        private bool _pullOnly;

        /// <summary>Nests the list shows, nearest first.</summary>
        private const int PullRows = 12;

        private InputField _bringSearch;
        private InputField _bringAmount;
        private Text _bringNote;
        public const int BringSlots = 5;
        private const float BringHeight = 374f;

        // ---- Range ----

        private const float RangeRowHeight = 34f;
        private Text _rangeText;
        /// <summary>
        /// StepRange starts from this shown radius rather than the station's, so each click builds
        /// on the number last shown.
        /// </summary>
        private float _shownRadius;

        private const float ScavengeRow = 34f;
        private const float ScavengeHeight = 216f;
        /// <summary>
        /// Index into Scavenging.Biomes; BuildScavenge moves it back to 0 when that biome is not
        /// open.
        /// </summary>
        private int _scavengeBiome;
        private Scavenging.Focus _scavengeFocus;
        private Text _scavengeNote;

        // ---- Butchering and chests ----

        private const float ButcherRowHeight = 30f;
        private const int ChestRows = 12;
        private bool _chestsOnly;
        /// <summary>
        /// The chest page; kept across Close, clamped to the pages there are in BuildChests.
        /// </summary>
        private int _chestPage;

        // ---- Confirm ----

        private const float ConfirmSeconds = 4f;
        /// <summary>
        /// The action armed by Confirmed, when its arming runs out, and the button whose text was
        /// swapped for "Sure?" together with that text, so EndConfirm can put it back.
        /// </summary>
        private string _confirmKey;
        private float _confirmUntil;
        private Text _confirmText;
        private string _confirmWas;
        /// <summary>
        /// The hint line under the bands; Tip, Confirmed and the trench check write into it.
        /// </summary>
        private Text _hintText;
        private const float SeedsHeight = HeaderHeight;
        private const float TrenchHeight = 60f;

        // ---- Flatten round the nest ----

        private const float FlattenRowHeight = 60f;
        private Text _flattenText;
        /// <summary>
        /// The flatten radius as last shown; StepFlatten steps from this.
        /// </summary>
        private float _shownFlatten;

        // ---- Foraging ----

        private const float ForageRowHeight = 32f;

        // ---- Trenching ----

        private Text _trenchText;
        private Text _trenchShowText;

        // ---- Activity log ----

        private const int LogRows = 12;
        private const float LogRowHeight = 44f;
        private bool _logOnly;
        private int _logPage;
        /// <summary>
        /// Two texts per log row: what happened, and the count and times line under it.
        /// </summary>
        private readonly List<Text[]> _logRows = new();
        private Text _logPageText;
        private float _nextLogRefresh;

        // ---- Sizes ----

        private const float NumRowHeight = 30f;
        private const float OrdersWidth = 720f;
        private const float OrdersHeight = 374f;
        private const int ResultRows = 4;
        private const float ResultWidth = 330f;

        // ---- The village ----

        private const int VillageRows = 8;
        private const float VillageRowHeight = 74f;
        private const float VillageWidth = 900f;
        private int _villagePage;
        private float _nextVillageRefresh;
        /// <summary>
        /// Each colony row's nest with its name, work and trouble texts, redrawn by RefreshVillage.
        /// </summary>
        private readonly List<KeyValuePair<SorterStation, Text[]>> _villageRows = new();

        /// <summary>
        /// Builds the gather view: five slots of item and amount, a search over what the chests
        /// hold, and Add and Into the nest. Like every band builder it takes the left edge, the
        /// band's top y and the usable width.
        /// </summary>
        private void BuildBring(float x, float y, float width)
        {
            var gui = GUIManager.Instance;
            _bringResults.Clear();
            _bringPrefabs.Clear();
            _bringPicked = null;
            // What the chests hold, counted once when the window opens.
            _stockCounts = _station.StockedItems();
            _stocked = _stockCounts.Keys.Select(p => new KeyValuePair<string, string>(p, OrderBook.DisplayName(p))).ToList();

            // The list is kept per nest until it is sent.
            var key = _station.GetComponent<ZNetView>().GetZDO().m_uid;
            if (!_bringLists.TryGetValue(key, out _bringList)) _bringLists[key] = _bringList = new KeyValuePair<string, int>[BringSlots];
            // The first empty slot is picked; when all five are full the pick starts on the first,
            // so Add overwrites it.
            _bringSlot = Array.FindIndex(_bringList, s => s.Key == null);
            if (_bringSlot < 0) _bringSlot = 0; // all full: change

            Label("What should go in the nest?", new Vector2(x + Gap + 200f, y - 14f), 400f, 26f,
                gui.AveriaSerifBold, 18, gui.ValheimOrange, TextAnchor.MiddleLeft);

            _bringNote = gui.CreateText("", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + width - 130f, y - 14f),
                gui.AveriaSerif, 14, gui.ValheimBeige, true, Color.black, 250f, 26f, false).GetComponent<Text>();
            _bringNote.alignment = TextAnchor.MiddleRight;

            y -= ForageRowHeight;

            for (var i = 0; i < BringSlots; i++)
            {
                // The for variable is shared by every pass, so each button's handler takes its own
                // copy of the slot number.
                var slot = i;
                var row = gui.CreateText("", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + Gap + 210f, y - 15f),
                    gui.AveriaSerif, 17, gui.ValheimBeige, true, Color.black, 420f, RowHeight, false).GetComponent<Text>();
                row.alignment = TextAnchor.MiddleLeft;
                _bringSlotTexts[i] = row;

                var pick = gui.CreateButton("Pick", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + 480f, y - 15f), 90f, RowHeight);
                pick.GetComponent<Button>().onClick.AddListener(() =>
                {
                    _bringSlot = slot;
                    RefreshBringSlots();
                });
                _bringSlotButtons[i] = pick.GetComponentInChildren<Text>();

                var clr = gui.CreateButton("Clear", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + 580f, y - 15f), 90f, RowHeight);
                clr.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // The default pair has a null key, which every reader of the list treats as an
                    // empty slot.
                    _bringList[slot] = default;
                    _bringSlot = slot;
                    RefreshBringSlots();
                });

                y -= RangeRowHeight;
            }

            y -= 8f;

            var search = gui.CreateInputField(_panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + Gap + 140f, y - 16f),
                InputField.ContentType.Standard, "Search: cooked meat, arrows, mead...", 16, 280f, 30f);
            _bringSearch = search.GetComponent<InputField>();
            // The results are rebuilt on each keystroke.
            _bringSearch.onValueChanged.AddListener(_ => RefreshBring());

            var amount = gui.CreateInputField(_panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + 340f, y - 16f),
                InputField.ContentType.IntegerNumber, "How many", 16, 80f, 30f);
            _bringAmount = amount.GetComponent<InputField>();
            _bringAmount.text = "10";

            var addToBring = gui.CreateButton("Add", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + 440f, y - 16f),
                90f, 30f);
            addToBring.GetComponent<Button>().onClick.AddListener(AddToBring);
            Tip(addToBring, "Put the picked item, and how many, in the slot being picked.");

            var toNest = gui.CreateButton("Into the nest", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + 580f, y - 16f), 110f, 30f);
            toNest.GetComponent<Button>().onClick.AddListener(PlaceBring);
            Tip(toNest, "Moves everything in the slots into this nest at once, from the labelled chests and other nests in range, Take it from the nest.");

            y -= HintHeight;

            // Eight result buttons in two columns of four: i % 2 picks the column, i / 2 the row.
            // Button 5, for example, sits in the right column at x + 10 + 340 + 165, and its
            // centre is 60 + 14 below the band's y.
            for (var i = 0; i < 8; i++)
            {
                var bx = x + Gap + i % 2 * 340f + ResultWidth / 2f;
                var by = y - i / 2 * 30f - 14f;
                var btn = gui.CreateButton("", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(bx, by), ResultWidth, 26f);
                var index = i;
                btn.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // A click on a button beyond the current matches does nothing; those buttons
                    // are hidden anyway.
                    if (index >= _bringPrefabs.Count) return;
                    _bringPicked = _bringPrefabs[index];
                    RefreshBring();
                });
                _bringResults.Add(new KeyValuePair<Button, Text>(btn.GetComponent<Button>(), btn.GetComponentInChildren<Text>()));
            }

            RefreshBring();
            RefreshBringSlots();
        }

        /// <summary>
        /// Redraws the five gather slots: item, amount and how many the snapshot counted, with the
        /// slot being picked in yellow and its button reading Picking. A destroyed label is
        /// skipped.
        /// </summary>
        private void RefreshBringSlots()
        {
            if (_bringList == null) return;
            for (var i = 0; i < BringSlots; i++)
            {
                if (!_bringSlotTexts[i]) continue;
                var it = _bringList[i];
                // An item that was in the list but is no longer in the snapshot shows "have 0".
                _bringSlotTexts[i].text = $"{i + 1}.  " + (it.Key == null
                    ? "(empty)"
                    : $"{OrderBook.DisplayName(it.Key)} x{it.Value}  <size=12>(have {(_stockCounts.TryGetValue(it.Key, out var s) ? s : 0)})</size>");
                _bringSlotTexts[i].supportRichText = true;
                _bringSlotTexts[i].color = i == _bringSlot
                    ? GUIManager.Instance.ValheimYellow
                    : GUIManager.Instance.ValheimBeige;
                if (_bringSlotButtons[i]) _bringSlotButtons[i].text = i == _bringSlot ? "Picking" : "Pick";
            }
        }

        /// <summary>
        /// Filters what the chests hold by the search box. Display names are matched first; only
        /// when none match are prefab names tried. An empty query shows no buttons. Matches are
        /// ordered with those whose name starts with the query first, then by name, and only as
        /// many as there are buttons are kept.
        /// </summary>
        private void RefreshBring()
        {
            if (_stocked == null) return;
            var q = _bringSearch ? _bringSearch.text.Trim().ToLowerInvariant() : "";
            var names = OrderSearch.Match(_stocked, q, kv => kv.Value);
            // For a query "m", a name starting with "m" sorts ahead of one that only contains it
            // further in.
            var m = q.Length == 0 ? new List<KeyValuePair<string, string>>() :
                (names.Count > 0 ? names : OrderSearch.Match(_stocked, q, kv => kv.Key)).OrderBy(kv => kv.Value.ToLowerInvariant().StartsWith(q) ? 0 : 1).ThenBy(kv => kv.Value).Take(_bringResults.Count).ToList();
            _bringPrefabs.Clear();
            for (var i = 0; i < _bringResults.Count; i++)
            {
                var active = i < m.Count;
                _bringResults[i].Key.gameObject.SetActive(active);
                var t = _bringResults[i].Value;
                if (active)
                {
                    // The prefab list is rebuilt in button order, so the click handler's index
                    // finds the right item.
                    _bringPrefabs.Add(m[i].Key);
                    // Each match comes from the snapshot's own keys, so looking up its count
                    // always finds one.
                    t.text = $"{m[i].Value}  <size=12>({_stockCounts[m[i].Key]})</size>";
                    t.supportRichText = true;
                    var current = m[i].Key == _bringPicked;
                    t.color = current ? GUIManager.Instance.ValheimYellow : GUIManager.Instance.ValheimBeige;
                    t.fontStyle = current ? FontStyle.Bold : FontStyle.Normal;
                }
            }
            // With no query the note counts the kinds on hand; with a query and no match it says
            // so; otherwise it is blank.
            if (_bringNote) _bringNote.text = q.Length == 0 ? $"{_stocked.Count} kinds in your chests" : m.Count == 0 ? "none in your chests" : "";
        }

        /// <summary>
        /// Puts the picked item and amount into the slot being picked. Text that is not a number,
        /// and any amount of 0 or less, become 1; above 999 is cut to 999, so "5000" stores 999.
        /// </summary>
        private void AddToBring()
        {
            if (_bringList == null || _bringPicked == null) return;
            _ = int.TryParse(_bringAmount ? _bringAmount.text : "", out var n);
            if (n <= 0) n = 1;
            _bringList[_bringSlot] = new KeyValuePair<string, int>(_bringPicked, Mathf.Min(n, 999));
            if (_hintText) { _hintText.text = "Added. Add more, or press Into the nest."; _hintText.color = GUIManagerYellow; }
            // The pick moves to the first empty slot; with all five full it moves to the next one,
            // wrapping from the fifth back to the first.
            var next = Array.FindIndex(_bringList, s => s.Key == null);
            _bringSlot = next >= 0 ? next : (_bringSlot + 1) % BringSlots;
            // The pick and the search are cleared so the next item starts fresh.
            _bringPicked = null;
            if (_bringSearch) _bringSearch.text = "";
            RefreshBring();
            RefreshBringSlots();
        }

        /// <summary>Sends the filled slots off to be gathered into this nest.</summary>
        private void PlaceBring()
        {
            // An item picked but not yet added joins the list first, so Into the nest never drops
            // it.
            if (!_station || _bringList == null) return;
            if (_bringPicked != null) AddToBring(); // whatever is picked joins the list
            var slots = _bringList.Where(s => s.Key != null).ToList();
            if (slots.Count == 0) return;

            // The nest is kept aside because Close sets the window's station to null; the
            // coroutine runs on this component, which stays when the panel goes.
            var into = _station;
            // The stored list is emptied before the items move, so the next window for this nest
            // starts blank.
            for (var i = 0; i < BringSlots; i++) _bringList[i] = default;
            Close();
            StartCoroutine(Gather(into, slots));
        }

        /// <summary>
        /// Gathering into one nest. Over the net each source chest is asked
        /// of its owner; a chest taken at that moment is skipped, and the
        /// slot reports the items still short rather than stopping.
        /// </summary>
        private IEnumerator Gather(SorterStation into, List<KeyValuePair<string, int>> items)
        {
            // Sources are gathered once at the start: labelled chests in range that are not
            // blacklisted, plus the containers of other nests in range that the player may edit.
            var dst = into.Container.GetInventory();
            var got = new List<string>();
            var shortages = new List<string>();
            var busy = 0;

            var sources = ChestIndex.Labelled(into.transform.position, into.Radius)
                .Where(c => c && !ChestIndex.IsBlacklisted(c)).ToList();
            // Nests are not labelled; their inventories count too.
            sources.AddRange(SorterStation.All.Where(n => n && n != into && n.Container
                && Vector3.Distance(n.transform.position, into.transform.position) <= into.Radius
                && n.CanEdit(Player.m_localPlayer)).Select(n => n.Container));

            // Each wanted item is handled in turn. Only sources holding that prefab are visited,
            // and a visit ends once enough has moved.
            foreach (var want in items)
            {
                var need = want.Value;
                var moved = 0;
                foreach (var from in sources.Where(ce => ce && ce.GetInventory().GetAllItems()
                    .Any(i => ItemClassifier.PrefabName(i) == want.Key)))
                {
                    if (need - moved <= 0) break;
                    // Both containers are asked for every tenth of a second until neither answer
                    // is pending or PullWait seconds have passed.
                    var deadline = Time.time + PullWait;
                    var intoAccess = ContainerAccess.State.Pending;
                    var fromAccess = ContainerAccess.State.Pending;
                    while (Time.time < deadline)
                    {
                        // If the nest or the chest is destroyed while waiting, the whole run stops
                        // and no report is shown.
                        if (!into || !from) yield break;
                        intoAccess = ContainerAccess.Request(into.Container);
                        fromAccess = ContainerAccess.Request(from);
                        if (intoAccess != ContainerAccess.State.Pending && fromAccess != ContainerAccess.State.Pending) break;
                        yield return new WaitForSeconds(0.1f);
                    }

                    // A chest whose answer was still pending when time ran out counts as busy just
                    // like a refused one, and the run goes on with the next.
                    if (intoAccess != ContainerAccess.State.Granted || fromAccess != ContainerAccess.State.Granted)
                    {
                        busy++;
                        continue;
                    }

                    var src = from.GetInventory();
                    // The matching items are copied to a list first because moving them changes
                    // the inventory being read.
                    foreach (var it in src.GetAllItems().Where(i => ItemClassifier.PrefabName(i) == want.Key).ToList())
                    {
                        if (need - moved <= 0) break;
                        // Move returns how many it moved and is capped at what is still needed:
                        // asking for 10 where the first chest gives 6, the second is asked for at
                        // most 4.
                        moved += ContainerAccess.Move(src, dst, it, into.transform.position, need - moved);
                    }
                }

                var name = OrderBook.DisplayName(want.Key);
                if (moved > 0) got.Add($"{moved} {name}");
                // Anything still needed after every source is reported short by name and amount,
                // for example 4 short of a wanted 10.
                if (need - moved > 0) shortages.Add($"{name} ({need - moved} short)");
            }

            // One message: what arrived, what was short or did not fit, and how many chests were
            // skipped as busy, each on its own line.
            var reply = (got.Count > 0 ? "In the nest: " + string.Join(", ", got.ToArray()) : "Nothing moved")
                        + (shortages.Count > 0 ? "\nNot found or no room: " + string.Join(", ", shortages.ToArray()) : "")
                        + (busy > 0 ? $"\n{busy} chest{(busy == 1 ? "" : "s")} in use, skipped" : "");
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, reply);
            // The log line puts the message on one line by turning its breaks into semicolons.
            Plugin.Log.LogInfo($"Gather into {into.WorkerName}: {reply.Replace("\n", "; ")}");
        }

        /// <summary>
        /// What the pet kinds box can hold: the animals in range,
        /// named or not, and every kind already listed, so an old
        /// entry can be unticked even when none are here.
        /// </summary>
        private List<string> ButcherChoices()
        {
            if (!_station) return new List<string>();
            var kinds = new HashSet<string>(_station.ButcherKinds);
            var here = _station.transform.position;
            foreach (var ch in Character.GetAllCharacters())
                if (ch && !ch.IsPlayer() && ch.IsTamed() && !ch.GetComponent<GreydwarfSorter.Worker.SorterAI>()
                    && Vector3.Distance(ch.transform.position, here) <= _station.Radius)
                {
                    var kind = Herd.KindOf(ch);
                    if (!string.IsNullOrEmpty(kind)) kinds.Add(kind);
                }
            return kinds.OrderBy(SorterStation.KindName).ToList();
        }

        /// <summary>
        /// A title row and one row per two kinds, with at least one row for the empty message: five
        /// kinds need 3 rows, so 32 + 3 × 30 = 122.
        /// </summary>
        private float ButcherHeight =>
            ForageRowHeight + Mathf.Max(1, Mathf.CeilToInt(ButcherChoices().Count / 2f)) * ButcherRowHeight;

        private void BuildButcher(float x, float y, float width)
        {
            var gui = GUIManager.Instance;
            Label(ModConfig.Butchering.Value ? "Butchering" : "Butchering (off in the config)",
                new Vector2(x + 5f + width / 2f, y - 14f), width, 26f, gui.AveriaSerifBold, 18, gui.ValheimOrange, TextAnchor.MiddleLeft);
            y -= ForageRowHeight;

            // The choices are worked out again here; ButcherHeight counted its own copy when Open
            // sized the panel.
            var kinds = ButcherChoices();
            if (kinds.Count == 0)
            {
                Label("No tame animals in range.", new Vector2(x + width / 2f, y - 15f), width, 30f, gui.AveriaSerif, 15, gui.ValheimBeige, TextAnchor.MiddleCenter);
                return;
            }

            var half = width / 2f;
            const float buttonWidth = 110f;
            // Kinds go two to a row: even indexes on the left half, odd ones on the right.
            foreach (var row in kinds.Select((k, i) => new { Kind = k, X = x + i % 2 * half, Y = y - i / 2 * ButcherRowHeight - ButcherRowHeight / 2f }))
            {
                Label(SorterStation.KindName(row.Kind), new Vector2(row.X + 5f + (half - buttonWidth - Pad) / 2f, row.Y), half - buttonWidth - Pad, 30f, gui.AveriaSerif, 16, gui.ValheimBeige, TextAnchor.MiddleLeft);
                var on = _station.ButcherKinds.Contains(row.Kind);
                var toggle = gui.CreateButton(on ? "Butcher" : "Leave", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(row.X + half - 10f - buttonWidth / 2f, row.Y), buttonWidth, 26f);
                var text = toggle.GetComponentInChildren<Text>();
                text.color = on ? new Color(1f, 0.5f, 0.5f) : gui.ValheimBeige;
                toggle.GetComponent<Button>().onClick.AddListener(() =>
                {
                    if (!_station) return;
                    _station.RequestToggleKind(row.Kind);
                    // The label flips from its own current text rather than from the station, so
                    // it follows each click in turn.
                    var butcher = text.text != "Butcher";
                    text.text = butcher ? "Butcher" : "Leave";
                    text.color = butcher ? new Color(1f, 0.5f, 0.5f) : GUIManager.Instance.ValheimBeige;
                });
                Tip(toggle, $"{SorterStation.KindName(row.Kind)}: Butcher keeps them down to the best breeders; " +
                           "Leave never touches them. Named or saddled ones are always left.");
            }
        }

        /// <summary>
        /// Builds the chests view: labelled chests in range grouped by label, each with its chest
        /// count, slots used out of slots there are, and its four largest stacks by total amount.
        /// Groups are sorted by label display name and shown 12 to a page.
        /// </summary>
        private void BuildChests(float x, float y, float width)
        {
            var gui = GUIManager.Instance;
            var chests = ChestIndex.Labelled(_station.transform.position, _station.Radius).Where(c => c);
            var groups = chests
                .GroupBy(c => ChestLabel.Get(c))
                .Select(g => new
                {
                    Label = g.Key,
                    Count = g.Count(),
                    Used = g.Sum(c => c.GetInventory().GetAllItems().Count),
                    Slots = g.Sum(c => c.GetInventory().GetWidth() * c.GetInventory().GetHeight()),
                    Top = g.SelectMany(c => c.GetInventory().GetAllItems())
                        .GroupBy(i => i.m_shared.m_name)
                        .Select(i => new { Name = i.Key, N = i.Sum(s => s.m_stack) })
                        .OrderByDescending(i => i.N).Take(4).ToList(),
                })
                .OrderBy(g => CategoryRegistry.DisplayName(g.Label)).ToList();

            // Thirteen groups make 2 pages; none still makes 1 page, so the clamp below never gets
            // a negative top.
            var pages = Mathf.Max(1, Mathf.CeilToInt(groups.Count / (float)ChestRows));
            _chestPage = Mathf.Clamp(_chestPage, 0, pages - 1);
            LabelText(groups.Count == 0
                    ? $"No labelled chests within {_station.Radius:0} m of the nest. Look at a chest and press {ModConfig.LabelKey.Value}."
                    : $"Labelled chests within {_station.Radius:0} m.  <color=#ff8080>Red</color>: full, nothing more fits.",
                new Vector2(x + width / 2f, y - 14f), width, 26f, gui.AveriaSerif, 14, gui.ValheimBeige, TextAnchor.MiddleCenter);
            y -= RangeRowHeight;

            foreach (var g in groups.Skip(_chestPage * ChestRows).Take(ChestRows))
            {
                // A group is full when its stacks fill every slot, counting one slot per stack.
                var full = g.Used >= g.Slots;
                var title = CategoryRegistry.DisplayName(g.Label);
                var count = $"{g.Count} chest{(g.Count == 1 ? "" : "s")} · {g.Used}/{g.Slots} slots";
                var first = (full ? "<color=#ff8080>" : "<color=orange>") + title + $"</color>  <size=13><color=#8c8070>{count}</color></size>";
                var second = g.Top.Count == 0
                    ? "empty"
                    : string.Join(", ", g.Top.Select(i => $"{i.N} {Localization.instance.Localize(i.Name)}").ToArray());
                LabelText(first, new Vector2(x + width / 2f, y - 13f), width - Gap, 24f, gui.AveriaSerifBold, 15, gui.ValheimBeige, TextAnchor.MiddleLeft);
                LabelText(second, new Vector2(x + width / 2f, y - 33f), width - Gap, 18f, gui.AveriaSerif, 12, new Color(0.75f, 0.7f, 0.6f), TextAnchor.MiddleLeft);
                y -= LogRowHeight;
            }

            // The rows a short page leaves empty are skipped so the page buttons stay in one
            // place: one group on a page leaves 11 × 44 = 484 pixels before the buttons.
            y = y - (ChestRows - Mathf.Min(ChestRows, groups.Count - _chestPage * ChestRows)) * LogRowHeight - 6f;
            if (pages > 1)
            {
                var backPage = gui.CreateButton("Back", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(x + 60f, y - 16f), 110f, 28f);
                backPage.GetComponent<Button>().onClick.AddListener(() => TurnChests(-1));

                var nextPage = gui.CreateButton("More", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(x + 180f, y - 16f), 110f, 28f);
                nextPage.GetComponent<Button>().onClick.AddListener(() => TurnChests(1));

                Label($"Page {_chestPage + 1} of {pages}", new Vector2(x + width / 2f, y - 16f),
                    200f, 28f, gui.AveriaSerif, 14, gui.ValheimBeige, TextAnchor.MiddleCenter);
            }

            var refresh = gui.CreateButton("Refresh", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x + width - 60f, y - 16f), 110f, 28f);
            refresh.GetComponent<Button>().onClick.AddListener(() => TurnChests(0));
            Tip(refresh, "Count them again.");
        }

        /// <summary>
        /// Changing page rebuilds the whole window; a step of 0 is Refresh, which just counts
        /// again. The chests view opens with both the log and chests flags, as Open only keeps the
        /// chests flag alongside the log one.
        /// </summary>
        private void TurnChests(int step)
        {
            var nest = _station;
            _chestPage += step;
            Close();
            if (!nest) return;
            Open(nest, logOnly: true, chestsOnly: true);
        }

        /// <summary>
        /// Two clicks for something that cannot be undone: the first arms
        /// it and the button asks, the second within `ConfirmSeconds'
        /// does it. Anything else in the window drops both.
        /// </summary>
        private bool Confirmed(string key, GameObject button, string what)
        {
            if (_confirmKey == key && Time.time < _confirmUntil)
            {
                EndConfirm();
                return true;
            }

            EndConfirm();
            _confirmKey = key;
            _confirmUntil = Time.time + ConfirmSeconds;
            // The button may be absent; then only the hint line asks.
            _confirmText = button ? button.GetComponentInChildren<Text>() : null;
            if (_confirmText)
            {
                _confirmWas = _confirmText.text;
                _confirmText.text = "Sure?";
            }

            if (_hintText)
            {
                _hintText.text = $"Click again to {what}.";
                _hintText.color = GUIManagerYellow;
            }

            return false;
        }

        /// <summary>
        /// Puts back the armed button's own text and forgets the key, so the next click arms
        /// afresh.
        /// </summary>
        private void EndConfirm()
        {
            if (_confirmText)
                _confirmText.text = _confirmWas;
            _confirmText = null;
            _confirmKey = null;
        }

        /// <summary>
        /// Runs every frame while the window is open, so an arming left alone runs out and the
        /// button's text comes back.
        /// </summary>
        private void UpdateConfirm()
        {
            if (_confirmKey != null && Time.time >= _confirmUntil)
                EndConfirm();
        }

        /// <summary>
        /// Three states each frame: waiting to reopen after a mode change, the window open, or the
        /// window closed and watching for the keys.
        /// </summary>
        private void Update()
        {
            // The first test is a plain reference check for a pending reopen; the second is
            // Unity's check for a destroyed nest, which drops the reopen.
            if (_reopen != null && !_panel)
            {
                if (!_reopen)
                {
                    _reopen = null;
                    return;
                }

                if (Time.time < _reopenNotBefore) return; // Give the field time to catch up.
                // Waits until the nest reports the new mode, or until the two seconds set by
                // SwitchMode are up, then opens it either way.
                if (_reopen.CurrentMode != _reopenMode && Time.time <= _reopenBy) return;
                var toOpen = _reopen;
                _reopen = null;
                Open(toOpen);
                return;
            }

            var player = Player.m_localPlayer;
            if (_panel)
            {
                // The window closes when its nest is gone, on Escape, or on the tasks key when no
                // field holds the keyboard.
                if (!_station || Input.GetKeyDown(KeyCode.Escape)
                    || (Input.GetKeyDown(ModConfig.TasksKey.Value) && !Typing()))
                    Close();
                else
                {
                    // Each of these redraws only when its view is built and its timer is due.
                    UpdateOrders();
                    UpdateVillage();
                    UpdateLog();
                    UpdateConfirm();
                }

                return;
            }

            // Nothing happens unless the player takes input and the tasks or pause key went down
            // this frame.
            if (!player || !player.TakeInput()
                || (!Input.GetKeyDown(ModConfig.TasksKey.Value) && !Input.GetKeyDown(ModConfig.PauseKey.Value))) return;
            var hover = player.GetHoverObject();
            // Pause with the cursor on the nest or on a worker freezes
            // it where it stands, keeping its job and settings.
            if (Input.GetKeyDown(ModConfig.PauseKey.Value))
            {
                TogglePause(player, hover);
                return;
            }

            // The tasks key on a worker that is following the player sends it home instead of
            // opening a window.
            var sorter = hover ? hover.GetComponentInParent<GreydwarfSorter.Worker.SorterAI>() : null;
            if (sorter && sorter.Following)
            {
                sorter.RequestSendHome();
                return;
            }

            var station = hover ? hover.GetComponentInParent<SorterStation>() : null;
            // The player must have access to the nest's private area, and the nest must allow this
            // player to edit it.
            if (!station || !PrivateArea.CheckAccess(station.transform.position, 0f, true, false)) return;
            if (!station.CanEdit(player))
            {
                player.Message(MessageHud.MessageType.Center, "This nest is locked to whoever built it");
                return;
            }

            Open(station);
        }

        /// <summary>
        /// The arrows step through the modes in the station's own order.
        /// </summary>
        private void CycleMode(bool forward)
        {
            if (!_station) return;
            var next = forward ? SorterStation.NextMode(_mode) : SorterStation.PreviousMode(_mode);
            SwitchMode(next);
        }

        /// <summary>
        /// The window closes before the mode request goes out, and Update opens it again once the
        /// mode shows, so the new mode gets its own layout and height.
        /// </summary>
        private void SwitchMode(SorterStation.Mode next)
        {
            var nest = _station;
            if (!nest || next == _mode) return;
            Close();
            nest.RequestSetMode(next);
            _reopen = nest;
            _reopenMode = next;
            _reopenBy = Time.time + 2f;
        }

        /// <summary>
        /// Husbandry shortens to Animals so the name fits a grid button.
        /// </summary>
        private static string ShortModeName(SorterStation.Mode m)
            => m == SorterStation.Mode.Husbandry ? "Animals" : SorterStation.ModeName(m);

        /// <summary>
        /// The modes do not fit one row across the panel, each too
        /// narrow for its name. Two rows instead, wider buttons.
        /// </summary>
        private void ModeGrid(float width)
        {
            // Only modes the config allows get a button. They split over two rows, the first
            // holding the extra one when the count is odd: nine modes give 5 per row, five on top
            // and four below.
            var gui = GUIManager.Instance;
            var modes = Enumerable.Range(0, SorterStation.ModeCount).Select(i => (SorterStation.Mode)i).Where(ModConfig.ModeAllowed).ToList();
            var count = modes.Count;
            var perRow = Mathf.Max(1, (count + 1) / 2);
            // 40 is the side margin here. The gaps are taken out before splitting, so
            // 5 buttons across 560 with 4 gaps of 4 come to 100.8 each.
            var w = (width - 40f - (perRow - 1) * ModeGap) / perRow;
            for (var i = 0; i < count; i++)
            {
                var mode = modes[i];
                var row = i / perRow;
                var col = i % perRow;
                // Column col starts Pad plus col button widths and gaps in; the half width puts
                // the centre in place.
                var x = Pad + col * (w + ModeGap) + w / 2f;
                var ry = -TitleHeight - row * ForageRowHeight - 14f;
                var btn = gui.CreateButton(ShortModeName(mode), _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, ry), w, 26f);
                var text = btn.GetComponentInChildren<Text>();
                text.fontSize = 13;
                // The current mode is in bold yellow; the rest are dimmed, and a click on it does
                // nothing since SwitchMode ignores the same mode.
                var active = mode == _mode;
                text.color = active ? gui.ValheimYellow : new Color(0.55f, 0.5f, 0.42f);
                text.fontStyle = active ? FontStyle.Bold : FontStyle.Normal;
                btn.GetComponent<Button>().onClick.AddListener(() => SwitchMode(mode));
                Tip(btn, active ? $"{SorterStation.ModeName(mode)}: his job now." : $"Switch his job to {SorterStation.ModeName(mode)}.");
            }
        }

        /// <summary>
        /// Builds the whole window for one nest. With no flags it is the task view of the nest's
        /// current mode; each flag picks a single-purpose view instead. It first works out every
        /// band's height so the panel can be made the right size, then lays the bands out from the
        /// top.
        /// </summary>
        private void Open(
            SorterStation station
            , bool ordersOnly = false
            , bool bringOnly = false
            , bool scavengeOnly = false
            , bool villageOnly = false
            , bool logOnly = false
            , bool chestsOnly = false
            , bool pullOnly = false)
        {
            // Without the game's GUI layer there is nothing to draw on, and the window stays shut.
            if (!GUIManager.CustomGUIFront) return;
            // Every single-purpose view is built as an orders-only window: no task list, no mode
            // grid and one row of buttons.
            if (bringOnly || scavengeOnly || villageOnly || logOnly) ordersOnly = true;
            _logOnly = logOnly;
            // The chests and pull views need the log flag too, as they fill the log view's band.
            _chestsOnly = chestsOnly && logOnly;
            _pullOnly = pullOnly && logOnly;
            _logRows.Clear();
            _logPage = 0;
            _villageOnly = villageOnly;
            _villageRows.Clear();
            _bringOnly = bringOnly;
            _scavengeOnly = scavengeOnly;
            _ordersOnly = ordersOnly;
            _station = station;
            _mode = station.CurrentMode;
            _shown.Clear();
            _buttons.Clear();
            _toggles.Clear();

            // Orders-only windows list no tasks; otherwise the nest's current priorities fill the
            // shown set.
            var tasks = ordersOnly ? new List<WorkTasks.Info>() : WorkTasks.ForMode(_mode).ToList();
            foreach (var task in tasks) _shown[task.Task] = station.Priority(_mode, task.Task);

            // Custom splits its tasks over two columns, grouped by job;
            // every other mode keeps them in one.
            var custom = _mode == SorterStation.Mode.Custom && !ordersOnly;
            var groups = tasks.GroupBy(t => t.Mode).ToList();
            var groupCols = new List<List<IGrouping<SorterStation.Mode, WorkTasks.Info>>>();
            if (custom)
            {
                groupCols.Add(groups.Where(g => g.Key == SorterStation.Mode.None || g.Key == SorterStation.Mode.Smelting || g.Key == SorterStation.Mode.Upkeep).ToList());
                groupCols.Add(groups.Where(g => g.Key == SorterStation.Mode.Farming || g.Key == SorterStation.Mode.Husbandry || g.Key == SorterStation.Mode.Crafting || g.Key == SorterStation.Mode.Forestry || g.Key == SorterStation.Mode.Mining || g.Key == SorterStation.Mode.Fishing || g.Key == SorterStation.Mode.Trenching).ToList());
            }
            else groupCols.Add(groups);

            // The task block is as tall as its tallest column. A custom column with groups of 3
            // and 4 tasks takes 2 × 26 + 7 × 28 = 248.
            var taskHeight = groupCols.Max(col => col.Sum(g => (custom ? HeaderHeight : 0f) + g.Count() * RowHeight));
            // Crafting and the single-purpose views show their box in
            // place of a wide task list.
            var ordersUi = _mode == SorterStation.Mode.Crafting || ordersOnly;
            // The colony and log views are widest; the orders views share one width; task views
            // grow by 500 per column, but not below 560.
            var width = ordersUi
                ? (_villageOnly || _logOnly ? VillageWidth : OrdersWidth)
                : Mathf.Max(MinWidth, 40f + groupCols.Count * ColumnWidth);
            var farming = _mode == SorterStation.Mode.Farming && !ordersOnly;
            var woods = _mode == SorterStation.Mode.Forestry && !ordersOnly;
            var mine = _mode == SorterStation.Mode.Mining && !ordersOnly;
            var fishing = _mode == SorterStation.Mode.Fishing && !ordersOnly;
            var smelting = _mode == SorterStation.Mode.Smelting && !ordersOnly;
            var trenching = _mode == SorterStation.Mode.Trenching && !ordersOnly;

            // Each band below the tasks as its height and a builder taking left edge, top y and
            // width; heights are summed for the panel, then the builders run in this order.
            var bottom = new List<KeyValuePair<float, Action<float, float, float>>>();

            // An orders-only window or Crafting gets one main band, chosen from the flags in the
            // order log, colony, scavenge, gather, then work orders.
            if (ordersUi)
                bottom.Add(
                    _logOnly ? new KeyValuePair<float, Action<float, float, float>>(LogHeight, _pullOnly ? BuildPull : _chestsOnly ? (Action<float, float, float>)BuildChests : BuildLog) :
                    _villageOnly ? new KeyValuePair<float, Action<float, float, float>>(VillageHeight, BuildVillage) :
                    _scavengeOnly ? new KeyValuePair<float, Action<float, float, float>>(ScavengeHeight, BuildScavenge) :
                    _bringOnly ? new KeyValuePair<float, Action<float, float, float>>(BringHeight, BuildBring) :
                    new KeyValuePair<float, Action<float, float, float>>(OrdersHeight, BuildOrders));

            if (farming)
            {
                bottom.Add(new KeyValuePair<float, Action<float, float, float>>(ForageHeight, BuildForage));
                bottom.Add(new KeyValuePair<float, Action<float, float, float>>(CropHeight, BuildCropLimits));
            }

            if (woods) bottom.Add(new KeyValuePair<float, Action<float, float, float>>(WoodHeight, BuildWoodLimits));
            if (woods) bottom.Add(new KeyValuePair<float, Action<float, float, float>>(SeedsHeight, BuildSeeds));
            if (_mode == SorterStation.Mode.Husbandry && !ordersOnly)
                bottom.Add(new KeyValuePair<float, Action<float, float, float>>(ButcherHeight, BuildButcher));

            var nums = ordersOnly ? new SorterStation.Num[0] : SorterStation.NumsFor(_mode);
            if (nums.Length > 0) bottom.Add(new KeyValuePair<float, Action<float, float, float>>(NumbersHeight(nums.Length), BuildNumbers));

            if (mine) bottom.Add(new KeyValuePair<float, Action<float, float, float>>(MineHeight, BuildMineLimits));
            if (fishing) bottom.Add(new KeyValuePair<float, Action<float, float, float>>(FishHeight, BuildFishLimits));
            if (smelting) bottom.Add(new KeyValuePair<float, Action<float, float, float>>(CoalHeight, BuildCoalStock));

            // Smelting and farming machines get a box of stop-at limits.
            var machineProducts = smelting || farming ? station.MachineProducts(_mode) : Array.Empty<string>();
            if (machineProducts.Length > 0)
                bottom.Add(new KeyValuePair<float, Action<float, float, float>>(LimitsHeight(machineProducts.Length), (sx, sy, sw) =>
                    BuildLimits("Machines: stop at", machineProducts, station.MachineLimit, station.RequestSetMachineLimit, sx, sy, sw)));

            // In Upkeep only the fuel named Ice gets a fill-up box.
            var frost = _mode == SorterStation.Mode.Upkeep && !ordersOnly
                ? station.HeaterFuels().Where(f => f == "Ice").ToArray() : Array.Empty<string>();
            if (frost.Length > 0)
                bottom.Add(new KeyValuePair<float, Action<float, float, float>>(LimitsHeight(frost.Length), (sx, sy, sw) =>
                    BuildLimits("Frost kiln: fill up to", frost, station.HeaterFill, station.RequestSetHeaterFill, sx, sy, sw)));

            // The trench band is two trench rows high because BuildTrench also builds the flatten
            // box below it.
            if (trenching) bottom.Add(new KeyValuePair<float, Action<float, float, float>>(2f * TrenchHeight, BuildTrench));

            var header = TitleHeight + (ordersOnly ? 0f : ModeGridHeight);
            // Title, mode grid, tasks, every band with its gap, the footer and one or two switch
            // rows. A non-custom task view with no bands is 64 + 68 + tasks + 168 + 88.
            var height = header + taskHeight + bottom.Sum(s => Gap + s.Key) + FooterHeight + (ordersOnly ? 0f : (custom ? 1f : 2f) * BottomRowHeight);
            // The log-based views come out shorter again by one mode grid's height.
            if (_logOnly) height -= ModeGridHeight;

            var gui = GUIManager.Instance;
            // The panel sits in the middle of the screen.
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, true);

            // The title names the worker and what this window shows.
            var title = _pullOnly ? $"Pull into {station.WorkerName}'s nest" : _chestsOnly ? $"{station.WorkerName}'s chests"
                : _logOnly ? $"{station.WorkerName}'s log"
                : _villageOnly ? "The colony"
                : _scavengeOnly ? $"Send {station.WorkerName} scavenging"
                : _bringOnly ? $"Gather into {station.WorkerName}'s nest"
                : ordersOnly ? $"{station.WorkerName}'s work orders"
                : $"{station.WorkerName}'s tasks · {SorterStation.ModeName(_mode)}";
            // The title keeps 120 pixels clear on each side for the corner buttons, and 46 more in
            // task views for the mode arrows; long titles wrap and shrink down to size 14.
            var titleText = LabelText(title, new Vector2(width / 2f, -32f), width - 2f * (120f + (ordersOnly ? 0f : 46f)), 36f, gui.AveriaSerifBold, 24, gui.ValheimOrange, TextAnchor.MiddleCenter);
            titleText.horizontalOverflow = HorizontalWrapMode.Wrap;
            titleText.resizeTextForBestFit = true;
            titleText.resizeTextMinSize = 14;
            titleText.resizeTextMaxSize = 24;

            if (!ordersOnly)
            {
                var allOff = gui.CreateButton("All off", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(65f, -32f), 90f, 28f);
                // All off needs a second click; All 1 goes straight through, though SetAll may
                // still ask about the trench.
                allOff.GetComponent<Button>().onClick.AddListener(() =>
                    { if (Confirmed("alloff", allOff, "switch every task off")) SetAll(0); });
                Tip(allOff, "Switch every task in this list off.");
                var allOne = gui.CreateButton("All 1", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(width - Pad - 45f, -32f), 90f, 28f);
                allOne.GetComponent<Button>().onClick.AddListener(() => SetAll(1));
                Tip(allOne, "Set every task in this list to priority 1.");

                const float arrowX = 138f;
                var prev = gui.CreateButton("<", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(arrowX, -32f), ArrowWidth, 28f);
                prev.GetComponent<Button>().onClick.AddListener(() => CycleMode(false));
                Tip(prev, $"Previous mode: {SorterStation.ModeName(SorterStation.PreviousMode(_mode))}.");
                var next = gui.CreateButton(">", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(width - arrowX, -32f), ArrowWidth, 28f);
                next.GetComponent<Button>().onClick.AddListener(() => CycleMode(true));
                Tip(next, $"Next mode: {SorterStation.ModeName(SorterStation.NextMode(_mode))}.");

                ModeGrid(width);
            }

            // Columns are 500 apart. In Custom each group gets its mode name as a header above its
            // rows.
            for (var c = 0; c < groupCols.Count; c++)
            {
                var columnX = Pad + c * ColumnWidth;
                var y = -header;
                foreach (var group in groupCols[c])
                {
                    if (custom)
                    {
                        Label(SorterStation.ModeName(group.Key), new Vector2(columnX + Gap + LabelWidth / 2f, y - HeaderHeight / 2f),
                            LabelWidth, 26f, gui.AveriaSerifBold, 16, gui.ValheimOrange, TextAnchor.MiddleLeft);
                        y -= HeaderHeight;
                    }

                    foreach (var info in group)
                    {
                        Row(info, columnX, y - RowHeight / 2f);
                        y -= RowHeight;
                    }
                }
            }

            // Bands start under the task block, each after a gap, and the cursor moves down by the
            // height reserved for it.
            var cursor = -header - taskHeight;
            foreach (var s in bottom)
            {
                cursor -= Gap;
                s.Value(Pad, cursor, width - 40f);
                cursor -= s.Key;
            }

            cursor -= Gap;
            // The log-based views have no switches or range rows. The colony view keeps the range
            // row's space but draws no range.
            if (!_logOnly)
            {
                SwitchesRow(width, cursor - RangeRowHeight / 2f);
                cursor -= RangeRowHeight;
                if (!_villageOnly) RangeRow(width, cursor - RangeRowHeight / 2f);
                cursor -= RangeRowHeight;
            }

            // The hint line starts on the default text; hovering a button swaps it through Tip.
            _hintText = LabelText(DefaultHint, new Vector2(width / 2f, cursor - HintHeight / 2f), width - 40f, HintHeight, gui.AveriaSerif,
                14, gui.ValheimBeige, TextAnchor.MiddleCenter);
            cursor -= HintHeight;

            // Each bottom button is its label and a setup step run on the button once made; all
            // are known before any is made, so the rows can be laid out from their number.
            var bottomButtons = new List<KeyValuePair<string, Action<GameObject>>>();

            if (_logOnly)
                bottomButtons.Add(new KeyValuePair<string, Action<GameObject>>("Tasks", go =>
                {
                    go.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        var nest = _station;
                        Close();
                        if (nest) Open(nest);
                    });
                    Tip(go, "Back to his tasks.");
                }));

            if (custom)
                bottomButtons.Add(new KeyValuePair<string, Action<GameObject>>("Work orders", go =>
                {
                    go.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        var nest = _station;
                        Close();
                        if (nest) Open(nest, true);
                    });
                    Tip(go, "Open the work orders: add or clear up to five things for him to make.");
                }));

            if (!ordersOnly)
                bottomButtons.Add(new KeyValuePair<string, Action<GameObject>>("Colony", go =>
                {
                    go.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        var nest = _station;
                        Close();
                        if (nest)
                        {
                            _villagePage = 0;
                            Open(nest, false, false, false, true);
                        }
                    });
                    Tip(go, "Every Peltedex near you: what each is doing, and anything wrong.");
                }));

            if (!ordersOnly)
                bottomButtons.Add(new KeyValuePair<string, Action<GameObject>>("Log", go =>
                {
                    var open = _station;
                    // The Log button turns red when any entry is still happening.
                    if (open && open.Log().Any(e => open.LogLive(e))) go.GetComponentInChildren<Text>().color = new Color(1f, 0.5f, 0.5f);
                    go.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        var nest = _station;
                        Close();
                        if (nest) Open(nest, false, false, false, false, true);
                    });
                    Tip(go, "Why things aren't getting done: everything that kept him from his work, newest first.");
                }));

            if (!ordersOnly)
                bottomButtons.Add(new KeyValuePair<string, Action<GameObject>>("Chests", go =>
                {
                    go.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        var nest = _station;
                        Close();
                        if (nest)
                        {
                            _chestPage = 0;
                            Open(nest, false, false, false, false, true, true);
                        }
                    });
                    Tip(go, "The labelled chests in his range: how many of each label, how full, and what is most in them.");
                }));

            if (!ordersOnly && ModConfig.Scavenging.Value)
                bottomButtons.Add(new KeyValuePair<string, Action<GameObject>>("Scavenge", go =>
                {
                    go.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        var nest = _station;
                        Close();
                        if (nest) Open(nest, false, false, true);
                    });
                    Tip(go, "Send him off to a biome to scavenge; he comes back with a haul.");
                }));

            if (!ordersOnly && ModConfig.BringMe.Value)
                bottomButtons.Add(new KeyValuePair<string, Action<GameObject>>("Gather", go =>
                {
                    go.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        var nest = _station;
                        Close();
                        if (nest) Open(nest, false, true, false, false);
                    });
                    Tip(go, "Gather things from the chests and nests in range into this nest, at once.");
                }));

            // The range button's label shows whether the range is drawn now and flips on each
            // click.
            bottomButtons.Add(new KeyValuePair<string, Action<GameObject>>(station.RangeShown ? "Hide range" : "Show range", go =>
            {
                var rangeText = go.GetComponentInChildren<Text>();
                Tip(go, "Draw the nest's range on the ground (only you see it).");
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    if (!_station) return;
                    _station.ToggleRange();
                    rangeText.text = _station.RangeShown ? "Hide range" : "Show range";
                });
            }));

            // The pull button is added only when a nest in range has something to pull.
            if (!ordersOnly)
                AddPullButton(bottomButtons, station);

            // Pause freezes him where he stands; not offered while he follows.
            if (!ordersOnly && _mode != SorterStation.Mode.Follow)
                bottomButtons.Add(new KeyValuePair<string, Action<GameObject>>(station.Paused ? "Carry on" : "Pause", go =>
                {
                    var t = go.GetComponentInChildren<Text>();
                    if (station.Paused) t.color = GUIManager.Instance.ValheimYellow;
                    Tip(go, $"Stop him where he stands, keeping his job and settings; click again to let him carry on. "
                            + $"{ModConfig.PauseKey.Value} on the nest or on him does the same.");
                    go.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        if (!_station) return;
                        var nowpaused = !_station.Paused;
                        _station.RequestSetPaused(nowpaused);
                        t.text = nowpaused ? "Carry on" : "Pause";
                        t.color = nowpaused ? GUIManager.Instance.ValheimYellow : GUIManager.Instance.ValheimBeige;
                    });
                }));

            bottomButtons.Add(new KeyValuePair<string, Action<GameObject>>("Call home", go =>
            {
                Tip(go, "Bring him back to the nest at once, wherever he is.");
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // The station is checked before the name is read, and a missing station gives
                    // the not-around message.
                    var ok = _station && _station.RequestCallHome();
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        ok ? $"{_station.WorkerName} is coming home" : "He isn't around right now");
                    Close();
                });
            }));

            bottomButtons.Add(new KeyValuePair<string, Action<GameObject>>("Rename", go =>
            {
                Tip(go, "Give him a name, shown above his head, on the map and in the nest.");
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // The window closes first so the name prompt is on top.
                    var nest = _station;
                    Close();
                    if (nest && TextInput.instance)
                        TextInput.instance.RequestText(new GreydwarfSorter.Worker.PeltedexPet.NameInput(nest), "$hud_rename", SorterStation.MaxNameLength);
                });
            }));

            bottomButtons.Add(new KeyValuePair<string, Action<GameObject>>("Close", go =>
                {
                    go.GetComponent<Button>().onClick.AddListener(Close);
                    Tip(go, "Close this window.");
                }));

            // The buttons share one to three rows under the hint, each
            // row centred.
            var rows = ordersOnly ? 1 : custom ? 2 : 3;
            var perRow = Mathf.CeilToInt((float)bottomButtons.Count / rows);
            var buttonWidth = Mathf.Min(140f, (width - 40f - (perRow - 1) * ButtonGap) / perRow);
            for (var i = 0; i < bottomButtons.Count; i++)
            {
                var row = i / perRow;
                var inRow = Mathf.Min(perRow, bottomButtons.Count - row * perRow);
                var at = i % perRow;
                // Each row is centred on its own button count, so a short last row sits in the
                // middle instead of on the left.
                var bx = width / 2f - (inRow * buttonWidth + (inRow - 1) * ButtonGap) / 2f + buttonWidth / 2f + at * (buttonWidth + ButtonGap);
                var button = gui.CreateButton(bottomButtons[i].Key, _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(bx, cursor - BottomRowHeight / 2f - row * BottomRowHeight), buttonWidth, 32f);
                bottomButtons[i].Value(button);
            }

            // Game input stays blocked while the window is open; Close lets it go.
            GUIManager.BlockInput(true);
            Refresh();
        }

        /// <summary>
        /// One task row: the task's name, then either an On/Off pair for Follow tasks or buttons 1,
        /// 2, 3, 4 and Off, each setting that value for this task.
        /// </summary>
        private void Row(WorkTasks.Info info, float x, float y)
        {
            var gui = GUIManager.Instance;
            Label(info.Name, new Vector2(x + Gap + LabelWidth / 2f, y), LabelWidth, RowHeight, gui.AveriaSerif, 17, gui.ValheimBeige, TextAnchor.MiddleLeft);

            var options = new List<KeyValuePair<int, Text>>();
            var row = x + Gap + LabelWidth + Gap;

            // The follow flag is a plain on/off pair rather than priorities.
            if (info.Mode == SorterStation.Mode.Follow)
            {
                const float toggleWidth = 114f;
                foreach (var on in new[] { 1, 0 })
                {
                    var btn = gui.CreateButton(on == 0 ? "Off" : "On", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(row + toggleWidth / 2f, y), toggleWidth - 4f, 24f);
                    // On stores 2 and Off stores 0; Refresh shows any positive value as On.
                    var value = on == 0 ? 0 : 2;
                    btn.GetComponent<Button>().onClick.AddListener(() => Set(info.Task, value));
                    Tip(btn, $"{info.Name}: {info.Hint}. {(on == 0 ? "Off: he never does it." : "On.")}");
                    options.Add(new KeyValuePair<int, Text>(on, btn.GetComponentInChildren<Text>()));
                    row += toggleWidth;
                }

                _buttons[info.Task] = options;
                _toggles.Add(info.Task);
                return;
            }

            foreach (var choice in Choices)
            {
                // Four buttons of 44 and Off at 52 take 228 pixels after the 230 of the label.
                var width = choice == 0 ? OffWidth : ButtonWidth; // "Off" is wordier
                var btn = gui.CreateButton(choice == 0 ? "Off" : choice.ToString(), _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(row + width / 2f, y), width - 4f, 24f);
                btn.GetComponent<Button>().onClick.AddListener(() => Set(info.Task, choice));
                Tip(
                    btn
                    , $"{info.Name}: {info.Hint}. "
                      + (choice == 0 ? "Off: he never does it."
                          : $"Priority {choice} (1 is done first, 4 last).")
                );
                options.Add(new KeyValuePair<int, Text>(choice, btn.GetComponentInChildren<Text>()));
                row += width;
            }

            _buttons[info.Task] = options;
        }

        /// <summary>
        /// A plain label on the panel, outlined so it stays readable over
        /// the panel and the stone buttons.
        /// </summary>
        private void Label(string text, Vector2 pos, float w, float h, Font font, int size, Color color, TextAnchor align)
        {
            var go = GUIManager.Instance.CreateText(text, _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                pos, font, size, color, true, Color.black, w, h, false);
            go.GetComponent<Text>().alignment = align;
        }

        /// <summary>
        /// A label with rich text on, returned so its text can change later.
        /// </summary>
        private Text LabelText(string text, Vector2 pos, float w, float h, Font font, int size, Color color, TextAnchor align)
        {
            var go = GUIManager.Instance.CreateText(text, _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                pos, font, size, color, true, Color.black, w, h, false);
            var t = go.GetComponent<Text>();
            t.alignment = align;
            t.supportRichText = true;
            return t;
        }

        /// <summary>
        /// Turning the trench on may need a second click; otherwise the shown value changes at once
        /// and the request goes out to the nest.
        /// </summary>
        private void Set(WorkTask task, int p)
        {
            if (!_station) return;
            if (task == WorkTask.Trench && p > 0 && !TrenchConfirmed()) return;
            _shown[task] = p;
            _station.RequestSetPriority(_mode, task, p);
            Refresh();
        }

        /// <summary>
        /// Turning the trench on takes a second click, with the posts
        /// shown first so the ring can be checked.
        /// </summary>
        private bool TrenchConfirmed()
        {
            // Not in this list, or already on: nothing to confirm.
            if (!_shown.TryGetValue(WorkTask.Trench, out var priority) || priority > 0) return true;
            if (Time.time < _trenchConfirmUntil)
            {
                _trenchConfirmUntil = 0f;
                return true;
            }

            _trenchConfirmUntil = Time.time + TrenchConfirmSeconds;
            if (!_station.TrenchShown) _station.ToggleTrench();
            if (_trenchShowText) _trenchShowText.text = "Hide trench";
            var msg = $"Check the trench first: the orange posts show where it goes, {_station.TrenchDistance:0} m out. "
                      + "Click again to start digging.";
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msg);
            if (_hintText) { _hintText.text = msg; _hintText.color = GUIManagerYellow; }
            return false;
        }

        /// <summary>
        /// Any value above Off asks about the trench when it is in the list; the keys are copied
        /// first because the loop writes into the same dictionary.
        /// </summary>
        private void SetAll(int p)
        {
            if (!_station) return;
            if (p > 0 && _shown.ContainsKey(WorkTask.Trench) && !TrenchConfirmed()) return;
            foreach (var task in _shown.Keys.ToList()) _shown[task] = p;
            _station.RequestSetAllPriorities(_mode, p);
            Refresh();
        }

        /// <summary>
        /// Recolours every task's buttons: the one matching the shown value in bold yellow, the
        /// rest dimmed. Labels already destroyed are skipped.
        /// </summary>
        private void Refresh()
        {
            var gui = GUIManager.Instance;
            foreach (var row in _buttons)
            {
                int value;
                var active = _shown.TryGetValue(row.Key, out value) ? value : 0;
                // The follow flag shows on or off, not any of the counts it stores.
                if (_toggles.Contains(row.Key)) active = active > 0 ? 1 : 0;
                foreach (var cell in row.Value)
                {
                    if (cell.Value)
                    {
                        var current = cell.Key == active;
                        cell.Value.color = current ? gui.ValheimYellow : new Color(0.55f, 0.5f, 0.42f);
                        cell.Value.fontStyle = current ? FontStyle.Bold : FontStyle.Normal;
                    }
                }
            }
        }

        /// <summary>
        /// Forgets the window's widgets and station and lets game input go. Page numbers, the
        /// ticked pull nests and the shared gather lists are kept, so the next Open carries them
        /// on.
        /// </summary>
        private void Close()
        {
            // Destroying the panel takes the fields with it; their
            // references would outlive the GameObjects and turn into
            // `fake null' ones next time round, which reopen would trust.
            for (var i = 0; i < _slotTexts.Length; i++)
            {
                _slotTexts[i] = null;
                _slotButtons[i] = null;
            }

            _search = null;
            _amount = null;

            _bringSearch = null;
            _bringAmount = null;
            for (var i = 0; i < BringSlots; i++)
            {
                _bringSlotTexts[i] = null;
                _bringSlotButtons[i] = null;
            }

            _rangeText = null;
            _trenchText = null;
            _flattenText = null;

            _limitFields.Clear();
            _confirmText = null;
            _confirmKey = null;
            _logRows.Clear();
            _logPageText = null;

            if (_panel) Destroy(_panel);
            _panel = null;
            _station = null;
            GUIManager.BlockInput(false);
        }

        /// <summary>
        /// A destroyed window also lets game input go.
        /// </summary>
        private void OnDestroy() => Close();

        /// <summary>
        /// How far round the nest he flattens, its circle on the ground,
        /// and an undo for his last flattens.
        /// </summary>
        private void BuildFlatten(float x, float y, float width)
        {
            var gui = GUIManager.Instance;
            var cx = x + width / 2f;
            var cy = y - 17f;
            var lbl = gui.CreateText("", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(cx - 80f, cy),
                gui.AveriaSerif, 17, gui.ValheimBeige, true, Color.black, 260f, 28f, false);
            _flattenText = lbl.GetComponent<Text>();
            _flattenText.alignment = TextAnchor.MiddleRight;

            var less = gui.CreateButton("-", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(cx + 80f, cy), ArrowWidth, 28f);
            less.GetComponent<Button>().onClick.AddListener(() => StepFlatten(-1));
            Tip(less, $"Flatten {SorterStation.FlattenStep:0} m less round the nest (least {SorterStation.MinFlattenRadius:0} m). Shift-click: five steps.");

            var more = gui.CreateButton("+", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(cx + 122f, cy), ArrowWidth, 28f);
            more.GetComponent<Button>().onClick.AddListener(() => StepFlatten(1));
            Tip(more, $"Flatten {SorterStation.FlattenStep:0} m more round the nest (most {SorterStation.MaxFlattenRadius:0} m). Shift-click: five steps.");

            var show = gui.CreateButton(_station.FlattenShown ? "Hide circle" : "Show circle", _panel.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(cx + 200f, cy), 110f, 28f);
            var showText = show.GetComponentInChildren<Text>();
            showText.fontSize = 14;
            Tip(show, "Show how far round the nest he flattens: an amber circle on the ground (only you see it).");
            show.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (!_station) return;
                _station.ToggleFlattenCircle();
                showText.text = _station.FlattenShown ? "Hide circle" : "Show circle";
            });

            // With Flatten off the line says so; on, it shows the nest's progress text, or that no
            // plan exists yet when that text is empty.
            var status = _station.Priority(WorkTask.Flatten) > 0 ? _station.FlattenProgressText : "";
            gui.CreateText(status.Length > 0 ? status : _station.Priority(WorkTask.Flatten) > 0
                ? "Not planned yet" : "Flatten is off (the task above)", _panel.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(cx - 70f, cy - 28f), gui.AveriaSerif, 15,
                gui.ValheimOrange, true, Color.black, width - 2f * 140f, 24f, false).GetComponent<Text>().alignment = TextAnchor.MiddleCenter;

            // The undo count is read once when built and greys the button at zero; the click
            // checks the nest's count again.
            var undoCount = _station.FlattenUndoCount;
            var undoGo = gui.CreateButton($"Undo last ({undoCount})", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(cx + 200f, cy - 28f), 110f, 24f);
            var undoText = undoGo.GetComponentInChildren<Text>();
            undoText.fontSize = 13;
            if (undoCount == 0) undoText.color = new Color(0.55f, 0.5f, 0.42f);
            Tip(undoGo, $"Put the ground of his last flatten back as it was, and switch Flatten off. " +
                       $"The last {SorterStation.FlattenRunsKept} can be undone, newest first; nothing else done to the ground changes.");
            undoGo.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (!_station) return;
                if (_station.FlattenUndoCount == 0)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Nothing to undo");
                    return;
                }
                // After an undo the window is built again so the state and count show the change.
                _station.RequestFlattenUndo();
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Flatten undone, and switched off");
                var nest = _station;
                Close();
                if (nest) Open(nest);
            });

            ShowFlatten(_station.FlattenRadius);
        }

        /// <summary>
        /// Steps from the shown radius, five steps with Shift, kept between the nest's least and
        /// most radius; the circle is moved straight away.
        /// </summary>
        private void StepFlatten(int dir)
        {
            if (!_station) return;
            var r = Mathf.Clamp(_shownFlatten + dir * StepTimes * SorterStation.FlattenStep, SorterStation.MinFlattenRadius, SorterStation.MaxFlattenRadius);
            _station.RequestSetFlattenRadius(r);
            // The circle on the ground follows the number.
            _station.RefreshFlattenCircle(r);
            ShowFlatten(r);
        }

        private void ShowFlatten(float r)
        {
            _shownFlatten = r;
            if (_flattenText)
                _flattenText.text = $"Flatten round the nest: {r:0} m";
        }

        // ---- Foraging ----

        private static float LimitsHeight(int count) => ForageRowHeight + Mathf.Ceil(count / 2f) * ForageRowHeight + 2f;
        private float ForageHeight => LimitsHeight(SorterStation.ForageFoods.Length);
        private float WoodHeight => LimitsHeight(SorterStation.Woods.Length);
        private float MineHeight => LimitsHeight(SorterStation.MineMaterials.Length);
        private float FishHeight => LimitsHeight(SorterStation.FishLimitRows.Length);
        private float CropHeight => LimitsHeight(SorterStation.CropProduce.Length);
        private float CoalHeight => LimitsHeight(SorterStation.Stockpiled.Length);

        private void BuildForage(float x, float y, float width) =>
            BuildLimits("Foraging: keep up to", SorterStation.ForageFoods, _station.ForageLimit, _station.RequestSetForageLimit, x, y, width);

        private void BuildWoodLimits(float x, float y, float width) =>
            BuildLimits("Felling: until you have", SorterStation.Woods, _station.WoodLimit, _station.RequestSetWoodLimit, x, y, width);

        private void BuildCropLimits(float x, float y, float width) =>
            BuildLimits("Planting: until you have", SorterStation.CropProduce, _station.CropLimit, _station.RequestSetCropLimit, x, y, width);

        private void BuildCoalStock(float x, float y, float width) =>
            BuildLimits("Charcoal kilns: keep in stock", SorterStation.Stockpiled, _station.CoalStock, _station.RequestSetCoalStock, x, y, width);

        /// <summary>
        /// The fish rows all measure against the nest's total fish stock, whatever row they are.
        /// </summary>
        private void BuildFishLimits(float x, float y, float width) =>
            BuildLimits("Fishing: until you have", SorterStation.FishLimitRows, _station.FishLimit, _station.RequestSetFishLimit, x, y, width,
                f => _station.AllFishStock());

        /// <summary>
        /// A mining row counts every stock item its rock index groups under that material.
        /// </summary>
        private void BuildMineLimits(float x, float y, float width) =>
            BuildLimits("Mining: until you have", SorterStation.MineMaterials, _station.MineLimit, _station.RequestSetMineLimit, x, y, width,
                m => RockIndex.Members(m).Sum(_station.StockOf));

        /// <summary>
        /// A box of per-item limits, two to a row. Each label shows how much
        /// of its limit is already in stock; All 0, -500 and +500 change
        /// the whole box at once.
        /// </summary>
        private void BuildLimits(string title, string[] items, Func<string, int> get, Action<string, int> set,
                                 float x, float y, float width, Func<string, int> stock = null)
        {
            if (stock == null) stock = _station.StockOf;
            var have = items.ToDictionary(i => i, stock);
            var labels = new Dictionary<string, Text>();
            Label(title, new Vector2(x + 5f + (width - 240f) / 2f, y - 14f), width - 240f, 26f, GUIManager.Instance.AveriaSerifBold, 18, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
            var cells = new List<KeyValuePair<string, InputField>>();

            // A label's percent is stock over limit, rounded down and capped at 100: 150 of 600
            // reads 25%, 700 of 600 reads 100% in green, and a limit of 0 or less reads off.
            string LimitLabel(string item, int limit)
            {
                var name = OrderBook.DisplayName(item);
                if (limit <= 0) return name + " <size=12><color=#8c8070>off</color></size>";
                var percent = Mathf.Min(100, Mathf.FloorToInt(have[item] * 100f / limit));
                return percent < 100
                    ? $"{name} <size=12><color=#8c8070>{percent}%</color></size>"
                    : $"<color=#8fd16a>{name} <size=12>100%</size></color>";
            }

            // All 0 switches every limit off; -500 and +500 shift every
            // limit together, clamped to 0..10000.
            void setAll(Func<int, int> to)
            {
                if (!_station) return;
                var sent = new List<KeyValuePair<string, int>>();
                foreach (var cell in cells)
                {
                    _ = int.TryParse(cell.Value.text, out var n);
                    var m = Mathf.Clamp(to(n), 0, SorterStation.NoMachineLimit);
                    cell.Value.text = m.ToString();
                    labels[cell.Key].text = LimitLabel(cell.Key, m);
                    sent.Add(new KeyValuePair<string, int>(cell.Key, m));
                }
                // One request for all of them; failing that, one by one.
                if (!_station.RequestSetLimits(set, sent))
                    foreach (var kv in sent) set(kv.Key, kv.Value);
            }

            // The three buttons sit in the title row's right end.
            AllButton("All 0", x + width - 190f, y - 14f, 70f, () => setAll(n => 0));
            // 64 is the width of the two 500 buttons.
            AllButton("-500", x + width - 112f, y - 14f, 64f, () => setAll(n => n - 500));
            AllButton("+500", x + width - 40f, y - 14f, 64f, () => setAll(n => n + 500));
            y -= ForageRowHeight;

            var half = width / 2f;
            const float fieldWidth = 90f;
            var labelWidth = half - fieldWidth - Pad;
            // Items go two to a row, label left and field right in each half.
            for (var i = 0; i < items.Length; i++)
            {
                var item = items[i];
                var columnX = x + i % 2 * half;
                var rowY = y - i / 2 * ForageRowHeight - 16f;
                labels[item] = LabelText(LimitLabel(item, get(item)), new Vector2(columnX + 5f + labelWidth / 2f, rowY), labelWidth,
                    ForageRowHeight, GUIManager.Instance.AveriaSerif, 16, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
                var field = GUIManager.Instance.CreateInputField(_panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(columnX + half - 10f - fieldWidth / 2f, rowY), InputField.ContentType.IntegerNumber, "500",
                    16, fieldWidth, 28f).GetComponent<InputField>();
                field.text = get(item).ToString();
                // A finished edit that is not a number is ignored; any number is sent as typed.
                field.onEndEdit.AddListener(text =>
                {
                    if (!_station || !int.TryParse(text, out var n)) return;
                    set(item, n);
                    labels[item].text = LimitLabel(item, n);
                });
                _limitFields.Add(field);
                cells.Add(new KeyValuePair<string, InputField>(item, field));
            }
        }

        private void AllButton(string text, float cx, float cy, float w, Action click)
        {
            const float h = 26f;
            var go = GUIManager.Instance.CreateButton(text, _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(cx, cy), w, h);
            go.GetComponent<Button>().onClick.AddListener(() => click());
            Tip(go, text == "All 0" ? "Set every limit in this list to 0 (never)."
                : text == "-500" ? "Lower every limit in this list by 500." :
                "Raise every limit in this list by 500.");
        }

        // ---- Activity log ----

        private static float LogHeight => RangeRowHeight + LogRows * LogRowHeight + 6f + RangeRowHeight;

        /// <summary>
        /// The log view: twelve fixed rows filled by RefreshLog, then Newer, Older, the page count
        /// and Clear log.
        /// </summary>
        private void BuildLog(float x, float y, float width)
        {
            var gui = GUIManager.Instance;
            _logRows.Clear();
            LabelText("What kept him from his work, newest first.  <color=#ff8080>Red</color>: still happening.  <color=#a0e0a0>Green</color>: put right.  Beige: stopped by itself.",
                new Vector2(x + width / 2f, y - 14f), width, 26f, gui.AveriaSerif, 14, gui.ValheimBeige, TextAnchor.MiddleCenter);
            y -= RangeRowHeight;

            for (var i = 0; i < LogRows; i++)
            {
                var text = LabelText("", new Vector2(x + width / 2f, y - 13f), width - Gap, 24f, gui.AveriaSerif, 15, gui.ValheimBeige, TextAnchor.MiddleLeft);
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.resizeTextForBestFit = true;
                text.resizeTextMinSize = 11;
                text.resizeTextMaxSize = 15;
                var when = LabelText("", new Vector2(x + width / 2f, y - 33f), width - Gap, 18f, gui.AveriaSerif, 12, new Color(0.55f, 0.5f, 0.42f), TextAnchor.MiddleLeft);
                _logRows.Add(new[] { text, when });
                y -= LogRowHeight;
            }

            y -= 6f;

            var newer = gui.CreateButton("Newer", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + 60f, y - 16f), 110f, 28f);
            // Older can go past the last page; RefreshLog clamps it back.
            newer.GetComponent<Button>().onClick.AddListener(() => { _logPage = Mathf.Max(0, _logPage - 1); RefreshLog(); });
            Tip(newer, "The page before: more recent problems.");
            var older = gui.CreateButton("Older", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + 180f, y - 16f), 110f, 28f);
            older.GetComponent<Button>().onClick.AddListener(() => { _logPage++; RefreshLog(); });
            Tip(older, "The next page: older problems.");
            _logPageText = LabelText("", new Vector2(x + width / 2f, y - 16f), 200f, 28f, gui.AveriaSerif, 14, gui.ValheimBeige, TextAnchor.MiddleCenter);
            var clear = gui.CreateButton("Clear log", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + width - 60f, y - 16f), 110f, 28f);
            // Clearing needs a second click, goes to the first page and asks for a redraw half a
            // second later.
            clear.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (!Confirmed("log", clear, "clear the log")) return;
                if (_station) _station.RequestLogClear();
                _logPage = 0;
                _nextLogRefresh = Time.time + 0.5f;
            });
            Tip(clear, "Empty this nest's log for everyone. Anything still wrong comes back within a minute.");

            RefreshLog();
        }


        /// <summary>
        /// Fills the twelve rows with one page of the nest's log. An empty log puts a single
        /// message in the first row. Colour goes by state, with put right ahead of still happening.
        /// </summary>
        private void RefreshLog()
        {
            if (!_station || _logRows.Count == 0) return;
            var entries = _station.Log();
            var pages = Mathf.Max(1, Mathf.CeilToInt(entries.Count / (float)LogRows));
            _logPage = Mathf.Clamp(_logPage, 0, pages - 1);
            for (var i = 0; i < LogRows; i++)
            {
                var row = _logRows[i];
                if (!row[0]) continue;
                var index = _logPage * LogRows + i;
                if (index >= entries.Count)
                {
                    row[0].text = index == 0 ? "Nothing logged: as far as he knows, all is well." : "";
                    row[1].text = "";
                    continue;
                }

                var entry = entries[index];
                var live = _station.LogLive(entry);
                var colour = entry.Fixed ? "#a0e0a0" : live ? "#ff8080" : "#e8dcc0";
                row[0].text = $"<color={colour}>{entry.Text}</color>";
                // An entry seen more than once gives its count with first and last times, like "3
                // times, since …, last …".
                var ago = entry.Count > 1
                    ? $"{entry.Count} times, since {SorterStation.Ago(entry.First)}, last {SorterStation.Ago(entry.Last)}"
                    : SorterStation.Ago(entry.Last);
                row[1].text = (entry.Fixed ? "put right · " : live ? "still happening · " : "") + ago;
            }

            if (_logPageText)
                _logPageText.text = entries.Count == 0 ? "" : $"Page {_logPage + 1} of {pages} · {entries.Count} logged";
            // Redraws every two seconds while the log is open.
            _nextLogRefresh = Time.time + 2f;
        }

        private void UpdateLog()
        {
            if (_logRows.Count > 0 && Time.time >= _nextLogRefresh) RefreshLog();
        }

        /// <summary>
        /// Numbers go two to a row: five numbers take 3 rows.
        /// </summary>
        private static float NumbersHeight(int count) => Mathf.CeilToInt(count / 2f) * NumRowHeight;

        /// <summary>
        /// One row entry per number this mode uses, each with - and + around its value.
        /// </summary>
        private void BuildNumbers(float x, float y, float width)
        {
            var gui = GUIManager.Instance;
            var nums = SorterStation.NumsFor(_mode);
            var half = width / 2f;
            const float stepWidth = 32f;
            // 64 is the width of the value text.
            const float valueWidth = 64f;
            for (var i = 0; i < nums.Length; i++)
            {
                var num = nums[i];
                var info = SorterStation.Nums[num];
                var columnX = x + i % 2 * half;
                var rowY = y - i / 2 * NumRowHeight - NumRowHeight / 2f;
                // The label gets what is left of the half after two step buttons, the value and
                // Pad.
                var labelW = half - 2f * stepWidth - valueWidth - Pad;
                Label(info.Label, new Vector2(columnX + 5f + labelW / 2f, rowY), labelW, 30f, gui.AveriaSerif, 16, gui.ValheimBeige, TextAnchor.MiddleLeft);

                var fieldX = columnX + 5f + labelW;
                var current = _station.Number(num);
                var value = LabelText(current.ToString(), new Vector2(fieldX + stepWidth + valueWidth / 2f, rowY), valueWidth, 30f,
                    gui.AveriaSerifBold, 16, gui.ValheimYellow, TextAnchor.MiddleCenter);

                foreach (var dir in new[] { -1, 1 })
                {
                    var step = gui.CreateButton(dir < 0 ? "-" : "+", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                        new Vector2(dir < 0 ? fieldX + stepWidth / 2f : fieldX + stepWidth + valueWidth + stepWidth / 2f, rowY), stepWidth - 2f, 26f);
                    step.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        if (!_station) return;
                        // Steps from the shown value, falling back to the station's value if the
                        // text is not a number.
                        var n = int.TryParse(value.text, out var shown) ? shown : _station.Number(num);
                        // A value of 10 with a step of 2 and Shift held becomes 20, kept between
                        // the number's least and most.
                        var next = Mathf.Clamp(n + dir * StepTimes * info.Step, info.Min, info.Max);
                        _station.RequestSetNumber(num, next);
                        value.text = next.ToString();
                    });
                    Tip(step, $"{info.Tip} {(dir < 0 ? "Less" : "More")} by {info.Step}; Shift-click: five steps.");
                }
            }
        }

        /// <summary>
        /// True while a search box holds the keyboard: the window key
        /// stops meaning close, and clicks elsewhere do not yet take
        /// the search.
        /// </summary>
        private bool Typing()
        {
            // Closed fields are null after Close, and the Unity check lets them fail the test.
            return (_search && _search.isFocused) || (_amount && _amount.isFocused)
                                                  || (_bringSearch && _bringSearch.isFocused) || (_bringAmount && _bringAmount.isFocused)
                                                  || _limitFields.Exists(f => f && f.isFocused);
        }

        /// <summary>
        /// The work orders view: the order slots with Pick and Clear, a search over what can be
        /// made near the nest, amount, once or keep, and Order.
        /// </summary>
        private void BuildOrders(float x, float y, float width)
        {
            var gui = GUIManager.Instance;
            _results.Clear();
            _resultPrefabs.Clear();
            _picked = null;
            _orderable = OrderBook.Orderable(_station.transform.position, _station.Radius);
            var orders = _station.Orders();
            // The pick starts on the first slot that is empty or done, or the first slot when all
            // are busy.
            _slot = Array.FindIndex(orders, o => o == null || o.Done);
            if (_slot < 0) _slot = 0;

            Label("Work orders", new Vector2(x + width / 2f, y - 14f), width, 26f, gui.AveriaSerifBold, 18, gui.ValheimOrange, TextAnchor.MiddleCenter);

            var clearAll = gui.CreateButton("Clear all", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x + 580f, y - 14f), 90f, 26f);
            clearAll.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (!_station || !Confirmed("orders", clearAll, "clear every work order")) return;
                // Clear all needs a second click, empties every slot through the nest and picks
                // the first.
                for (var i = 0; i < SorterStation.OrderSlots; i++) _station.RequestSetOrder(i, "", 0, false);
                _slot = 0;
                _nextOrdersRefresh = Time.time + 0.3f; // the change goes out first
            });
            Tip(clearAll, "Clear every work order.");

            y -= ForageRowHeight;
            for (var i = 0; i < SorterStation.OrderSlots; i++)
            {
                var slot = i;
                var text = gui.CreateText("", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(x + Gap + 210f, y - 15f), gui.AveriaSerif, 17, gui.ValheimBeige, true, Color.black,
                    420f, RowHeight, false).GetComponent<Text>();
                text.alignment = TextAnchor.MiddleLeft;
                _slotTexts[i] = text;

                var pick = gui.CreateButton("Pick", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(x + 480f, y - 15f), 90f, RowHeight);
                pick.GetComponent<Button>().onClick.AddListener(() => { _slot = slot; RefreshOrders(); });
                _slotButtons[i] = pick.GetComponentInChildren<Text>();

                var remove = gui.CreateButton("Clear", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(x + 580f, y - 15f), 90f, RowHeight);
                remove.GetComponent<Button>().onClick.AddListener(() =>
                {
                    _station.RequestSetOrder(slot, "", 0, false);
                    _nextOrdersRefresh = Time.time + 0.3f;
                });

                y -= RangeRowHeight;
            }

            y -= 8f;

            var search = gui.CreateInputField(_panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x + Gap + 120f, y - 16f), InputField.ContentType.Standard,
                "Search: lox, frost arrow, mead...", 16, 240f, 30f);
            _search = search.GetComponent<InputField>();
            _search.onValueChanged.AddListener(_ => RefreshResults());

            var amount = gui.CreateInputField(_panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x + 300f, y - 16f), InputField.ContentType.IntegerNumber, "How many", 16, 80f, 30f);
            _amount = amount.GetComponent<InputField>();
            _amount.text = "10";

            var make = gui.CreateButton("Make once", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x + 400f, y - 16f), 100f, 30f);
            var keepText = make.GetComponentInChildren<Text>();
            keepText.fontSize = 14;
            // Each build starts on Make once; the button flips between the two.
            _standing = false;
            make.GetComponent<Button>().onClick.AddListener(() =>
            {
                _standing = !_standing;
                keepText.text = _standing ? "Keep stocked" : "Make once";
            });
            Tip(make, $"Make once: make that many, then the order is done. " +
                      $"Keep stocked: whenever your chests hold fewer, he makes more.");

            var button = gui.CreateButton("Order", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x + 510f, y - 16f), 100f, 30f);
            button.GetComponent<Button>().onClick.AddListener(PlaceOrder);

            y -= HintHeight;

            _pickedText = gui.CreateText("", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x + width / 2f, y - 28f), gui.AveriaSerif, 15, gui.ValheimBeige, true,
                Color.black, width - Pad, 56f, false).GetComponent<Text>();
            _pickedText.alignment = TextAnchor.MiddleCenter;
            _pickedText.horizontalOverflow = HorizontalWrapMode.Wrap;

            // The eight result buttons use the same two-column layout as the gather view's.
            for (var i = 0; i < 8; i++)
            {
                var bx = x + Gap + i % 2 * 340f + ResultWidth / 2f;
                var ry = y - i / 2 * 30f - 14f;
                var btn = gui.CreateButton("", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(bx, ry), ResultWidth, 26f);
                var index = i;
                btn.GetComponent<Button>().onClick.AddListener(() => PickResult(index));
                _results.Add(new KeyValuePair<Button, Text>(btn.GetComponent<Button>(), btn.GetComponentInChildren<Text>()));
            }

            RefreshResults();
            RefreshOrders();
        }

        private void RefreshResults()
        {
            if (_orderable == null) return;
            var q = _search ? _search.text.Trim().ToLowerInvariant() : "";
            var names = OrderSearch.Match(_orderable, q, kv => kv.Value);
            // Same search as the gather view: names first, prefab names when no name matches,
            // starting matches first, then by name.
            var matches = q.Length == 0 ? new List<KeyValuePair<string, string>>() :
                (names.Count > 0 ? names : OrderSearch.Match(_orderable, q, kv => kv.Key)).OrderBy(kv => kv.Value.ToLowerInvariant().StartsWith(q) ? 0 : 1).ThenBy(kv => kv.Value).Take(_results.Count).ToList();
            _resultPrefabs.Clear();
            for (var i = 0; i < _results.Count; i++)
            {
                var active = i < matches.Count;
                _results[i].Key.gameObject.SetActive(active);
                var t = _results[i].Value;
                if (active)
                {
                    _resultPrefabs.Add(matches[i].Key);
                    t.text = matches[i].Value; // names here are already text
                    var current = matches[i].Key == _picked;
                    t.color = current ? GUIManager.Instance.ValheimYellow : GUIManager.Instance.ValheimBeige;
                    t.fontStyle = current ? FontStyle.Bold : FontStyle.Normal;
                }
            }

            if (_pickedText)
                _pickedText.text = q.Length == 0 ? $"{_orderable.Count} can be made here"
                    : matches.Count == 0 ? OrderSearch.NotHere(q, _station.transform.position, _station.Radius) : "";
        }

        /// <summary>
        /// A click past the matches does nothing.
        /// </summary>
        private void PickResult(int index)
        {
            if (index >= _resultPrefabs.Count) return;
            _picked = _resultPrefabs[index];
            RefreshResults();
        }

        /// <summary>
        /// Sends the picked item to the slot being picked. An empty, bad or non-positive amount
        /// becomes 1, and anything above 9999 is cut to 9999.
        /// </summary>
        private void PlaceOrder()
        {
            if (!_station || _picked == null) return;
            if (!int.TryParse(_amount ? _amount.text : "", out var n) || n <= 0) n = 1;
            n = Mathf.Min(n, 9999);
            _station.RequestSetOrder(_slot, _picked, n, _standing);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                $"Work order {_slot + 1}: {(_standing ? "keep " : "")}{n} {OrderBook.DisplayName(_picked)}");

            // The pick moves to the next free slot after this one, or
            // simply to the next one when none is free.
            var orders = _station.Orders();
            var placed = _slot;
            _slot = (placed + 1) % SorterStation.OrderSlots;
            // From the slot just placed, the next empty or done slot wins, wrapping round. Placing
            // in slot 3 of 5 with slots 4 and 5 busy and slot 1 empty picks slot 1; none free
            // picks slot 4.
            for (var i = 1; i < SorterStation.OrderSlots; i++)
            {
                var candidate = (placed + i) % SorterStation.OrderSlots;
                if (orders[candidate] == null || orders[candidate].Done)
                {
                    _slot = candidate;
                    break;
                }
            }

            _picked = null;
            if (_search) _search.text = "";
            _nextOrdersRefresh = Time.time + 0.3f;
        }

        /// <summary>
        /// Redraws each slot: empty, a keep order with stock on hand, a finished order with its
        /// count, or made so far out of the count. The slot being picked is yellow.
        /// </summary>
        private void RefreshOrders()
        {
            if (!_station) return;
            var orders = _station.Orders();
            for (var i = 0; i < orders.Length; i++)
            {
                if (!_slotTexts[i]) continue;
                var order = orders[i];
                var line = order == null
                    ? "(empty)"
                    : order.Standing
                        ? $"{OrderBook.DisplayName(order.Prefab)}: keep {order.Count} (have {_station.OrderStock(order.Prefab)})"
                        : order.Done
                            ? $"{OrderBook.DisplayName(order.Prefab)}: done, {order.Count}"
                            : $"{OrderBook.DisplayName(order.Prefab)}: {order.Made} / {order.Count}";
                _slotTexts[i].text = $"{i + 1}.  {line}";
                _slotTexts[i].color = i == _slot ? GUIManager.Instance.ValheimYellow : GUIManager.Instance.ValheimBeige;
                if (_slotButtons[i]) _slotButtons[i].text = i == _slot ? "Picking" : "Pick";
            }

            // Slots refresh each second while open; actions bring the next one forward to 0.3 s.
            _nextOrdersRefresh = Time.time + 1f;
        }

        /// <summary>
        /// The first slot's text lives only while the orders view is built, as Close drops it.
        /// </summary>
        private void UpdateOrders()
        {
            if (_slotTexts[0] && Time.time >= _nextOrdersRefresh) RefreshOrders();
        }

        /// <summary>
        /// Freezes or carries on whatever nest the cursor is over: its own,
        /// or its worker's. Anyone with access to the area can, and the
        /// Pause button does the same from the window.
        /// </summary>
        private static void TogglePause(Player player, GameObject hover)
        {
            if (!hover) return;
            var sorter = hover.GetComponentInParent<GreydwarfSorter.Worker.SorterAI>();
            var nest = sorter ? sorter.Station : hover.GetComponentInParent<SorterStation>();
            if (!nest || !PrivateArea.CheckAccess(nest.transform.position, 0f, true, false)) return;
            if (!nest.CanEdit(player))
            {
                player.Message(MessageHud.MessageType.Center, "This nest is locked to whoever built it");
                return;
            }

            var paused = !nest.Paused;
            nest.RequestSetPaused(paused);
            player.Message(MessageHud.MessageType.TopLeft, paused ? $"{nest.WorkerName} paused (press {ModConfig.PauseKey.Value} again to carry on)" : $"{nest.WorkerName} carries on");
        }

        // ---- Pull from nests ----

        /// <summary>
        /// Every nest a pull would take from now: close, not this one,
        /// on our side of its area, holding something.
        /// </summary>
        private List<SorterStation> PullSources(SorterStation into) => SorterStation.All
            .Where(s => s && s != into && s.Container
                        && Vector3.Distance(s.transform.position, into.transform.position) <= into.Radius
                        && s.CanEdit(Player.m_localPlayer)
                        && PrivateArea.CheckAccess(s.transform.position, 0f, false, false)
                        && s.Container.GetInventory().NrOfItems() > 0).ToList();

        /// <summary>
        /// Adds the pull button, but only when some nest in range has
        /// something to pull.
        /// </summary>
        private void AddPullButton(List<KeyValuePair<string, Action<GameObject>>> bottom, SorterStation station)
        {
            var n = PullSources(station).Count;
            if (n == 0) return;
            bottom.Add(new KeyValuePair<string, Action<GameObject>>("Pull from nests", go =>
            {
                go.GetComponentInChildren<Text>().fontSize = 14;
                Tip(go, $"Choose from the {(n == 1 ? "nest" : $"{n} nests")} within this nest's range "
                        + "what to move into this one.");
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    var into = _station;
                    if (!into) return;
                    Close();
                    _pullPicked = null; // fresh nests, fresh pick
                    Open(into, logOnly: true, pullOnly: true);
                });
            }));
        }

        /// <summary>
        /// One tick box per nest in range, with what is in it, and one
        /// button that moves the ticked ones into this nest.
        /// </summary>
        private void BuildPull(float x, float y, float width)
        {
            var gui = GUIManager.Instance;
            var into = _station;
            var all = PullSources(into).OrderBy(s => Vector3.Distance(s.transform.position, into.transform.position)).Take(PullRows).ToList();
            // The first build ticks every listed nest; later builds keep the ticks made.
            _pullPicked ??= new HashSet<SorterStation>(all);
            LabelText(all.Count == 0 ? "No other nest in range holds anything." : "Tick the nests to empty into this one.",
                new Vector2(x + width / 2f, y - 14f), width, 26f, gui.AveriaSerif, 14, gui.ValheimBeige, TextAnchor.MiddleCenter);
            y -= RangeRowHeight;

            foreach (var nest in all)
            {
                var inventory = nest.Container.GetInventory();
                var tops = inventory.GetAllItems()
                    .GroupBy(i => i.m_shared.m_name).Select(g => new { N = g.Key, C = g.Sum(i => i.m_stack) })
                    .OrderByDescending(g => g.C).Take(4).Select(g => $"{g.C} {Localization.instance.Localize(g.N)}");
                var tickGo = gui.CreateButton(_pullPicked.Contains(nest) ? "X" : "", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(x + Pad, y - 20f), 32f, 30f);
                var tickText = tickGo.GetComponentInChildren<Text>();
                tickGo.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // Remove fails only when the nest was not ticked, so the tick is added; each
                    // click flips it.
                    if (!_pullPicked.Remove(nest)) _pullPicked.Add(nest);
                    tickText.text = _pullPicked.Contains(nest) ? "X" : "";
                });
                Tip(tickGo, $"Take everything from {nest.WorkerName}'s nest, or leave it.");
                LabelText($"<color=orange>{nest.WorkerName}</color>  <size=13><color=#8c8070>{SorterStation.ModeName(nest.CurrentMode)} · {inventory.NrOfItems()} items · {Vector3.Distance(nest.transform.position, into.transform.position):0} m</color></size>",
                    new Vector2(x + 50f + (width - 60f) / 2f, y - 13f), width - 60f, 24f, gui.AveriaSerifBold, 15, gui.ValheimBeige, TextAnchor.MiddleLeft);
                LabelText(string.Join(", ", tops.ToArray()), new Vector2(x + 50f + (width - 60f) / 2f, y - 33f), width - 60f, 18f,
                    gui.AveriaSerif, 12, new Color(0.75f, 0.7f, 0.6f), TextAnchor.MiddleLeft);
                y -= LogRowHeight;
            }

            // Rows not used are skipped so the Pull button stays in one place.
            y -= (PullRows - all.Count) * LogRowHeight + 6f;
            var pull = gui.CreateButton("Pull", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + width - 60f, y - 16f), 110f, 28f);
            pull.GetComponent<Button>().onClick.AddListener(() =>
            {
                var nest = _station;
                // Ticked nests destroyed since are left out; with none left the click does
                // nothing.
                var picked = _pullPicked.Where(p => p).ToList();
                if (!nest || picked.Count == 0) return;
                Close();
                StartCoroutine(Pull(nest, picked));
            });
            Tip(pull, "Move everything in the ticked nests into this one.");
        }

        /// <summary>
        /// The take, nest by nest like a gather: each nest asked of its
        /// owner, what will not fit stays, and a nest taken at that
        /// moment is counted and skipped rather than stopping the run.
        /// </summary>
        private IEnumerator Pull(SorterStation into, List<SorterStation> picked)
        {
            var player = Player.m_localPlayer;
            var moved = 0;
            var nests = 0;
            var busy = 0;
            var full = false;
            foreach (var from in picked.Where(p => p && p.Container))
            {
                var deadline = Time.time + PullWait;
                var intoAccess = ContainerAccess.State.Pending;
                var fromAccess = ContainerAccess.State.Pending;
                while (Time.time < deadline)
                {
                    if (!into || !from) yield break;
                    intoAccess = ContainerAccess.Request(into.Container);
                    fromAccess = ContainerAccess.Request(from.Container);
                    if (intoAccess != ContainerAccess.State.Pending && fromAccess != ContainerAccess.State.Pending)
                        break;
                    yield return new WaitForSeconds(0.1f);
                }

                if (intoAccess != ContainerAccess.State.Granted || fromAccess != ContainerAccess.State.Granted)
                {
                    busy++;
                    continue;
                }

                var src = from.Container.GetInventory();
                var dst = into.Container.GetInventory();
                var before = moved;
                foreach (var it in src.GetAllItems().ToList())
                    moved += ContainerAccess.Move(src, dst, it, into.transform.position, int.MaxValue);

                // Items left in a source mean this nest ran out of room.
                if (src.NrOfItems() > 0) full = true;
                // A nest counts as pulled from when at least one item moved out of it.
                if (moved > before) nests++;
            }

            // When nothing moved, being busy explains it before a full nest, and either before
            // nothing to pull. Otherwise the count comes with notes on room and skipped nests:
            // moving 1 item from 1 nest reads "Pulled 1 item from 1 nest".
            var reply = moved == 0
                ? busy > 0 ? "The other nests are in use; try again in a moment"
                : full ? "No room in this nest" : "Nothing to pull"
                : $"Pulled {moved} item{(moved == 1 ? "" : "s")} from {nests} nest{(nests == 1 ? "" : "s")}"
                  + (full ? "; this nest is full, some were left" : "")
                  + (busy > 0 ? $"; {busy} in use, skipped" : "");
            player?.Message(MessageHud.MessageType.Center, reply);
            Plugin.Log.LogInfo($"Pull from nests into {into.WorkerName}: {reply}");
        }

        /// <summary>
        /// The nest's range in metres, stepped by 5 with - and +.
        /// </summary>
        private void RangeRow(float width, float y)
        {
            var gui = GUIManager.Instance;
            var label = gui.CreateText("", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(width / 2f - 60f, y),
                gui.AveriaSerif, 17, gui.ValheimBeige, true, Color.black, 2f * 70f, 28f, false);
            _rangeText = label.GetComponent<Text>();
            _rangeText.alignment = TextAnchor.MiddleRight;

            // 40 is the offset of the minus button from the centre.
            var less = gui.CreateButton("-", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(width / 2f + 40f, y), ArrowWidth, 28f);
            less.GetComponent<Button>().onClick.AddListener(() => StepRange(-1));
            Tip(less, "Shrink the nest's range by 5 m (smallest 10 m). Shift-click: five steps.");
            var more = gui.CreateButton("+", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(width / 2f + 82f, y), ArrowWidth, 28f);
            more.GetComponent<Button>().onClick.AddListener(() => StepRange(1));
            Tip(more, "Grow the nest's range by 5 m (largest 100 m). Shift-click: five steps.");

            ShowRange(_station.Radius);
        }

        /// <summary>
        /// Steps from the shown radius, five with Shift, kept between the nest's least and most;
        /// the ground circle follows straight away.
        /// </summary>
        private void StepRange(int dir)
        {
            if (!_station) return;
            var r = Mathf.Clamp(_shownRadius + dir * StepTimes * SorterStation.RadiusStep, SorterStation.MinRadius, SorterStation.MaxRadius);
            _station.RequestSetRadius(r);
            ShowRange(r);
            _station.RefreshRangeCircle(r); // the circle moves with the number
        }

        /// <summary>
        /// Shift-click steps five times.
        /// </summary>
        private static int StepTimes
        {
            get
            {
                var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                return shift ? 5 : 1;
            }
        }

        /// <summary>
        /// The nest's on/off switches, spread evenly over one row.
        /// </summary>
        private void SwitchesRow(float width, float oy)
        {
            var gui = GUIManager.Instance;
            if (_ordersOnly) return;
            var models = GreydwarfSorter.Worker.WorkerRegistration.Models;
            var follow = _mode == SorterStation.Mode.Follow;
            var ai = _mode != SorterStation.Mode.None && !follow;
            var stacking = !follow;
            var look = models.Count > 1;
            var sharing = _station.IsBuilder(Player.m_localPlayer) && ZNet.instance && !ZNet.IsSinglePlayer;
            var n = (stacking ? 1 : 0) + (ai ? 1 : 0) + (look ? 1 : 0) + (sharing ? 1 : 0);
            if (n == 0) return;
            // Each switch gets its share of the row, at most 220: three in 560 are (520 − 20) / 3
            // ≈ 166.7 wide.
            var slot = Mathf.Min(220f, (width - 40f - (n - 1) * ButtonGap) / n);
            var row = width / 2f - (n * slot + (n - 1) * ButtonGap) / 2f + slot / 2f;

            // Hands out x positions from left to right, one per call, in the order asked.
            Func<float> next = () =>
            {
                var at = row;
                row += slot + ButtonGap;
                return at;
            };

            // Left to right: idle tidy, strict stacking, look, only me.
            var aiX = ai ? next() : 0f;
            var stackingX = stacking ? next() : 0f;
            var lookX = look ? next() : 0f;
            var sharingX = sharing ? next() : 0f;

            if (sharing)
            {
                var button = gui.CreateButton("", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(sharingX, oy), slot, 28f);
                var t = button.GetComponentInChildren<Text>();
                Tip(button, "On: only you, who built this nest, can open its K window. Others still see what he is doing.");
                t.fontSize = 14;
                FitSwitch(t);
                t.text = "Only me: " + (_station.LockedToBuilder ? "on" : "off");
                button.GetComponent<Button>().onClick.AddListener(() =>
                {
                    if (!_station) return;
                    var locked = !_station.LockedToBuilder;
                    _station.RequestSetLocked(locked);
                    t.text = "Only me: " + (locked ? "on" : "off");
                });
            }

            if (stacking)
            {
                var button = gui.CreateButton("", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(stackingX, oy), slot, 28f);
                var t = button.GetComponentInChildren<Text>();
                Tip(button, "On: he only puts an item in a chest that already holds it, or an empty chest of its label. Never mixes.");
                t.fontSize = 14;
                FitSwitch(t);
                t.text = "Strict stacking: " + (_station.StrictStacking ? "on" : "off");
                // The normal colour is kept so a click can take the red of holding back off again.
                var normal = t.color;
                // While it is keeping things back, the switch says so.
                if (_station.StrictBlocking)
                {
                    t.text = "Strict: holding back";
                    t.color = new Color(1f, 0.5f, 0.5f);
                    Tip(button, "Strict stacking is keeping things in the nest: no chest of their label already holds them or is empty. Hover the chest to see why. Click to turn it off.");
                }

                button.GetComponent<Button>().onClick.AddListener(() =>
                {
                    if (!_station) return;
                    var strict = !_station.StrictStacking;
                    _station.RequestSetStrict(strict);
                    t.text = "Strict stacking: " + (strict ? "on" : "off");
                    t.color = normal;
                });
            }

            if (ai)
            {
                var button = gui.CreateButton("", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(aiX, oy), slot, 28f);
                var t = button.GetComponentInChildren<Text>();
                Tip(button, "On: when his job has nothing to do, he tidies up loose items, sorts the nest and re-sorts chests.");
                t.fontSize = 14;
                FitSwitch(t);
                t.text = "Idle tidy: " + (_station.IdleSorting ? "on" : "off");
                button.GetComponent<Button>().onClick.AddListener(() =>
                {
                    if (!_station) return;
                    var idle = !_station.IdleSorting;
                    _station.RequestSetIdleSorting(idle);
                    t.text = "Idle tidy: " + (idle ? "on" : "off");
                });
            }

            if (look)
            {
                var button = gui.CreateButton("", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(lookX, oy), slot, 28f);
                var t = button.GetComponentInChildren<Text>();
                Tip(button, "Change how he looks. He's swapped at once, keeps his name and picks up what he carried.");
                t.fontSize = 14;
                FitSwitch(t);
                t.text = "Look: " + GreydwarfSorter.Worker.WorkerRegistration.Label(_station.Model);
                button.GetComponent<Button>().onClick.AddListener(() =>
                {
                    if (!_station) return;
                    // A model not in the list is found at -1, so the next click picks the first
                    // model.
                    var current = models.FindIndex(m => m.Id == _station.Model);
                    var chosen = models[(current + 1) % models.Count];
                    _station.RequestSetModel(chosen.Id);
                    t.text = "Look: " + chosen.Label;
                });
            }
        }

        /// <summary>
        /// Switch labels share a row, so a long one shrinks to fit
        /// rather than being cut off.
        /// </summary>
        private static void FitSwitch(Text t)
        {
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = 9;
            t.resizeTextMaxSize = 14;
        }

        private void ShowRange(float r)
        {
            _shownRadius = r;
            if (_rangeText)
                _rangeText.text = $"Range: {r:0} m";
        }

        /// <summary>
        /// Where to send him and what for. Until a boss is beaten the
        /// biome is greyed and its tip says which one opens it.
        /// </summary>
        private void BuildScavenge(float x, float y, float width)
        {
            var gui = GUIManager.Instance;
            _biomeTexts.Clear();
            _focusTexts.Clear();
            // A biome not open yet falls back to the first.
            if (!Scavenging.Open(_scavengeBiome)) _scavengeBiome = 0;

            Label("Where to?", new Vector2(x + width / 2f, y - 14f), width, 26f, gui.AveriaSerifBold, 18, gui.ValheimOrange, TextAnchor.MiddleCenter);
            y -= ForageRowHeight;

            const int biomesPerRow = 4;
            var biomesCount = Scavenging.Biomes.Length;
            // Four biomes share the width with 8 pixels between: 680 wide gives (680 − 24) / 4 =
            // 164 each.
            var biomeWidth = (width - (biomesPerRow - 1) * 8f) / biomesPerRow;

            for (var i = 0; i < biomesCount; i++)
            {
                var biome = i;
                var open = Scavenging.Open(i);
                var bx = x + i % biomesPerRow * (biomeWidth + 8f) + biomeWidth / 2f;
                var by = y - i / biomesPerRow * ScavengeRow - ScavengeRow / 2f;
                var btn = gui.CreateButton(Scavenging.Biomes[i].Name, _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(bx, by), biomeWidth, 28f);
                var t = btn.GetComponentInChildren<Text>();
                t.fontSize = 15;
                // Biomes not yet open cannot be clicked and get no handler; their tip names the
                // boss that opens them.
                btn.GetComponent<Button>().interactable = open;
                if (open) btn.GetComponent<Button>().onClick.AddListener(() => { _scavengeBiome = biome; RefreshScavenge(); });
                Tip(btn, open ? $"Scavenge the {Scavenging.Biomes[i].Name}: {Scavenging.Minutes(i):0} minutes."
                    : Scavenging.Biomes[i].NeedsBoss.StartsWith("the first") ? $"Opens after {Scavenging.Biomes[i].NeedsBoss}." : $"Opens once {Scavenging.Biomes[i].NeedsBoss} is beaten.");
                _biomeTexts.Add(new KeyValuePair<int, Text>(i, t));
            }

            y -= 76f;

            Label("Looking for", new Vector2(x + width / 2f, y - 12f), width, 24f, gui.AveriaSerifBold, 16, gui.ValheimOrange, TextAnchor.MiddleCenter);
            y -= HeaderHeight;

            var focusesCount = Scavenging.FocusNames.Length;
            var focusWidth = (width - (focusesCount - 1) * 8f) / focusesCount;
            for (var i = 0; i < focusesCount; i++)
            {
                var focus = i;
                var btn = gui.CreateButton(Scavenging.FocusNames[i], _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(x + i * (focusWidth + 8f) + focusWidth / 2f, y - 17f), focusWidth, 28f);
                var t = btn.GetComponentInChildren<Text>();
                t.fontSize = 14;
                btn.GetComponent<Button>().onClick.AddListener(() => { _scavengeFocus = (Scavenging.Focus)focus; RefreshScavenge(); });
                Tip(btn, focus == 0 ? "A bit of everything the biome has." : $"Mostly {Scavenging.FocusNames[i].ToLowerInvariant()}, a little of the rest.");
                _focusTexts.Add(new KeyValuePair<int, Text>(i, t));
            }

            y -= 42f;
            _scavengeNote = LabelText("", new Vector2(x + (width - 130f) / 2f, y - 18f), width - 140f, 34f, gui.AveriaSerif, 15, gui.ValheimBeige, TextAnchor.MiddleLeft);

            var go = gui.CreateButton("Send", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x + width - 60f, y - 18f), 120f, 32f);
            go.GetComponent<Button>().onClick.AddListener(SendScavenging);
            Tip(go, "He puts down what he's carrying and goes. The haul lands in the nest, and he sorts it when he's back.");

            RefreshScavenge();
        }

        /// <summary>
        /// Recolours the biome and focus choices: closed biomes darkest, the current one in bold
        /// yellow, the rest dimmed. The note shows the nest's quest state while one runs, otherwise
        /// the trip chosen and its length.
        /// </summary>
        private void RefreshScavenge()
        {
            var gui = GUIManager.Instance;
            var dim = new Color(0.55f, 0.5f, 0.42f);
            foreach (var row in _biomeTexts)
            {
                if (!row.Value) continue;
                var current = row.Key == _scavengeBiome;
                var open = Scavenging.Open(row.Key);
                row.Value.color = !open ? new Color(0.4f, 0.37f, 0.33f) : current ? gui.ValheimYellow : dim;
                row.Value.fontStyle = current ? FontStyle.Bold : FontStyle.Normal;
            }

            foreach (var row in _focusTexts)
            {
                if (!row.Value) continue;
                var current = row.Key == (int)_scavengeFocus;
                row.Value.color = current ? gui.ValheimYellow : dim;
                row.Value.fontStyle = current ? FontStyle.Bold : FontStyle.Normal;
            }

            if (_scavengeNote)
                _scavengeNote.text = _station && _station.OnQuest
                    ? _station.QuestStatus + "."
                    : $"The {Scavenging.Biomes[_scavengeBiome].Name}, {Scavenging.FocusNames[(int)_scavengeFocus].ToLowerInvariant()}: back in {Scavenging.Minutes(_scavengeBiome):0} minutes.";
        }

        /// <summary>
        /// A nest already on a quest, or one that reports a reason in the blocking text, only shows
        /// that message; otherwise the trip is asked for and the window closes.
        /// </summary>
        private void SendScavenging()
        {
            if (!_station) return;
            if (_station.OnQuest)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, _station.QuestStatus);
                return;
            }

            var elsewhere = _station.RunsElsewhereOld(false);
            if (elsewhere.Length > 0)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, elsewhere);
                return;
            }

            _station.RequestScavenge(_scavengeBiome, _scavengeFocus);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                $"{_station.WorkerName} is off to scavenge the {Scavenging.Biomes[_scavengeBiome].Name}, back in {Scavenging.Minutes(_scavengeBiome):0} minutes");
            Close();
        }

        /// <summary>
        /// Which tree seeds the chests hold, and in red when none are
        /// left over the reserve he keeps.
        /// </summary>
        private void BuildSeeds(float x, float y, float width)
        {
            var gui = GUIManager.Instance;
            var reserve = _station.Number(SorterStation.Num.TreeSeedReserve);
            var stock = TreeIndex.Saplings.Select(s => s.Resource).Distinct()
                .Select(r => new { Item = r, Have = _station.StockOf(r) }).OrderByDescending(s => s.Have).ToList();
            var any = TreeIndex.Saplings.Any(s => _station.StockOf(s.Resource) - reserve >= s.Amount);
            var rest = stock.Where(s => s.Have > 0).Take(4)
                .Select(s => $"{OrderBook.DisplayName(s.Item)} {s.Have}").ToArray();
            var kinds = rest.Length > 0 ? string.Join(" · ", rest) : "no tree seeds in your chests";
            var text = any
                ? "Seeds in your chests: " + kinds
                : $"<color=#ff8080>No seeds to plant</color> (he keeps {reserve} of each): {kinds}";
            LabelText(text, new Vector2(x + width / 2f, y - 13f), width, SeedsHeight, gui.AveriaSerif, 14, gui.ValheimBeige, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// A nest's colony alert wins over everything in the task views, but not in orders-only
        /// views, which then get their own line.
        /// </summary>
        private string DefaultHint
        {
            get
            {
                if (!_ordersOnly && _station && !string.IsNullOrEmpty(_station.VillageAlert))
                    return $"<color=#ff8080>{_station.VillageAlert}</color>";
                if (_pullOnly) return "Untick a nest to leave it as it is. Everything in the ticked ones moves here, as far as there is room.";
                if (_chestsOnly) return "Full labels in red: things of that label stay in the nest until there is room.";
                if (_logOnly) return "He checks every half minute while idle. The things he tends say more when you look at them: out of range, or couldn't get to.";
                if (_villageOnly) return "Every Peltedex whose nest is near you, nearest first.";
                if (_bringOnly) return "Fill up to five slots, then Into the nest: they are moved into this nest at once.";

                return "1 is done first, 4 last. Off: never. Same number: whichever is worth the walk.";
            }
        }

        /// <summary>
        /// Hovering a widget puts its text in the hint line in yellow; leaving puts back the
        /// default hint in beige. An existing trigger on the widget is reused.
        /// </summary>
        private void Tip(GameObject button, string text)
        {
            if (!button) return;
            var trigger = button.GetComponent<EventTrigger>() ?? button.AddComponent<EventTrigger>();
            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ =>
            {
                if (!_hintText) return;
                _hintText.text = text;
                _hintText.color = GUIManagerYellow;
            });
            var exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exit.callback.AddListener(_ =>
            {
                if (!_hintText) return;
                _hintText.text = DefaultHint;
                _hintText.color = GUIManager.Instance.ValheimBeige;
            });
            trigger.triggers.Add(enter);
            trigger.triggers.Add(exit);
        }

        private static Color GUIManagerYellow => GUIManager.Instance.ValheimYellow;

        /// <summary>
        /// The trench ring: its distance, its posts, trench or wall, and
        /// the flatten box below it.
        /// </summary>
        private void BuildTrench(float x, float y, float width)
        {
            var gui = GUIManager.Instance;
            var cx = x + width / 2f;
            var cy = y - 17f;
            var label = gui.CreateText("", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(cx - 80f, cy),
                gui.AveriaSerif, 17, gui.ValheimBeige, true, Color.black, 260f, 28f, false);
            _trenchText = label.GetComponent<Text>();
            _trenchText.alignment = TextAnchor.MiddleRight;

            var nearer = gui.CreateButton("-", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(cx + 80f, cy), ArrowWidth, 28f);
            nearer.GetComponent<Button>().onClick.AddListener(() => StepTrench(-1));
            Tip(nearer, $"Bring the trench {SorterStation.TrenchStep:0} m nearer the buildings (nearest {SorterStation.MinTrenchDistance:0} m). Shift-click: five steps.");
            var further = gui.CreateButton("+", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(cx + 122f, cy), ArrowWidth, 28f);
            further.GetComponent<Button>().onClick.AddListener(() => StepTrench(1));
            Tip(further, $"Move the trench {SorterStation.TrenchStep:0} m further out (furthest {SorterStation.MaxTrenchDistance:0} m). Shift-click: five steps.");

            var show = gui.CreateButton(_station.TrenchShown ? "Hide trench" : "Show trench", _panel.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(cx + 200f, cy), 110f, 28f);
            var showText = _trenchShowText = show.GetComponentInChildren<Text>();
            showText.fontSize = 14;
            Tip(show, "Show where the trench goes: orange posts along the ring (only you see them).");
            show.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (!_station) return;
                _station.ToggleTrench();
                showText.text = _station.TrenchShown ? "Hide trench" : "Show trench";
            });

            var kind = gui.CreateButton(_station.TrenchWall ? "Earth wall" : "Trench", _panel.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + 60f, cy - 28f), 110f, 24f);
            var kindText = kind.GetComponentInChildren<Text>();
            kindText.fontSize = 14;
            Tip(kind, "Trench: dug 4 m down. Earth wall: raised 4 m up with the hoe, free.");
            kind.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (!_station) return;
                var wall = !_station.TrenchWall;
                _station.RequestSetTrenchWall(wall);
                kindText.text = wall ? "Earth wall" : "Trench";
            });

            var status = _station.TrenchProgressText;
            gui.CreateText(status.Length > 0 ? status : "Not planned yet", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(cx + 60f, cy - 28f), gui.AveriaSerif, 15, gui.ValheimOrange, true, Color.black, width - 140f, 24f, false).GetComponent<Text>().alignment = TextAnchor.MiddleCenter;

            ShowTrench(_station.TrenchDistance);
            BuildFlatten(x, y - TrenchHeight, width);
        }

        /// <summary>
        /// Steps from the nest's current distance, five with Shift, between its nearest and
        /// furthest; the posts follow straight away.
        /// </summary>
        private void StepTrench(int dir)
        {
            if (!_station) return;
            var d = Mathf.Clamp(_station.TrenchDistance + dir * StepTimes * SorterStation.TrenchStep, SorterStation.MinTrenchDistance, SorterStation.MaxTrenchDistance);
            _station.RequestSetTrenchDistance(d);
            _station.RefreshTrenchPosts(d); // the posts follow the number
            ShowTrench(d);
        }

        private void ShowTrench(float d)
        {
            if (_trenchText)
                _trenchText.text = $"Ring from buildings: {d:0} m";
        }

        // ---- The village ----

        private static int VillageCount => SorterStation.All.Count(s => s);
        /// <summary>
        /// A title row, one row per nest up to eight and at least one, and a page row when there
        /// are more: twenty nests take 32 + 8 × 74 + 4 + 34 = 662.
        /// </summary>
        private static float VillageHeight =>
            ForageRowHeight + Mathf.Max(1, Mathf.Min(VillageRows, VillageCount)) * VillageRowHeight
            + 4f + (VillagePaged ? RangeRowHeight : 0f);

        private static bool VillagePaged => VillageCount > VillageRows;

        /// <summary>This page of nests, nearest first.</summary>
        private List<SorterStation> VillageNests()
        {
            var from = Player.m_localPlayer
                ? Player.m_localPlayer.transform.position
                : _station ? _station.transform.position : Vector3.zero;
            var nests = SorterStation.All.Where(s => s)
                .OrderBy(s => Vector3.Distance(s.transform.position, from)).ToList();
            var pages = Mathf.Max(1, Mathf.CeilToInt(nests.Count / (float)VillageRows));
            _villagePage = Mathf.Clamp(_villagePage, 0, pages - 1);
            return nests.Skip(_villagePage * VillageRows).Take(VillageRows).ToList();
        }

        private void BuildVillage(float x, float y, float width)
        {
            var gui = GUIManager.Instance;
            _villageRows.Clear();
            var nests = VillageNests();
            var count = VillageCount;
            // The count covers every loaded nest, while the rows show only this page.
            Label(count == 1 ? "1 Peltedex near you" : $"{count} Kvists near you",
                new Vector2(x + width / 2f, y - 14f), width, 26f, gui.AveriaSerifBold, 18, gui.ValheimOrange, TextAnchor.MiddleCenter);
            y -= ForageRowHeight;

            if (VillagePaged)
            {
                var pages = Mathf.CeilToInt(count / (float)VillageRows);
                var earlier = gui.CreateButton("< Nearer", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(x + 70f, y - 15f), 120f, 28f);
                earlier.GetComponent<Button>().onClick.AddListener(() => VillageTurn(-1));
                Tip(earlier, "The page before: Kvists nearer you.");
                var later = gui.CreateButton("Farther >", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(x + width - 70f, y - 15f), 120f, 28f);
                later.GetComponent<Button>().onClick.AddListener(() => VillageTurn(1));
                Tip(later, "The next page: Kvists farther off.");
                Label($"Page {_villagePage + 1} of {pages}", new Vector2(x + width / 2f, y - 15f),
                    200f, 28f, gui.AveriaSerif, 14, gui.ValheimBeige, TextAnchor.MiddleCenter);
                y -= RangeRowHeight;
            }

            foreach (var nest in nests)
            {
                var textWidth = width - 330f;
                var name = LabelText("", new Vector2(x + Gap + textWidth / 2f, y - 13f), textWidth, 24f, gui.AveriaSerifBold, 17, gui.ValheimBeige, TextAnchor.MiddleLeft);
                var work = LabelText("", new Vector2(x + Gap + textWidth / 2f, y - 36f), textWidth, 22f, gui.AveriaSerif, 14, gui.ValheimBeige, TextAnchor.MiddleLeft);
                var trouble = LabelText("", new Vector2(x + Gap + textWidth / 2f, y - 57f), textWidth, 22f, gui.AveriaSerif, 14, new Color(1f, 0.5f, 0.5f), TextAnchor.MiddleLeft);

                var rename = gui.CreateButton("Rename", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + width - 260f, y - 24f), 90f, 28f);
                rename.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // Rename and Tasks refuse nests locked to someone else before closing the
                    // window.
                    if (nest && !nest.CanEdit(Player.m_localPlayer))
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "This nest is locked to whoever built it");
                        return;
                    }
                    Close();
                    if (nest && TextInput.instance)
                        TextInput.instance.RequestText(new GreydwarfSorter.Worker.PeltedexPet.NameInput(nest), "$hud_rename", SorterStation.MaxNameLength);
                });
                Tip(rename, $"Give {nest.WorkerName} a new name.");
                var go = gui.CreateButton("Tasks", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + width - 160f, y - 24f), 90f, 28f);
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    if (nest && !nest.CanEdit(Player.m_localPlayer))
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "This nest is locked to whoever built it");
                        return;
                    }
                    Close();
                    if (nest) Open(nest);
                });
                Tip(go, $"Open {nest.WorkerName}'s K window.");

                var home = gui.CreateButton("Call home", _panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + width - 55f, y - 24f), 100f, 28f);
                var homeText = home.GetComponentInChildren<Text>();
                homeText.fontSize = 14;
                home.GetComponent<Button>().onClick.AddListener(() =>
                {
                    var sent = nest && nest.RequestCallHome();
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        sent ? $"{nest.WorkerName} is coming home" : "He isn't around right now");
                });
                Tip(home, $"Bring {nest.WorkerName} back to his nest at once.");

                _villageRows.Add(new KeyValuePair<SorterStation, Text[]>(nest, new[] { name, work, trouble }));
                y -= VillageRowHeight;
            }

            if (nests.Count == 0)
                Label("No nests loaded near you.", new Vector2(x + width / 2f, y - 20f), width, 26f, gui.AveriaSerif, 16, gui.ValheimBeige, TextAnchor.MiddleCenter);

            RefreshVillage();
        }

        /// <summary>
        /// Refreshes the colony rows while the window stands open: workers
        /// move, and what they are doing changes.
        /// </summary>
        private void RefreshVillage()
        {
            var player = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
            foreach (var row in _villageRows)
            {
                var nest = row.Key;
                if (!nest || !row.Value[0]) continue;
                var metres = Mathf.RoundToInt(Vector3.Distance(nest.transform.position, player));
                row.Value[0].text = $"{nest.WorkerName}  <color=orange><size=14>{SorterStation.ModeName(nest.CurrentMode)}</size></color>  "
                                    + $"<size=12><color=#8c8070>{metres} m away</color></size>";
                var work = nest.VillageStatus;
                var away = nest.RunsElsewhereOld(true);
                var trouble = away.Length > 0 ? away : nest.VillageAlert;
                if (nest.CurrentMode == SorterStation.Mode.Trenching && nest.TrenchProgressText.Length > 0)
                    work += " · " + nest.TrenchProgressText;
                row.Value[1].text = work;
                row.Value[2].text = trouble;
            }

            _nextVillageRefresh = Time.time + 2f;
        }

        /// <summary>
        /// Turning the page rebuilds the colony view; VillageNests clamps the page.
        /// </summary>
        private void VillageTurn(int step)
        {
            var nest = _station;
            _villagePage += step;
            Close();
            if (nest) Open(nest, villageOnly: true);
        }

        private void UpdateVillage()
        {
            if (_villageRows.Count > 0 && Time.time >= _nextVillageRefresh) RefreshVillage();
        }
    }
}
