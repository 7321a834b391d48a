// Plays the mod loader's and the game's part for the plug-in: loads it, then runs one game command a
// line from standard input (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NaiLongFogSkins;
using UnityEngine;

var plugin = new Plugin();
plugin.Load();
var items = new List<Item>();
// Stays null until the first wield, so an fps command before one passes null to SetFPSRendering.
GameObject wielded = null;
string line;
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces yield no empty words, and a blank line yields none and is skipped without
    // being echoed.
    var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    try
    {
        switch (w[0])
        {
            case "spawn":
                // The mode name is matched regardless of case, and the optional third number
                // defaults to 0.
                items.Add(ItemSpawnManager.SpawnItem(uint.Parse(w[1]), Enum.Parse<ItemMode>(w[2], true), w.Length > 3 ? int.Parse(w[3]) : 0));
                break;
            case "wield":
                // Anything Build returns that is not the first-person gear type fails this cast
                // and is reported as malformed.
                var held = (Gear.CarryItemEquippableFirstPerson)ItemFactory.Build(uint.Parse(w[1]), ItemFactory.Form.FirstPerson);
                items.Add(held);
                held.OnWield();
                wielded = held.gameObject;
                Player.PlayerBackpackManager.SetFPSRendering(wielded, true);
                break;
            // The when guards send a bad fps word, or a set without exactly three arguments, to
            // the default branch.
            case "fps" when w.Length == 2 && (w[1] == "on" || w[1] == "off"):
                Player.PlayerBackpackManager.SetFPSRendering(wielded, w[1] == "on");
                break;
            case "drop":
                var pickup = (CarryItemPickup_Core)ItemFactory.Build(uint.Parse(w[1]), ItemFactory.Form.Pickup);
                items.Add(pickup);
                pickup.OnSyncStateChange();
                break;
            case "set" when w.Length == 4:
                plugin.Config[w[1], w[2]].SetSerializedValue(w[3]);
                break;
            case "frames":
                // A count of 0 or less runs no frame.
                for (int i = int.Parse(w[1]); i > 0; i--) Time.RunFrame();
                break;
            case "show":
                // Items that now compare equal to null are passed over; inactive renderers are
                // listed too.
                foreach (var item in items.Where(i => i != null))
                    foreach (var r in item.GetComponentsInChildren<MeshRenderer>(true))
                        Console.WriteLine(Describe(item.transform, r));
                break;
            default:
                Console.WriteLine("unknown command: " + line.Trim());
                break;
        }
    }
    catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or IndexOutOfRangeException
        or KeyNotFoundException or InvalidCastException)
    {
        // Only these errors become a message; any other exception ends the program.
        Console.WriteLine($"malformed command: {line.Trim()} ({e.Message})");
    }
}

// The path runs from the item root down to the renderer and stops at the root's parent, so the
// root's own name is kept: a renderer Mesh under Body under item Gun prints Gun/Body/Mesh.
static string Describe(Transform root, MeshRenderer r)
{
    var path = r.name;
    for (var t = r.transform.parent; t != null && t != root.parent; t = t.parent) path = t.name + "/" + path;
    var mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
    var b = r.bounds;
    var materials = string.Join(", ", r.sharedMaterials.Select(m => m == null ? "none" : $"{m.name} ({m.shader?.name})"));
    return string.Format(CultureInfo.InvariantCulture,
        "  {0} enabled={1} forceRenderingOff={2} shadows={3} mesh={4} vertices={5} bounds=[center={6} size={7}] materials=[{8}]",
        path, r.enabled, r.forceRenderingOff, r.shadowCastingMode, mesh == null ? "none" : mesh.name,
        mesh == null ? 0 : mesh.vertexCount, b.center, b.size, materials);
}
