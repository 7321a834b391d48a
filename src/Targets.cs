/*
 * Harmony postfixes on item spawn, first-person wield and pickup state sync pass each item to
 * Apply, which runs Step: find the single known visual root, collect its stock mesh renderers,
 * measure or reuse their bounds, build a replacement with Fit.Build, attach it through BatchVisual
 * and hide the stock parts. Two caches keyed by the visual's instance ID are shared by every call:
 * done lets a later event return early while the attached replacement is still live, and measures
 * skips re-gathering vertices while the stock geometry signature is unchanged. Both caches are
 * capped at 256 entries. Items that cannot be read yet go into the pending queue, which Tick
 * retries every twelfth call until a six-second real-time deadline, and a persistent RetryWatch
 * object is created the first time one is needed. Counters in Stats build up as work happens, and
 * Beat logs what changed since its last line. Install must run before any of the hooks can fire.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameData;
using Gear;
using HarmonyLib;
using UnityEngine;

namespace NaiLongFogSkins {
    internal static class Targets {
        /// <summary>
        /// Persistent item IDs that Step accepts; any other ID makes Step return false before any
        /// hierarchy scan.
        /// </summary>
        internal const uint ConsumableFogRepeller = 117;
        internal const uint FogTurbine = 133;
        internal const uint FogBeacon = 233;
        /// <summary>
        /// Pin used for activated spawns of ConsumableFogRepeller; a match against it is also
        /// passed to BatchVisual.Attach as a flag.
        /// </summary>
        internal const string ActivatedVisual = "Consumable_FogRepeller_Activated";
        /// <summary>
        /// Read here only to print switch=1 or switch=0 in the first-person receipt line.
        /// </summary>
        internal static bool nativeFpMaterial;
        /// <summary>
        /// Bare names (without the clone suffix) that mark a visual root; VisualUnder and the
        /// nested-root check both match against this list.
        /// </summary>
        static readonly string[] VisualNames = {
            "Consumable_FogRepeller", "Consumable_FogRepeller_third",
            "Consumable_FogRepeller_Pickup", "Consumable_FogRepeller_Activated",
            "DefoggerBig", "DefoggerBig_Pickup",
        };
        static readonly uint[] Items = { ConsumableFogRepeller, FogTurbine, FogBeacon };
        /// <summary>
        /// Context keys already logged by Warn; a later exception under the same key is dropped
        /// even if its message differs.
        /// </summary>
        static readonly HashSet<string> warned = new HashSet<string>();
        /// <summary>
        /// Object names already logged by FpsRendering, so each name is reported once per session.
        /// </summary>
        static readonly HashSet<string> fpsSeen = new HashSet<string>();
        /// <summary>
        /// Caps for done and measures; an insert of a new key at the cap prunes first.
        /// </summary>
        const int DoneLimit = 256;
        const int MeasureLimit = 256;

        // Visual roots that already carry a replacement, with the renderer
        // that proves it is still attached.
        sealed class Bound {
            internal Transform Visual;
            internal BatchVisual Marker;
            internal Transform Host;
        }
        /// <summary>
        /// Keyed by the visual root's GetInstanceID; Step reads it for the fast path and
        /// RememberDone writes it after a successful attach.
        /// </summary>
        static readonly Dictionary<int, Bound> done = new Dictionary<int, Bound>();

        // One measured support per visual hierarchy and geometry signature.
        sealed class Measure {
            internal Transform Visual;
            internal int Signature;
            internal Fit.Stock Stock;
        }
        /// <summary>
        /// Keyed by visual instance ID; an entry is reused only when its Signature matches the
        /// current stock parts.
        /// </summary>
        static readonly Dictionary<int, Measure> measures = new Dictionary<int, Measure>();

        /// <summary>
        /// A deferred item gets six seconds of real time from its first Defer, and a retry pass
        /// runs every 12 Tick calls.
        /// </summary>
        const float RetrySeconds = 6f;
        const int RetryFrames = 12;
        /// <summary>
        /// Counts Tick calls between passes and is reset to zero when a pass runs.
        /// </summary>
        static int retryTick;

        // Items whose visual could not be read yet, retried until a deadline.
        sealed class Pending {
            internal Item Item;
            internal uint Id;
            internal float Deadline;
            internal int Tries;
            internal string Why;
            internal string OnlyVisual;
        }
        /// <summary>
        /// Retry queue; Defer drops the oldest entry once it holds more than 64, so it peaks at 65.
        /// </summary>
        static readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Holder for RetryWatch; compared with Unity's null so that a destroyed object is
        /// recreated.
        /// </summary>
        static UnityEngine.GameObject watch;

        /// <summary>
        /// Beat writes at most one line per 30 seconds; the last* fields hold the counter values at
        /// the previous logged beat.
        /// </summary>
        const float BeatSeconds = 30f;
        static float beatAt;
        static int lastSkins, lastFast, lastGathers, lastMeasures;
        static int lastBuilds, lastHits, lastCollisions;
        static int lastRescans, lastScans, lastProbes;
        /// <summary>
        /// Beat reports deltas for ten of these counters; Keeps, FpSyncs and FpFixes are not part
        /// of its line.
        /// </summary>
        internal static class Stats {
            internal static int Skins, Fast, Gathers, Measures, Builds, Hits;
            internal static int Collisions, Rescans, Keeps, Scans, Probes;
            internal static int FpSyncs, FpFixes;
        }

        // Each hook names its owner type; a missing method is a logged warning.
        internal static void Install(Harmony h) {
            // DeclaredMethod finds only methods declared on owner itself, so an inherited method
            // counts as missing and turns into a single warning instead of stopping the other
            // hooks.
            void Hook(Type owner, string method, string patch) {
                try {
                    var m = AccessTools.DeclaredMethod(owner, method)
                        ?? throw new MissingMethodException(owner.FullName, method);
                    // The postfix is looked up by name on Targets; Priority.Last orders it after
                    // postfixes of higher priority on the same method.
                    h.Patch(m, postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Targets), patch)) {
                        priority = Priority.Last,
                    });
                    Plugin.LogSource.LogInfo($"Render hook: {owner.Name}.{method}");
                } catch (Exception ex) { Warn("hook " + owner.Name + "." + method, ex); }
            }
            Hook(typeof(ItemSpawnManager), "SpawnItem", nameof(Spawned));
            Hook(typeof(Gear.CarryItemEquippableFirstPerson), "OnWield", nameof(Wielded));
            Hook(typeof(CarryItemPickup_Core), "OnSyncStateChange", nameof(PickupState));
            Hook(typeof(Player.PlayerBackpackManager), "SetFPSRendering", nameof(FpsRendering));
        }

        /// <summary>
        /// Only the first failure for each context string is logged; contexts that embed an ID,
        /// such as "attach 133", are tracked separately per ID.
        /// </summary>
        static void Warn(string context, Exception ex) {
            if (!warned.Add(context)) return;   // per-frame skips must not flood
            Plugin.LogSource.LogWarning($"SKIN_SKIP {context}: {ex.Message}");
        }

        /// <summary>
        /// Harmony binds __0 and __1 to the first two arguments and __result to the spawned item;
        /// an activated spawn is skinned only for ConsumableFogRepeller and is pinned to
        /// ActivatedVisual, while other modes are not pinned; the event reads e.g.
        /// "spawn/Activated".
        /// </summary>
        static void Spawned(uint __0, ItemMode __1, Item __result) {
            bool activated = __1 == ItemMode.Activated;
            if (activated && __0 != ConsumableFogRepeller) return;
            try { Apply(__result, __0, "spawn/" + __1, activated ? ActivatedVisual : null); }
            catch (Exception ex) { Warn("spawn", ex); }
        }

        // Logs each object the first time the game toggles its first-person rendering.
        static void FpsRendering(GameObject __0, bool __1) {
            try {
                // A null object is recorded and logged once under the name "(null)".
                string target = __0 == null ? "(null)" : __0.name;
                if (fpsSeen.Add(target)) {
                    Plugin.LogSource.LogInfo($"SKIN_FP native SetFPSRendering enabled={__1} object={target}");
                }
            }
            catch (Exception ex) { Warn("fps rendering", ex); }
        }

        // Equipping re-creates the first-person item.
        static void Wielded(Gear.CarryItemEquippableFirstPerson __instance) {
            // IdOf returns 0 when the item has no data block, and Step rejects 0 because it is not
            // in Items.
            try { Apply(__instance, IdOf(__instance), "firstPerson/wield"); }
            catch (Exception ex) { Warn("wield", ex); }
        }

        static void PickupState(CarryItemPickup_Core __instance) {
            try { Apply(__instance, IdOf(__instance), "pickup/state"); }
            catch (Exception ex) { Warn("pickup", ex); }
        }

        static uint IdOf(Item item) {
            var data = item == null ? null : item.ItemDataBlock;
            return data == null ? 0u : data.persistentID;
        }

        // Names ignore the "(Clone)" suffix Unity appends to instantiated prefabs.
        static string Bare(string name) {
            const string clone = "(Clone)";
            return name.EndsWith(clone, StringComparison.Ordinal)
                ? name.Substring(0, name.Length - clone.Length).TrimEnd() : name;
        }

        // The exact visual root under an item.  Nested matches are skipped;
        // two separate roots are an error.
        internal static Transform VisualUnder(Item item) {
            // Scans inactive children too; a match whose ancestor, below the item, also matches is
            // skipped, so only top-level roots count; no match returns null, and a second
            // top-level root throws, which the hook's catch turns into a warning.
            Stats.Scans++;
            Transform visual = null;
            foreach (var tr in item.GetComponentsInChildren<Transform>(true)) {
                if (Array.IndexOf(VisualNames, Bare(tr.name)) < 0) continue;
                bool nested = false;
                for (var p = tr.parent; p != null && p != item.transform; p = p.parent)
                    if (Array.IndexOf(VisualNames, Bare(p.name)) >= 0) { nested = true; break; }
                if (nested) continue;
                if (visual != null && visual != tr) {
                    throw new InvalidOperationException("two visual roots on one item");
                }
                visual = tr;
            }
            return visual;
        }

        /// <summary>
        /// Unpinned entry point; Step runs with retry enabled, and success clears the item from the
        /// queue.
        /// </summary>
        internal static void Apply(Item item, uint id, string eventName) {
            Settled(Step(item, id, eventName, true), item);
        }
        // Pinned form: only the named visual root may be skinned.
        internal static void Apply(Item item, uint id, string eventName, string onlyVisual) {
            Settled(Step(item, id, eventName, true, onlyVisual), item);
        }

        // A settled item leaves the retry queue.
        static bool Settled(bool done, Item item) {
            if (done) {
                for (int i = pending.Count - 1; i >= 0; i--) {
                    if (pending[i].Item == item) pending.RemoveAt(i);
                }
            }
            return done;
        }

        // true means the visual is settled and the item may leave the queue.
        // false means the item was skipped or queued for a retry.
        static bool Step(Item item, uint id, string eventName, bool retry, string onlyVisual = null) {
            if (item == null) return false;
            if (Array.IndexOf(Items, id) < 0) return false;
            var visual = VisualUnder(item);
            if (visual == null) { Defer(item, id, "no known visual node under the item", retry, onlyVisual); return false; }
            // A pin mismatch is warned about and returns false without queueing, because waiting
            // will not change which visual the item carries.
            if (onlyVisual != null && Bare(visual.name) != onlyVisual) {
                Warn($"spawn/{id}", new InvalidOperationException(
                    $"item carries {Bare(visual.name)}, not {onlyVisual}"));
                return false;
            }
            int vid = visual.GetInstanceID();

            // The fast path needs an armed marker whose host renderer is enabled, active and at or
            // under this visual, plus a live recorded host; an entry with a destroyed marker is
            // removed, while a live marker that fails the other tests is left and simply rebuilt
            // over.
            if (done.TryGetValue(vid, out var recorded)) {
                if (recorded == null || recorded.Marker == null) {
                    done.Remove(vid);
                }
                else if (recorded.Marker.Armed
                    && recorded.Marker.Host != null && recorded.Marker.Host.enabled
                    && recorded.Marker.Host.gameObject.activeInHierarchy
                    && (recorded.Marker.Host.transform == visual
                        || recorded.Marker.Host.transform.IsChildOf(visual))
                    && recorded.Host != null) {
                    // The attached replacement is still live under this visual.
                    Stats.Fast++;
                    return true;
                }
            }

            // Collects every stock mesh renderer under the visual: the replacement node, renderers
            // without a shared mesh and shadows-only renderers are left out.
            var stock = new List<(MeshRenderer r, Mesh m)>(8);
            foreach (var r in visual.GetComponentsInChildren<MeshRenderer>(true)) {
                if (r == null || r.name == "NaiLong.Visual") continue;
                var mf = r.GetComponent<MeshFilter>();
                var mesh = mf == null ? null : mf.sharedMesh;
                // r.enabled is deliberately ignored: disabled stock parts still
                // belong to the item's support.
                if (mesh == null) continue;
                if (r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) continue;
                stock.Add((r, mesh));
            }
            if (stock.Count == 0) {
                Defer(item, id, "no stock renderer with a mesh under " + Bare(visual.name) + " yet", retry, onlyVisual);
                return false;
            }

            // Host is the stock renderer with the most vertices
            MeshRenderer host = null, shadowHost = null;
            int bestVerts = -1, bestShadowVerts = -1;
            for (int i = 0; i < stock.Count; i++) {
                var (r, m) = stock[i];
                int v = m.vertexCount;
                if (v > bestVerts) { bestVerts = v; host = r; }
                if (r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off && v > bestShadowVerts) {
                    bestShadowVerts = v; shadowHost = r;
                }
            }
            // The replacement node is later looked up by name under this frame.
            var frame = Support.Frame(host.transform, visual);

            // Key on every stock part identity + transform, not just count.
            int signature = 0;
            for (int i = 0; i < stock.Count; i++)
                signature ^= PartSignature(stock[i].r, stock[i].m);

            Fit.Stock boundsRead = default;
            bool gathered = false;
            // A cached box is used only when the signature matches and its x size is positive; a
            // dead record is removed, and a mismatch falls through to a new gather that overwrites
            // it.
            if (measures.TryGetValue(vid, out var record)) {
                if (record == null || record.Visual == null) measures.Remove(vid);
                else if (record.Signature == signature) {
                    var s = record.Stock.Box;
                    if (s.size.x > 0f) { boundsRead = record.Stock; gathered = true; Stats.Measures++; }
                }
            }
            if (!gathered) {
                var parts = new List<Support.Part>(stock.Count);
                for (int i = 0; i < stock.Count; i++)
                    parts.Add(new Support.Part(stock[i].r.transform, stock[i].m));
                // Gathering reads vertices from the collected parts; the result records whether
                // any vertex was measured and how many were scanned.
                var cloud = Support.Gather(visual, parts);
                boundsRead = new Fit.Stock(cloud.Box, cloud.Measured, cloud.Scanned, cloud.Meshes);
                Stats.Gathers++;
                RememberMeasure(vid, visual, signature, boundsRead);
            }
            var cal = StockCalibration.For(Bare(visual.name));
            // With no measured vertices the calibration box is the only fallback; without one the
            // item is deferred, as later frames may expose readable meshes.
            if (!boundsRead.Measured && cal == null) {
                Defer(item, id, "no readable stock vertex and no original calibration for " + Bare(visual.name), retry, onlyVisual);
                return false;
            }

            // grip is used only in the SKIN log line: the hand marker's origin in visual space
            // and, when calibration has a contact point, its distance to it.
            string grip = "none";
            var marker = HandMarker(visual);
            if (marker != null) {
                var markerPoint = Support.Relative(visual, marker).MultiplyPoint3x4(Vector3.zero);
                grip = cal != null && cal.HasContact
                    ? $"marker={Fit.V(markerPoint)}->surface={Vector3.Distance(markerPoint, cal.ContactPoint):F4}"
                    : "marker=" + Fit.V(markerPoint);
            }

            var sizing = Fit.For(Bare(visual.name));
            var box = boundsRead.Measured ? boundsRead.Box : cal.Box;
            string label = Bare(visual.name) + "/" + sizing;
            var product = Fit.Build(boundsRead, cal, Assets.Parts(), label, sizing,
                Support.Relative(frame, visual), 0.95f);

            // For first-person gear a material set must be built from the host's material; on
            // failure any partial replacement is removed and the item is retried.
            bool nativeGear = FpGearMaterial.Applies(id, Bare(visual.name));
            Material[] fpMaterials = null;
            if (nativeGear) {
                fpMaterials = FpGearMaterial.Build(host, host.sharedMaterial, product.Materials, out var fpReason);
                if (fpReason != null) {
                    Plugin.LogSource.LogInfo($"SKIN_FP material {fpReason}");
                }
                if (fpMaterials == null) {
                    KeepVanilla(vid, visual, frame, host);
                    Defer(item, id,
                        "no native first-person material for " + Bare(visual.name) + " (vanilla kept)",
                        retry, onlyVisual);
                    return false;
                }
            }
            // On attach failure the first-person materials built above are released, then the item
            // falls back to vanilla and is queued for retry.
            try { BatchVisual.Attach(frame, host, shadowHost, product, fpMaterials,
                  Bare(visual.name) == ActivatedVisual); }
            catch (Exception ex) {
                if (fpMaterials != null) FpGearMaterial.Release(fpMaterials);
                KeepVanilla(vid, visual, frame, host);
                Warn($"attach {id}", ex);
                Defer(item, id, "first-person attach failed for " + Bare(visual.name) + " (vanilla kept)", retry, onlyVisual);
                return false;
            }
            // The node may be null, in which case RememberDone stores a null marker and the next
            // Step drops that entry and rebuilds.
            var node = frame.Find("NaiLong.Visual");
            HiddenStock.Apply(visual, node, host.transform);
            // The receipt line prints "?" or -1 for any part of the node, renderer or material
            // that is missing.
            if (nativeGear) {
                var renderer = node == null ? null : node.GetComponent<MeshRenderer>();
                var material = renderer != null && renderer.sharedMaterials.Length > 0
                    ? renderer.sharedMaterials[0] : null;
                Plugin.LogSource.LogInfo($"SKIN_FP receipt id={id} visual={Bare(visual.name)} " +
                    $"stockShader={(host.sharedMaterial != null && host.sharedMaterial.shader != null ? host.sharedMaterial.shader.name : "?")} " +
                    $"skinShader={(material != null && material.shader != null ? material.shader.name : "?")} " +
                    $"source={FpGearMaterial.TemplateSource} " +
                    $"material={(material == null ? "?" : material.name)} " +
                    $"layer={(node == null ? -1 : node.gameObject.layer)}/{(host == null ? -1 : host.gameObject.layer)} " +
                    $"parent={(node == null || node.parent == null ? "?" : node.parent.name)} " +
                    $"offset={(node == null ? -1f : node.localPosition.magnitude):F6} " +
                    $"slots={(renderer == null ? 0 : renderer.sharedMaterials.Length)} " +
                    $"switch={(nativeFpMaterial ? 1 : 0)}");
            }
            RememberDone(vid, visual,
                node == null ? null : node.GetComponent<BatchVisual>(), host.transform);
            Stats.Skins++;
            Plugin.LogSource.LogInfo($"SKIN {eventName} id={id} visual={Bare(visual.name)} stock={stock.Count} host={host.name} " +
                $"frame={frame.name} support={Fit.D(box)} vertices={boundsRead.Scanned}/{boundsRead.Meshes} " +
                $"calib={(cal != null ? "yes" : "no")} " +
                $"grip={grip} contact[plane={product.ContactPlane:F4} lateral={product.ContactLateral:F4} " +
                $"3d={product.Contact3D:F4}] " +
                $"parts={product.Materials.Length} fpGear={(nativeGear ? "native" : "standard")}");
            // The watch is ensured after success as well as in Defer.
            EnsureWatch();
            return true;
        }

        // Removes any replacement and hidden-stock state so the original look stays.
        static void KeepVanilla(int vid, Transform visual, Transform frame, MeshRenderer host) {
            done.Remove(vid);
            var mine = frame == null ? null : frame.Find("NaiLong.Visual");
            var batch = mine == null ? null : mine.GetComponent<BatchVisual>();
            if (batch != null) {
                batch.KeepNative();
                UnityEngine.Object.Destroy(mine.gameObject);
            }
            var hidden = visual == null ? null : visual.GetComponent<HiddenStock>();
            if (hidden != null) {
                UnityEngine.Object.Destroy(hidden);
            }
            Stats.Keeps++;
        }

        // Geometry includes scale, so such a pass misses and re-measures.
        static int PartSignature(MeshRenderer renderer, Mesh mesh) {
            var t = renderer.transform;
            var p = t.localPosition;
            var s = t.localScale;
            var e = t.localRotation.eulerAngles;
            int sig = Step100(p.x) * 397 ^ Step100(p.y) * 31 ^ Step100(p.z)
                ^ Step100(s.x) * 17 ^ Step100(s.y) * 61 ^ Step100(s.z)
                ^ Step100(e.x) * 11 ^ Step100(e.y) * 23 ^ Step100(e.z) * 7;
            return renderer.GetInstanceID() * 397 ^ mesh.GetInstanceID() ^ sig * 1000003;
        }
        static int Step100(float v) {
            return (int)(System.Math.Round(v * 100f));
        }

        // Bounded caches: drop dead entries first, then one arbitrary live entry.
        static void RememberMeasure(int vid, Transform visual, int signature, Fit.Stock stock) {
            if (!measures.ContainsKey(vid) && measures.Count >= MeasureLimit) PruneMeasures();
            measures[vid] = new Measure { Visual = visual, Signature = signature, Stock = stock };
        }
        static void RememberDone(int vid, Transform visual, BatchVisual marker, Transform host) {
            if (!done.ContainsKey(vid) && done.Count >= DoneLimit) PruneDone();
            done[vid] = new Bound { Visual = visual, Marker = marker, Host = host };
        }

        /// <summary>
        /// Dead entries are those whose bound, marker or visual compares null under Unity; if none
        /// are dead, the first enumerated key is removed, which is arbitrary Dictionary order.
        /// </summary>
        static void PruneDone() {
            if (done.Count < DoneLimit) return;
            var dead = new List<int>(4);
            foreach (var p in done) {
                var b = p.Value;
                if (b == null || b.Marker == null || b.Visual == null) dead.Add(p.Key);
            }
            for (int i = 0; i < dead.Count; i++) done.Remove(dead[i]);
            if (done.Count < DoneLimit) return;
            int any = 0; bool have = false;
            foreach (var p in done) { any = p.Key; have = true; break; }
            if (have) done.Remove(any);
        }
        /// <summary>
        /// Same two-stage prune as PruneDone, where an entry is dead when its record or visual is
        /// gone.
        /// </summary>
        static void PruneMeasures() {
            if (measures.Count < MeasureLimit) return;
            var dead = new List<int>(4);
            foreach (var p in measures) {
                var m = p.Value;
                if (m == null || m.Visual == null) dead.Add(p.Key);
            }
            for (int i = 0; i < dead.Count; i++) measures.Remove(dead[i]);
            if (measures.Count < MeasureLimit) return;
            int any = 0; bool have = false;
            foreach (var p in measures) { any = p.Key; have = true; break; }
            if (have) measures.Remove(any);
        }

        // Where the right hand holds the item.
        static Transform HandMarker(Transform visual) {
            foreach (var tr in visual.GetComponentsInChildren<Transform>(true)) {
                if (tr == null || Bare(tr.name) != "RightHand") continue;
                bool nested = false;
                for (var p = tr.parent; p != null && p != visual; p = p.parent)
                    if (Bare(p.name) == "RightHand") { nested = true; break; }
                if (!nested) return tr;
            }
            return null;
        }

        /// <summary>
        /// DontDestroyOnLoad keeps the retry driver alive across scene loads.
        /// </summary>
        static void EnsureWatch() {
            if (watch != null) return;
            watch = new UnityEngine.GameObject("NaiLong.Retry");
            UnityEngine.Object.DontDestroyOnLoad(watch);
            watch.AddComponent<RetryWatch>();
        }

        /// <summary>
        /// A repeat defer for a queued item only updates Why and fills in a missing pin; its
        /// deadline and try count stay, so the six seconds run from the first defer.
        /// </summary>
        static void Defer(Item item, uint id, string why, bool retry, string onlyVisual = null) {
            if (!retry) return;
            for (int i = 0; i < pending.Count; i++) {
                if (pending[i].Item == item) { pending[i].Why = why;
                    if (pending[i].OnlyVisual == null) pending[i].OnlyVisual = onlyVisual; return; }
            }
            if (pending.Count > 64) pending.RemoveAt(0);
            EnsureWatch();
            pending.Add(new Pending { Item = item, Id = id,
                Deadline = UnityEngine.Time.realtimeSinceStartup + RetrySeconds, Why = why,
                OnlyVisual = onlyVisual });
        }

        /// <summary>
        /// Each call counts as one step; only every twelfth call runs a pass, so at one call per
        /// frame at 60 fps a pass runs every 0.2 s, about 30 passes before the deadline.
        /// </summary>
        internal static void Tick() {
            if (pending.Count == 0) return;
            if (++retryTick < RetryFrames) return;
            retryTick = 0;
            // Iterates backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = pending.Count - 1; i >= 0; i--) {
                var p = pending[i];
                // A destroyed item compares null under Unity and is dropped without a warning.
                if (p.Item == null) { pending.RemoveAt(i); continue; }
                p.Tries++;
                bool done;
                // An exception removes the entry so a failing item is not retried every pass.
                try { done = Step(p.Item, p.Id, "retry", false, p.OnlyVisual); }
                catch (Exception ex) { Warn($"retry {p.Id}", ex); pending.RemoveAt(i); continue; }
                if (done) {
                    Plugin.LogSource.LogInfo($"SKIN_LATE id={p.Id} after {p.Tries} retry pass(es): {p.Why}");
                    pending.RemoveAt(i);
                    continue;
                }
                // A pinned item whose visual has changed to another known root can never match, so
                // it is dropped at once instead of waiting for the deadline.
                if (p.OnlyVisual != null) {
                    // The item now carries a different visual than the pinned one.
                    var now = VisualUnder(p.Item);
                    if (now != null && Bare(now.name) != p.OnlyVisual) {
                        Warn($"retry {p.Id}", new InvalidOperationException(
                            $"queued pin {p.OnlyVisual}, item carries {Bare(now.name)}"));
                        pending.RemoveAt(i); continue;
                    }
                }
                // realtimeSinceStartup keeps running while timeScale is 0.
                if (UnityEngine.Time.realtimeSinceStartup >= p.Deadline) {
                    Warn($"visual for {p.Id}", new InvalidOperationException(
                        $"{p.Why} (gave up after {p.Tries} passes)"));
                    pending.RemoveAt(i);
                }
            }
        }

        // One line per 30 s, and only when something actually happened since
        // the last beat.
        internal static void Beat() {
            float t = UnityEngine.Time.realtimeSinceStartup;
            if (t < beatAt) return;
            beatAt = t + BeatSeconds;

            int skins = Stats.Skins - lastSkins;
            int fast = Stats.Fast - lastFast;
            int gathers = Stats.Gathers - lastGathers;
            int measures = Stats.Measures - lastMeasures;
            int builds = Stats.Builds - lastBuilds;
            int hits = Stats.Hits - lastHits;
            int collisions = Stats.Collisions - lastCollisions;
            int rescans = Stats.Rescans - lastRescans;
            int scans = Stats.Scans - lastScans;
            int probes = Stats.Probes - lastProbes;
            // Deltas are differences of counters, so the OR is zero only when every one of them is
            // zero.
            if ((skins | fast | gathers | measures | builds | hits | collisions | rescans | scans | probes) == 0) return;

            lastSkins = Stats.Skins; lastFast = Stats.Fast; lastGathers = Stats.Gathers;
            lastMeasures = Stats.Measures;
            lastBuilds = Stats.Builds; lastHits = Stats.Hits;
            lastCollisions = Stats.Collisions; lastRescans = Stats.Rescans;
            lastScans = Stats.Scans; lastProbes = Stats.Probes;
            // Baselines are updated before this check, so counts from a window with no log source
            // are not carried over.
            if (Plugin.LogSource == null) return;
            Plugin.LogSource.LogInfo(
                $"SKIN_PERF skins={skins} fast={fast} gathers={gathers} measureHits={measures} " +
                $"builds={builds} fitHits={hits} collisions={collisions} rescans={rescans} " +
                $"scans={scans} probes={probes}");
        }
    }
}
