using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace NaiLongFogSkins
{
    // The first-person skin reuses the stock consumable's own first-person
    // material: a private copy of `stock.sharedMaterial` becomes the template,
    // and every skin slot gets its own clone of that template, so the native
    // `_SupportsFPSRendering` / `_EnableFPSRendering` state stays available.
    //
    // Everything here is a per-clone LOCAL property or keyword only. Nothing in
    // this file enables or writes the process-global _FPS_VP*/_FPSWeight.
    internal static class FpGearMaterial
    {
        // ---- property and keyword names on the gear shader ----

        // declares FPS support on a material; the template must carry it.
        internal const string Supports = "_SupportsFPSRendering";

        // float, 0 or 1, the live per-material on/off.
        internal const string Enable = "_EnableFPSRendering";

        // material keyword form of the same on/off.
        internal const string Keyword = "ENABLE_FPS_RENDERING";

        // float weight the forward pass multiplies the gun pipeline by.
        internal const string Weight = "_FPSWeight";

        // Emission machinery the gear shader declares alongside the FPS weight.
        // Driving these never touches the global _FPS_VP/_FPS_VPtoW.
        internal const string Emissive = "ENABLE_EMISSIVE";
        internal const string EmissiveMap = "_EmissiveMap";
        internal const string EmissiveColor = "_EmissiveColor";
        internal const string EnableEmissive = "_EnableEmissive";

        // The stock `Consumable/FogRepeller.prefab` first-person visual is the
        // only one this first-person material path applies to.
        internal const string FpVisual = "Consumable_FogRepeller";

        // ---- per-material clones ----

        // Clones are tracked so display-setting changes can refresh only what
        // this mod created, and so the live registry size can be reported.
        private static readonly List<Material> clones = new List<Material>();

        internal static int LiveClones { get { return clones.Count; } }

        // Cached copy of the stock first-person material; refuseTemplate blocks
        // building a new one after ForgetTemplate(true).
        private static Material gearTemplate;
        private static bool refuseTemplate;
        private static bool emissionOffLogged;

        /// <summary>
        /// Only the 117 fog repeller rides the native pipeline. Both halves of
        /// the identity ride along: the stock fog repeller's numeric ItemID is
        /// 117, and the visual must be named `Consumable_FogRepeller`.
        /// </summary>
        internal static bool Applies(uint id, string visualName)
        {
            return id == Targets.ConsumableFogRepeller && visualName == FpVisual;
        }

        /// <summary>
        /// How the live template was obtained: `stock`, `noSupports`,
        /// `refused-qa`, or `none`.
        /// </summary>
        internal static string TemplateSource { get { return gearSource; } }

        private static string gearSource = "none";

        /// <summary>
        /// Resolve the gear shader source, or null when there is none. This is
        /// a SOURCE only; every instance keeps its OWN clone privately, and the
        /// caller must Destroy what it builds.
        /// </summary>
        private static Material GearTemplate(Material stock)
        {
            // A cached template is returned without looking at the stock argument again, so the
            // first stock material that passed the checks stays the source until ForgetTemplate
            // runs.
            if (gearTemplate != null)
            {
                return gearTemplate;
            }
            // Reached only while no template is cached; the refusal lasts until
            // ForgetTemplate(false) clears it.
            if (refuseTemplate)
            {
                gearSource = "refused-qa";
                return null;
            }
            // The only accepted source is the native first-person material that
            // the stock consumable actually carries on first person, with
            //   `_SupportsFPSRendering` declared on the template, so the spawned
            //   holder runs the native gun pipeline.
            // Clone it; never hand out the stock asset itself.
            if (stock == null || stock.shader == null)
            {
                gearSource = "none";
                return null;
            }
            if (!stock.HasProperty(Supports))
            {
                gearSource = "noSupports";
                Plugin.LogSource.LogWarning("SKIN_FP stock material " + (stock.name ?? "?")
                    + " (" + stock.shader.name + ") does not declare " + Supports
                    + "; the native first-person state cannot reach it");
                return null;
            }
            // A copy, so the per-clone edits made later never reach the game's shared stock asset.
            Material template = new Material(stock);
            template.name = "NaiLong.fp.template";
            // HideAndDontSave keeps the template out of the hierarchy and across scene loads; only
            // ForgetTemplate destroys it.
            template.hideFlags = HideFlags.HideAndDontSave;
            gearTemplate = template;
            gearSource = "stock";
            Plugin.LogSource.LogInfo("SKIN_FP template shader=" + template.shader.name
                + " source=" + (stock.name ?? "?")
                + " stock=" + stock.shader.name + " passes=" + template.shader.passCount
                + "/" + stock.shader.passCount);
            return gearTemplate;
        }

        /// <summary>
        /// Drop the cached template. With <paramref name="refuse"/> set, no new
        /// template is built afterwards and the source reports `refused-qa`.
        /// </summary>
        internal static void ForgetTemplate(bool refuse = false)
        {
            if (gearTemplate != null)
            {
                UnityEngine.Object.Destroy(gearTemplate);
            }
            gearTemplate = null;
            refuseTemplate = refuse;
            gearSource = refuse ? "refused-qa" : "none";
        }

        /// <summary>
        /// Create one clone per skin material, each independent of the shared
        /// template and carrying its own copy of that index's texture. Null when
        /// no real gear template exists -- the caller keeps the stock gear mesh.
        /// </summary>
        internal static Material[] Build(MeshRenderer source, Material stock, Material[] skin,
                                         out string note)
        {
            note = null;
            if (source == null || skin == null || skin.Length == 0)
            {
                return null;
            }
            Material template = GearTemplate(stock);
            if (template == null || !template.HasProperty(Supports))
            {
                // Without the native first-person material there is nothing to
                // clone. Keep the stock mesh visible and report why.
                note = "kept vanilla: no native stock first-person material";
                return null;
            }
            // Clones are registered only after every slot is configured, so a failure partway
            // leaves nothing half-registered in the list.
            Material[] made = new Material[skin.Length];
            try
            {
                for (int i = 0; i < skin.Length; i++)
                {
                    made[i] = new Material(template);
                    Configure(made[i], skin[i], i);
                }
                foreach (Material material in made)
                {
                    clones.Add(material);
                }
                // Runs over every registered clone, not just the ones made in this call.
                ApplyAll(Assets.Emitting, Assets.Gain);
                note = Describe(template, made, skin);
                return made;
            }
            catch (Exception error)
            {
                // Slots never reached are still null and are skipped; clones already registered
                // are removed before being destroyed.
                foreach (Material material in made)
                {
                    if (material != null)
                    {
                        clones.Remove(material);
                        UnityEngine.Object.Destroy(material);
                    }
                }
                note = "kept vanilla: " + error.Message;
                return null;
            }
        }

        /// <summary>
        /// Destroy the clones a BatchVisual owns, together with their
        /// registration here. Callers that replace a live visual's material
        /// array must go through this, or the gear clones leak.
        /// </summary>
        internal static void Release(Material[] made)
        {
            if (made == null)
            {
                return;
            }
            foreach (Material material in made)
            {
                // Unregister before the null check, so an entry that already reads as destroyed
                // still leaves the registry.
                clones.Remove(material);
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
        }

        /// <summary>
        /// Apply the mod's emission setting to every live clone.
        ///
        /// Gear emission is forced off on every clone regardless of the
        /// arguments, WITHOUT persisting it, so the user setting is untouched
        /// and `EnableEmission` keeps its meaning for the other materials.
        /// </summary>
        internal static void ApplyAll(bool emitting, float gain)
        {
            if (clones.Count == 0)
            {
                return;
            }
            if (!emissionOffLogged)
            {
                emissionOffLogged = true;
                Plugin.LogSource.LogInfo("SKIN_FP emission=off reason=native-gear-shader-saturates");
            }
            foreach (Material material in clones)
            {
                if (material == null)
                {
                    continue;
                }
                // Only the keyword is touched here; Configure has already cleared the emissive
                // map, colour and float on each clone.
                if (material.IsKeywordEnabled(Emissive))
                {
                    material.DisableKeyword(Emissive);
                }
            }
        }

        /// <summary>
        /// Mirror the template's per-material first-person on/off (float and
        /// keyword) onto a visual's own clones and return how many values
        /// changed. Touches no global and no class-level material.
        /// </summary>
        internal static int SyncProjection(Material template, Material[] bound)
        {
            if (template == null || bound == null || bound.Length == 0)
            {
                return 0;
            }
            // Template state is read once. Clones lacking the float still get the keyword
            // mirrored, and one material can add 2 to the count, one for the float and one for the
            // keyword.
            bool hasEnable = template.HasProperty(Enable);
            float enable = hasEnable ? template.GetFloat(Enable) : 0f;
            bool keyword = template.IsKeywordEnabled(Keyword);
            int changed = 0;
            foreach (Material material in bound)
            {
                if (material == null)
                {
                    continue;
                }
                if (hasEnable && material.HasProperty(Enable)
                    && !Mathf.Approximately(material.GetFloat(Enable), enable))
                {
                    material.SetFloat(Enable, enable);
                    changed++;
                }
                if (material.IsKeywordEnabled(Keyword) != keyword)
                {
                    if (keyword) { material.EnableKeyword(Keyword); }
                    else { material.DisableKeyword(Keyword); }
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>
        /// Evidence string naming the template source, shader and the
        /// first clone's relevant properties.
        /// </summary>
        internal static string Describe(Material template, Material[] made, Material[] skin)
        {
            string Float(Material m, string name)
            {
                return m != null && m.HasProperty(name)
                    ? m.GetFloat(name).ToString("F0", System.Globalization.CultureInfo.InvariantCulture)
                    : "-";
            }
            string Color(Material m, string name)
            {
                // Markers: "nom" is a null material, "noProp" a missing property, "null" an unset
                // texture, "-" a missing float.
                if (m == null) { return "nom"; }
                return m.HasProperty(name) ? m.GetColor(name).maxColorComponent.ToString("F3",
                    System.Globalization.CultureInfo.InvariantCulture) : "noProp";
            }
            string Tex(Material m, string name)
            {
                return m == null ? "nom" : (m.HasProperty(name)
                    ? (m.GetTexture(name) == null ? "null" : m.GetTexture(name).name ?? "?") : "noProp");
            }
            // Only the first clone's properties are reported; the emissive count covers every
            // clone.
            Material c = made.Length > 0 ? made[0] : null;
            if (c == null)
            {
                return "shader=none";
            }
            int emissive = 0;
            foreach (Material material in made)
            {
                if (material != null && material.IsKeywordEnabled(Emissive))
                {
                    emissive++;
                }
            }
            var s = skin != null && skin.Length > 0 ? skin[0] : null;
            return "source=" + TemplateSource
                + " shader=" + (c.shader != null ? c.shader.name : "?")
                + " template=" + (template != null && template.shader != null ? template.shader.name : "?")
                + " passes=" + (c.shader != null ? c.shader.passCount.ToString() : "?")
                + " supports=" + Float(c, Supports)
                + " enable=" + Float(c, Enable)
                + " fpsKeyword=" + c.IsKeywordEnabled(Keyword)
                + " emissive=" + emissive + "/" + made.Length
                + " slots=" + made.Length
                + " mainTex=" + Tex(c, "_MainTex")
                + " skinMainTex=" + Tex(s, "_MainTex")
                + " gloss=" + Tex(c, "_MetallicGlossMap")
                + " emissiveMap=" + Tex(c, EmissiveMap)
                + " emissiveColor=" + Color(c, EmissiveColor)
                + " enableEmissive=" + Float(c, EnableEmissive);
        }

        // ---- configuration ----

        private static void Configure(Material m, Material skin, int index)
        {
            // Index plus skin name keeps the clones of one skin distinguishable, e.g.
            // "NaiLong.fp.0.Body".
            m.name = "NaiLong.fp." + index + "." + skin.name;

            // The skin's colour map (tinted by its `_Color`) becomes the clone's
            // `_MainTex`; without a map a single tint pixel is used instead.
            Texture skinMain = skin.HasProperty("_MainTex") ? skin.GetTexture("_MainTex") : skin.mainTexture;
            // White is the neutral tint, so Tinted hands back the map unchanged.
            Color skinTint = skin.HasProperty("_Color") ? skin.color : Color.white;
            if (m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", skinMain != null
                    ? Tinted(skinMain, skinTint) : TintOf(skinTint));
            }
            // Gear specularity is neutralised: the normal map is cleared and the
            // metallic/gloss map is replaced by a fully black matte pixel with
            // `_METALLICGLOSSMAP` on, so the map rather than the uniform
            // fallback values drives the specular. Emission is switched off.
            if (m.HasProperty("_BumpMap"))
            {
                m.SetTexture("_BumpMap", null);
            }
            if (m.HasProperty("_MetallicGlossMap"))
            {
                // One shared black pixel, alpha 0 included, drives the specular from the map.
                m.SetTexture("_MetallicGlossMap", Matte);
            }
            // Set even when the clone lacks the map property; a keyword on an undeclared feature
            // has no effect.
            m.EnableKeyword("_METALLICGLOSSMAP");
            m.DisableKeyword(Emissive);
            if (m.HasProperty(EmissiveMap))
            {
                m.SetTexture(EmissiveMap, null);
            }
            if (m.HasProperty(EmissiveColor))
            {
                m.SetColor(EmissiveColor, Color.black);
            }
            if (m.HasProperty(EnableEmissive))
            {
                m.SetFloat(EnableEmissive, 0.0f);
            }
        }

        private static Texture2D Matte
        {
            // Built lazily once, shared by every clone and never destroyed here; HideAndDontSave
            // keeps it alive across scenes.
            get { return matte ?? (matte = Pixel(new Color32(0, 0, 0, 0), "NaiLong.fp.matte", true)); }
        }
        private static Texture2D matte;

        // Cheap constant colours used by the no-skin path. Tinted skin textures are
        // cached by source texture instance + tint so each combination uploads once only.
        private static readonly Dictionary<long, Texture2D> tints = new Dictionary<long, Texture2D>();

        private static Texture2D TintOf(Color color)
        {
            Color32 value = new Color32(Byte(color.r), Byte(color.g), Byte(color.b), Byte(color.a));
            // Packs RGBA into the low 32 bits, e.g. (255,128,0,255) gives 0xFF8000FF. These keys
            // share the dictionary with Tinted's keys, which also carry a texture id in the upper
            // bits.
            long key = ((long)value.r << 24) | ((long)value.g << 16) | ((long)value.b << 8) | value.a;
            // A cached texture that has since been destroyed reads as null and is rebuilt under
            // the same key.
            if (tints.TryGetValue(key, out Texture2D existing) && existing != null)
            {
                return existing;
            }
            Texture2D texture = Pixel(value, "NaiLong.fp.tint." + key.ToString("X8"), false);
            tints[key] = texture;
            return texture;
        }

        private static Texture2D Tinted(Texture map, Color color)
        {
            Texture2D source = map != null ? map.Cast<Texture2D>() : null;
            if (source == null)
            {
                return TintOf(color);
            }
            // Neutral tint is the exact vanilla appearance, independent of
            // that map's own color-space quirks: no pixel decoding at all.
            float spread = Mathf.Max(Mathf.Abs(color.r - 1f), Mathf.Max(Mathf.Abs(color.g - 1f),
                Mathf.Abs(color.b - 1f)));
            if (spread < 1f / 255f)
            {
                // The game's own texture is returned as is, not copied, so nothing here may write
                // to it.
                return source;
            }
            Color32 value = new Color32(Byte(color.r), Byte(color.g), Byte(color.b), Byte(color.a));
            // The texture instance id fills the upper 32 bits, so one tint on two maps produces
            // two entries.
            long key = ((long)source.GetInstanceID() << 32) | ((long)value.r << 24)
                | ((long)value.g << 16) | ((long)value.b << 8) | value.a;
            if (tints.TryGetValue(key, out Texture2D existing) && existing != null)
            {
                return existing;
            }
            // Unity throws here for a texture that is not CPU-readable; Build catches it and keeps
            // the stock look.
            var pixels = source.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 p = pixels[i];
                pixels[i] = new Color32(
                    (byte)((p.r * value.r + 127) / 255),
                    (byte)((p.g * value.g + 127) / 255),
                    (byte)((p.b * value.b + 127) / 255),
                    (byte)((p.a * value.a + 127) / 255));
            }
            Texture2D texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
            texture.name = "NaiLong.fp.tint." + source.name;
            texture.wrapMode = source.wrapMode;
            texture.filterMode = source.filterMode;
            texture.anisoLevel = source.anisoLevel;
            texture.hideFlags = HideFlags.HideAndDontSave;
            try
            {
                texture.SetPixels32(pixels);
                // Builds mips and then drops the CPU copy, so this texture cannot be read back
                // afterwards.
                texture.Apply(true, true);
            }
            catch
            {
                // Destroy the unfinished texture before rethrowing, so a failed tint leaves no
                // orphan and no cache entry.
                UnityEngine.Object.Destroy(texture);
                throw;
            }
            // Cached for the life of the process, keyed by source and tint.
            tints[key] = texture;
            return texture;
        }

        private static byte Byte(float v)
        {
            // Clamped to 0..1 before scaling, e.g. 0.2 becomes 51 and 1.3 becomes 255.
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
        }

        private static Texture2D Pixel(Color32 c, string name, bool linear)
        {
            // 1×1 with no mips. Point filtering with clamp returns the exact colour at any UV. The
            // linear flag stops sRGB conversion for data maps such as the matte pixel.
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false, linear);
            texture.name = name;
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(new[] { c });
            texture.Apply(false, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }
    }

}
