/*
 * Reads the plugin's settings at load, pushes them into the static state used by the rest of the
 * mod, and keeps that state current through change handlers. Load first publishes the log source
 * and plugin folder, then binds each setting and copies its value into Assets, Fit or Targets.
 * Finally it registers the injected component types and installs the Harmony patches, so patched
 * code runs only after every setting has a value.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using System;
using System.IO;

namespace NaiLongFogSkins
{
    [BepInPlugin("local.NaiLongFogSkins", "NaiLong Fog Skins", "1.0.9")]
    public sealed class Plugin : BasePlugin
    {
        internal static ManualLogSource LogSource;
        internal static string Root;

        /// <summary>
        /// Matching is trimmed and case-insensitive, so " Box " becomes "box" and maps to Height;
        /// null, empty and unknown text all fall back to Footprint.
        /// </summary>
        internal static Fit.Sizing ParseSizing(string value)
        {
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "height": case "inscribe": case "box":
                    return Fit.Sizing.Height;
                case "stretch": case "peraxis": case "per-axis":
                    return Fit.Sizing.Stretch;
                default:
                    return Fit.Sizing.Footprint;
            }
        }

        public override void Load()
        {
            // Set before anything else, because other code, such as the first-person material
            // path, logs through this static source.
            LogSource = Log;
            Root = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            var emission = Config.Bind("Visuals", "EnableEmission", true,
                "只让奶蛋的眼睛轻微自发光。关闭后完全不发光，皮肤照常显示。");
            var gain = Config.Bind("Visuals", "EyeGlowGain", 0.35f,
                "眼睛发光的强度，0 到 1。默认 0.35，刻意压低，不做整身泛光。");
            Assets.Configure(emission.Value, gain.Value);
            // Both handlers pass the current emission and gain values together, so changing either
            // setting reapplies the whole pair.
            emission.SettingChanged += delegate {
                Assets.Configure(emission.Value, gain.Value);
            };
            gain.SettingChanged += delegate {
                Assets.Configure(emission.Value, gain.Value);
            };
            // `Footprint` keeps the model's proportions and matches the stock
            // mesh's two widest axes (default); `Height` fits entirely inside the
            // stock bounds; `Stretch` scales each axis to the stock bounds.
            var sizing = Config.Bind("Fit", "Sizing", "Footprint",
                "Footprint = 保持奶蛋本身比例，按原版最宽的两个轴贴合，体积最接近原版（默认）；" +
                "Height = 完全塞进原版包围盒，体积偏小、手与蛋之间会留空隙；" +
                "Stretch = 每个轴各拉伸到原版包围盒，体积最准但奶蛋会被压扁。" +
                "改动对之后生成的物品生效。");
            // Only the value read here, or a later change through the handler below, ever reaches
            // Fit.Mode.
            Fit.Mode = ParseSizing(sizing.Value);

            // FP gear renders through a PRIVATE clone of the native first-person
            // material itself. This switch is kept for compatibility only and is
            // reported, not obeyed; it defaults off.
            var nativeFp = Config.Bind("Visuals", "NativeFirstPersonMaterial", false,
                "兼容保留：117 第一人称现在固定使用原版第一人称材质自身 shader（Cell/Player/CustomGearShader）的私有克隆，本项不再能关闭它（1.0.5 里设为 false 会让奶蛋退回 Standard，拿不到原生第一人称投影）。生产只同步每材质开关与有证据的每渲染器投影输入，绝不写游戏全局 _FPS_VP/_FPSWeight。克隆必须来自原版材质本身；拿不到原版材质时保留原版罐体可见，不会降级成 Standard。");
            Targets.nativeFpMaterial = nativeFp.Value;
            nativeFp.SettingChanged += delegate {
                Targets.nativeFpMaterial = nativeFp.Value;
                Log.LogInfo("NativeFirstPersonMaterial = " + Targets.nativeFpMaterial +
                    "; 117 first person always binds the " +
                    "native material (this switch is reported only).");
            };
            sizing.SettingChanged += delegate {
                Fit.Mode = ParseSizing(sizing.Value);
                Log.LogInfo("Fit sizing = " + Fit.Mode + "; applies to items spawned from now on.");
            };
            // Registered before the patches are installed, because Il2CppInterop can only add or
            // look up an injected component type once it has been registered.
            ClassInjector.RegisterTypeInIl2Cpp<BatchVisual>();
            ClassInjector.RegisterTypeInIl2Cpp<HiddenStock>();
            ClassInjector.RegisterTypeInIl2Cpp<RetryWatch>();
            Targets.Install(new Harmony("local.NaiLongFogSkins"));
            Log.LogInfo("Ready; emission is controlled by [Visuals] in local.NaiLongFogSkins.cfg.");
        }
    }
}
