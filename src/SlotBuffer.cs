namespace NaiLongFogSkins;

using UnityEngine;

// A reusable buffer for reading a renderer's shared materials. The list and the array
// are kept and reused between reads.
internal sealed class SlotBuffer
{
    /// <summary>
    /// Reused while the slot count is unchanged. Each Read overwrites the same array, so callers
    /// must not keep it across reads.
    /// </summary>
    private UnityEngine.Material[] slots;

    /// <summary>
    /// The renderer's shared materials in slot order. Returns null when the renderer is
    /// missing, has no slots, or cannot be read.
    /// </summary>
    internal UnityEngine.Material[] Read(UnityEngine.MeshRenderer r)
    {
        if (r == null) { return null; }
        try {
            read.Clear();
            r.GetSharedMaterials(read);
            int n = read.Count;
            if (n <= 0) { return null; }
            // A count change is the only case that allocates. Otherwise every entry is
            // overwritten.
            if (slots == null || slots.Length != n) { slots = new UnityEngine.Material[n]; }
            for (int i = 0; i < n; i++) { slots[i] = read[i]; }
            return slots;
        } catch {
            // The renderer could not be read this frame.
            return null;
        }
    }

    /// <summary>
    /// Reused across reads so GetSharedMaterials allocates no list per frame.
    /// </summary>
    private readonly Il2CppSystem.Collections.Generic.List<Material> read = new Il2CppSystem.Collections.Generic.List<Material>();
}
