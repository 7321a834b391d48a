using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The plug-in keeps static state and Harmony patches once per process: one load, no parallel runs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NaiLongFogSkins.Tests;

/// <summary>Loads the plug-in once through the stand-in loader, keeps its log, and destroys what
/// each test spawned when it ends.</summary>
public abstract class Scene : IDisposable
{
    private static readonly StringWriter log = new();
    internal static readonly Plugin Instance = Load();
    private readonly List<Item> made = new();
    private readonly int mark = log.GetStringBuilder().Length;

    private static Plugin Load()
    {
        Console.SetOut(log);
        var plugin = new Plugin();
        plugin.Load();
        return plugin;
    }

    internal static string FullLog => log.ToString();
    /// <summary>What the plug-in logged since this test began.</summary>
    protected string Log => log.ToString()[mark..];

    protected T Keep<T>(T item) where T : Item { made.Add(item); return item; }
    protected Item Spawn(uint id, ItemMode mode, int lateFrames = 0) => Keep(ItemSpawnManager.SpawnItem(id, mode, lateFrames));

    protected static void Frames(int n) { for (int i = 0; i < n; i++) Time.RunFrame(); }
    protected static void Set(string section, string key, string value) => Instance.Config[section, key].SetSerializedValue(value);
    protected static MeshRenderer Part(Component item, string name) =>
        item.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == name);
    protected static MeshRenderer Skin(Component item) =>
        item.GetComponentsInChildren<MeshRenderer>(true).SingleOrDefault(r => r.name == "NaiLong.Visual");
    private protected static Fit.Product Product(Component item) => item.GetComponentsInChildren<BatchVisual>(true).Single().Product;

    public void Dispose()
    {
        foreach (var item in made) UnityEngine.Object.Destroy(item.gameObject);
        Frames(12);
    }
}
