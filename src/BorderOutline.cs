using System.Collections.Generic;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>
    /// One territory's outline while the local player is near it: one vanilla
    /// ground-projector segment per sampled spot of the outer border, so the
    /// line looks like the one a Ward draws, however the loops are shaped.
    /// Only the stretches within range of the local player are drawn.
    /// </summary>
    internal sealed class BorderOutline : MonoBehaviour
    {
        /// <summary>
        /// Parts after the first; part 0 lives in _first, and Part(i) maps an index back onto the
        /// two.
        /// </summary>
        private readonly List<TerritoryShape> _more = new List<TerritoryShape>();
        private readonly List<GameObject> _pool = new List<GameObject>();

        // Every outer sample is a fixed spot on the border: its territory
        // part, its position along that part, and the samples before and
        // after it on the same part.
        private readonly List<Sample> _samples = new List<Sample>();
        /// <summary>
        /// _partEnd[p] is one past part p's last sample, so part p owns samples from _partEnd[p-1]
        /// (0 for p = 0) up to that. Empty parts still get an entry so indices match part numbers.
        /// </summary>
        private readonly List<int> _partEnd = new List<int>();
        /// <summary>
        /// Sample indices drawn on this pass, in pool order: _pool[i] stands at
        /// _samples[_drawn[i]].
        /// </summary>
        private readonly List<int> _drawn = new List<int>();
        /// <summary>
        /// Maps a sample index to its pool index, or -1 when it is not drawn. It must hold -1 for
        /// every undrawn sample between passes.
        /// </summary>
        private int[] _slot = new int[0];
        /// <summary>
        /// Scratch for one part: sample position along the part maps to its global sample index, or
        /// -1 when dropped.
        /// </summary>
        private int[] _around = new int[0];
        private bool _shown;
        private TerritoryShape _first;
        private bool _resample;
        private float _reseatAt;

        /// <summary>
        /// Spacing is in metres along the perimeter: a 100 m perimeter gives 40 samples.
        /// </summary>
        private const float Spacing = 2.5f;
        private const float Hair = 0.05f;

        private struct Sample
        {
            public Vector3 At;
            public int Part;
            public float T, Step;
            public int Prev, Next; // -1 when that border ends
        }

        internal void Init(GameObject prefab, LayerMask mask)
        {
            _prefab = prefab;
            _mask = mask;
        }

        /// <summary>Follows the zone's current shape; an unchanged shape is
        /// left as it is.</summary>
        internal void Show(TerritoryGround ground)
        {
            // Show is called twice a second, so an unchanged shape must not force a resample.
            if (_shown && SameGround(ground)) return; // called twice a second, mostly unchanged
            _shown = true;
            _first = ground[0];
            _more.Clear();
            for (int i = 1; i < ground.Count; i++) _more.Add(ground[i]);
            _resample = true;
            _reseatAt = 0f; // and draw it this frame, not after the throttle
        }

        private bool SameGround(TerritoryGround ground)
        {
            if (ground.Count != 1 + _more.Count) return false;
            if (!ground[0].SameAs(_first)) return false;
            for (int i = 1; i < ground.Count; i++) if (!ground[i].SameAs(_more[i - 1])) return false;
            return true;
        }

        private TerritoryShape Part(int index)
        {
            return index == 0 ? _first : _more[index - 1];
        }

        private GameObject _prefab;
        private LayerMask _mask;

        private void Update()
        {
            // The whole draw runs at most once a second.
            if (Time.time < _reseatAt) return;
            // The next run is scheduled before the work, so even a throw does not bring it back
            // sooner.
            _reseatAt = Time.time + 1f;
            Player local = Player.m_localPlayer;
            if (local == null || _prefab == null || (_first.IsEmpty && _more.Count == 0)) return;
            try
            {
                if (_resample) Resample();
                Reseat(local.transform.position);
            }
            catch (System.Exception ex)
            {
                // Cosmetic only and never allowed into the game's frame: stop
                // drawing this border, keep everything else working.
                enabled = false;
                Plugin.Log.LogError($"A territory border failed and was switched off (cosmetic only): {ex}");
            }
        }

        /// <summary>The outer border, once, as spots with their neighbours.
        /// Runs again only when the shape changes.</summary>
        private void Resample()
        {
            _resample = false;
            _samples.Clear();
            _partEnd.Clear();
            _drawn.Clear();

            // Its own view over this copy of the shapes, so the whole answer
            // reads one consistent set.
            TerritoryGround view = new TerritoryGround(_first, _more);
            for (int part = 0; part < view.Count; part++)
            {
                TerritoryShape shape = view[part];
                if (!shape.IsEmpty)
                {
                    // Never fewer than 8 samples. A 10 m perimeter needs 4, so it still gets 8.
                    int n = Mathf.Max(8, Mathf.CeilToInt(shape.Perimeter / Spacing));
                    // Half a sample step in t, so the tangent probes sit midway to the
                    // neighbouring samples.
                    float eps = 0.5f / n;
                    // The array only grows; entries past n are stale and never read for this part.
                    if (_around.Length < n) _around = new int[n];
                    for (int s = 0; s < n; s++)
                    {
                        float t = (float)s / n;
                        Vector3 here = shape.PerimeterPoint(t);
                        if (!Outer(view, part, here, shape.PerimeterPoint(t - eps), shape.PerimeterPoint(t + eps)))
                        {
                            // A dropped spot is -1, so its neighbours see the border end here.
                            _around[s] = -1;
                            continue;
                        }
                        _around[s] = _samples.Count;
                        _samples.Add(new Sample { At = here, Part = part, T = t, Step = eps });
                    }
                    for (int s = 0; s < n; s++)
                    {
                        int me = _around[s];
                        if (me < 0) continue;
                        Sample spot = _samples[me];
                        // The modulo wraps, so the first and last samples of a part link up as a
                        // closed loop.
                        spot.Prev = _around[(s + n - 1) % n];
                        spot.Next = _around[(s + 1) % n];
                        _samples[me] = spot;
                    }
                }
                _partEnd.Add(_samples.Count);
            }

            if (_slot.Length < _samples.Count) _slot = new int[_samples.Count];
            // Every slot is reset here, because Reseat clears only the slots it set on the
            // previous pass.
            for (int i = 0; i < _slot.Length; i++) _slot[i] = -1;
        }

        /// <summary>A sample point is on the outer border unless a hair
        /// outward of it lies inside another part, or it lies on the edge of
        /// an earlier part.</summary>
        private static bool Outer(TerritoryGround ground, int part, Vector3 at, Vector3 before, Vector3 after)
        {
            Vector3 along = after - before;
            // The tangent is turned a quarter turn in the horizontal plane; y is dropped so a
            // slope does not tilt the probe.
            Vector3 outward = new Vector3(-along.z, 0f, along.x).normalized;
            Vector3 step = at + outward * Hair;
            for (int other = 0; other < ground.Count; other++)
            {
                if (other == part) continue;
                TerritoryShape shape = ground[other];
                float dx = at.x - shape.CenterX, dz = at.z - shape.CenterZ;
                float reach = shape.OuterRadius + 0.1f;
                // Bounding-circle reject using squared distances, so no square root is taken.
                if (dx * dx + dz * dz > reach * reach) continue; // out of its reach entirely
                if (shape.Contains(step)) return false; // over the line, into another part's ground
                // A spot on an edge shared with an earlier part is kept only by that earlier part,
                // so a shared edge is drawn once.
                if (other < part && shape.DistanceOutside(at) <= Hair && !shape.ContainsCircle(at, Hair)) return false;
            }
            return true;
        }

        /// <summary>Once a second: every position's slot, then the pooled
        /// segments only where the player is.</summary>
        private void Reseat(Vector3 me)
        {
            float range = TSConfig.BorderRange.Value;
            // Compared against squared horizontal distances below.
            float inside = range * range;

            // Slots only for parts whose edge is within the player's range,
            // and within each part only the spots within range.
            for (int j = 0; j < _drawn.Count; j++) _slot[_drawn[j]] = -1;
            _drawn.Clear();
            int start = 0;
            for (int part = 0; part < _partEnd.Count; part++)
            {
                int end = _partEnd[part];
                // Same test Borders uses to pick the territory. The end > start check skips parts
                // with no kept samples.
                if (end > start && Part(part).DistanceOutside(me) <= range && !Part(part).ContainsCircle(me, range))
                {
                    for (int s = start; s < end; s++)
                    {
                        Vector3 at = _samples[s].At;
                        float ox = at.x - me.x, oz = at.z - me.z;
                        if (ox * ox + oz * oz > inside) continue;
                        _slot[s] = _drawn.Count;
                        _drawn.Add(s);
                    }
                }
                start = end;
            }

            // One segment per spot, never destroyed -- so nothing is allocated
            // or thrown away every second.
            while (_pool.Count < _drawn.Count)
                _pool.Add(Object.Instantiate(_prefab, transform));
            for (int i = 0; i < _pool.Count; i++)
            {
                bool on = i < _drawn.Count;
                if (_pool[i].activeSelf != on) _pool[i].SetActive(on);
                if (!on) continue;
                Vector3 position = _samples[_drawn[i]].At;
                position.y = me.y; // the player's level unless the ground is found below
                // The ray starts 500 m above the player's level and runs 1000 m, so it finds
                // ground within 500 m above or below.
                if (Physics.Raycast(position + Vector3.up * 500f, Vector3.down, out RaycastHit ground, 1000f, _mask.value))
                    position.y = ground.point.y;
                _pool[i].transform.position = position;
            }

            // A spot with both neighbours drawn faces along the line between
            // them; otherwise it faces along its own part's border around it.
            for (int i = 0; i < _drawn.Count; i++)
            {
                // This runs after every segment is placed, because it reads the neighbours' placed
                // positions from the pool.
                Sample here = _samples[_drawn[i]];
                // A neighbour is -1 when it was dropped, or when it is out of range on this pass.
                int prev = here.Prev >= 0 ? _slot[here.Prev] : -1, next = here.Next >= 0 ? _slot[here.Next] : -1;
                Vector3 beyond, toward, joining;
                if (prev >= 0 && next >= 0)
                {
                    beyond = _pool[prev].transform.position;
                    toward = _pool[next].transform.position;
                }
                else
                {
                    TerritoryShape shape = Part(here.Part);
                    beyond = shape.PerimeterPoint(here.T - here.Step);
                    toward = shape.PerimeterPoint(here.T + here.Step);
                    // Both probes are put at this segment's height, so it turns only about the
                    // vertical.
                    beyond.y = toward.y = _pool[i].transform.position.y;
                }
                joining = toward - beyond;
                // A near-zero direction keeps the previous rotation instead of turning toward a
                // zero vector.
                if (joining.sqrMagnitude > 0.0001f)
                    _pool[i].transform.rotation = Quaternion.LookRotation(joining.normalized, Vector3.up);
            }
        }
    }
}
