using System;
using System.Collections.Generic;

namespace TerroritySmellatory;

internal enum DoorStage { Ignore, Counting, Due }

// How long each open door has stayed open. A door that closed is forgotten the
// instant it closes; one that was destroyed waits until the next scan no longer
// sees it.
internal sealed class DoorClock<TKey>
{
    readonly Dictionary<TKey, float> _openSince = new Dictionary<TKey, float>();
    readonly HashSet<TKey> _seen = new HashSet<TKey>();
    readonly List<TKey> _prune = new List<TKey>();

    internal int Tracked => _openSince.Count;

    // Starts a pass over the doors; EndScan forgets every door not seen since.
    internal void BeginScan() => _seen.Clear();

    // A closed or ungoverned door is forgotten; an open one is timed from when it
    // was first seen open.
    internal DoorStage Observe(TKey id, bool open, bool governed, float now,
        float delay, out float openFor)
    {
        openFor = 0f;
        // A closed or ungoverned door stays out of _seen, so EndScan would drop it as well.
        if (!open || !governed)
        {
            _openSince.Remove(id);
            return DoorStage.Ignore;
        }
        _seen.Add(id);
        if (!_openSince.TryGetValue(id, out var since))
        {
            // The first sighting only starts the clock, so even with a zero delay a door is Due no
            // earlier than its second observation.
            _openSince[id] = now;
            return DoorStage.Counting;
        }
        openFor = now - since;
        // Reaching the delay exactly already counts as Due.
        return openFor < delay ? DoorStage.Counting : DoorStage.Due;
    }

    internal void Closed(TKey id) => _openSince.Remove(id);

    internal void EndScan()
    {
        // Keys are gathered first because removing from a Dictionary while enumerating it throws.
        _prune.Clear();
        foreach (var kv in _openSince)
            if (!_seen.Contains(kv.Key)) _prune.Add(kv.Key);
        foreach (var key in _prune) _openSince.Remove(key);
    }

    internal void Clear()
    {
        _openSince.Clear();
        _seen.Clear();
    }
}
