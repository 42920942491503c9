using System.Linq;
using GreydwarfSorter.Worker;
using Jotunn.Entities;
using UnityEngine;

namespace GreydwarfSorter.Tools;

/// <summary>
/// `gs_killkvist` kills the nearest Peltedex within 30 m, to exercise what a worker carries when dying and
/// what is left behind when the spirit comes back at the nest.
/// </summary>
internal class KillPeltedexCommand : ConsoleCommand
{
    public override string Name => "gs_killkvist";
    public override string Help => "Kill the nearest Peltedex (tests death drop and respawn)";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        // Scans the whole scene and picks the nearest before the range test. With no workers this
        // gives null, which the next check catches.
        var ai = Object.FindObjectsByType<SorterAI>(FindObjectsSortMode.None)
            .OrderBy(a => Vector3.Distance(a.transform.position, player.transform.position)).FirstOrDefault();
        if (!ai || Vector3.Distance(ai.transform.position, player.transform.position) > 30f)
        {
            Console.instance.Print("gs_killkvist: no Peltedex within 30 m");
            return;
        }

        var character = ai.GetComponent<Character>();
        var hit = new HitData { m_point = character.GetCenterPoint() };
        // Far beyond any health, so one hit kills. Going through Character.Damage runs the normal
        // death path, including what the worker drops.
        hit.m_damage.m_damage = 1e6f;
        character.Damage(hit);
        Console.instance.Print("gs_killkvist: done");
    }
}
