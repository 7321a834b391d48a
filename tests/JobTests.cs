/*
 * Exercises the loaded plug-in end to end through the Scene base. Each test spawns or builds stock
 * items by id and form, then calls the same hooks the game calls: spawn, wield, pickup sync and
 * first-person rendering. It then advances frames and inspects the attached skin renderer, the
 * stock renderers' forceRenderingOff flags, the fit product and the log. Settings, the art root
 * and the loaded parts are shared by the whole process, so tests that change them restore them in
 * finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Gear;
using HarmonyLib;
using Player;
using UnityEngine;
using Xunit;

namespace NaiLongFogSkins.Tests;

/// <summary>One test a job, driven as the game drives the loaded plug-in.</summary>
public class JobTests : Scene
{
    /// <summary>
    /// Start must leave four config entries at their defaults, a postfix owned by
    /// local.NaiLongFogSkins on each of the four game methods, one "Render hook: " line per hook,
    /// and the ready line.
    /// </summary>
    [Fact]
    public void Start_BindsTheFourSettingsWithDefaultsAndInstallsTheFourHooks()
    {
        var config = Instance.Config;
        Assert.True(((ConfigEntry<bool>)config["Visuals", "EnableEmission"]).Value);
        Assert.Equal(0.35f, ((ConfigEntry<float>)config["Visuals", "EyeGlowGain"]).Value);
        Assert.Equal("Footprint", ((ConfigEntry<string>)config["Fit", "Sizing"]).Value);
        Assert.False(((ConfigEntry<bool>)config["Visuals", "NativeFirstPersonMaterial"]).Value);
        var hooked = new[] {
            AccessTools.DeclaredMethod(typeof(ItemSpawnManager), "SpawnItem"),
            AccessTools.DeclaredMethod(typeof(CarryItemEquippableFirstPerson), "OnWield"),
            AccessTools.DeclaredMethod(typeof(CarryItemPickup_Core), "OnSyncStateChange"),
            AccessTools.DeclaredMethod(typeof(PlayerBackpackManager), "SetFPSRendering"),
        };
        // GetPatchInfo returns every patch on a method, so the check matches on owner rather than
        // counting postfixes.
        Assert.All(hooked, m => Assert.Contains(Harmony.GetPatchInfo(m).Postfixes, p => p.owner == "local.NaiLongFogSkins"));
        Assert.Equal(4, Regex.Matches(FullLog, "Render hook: ").Count);
        Assert.Contains("Ready;", FullLog);
    }

    [Fact]
    public void Spawn_FitsTheTurbineInsideItsStockAndLeavesOtherIdsAlone()
    {
        // The stock box is Body encapsulated with Cap. The skin must sit under Body, fit that box
        // in x and z within 1e-3, and rest on the box's floor to three decimals.
        var turbine = Spawn(133, ItemMode.Instance);
        MeshRenderer body = Part(turbine, "Body"), cap = Part(turbine, "Cap"), skin = Skin(turbine);
        Assert.Same(body.transform, skin.transform.parent);
        Assert.True(skin.enabled);
        Assert.Same(Product(turbine).Mesh, skin.GetComponent<MeshFilter>().sharedMesh);
        var stock = body.bounds;
        stock.Encapsulate(cap.bounds);
        var art = skin.bounds;
        Assert.InRange(art.size.x, .1f, stock.size.x + 1e-3f);
        Assert.InRange(art.size.z, .1f, stock.size.z + 1e-3f);
        Assert.Equal(stock.min.y, art.min.y, 3);
        // Body and Cap are hidden, but Shadow keeps drawing.
        Assert.True(body.forceRenderingOff && cap.forceRenderingOff);
        Assert.False(Part(turbine, "Shadow").forceRenderingOff);

        // An id with no skin rule gets no skin, and none of its renderers are hidden.
        var other = Spawn(500, ItemMode.Instance);
        Assert.Null(Skin(other));
        Assert.All(other.GetComponentsInChildren<MeshRenderer>(true), r => Assert.False(r.forceRenderingOff));
    }

    [Fact]
    public void Activated_RepellerIsCappedAndKeptOnTheStockFloor_OtherIdsAreLeftAlone()
    {
        // The activated form reports capped sizing. The skin is then pushed 0.03 below the stock
        // floor and must be back on Body's lowest y after 30 frames.
        var activated = Spawn(117, ItemMode.Activated);
        Assert.StartsWith("capped", Product(activated).Used);
        var skin = Skin(activated);
        float floor = Part(activated, "Body").bounds.min.y;
        skin.transform.localPosition = new Vector3(0f, -.03f, 0f);
        Frames(30);
        Assert.Equal(floor, skin.bounds.min.y, 3);

        // Id 133 in its activated form gets no skin.
        Assert.Null(Skin(Spawn(133, ItemMode.Activated)));
    }

    [Fact]
    public void FirstPerson_RepellerWearsClonesOfTheGearMaterialThatFollowTheStockProjection()
    {
        // First, while no template exists (the first good one is kept for the process): a stock
        // material without _SupportsFPSRendering keeps the stock look.
        var plain = Keep((CarryItemEquippableFirstPerson)ItemFactory.Build(117, ItemFactory.Form.FirstPerson));
        // A Standard material lacks _SupportsFPSRendering, so wielding must add no skin and keep
        // both stock parts visible.
        Part(plain, "Body").sharedMaterial = new Material(Shader.Find("Standard"));
        plain.OnWield();
        Assert.Null(Skin(plain));
        Assert.False(Part(plain, "Body").forceRenderingOff || Part(plain, "Cap").forceRenderingOff);
        UnityEngine.Object.Destroy(plain.gameObject);

        // With the untouched stock material, every skin material is a separate clone on the gear
        // shader.
        var held = Keep((CarryItemEquippableFirstPerson)ItemFactory.Build(117, ItemFactory.Form.FirstPerson));
        held.OnWield();
        var stock = Part(held, "Body").sharedMaterial;
        var clones = Skin(held).sharedMaterials;
        Assert.All(clones, m => {
            Assert.Equal("Cell/Player/CustomGearShader", m.shader.name);
            Assert.NotSame(stock, m);
        });
        // Once first-person rendering is switched on, the stock's Enable float reads 1. One frame
        // later every clone carries the same value and the keyword.
        PlayerBackpackManager.SetFPSRendering(held.gameObject, true);
        Frames(1);
        Assert.Equal(1f, stock.GetFloat(FpGearMaterial.Enable));
        Assert.All(clones, m => {
            Assert.Equal(stock.GetFloat(FpGearMaterial.Enable), m.GetFloat(FpGearMaterial.Enable));
            Assert.True(m.IsKeywordEnabled(FpGearMaterial.Keyword));
        });
    }

    [Fact]
    public void PickupState_DroppedRepellerWithUnreadableMeshesIsFittedFromItsCalibration()
    {
        // A pickup built directly has no skin until the sync hook runs.
        var drop = Keep((CarryItemPickup_Core)ItemFactory.Build(117, ItemFactory.Form.Pickup));
        Assert.Null(Skin(drop));
        drop.OnSyncStateChange();
        var product = Product(drop);
        // Measured false means the meshes could not be read. The stock box then comes from the
        // calibration entry for the pickup visual, and Body is still hidden.
        Assert.False(product.Measured);
        Assert.Equal(StockCalibration.For("Consumable_FogRepeller_Pickup").Box, product.Stock);
        Assert.True(Part(drop, "Body").forceRenderingOff);
    }

    [Fact]
    public void SetFPSRendering_IsLoggedOncePerObjectName()
    {
        // Two objects share the name FpsProbeA, and objects[0] is passed again at the end. The
        // calls are A true, A false, B true, A true, so exactly one line is expected per name, and
        // the second A's false call must never be logged.
        var objects = new[] { new GameObject("FpsProbeA"), new GameObject("FpsProbeA"), new GameObject("FpsProbeB") };
        foreach (var go in objects.Append(objects[0])) PlayerBackpackManager.SetFPSRendering(go, go != objects[1]);
        foreach (var go in objects) UnityEngine.Object.Destroy(go);
        var lines = Log.Split('\n');
        Assert.Single(lines, l => l.EndsWith("enabled=True object=FpsProbeA"));
        Assert.Single(lines, l => l.EndsWith("object=FpsProbeB"));
        Assert.DoesNotContain(lines, l => l.EndsWith("enabled=False object=FpsProbeA"));
    }

    [Fact]
    public void Retry_SkinsAVisualThatStreamsInLateAndGivesUpPastTheDeadline()
    {
        // The visual arrives 20 frames late. Within 40 frames it is skinned, and the late skin is
        // logged.
        var late = Spawn(133, ItemMode.Instance, lateFrames: 20);
        Assert.Null(Skin(late));
        Frames(40);
        Assert.NotNull(Skin(late));
        Assert.Contains("SKIN_LATE id=133", Log);

        // Here the visual arrives after 400 frames. The skip warning is already logged by frame
        // 380, and at frame 420 the visual exists but stays unskinned.
        var lost = Spawn(233, ItemMode.Instance, lateFrames: 400);
        Frames(380);
        Assert.Contains("[Warning:NaiLong Fog Skins] SKIN_SKIP visual for 233", Log);
        Frames(40);
        Assert.NotNull(Part(lost, "Body"));
        Assert.Null(Skin(lost));
    }

    [Fact]
    public void Beat_ReportsAfterThirtySecondsOnlyWhenSomethingHappened()
    {
        // The first 1801 frames flush any report owed to earlier activity. quiet marks the log
        // length, so the slices below only hold output from this test.
        Frames(1801);
        int quiet = FullLog.Length;
        // A quiet period must produce no report.
        Frames(1801);
        Assert.DoesNotContain("SKIN_PERF", FullLog[quiet..]);
        // One spawn makes the next period report skins=1.
        Spawn(133, ItemMode.Instance);
        Frames(1801);
        Assert.Contains("SKIN_PERF skins=1 ", FullLog[quiet..]);
    }

    [Fact]
    public void Settings_DriveEmissionGainAndSizing_TheFirstPersonSwitchIsOnlyReported()
    {
        // eye is the second skin material. The largest channel of its emission colour is 0 when
        // emission is off, the 0.35 gain when on, and 1 for a gain of 5.
        var first = Spawn(133, ItemMode.Instance);
        var eye = Skin(first).sharedMaterials[1];
        try
        {
            Set("Visuals", "EnableEmission", "false");
            Assert.Equal(0f, eye.GetColor("_EmissionColor").maxColorComponent);
            Set("Visuals", "EnableEmission", "true");
            Assert.Equal(.35f, eye.GetColor("_EmissionColor").maxColorComponent, 4);
            Set("Visuals", "EyeGlowGain", "5");
            Assert.Equal(1f, eye.GetColor("_EmissionColor").maxColorComponent);

            // Sizing only affects later spawns. The first item stays footprint while the next one
            // is stretch.
            Assert.Equal("footprint", Product(first).Used);
            Set("Fit", "Sizing", "Stretch");
            Assert.Equal("stretch", Product(Spawn(133, ItemMode.Instance)).Used);

            // This switch is only logged: the sizing mode and the emission stay as they were.
            Set("Visuals", "NativeFirstPersonMaterial", "true");
            Assert.Contains("NativeFirstPersonMaterial = True", Log);
            Assert.Equal(Fit.Sizing.Stretch, Fit.Mode);
            Assert.Equal(1f, eye.GetColor("_EmissionColor").maxColorComponent);
        }
        finally
        {
            // Settings are shared by all tests, so the defaults are put back even when an
            // assertion fails.
            Set("Visuals", "EyeGlowGain", "0.35");
            Set("Fit", "Sizing", "Footprint");
            Set("Visuals", "NativeFirstPersonMaterial", "false");
        }
    }

    [Fact]
    public void ArtFile_RefusesWrongMagicATruncatedPngAndTrailingBytes_ThenLoadsAGoodFile()
    {
        // The shipped nailong.wcm is copied into a temp folder, and Plugin.Root is pointed there
        // so variants can be written.
        string root = Plugin.Root, dir = Directory.CreateTempSubdirectory().FullName, path = Path.Combine(dir, "nailong.wcm");
        var good = File.ReadAllBytes(Path.Combine(root, "nailong.wcm"));
        var wrongMagic = (byte[])good.Clone();
        wrongMagic[0] ^= 0xFF;
        // Forget the art an earlier test may have loaded, so the file is read again.
        typeof(Assets).GetField("parts", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        Plugin.Root = dir;
        try
        {
            // Three bad files are tried: the first byte flipped, only the first 20 bytes, and one
            // extra zero byte. Each makes Parts throw InvalidDataException with a message naming
            // the fault, and a spawn then leaves the stock visible with no skin.
            foreach (var (bytes, why) in new[] { (wrongMagic, "WCM1 header"), (good[..20], "truncated PNG"), (good.Append((byte)0).ToArray(), "trailing data") })
            {
                File.WriteAllBytes(path, bytes);
                Assert.Equal(why, Assert.Throws<InvalidDataException>(() => Assets.Parts()).Message);
                var item = Spawn(133, ItemMode.Pickup);
                Assert.Null(Skin(item));
                Assert.False(Part(item, "Body").forceRenderingOff);
            }
            // The good file loads again and logs two parts.
            File.WriteAllBytes(path, good);
            Assert.NotNull(Skin(Spawn(133, ItemMode.Pickup)));
            Assert.Contains("Loaded nailong.wcm: 2 parts", Log);
        }
        finally { Plugin.Root = root; }
    }

    [Fact]
    public void HiddenStock_HidesWhatTheGameTurnsBackOnAndGivesEachRendererItsValueBack()
    {
        // An extra renderer that is already hidden is added under Cap's parent before the sync.
        var drop = Keep((CarryItemPickup_Core)ItemFactory.Build(133, ItemFactory.Form.Pickup));
        MeshRenderer body = Part(drop, "Body"), cap = Part(drop, "Cap");
        var extra = new GameObject("Extra");
        extra.transform.SetParent(cap.transform.parent, false);
        extra.AddComponent<MeshFilter>().sharedMesh = cap.GetComponent<MeshFilter>().sharedMesh;
        var hiddenBefore = extra.AddComponent<MeshRenderer>();
        hiddenBefore.forceRenderingOff = true;
        drop.OnSyncStateChange();

        // The game turning Body and Cap back on is undone within one frame.
        body.forceRenderingOff = cap.forceRenderingOff = false;
        Frames(1);
        Assert.True(body.forceRenderingOff && cap.forceRenderingOff);

        // Removing HiddenStock gives each renderer its earlier value back. Cap is visible again,
        // while Extra, hidden beforehand, stays hidden.
        UnityEngine.Object.Destroy(cap.transform.parent.GetComponent<HiddenStock>());
        Assert.False(cap.forceRenderingOff);
        Assert.True(hiddenBefore.forceRenderingOff);
    }
}
