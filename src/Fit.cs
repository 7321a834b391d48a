/*
 * Scales and places a set of art meshes inside a captured support box, then merges them into one
 * mesh with one submesh per part. Build gets the support box from measured geometry or a
 * calibration entry, sizes the art by a Sizing policy, and may slide it toward a recorded contact
 * point. It may then shrink it about an anchor, combine the parts through a bake matrix, and check
 * the result against the support. Products are cached under a quantized string key, and a cache
 * hit is accepted only when its stored bake matrix also matches. Legacy is an uncached variant
 * that sizes against a plain box and can push the art toward a grip point. Both builders record
 * the art's source size, which ScaleOf later reads.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaiLongFogSkins;

/// <summary>
/// Deterministic fit for NaiLong's authored art: scales and places the art parts
/// inside the captured stock support envelope and combines them into one mesh.
/// </summary>
internal static class Fit
{
    /// <summary>
    /// Upper bound on cached products; once reached, new products are returned but not stored, and
    /// nothing is evicted.
    /// </summary>
    private const int CacheLimit = 64;
    /// <summary>
    /// Highest allowed ratio of placed art height to support height, used both by Footprint sizing
    /// and by the final height check.
    /// </summary>
    private const float MaxHeightOverflow = 2.2f;
    /// <summary>
    /// Stretch sizing keeps per-axis scales only while the largest axis ratio is at most this
    /// multiple of the smallest.
    /// </summary>
    private const float MaxAnisotropy = 2.6f;
    private const float MaxContactPush = 0.05f;
    /// <summary>
    /// Largest lateral correction, in world units, applied toward the recorded contact point.
    /// </summary>
    private const float MaxContactLateral = 0.01f;
    private const float NearestTarget = 0.006f;
    /// <summary>
    /// Maps a build key to its product; filled only by Build and never cleared here.
    /// </summary>
    private static readonly Dictionary<string, Product> cache = new();
    /// <summary>
    /// Tags already logged by Collide, so each colliding tag is reported once.
    /// </summary>
    private static readonly HashSet<string> collided = new();
    /// <summary>
    /// Fallback policy that For returns for names that match no special case.
    /// </summary>
    internal static Sizing Mode = Sizing.Footprint;

    /// <summary>
    /// Result of a fit: the combined mesh, per-submesh materials, the support and placed boxes, the
    /// placement scale and shift, contact residuals (signed offset along the normal, lateral
    /// correction applied, nearest-vertex distance), the policy label, and the key and bake it was
    /// built with.
    /// </summary>
    internal sealed record Product(Mesh Mesh, Material[] Materials, Bounds Stock, Bounds Fitted, Vector3 Scale,
        Vector3 Shift, float ContactPlane, float ContactLateral, float Contact3D, string Used, bool Measured,
        string CacheKey, Matrix4x4 Bake);

    /// <summary>
    /// Snapshot of the support measurement: its box, whether it came from readable vertices, and
    /// the scanned-vertex and mesh counts used in the log.
    /// </summary>
    internal readonly struct Stock
    {
        internal readonly Bounds Box;
        internal readonly bool Measured;
        internal readonly int Scanned;
        internal readonly int Meshes;

        internal Stock(Bounds box, bool measured, int scanned, int meshes)
        {
            Box = box;
            Measured = measured;
            Scanned = scanned;
            Meshes = meshes;
        }

        /// <summary>
        /// A null cloud gives a default zero-size box that is not measured, which SupportBox then
        /// rejects unless calibration supplies a box.
        /// </summary>
        internal Stock(Support.Cloud? cloud)
        {
            Box = cloud != null ? cloud.Box : default;
            Measured = cloud != null && cloud.Measured;
            Scanned = cloud == null ? 0 : cloud.Scanned;
            Meshes = cloud == null ? 0 : cloud.Meshes;
        }
    }

    internal enum Sizing
    {
        Footprint = 0,
        Height = 1,
        Stretch = 2,
        Proportional = 3,
        Capped = 4,
    }

    /// <summary>
    /// Picks a sizing policy from an object name after dropping a trailing "(Clone)". For example,
    /// "Crate_Pickup (Clone)" becomes "Crate_Pickup" and gets Height, while an unmatched name gets
    /// Mode.
    /// </summary>
    internal static Sizing For(string? visualName)
    {
        var name = visualName ?? "";
        if (name.EndsWith("(Clone)", System.StringComparison.Ordinal))
            name = name[..^7].TrimEnd();

        return name.EndsWith("_Pickup", System.StringComparison.Ordinal) ? Sizing.Height :
            name == "Consumable_FogRepeller" ? Sizing.Proportional :
            name == "Consumable_FogRepeller_Activated" ? Sizing.Capped : Mode;
    }

    /// <summary>
    /// Single failure path: every check here throws InvalidOperationException with the reason text.
    /// </summary>
    internal static void Require(bool ok, string why) { if (!ok) throw new System.InvalidOperationException(why); }

    // ───── shared geometry ─────
    internal static string V(Vector3 v) => System.FormattableString.Invariant($"({v.x:F4},{v.y:F4},{v.z:F4})");
    /// <summary>
    /// Log formatting only; V uses invariant culture with four decimals.
    /// </summary>
    internal static string D(Bounds b) => "size=" + V(b.size) + " center=" + V(b.center);

    /// <summary>Exact map from <paramref name="child"/>'s frame into its ancestor's frame.</summary>
    internal static Matrix4x4 Relative(Transform ancestor, Transform child)
    {
        // Walks from child up to ancestor, premultiplying each local TRS, so the ancestor's own
        // transform is excluded. Reaching a null parent first means the frame was not an ancestor,
        // and the call throws.
        var m = Matrix4x4.identity;
        while (child != ancestor)
        {
            Require(child != null, "frame is not an ancestor");
            m = Matrix4x4.TRS(child.localPosition, child.localRotation, child.localScale) * m;
            child = child.parent;
        }
        return m;
    }

    /// <summary>Exact oriented transform of a local box.</summary>
    internal static Bounds Box(Matrix4x4 m, Bounds b)
    {
        var c = b.center;
        var e = b.extents;
        // Seeding with the mapped center and then encapsulating all eight mapped corners gives the
        // axis-aligned box of the oriented box. Bits 0, 1 and 2 of i pick the sign of the x, y and
        // z extent.
        var r = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
        for (var i = 0; i < 8; i++)
        {
            var p = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x,
                (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
            Require(float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z), "non-finite bound");
            r.Encapsulate(p);
        }
        return r;
    }

    // The art's source size, taken from the art box of the last build.  ScaleOf reports a
    // mesh's vertex extent relative to it; with no valid source size it reports zero.
    private static Vector3 artSource;
    /// <summary>
    /// Divides the mesh's vertex-box size by the last art source size per axis. For example, source
    /// (0.4,0.5,0.2) and mesh size (0.2,0.25,0.1) give (0.5,0.5,0.5). Before any build, or with a
    /// non-positive axis, it returns zero.
    /// </summary>
    internal static Vector3 ScaleOf(Mesh mesh) =>
        mesh == null || artSource.x <= 0 || artSource.y <= 0 || artSource.z <= 0
            ? Vector3.zero
            : VertexBox(mesh).size is var size ? new(size.x / artSource.x, size.y / artSource.y, size.z / artSource.z) : Vector3.zero;

    // ───── cached combined product (bounded) ─────
    internal static int CachedCount => cache.Count;
    /// <summary>
    /// Linear scan over cached products, comparing by mesh reference.
    /// </summary>
    internal static bool IsCached(Mesh mesh)
    {
        if (mesh == null) return false;
        foreach (var kv in cache) if (kv.Value != null && kv.Value.Mesh == mesh) return true;
        return false;
    }

    /// <summary>
    /// Builds the cache key from the tag, policy, fill, measured flag, part count, support box,
    /// bake translation and 3x3 part, and contact anchor. Bake and box values are rounded to two
    /// decimals, so nearby bakes can share a key, and SameBake then checks them more finely.
    /// </summary>
    internal static string Key(string tag, Sizing mode, float fill, Bounds stock, bool measured, Matrix4x4 bake,
        bool contact, Vector3 anchor, int artVertices)
    {
        var t = bake.GetColumn(3);
        // Turns negative zero into positive zero so both signs of zero yield the same key text.
        static float S(float v) => v == 0 ? 0 : v;
        static Vector3 S3(Vector3 v) => new(S(v.x), S(v.y), S(v.z));
        static string Q(Bounds b) => System.FormattableString.Invariant($"size=({S(b.size.x):F2},{S(b.size.y):F2},{S(b.size.z):F2}) center=({S(b.center.x):F2},{S(b.center.y):F2},{S(b.center.z):F2})");
        var art = string.Format(CultureInfo.InvariantCulture,
            "{0:F2},{1:F2},{2:F2},{3:F2},{4:F2},{5:F2},{6:F2},{7:F2},{8:F2},{9:F2},{10:F2},{11:F2}",
            S(t.x), S(t.y), S(t.z), S(bake.m00), S(bake.m01), S(bake.m02), S(bake.m10), S(bake.m11),
            S(bake.m12), S(bake.m20), S(bake.m21), S(bake.m22));
        return $"{tag}|{mode}|{S(fill):F2}|{(measured ? "v" : "c")}|{artVertices}|{Q(stock)}|" +
            $"bake({art})|{(contact ? "c" + V(S3(anchor)) : "nc")}";
    }

    /// <summary>
    /// Largest absolute difference over the 3x3 rotation-scale block; translation is compared
    /// separately in SameBake.
    /// </summary>
    private static float MaxDiff(Matrix4x4 a, Matrix4x4 b)
    {
        static float Metric(float x, float y) => Mathf.Abs(x - y);
        return Mathf.Max(Mathf.Max(Mathf.Max(Mathf.Max(Mathf.Max(Mathf.Max(Mathf.Max(Mathf.Max(Metric(a.m00, b.m00), Metric(a.m01, b.m01)), Metric(a.m02, b.m02)), Metric(a.m10, b.m10)), Metric(a.m11, b.m11)), Metric(a.m12, b.m12)), Metric(a.m20, b.m20)), Metric(a.m21, b.m21)), Metric(a.m22, b.m22));
    }

    /// <summary>
    /// Two bakes match when translations differ by at most 0.002 in length and no 3x3 element
    /// differs by more than 0.002.
    /// </summary>
    private static bool SameBake(Matrix4x4 a, Matrix4x4 b) =>
        (a.GetColumn(3) - b.GetColumn(3)).magnitude <= 0.002f && MaxDiff(a, b) <= 0.002f;

    /// <summary>
    /// Counts every collision but logs only the first one per tag, because HashSet.Add returns
    /// false for a repeat.
    /// </summary>
    private static void Collide(string tag, Matrix4x4 was, Matrix4x4 now)
    {
        Targets.Stats.Collisions++;
        if (!collided.Add(tag)) return;  // log once per tag
        Plugin.LogSource.LogInfo(System.FormattableString.Invariant($"FIT_COLLIDE tag={tag} dt={(was.GetColumn(3) - now.GetColumn(3)).magnitude:F4} dm={MaxDiff(was, now):F4}"));
    }

    /// <summary>The stock envelope to fit: the combined geometry where it is readable,
    /// otherwise the recorded calibration box.</summary>
    internal static Bounds SupportBox(Support.Cloud stock, StockCalibration.Entry? calib, out bool measured)
    {
        Require(stock != null, "no stock geometry");
        return SupportBox(new Stock(stock), calib, out measured);
    }

    /// <summary>
    /// A measured box wins; otherwise the calibration box is used, and with neither the default
    /// zero-size box fails the size check and throws.
    /// </summary>
    internal static Bounds SupportBox(Stock stock, StockCalibration.Entry? calib, out bool measured)
    {
        measured = stock.Measured;
        var box = stock.Measured ? stock.Box
            : calib != null ? calib.Box : default;
        Require(box.size.x > 0 && box.size.y > 0 && box.size.z > 0, "no readable stock vertex and no original calibration; keeping the stock art");
        return box;
    }

    internal static Product Build(Support.Cloud stock, StockCalibration.Entry? calib, Assets.Part[] parts, string tag,
        Sizing mode, Matrix4x4 bake, float fill = 0.95f)
    {
        Require(stock != null, "no stock geometry");
        return Build(new Stock(stock), calib, parts, tag, mode, bake, fill);
    }

    /// <summary>
    /// On a key hit with a matching bake, the cached product is returned unchanged. On a key hit
    /// with a different bake, the product is rebuilt and returned, but the cache entry is left as
    /// it was.
    /// </summary>
    internal static Product Build(Stock stock, StockCalibration.Entry? calib, Assets.Part[] parts, string tag,
        Sizing mode, Matrix4x4 bake, float fill = 0.95f)
    {
        var support = SupportBox(stock, calib, out var measured);
        var calibAnchor = calib != null && calib.HasContact ? calib.ContactPoint : Vector3.zero;
        var key = Key(tag, mode, fill, support, measured, bake, calib != null && calib.HasContact, calibAnchor, PartCount(parts));
        var replacing = false;
        if (cache.TryGetValue(key, out var hit) && hit != null && hit.Mesh != null)
        {
            if (SameBake(hit.Bake, bake)) { Targets.Stats.Hits++; return hit; }
            Collide(tag, hit.Bake, bake);
            replacing = true;
        }
        Targets.Stats.Builds++;

        // The staging object holds one child per part so Support.Gather can measure them together;
        // it is destroyed in the finally block.
        var staging = new GameObject("NaiLong.staging");
        Mesh? combinedTransfer = null;
        try
        {
            // Deactivated so the temporary renderers are not drawn.
            staging.SetActive(false);
            var art = new Support.Part[parts.Length];
            var relative = new Matrix4x4[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                var n = new GameObject("part" + i);
                n.transform.SetParent(staging.transform, false);
                n.AddComponent<MeshFilter>().sharedMesh = parts[i].Mesh;
                n.AddComponent<MeshRenderer>().sharedMaterial = parts[i].Material;
                art[i] = new Support.Part(n.transform, parts[i].Mesh);
                // Records each part's transform relative to staging, so the combine below can map
                // part vertices into the staging frame.
                relative[i] = Relative(staging.transform, n.transform);
            }
            var artCloud = Support.Gather(staging.transform, art);
            Require(artCloud.Measured, "art mesh has no readable vertex to measure");
            var artBox = artCloud.Box;
            // The shift below puts the art box's bottom-center on the support's bottom-center. For
            // example, support center x 0 with art center x 0.1 at scale 0.5 gives shift.x -0.05;
            // support min y 1.0 with art min y -0.2 gives shift.y 1.1, so the art's lowest point
            // lands at 1.0.
            var scale = Size(support, artBox, mode, fill, out var used, out var capped);

            // Lateral centroid; every vertex still inside the support top.
            var shift = new Vector3(
                support.center.x - artBox.center.x * scale.x,
                support.min.y - artBox.min.y * scale.y,
                support.center.z - artBox.center.z * scale.z);
            float plane = 0, lateral = 0, dist3 = 0;

            if (calib != null && calib.HasContact && artCloud.Points.Count > 0)
            {
                // The contact stage runs only with calibration contact data and at least one art
                // vertex, so ContactPoint and NearestTo have points to scan.
                var u = calib.ContactNormal.normalized;
                const float plateau = 0.0005f;
                const int maxSteps = 50;
                // Slide along the contact normal in 1 mm steps while that brings the nearest
                // art vertex closer to the recorded contact point.  This determines translation
                // only; the physical part is never shortened, clipped, or deformed.
                var bestVertexDistance = float.MaxValue;
                var bestOffset = 0f;
                // Tries offsets of 0 to 0.05 along the normal. An offset is accepted only if it
                // improves the best distance by more than 1e-5, and the search stops once a
                // candidate is worse than the best by more than 0.0005.
                for (var k = 0; k <= maxSteps; k++)
                {
                    var candidate = k / 1000f;
                    var candidateDistance = NearestTo(artCloud, scale,
                        shift + u * candidate, calib.ContactPoint);
                    if (candidateDistance < bestVertexDistance - 1e-5f)
                    {
                        bestVertexDistance = candidateDistance;
                        bestOffset = candidate;
                    }
                    else if (candidateDistance > bestVertexDistance + plateau) break;
                }
                shift += u * bestOffset;
                // Use only the residual lateral offset between the recorded contact point and
                // the art's contact vertex, capped and kept within the stock footprint; never
                // clip or scale the piece.
                var lateralDelta = calib.ContactPoint - ContactPoint(artCloud, scale, shift, u);
                // Removes the component along the normal, leaving only the in-plane error.
                // Movement along the normal was already settled by the slide above.
                lateralDelta -= u * Vector3.Dot(lateralDelta, u);
                // For example, an in-plane error of 0.03 is shortened to 0.01 with the same
                // direction.
                if (lateralDelta.magnitude > MaxContactLateral)
                    lateralDelta = lateralDelta.normalized * MaxContactLateral;
                if (lateralDelta.magnitude > 1e-5f)
                {
                    if (Fits(artCloud, scale, shift + lateralDelta, support))
                    {
                        shift += lateralDelta;
                        lateral = lateralDelta.magnitude;
                    }
                    else
                    {
                        // If the full correction fails Fits, twelve bisection steps find the
                        // largest fraction in [0,1] that still fits, to within 1/4096. That
                        // fraction is applied, or zero if even small steps fail.
                        var through = 0f;
                        var overflow = 1f;
                        for (var k = 0; k < 12; k++)
                        {
                            var middle = (through + overflow) * .5f;
                            if (Fits(artCloud, scale, shift + lateralDelta * middle, support)) through = middle;
                            else overflow = middle;
                        }
                        shift += lateralDelta * through;
                        lateral = lateralDelta.magnitude * through;
                    }
                }

                // Signed gap along the normal between the art's furthest vertex and the recorded
                // point; positive means the art reaches past it.
                plane = Vector3.Dot(ContactPoint(artCloud, scale, shift, u), u) - Vector3.Dot(calib.ContactPoint, u);
                dist3 = NearestTo(artCloud, scale, shift, calib.ContactPoint);
            }

            // Caps scale about the support (or the contact point) instead of about the
            // art origin, so an off-support art origin cannot shrink the product away.
            var capFactor = 1f;
            // Set by Size for Capped and Proportional when the height limit is below the footprint
            // scale. Scale and shift are then multiplied by cap over footprint.
            if (capped)
            {
                var hasContact = calib != null && calib.HasContact && artCloud.Points.Count > 0;
                var normal = hasContact ? calib!.ContactNormal.normalized : Vector3.up;
                // With contact, the anchor is the art vertex furthest along the normal. Without
                // it, the anchor is the support's bottom-center, where the art's bottom-center was
                // placed. Because the anchor is a placed point, scaling about it leaves that point
                // fixed.
                var anchor = hasContact
                    ? ContactPoint(artCloud, scale, shift, normal)
                    : new Vector3(support.center.x, support.min.y, support.center.z);
                // Capped limits to the full support height, Proportional to the filled height. For
                // example, support height 0.1 and art height 0.5 with fill 1 give cap 0.2; against
                // a footprint scale of 0.475 the factor is about 0.421.
                var cap = mode == Sizing.Capped ? Cap(support, artBox, 1f) : Cap(support, artBox, fill);
                capFactor = cap / Footprint(support, artBox, fill);
                shift = anchor + (shift - anchor) * capFactor;
                scale *= capFactor;
                if (hasContact)
                {
                    // The contact residuals are recomputed because the rescale moved every vertex
                    // except the anchor.
                    plane = Vector3.Dot(ContactPoint(artCloud, scale, shift, normal), normal) - Vector3.Dot(calib!.ContactPoint, normal);
                    dist3 = NearestTo(artCloud, scale, shift, calib.ContactPoint);
                }
            }

            // Placement is pure scale plus translation, with no rotation, which matches how
            // Placed, Fits and the contact helpers apply scale and shift per vertex.
            var placement = Matrix4x4.TRS(shift, Quaternion.identity, scale);
            var combine = new CombineInstance[parts.Length];
            // Each part maps part-local, then staging frame, then fitted placement, then the
            // caller's bake. Only submesh 0 of each part mesh is taken.
            for (var i = 0; i < parts.Length; i++)
                combine[i] = new CombineInstance { mesh = parts[i].Mesh, subMeshIndex = 0, transform = bake * placement * relative[i] };
            // 32-bit indices let the merged mesh exceed 65535 vertices.
            var combined = new Mesh { name = "NaiLong.fitted." + System.Math.Abs(key.GetHashCode() % 100_000), indexFormat = IndexFormat.UInt32 };
            combinedTransfer = combined;
            // Unmerged submeshes keep one submesh per part, in part order, matching the materials
            // array.
            combined.CombineMeshes(combine, mergeSubMeshes: false, useMatrices: true, hasLightmapData: false);
            combined.RecalculateBounds();
            // Every upstream part contributes exactly one submesh, so the output order is the
            // renderer slot order.
            Require(combined.vertexCount >= 3 && combined.subMeshCount == parts.Length, "incomplete art combine");
            var materials = new Material[parts.Length];
            // A zero index count means that part's submesh 0 contributed no triangles.
            for (var i = 0; i < parts.Length; i++) { Require(combined.GetIndexCount(i) != 0, "empty submesh " + i); materials[i] = parts[i].Material; }
            // The checks below use the placed art cloud before the bake, so they compare in the
            // support's own frame. The 1e-3 tolerance absorbs rounding from fill and bisection.
            var placed = Placed(artCloud, scale, shift);
            Require(placed.size.x <= support.size.x + 1e-3f && placed.size.z <= support.size.z + 1e-3f, "art exceeds stock footprint");
            Require(placed.min.y >= support.min.y - 1e-3f, "art sinks below the stock support");
            Require(placed.size.y <= support.size.y * MaxHeightOverflow + 1e-3f, "art far taller than stock");
            // Recorded only after all checks pass, so a failed build leaves the previous source
            // size for ScaleOf.
            artSource = artBox.size;
            var product = new Product(combined, materials, support, placed, scale, shift, plane, lateral, dist3, used, measured, key, bake);
            // Clearing the reference hands the mesh to the product, so the finally block no longer
            // destroys it.
            combinedTransfer = null;
            // A replacing build is not cached, so the existing entry for this key stays.
            if (!replacing && cache.Count < CacheLimit)
            {
                cache[key] = product;
                // Keeps the cached mesh from being removed by Unity's unused-asset unloading while
                // only the cache refers to it.
                combined.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            Plugin.LogSource.LogInfo($"FIT {tag} mode={used} support={D(support)} art={D(placed)} " +
                "scale=" + V(scale) + $" supportY[stock={support.min.y:F4} art={placed.min.y:F4}] " +
                $"contact[plane={plane:F4} lateral={lateral:F4} 3d={dist3:F4}] measured={measured} " +
                $"vertices={stock.Scanned}/{stock.Meshes} fill={fill:F2} ratio={placed.size.y / support.size.y:F2} cap={capFactor:F4}");
            return product;
        }
        finally
        {
            // Runs when a check or combine throws after the mesh was created; Unity destroys it at
            // the end of the frame.
            if (combinedTransfer != null) Object.Destroy(combinedTransfer);
            if (staging != null) Object.Destroy(staging);
        }
    }

    /// <summary>Whole-part legacy fit: footprint or height sizing with an optional outward
    /// push toward the grip side; the result is not cached.</summary>
    internal static Product Legacy(Bounds boxUnion, Assets.Part[] parts, string tag, Sizing mode, Matrix4x4 bake,
        Vector3? grip, float fill = 0.95f)
    {
        // Same staging and combine path as Build, but sized against a plain box with no
        // calibration, no cache lookup and no post-combine submesh checks.
        var staging = new GameObject("NaiLong.legacy");
        Mesh? combinedTransfer = null;
        try
        {
            staging.SetActive(false);
            var art = new Support.Part[parts.Length];
            var relative = new Matrix4x4[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                var n = new GameObject("part" + i);
                n.transform.SetParent(staging.transform, false);
                n.AddComponent<MeshFilter>().sharedMesh = parts[i].Mesh;
                n.AddComponent<MeshRenderer>().sharedMaterial = parts[i].Material;
                art[i] = new Support.Part(n.transform, parts[i].Mesh);
                relative[i] = Relative(staging.transform, n.transform);
            }
            var artCloud = Support.Gather(staging.transform, art);
            Require(artCloud.Measured, "legacy: art mesh unreadable");
            var artBox = artCloud.Box;
            // Legacy has no cap stage, so Proportional and Capped fall back to Footprint sizing.
            var m = mode == Sizing.Proportional || mode == Sizing.Capped ? Sizing.Footprint : mode;
            var scale = Size(boxUnion, artBox, m, fill, out var used);
            var shift = new Vector3(
                boxUnion.center.x - artBox.center.x * scale.x,
                boxUnion.min.y - artBox.min.y * scale.y,
                boxUnion.center.z - artBox.center.z * scale.z);
            if (grip.HasValue)
            {
                // Horizontal direction from the box center to the grip; a grip directly above or
                // below the center gives no push.
                var outward = new Vector3(grip.Value.x - boxUnion.center.x, 0, grip.Value.z - boxUnion.center.z);
                if (outward.sqrMagnitude > 1e-8f)
                {
                    // Snaps to the dominant horizontal axis, with ties going to x, signed toward
                    // the grip.
                    var axis = Mathf.Abs(outward.x) >= Mathf.Abs(outward.z) ? new Vector3(Mathf.Sign(outward.x), 0, 0) : new Vector3(0, 0, Mathf.Sign(outward.z));
                    // Half the box size along the chosen axis, so the box center's coordinate plus
                    // this is the box face on the grip side.
                    var face = Mathf.Max(Mathf.Abs(axis.x) > 0 ? boxUnion.size.x : 0, Mathf.Abs(axis.z) > 0 ? boxUnion.size.z : 0) * 0.5f;
                    // Scans every placed art vertex for its furthest coordinate along the axis.
                    var farEdge = float.MinValue;
                    for (var i = 0; i < artCloud.Points.Count; i++)
                    {
                        var p = artCloud.Points[i];
                        var positionInAxis = (p.x * scale.x + shift.x) * axis.x + (p.z * scale.z + shift.z) * axis.z;
                        if (positionInAxis > farEdge) farEdge = positionInAxis;
                    }
                    // Moves the art outward by the gap between its far edge and the box face,
                    // clamped to [0, 0.04]. For example, face at 0.1 and far edge at 0.07 give a
                    // push of 0.03; art already past the face gets none.
                    var push = Mathf.Clamp(Vector3.Dot(boxUnion.center, axis) + face - farEdge, 0, 0.04f);
                    if (push > 1e-5f) shift += axis * push;
                }
            }
            var placement = Matrix4x4.TRS(shift, Quaternion.identity, scale);
            var combine = new CombineInstance[parts.Length];
            for (var i = 0; i < parts.Length; i++)
                combine[i] = new CombineInstance { mesh = parts[i].Mesh, subMeshIndex = 0, transform = bake * placement * relative[i] };
            var combined = new Mesh { name = "NaiLong.legacy." + System.Math.Abs(tag.GetHashCode() % 100_000), indexFormat = IndexFormat.UInt32 };
            combinedTransfer = combined;
            combined.CombineMeshes(combine, mergeSubMeshes: false, useMatrices: true, hasLightmapData: false);
            combined.RecalculateBounds();
            var materials = new Material[parts.Length];
            for (var i = 0; i < parts.Length; i++) materials[i] = parts[i].Material;
            var placed = Placed(artCloud, scale, shift);
            // Marked unmeasured with key "legacy" and zero contact residuals; it is never stored
            // in the cache.
            var legacyProduct = new Product(combined, materials, boxUnion, placed, scale, shift, 0, 0, 0, "legacy/" + used, false, "legacy", bake);
            artSource = artBox.size;
            combinedTransfer = null;
            Plugin.LogSource.LogInfo($"FIT_LEGACY {tag} support={D(boxUnion)} art={D(placed)} scale={V(scale)}");
            return legacyProduct;
        }
        finally
        {
            if (combinedTransfer != null) Object.Destroy(combinedTransfer);
            if (staging != null) Object.Destroy(staging);
        }
    }

    private static int PartCount(Assets.Part[]? parts) => parts == null ? 0 : parts.Length;

    /// <summary>
    /// Uniform scale fitting the filled plan size, the smaller of the x and z ratios; Build divides
    /// the height cap by it to get the cap factor.
    /// </summary>
    private static float Footprint(Bounds stockBox, Bounds art, float fill)
    {
        var target = stockBox.size * fill;
        var u = target.x / art.size.x;
        var v = target.z / art.size.z;
        Require(float.IsFinite(u) && float.IsFinite(v) && u > 0 && v > 0, "degenerate fit scale");
        return Mathf.Min(u, v);
    }

    // Uniform scale that fills `fill` of the stock height.
    private static float Cap(Bounds stockBox, Bounds art, float fill) => stockBox.size.y * fill / art.size.y;

    private static Vector3 Size(Bounds stockBox, Bounds art, Sizing mode, float fill, out string used) =>
        Size(stockBox, art, mode, fill, out used, out _);

    // `capped` marks policies that must be brought down to a height cap: the caller
    // rescales about the support, not about the art origin.
    private static Vector3 Size(Bounds stockBox, Bounds art, Sizing mode, float fill, out string used, out bool capped)
    {
        var target = stockBox.size * fill;
        var u = target.x / art.size.x;
        var v = target.y / art.size.y;
        var w = target.z / art.size.z;
        Require(float.IsFinite(u) && float.IsFinite(v) && float.IsFinite(w), "degenerate fit scale");
        Require(u > 0 && v > 0 && w > 0, "degenerate fit scale");
        var min = Mathf.Min(u, Mathf.Min(v, w));
        var max = Mathf.Max(u, Mathf.Max(v, w));
        var footprint = Mathf.Min(u, w);
        capped = false;
        switch (mode)
        {
            // Both branches return the footprint scale. Only the flag and label differ, and Build
            // applies the actual height reduction.
            case Sizing.Capped:
                // Footprint scale; flag a cap when the full stock height allows less,
                // so the caller rescales to that height.
                if (Cap(stockBox, art, 1f) < footprint)
                {
                    used = "capped-100";
                    capped = true;
                    return new Vector3(footprint, footprint, footprint);
                }
                used = "capped-clear";
                return new Vector3(footprint, footprint, footprint);
            case Sizing.Proportional:
                // Uniform footprint scale; flag a cap when the filled stock height
                // allows less.
                if (Cap(stockBox, art, fill) < footprint)
                {
                    used = "proportional-capped";
                    capped = true;
                    return new Vector3(footprint, footprint, footprint);
                }
                used = "proportional";
                return new Vector3(footprint, footprint, footprint);
            case Sizing.Footprint:
                // Fit within the support's plan footprint, except when that would
                // drive a long piece's height past the overflow bound; then fall
                // back to the uniform minimum scale.
                if (footprint * art.size.y <= stockBox.size.y * MaxHeightOverflow) { used = "footprint"; return new Vector3(footprint, footprint, footprint); }
                break;
            // For example, ratios 0.475, 0.19 and 1.425 give max/min 7.5, beyond 2.6, so Stretch
            // falls to the uniform minimum with label "stretch->uniform".
            case Sizing.Stretch:
                // Existing sizing stays uniform when the axes disagree; only a
                // small anisotropy may stretch.
                if (max <= min * MaxAnisotropy) { used = "stretch"; return new Vector3(u, v, w); }
                break;
        }
        // Height mode reaches here directly, as does any other value not returned above.
        used = mode == Sizing.Stretch ? "stretch->uniform" : "height";
        return new Vector3(min, min, min);
    }

    // The placed art point furthest along u.
    private static Vector3 ContactPoint(Support.Cloud art, Vector3 scale, Vector3 shift, Vector3 u)
    {
        // Returns the zero vector when the cloud has no points; Build only calls this after
        // checking the point count.
        var best = Vector3.zero;
        var value = float.MinValue;
        for (var i = 0; i < art.Points.Count; i++)
        {
            var p = art.Points[i];
            var point = new Vector3(p.x * scale.x + shift.x, p.y * scale.y + shift.y, p.z * scale.z + shift.z);
            var d = Vector3.Dot(point, u);
            if (d > value) { value = d; best = point; }
        }
        return best;
    }

    /// <summary>True when the scaled art's lateral extents and support top fit the stock enclosure.</summary>
    private static bool Fits(Support.Cloud art, Vector3 scale, Vector3 shift, Bounds stockBox)
    {
        // Compares placed width and depth with the support and requires the art's lowest point to
        // stay no more than 1e-3 below the support floor.
        var placed = Placed(art, scale, shift);
        return placed.size.x <= stockBox.size.x + 1e-3f && placed.size.z <= stockBox.size.z + 1e-3f &&
               placed.min.y >= stockBox.min.y - 1e-3f;
    }

    /// <summary>Distance from the placed art's nearest vertex to a point.</summary>
    private static float NearestTo(Support.Cloud art, Vector3 scale, Vector3 shift, Vector3 point)
    {
        // Compares squared distances and takes one square root at the end; an empty cloud returns
        // the square root of float.MaxValue.
        var best = float.MaxValue;
        for (var i = 0; i < art.Points.Count; i++)
        {
            var p = art.Points[i];
            var d = (new Vector3(p.x * scale.x + shift.x, p.y * scale.y + shift.y, p.z * scale.z + shift.z) - point)
                .sqrMagnitude;
            if (d < best) best = d;
        }
        return Mathf.Sqrt(best);
    }

    /// <summary>Exact box of an art cloud after the placement transform.</summary>
    internal static Bounds Placed(Support.Cloud art, Vector3 scale, Vector3 shift)
    {
        var result = new Bounds();
        // Seeding from the first point keeps the default origin box out of the result; an empty
        // cloud returns a zero-size box at the origin.
        var seeded = false;
        for (var i = 0; i < art.Points.Count; i++)
        {
            var p = art.Points[i];
            var placed = new Vector3(p.x * scale.x + shift.x, p.y * scale.y + shift.y, p.z * scale.z + shift.z);
            if (!seeded) { result = new Bounds(placed, Vector3.zero); seeded = true; } else result.Encapsulate(placed);
        }
        return result;
    }

    /// <summary>Actual vertex bounds of a mesh, falling back to its stored bounds.</summary>
    internal static Bounds VertexBox(Mesh mesh)
    {
        // Falls back to the mesh's stored bounds when Support.Vertices gives no vertices.
        var vertices = Support.Vertices(mesh);
        if (vertices == null || vertices.Length == 0) return mesh.bounds;
        var b = new Bounds(vertices[0], Vector3.zero);
        for (var i = 1; i < vertices.Length; i++) b.Encapsulate(vertices[i]);
        return b;
    }
}
