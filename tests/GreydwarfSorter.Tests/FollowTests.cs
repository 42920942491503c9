/*
 * Checks Follow mode and the worker's fighting: walking after his player and catching up, staying
 * unharmed, healing, dying with the player, going home, scavenging trips, fighting back, and the
 * player's spikes sparing him. Follower builds a Follow nest and waits until its worker is
 * following. Hit sends damage through Character.Damage with a chosen attacker, so the game's own
 * damage path decides who is harmed. What the player is shown is read through Told, World.Problems
 * and World.Hover.
 */
using System.Linq;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Worker;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace GreydwarfSorter.Tests;

public class FollowTests : System.IDisposable
{
    /// <summary>
    /// 4 m out on both axes from the player's start, so the worker sets off close to him.
    /// </summary>
    private static readonly Vector3 NestAt = GameWorld.PlayerStart + new Vector3(4, 0, 4);

    public FollowTests() => World.Boot();
    public void Dispose() => World.Clear();

    private static Player Player => World.Player;

    // The nest switched to Follow by the player, and its worker come to him.
    private static SorterAI Follower(out SorterStation nest)
    {
        nest = World.Nest(SorterStation.Mode.Follow, NestAt);
        var worker = World.Worker(nest);
        World.Until(() => worker.FollowingNow, 10f, "he never started following");
        return worker;
    }

    private static float Apart(Component a, Vector3 b) => Vector3.Distance(a.transform.position, b);

    private static Character Greydwarf(Vector3 at) => GameWorld.Spawn("Greydwarf", at).GetComponent<Character>();

    // A slash through the game's damage path, dealt by the attacker given.
    private static void Hit(Character who, float slash, Character by)
    {
        // The hit lands at the victim's centre point, with only slash damage set.
        var hit = new HitData { m_point = who.GetCenterPoint() };
        hit.m_damage.m_slash = slash;
        hit.SetAttacker(by);
        who.Damage(hit);
    }

    private static bool Told(string text) => MessageHud.instance.m_messages.Any(m => m.Contains(text));

    [Fact]
    public void FollowerWalksWithHisPlayerUnharmedAndComesThroughAPortal()
    {
        var worker = Follower(out var nest);
        Player.transform.position = GameWorld.PlayerStart + new Vector3(20, 0, 0);
        // The player now stands 20 m off; the worker must close to within 4.5 m.
        World.Until(() => Apart(worker, Player.transform.position) <= 4.5f, 20f, "he did not walk after his player");

        var health = worker.GetComponent<Character>().GetHealth();
        Hit(worker.GetComponent<Character>(), 30f, Greydwarf(worker.transform.position + Vector3.right * 2f));
        // A greydwarf's 30 slash leaves a follower's health unchanged.
        Assert.Equal(health, worker.GetComponent<Character>().GetHealth());

        // Far off, he comes by a jump; through a portal, at once.
        Player.transform.position = GameWorld.PlayerStart + new Vector3(200, 0, 0);
        // From 200 m off he has only two seconds to come within 5 m, too little to walk it.
        World.Until(() => Apart(worker, Player.transform.position) <= 5f, 2f, "he did not catch up with his player far off");
        // Carrying ore, he stays behind.
        var carry = worker.GetComponent<WorkerCarry>().Inventory;
        World.Put(carry, "CopperOre", 2);
        // The third argument marks a distant teleport, as through a portal.
        Assert.True(Player.TeleportTo(new Vector3(300, 32, -300), Quaternion.identity, true));
        Assert.True(Apart(worker, Player.transform.position) > 100f, "he came through the portal with ore");
        Assert.Contains(World.Problems(nest), p => p.StartsWith("Follow: he can't jump far (through the portal with you) carrying what a portal won't take"));
        // With the carry emptied, the next teleport brings him along to within 3 m.
        carry.RemoveAll();
        Assert.True(Player.TeleportTo(new Vector3(-300, 32, 300), Quaternion.identity, true));
        Assert.True(Apart(worker, Player.transform.position) <= 3f, "he did not come through the portal");
        Assert.Contains("Follow: with his player", World.Hover(worker.gameObject));
    }

    [Fact]
    public void FollowerHealsHisHurtPlayer()
    {
        Follower(out _);
        // A 10 slash from a greydwarf leaves the player hurt.
        Hit(Player, 10f, Greydwarf(Player.transform.position + Vector3.right * 3f));
        var hurt = Player.GetHealth();
        World.Until(() => Player.GetHealth() > hurt, 10f, "he did not heal his player");
        // The heal is a status effect found by HealEffect.Hash, and its name carries the worker's
        // name.
        var care = Player.GetSEMan().GetStatusEffect(HealEffect.Hash);
        Assert.Equal("Peltedex's care", care.m_name);
    }

    [Fact]
    public void FollowerDiesWithHisPlayerIntoATombstoneAndIsBornAgain()
    {
        var worker = Follower(out var nest);
        var carry = worker.GetComponent<WorkerCarry>();
        World.Put(carry.Inventory, "Wood", 12);
        carry.Save();
        // A 1000 slash with no attacker kills the player outright.
        Hit(Player, 1000f, null);
        Assert.True(Player.IsDead());
        FrameLoop.Step();
        // Unity's == null is true for a destroyed object, so this checks that the worker was
        // removed by the next frame.
        Assert.True(worker == null, "he did not die with his player");
        // There is exactly one tombstone, owned under the worker's name and holding his 12 Wood.
        var grave = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single();
        Assert.Equal(nest.WorkerName, grave.GetOwnerName());
        Assert.Equal(12, World.Count(grave.GetComponent<Container>().GetInventory(), "Wood"));
        // Waits until the nest has a worker again.
        World.Until(() => World.Worker(nest), 60f, "the nest never sent him out again");
    }

    [Fact]
    public void FollowerGoesHomeOnLogoutAndWhenSentHome()
    {
        var worker = Follower(out var nest);
        Player.transform.position = GameWorld.PlayerStart + new Vector3(-25, 0, 0);
        World.Until(() => Apart(worker, Player.transform.position) <= 4.5f, 20f, "he did not walk after his player");
        // Logging out is done by shutting the game down; the check right after needs him within 6
        // m of his nest at once.
        Game.instance.Shutdown();
        Assert.True(Apart(worker, nest.transform.position) <= 6f, "he did not go home on logout");

        World.Until(() => Apart(worker, Player.transform.position) <= 4.5f, 20f, "he did not come back to his player");
        // K on the follower sends him home: no window stays open, the player is told, and he is at
        // the nest.
        World.Press(worker.gameObject, KeyCode.K);
        Assert.False(World.Window);
        Assert.True(Told(nest.WorkerName + " has gone home, and waits for you at his nest"));
        Assert.True(Apart(worker, nest.transform.position) <= 6f, "he did not go home when sent");
    }

    // What the window shows with the pointer on the button (its hint line says what it does).
    private static string Tip(string label)
    {
        // Fires the button's pointer-enter trigger, then joins every Text in the scene so the hint
        // line can be searched.
        World.Button(label).GetComponent<EventTrigger>().Execute(EventTriggerType.PointerEnter, null);
        return string.Join("\n", Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Select(t => t.text));
    }

    private static void OpenScavenge(SorterStation nest)
    {
        World.Press(nest.gameObject, KeyCode.K);
        World.Click("Scavenge");
    }

    [Fact]
    public void ScavengingTripBringsAHaulIntoTheScavengedChest()
    {
        var nest = World.Nest(SorterStation.Mode.Sorting, NestAt);
        var chest = World.Labelled(NestAt + new Vector3(0, 0, -5), "scavenged");
        OpenScavenge(nest);
        // The Black Forest stays shut until The Elder is beaten, as its hint says. The Deep North
        // is shut too until a Jotun raid.
        Assert.False(World.Button("Black Forest").interactable);
        Assert.Contains("Opens once The Elder is beaten.", Tip("Black Forest"));
        Assert.False(World.Button("Deep North").interactable);

        // A Jotun raid opens the Deep North.
        RandEventSystem.instance.SetActiveEvent(RandEventSystem.instance.m_events.Single(e => e.m_name == "army_jotun"));
        // Escape closes the window, so reopening it shows the Deep North open after the raid.
        World.Press(nest.gameObject, KeyCode.Escape);
        OpenScavenge(nest);
        World.Click("Deep North");
        World.Click("Send");
        Assert.True(Told(nest.WorkerName + " is off to scavenge the Deep North"));
        // While he is away on the trip, the nest has no worker.
        World.Until(() => !World.Worker(nest), 60f, "he never left on his trip");

        // Up to 1900 s of game time, in 2 s steps, for the haul to reach the Scavenged chest.
        Assert.True(FrameLoop.RunUntil(() => chest.GetInventory().NrOfItems() > 0, 1900f, 2f), "no haul came back");
        // What did not fit in the Scavenged chest is in the nest.
        var things = chest.GetInventory().GetAllItems().Concat(nest.Container.GetInventory().GetAllItems()).Sum(i => i.m_stack);
        // The number in the message is the sum of stack sizes in the chest and the nest together.
        Assert.True(Told($"{nest.WorkerName} is back from the Deep North with {things} things"));
        World.Until(() => World.Worker(nest), 30f, "he did not come back");
        // Removes the global key left after this run, so later tests start without it.
        ZoneSystem.instance.RemoveGlobalKey("peltedex_jotun_invasion");
    }

    [Fact]
    public void WorkerFightsBackAndReturnsToWork()
    {
        var nest = World.Nest(SorterStation.Mode.Sorting, NestAt);
        var worker = World.Worker(nest);
        // A greydwarf 6 m off hits him for 5 slash.
        var foe = Greydwarf(worker.transform.position + new Vector3(6, 0, 0));
        Hit(worker.GetComponent<Character>(), 5f, foe);
        // The wood in the nest waits while he fights; after, he takes it up.
        World.Put(nest.Container.GetInventory(), "Wood", 10);
        World.Labelled(NestAt + new Vector3(0, 0, -5), "wood");
        World.Until(() => !foe, 30f, "he did not fight off the greydwarf");
        // While fighting he took none of the wood; all 10 are still in the nest.
        Assert.Equal(10, World.Count(nest.Container.GetInventory(), "Wood"));
        World.Until(() => World.Count(worker.GetComponent<WorkerCarry>().Inventory, "Wood") == 10, 20f, "he did not go back to work");
    }

    [Fact]
    public void PlayersSpikesNeverHitHim()
    {
        var nest = World.Nest(SorterStation.Mode.Sorting, NestAt);
        // Paused, he stays on the spot where the stakes go.
        nest.RequestSetPaused(true);
        var worker = World.Worker(nest).GetComponent<Character>();
        FrameLoop.Run(1f);
        var foe = Greydwarf(worker.transform.position + Vector3.right);
        // The stakes go on his spot, with the greydwarf 1 m away among them.
        World.Build("piece_sharpstakes", worker.transform.position);
        FrameLoop.Run(2.5f);
        // The stakes must hurt the greydwarf, so they did deal damage, while he keeps full health.
        Assert.True(foe.GetHealth() < foe.GetMaxHealth(), "the stakes hurt nobody");
        Assert.Equal(worker.GetMaxHealth(), worker.GetHealth());
    }
}
