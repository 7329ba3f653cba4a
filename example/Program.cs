// Runs the plug-in in a small world: loads it, runs six passes and unloads it, printing the
// world's state after each pass. Settings come from BepInEx/config/au.quarazo.reliablesmelting.cfg.
using System;
using System.Linq;

var world = new World();
world.Load();
for (int pass = 1; pass <= 6; pass++)
{
    world.Frame(5f);
    Console.WriteLine($"-- after pass {pass} (t={UnityEngine.Time.unscaledTime:0}s)");
    Console.WriteLine("   chest: " + string.Join(", ", world.Chest.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack)));
    Console.WriteLine($"   smelter: queue {world.Smelter.GetQueueSize()}/{world.Smelter.m_maxOre}, fuel {world.Smelter.GetFuel()}/{world.Smelter.m_maxFuel}");
    Console.WriteLine($"   charcoal_kiln: queue {world.Kiln.GetQueueSize()}/{world.Kiln.m_maxOre}");
    Console.WriteLine($"   piece_FrostFoundry: fuel {world.Foundry.GetFuel()}/{world.Foundry.m_maxFuel}, slots [{string.Join(", ", world.Slots(world.Foundry).Select(s => s == "" ? "empty" : s))}]");
    Console.WriteLine("   on the ground: " + string.Join(", ", world.Drops().Select(d => d.m_itemData.m_dropPrefab.name + " x" + d.m_itemData.m_stack)));
}
world.Unload();
