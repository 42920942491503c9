/*
 * Drives the nest's task window through its buttons, fields and sub-views as a player would, and
 * checks each click against the nest's stored settings. The constructor boots a world and builds a
 * Sorting nest near the player start. Open sets the mode, presses K on the nest and checks the
 * title. The World partial at the end reads the open window: Window is the last live child of
 * Jotunn's CustomGUIFront and Parts are its active children in order. Click, ClickIn, Field and
 * FieldShowing find controls by label, row text or placeholder, and Click steps one frame after
 * each invoke.
 */
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Pieces;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Mode = GreydwarfSorter.Pieces.SorterStation.Mode;

namespace GreydwarfSorter.Tests;

public class TaskWindowTests : System.IDisposable
{
    /// <summary>
    /// A new nest is built for every test, because xUnit constructs this class once per test.
    /// </summary>
    private readonly SorterStation _nest;

    public TaskWindowTests()
    {
        World.Boot();
        _nest = World.Nest(Mode.Sorting, Near);
    }

    public void Dispose() => World.Clear();

    private static readonly Vector3 Near = GameWorld.PlayerStart + new Vector3(4, 0, 4);

    private void Open(Mode mode)
    {
        _nest.RequestSetMode(mode);
        World.Press(_nest.gameObject, KeyCode.K);
        // The title is the worker's default name, Peltedex, followed by the mode name from
        // SorterStation.ModeName.
        Assert.Equal($"Peltedex's tasks · {SorterStation.ModeName(mode)}", World.Title);
    }

    [Fact]
    public void KOpensTheWindowWhoseModeGridAndArrowsSwitchTheNestsMode()
    {
        Open(Mode.Sorting);
        // While the window is open, Jotunn's GUIManager reports input as blocked. After Close it
        // must report unblocked again.
        Assert.True(GUIManager.InputBlocked);
        World.Click("Smelting");
        Assert.Equal(Mode.Smelting, _nest.CurrentMode);
        Assert.Equal("Peltedex's tasks · Smelting", World.Title);
        // From Smelting, one ">" gives Upkeep and two "<" go back to Sorting. So the arrows step
        // through Sorting, Smelting and Upkeep in that order.
        World.Click(">");
        Assert.Equal(Mode.Upkeep, _nest.CurrentMode);
        World.Click("<");
        World.Click("<");
        Assert.Equal(Mode.Sorting, _nest.CurrentMode);

        // Custom starts from the tasks of the mode it was chosen from, and lists every task but Heal.
        World.Click("Smelting");
        World.Click("Custom");
        Assert.Equal(Mode.Custom, _nest.CurrentMode);
        // Custom copied Smelting's tasks: Kilns keeps its 2, and SortNest, which is not a Smelting
        // task, stays 0.
        Assert.Equal(2, _nest.Priority(Mode.Custom, WorkTask.Kilns));
        Assert.Equal(0, _nest.Priority(Mode.Custom, WorkTask.SortNest));
        var labels = World.Labels();
        Assert.All(WorkTasks.All.Where(t => t.Task != WorkTask.Heal), t => Assert.Contains(t.Name, labels));
        Assert.DoesNotContain("Heal", labels);

        // Follow records who chose it.
        World.Click("Follow");
        // FollowPlayer holds the clicking player's ID from GetPlayerID.
        Assert.Equal(World.Player.GetPlayerID(), _nest.FollowPlayer);
        World.Click("Close");
        Assert.False(World.Window);
        Assert.False(GUIManager.InputBlocked);
    }

    [Fact]
    public void PriorityButtonsSetTheTasksOfTheModeShown()
    {
        Open(Mode.Smelting);
        // ClickIn presses the first "4" button after the Kilns row text. OreAndScrap, in another
        // row, keeps its 2.
        World.ClickIn("Kilns", "4");
        Assert.Equal(4, _nest.Priority(Mode.Smelting, WorkTask.Kilns));
        Assert.Equal(2, _nest.Priority(Mode.Smelting, WorkTask.OreAndScrap));
        World.ClickIn("Ore and scrap", "Off");
        Assert.Equal(0, _nest.Priority(Mode.Smelting, WorkTask.OreAndScrap));
        // All off asks first; All 1 does not.
        World.Click("All 1");
        Assert.All(WorkTasks.ForMode(Mode.Smelting), t => Assert.Equal(1, _nest.Priority(Mode.Smelting, t.Task)));
        World.Click("All off");
        // The first All off click only asks "Sure?", so Kilns still has the 1 set by All 1. The
        // second click on Sure? sets every Smelting task to 0.
        Assert.Equal(1, _nest.Priority(Mode.Smelting, WorkTask.Kilns));
        World.Click("Sure?");
        Assert.All(WorkTasks.ForMode(Mode.Smelting), t => Assert.Equal(0, _nest.Priority(Mode.Smelting, t.Task)));

        // Heal is a switch: On stores a priority, Off none.
        World.Click("Follow");
        // Mode.Follow's window lists Heal, which Custom leaves out.
        World.ClickIn("Heal", "Off");
        Assert.Equal(0, _nest.Priority(Mode.Follow, WorkTask.Heal));
        World.ClickIn("Heal", "On");
        Assert.True(_nest.Priority(Mode.Follow, WorkTask.Heal) > 0);

        // Trench goes on only with a second click within 10 s; the first shows where it would go.
        World.Click("Landscaping");
        // The first click only shows the trench and prints the warning. After 10.5 s that click
        // has lapsed, so the next click is again a first one. The third click comes within 10 s of
        // the second and sets priority 1.
        World.ClickIn("Trench", "1");
        Assert.Equal(0, _nest.Priority(Mode.Trenching, WorkTask.Trench));
        Assert.True(_nest.TrenchShown);
        Assert.StartsWith("[Center] Check the trench first", MessageHud.instance.m_messages.Last());
        FrameLoop.Run(10.5f);
        World.ClickIn("Trench", "1");
        Assert.Equal(0, _nest.Priority(Mode.Trenching, WorkTask.Trench));
        World.ClickIn("Trench", "1");
        Assert.Equal(1, _nest.Priority(Mode.Trenching, WorkTask.Trench));
        // The other modes kept theirs.
        Assert.Equal(0, _nest.Priority(Mode.Smelting, WorkTask.Kilns));
    }

    [Fact]
    public void SwitchesAndRangeChangeTheNestsSettings()
    {
        Open(Mode.Smelting);
        // The starting state is read, not assumed, because the button label shows the current
        // state and the click flips it.
        bool idle = _nest.IdleSorting;
        World.Click("Idle tidy: " + (idle ? "on" : "off"));
        Assert.Equal(!idle, _nest.IdleSorting);
        World.Click("Strict stacking: off");
        Assert.True(_nest.StrictStacking);
        Assert.Contains("Strict stacking: on", World.Buttons());
        World.ClickIn("Range", "+");
        // One plain + moves the range from 50 to 55. With LeftShift held, two more clicks reach
        // 100, shown as "Range: 100 m". The later "-" from Farming takes it to 95.
        Assert.Equal(55f, _nest.Radius);
        // A frame is stepped after holding shift and before the shifted clicks.
        Input.Hold(KeyCode.LeftShift);
        FrameLoop.Step();
        World.ClickIn("Range", "+");
        World.ClickIn("Range", "+");
        Input.Release(KeyCode.LeftShift);
        Assert.Equal(100f, _nest.Radius);
        Assert.Contains("Range: 100 m", World.Labels());

        // The look is his body: he is swapped for one of the next kind at once.
        var old = World.Worker(_nest);
        // The Look button shows the current body. Clicking it sets Model to gs_worker_shaman, and
        // within 3 s the old worker is destroyed and a new one of that prefab stands in its place.
        World.Click("Look: Greydwarf");
        Assert.Equal("gs_worker_shaman", _nest.Model);
        World.Until(() => World.Worker(_nest) && !old, 3f, "no new body");
        Assert.Equal("gs_worker_shaman", Utils.GetPrefabName(World.Worker(_nest).gameObject));

        // Strict stacking and Range are changed again from the Farming view. Both were set under
        // Smelting, so the assertions show these settings belong to the nest, not to a mode.
        World.Click("Farming");
        World.Click("Strict stacking: on");
        Assert.False(_nest.StrictStacking);
        World.ClickIn("Range", "-");
        Assert.Equal(95f, _nest.Radius);
        World.Click("Close");

        // Only me is offered to the builder in a game with others, and locks the others out.
        ZNet.IsSinglePlayer = false;
        try
        {
            World.Press(_nest.gameObject, KeyCode.K);
            World.Click("Only me: off");
            Assert.True(_nest.LockedToBuilder);
            World.Click("Close");
            // Once another player's ID (2002) is the creator, K opens no window and the lock
            // message is shown.
            _nest.GetComponent<Piece>().SetCreator(2002);
            World.Press(_nest.gameObject, KeyCode.K);
            Assert.False(World.Window);
            Assert.Equal("[Center] This nest is locked to whoever built it", MessageHud.instance.m_messages.Last());
        }
        finally { ZNet.IsSinglePlayer = true; }
    }

    [Fact]
    public void LimitBoxesSetTheNestsStockLimitsNumbersAndButchering()
    {
        // The windmill and the tame boar are placed before the window opens, so the Farming and
        // Animals views have rows for them.
        World.Build("windmill", Near + new Vector3(6, 0, 0));
        World.Tames("Boar", 1, Near + new Vector3(-5, 0, 0));

        Open(Mode.Farming);
        World.Field("Mushroom").SubmitText("120");
        Assert.Equal(120, _nest.ForageLimit("Mushroom"));
        // Only a number is taken.
        World.Field("Raspberry").SubmitText("lots");
        Assert.Equal(500, _nest.ForageLimit("Raspberry"));
        // The first "+500" after the Foraging heading raises Mushroom from 120 to 620, while
        // Raspberry stays at 500.
        World.ClickIn("Foraging: keep up to", "+500");
        Assert.Equal((620, 500), (_nest.ForageLimit("Mushroom"), _nest.ForageLimit("Raspberry")));
        World.ClickIn("Planting: until you have", "All 0");
        Assert.Equal(0, _nest.CropLimit("Carrot"));
        // The row's text starts "Barleyflour", but the limit is stored under the prefab name
        // BarleyFlour.
        World.Field("Barleyflour").SubmitText("40");
        Assert.Equal(40, _nest.MachineLimit("BarleyFlour"));
        World.ClickIn("Seed reserve", "+");
        // One + moves the seed reserve to 25, and later one "-" moves the mining range to 90.
        Assert.Equal(25, _nest.Number(SorterStation.Num.SeedReserve));

        World.Click("Mining");
        World.ClickIn("Mining range", "-");
        Assert.Equal(90, _nest.Number(SorterStation.Num.MineRadius));
        World.Field("Stone").SubmitText("50");
        Assert.Equal(50, _nest.MineLimit("Stone"));

        World.Click("Animals");
        World.ClickIn("Boar", "Leave");
        // The button shows the current choice, Leave. Clicking it adds Boar to ButcherKinds.
        Assert.Equal(new[] { "Boar" }, _nest.ButcherKinds);
        World.ClickIn("Breeders kept", "+");
        // The expected count is the configured ModConfig.Breeders value plus one step.
        Assert.Equal(ModConfig.Breeders.Value + 1, _nest.Number(SorterStation.Num.Breeders));
        // The other modes' limits stay as set.
        Assert.Equal(620, _nest.ForageLimit("Mushroom"));
    }

    [Fact]
    public void LandscapingControlsSetTheTrenchAndTheFlatten()
    {
        Open(Mode.Trenching);
        World.ClickIn("Ring from buildings", "+");
        // One plain + sets 26, and a shifted + adds 10 more, to 36.
        Assert.Equal(26f, _nest.TrenchDistance);
        Input.Hold(KeyCode.LeftShift);
        FrameLoop.Step();
        World.ClickIn("Ring from buildings", "+");
        Input.Release(KeyCode.LeftShift);
        Assert.Equal(36f, _nest.TrenchDistance);
        World.Click("Show trench");
        Assert.True(_nest.TrenchShown);
        // Clicking Trench switches to the wall form, and the button then reads "Earth wall".
        World.Click("Trench");
        Assert.True(_nest.TrenchWall);
        Assert.Contains("Earth wall", World.Buttons());

        World.ClickIn("Flatten round the nest", "-");
        Assert.Equal(8f, _nest.FlattenRadius);
        World.Click("Show circle");
        Assert.True(_nest.FlattenShown);
        // The Undo button carries the undo count, 0 here, so it only reports that there is nothing
        // to undo.
        World.Click("Undo last (0)");
        Assert.Equal("[Center] Nothing to undo", MessageHud.instance.m_messages.Last());
    }

    [Fact]
    public void WorkOrdersAreSearchedPickedAndPlacedInTheNestsSlots()
    {
        Open(Mode.Crafting);
        // Order types the search, picks Hoe from the results and types the amount. The keep button
        // shows the current choice, so it is clicked only when that differs from keep: a button
        // reading "Make once" is clicked to get Keep stocked. Then Order places it.
        void Order(string search, string amount, bool keep)
        {
            World.FieldShowing("Search").text = search;
            World.Click("Hoe");
            World.FieldShowing("How many").text = amount;
            if (keep != World.Buttons().Contains("Keep stocked")) World.Click(keep ? "Make once" : "Keep stocked");
            World.Click("Order");
        }
        Order("ho", "3", true);
        // Orders fill the first free slot: this one goes to slot 0 and the next to slot 1. Pick on
        // row "4." sends the next order to slot 3.
        Assert.Equal(("Hoe", 3, true), Slot(0));
        Assert.Equal("[Center] Work order 1: keep 3 Hoe", MessageHud.instance.m_messages.Last());
        // An order of none is an order of one.
        Order("hoe", "0", false);
        Assert.Equal(("Hoe", 1, false), Slot(1));
        World.ClickIn("4.", "Pick");
        Order("hoe", "12", false);
        Assert.Equal(("Hoe", 12, false), Slot(3));
        World.ClickIn("1.", "Clear");
        // Clear empties slot 1, which is index 0. Custom's order later lands there again.
        Assert.Null(_nest.Orders()[0]);

        // Custom reaches the same box through its Work orders button.
        World.Click("Custom");
        World.Click("Work orders");
        Assert.Equal("Peltedex's work orders", World.Title);
        Order("hoe", "5", false);
        Assert.Equal(("Hoe", 5, false), Slot(0));
    }

    /// <summary>
    /// Slot reads the slot's fields directly and must only be called on filled slots.
    /// </summary>
    private (string, int, bool) Slot(int i)
    {
        var order = _nest.Orders()[i];
        return (order.Prefab, order.Count, order.Standing);
    }

    [Fact]
    public void SubViewsShowTheColonyLogAndChestsAndGatherPullAndScavengeIntoTheNest()
    {
        // A wood chest with 20 Wood gives Gather something to take. A second nest holding 7 Stone
        // gives Pull something to pull.
        var chest = World.Labelled(Near + new Vector3(-4, 0, 0), "wood", ("Wood", 20));
        var other = World.Nest(Mode.Sorting, Near + new Vector3(0, 0, -8));
        World.Put(other.Container.GetInventory(), "Stone", 7);

        Open(Mode.Sorting);
        World.Click("Show range");
        Assert.True(_nest.RangeShown);
        World.Click("Pause");
        Assert.True(_nest.Paused);
        World.Click("Carry on");
        Assert.False(_nest.Paused);
        // Paused, he leaves what lands in the nest where it is.
        World.Click("Pause");

        World.Click("Colony");
        Assert.Equal("The colony", World.Title);
        // Both nests appear in the colony list, each with the default name and Sorting mode.
        Assert.Equal(2, World.Labels().Count(l => l.StartsWith("Peltedex  <color=orange><size=14>Sorting</size></color>")));
        World.Click("Tasks");
        World.Click("Log");
        Assert.Equal("Peltedex's log", World.Title);
        Assert.Contains("Nothing logged: as far as he knows, all is well.", World.Labels());
        World.Click("Tasks");
        World.Click("Chests");
        Assert.Equal("Peltedex's chests", World.Title);
        Assert.Contains("<color=orange>Wood</color>  <size=13><color=#8c8070>1 chest · 1/10 slots</color></size>", World.Labels());
        Assert.Contains("20 Wood", World.Labels());
        World.Click("Tasks");

        World.Click("Gather");
        Assert.Equal("Gather into Peltedex's nest", World.Title);
        World.FieldShowing("Search").text = "wood";
        World.Click("Wood");
        World.FieldShowing("How many").text = "15";
        World.Click("Add");
        // Into the nest closes the window. One second later 15 of the chest's 20 Wood are in the
        // nest, leaving 5.
        World.Click("Into the nest");
        Assert.False(World.Window);
        FrameLoop.Run(1f);
        Assert.Equal(15, World.Count(_nest.Container.GetInventory(), "Wood"));
        Assert.Equal(5, World.Count(chest.GetInventory(), "Wood"));
        Assert.Equal("[Center] In the nest: 15 Wood", MessageHud.instance.m_messages.Last());

        // K is pressed again because the window closed after the last action.
        World.Press(_nest.gameObject, KeyCode.K);
        World.Click("Pull from nests");
        Assert.Equal("Pull into Peltedex's nest", World.Title);
        World.Click("Pull");
        FrameLoop.Run(1f);
        // Pull takes all 7 Stone from the other nest, and the message counts both the items and
        // the nests.
        Assert.Equal(7, World.Count(_nest.Container.GetInventory(), "Stone"));
        Assert.Equal(0, other.Container.GetInventory().NrOfItems());
        Assert.Equal("[Center] Pulled 7 items from 1 nest", MessageHud.instance.m_messages.Last());

        World.Press(_nest.gameObject, KeyCode.K);
        World.Click("Scavenge");
        Assert.Equal("Send Peltedex scavenging", World.Title);
        World.Click("Send");
        Assert.True(_nest.OnQuest);
        Assert.False(World.Window);
    }

    [Fact]
    public void RenameTakesTheGamesTextInputAndCallHomeBringsHimBack()
    {
        Open(Mode.Sorting);
        World.Click("Rename");
        Assert.False(World.Window);
        // Rename closes the window and opens the game's TextInput with a 20-character limit. The
        // 27-character name is cut to its first 20, "Birch of the Norther".
        Assert.Equal(("$hud_rename", 20), (TextInput.instance.m_topic, TextInput.instance.m_charLimit));
        TextInput.instance.Submit("Birch of the Northern Woods");
        Assert.Equal("Birch of the Norther", _nest.WorkerName);
        var worker = World.Worker(_nest);
        Assert.StartsWith("Birch of the Norther\n", World.Hover(worker.gameObject));
        // An empty name gives him back the one he had at first.
        World.Press(_nest.gameObject, KeyCode.K);
        World.Click("Rename");
        // A name of only spaces counts as empty and brings back Peltedex.
        TextInput.instance.Submit("   ");
        Assert.Equal("Peltedex", _nest.WorkerName);

        // The worker is moved 30 m off. Within the one frame that Click steps, Call home brings
        // him under 6 m from the nest.
        worker.transform.position = _nest.transform.position + new Vector3(30, 0, 0);
        World.Press(_nest.gameObject, KeyCode.K);
        World.Click("Call home");
        Assert.False(World.Window);
        Assert.Equal("[Center] Peltedex is coming home", MessageHud.instance.m_messages.Last());
        Assert.True(Vector3.Distance(worker.transform.position, _nest.transform.position) < 6f);

        // Cheats are enabled only if they are off, so the gs_killkvist console command can run.
        // After it, Call home says he isn't around.
        if (!Terminal.m_cheat) World.Command("devcommands");
        World.Command("gs_killkvist");
        World.Press(_nest.gameObject, KeyCode.K);
        World.Click("Call home");
        Assert.Equal("[Center] He isn't around right now", MessageHud.instance.m_messages.Last());
    }
}

public static partial class World
{
    /// <summary>The open task window, or null.</summary>
    public static GameObject Window
    {
        get
        {
            // Destroyed children fail the Where check, so Window is the newest live child, or null
            // when none is left.
            Transform front = GUIManager.CustomGUIFront.transform;
            return Enumerable.Range(0, front.childCount).Select(i => front.GetChild(i)).Where(t => t)
                .Select(t => t.gameObject).LastOrDefault();
        }
    }

    /// <summary>
    /// Parts needs an open window and keeps only active direct children, in their order.
    /// </summary>
    private static IEnumerable<Transform> Parts => Window.transform.Cast<Transform>().Where(t => t && t.gameObject.activeSelf);

    /// <summary>
    /// The text of the first Text component under the part, or null if it has none.
    /// </summary>
    private static string Label(Transform part) => part.GetComponentInChildren<Text>()?.text;

    /// <summary>
    /// The title is the first active part's text.
    /// </summary>
    public static string Title => Label(Parts.First());

    /// <summary>The window's plain texts (not those on buttons).</summary>
    public static List<string> Labels() =>
        Parts.Where(t => !t.GetComponent<Button>() && !t.GetComponent<InputField>()).Select(Label).ToList();

    /// <summary>The labels on the window's buttons.</summary>
    public static List<string> Buttons() => Parts.Where(t => t.GetComponent<Button>()).Select(Label).ToList();

    /// <summary>The player clicks the first button showing that label (or the label and a count, "Wood  (20)").</summary>
    public static void Click(string label) => Click(Parts, label);

    /// <summary>The same, for the first such button after the text that starts with the row's name.</summary>
    public static void ClickIn(string row, string label) => Click(After(row), label);

    private static void Click(IEnumerable<Transform> parts, string label)
    {
        // A button matches on its exact label, or on the label followed by two spaces and more
        // text. The Assert fails with the label when none is found. Then the click runs through
        // onClick and one frame is stepped.
        var button = parts.FirstOrDefault(t => t.GetComponent<Button>() && (Label(t) == label || Label(t).StartsWith(label + "  ")));
        Assert.True(button, "no button " + label);
        button.GetComponent<Button>().onClick.Invoke();
        FrameLoop.Step();
    }

    /// <summary>The first input field after the text that starts with the row's name.</summary>
    public static InputField Field(string row) =>
        After(row).Select(t => t.GetComponent<InputField>()).First(f => f);

    /// <summary>The input field whose placeholder starts so.</summary>
    public static InputField FieldShowing(string placeholder) =>
        Parts.Select(t => t.GetComponent<InputField>()).First(f => f && ((Text)f.placeholder).text.StartsWith(placeholder));

    /// <summary>
    /// After skips every button, and every part whose text does not start with row, then skips that
    /// row text itself. The search then runs on to the end of the window, not just to the next row.
    /// </summary>
    private static IEnumerable<Transform> After(string row) =>
        Parts.SkipWhile(t => t.GetComponent<Button>() || !(Label(t) ?? "").StartsWith(row)).Skip(1);
}
