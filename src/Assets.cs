/*
 * Loads a custom binary art file once into cached mesh-and-material pairs, and keeps the glow of
 * emissive materials in step with configuration. Parts reads the file under the plugin root and
 * checks every count, index and float as it reads. It reuses embedded PNG textures with identical
 * bytes and builds Standard-shader materials and meshes. Materials with positive emission join a
 * shared glow list, which Configure and Apply later rewrite together with the first-person gear
 * materials. If the load fails, every object it created is destroyed and the cache stays null, so
 * a later call retries.
 */
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NaiLongFogSkins;

static class Assets
{
    /// <summary>
    /// Pairs one mesh with its material; several parts share a material when their material indices
    /// match.
    /// </summary>
    internal sealed record Part(Mesh Mesh, Material Material);

    private const uint Magic = 0x314D4357; // "WCM1"
    /// <summary>
    /// Filled only after a load succeeds completely; null means nothing is loaded yet or the last
    /// attempt failed.
    /// </summary>
    private static Part[] parts;
    internal static bool Emitting { get; private set; } = true;
    internal static float Gain { get; private set; } = 0.35f;
    /// <summary>
    /// Materials whose emission strength in the file was positive; Apply rewrites their emission
    /// color.
    /// </summary>
    private static readonly List<Material> glow = [];

    internal static void Configure(bool emitting, float gain)
    {
        Emitting = emitting;
        // Gain is clamped to 0..1, so 1.7 becomes 1 before any material sees it.
        Gain = Mathf.Clamp(gain, 0f, 1f);
        Apply();
        Plugin.LogSource.LogInfo($"Art emission={Emitting} eyeGain={Gain:F2}");
    }

    static void Apply()
    {
        // Turning emission off writes black instead of disabling the keyword, so turning it back
        // on needs no keyword change; a gain of 0.35 gives 0.35 in each channel.
        var color = Color.white * (Emitting ? Gain : 0f);
        foreach (var material in glow)
            if (material != null) material.SetColor("_EmissionColor", color);
        FpGearMaterial.ApplyAll(Emitting, Gain);
    }

    internal static Part[] Parts()
    {
        if (parts != null) return parts;
        var path = Path.Combine(Plugin.Root, "nailong.wcm");
        if (!File.Exists(path)) throw new FileNotFoundException("art file missing", path);
        var bytes = File.ReadAllBytes(path);
        var r = new BinaryReader(new MemoryStream(bytes, false));
        var textures = new Dictionary<string, Texture2D>();
        var owned = new List<Object>();
        // Reads one length-prefixed texture. A length of 0 means no texture. Lengths above 64 MiB,
        // short reads and data without the expected leading bytes are rejected. Bytes with the
        // same SHA-256 hash return the texture already decoded.
        Texture2D Texture()
        {
            int n = r.ReadInt32();
            if (n < 0 || n > 64 << 20) throw new InvalidDataException("texture length");
            if (n == 0) return null;
            var data = r.ReadBytes(n);
            if (data.Length != n || n < 24 || data[0] != 137 || data[1] != 80) throw new InvalidDataException("truncated PNG");
            var key = System.Convert.ToHexString(SHA256.HashData(data));
            if (textures.TryGetValue(key, out var existing)) return existing;
            // Added to owned before decoding, so a PNG that Unity rejects is still destroyed by
            // the catch.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            owned.Add(texture);
            if (!ImageConversion.LoadImage(texture, data, true)) throw new InvalidDataException("Unity rejected PNG");
            texture.name = "NaiLong." + key[..8];
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 1;
            return textures[key] = texture;
        }
        // Every float goes through F, so a NaN or infinity anywhere aborts the whole load.
        float F() { float f = r.ReadSingle(); if (!float.IsFinite(f)) throw new InvalidDataException("non-finite WCM float"); return f; }
        try
        {
            if (r.ReadUInt32() != Magic) throw new InvalidDataException("WCM1 header");
            var shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported) throw new System.NotSupportedException("Standard shader unavailable");
            int materialCount = r.ReadInt32();
            if (materialCount is < 1 or > 64) throw new InvalidDataException("material count");
            var materials = new Material[materialCount];
            for (int i = 0; i < materialCount; i++)
            {
                // The reads run left to right: albedo, RGBA color, emission strength, emissive
                // texture, then mode. This order must match the file layout.
                var albedo = Texture(); var color = new Color(F(), F(), F(), F()); float emission = F(); var emissive = Texture(); int mode = r.ReadInt32();
                var material = new Material(shader) { name = $"NaiLong.{i}" };
                owned.Add(material); materials[i] = material;
                material.mainTexture = albedo; material.color = color;
                material.SetFloat("_Glossiness", .12f); material.SetFloat("_Metallic", 0f);
                // Mode 1 switches the Standard shader to alpha cutout; any other value leaves the
                // material opaque.
                if (mode == 1) { material.SetFloat("_Mode", 1); material.SetFloat("_Cutoff", .45f); material.EnableKeyword("_ALPHATEST_ON"); material.SetOverrideTag("RenderType", "TransparentCutout"); material.renderQueue = 2450; }
                if (emission > 0)
                {
                    // Without its own emissive texture, the albedo is used as the emission map.
                    material.EnableKeyword("_EMISSION"); material.SetTexture("_EmissionMap", emissive ?? albedo);
                    // This strength from the file only decides membership in glow, because Apply
                    // at the end of the load overwrites it with the configured gain.
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None; material.SetColor("_EmissionColor", Color.white * emission);
                    glow.Add(material);
                }
            }
            int partCount = r.ReadInt32();
            if (partCount is < 1 or > 256) throw new InvalidDataException("part count");
            var result = new Part[partCount];
            for (int p = 0; p < partCount; p++)
            {
                int mi = r.ReadInt32(); if (mi < 0 || mi >= materialCount) throw new InvalidDataException("material index");
                int verts = r.ReadInt32(); if (verts is < 3 or > 2_000_000) throw new InvalidDataException("vertex count");
                // Each vertex takes 32 bytes (eight floats), so 1000 vertices need 32000 remaining
                // bytes; this check runs before the arrays are allocated.
                if ((long)verts * 32 > r.BaseStream.Length - r.BaseStream.Position) throw new EndOfStreamException();
                var vertices = new Vector3[verts]; var normals = new Vector3[verts]; var uv = new Vector2[verts];
                for (int i = 0; i < verts; i++) { vertices[i] = new(F(), F(), F()); normals[i] = new(F(), F(), F()); uv[i] = new(F(), F()); }
                // The index count must be a positive multiple of three and fit in the remaining
                // bytes at four bytes each.
                int ti = r.ReadInt32(); if (ti <= 0 || ti % 3 != 0 || (long)ti * 4 > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("triangle list");
                var triangles = new int[ti];
                for (int i = 0; i < ti; i++) { int id = r.ReadInt32(); if (id < 0 || id >= verts) throw new InvalidDataException("index range"); triangles[i] = id; }
                var mesh = new Mesh { name = "NaiLong.part." + p }; owned.Add(mesh);
                // 16-bit indices reach vertex 65535 at most, so larger meshes switch to 32-bit
                // indices.
                if (verts > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uv; mesh.triangles = triangles; mesh.RecalculateBounds();
                result[p] = new(mesh, materials[mi]);
            }
            if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("trailing data");
            // Keeps Unity's unused-asset unloading from removing these objects while only this
            // cache refers to them.
            foreach (var o in owned) o.hideFlags = HideFlags.DontUnloadUnusedAsset;
            parts = result; Apply();
            Plugin.LogSource.LogInfo($"Loaded nailong.wcm: {result.Length} parts, {textures.Count} textures, {glow.Count} glow slots");
            return parts;
        }
        catch
        {
            // Everything created so far is destroyed and leaves the glow list, and parts stays
            // null, so the next call retries the load.
            glow.RemoveAll(owned.Contains);
            foreach (var o in owned) Object.Destroy(o);
            throw;
        }
        finally { r?.Dispose(); }
    }
}
