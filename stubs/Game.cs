// Stand-in for the game's own types, which can't be had outside the game. Each type holds only
// the members that the plug-in calls (see ../shared/jobs.md) and what a host needs to set a world
// up; members that the game keeps private stay non-public here, since the plug-in finds them by
// reflection. State lives in memory: no network, no simulation beyond what each member does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A networked object's data: strings, ints and the owning peer.</summary>
public sealed class ZDO
{
    readonly Dictionary<string, string> strings = new Dictionary<string, string>();
    readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    long owner;
    public string GetString(string name, string defaultValue = "") => strings.TryGetValue(name, out var value) ? value : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out var value) ? value : defaultValue;
    public void Set(string name, string value) => strings[name] = value;
    public void Set(int hash, int value) => ints[hash] = value;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
}

public static class ZDOVars
{
    /// <summary>Non-zero while a peer has the container open.</summary>
    public static readonly int s_inUse = "inUse".GetHashCode();
}

/// <summary>The network session; m_uid is this peer's id.</summary>
public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_uid;
    void Awake() => instance = this;
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab.name == name);
    public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
}

/// <summary>An object's network view. A new one is owned by this peer, as an object that it creates.</summary>
public sealed class ZNetView : MonoBehaviour
{
    readonly ZDO zdo = new ZDO();
    void Awake() => ClaimOwnership();
    public bool IsValid() => this;
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => zdo.GetOwner() == ZNet.instance.m_uid;
    public void ClaimOwnership() => zdo.SetOwner(ZNet.instance ? ZNet.instance.m_uid : 0);
}

public sealed class Piece : MonoBehaviour
{
    /// <summary>The builder's player id; 0 for a piece that the world placed.</summary>
    public long m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0;
}

public sealed class Switch : MonoBehaviour { }

public class Humanoid : MonoBehaviour
{
    public readonly Inventory m_inventory = new Inventory(32);
    public float m_health = 100f;
    public bool IsDead() => m_health <= 0f;
    /// <summary>Takes one fuel item from this user for a machine's add-fuel switch, when a whole unit fits.</summary>
    internal bool TakeFuel(ItemDrop fuelItem, float fuel, int maxFuel) => fuelItem && fuel + 1f <= maxFuel && m_inventory.RemoveOneItem(fuelItem.name);
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public bool m_teleporting;
    public bool IsTeleporting() => m_teleporting;
    public static List<Player> GetAllPlayers() => FindObjectsByType<Player>(FindObjectsSortMode.None).ToList();
}

/// <summary>Slots of item stacks. Items of one prefab and quality, with no custom data, share a stack up to its size.</summary>
public sealed class Inventory
{
    readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    readonly int slots;
    /// <summary>Called by Changed, for the inventory's listeners.</summary>
    public Action m_onChanged;
    public Inventory(int slots) { this.slots = slots; }
    public List<ItemDrop.ItemData> GetAllItems() => items;
    public bool ContainsItem(ItemDrop.ItemData item) => items.Contains(item);
    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_dropPrefab == b.m_dropPrefab && a.m_quality == b.m_quality && a.m_customData.Count == 0 && b.m_customData.Count == 0;
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) =>
        items.Where(i => Stacks(i, item)).Sum(i => i.m_maxStackSize - i.m_stack) + (slots - items.Count) * item.m_maxStackSize >= (stack < 0 ? item.m_stack : stack);
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var stack in items.Where(i => Stacks(i, item))) { int moved = Math.Min(left, stack.m_maxStackSize - stack.m_stack); stack.m_stack += moved; left -= moved; }
        while (left > 0) { var part = item.Clone(); part.m_stack = Math.Min(left, item.m_maxStackSize); items.Add(part); left -= part.m_stack; }
        Changed(false, false);
        return true;
    }
    internal bool RemoveOneItem(string prefab)
    {
        var item = items.FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);
        if (item == null) return false;
        if (--item.m_stack == 0) items.Remove(item);
        Changed(false, false);
        return true;
    }
    public void Changed(bool loading, bool quiet) => m_onChanged?.Invoke();
}

public sealed class ItemDrop : MonoBehaviour
{
    const float AutoPickupDelay = 0.5f;
    public sealed class ItemData
    {
        public int m_stack = 1, m_quality = 1, m_maxStackSize = 50;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        /// <summary>The item's prefab: a GameObject named after the item, with an ItemDrop.</summary>
        public GameObject m_dropPrefab;
        public bool m_cheated;
        public ItemData Clone() { var copy = (ItemData)MemberwiseClone(); copy.m_customData = new Dictionary<string, string>(m_customData); return copy; }
    }
    public ItemData m_itemData = new ItemData();
    float spawnTime;
    ZDO Zdo => GetComponent<ZNetView>().GetZDO();
    public bool CanPickup(bool autoPickupDelay = true) => m_itemData.m_stack > 0 && (!autoPickupDelay || Time.unscaledTime - spawnTime >= AutoPickupDelay);
    /// <summary>Reads the stack saved in the network data.</summary>
    public void Load() { var saved = Zdo.GetString("stack", ""); if (saved != "") m_itemData.m_stack = int.Parse(saved); }
    internal void Save() => Zdo.Set("stack", m_itemData.m_stack.ToString());

    /// <summary>Puts amount units of the item on the ground at position, as a new networked drop.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position)
    {
        var gameObject = new GameObject(item.m_dropPrefab.name + "(Clone)");
        gameObject.transform.position = position;
        gameObject.AddComponent<ZNetView>();
        var drop = gameObject.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone(); drop.m_itemData.m_stack = amount; drop.spawnTime = Time.unscaledTime;
        drop.Save();
        return drop;
    }
}

public sealed class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public int m_slots = 18;
    /// <summary>True while the local player has the container open.</summary>
    public bool m_inUse;
    Inventory inventory;
    public Inventory GetInventory() => inventory ??= new Inventory(m_slots);
    public bool IsInUse() => m_inUse;
    /// <summary>The inventory lives in memory here, so there is no network copy to read back.</summary>
    internal void Load() => GetInventory();
}

/// <summary>A smelting machine: recipe inputs queue up to m_maxOre, and fuel is a number up to m_maxFuel.</summary>
public sealed class Smelter : MonoBehaviour
{
    public sealed class ItemConversion { public ItemDrop m_from, m_to; }
    public int m_maxOre, m_maxFuel;
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    float fuel;
    readonly List<string> queue = new List<string>();
    internal float GetFuel() => fuel;
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SetFuel(float value) => fuel = value;
    internal int GetQueueSize() => queue.Count;
    internal void QueueOre(string name, bool cheated) => queue.Add(name);

    /// <summary>The add-fuel switch: takes one fuel item from the user for one unit of fuel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!user.TakeFuel(m_fuelItem, GetFuel(), m_maxFuel)) return false;
        SetFuel(GetFuel() + 1f);
        return true;
    }
}

/// <summary>A station with slots, each cooking one input into its conversion's product for m_cookTime seconds.</summary>
public sealed class CookingStation : MonoBehaviour
{
    public sealed class ItemConversion { public ItemDrop m_from, m_to; public float m_cookTime = 10f; }
    public int m_maxFuel, m_slots = 2;
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    float fuel;
    readonly Dictionary<int, float> started = new Dictionary<int, float>();
    ZDO Zdo => GetComponent<ZNetView>().GetZDO();
    internal float GetFuel() => fuel;
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SetFuel(float value) => fuel = value;
    internal int GetFreeSlot() { for (int i = 0; i < m_slots; i++) if (Zdo.GetString("slot" + i, "") == "") return i; return -1; }
    internal void RPC_AddItem(long sender, string itemName, bool cheated)
    { int slot = GetFreeSlot(); if (slot < 0) return; Zdo.Set("slot" + slot, itemName); started[slot] = Time.unscaledTime; }
    ItemConversion Conversion(int slot) { var name = Zdo.GetString("slot" + slot, ""); return m_conversion.FirstOrDefault(c => c.m_from && c.m_from.name == name); }
    int DoneSlot() { for (int i = 0; i < m_slots; i++) { var c = Conversion(i); if (c != null && Time.unscaledTime - started[i] >= c.m_cookTime) return i; } return -1; }
    internal bool HaveDoneItem() => DoneSlot() >= 0;
    internal void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        int slot = DoneSlot(); if (slot < 0) return;
        var product = Conversion(slot).m_to; Zdo.Set("slot" + slot, "");
        ItemDrop.DropItem(product.m_itemData, amount, userPoint);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!user.TakeFuel(m_fuelItem, GetFuel(), m_maxFuel)) return false;
        SetFuel(GetFuel() + 1f);
        return true;
    }
}

/// <summary>A ward: while enabled, it denies access inside its radius to every player not permitted.</summary>
public sealed class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public bool m_enabled = true;
    public readonly List<long> m_permitted = new List<long>();
    internal bool IsEnabled() => m_enabled;
    internal bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    /// <summary>Whether the local player may act at point; flash and wardCheck only change what the game shows.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Player.m_localPlayer ? Player.m_localPlayer.m_playerID : 0;
        return !FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).Any(w => w.IsEnabled() && w.IsInside(point, radius) && !w.m_permitted.Contains(player));
    }
}
