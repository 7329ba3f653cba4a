// One test a job of ../shared/jobs.md, each through the plug-in loaded in the example's world.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using ReliableSmelting;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a new instance for each test, so each one gets a fresh world with the plug-in
/// loaded, and Dispose unloads it.
/// </summary>
public abstract class InWorld : IDisposable
{
    readonly TextWriter console = Console.Out;
    protected readonly StringWriter Log = new StringWriter();
    protected readonly World World = new World();
    protected readonly Plugin Plugin;
    protected Inventory Chest => World.Chest.GetInventory();
    /// <summary>
    /// Console.SetOut is process-wide, which is why the assembly turns test parallelization off.
    /// The console is redirected before Load so that the load message lands in Log.
    /// </summary>
    protected InWorld() { Console.SetOut(Log); Plugin = World.Load(); }
    /// <summary>
    /// Unloading before the console is restored keeps anything written on unload in Log.
    /// </summary>
    public void Dispose() { World.Unload(); Console.SetOut(console); }
    /// <summary>
    /// TryGetEntry fails, and so does the assert, unless the plug-in bound this key with exactly
    /// type T. Setting the value goes through any clamp range.
    /// </summary>
    protected void Set<T>(string section, string key, T value)
    { Assert.True(Plugin.Config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<T> entry)); entry.Value = value; }
    /// <summary>
    /// Each pass adds 5 seconds, so Passes(2) advances the clock by 10.
    /// </summary>
    protected void Passes(int count) { for (int i = 0; i < count; i++) World.Frame(5f); }
    protected int InChest(string name) => World.Count(Chest, name);
}

public sealed class Jobs : InWorld
{
    [Fact]
    public void J1_LoadBindsSettingsPatchesAndLogs()
    {
        // Each key is written as "Section/Key".
        void Has<T>(params string[] keys) { foreach (var key in keys) Assert.True(Plugin.Config.TryGetEntry(key.Split('/')[0], key.Split('/')[1], out BepInEx.Configuration.ConfigEntry<T> _), key); }
        Has<bool>("General/Enabled", "Multiplayer/ClaimNearbyMachines", "Compatibility/RespectFuelEternal", "Fuel/KeepFurnacesFueled", "Collection/CollectGroundResources", "Collection/CollectMetalProducts", "Diagnostics/LogTransfers", "Foundry/AutoLoadCasts", "Foundry/AutoCollectCastOutputs");
        Has<float>("General/CheckIntervalSeconds", "General/RangeMeters", "Multiplayer/PlayerRangeMeters", "Performance/DiscoveryIntervalSeconds", "Diagnostics/DetailIntervalSeconds");
        Has<int>("Performance/MaxItemsPerPass"); Has<string>("Fuel/ProhibitedWoodTypes"); Has<OperatingMode>("Multiplayer/OperatingMode");
        // The owner of a Harmony patch is the id of the Harmony instance that made it, here the
        // plug-in's GUID.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Smelter), "OnAddFuel")).Prefixes, p => p.owner == "au.quarazo.reliablesmelting");
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(CookingStation), "OnAddFuelSwitch")).Prefixes, p => p.owner == "au.quarazo.reliablesmelting");
        Assert.Contains("Reliable Smelting 0.3.1 loaded.", Log.ToString());
    }

    [Fact]
    public void J2_FeedsOreAndFuelFromChestButNeverProhibitedWood()
    {
        Passes(2);
        // The queue stops at m_maxOre 10 out of 12 ores, and fuel stops at m_maxFuel 20 out of 30
        // coal, which leaves 2 ores and 10 coal in the chest.
        Assert.Equal((10, 20f), (World.Smelter.GetQueueSize(), World.Smelter.GetFuel()));
        Assert.Equal((2, 10, 0, 5), (InChest("CopperOre") + InChest("TinOre"), InChest("Coal"), InChest("Wood"), InChest("FineWood")));
        // The kiln takes all 10 Wood but none of the 5 FineWood, which stays in the chest.
        Assert.Equal(10, World.Kiln.GetQueueSize());
    }

    [Fact]
    public void J3_CollectsResourceDropsAfterTheirWait()
    {
        // The extra wood is placed 30 m out, away from every machine and from the chest.
        World.Drop("Wood", 1, new Vector3(0f, 0f, 30f));
        Passes(2);
        // After two passes all four drops are still on the ground: the three from the world plus
        // the far wood.
        Assert.Equal(4, World.Drops().Count());
        Passes(1);
        Assert.Equal(new[] { "Stone(Clone)", "Wood(Clone)" }, World.Drops().Select(d => d.name));
        Assert.Equal(2, InChest("Copper"));
        // The third pass takes the 2 Copper into the chest and raises the kiln queue by the 4 near
        // Wood, from 10 to 14, while Stone and the far wood stay.
        Assert.Equal(14, World.Kiln.GetQueueSize());
    }

    [Fact]
    public void J4_FoundryTakesFuelAndCastsAndItsProductIsCollected()
    {
        Set("Foundry", "AutoLoadCasts", true); Set("Foundry", "AutoCollectCastOutputs", true);
        Passes(2);
        Assert.Equal(new[] { "CastBlade", "" }, World.Slots(World.Foundry));
        // All 3 FrozenFuel fit under m_maxFuel 10, so the chest is left with no fuel and no cast.
        Assert.Equal((3f, 0, 0), (World.Foundry.GetFuel(), InChest("FrozenFuel"), InChest("CastBlade")));
        Passes(2);
        Assert.Equal(new[] { "", "" }, World.Slots(World.Foundry));
        // The product lands at (0,0,4), which is the foundry's position (0,0,3) plus the default
        // forward (0,0,1).
        Assert.Equal(new Vector3(0f, 0f, 4f), World.Drops().Single(d => d.name == "FrostBlade(Clone)").transform.position);
        Passes(1);
        Assert.Equal(1, InChest("FrostBlade"));
    }

    [Fact]
    public void J5_KeepsFurnacesFueledForFree()
    {
        Set("Fuel", "KeepFurnacesFueled", true);
        Passes(2);
        Assert.Equal((20f, 10f), (World.Smelter.GetFuel(), World.Foundry.GetFuel()));
        // The chest is untouched: 30 Coal and 3 FrozenFuel remain.
        Assert.Equal((30, 3), (InChest("Coal"), InChest("FrozenFuel")));
        World.Smelter.SetFuel(4f); World.Player.m_inventory.AddItem(World.Stack("Coal", 2));
        Assert.True(World.Smelter.OnAddFuel(null, World.Player, null));
        // OnAddFuel alone would give fuel 5 and leave 1 Coal. The asserted 20 and 2 show the
        // plug-in's prefix filled the smelter without taking the player's coal.
        Assert.Equal((20f, 2), (World.Smelter.GetFuel(), World.Count(World.Player.m_inventory, "Coal")));
    }

    [BepInPlugin(FuelEternalCompatibility.Guid, "Fuel add-on", "1.0")]
    sealed class FuelAddOn : BaseUnityPlugin
    {
        void Awake() { Config.Bind("Smelters", "AllowSmelter", true, ""); Config.Bind("Custom", "CustomItems", "", ""); }
        /// <summary>
        /// Replaces SetFuel's argument with m_maxFuel, so any fuel write fills the smelter.
        /// </summary>
        static void Prefix(Smelter __instance, ref float __0) => __0 = __instance.m_maxFuel;
    }

    [Fact]
    public void J6_LeavesChestFuelToTheFuelAddOnAndWritesFuelThroughItsPatch()
    {
        // The base constructor lists the add-on in Chainloader.PluginInfos under its GUID, and
        // Awake binds its two settings.
        new GameObject("AddOn").AddComponent<FuelAddOn>();
        var addOn = new Harmony(FuelEternalCompatibility.Guid);
        try
        {
            addOn.Patch(AccessTools.Method(typeof(Smelter), "SetFuel"), prefix: new HarmonyMethod(typeof(FuelAddOn), "Prefix"));
            Passes(2);
            // Fuel reaches 20 through the add-on's prefix while all 30 Coal stay in the chest; ore
            // is still fed.
            Assert.Equal((20f, 30, 10), (World.Smelter.GetFuel(), InChest("Coal"), World.Smelter.GetQueueSize()));
        }
        finally { addOn.UnpatchAll(FuelEternalCompatibility.Guid); }
    }

    [Fact]
    public void J7_ClaimsARemoteMachineAndWorksItOnlyOnceSettled()
    {
        // Peer 2 is not LocalPeer 1, so the smelter starts out owned by another peer.
        var view = World.Smelter.GetComponent<ZNetView>(); view.GetZDO().SetOwner(2);
        Passes(1);
        Assert.True(view.IsOwner());
        Passes(1);
        Assert.Equal(0, World.Smelter.GetQueueSize());
        Passes(1);
        Assert.Equal(10, World.Smelter.GetQueueSize());
        // Splitting on the tag and skipping the first part leaves one part for each occurrence, so
        // the claim is logged exactly once.
        Assert.Single(Log.ToString().Split("[Multiplayer]").Skip(1));
    }

    [Fact]
    public void J8_LogsTransfersAndDetails()
    {
        Set("Diagnostics", "LogTransfers", true);
        Passes(2);
        // The three machines are the placed smelter, kiln and foundry; their prefabs are inactive
        // and are not found.
        Assert.Contains("Transferred 43 items; owned/accessible machines=3", Log.ToString());
        Assert.Contains("[Machine] smelter", Log.ToString());
        Assert.Contains("status=eligible", Log.ToString());
    }

    [Fact]
    public void J9_PausesAndUnloads()
    {
        Set("General", "Enabled", false);
        Passes(2);
        Set("General", "Enabled", true); World.Player.m_health = 0f;
        Passes(2);
        // Neither the two disabled passes nor the two passes with a dead player queue any ore.
        Assert.Equal(0, World.Smelter.GetQueueSize());
        World.Player.m_health = 100f;
        // Inventory.Changed invokes this listener, so any change the plug-in makes to the chest
        // throws during its pass.
        Chest.m_onChanged = () => throw new InvalidOperationException("listener failed");
        Passes(2);
        Assert.Contains("Automation paused until restart", Log.ToString());
        Chest.m_onChanged = null;
        int queued = World.Smelter.GetQueueSize();
        Passes(2);
        // Clearing the listener does not resume the work: the queue stays where the pause left it.
        Assert.Equal(queued, World.Smelter.GetQueueSize());
        World.Unload();
        // GetPatchInfo may give null once no patches remain, so null counts as no prefixes.
        Assert.DoesNotContain(Harmony.GetPatchInfo(AccessTools.Method(typeof(Smelter), "OnAddFuel"))?.Prefixes ?? Enumerable.Empty<Patch>(), p => p.owner == "au.quarazo.reliablesmelting");
    }
}
