using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Pieces;
using UnityEngine;

namespace GreydwarfSorter.Worker;

/// <summary>
///     Puts one pin per worker on the map, named after the Nest it works for.
/// </summary>
public class MapPins : MonoBehaviour
{
    private const float Every = 2f;
    // Every worker is found, which is a scan of the whole world, so it is
    // not re-run as often as the names are checked.
    private const float SearchEvery = 15f;

    private readonly List<Minimap.PinData> _pins = new();
    private readonly List<ZDO> _pinZdos = new();
    private readonly List<ZDO> _zdos = new();
    private List<ZDO> _nests = [];
    private readonly Dictionary<long, string> _modeByNest = new();
    private readonly Dictionary<long, string> _nameByNest = new();

    private float _next;
    private float _nextSearch;

    private void Update()
    {
        // Every frame: the pin follows the worker.
        for (var i = 0; i < _pins.Count; i++)
        {
            // _pins and _pinZdos are parallel lists: index i of one always matches index i of the
            // other, so they are only added to or cleared together.
            if (_pins[i] is not null && _pinZdos[i] is not null && _pinZdos[i].IsValid())
            {
                _pins[i].m_pos = Position(_pinZdos[i]);
            }
        }

        // The pin positions above move every frame, while the name checks and searches below wait
        // at least Every seconds, two by default.
        if (Time.time < _next) return;
        _next = Time.time + Every;

        if (!ModConfig.ShowOnMap.Value || !Minimap.instance || ZDOMan.instance is null ||
            !Player.m_localPlayer)
        {
            // Clear also zeroes _nextSearch, so turning the map back on brings a full search at
            // the next check instead of one up to fifteen seconds later.
            Clear();
            return;
        }

        if (Time.time >= _nextSearch)
        {
            // A full search rebuilds every pin, which drops the pins of workers that have gone and
            // picks up new ones.
            Clear();
            _nextSearch = Time.time + SearchEvery;

            _nests = All(StationRegistration.PrefabName);
            ReadNests();

            // Every registered worker model, or the default worker when
            // none is registered.
            foreach (var zdo in WorkerRegistration.Models.Select(m => m.Id).DefaultIfEmpty(WorkerRegistration.PrefabName)
                         .SelectMany(All))
            {
                // The first read of a new pin's position comes from the spawned body when there is
                // one, and every frame after that it follows the worker.
                _pins.Add(Minimap.instance.AddPin(Position(zdo), Minimap.PinType.Icon3, NameOf(zdo),
                    false, false));
                _pinZdos.Add(zdo);
            }

            // The name refresh below is skipped on a search tick, since the pins were just built
            // from freshly read Nests.
            return;
        }

        // In-between checks: only the worker's name and who it serves are
        // refreshed - in case a worker has changed Nests.
        ReadNests();
        for (var i = 0; i < _pins.Count; i++)
        {
            var zdo = _pinZdos[i];
            if (zdo is null || !zdo.IsValid()) continue;

            var name = NameOf(zdo);
            if (_pins[i] is null || _pins[i].m_name != name)
            {
                // A pin's label is not changed in place: the old pin is removed and a new one
                // added with the new name.
                if (_pins[i] is not null) Minimap.instance.RemovePin(_pins[i]);
                _pins[i] = Minimap.instance.AddPin(Position(zdo), Minimap.PinType.Icon3, name,
                    false, false);
            }
        }
    }

    /// <summary>What each Nest is working on, re-read every few seconds,
    /// so a Peltedex that has been redirected keeps up.</summary>
    private void ReadNests()
    {
        _modeByNest.Clear();
        _nameByNest.Clear();
        foreach (var zdo in _nests)
        {
            if (zdo is null || !zdo.IsValid()) continue;
            var nest = zdo.GetLong(Keys.NestId, 0);
            // A station with no Nest id has no worker to label, so it adds nothing to either
            // lookup.
            if (nest == 0) continue;

            _modeByNest[nest] = SorterStation.ModeName((SorterStation.Mode)zdo.GetInt(Keys.Mode));
            var name = zdo.GetString(Keys.WorkerName);
            _nameByNest[nest] = string.IsNullOrEmpty(name) ? "Peltedex" : name;
        }
    }

    /// <summary>The worker's name, and the Nest it serves when it already has
    /// one - "Peltedex (Old greydwarven frame)".</summary>
    private string NameOf(ZDO peltedex)
    {
        var nest = peltedex.GetLong(Keys.NestId, 0);
        // A worker whose Nest is unknown, or that has none (id 0), is labelled plain "Peltedex" with
        // no mode.
        var name = _nameByNest.TryGetValue(nest, out var wanted) ? wanted : "Peltedex";
        return _modeByNest.TryGetValue(nest, out var mode) ? $"{name} ({mode})" : name;
    }

    private List<ZDO> All(string prefab)
    {
        _zdos.Clear();
        var after = 0;
        // The iterative call fills _zdos a batch at a time and returns true only once the whole
        // world has been walked.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, _zdos, ref after))
        {
        }

        // A copy is returned because _zdos is reused by the next call.
        return [.._zdos];
    }

    /// <summary>Where the thing is right now — the spawned body when it is
    /// loaded, the stored position if it is not.</summary>
    private static Vector3 Position(ZDO zdo)
    {
        // No spawned body still counts: the zdo keeps its last known place,
        // which is where the thing is standing when the area is not loaded.
        var spawned = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        return spawned ? spawned.transform.position : zdo.GetPosition();
    }

    private void Clear()
    {
        if (Minimap.instance)
        {
            foreach (var pin in _pins)
            {
                if (pin is not null) Minimap.instance.RemovePin(pin);
            }
        }

        _pins.Clear();
        _pinZdos.Clear();
        _nextSearch = 0; // the next look starts the search afresh
    }

    private void OnDestroy() => Clear();
}
