// The host's part: sets a world up through the stand-ins as the game would, loads the plug-in
// as the loader does and runs its frames as Unity does.
using System.Collections.Generic;
using System.Linq;
using ReliableSmelting;
using UnityEngine;

public sealed class World
{
    /// <summary>
    /// LocalPeer is the id this peer gets through ZNet; LocalPlayerId is the player id that each
    /// placed piece gives as its builder.
    /// </summary>
    public const long LocalPeer = 1, LocalPlayerId = 100;
    public readonly ZNetScene Scene;
    public readonly Player Player;
    public readonly Smelter Smelter, Kiln;
    public readonly CookingStation Foundry;
    public readonly Container Chest;
    public GameObject PluginHost;

    /// <summary>A new world replaces what the last one left in the scene.</summary>
    public World()
    {
        // Destroy calls OnDestroy on each behaviour of a found object, so a plug-in still loaded
        // from an earlier world unloads here.
        foreach (var component in Object.FindObjectsByType<Component>(FindObjectsSortMode.None)) Object.Destroy(component.gameObject);
        // ZNet has to come first: each ZNetView claims ownership in its Awake with
        // ZNet.instance.m_uid, so every piece and drop made after this line is owned by peer 1.
        new GameObject("_ZNet").AddComponent<ZNet>().m_uid = LocalPeer;
        Scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        // Prefab adds the object to the scene before AddComponent runs, so Scene.GetPrefab(name)
        // finds it. Each item's m_dropPrefab then points back at its own prefab, and stacking and
        // counting by name both go through that field.
        foreach (var name in new[] { "CopperOre", "Copper", "TinOre", "Tin", "Coal", "Wood", "FineWood", "FrozenFuel", "CastBlade", "FrostBlade", "Stone" }) Prefab(name).AddComponent<ItemDrop>().m_itemData.m_dropPrefab = Scene.GetPrefab(name);
        Player = new GameObject("Player").AddComponent<Player>();
        // The id matches the m_creator that Place gives each piece, so every piece counts as built
        // by the local player.
        Player.m_playerID = LocalPlayerId; Player.m_localPlayer = Player;
        // With false, each machine is made as an inactive prefab in the scene; with true, an
        // active copy is built at its position. The fields keep the second one, so prefab and copy
        // get the same settings, and only the copy is found by FindObjectsByType.
        foreach (var placed in new[] { false, true })
        {
            Smelter = Place(placed, "smelter", new Vector3(2f, 0f, 0f)).AddComponent<Smelter>();
            Smelter.m_maxOre = 10; Smelter.m_maxFuel = 20; Smelter.m_fuelItem = Item("Coal");
            Smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("CopperOre"), m_to = Item("Copper") });
            Smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("TinOre"), m_to = Item("Tin") });
            Kiln = Place(placed, "charcoal_kiln", new Vector3(-2f, 0f, 0f)).AddComponent<Smelter>();
            Kiln.m_maxOre = 25;
            Kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("Wood"), m_to = Item("Coal") });
            Kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("FineWood"), m_to = Item("Coal") });
            Foundry = Place(placed, "piece_FrostFoundry", new Vector3(0f, 0f, 3f)).AddComponent<CookingStation>();
            // An 8-second cook at 5-second frames: a blade loaded at time t is not done at t+5 (5
            // < 8) but is done at t+10 (10 ≥ 8).
            Foundry.m_maxFuel = 10; Foundry.m_fuelItem = Item("FrozenFuel"); Foundry.m_slots = 2;
            Foundry.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("CastBlade"), m_to = Item("FrostBlade"), m_cookTime = 8f });
            Chest = Place(placed, "piece_chest_wood", new Vector3(0f, 0f, -2f)).AddComponent<Container>();
        }
        // Each count is under the stack size of 50, so the chest holds seven stacks in its 18
        // slots.
        foreach (var (name, count) in new[] { ("CopperOre", 6), ("TinOre", 6), ("Coal", 30), ("Wood", 10), ("FineWood", 5), ("FrozenFuel", 3), ("CastBlade", 1) }) Chest.GetInventory().AddItem(Stack(name, count));
        // Each drop is stamped with the current clock, so its 0.5-second pickup delay counts from
        // here.
        Drop("Wood", 4, new Vector3(1f, 0f, 1f)); Drop("Copper", 2, new Vector3(-1f, 0f, 1f)); Drop("Stone", 3, new Vector3(1f, 0f, -1f));
    }

    GameObject Prefab(string name) { var prefab = new GameObject(name); prefab.SetActive(false); Scene.m_prefabs.Add(prefab); return prefab; }
    /// <summary>A piece: its prefab for the scene when placed is false, else a copy that the local player built at position.</summary>
    GameObject Place(bool placed, string name, Vector3 position)
    {
        if (!placed) return Prefab(name);
        var piece = new GameObject(name + "(Clone)");
        piece.transform.position = position;
        // The ZNetView's Awake claims ownership for this peer, and a non-zero m_creator makes
        // IsPlacedByPlayer true.
        piece.AddComponent<ZNetView>(); piece.AddComponent<Piece>().m_creator = LocalPlayerId;
        return piece;
    }
    public ItemDrop Item(string name) => Scene.GetPrefab(name).GetComponent<ItemDrop>();
    /// <summary>
    /// Clone makes a copy with its own custom-data dictionary, so setting the count leaves the
    /// prefab's item data unchanged.
    /// </summary>
    public ItemDrop.ItemData Stack(string name, int count) { var item = Item(name).m_itemData.Clone(); item.m_stack = count; return item; }
    public ItemDrop Drop(string name, int count, Vector3 position) => ItemDrop.DropItem(Item(name).m_itemData, count, position);

    /// <summary>
    /// AddComponent builds the plug-in, whose base constructor reads its settings file and lists it
    /// by GUID, and then calls its Awake.
    /// </summary>
    public Plugin Load() { PluginHost = new GameObject("BepInEx_Manager"); return PluginHost.AddComponent<Plugin>(); }
    /// <summary>Advances the clock and runs one frame.</summary>
    public void Frame(float seconds) { Time.unscaledTime += seconds; PluginHost.SendMessage("Update"); }
    public void Unload() => Object.Destroy(PluginHost);

    /// <summary>
    /// Sums over stacks, so 60 of one item held as stacks of 50 and 10 counts as 60.
    /// </summary>
    public int Count(Inventory inventory, string name) => inventory.GetAllItems().Where(i => i.m_dropPrefab.name == name).Sum(i => i.m_stack);
    /// <summary>
    /// A slot holds its input's name under "slot" plus the index, or "" when it is free.
    /// </summary>
    public IEnumerable<string> Slots(CookingStation station) => Enumerable.Range(0, station.m_slots).Select(i => station.GetComponent<ZNetView>().GetZDO().GetString("slot" + i, ""));
    /// <summary>
    /// Item prefabs are inactive, so only drops on the ground are found, in creation order.
    /// </summary>
    public IEnumerable<ItemDrop> Drops() => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.InstanceID);
}
