using System.Collections.Generic;
using UnityEngine;

namespace NaiLongFogSkins
{
    /// <summary>
    /// Persistent component owning the renderer disabling on the visual it covers; it
    /// survives re-selection and restores the original state when destroyed.
    /// </summary>
    public sealed class HiddenStock : MonoBehaviour
    {
        private readonly List<MeshRenderer> tracked = new List<MeshRenderer>();
        private readonly Dictionary<MeshRenderer, bool> saved = new Dictionary<MeshRenderer, bool>();
        /// <summary>
        /// Il2Cpp lists are reused across scans to avoid allocating each probe; the
        /// GetComponentsInChildren overload fills this list type.
        /// </summary>
        private readonly Il2CppSystem.Collections.Generic.List<MeshRenderer> found = new Il2CppSystem.Collections.Generic.List<MeshRenderer>();
        private readonly Il2CppSystem.Collections.Generic.List<MeshRenderer> seen = new Il2CppSystem.Collections.Generic.List<MeshRenderer>();
        private Transform visual;
        private Transform skin;
        private Transform host;
        /// <summary>
        /// Starts dirty so the first Tick always performs a full scan.
        /// </summary>
        private bool dirty = true;
        private int probe;

        private const int ProbeFrames = 120;

        /// <summary>
        /// Injected Il2Cpp component types need this pointer constructor.
        /// </summary>
        public HiddenStock(System.IntPtr p) : base(p) { }

        internal int Tracked { get { return tracked.Count; } }
        internal int Captured { get { return saved.Count; } }

        /// <summary>Create or update the owner, scan once, and sweep. Never per active frame.</summary>
        internal static void Apply(Transform visual, Transform skin, Transform host)
        {
            // One owner per visual. A rescan happens only on creation or when any of the three
            // transforms changed; the sweep runs on every call.
            var owner = visual.GetComponent<HiddenStock>();
            if (owner == null)
            {
                owner = visual.gameObject.AddComponent<HiddenStock>();
                owner.visual = visual;
                owner.skin = skin;
                owner.host = host;
                owner.Scan(true);
            }
            else if (owner.visual != visual || owner.skin != skin || owner.host != host)
            {
                owner.visual = visual;
                owner.skin = skin;
                owner.host = host;
                owner.Scan(true);
            }
            owner.Sweep();
        }

        private bool Mine(MeshRenderer r)
        {
            // The skin sits under the visual and must be excluded — hiding the skin would
            // blank the item. The host renderer and shadow-only renderers are left alone too.
            if (skin != null && (r.transform == skin || r.transform.IsChildOf(skin)))
            {
                return false;
            }
            if (host != null && r.transform == host)
            {
                return false;
            }
            // Shadow-only renderers are never forced off.
            if (r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
            {
                return false;
            }
            return true;
        }

        private void Scan(bool force)
        {
            if (visual == null)
            {
                return;
            }
            found.Clear();
            // Inactive children are included, so they are captured and hidden before they are ever
            // shown.
            visual.GetComponentsInChildren<MeshRenderer>(true, found);
            Targets.Stats.Probes++;
            // The probe is counted even when nothing changed. Equality is by exact order, so a
            // reordering alone triggers a rescan.
            if (!force && !dirty && SameAsSeen())
            {
                return;
            }
            tracked.Clear();
            for (int i = 0; i < found.Count; i++)
            {
                var r = found[i];
                if (r == null || !Mine(r))
                {
                    continue;
                }
                tracked.Add(r);
            }
            // Prune captures for renderers that vanished so repeated swaps cannot leak one entry
            // per old child.
            var kept = new Dictionary<MeshRenderer, bool>(saved.Count + tracked.Count);
            for (int i = 0; i < tracked.Count; i++)
            {
                var r = tracked[i];
                // The original value is captured only the first time a renderer is seen. A later
                // capture would record the true that Sweep has since forced.
                kept[r] = saved.TryGetValue(r, out var old) ? old : r.forceRenderingOff;
            }
            foreach (var gone in saved)
            {
                // Renderers no longer tracked get their original value back; destroyed ones
                // and ones still tracked are skipped.
                if (gone.Key == null || kept.ContainsKey(gone.Key))
                {
                    continue;
                }
                // Renderers that dropped out, such as ones now under the skin, get their original
                // value back immediately.
                gone.Key.forceRenderingOff = gone.Value;
            }
            saved.Clear();
            foreach (var item in kept)
            {
                saved[item.Key] = item.Value;
            }
            // Remembers every child renderer, excluded ones too, so SameAsSeen compares the full
            // child list.
            Remember();
            dirty = false;
            Targets.Stats.Rescans++;
        }

        private bool SameAsSeen()
        {
            if (found.Count != seen.Count)
            {
                return false;
            }
            for (int i = 0; i < found.Count; i++)
            {
                if (found[i] != seen[i])
                {
                    return false;
                }
            }
            return true;
        }

        private void Remember()
        {
            seen.Clear();
            for (int i = 0; i < found.Count; i++)
            {
                seen.Add(found[i]);
            }
        }

        private void Sweep()
        {
            if (visual == null)
            {
                return;
            }
            // Walks backwards so RemoveAt keeps indices valid; a destroyed renderer marks the
            // owner dirty for a rescan on the next Tick.
            for (int i = tracked.Count - 1; i >= 0; i--)
            {
                var r = tracked[i];
                if (r == null)
                {
                    tracked.RemoveAt(i);
                    dirty = true;
                    continue;
                }
                if (!r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                }
            }
        }

        private void OnEnable()
        {
            // AddComponent runs OnEnable before Apply has assigned visual, so that first call does
            // nothing.
            if (visual == null)
            {
                return;
            }
            probe = 0;
            Scan(true);
            Sweep();
        }

        private void OnTransformChildrenChanged()
        {
            // Fires only when direct children change; deeper changes are picked up by the periodic
            // probe.
            dirty = true;
        }

        private void LateUpdate()
        {
            Tick();
        }

        /// <summary>
        /// Sweep forced renderers only. The full child scan is a slow probe, run on replacement or
        /// hierarchy change; the periodic probe repeats just that every
        /// <see cref="ProbeFrames"/> active frames.
        /// </summary>
        internal void Tick()
        {
            if (visual == null)
            {
                return;
            }
            if (dirty)
            {
                probe = 0;
                Scan(true);
            }
            else if (++probe >= ProbeFrames)
            {
                probe = 0;
                Scan(false);
            }
            Sweep();
        }

        private void OnDestroy()
        {
            // Restore the captured state of every renderer that still exists.
            foreach (var item in saved)
            {
                if (item.Key != null)
                {
                    // Destroyed renderers are skipped; the rest return to the value captured
                    // before they were first forced off.
                    item.Key.forceRenderingOff = item.Value;
                }
            }
        }
    }
}
