/*
 * Measures item meshes in a chosen reference frame and keeps fixed reference measurements for
 * comparison. StockCalibration looks up a stored row by visual name, after stripping a trailing
 * "(Clone)". Support.Gather takes node/mesh pairs and maps each vertex into the frame's local
 * space through Relative. It accumulates the results in a Cloud, and meshes whose vertices cannot
 * be read add only their transformed bounds. Vertex copies are cached per mesh instance ID, up to
 * 64 entries, evicted in insertion order. Cloud.TrySurface then reports how far the gathered shape
 * reaches along a horizontal direction.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
namespace NaiLongFogSkins
{
    internal static class StockCalibration
    {
        /// <summary>
        /// One stored measurement per visual. Only the first table row sets contact data; the other
        /// rows leave HasContact false and the contact fields at zero.
        /// </summary>
        internal sealed class Entry
        {
            internal string Visual; internal Vector3 Min, Max;
            internal int Vertices, Triangles; internal bool HasContact;
            internal Vector3 ContactPoint, ContactNormal; internal float GripToSurface;
            /// <summary>
            /// Rebuilds the bounds from the corners, e.g. for the first row center x = (-.171021 +
            /// .172485) / 2 = .000732 and size x = .343506.
            /// </summary>
            internal Bounds Box { get { return new Bounds((Min + Max) * .5f, Max - Min); } }
        }
        private static readonly Entry[] table = new[]
        {
            new Entry{ Visual="Consumable_FogRepeller", Min=new Vector3(-.171021f,.000013f,-.154297f), Max=new Vector3(.172485f,.197388f,.172607f), Vertices=17895, Triangles=12523,
                HasContact=true, ContactPoint=new Vector3(.078003f,.179932f,-.154297f), ContactNormal=new Vector3(.112286f,.056733f,-.992055f), GripToSurface=.111877f},
            new Entry{ Visual="Consumable_FogRepeller_third", Min=new Vector3(-.171021f,.000013f,-.154297f), Max=new Vector3(.172485f,.197388f,.172607f), Vertices=17895, Triangles=12523},
            new Entry{ Visual="Consumable_FogRepeller_Pickup", Min=new Vector3(-.164712f,.000011f,-.147189f), Max=new Vector3(.166095f,.166205f,.149403f), Vertices=5403, Triangles=4163},
            new Entry{ Visual="Consumable_FogRepeller_Activated", Min=new Vector3(-.171137f,-.000004f,-.151304f), Max=new Vector3(.172449f,.223500f,.174122f), Vertices=5940, Triangles=4163}
        };
        /// <summary>
        /// A null name is treated as empty. The 7-character "(Clone)" suffix is cut and trailing
        /// spaces trimmed, so "Consumable_FogRepeller (Clone)" matches the first row. Matching is
        /// exact and case-sensitive, and null is returned when no row matches.
        /// </summary>
        internal static Entry For(string visualName)
        {
            string n = visualName ?? "";
            if (n.EndsWith("(Clone)", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 7).TrimEnd();
            for (int i = 0; i < table.Length; i++) if (table[i].Visual == n) return table[i];
            return null;
        }
    }
    internal static class Support
    {
        internal readonly struct Part
        {
            internal readonly Transform Node; internal readonly Mesh Mesh;
            internal Part(Transform node, Mesh mesh) { Node = node; Mesh = mesh; }
        }
        /// <summary>
        /// Points and Box are in frame space. Meshes counts parts that have both a node and a mesh,
        /// Scanned counts those whose vertices were read, and Legacy counts those that contributed
        /// only bounds.
        /// </summary>
        internal sealed class Cloud
        {
            internal Bounds Box; bool has;
            internal int Meshes, Scanned, Legacy;
            internal readonly List<Vector3> Points = new List<Vector3>(20000);
            internal bool Measured { get { return Scanned > 0; } }
            internal void Add(Vector3 p)
            {
                // Non-finite points are dropped so a single NaN cannot corrupt the box. The first
                // accepted point seeds a zero-size box.
                if (!float.IsFinite(p.x) || !float.IsFinite(p.y) || !float.IsFinite(p.z)) return;
                if (!has) { Box = new Bounds(p, Vector3.zero); has = true; } else Box.Encapsulate(p);
                Points.Add(p);
            }
            /// <summary>
            /// Only the center is checked for finiteness. Bounds grow Box but never Points, so once
            /// any mesh was scanned, TrySurface ignores bounds-only meshes.
            /// </summary>
            internal void AddBox(Bounds b)
            {
                if (!float.IsFinite(b.center.x) || !float.IsFinite(b.center.y) || !float.IsFinite(b.center.z)) return;
                if (!has) { Box = new Bounds(b.center, b.size); has = true; } else Box.Encapsulate(b);
            }
            /// <summary>
            /// The direction is flattened onto the XZ plane, so (1,5,0) becomes (1,0,0) and the
            /// result is the largest x. A purely vertical or zero direction returns false. With
            /// scanned points, the result is the maximum dot product over every point; otherwise it
            /// is the maximum over the box corners.
            /// </summary>
            internal bool TrySurface(Vector3 dir, out float projection)
            {
                projection = float.MinValue; dir.y = 0f;
                if (dir.sqrMagnitude < 1e-12f) return false;
                dir.Normalize();
                if (Measured && Points.Count > 0)
                {
                    for (int i = 0; i < Points.Count; i++)
                    {
                        float v = Vector3.Dot(Points[i], dir);
                        if (v > projection) projection = v;
                    }
                    return true;
                }
                Vector3 c = Box.center, e = Box.extents;
                // A box that was never grown has zero extents, so the corner test has nothing to
                // measure.
                if (e.sqrMagnitude <= 0f) return false;
                for (int x = 0; x < 8; x++)
                {
                    // Bits 0, 1 and 2 of x pick the sign on x, y and z, e.g. x = 5 (binary 101)
                    // gives (+x, -y, +z).
                    Vector3 p = c + new Vector3((x & 1) == 0 ? -e.x : e.x,
                                                (x & 2) == 0 ? -e.y : e.y,
                                                (x & 4) == 0 ? -e.z : e.z);
                    float v = Vector3.Dot(p, dir);
                    if (v > projection) projection = v;
                }
                return projection > float.MinValue;
            }
        }
        /// <summary>
        /// Cached copy of a mesh's vertices plus the count and bounds used to detect that the mesh
        /// changed.
        /// </summary>
        internal sealed class Entry
        {
            internal int Count; internal Bounds Box; internal Vector3[] Verts;
        }
        /// <summary>
        /// RelativeHops caps each parent walk in Relative.
        /// </summary>
        const int CacheLimit = 64, RelativeHops = 64;
        static readonly Dictionary<int, Entry> cache = new Dictionary<int, Entry>();
        static readonly Queue<int> order = new Queue<int>();

        /// <summary>
        /// A cached copy is reused only while the instance ID, vertex count and bounds still match.
        /// Empty results are cached too, so an unreadable mesh is not retried until its count or
        /// bounds change. Callers receive null instead of an empty array. A failure while reading
        /// count or bounds returns null without caching.
        /// </summary>
        internal static Vector3[] Vertices(Mesh mesh)
        {
            if (mesh == null) return null;
            int count; Bounds box;
            try { count = mesh.vertexCount; box = mesh.bounds; } catch { return null; }
            int id = mesh.GetInstanceID(); Entry e;
            if (cache.TryGetValue(id, out e) && e != null && e.Verts != null
                && e.Count == count && SameBox(e.Box, box)) return e.Verts.Length != 0 ? e.Verts : null;

            bool readable; try { readable = mesh.isReadable; } catch { readable = false; }
            Vector3[] result = Array.Empty<Vector3>();
            if (readable && count > 0)
            {
                try
                {
                    var native = mesh.vertices;
                    int got = native == null ? 0 : native.Length;
                    if (got > 0) { result = new Vector3[got]; for (int i = 0; i < got; i++) result[i] = native[i]; }
                }
                catch { result = Array.Empty<Vector3>(); }
            }
            // Eviction happens only for a new ID. Re-storing an existing ID overwrites it in place
            // and keeps its old queue position.
            if (cache.Count >= CacheLimit && !cache.ContainsKey(id)) EvictOldest();
            if (!cache.ContainsKey(id)) order.Enqueue(id);
            cache[id] = new Entry { Count = count, Box = box, Verts = result };
            return result.Length != 0 ? result : null;
        }
        /// <summary>
        /// A squared tolerance of 1e-6 allows a difference of up to 0.001 in length.
        /// </summary>
        static bool SameBox(Bounds a, Bounds b)
        {
            return (a.center - b.center).sqrMagnitude <= 1e-6f && (a.size - b.size).sqrMagnitude <= 1e-6f;
        }
        /// <summary>
        /// Queued IDs that are no longer cached are skipped. If the queue runs dry, an arbitrary
        /// key is removed instead.
        /// </summary>
        static void EvictOldest()
        {
            while (order.Count > 0) { int old = order.Dequeue(); if (cache.Remove(old)) return; }
            foreach (int first in cache.Keys) { cache.Remove(first); return; }
        }
        /// <summary>
        /// Returns the matrix that maps node-local coordinates into frame-local ones. Each step
        /// puts the parent's TRS on the left, so a node directly under frame with localPosition
        /// (0,1,0) yields a translation by (0,1,0). If frame is the node itself, the result is
        /// identity. When frame sits below node, the walk runs from frame upward and the result is
        /// inverted.
        /// </summary>
        internal static Matrix4x4 Relative(Transform frame, Transform node)
        {
            if (frame == null || node == null) throw new InvalidOperationException("support frame missing");
            var up = Matrix4x4.identity;
            var cur = node;
            for (int i = 0; cur != null && cur != frame && i < RelativeHops; i++, cur = cur.parent)
                up = Matrix4x4.TRS(cur.localPosition, cur.localRotation, cur.localScale) * up;
            if (cur == frame) return up;

            var down = Matrix4x4.identity;
            cur = frame;
            for (int i = 0; cur != null && cur != node && i < RelativeHops; i++, cur = cur.parent)
                down = Matrix4x4.TRS(cur.localPosition, cur.localRotation, cur.localScale) * down;
            if (cur == node) return down.inverse;

            // Defensive cross-branch fallback; it remains correct in global space.
            return frame.worldToLocalMatrix * node.localToWorldMatrix;
        }
        /// <summary>
        /// A null frame yields an empty Cloud. The loop applies only the top three matrix rows,
        /// treating each vertex as an affine point.
        /// </summary>
        internal static Cloud Gather(Transform frame, IReadOnlyList<Part> parts)
        {
            var c = new Cloud();
            if (frame == null) return c;
            for (int p = 0; p < parts.Count; p++)
            {
                var node = parts[p].Node; var mesh = parts[p].Mesh;
                if (node == null || mesh == null) continue;
                ++c.Meshes;
                var delta = Relative(frame, node);
                var verts = Vertices(mesh);
                if (verts == null || verts.Length == 0)
                {
                    // Never silently treat an unreadable asset as geometry we proved.
                    c.AddBox(Fit.Box(delta, mesh.bounds)); ++c.Legacy;
                    continue;
                }
                for (int i = 0; i < verts.Length; i++)
                {
                    var q = verts[i];
                    c.Add(new Vector3(
                        delta.m00 * q.x + delta.m01 * q.y + delta.m02 * q.z + delta.m03,
                        delta.m10 * q.x + delta.m11 * q.y + delta.m12 * q.z + delta.m13,
                        delta.m20 * q.x + delta.m21 * q.y + delta.m22 * q.z + delta.m23));
                }
                ++c.Scanned;
            }
            return c;
        }

        /// <summary>
        /// Unity's overloaded != makes a destroyed host count as missing, so the fallback is used.
        /// </summary>
        internal static Transform Frame(Transform host, Transform fallback)
        {
            return host != null ? host : fallback;
        }
    }
}
