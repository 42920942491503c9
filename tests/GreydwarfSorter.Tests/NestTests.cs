/*
 * Tests the nest piece and the worker it sends out: building it with the hammer, the hover texts,
 * petting and pausing, the map pin, death and return, the nest's destruction, and hiding while
 * following. Every test boots a fresh world. All but the first make the nest through World.Nest
 * near the player start and fetch its worker with World.Worker. State is read back from hover
 * lines, HUD messages, minimap pins and the nest's own properties. Settings changed during a test
 * are set back in finally blocks.
 */
using System.Linq;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Worker;
using UnityEngine;
using Xunit;

namespace GreydwarfSorter.Tests;

public class NestTests : System.IDisposable
{
    public NestTests() => World.Boot();
    public void Dispose() => World.Clear();

    // A nest a few steps from the player, within the workbench's reach.
    private static readonly Vector3 Near = GameWorld.PlayerStart + new Vector3(4, 0, 4);

    [Fact]
    public void PlayerBuildsTheNestWithItsSeedsAndItSendsOutItsWorker()
    {
        // The nest must be among the hammer's build pieces, sit in Misc, need a workbench, and
        // cost exactly one resource: 3 AncientSeed.
        var prefab = ZNetScene.instance.GetPrefab(StationRegistration.PrefabName);
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        Assert.Contains(prefab, hammer.m_pieces);
        var piece = prefab.GetComponent<Piece>();
        Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
        Assert.Equal("$piece_workbench", piece.m_craftingStation.m_name);
        var seeds = Assert.Single(piece.m_resources);
        Assert.Equal(("AncientSeed", 3), (seeds.m_resItem.name, seeds.m_amount));

        // Placement costs nothing in the test world by default. Switching the cost on shows the
        // seeds being taken: 4 given minus 3 spent leaves 1.
        World.Player.m_noPlacementCost = false;
        try
        {
            World.Put(World.Player.GetInventory(), "AncientSeed", 4);
            var built = World.Build(StationRegistration.PrefabName, Near);
            Assert.Equal(1, World.Count(World.Player.GetInventory(), "AncientSeed"));
            var container = built.GetComponent<Container>();
            Assert.Equal(("Peltedex's Nest", 8, 7), (container.m_name, container.GetInventory().GetWidth(), container.GetInventory().GetHeight()));
            var nest = built.GetComponent<SorterStation>();
            Assert.NotNull(built.transform.Find(SorterStation.SpawnPointName));
            // Muted until NestSound is set on.
            var sound = built.GetComponentInChildren<AudioSource>();
            // The nest's audio source starts muted, and switching NestSound on unmutes that same
            // live source.
            Assert.True(sound.mute);
            ModConfig.NestSound.Value = true;
            Assert.False(sound.mute);

            // World.Worker returns a Unity object, so the wait ends as soon as he exists; he must
            // appear within 10 s.
            World.Until(() => World.Worker(nest), 10f, "no worker came out of the nest");
            var worker = World.Worker(nest);
            Assert.True(worker.GetComponent<Character>().IsTamed());
            Assert.Equal("gs_worker", Utils.GetPrefabName(worker.gameObject));
            Assert.True(worker.GetComponent<WorkerCarry>() && worker.GetComponent<PeltedexPet>() && worker.GetComponent<PeltedexHide>()
                        && worker.GetComponent<PeltedexPassThrough>());
            // He appears within 1 m of the spawn point and refers back to this nest as his
            // Station.
            Assert.True(Vector3.Distance(worker.transform.position, nest.SpawnPosition) < 1f);
            Assert.Same(nest, worker.Station);
            // Near the player he stops bumping into him.
            FrameLoop.Run(1.5f);
            // After a second and a half near the player, collisions between his collider and the
            // player's are ignored.
            Assert.True(Physics.GetIgnoreCollision(worker.GetComponent<Collider>(), World.Player.GetComponent<Collider>()));
        }
        finally
        {
            World.Player.m_noPlacementCost = true;
            ModConfig.NestSound.Value = false;
        }
    }

    [Fact]
    public void HoverTextsShowTheNestsStatusAndTheWorkersJob()
    {
        var nest = World.Nest(SorterStation.Mode.Sorting, Near);
        var worker = World.Worker(nest);
        // Wood in the nest and no chest for it: his problem shows on the nest in red.
        World.Put(nest.Container.GetInventory(), "Wood", 10);
        FrameLoop.Run(5f);
        var lines = World.Hover(nest.gameObject).Split('\n');
        // Index 2 is the worker's line. Everything after it (the mode, the problem and the key
        // hints) is compared exactly, in order.
        Assert.StartsWith("Peltedex: ", lines[2]);
        Assert.Equal(new[]
        {
            "<color=orange>Mode: Sorting</color>", "<color=#ff8080>Nothing to sort into (Wood): label chests for them</color>",
            "[<color=yellow><b>K</b></color>] Job and tasks  [<color=yellow><b>P</b></color>] Pause",
        }, lines.Skip(3));
        // A chest for it, and the day's count follows.
        var chest = World.Labelled(Near + new Vector3(-4, 0, 0), "wood");
        World.Until(() => World.Count(chest.GetInventory(), "Wood") == 10, 60f, "he never sorted the wood");
        // Once all 10 Wood reach the chest, the day's count shows them.
        Assert.Contains("Today: 10 sorted", World.Hover(nest.gameObject).Split('\n'));

        nest.RequestSetName("Birch");
        World.Put(worker.GetComponent<WorkerCarry>().Inventory, "Stone", 4);
        var hover = World.Hover(worker.gameObject).Split('\n');
        // The worker's hover shows the nest's new name, his mode and current state, what he
        // carries, and the keys, with Use mapped to petting.
        Assert.Equal(new[] { "Birch", "<color=orange>Sorting: " + worker.CurrentState + "</color>", "Carrying: 4 Stone",
            "[<color=yellow><b>Use</b></color>] Pet  [<color=yellow><b>P</b></color>] Pause" }, hover);
    }

    [Fact]
    public void EOnHimPetsHimAtMostOnceASecond()
    {
        var nest = World.Nest(SorterStation.Mode.Sorting, Near);
        // Two quick presses give only one message, because the second comes within a second of the
        // first. After the 1 s wait, a third press adds a second message.
        World.Press(World.Worker(nest).gameObject, KeyCode.E);
        World.Press(World.Worker(nest).gameObject, KeyCode.E);
        Assert.Equal(new[] { "[Center] Peltedex loves you" }, MessageHud.instance.m_messages);
        FrameLoop.Run(1f);
        World.Press(World.Worker(nest).gameObject, KeyCode.E);
        Assert.Equal(2, MessageHud.instance.m_messages.Count);
    }

    [Fact]
    public void POnTheNestOrOnHimPausesHimInPlaceAndPAgainLetsHimCarryOn()
    {
        var nest = World.Nest(SorterStation.Mode.Sorting, Near);
        var worker = World.Worker(nest);
        World.Press(nest.gameObject, KeyCode.P);
        Assert.True(nest.Paused);
        Assert.Contains("[TopLeft] Peltedex paused (press P again to carry on)", MessageHud.instance.m_messages);
        // The half-second run lets him come to rest before his position is taken. Five more
        // seconds must leave him at exactly that spot.
        FrameLoop.Run(0.5f);
        var at = worker.transform.position;
        FrameLoop.Run(5f);
        Assert.Equal(at, worker.transform.position);
        Assert.Contains("<color=yellow>Paused</color>", World.Hover(worker.gameObject));

        // P on the worker unpauses him just as P on the nest paused him, since both change the
        // nest's Paused flag.
        World.Press(worker.gameObject, KeyCode.P);
        Assert.False(nest.Paused);
        Assert.Contains("[TopLeft] Peltedex carries on", MessageHud.instance.m_messages);
    }

    [Fact]
    public void TheMapHasOnePinPerWorkerNamedForHisNestAndFollowingHim()
    {
        var nest = World.Nest(SorterStation.Mode.Sorting, Near);
        var worker = World.Worker(nest);
        // The pins are made afresh every 15 s, which also drops those of workers gone since.
        World.Until(() => Minimap.instance.m_pins.Count == 1 && Minimap.instance.m_pins[0].m_name == "Peltedex (Sorting)"
                          && Minimap.instance.m_pins[0].m_pos == worker.transform.position, 16f, "not one pin, on him");
        // The same pin object is checked again after he moves 3 m, and one frame is enough for its
        // position to follow. A change of mode renames the pin within 3 s, well inside the 15 s
        // rebuild.
        var pin = Minimap.instance.m_pins[0];
        Assert.Equal(Minimap.PinType.Icon3, pin.m_type);
        worker.transform.position += new Vector3(3, 0, 0);
        FrameLoop.Step();
        Assert.Equal(worker.transform.position, pin.m_pos);
        nest.RequestSetMode(SorterStation.Mode.Smelting);
        World.Until(() => Minimap.instance.m_pins.Single().m_name == "Peltedex (Smelting)", 3f, "his pin kept the old mode");
    }

    [Fact]
    public void KilledHeDropsHisCarryAndTheNestSendsHimOutAgainAfterTheWait()
    {
        var nest = World.Nest(SorterStation.Mode.Sorting, Near);
        var worker = World.Worker(nest);
        World.Put(worker.GetComponent<WorkerCarry>().Inventory, "Stone", 5);
        // The gs_killkvist console command needs dev commands, which are switched on only if
        // cheats are not already on.
        if (!Terminal.m_cheat) World.Command("devcommands");
        var diedAt = worker.transform.position;
        // Killing him drops the 5 Stone he carried, clears the nest's worker id, and records where
        // he fell in DroppedAt.
        Assert.Contains("gs_killkvist: done", World.Command("gs_killkvist"));
        float died = Time.time;
        Assert.False(worker);
        Assert.Equal(5, World.OnTheGround("Stone"));
        Assert.True(nest.WorkerId.IsNone());
        Assert.Equal(diedAt, nest.DroppedAt);
        Assert.Contains("Peltedex returns in 30s", World.Hover(nest.gameObject));

        World.Until(() => World.Worker(nest), 32f, "he did not come back");
        // He comes back about 30 s after dying, with slack for frame steps.
        Assert.InRange(Time.time - died, 29.9f, 31.5f);
        Assert.True(World.Worker(nest).GetComponent<Character>().IsTamed());
    }

    [Fact]
    public void AnArmedEnemyNearTheNestHoldsHisReturnBack()
    {
        var nest = World.Nest(SorterStation.Mode.Sorting, Near);
        if (!Terminal.m_cheat) World.Command("devcommands");
        World.Command("gs_killkvist");
        // A Greydwarf 25 m from the nest holds his return past the 30 s wait. Once it is
        // destroyed, he is back within 1.5 s.
        var enemy = GameWorld.Spawn("Greydwarf", Near + new Vector3(0, 0, 25));
        FrameLoop.Run(32f);
        Assert.True(nest.WorkerId.IsNone());
        Assert.Contains("Peltedex waits until the enemies near the nest are gone", World.Hover(nest.gameObject));
        ZNetScene.instance.Destroy(enemy);
        World.Until(() => World.Worker(nest), 1.5f, "he did not come back once the enemy was gone");
    }

    [Fact]
    public void WhenTheNestIsDestroyedHeDropsHisCarryAndLeaves()
    {
        var nest = World.Nest(SorterStation.Mode.Sorting, Near);
        var worker = World.Worker(nest);
        World.Put(worker.GetComponent<WorkerCarry>().Inventory, "Stone", 5);
        var hit = new HitData();
        // Damage of 1e6 breaks the nest at once. One frame later the nest and the worker are both
        // gone, and his load is on the ground.
        hit.m_damage.m_damage = 1e6f;
        nest.GetComponent<WearNTear>().Damage(hit);
        FrameLoop.Step();
        Assert.False(nest);
        Assert.False(worker);
        Assert.Equal(5, World.OnTheGround("Stone"));
    }

    [Fact]
    public void FollowingHeHidesWhileHisPlayerSailsAndShowsAgainAshore()
    {
        var nest = World.Nest(SorterStation.Mode.Follow, Near);
        var worker = World.Worker(nest);
        World.Until(() => worker.FollowingNow, 5f, "he never followed");
        // Setting both attachment flags puts the player aboard a ship. The finally clears them
        // even if an assertion fails, so the rest of the test and later tests start ashore.
        World.Player.m_attached = World.Player.m_attachedToShip = true;
        try
        {
            FrameLoop.Run(1f);
            Assert.True(worker.Hidden);
            // Hidden means every collider and renderer is off, inactive ones included, and his HUD
            // is hidden too.
            Assert.All(worker.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
            Assert.All(worker.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.True(worker.GetComponent<Character>().m_hideHud);
        }
        finally { World.Player.m_attached = World.Player.m_attachedToShip = false; }
        // A second after the player is ashore, he shows again with his main collider back on.
        FrameLoop.Run(1f);
        Assert.False(worker.Hidden);
        Assert.True(worker.GetComponent<Collider>().enabled);
    }
}
