/*
 * Checks the rules under the jobs by calling the static helpers on Plugin, Fit, Targets,
 * StockCalibration and Support directly, without the game hooks. The inputs are hand-built bounds,
 * transforms and GameObjects. Fit.Build is given Assets.Parts() and a key string, so the sizing
 * and cache tests need the art to load and use "rule/" keys of their own.
 */
using System;
using UnityEngine;
using Xunit;

namespace NaiLongFogSkins.Tests;

/// <summary>The rules the jobs rest on: names, sizing, the fit cache, the support box and frames.</summary>
public class RuleTests : Scene
{
    /// <summary>
    /// Input is trimmed and matched without regard to case. "box" and "inscribe" mean Height and
    /// "per-axis" means Stretch. Null or an unknown word gives Footprint.
    /// </summary>
    [Theory]
    [InlineData(" BOX ", "Height")]
    [InlineData("inscribe", "Height")]
    [InlineData("Per-Axis", "Stretch")]
    [InlineData("footprint", "Footprint")]
    [InlineData(null, "Footprint")]
    [InlineData("wide", "Footprint")]
    public void ParseSizing_TakesItsWordsAndFallsBackToFootprint(string text, string sizing)
    {
        Assert.Equal(sizing, Plugin.ParseSizing(text).ToString());
    }

    /// <summary>
    /// A "(Clone)" suffix, with or without a space, is ignored. The _Activated name maps to Capped,
    /// and an unlisted or null name maps to Footprint.
    /// </summary>
    [Theory]
    [InlineData("DefoggerBig_Pickup (Clone)", "Height")]
    [InlineData("Consumable_FogRepeller(Clone)", "Proportional")]
    [InlineData("Consumable_FogRepeller_Activated", "Capped")]
    [InlineData("Consumable_FogRepeller_third", "Footprint")]
    [InlineData(null, "Footprint")]
    public void FitFor_PicksTheSizingByBareVisualName(string visual, string sizing)
    {
        Assert.Equal(sizing, Fit.For(visual).ToString());
    }

    // The art is 1 wide, 1.2 tall and 0.86 deep; fill is 0.95.
    [Theory]
    [InlineData("Footprint", 1f, "footprint", 1.14f)]
    [InlineData("Footprint", .4f, "height", .95f)]
    [InlineData("Stretch", 1f, "stretch", .95f)]
    [InlineData("Stretch", .2f, "stretch->uniform", .95f)]
    [InlineData("Proportional", 3f, "proportional", .38f)]
    [InlineData("Proportional", 1f, "proportional-capped", .95f)]
    [InlineData("Capped", 3f, "capped-clear", .38f)]
    [InlineData("Capped", 1f, "capped-100", 1f)]
    public void FitBuild_SizesEachModeWithinTheStockFootprint(string mode, float height, string used, float heightShare)
    {
        // The support is 1 by 1 and sits on y 0. Footprint at height 1: the width binds, so the
        // scale is 0.95 and the height is 1.2 × 0.95 = 1.14. At height 0.4 the height binds at
        // 0.95 × 0.4 = 0.38. Capped at height 1 fills the full 1.
        var support = new Bounds(new Vector3(0f, height / 2f, 0f), new Vector3(1f, height, 1f));
        var product = Fit.Build(new Fit.Stock(support, true, 1, 1), null, Assets.Parts(), "rule/" + mode,
            Enum.Parse<Fit.Sizing>(mode), Matrix4x4.identity);
        Assert.Equal(used, product.Used);
        Assert.InRange(product.Fitted.size.x, .1f, 1.001f);
        Assert.InRange(product.Fitted.size.z, .1f, 1.001f);
        Assert.Equal(heightShare * height, product.Fitted.size.y, 3);
        Assert.Equal(0f, product.Fitted.min.y, 3);
    }

    [Fact]
    public void FitCache_ReusesAHitAndRebuildsACollisionWithoutCachingIt()
    {
        // A unit cube resting on y 0. Each build only moves the bake matrix along x.
        var stock = new Fit.Stock(new Bounds(new Vector3(0f, .5f, 0f), Vector3.one), true, 1, 1);
        Fit.Product Build(float x) => Fit.Build(stock, null, Assets.Parts(), "rule/cache", Fit.Sizing.Footprint,
            Matrix4x4.TRS(new Vector3(x, 0f, 0f), Quaternion.identity, Vector3.one));
        var first = Build(0f);
        // A shift of 0.001 gives the same key and the same cached product.
        Assert.Same(first, Build(.001f));
        // .004 rounds to the same key, but the bake differs past the tolerance.
        var collided = Build(.004f);
        Assert.NotSame(first, collided);
        // The colliding product is built fresh and kept out of the cache, so the original entry
        // still answers for x 0.
        Assert.False(Fit.IsCached(collided.Mesh));
        Assert.Same(first, Build(0f));
    }

    [Fact]
    public void SupportBox_PrefersMeasuredGeometryThenTheCalibrationAndRefusesNeither()
    {
        var calibration = StockCalibration.For("Consumable_FogRepeller");
        var box = new Bounds(Vector3.one, Vector3.one);
        // Measured geometry is returned as given. Unmeasured geometry falls back to the
        // calibration box, and with no calibration it throws.
        Assert.Equal(box, Fit.SupportBox(new Fit.Stock(box, true, 1, 1), calibration, out var measured));
        Assert.True(measured);
        Assert.Equal(calibration.Box, Fit.SupportBox(new Fit.Stock(box, false, 0, 1), calibration, out measured));
        Assert.False(measured);
        Assert.Throws<InvalidOperationException>(() => Fit.SupportBox(new Fit.Stock(box, false, 0, 1), null, out _));
    }

    [Fact]
    public void VisualUnder_SkipsANestedRootAndRefusesTwo()
    {
        // The nested DefoggerBig_Pickup is not a second root, so outer is found. A second direct
        // child under the item is, and then the lookup throws.
        var item = new GameObject("Probe(Clone)").AddComponent<Item>();
        Transform Child(string name, Transform parent)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            return t;
        }
        var outer = Child("DefoggerBig (Clone)", item.transform);
        Child("DefoggerBig_Pickup", outer);
        try
        {
            Assert.Same(outer, Targets.VisualUnder(item));
            Child("Consumable_FogRepeller_third", item.transform);
            Assert.Throws<InvalidOperationException>(() => Targets.VisualUnder(item));
        }
        finally { UnityEngine.Object.Destroy(item.gameObject); }
    }

    [Fact]
    public void StockCalibration_FindsEntriesByBareName()
    {
        // The lookup drops the clone suffix, and DefoggerBig has no entry.
        Assert.Equal("Consumable_FogRepeller_Pickup", StockCalibration.For("Consumable_FogRepeller_Pickup (Clone)").Visual);
        Assert.Null(StockCalibration.For("DefoggerBig"));
    }

    [Fact]
    public void SupportRelative_MapsDownAndUpTheHierarchy()
    {
        var frame = new GameObject("frame").transform;
        var node = new GameObject("node").transform;
        node.SetParent(frame, false);
        // The frame's offset of 10 never shows in the result, because Relative maps into the
        // frame's space rather than world space. Swapping the arguments maps back to the start
        // point.
        frame.localPosition = new Vector3(10f, 0f, 0f);
        node.localPosition = new Vector3(1f, 2f, 3f);
        node.localRotation = Quaternion.Euler(0f, 90f, 0f);
        node.localScale = new Vector3(2f, 2f, 2f);
        try
        {
            // Scaled to (1,-2,4), turned a quarter about y to (4,-2,-1), moved by (1,2,3).
            var inFrame = Support.Relative(frame, node).MultiplyPoint3x4(new Vector3(.5f, -1f, 2f));
            Assert.Equal(0f, Vector3.Distance(new Vector3(5f, 0f, 2f), inFrame), 4);
            var back = Support.Relative(node, frame).MultiplyPoint3x4(inFrame);
            Assert.Equal(0f, Vector3.Distance(new Vector3(.5f, -1f, 2f), back), 4);
        }
        finally { UnityEngine.Object.Destroy(frame.gameObject); }
    }
}
