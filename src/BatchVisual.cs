namespace NaiLongFogSkins;

using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The visible artwork, held on a child object of the body. The object stays switched
/// off while it is built and is switched on last, so no camera ever sees a half-wired
/// renderer. While the visual is armed, the native renderer is hidden through
/// forceRenderingOff. Its previous value is restored on release.
/// </summary>
public sealed class BatchVisual : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop builds the managed wrapper of this injected type through this pointer
    /// constructor.
    /// </summary>
    public BatchVisual(IntPtr ptr) : base(ptr) { }

    /// <summary>Whether this visual has been attached and armed.</summary>
    internal bool Armed { get { return armed; } }
    internal MeshRenderer Host { get { return original; } }

    /// <summary>First-person overlay materials, released through FpGearMaterial.</summary>
    private Material[] fp;
    private bool fpSynced;
    /// <summary>Whether ground placement is verified each frame.</summary>
    private bool deployed;
    /// <summary>Bounds of the art mesh vertices, measured once.</summary>
    private Bounds artFrame;
    /// <summary>Stock bounds, in the host's own frame.</summary>
    private Bounds stockFrame;
    private bool framesRead;
    /// <summary>Total vertical lift applied so far, in metres.</summary>
    private float liftTotal;
    private bool skipLogged;

    /// <summary>Number of lifts applied.</summary>
    internal int Lifts;

    /// <summary>
    /// Reuses a child named NaiLong.Visual when it carries a BatchVisual, and throws when a child
    /// of that name lacks one. On failure, only a child created in this call is destroyed.
    /// </summary>
    internal static void Attach(Transform body, MeshRenderer source, Renderer shadowFrom,
        Fit.Product product, Material[] fp, bool deployedForm)
    {
        GameObject go = null;
        var existing = body.Find("NaiLong.Visual");
        bool created = existing == null;
        try {
            Transform transform = existing;
            if (created) {
                go = new GameObject("NaiLong.Visual");
                go.SetActive(false);
                transform = go.transform;
                transform.SetParent(body, false);
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>();
                go.AddComponent<BatchVisual>();
            } else if (transform.GetComponent<BatchVisual>() == null) {
                throw new InvalidOperationException("foreign child shares the skin name");
            }
            var behaviour = transform.GetComponent<BatchVisual>()
                ?? throw new InvalidOperationException("skin child has no marker");
            var mf = transform.GetComponent<MeshFilter>()
                ?? throw new InvalidOperationException("skin child has no MeshFilter");
            var mr = transform.GetComponent<MeshRenderer>()
                ?? throw new InvalidOperationException("skin child has no MeshRenderer");
            var expected = fp ?? product.Materials;
            // The mesh and materials are written only when they differ. Two null arrays compare
            // unequal, so they are always rewritten.
            if (mf.sharedMesh != product.Mesh || !SameMaterials(mr.sharedMaterials, expected)) {
                mr.sharedMaterials = expected;
                mf.sharedMesh = product.Mesh;
            }
            // This checks that the assignment took hold. A mismatch aborts the attach.
            if (mf.sharedMesh != product.Mesh
                || mr.sharedMaterials.Length != expected.Length) {
                throw new InvalidOperationException("skin child incomplete");
            }
            var stale = behaviour.fp;
            // The new array is stored before the old one is released, so the behaviour never holds
            // a released array. The same array passed again is kept, not released.
            behaviour.fp = fp;
            if (stale != null && stale != fp) {
                FpGearMaterial.Release(stale);
            }
            // A new mesh or a new host means the stored bounds and lifts no longer apply.
            bool changedMesh = behaviour.Product == null
                || behaviour.Product.Mesh != product.Mesh
                || behaviour.original != source;
            behaviour.Product = product;
            behaviour.deployed = deployedForm;
            if (changedMesh) {
                behaviour.framesRead = false; behaviour.skipLogged = false;
                behaviour.liftTotal = 0f;
                // This undoes earlier lifts so the position agrees with liftTotal, which restarts
                // at zero.
                mr.transform.localPosition = Vector3.zero;
            }
            if (created) {
                behaviour.original = source; behaviour.deployed = deployedForm; behaviour.Product = product; behaviour.visual = mr;
                // This is read before Own sets forceRenderingOff, so Release restores the value
                // from before the skin.
                behaviour.savedOff = source.forceRenderingOff;
                behaviour.MirrorStock(source, shadowFrom, mr);
                behaviour.armed = true;
                // Follow runs before activation, so the first visible frame already has the host's
                // enabled state and layer.
                behaviour.Follow();
                // Home pose of the host, for SKIN_PLACE.
                go.SetActive(true);
                behaviour.hostPos = source.transform.localPosition; behaviour.hostRot = source.transform.localRotation; behaviour.hostScale = source.transform.localScale;
            } else {
                // Release still sees the old host here, so that host gets its own saved value back
                // before the switch.
                if (behaviour.original != source) {
                    behaviour.Release(); behaviour.original = source; behaviour.savedOff = source.forceRenderingOff;
                    behaviour.MirrorStock(source, shadowFrom, mr);
                    behaviour.hostPos = source.transform.localPosition; behaviour.hostRot = source.transform.localRotation; behaviour.hostScale = source.transform.localScale;
                }
                // This re-arms a visual that KeepNative disarmed.
                behaviour.armed = true; behaviour.visual = mr; behaviour.Follow();
            }
            // The native renderer is hidden now rather than at the next LateUpdate.
            behaviour.Own();
        } catch {
            if (go != null) UnityEngine.Object.Destroy(go);
            throw;
        }
    }

    /// <summary>The cast mode comes from the shadow source, and the receive mode from the
    /// native renderer. Without a shadow source, the skin casts no shadow.</summary>
    private void MirrorStock(MeshRenderer source, Renderer shadowFrom, MeshRenderer self)
    {
        self.shadowCastingMode = shadowFrom == null
            ? ShadowCastingMode.Off
            : shadowFrom.shadowCastingMode;
        self.receiveShadows = source.receiveShadows;
    }

    private static bool SameMaterials(Material[] actual, Material[] expected)
    {
        if (actual == null || expected == null || actual.Length != expected.Length) return false;
        for (int i = 0; i < expected.Length; i++) {
            if (actual[i] != expected[i]) return false;
        }
        return true;
    }

    /// <summary>Releases the first-person overlay materials through FpGearMaterial.</summary>
    private void ReleaseFp()
    {
        if (fp == null) return;
        var mats = fp;
        fp = null; fpSynced = false;
        FpGearMaterial.Release(mats);
    }

    /// <summary>
    /// Runs after every Update, once the host renderer's state for the frame is set.
    /// </summary>
    private void LateUpdate()
    {
        // A disarmed visual stops re-hiding the native renderer.
        if (!armed) { return; }
        Follow();
        // This runs every frame, so the native renderer is hidden again if anything turns it back
        // on.
        Own();
        if (fp != null && original != null && visual != null) SyncProjection();
        if (deployed) VerifyPlacement();
        // Report placement once, after 90 frames.
        if (!announced && ++frames >= 90) {
            announced = true;
            if (original != null && visual != null) {
                var t = original.transform;
                // Metres and degrees are summed, with degrees divided by 1000. For example, 0.01 m
                // plus 5° gives 0.01 + 0.005 = 0.015.
                float drift = Vector3.Distance(t.localPosition, hostPos)
                    + Quaternion.Angle(t.localRotation, hostRot) / 1000f
                    + Vector3.Distance(t.localScale, hostScale);
                Plugin.LogSource.LogInfo($"SKIN_PLACE host={original.name} hostEnabled={original.enabled} "
                    + $"hostWorld={Describe(original)} artEnabled={visual.enabled} artWorld={Describe(visual)} "
                    + $"follow=childOfHost hostLocalDrift={drift:F5} artLocal={Fit.V(visual.transform.localPosition)} "
                    + $"artParent={visual.transform.parent?.name}");
            }
        }
    }

    /// <summary>Compares the lowest point of the artwork with that of the stock model,
    /// in the host's frame. When the artwork sits lower or higher, this lifts it, within
    /// a fixed budget.</summary>
    internal void VerifyPlacement()
    {
        if (original == null || visual == null) return;
        if (!visual.enabled) return;
        if (!original.enabled) return;
        var mesh = Product?.Mesh;
        if (mesh == null) return;
        // Bounds are measured once per mesh and host. Attach clears framesRead when either
        // changes.
        if (!framesRead) {
            if (Product == null) return;
            var b = Product.Bake;
            // Only an identity bake is compared. With any other bake, the child is left
            // untouched and the reason is logged.
            const float eps = 0.001f;
            // Only the 3x3 part is tested, so translation in the bake does not matter.
            bool identity =
                Mathf.Abs(b.m00 - 1f) <= eps && Mathf.Abs(b.m11 - 1f) <= eps && Mathf.Abs(b.m22 - 1f) <= eps
                && Mathf.Abs(b.m01) <= eps && Mathf.Abs(b.m02) <= eps
                && Mathf.Abs(b.m10) <= eps && Mathf.Abs(b.m12) <= eps
                && Mathf.Abs(b.m20) <= eps && Mathf.Abs(b.m21) <= eps;
            if (!identity) {
                // skipLogged also stops every later check until Attach brings a new mesh or host.
                framesRead = true; skipLogged = true;
                Plugin.LogSource.LogInfo($"SKIN_GROUND_SKIP host={(original != null ? original.name : "?")} "
                    + "reason=rotated-bake (the axis-minimum comparison is only proven for an identity bake)");
                return;
            }
            var verts = Support.Vertices(mesh);
            // With no vertices, framesRead stays false and the read is retried next frame.
            if (verts == null || verts.Length == 0) return;
            stockFrame = Fit.Box(b, Product.Stock);
            artFrame = VertexBox(verts);
            framesRead = true;
        }
        if (skipLogged) return;
        var t = visual.transform;
        // The box below is shifted by local position only, which holds just for an unrotated,
        // unit-scale child.
        if (Quaternion.Angle(t.localRotation, Quaternion.identity) > 0.01f
            || (t.localScale - Vector3.one).magnitude > 0.0001f) return;

        // The artwork's axis-aligned footprint in its host's frame: the mesh footprint,
        // moved by the artwork's own local position.
        var art = new Bounds(artFrame.center + t.localPosition, artFrame.size);
        // A negative value means the art sits lower. For example, art min -0.03 against stock min
        // 0 gives sink -0.03 and a lift of +0.03.
        float sink = art.min.y - stockFrame.min.y;
        // A 2 mm tolerance stops endless tiny corrections.
        if (Mathf.Abs(sink) <= 0.002f) return;

        // Lift by the gap, clamped to the artwork height (at least 0.05 m), with a total
        // budget of 0.25 m. A correction that is refused is logged once.
        float height = Mathf.Max(0.05f, art.size.y);
        // A large gap is closed over several frames. For example, a sink of -0.1 with a height of
        // 0.02 uses the 0.05 floor and lifts 0.05 per frame.
        float lift = Mathf.Clamp(-sink, -height, height);
        // The budget counts the net total, so opposite lifts cancel. For example, a total of 0.22
        // plus a lift of 0.05 gives 0.27, which is refused, and checks stop until a new mesh or host.
        if (Mathf.Abs(liftTotal + lift) > 0.25f) {
            if (!skipLogged) {
                skipLogged = true;
                Plugin.LogSource.LogInfo($"SKIN_GROUND_REFUSE host={original.name} sink={sink:F4} "
                    + $"applied={liftTotal:F4} reason=correction-budget (0.25 m) exhausted");
            }
            return;
        }
        liftTotal += lift;
        t.localPosition += new Vector3(0f, lift, 0f);
        Lifts++;
        Plugin.LogSource.LogInfo($"SKIN_GROUND host={original.name} sink={sink:F4} lift={lift:F4} total={liftTotal:F4} "
            + $"artLocal={Fit.V(t.localPosition)} art={Fit.D(art)} stock={Fit.D(stockFrame)} frame=host "
            + $"support={Fit.D(Product.Stock)}");
    }

    private static Bounds VertexBox(Vector3[] verts)
    {
        // The caller guarantees at least one vertex. Starting at the first vertex keeps the origin
        // out of the box.
        var b = new Bounds(verts[0], Vector3.zero);
        for (int i = 1; i < verts.Length; i++) b.Encapsulate(verts[i]);
        return b;
    }

    /// <summary>
    /// Keeps the overlay materials in sync with the native material every frame, using
    /// FpGearMaterial. The first correction is logged.
    /// </summary>
    private void SyncProjection()
    {
        var slots = slotBuf.Read(visual);
        // An unreadable slot list counts as a sync with zero corrections.
        int corrected = slots == null ? 0 : FpGearMaterial.SyncProjection(original.sharedMaterial, slots);
        Targets.Stats.FpSyncs++;
        Targets.Stats.FpFixes += corrected;
        // Only the first correction is logged. ReleaseFp clears the flag.
        if (corrected != 0 && !fpSynced) {
            fpSynced = true;
            Plugin.LogSource.LogInfo($"SKIN_FP projection corrected={corrected} "
                + $"native={original.sharedMaterial.IsKeywordEnabled("ENABLE_FPS_RENDERING")} slots={(slots == null ? 0 : slots.Length)}");
        }
    }

    /// <summary>
    /// The renderer's world bounds, given as size and center.
    /// </summary>
    private static string Describe(Renderer r)
    {
        var b = r.bounds;
        return "size=" + Fit.V(b.size) + " center=" + Fit.V(b.center);
    }

    private void Own()
    {
        if (original == null) return;
        if (!original.forceRenderingOff) original.forceRenderingOff = true;
        // owned is set even when the renderer was already hidden. Release then writes back
        // savedOff, which may be true.
        owned = true;
    }

    /// <summary>
    /// Restores the native renderer's forceRenderingOff, but only if this visual hid it.
    /// </summary>
    private void Release()
    {
        // Restores at most once. Later calls do nothing until Own runs again.
        if (!owned) return;
        owned = false;
        if (original != null) original.forceRenderingOff = savedOff;
    }

    /// <summary>
    /// The current product (mesh, materials and bake) for this body.
    /// </summary>
    internal Fit.Product Product;
    /// <summary>
    /// Disarming comes first, so LateUpdate stops re-hiding the native renderer.
    /// </summary>
    internal void KeepNative() { armed = false; if (visual != null) visual.enabled = false; ReleaseFp(); Release(); }
    private void Follow()
    {
        if (visual == null) return;
        if (original == null) {
            // No host: follow this object's own active state.
            bool own = gameObject.activeInHierarchy;
            if (visual.enabled != own) visual.enabled = own;
            return;
        }
        // Art shows only while the host renderer is enabled and its object is active.
        bool on = original.enabled && original.gameObject.activeInHierarchy;
        if (visual.enabled != on) visual.enabled = on;
        int layer = original.gameObject.layer;
        // Copying the layer makes cameras that cull by layer treat the art like the host.
        if (gameObject.layer != layer) gameObject.layer = layer;
    }

    private void OnDestroy() { Release(); ReleaseFp(); }

    private bool savedOff, armed, owned, announced;
    // SKIN_PLACE evidence: the frame count, and the host's home pose captured at attach.
    private int frames;
    private MeshRenderer original, visual;
    private Vector3 hostPos;
    private Quaternion hostRot;
    private Vector3 hostScale;

    private readonly SlotBuffer slotBuf = new SlotBuffer();
}
