// The rules that the jobs rest on: chest, machine and drop eligibility in a world, then Policy,
// OwnershipPolicy and Plugin.TransferItem on their own.
using System;
using System.Linq;
using ReliableSmelting;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test changes one condition in the shared world and runs the plugin's passes, then checks
/// that the items and machines involved did not change.
/// </summary>
public sealed class WorldRules : InWorld
{
    /// <summary>
    /// The six cases each make the chest unusable in a different way, so a single expectation
    /// covers all of them.
    /// </summary>
    [Theory]
    [InlineData("private")] [InlineData("open-here")] [InlineData("open-elsewhere")] [InlineData("remote")] [InlineData("world-placed")] [InlineData("ward")]
    public void AnUnusableChestIsLeftAlone(string why)
    {
        var chest = World.Chest;
        if (why == "private") chest.m_privacy = Container.PrivacySetting.Private;
        if (why == "open-here") chest.m_inUse = true;
        // Marks the chest as open through its ZDO rather than the local m_inUse flag, so both ways
        // the open state is seen are tested.
        if (why == "open-elsewhere") chest.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, 1);
        if (why == "remote") chest.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        if (why == "world-placed") chest.GetComponent<Piece>().m_creator = 0;
        // A ward covering the chest's position is enough to exclude it, even with no other change.
        if (why == "ward") Ward(chest.transform.position);
        Passes(2);
        // The three values are compared as one tuple, so ore or coal leaving the chest, or
        // anything reaching the smelter queue, fails the case.
        Assert.Equal((6, 30, 0), (InChest("CopperOre"), InChest("Coal"), World.Smelter.GetQueueSize()));
    }

    [Theory]
    [InlineData("ward")] [InlineData("nearby-only")] [InlineData("no-claims")] [InlineData("other-player-nearer")] [InlineData("world-placed")]
    public void AMachineThatMayNotBeWorkedIsLeftAlone(string why)
    {
        var smelter = World.Smelter;
        if (why == "ward") Ward(smelter.transform.position);
        // With a 10 metre range, the player is moved to this point, which leaves the smelter out
        // of reach in this world.
        if (why == "nearby-only") { Set("Multiplayer", "OperatingMode", OperatingMode.NearbyOnly); Set("Multiplayer", "PlayerRangeMeters", 10f); World.Player.transform.position = new Vector3(2f, 0f, 11f); }
        // Without claims, a remote owner on the smelter's ZDO is enough to keep it from being
        // worked.
        if (why == "no-claims") { Set("Multiplayer", "ClaimNearbyMachines", false); smelter.GetComponent<ZNetView>().GetZDO().SetOwner(2); }
        // A second player standing on the smelter, with a remote owner, keeps this client from
        // claiming it.
        if (why == "other-player-nearer") { new GameObject("Other").AddComponent<Player>().transform.position = smelter.transform.position; smelter.GetComponent<ZNetView>().GetZDO().SetOwner(2); }
        if (why == "world-placed") smelter.GetComponent<Piece>().m_creator = 0;
        Passes(3);
        // Neither ore nor fuel may reach the blocked smelter over three passes.
        Assert.Equal((0, 0f), (smelter.GetQueueSize(), smelter.GetFuel()));
        // The kiln shows that the passes still ran; only in nearby-only mode is it expected to be
        // idle as well.
        Assert.Equal(why != "nearby-only", World.Kiln.GetQueueSize() > 0);
    }

    [Fact]
    public void MaxItemsPerPassCapsOnePass()
    {
        Set("Performance", "MaxItemsPerPass", 4);
        Passes(2);
        // Units moved into all three machines over two passes must add up to exactly the cap of 4.
        Assert.Equal(4, World.Smelter.GetQueueSize() + World.Smelter.GetFuel() + World.Kiln.GetQueueSize() + World.Foundry.GetFuel());
    }

    [Theory]
    [InlineData("CollectGroundResources", "Wood(Clone)")]
    [InlineData("CollectMetalProducts", "Copper(Clone)")]
    public void SwitchedOffCollectionLeavesDrops(string key, string left)
    {
        Set("Collection", key, false);
        Passes(3);
        // With one collection kind off, its drop (wood or copper) is still lying in the world
        // after three passes.
        Assert.Contains(left, World.Drops().Select(d => d.name));
    }

    /// <summary>
    /// A ward with a one metre radius centred on the target covers it.
    /// </summary>
    void Ward(Vector3 position) { var ward = new GameObject("guard_stone").AddComponent<PrivateArea>(); ward.transform.position = position; ward.m_radius = 1f; }
}

public sealed class PolicyRules
{
    [Fact]
    public void FuelFitsOnlyAWholeUnit()
    {
        // 19 plus one whole unit reaches 20 and fits, but 19.5 plus one would go past 20.
        Assert.True(Policy.FuelFits(19f, 20));
        Assert.False(Policy.FuelFits(19.5f, 20));
        // A negative current fuel level is rejected rather than treated as room to fill.
        Assert.False(Policy.FuelFits(-1f, 20));
    }

    [Fact]
    public void CanOperateNeedsALoadedObjectAReadyPlayerAndNearbyOnlyRange()
    {
        Assert.True(Policy.CanOperate(OperatingMode.WhileLoaded, true, true, 10000f, 20f));
        // The fourth argument acts as a squared distance: range 20 allows up to 400, so 400 passes
        // and 401 fails.
        Assert.True(Policy.CanOperate(OperatingMode.NearbyOnly, true, true, 400f, 20f));
        Assert.False(Policy.CanOperate(OperatingMode.NearbyOnly, true, true, 401f, 20f));
        // Either false flag blocks operation, even at distance zero.
        Assert.False(Policy.CanOperate(OperatingMode.WhileLoaded, false, true, 0f, 20f));
        Assert.False(Policy.CanOperate(OperatingMode.WhileLoaded, true, false, 0f, 20f));
    }

    [Fact]
    public void SelectFuelSupplyPrefersTheAddOnThenBuiltInButNeverForTheCharcoalKiln()
    {
        // FuelEternal is chosen for the charcoal kiln, but BuiltIn is not; with only BuiltIn
        // available, the kiln falls back to Chests.
        Assert.Equal(FuelSupply.FuelEternal, Policy.SelectFuelSupply("charcoal_kiln", true, true));
        Assert.Equal(FuelSupply.BuiltIn, Policy.SelectFuelSupply("piece_FrostKiln", false, true));
        Assert.Equal(FuelSupply.Chests, Policy.SelectFuelSupply("charcoal_kiln", false, true));
        Assert.Equal(FuelSupply.Chests, Policy.SelectFuelSupply("smelter", false, false));
    }

    [Fact]
    public void MaintainFuelWritesOnlyFiniteValuesBelowCapacity()
    {
        // Records what MaintainFuel passes to the setter, and stays null when the setter is never
        // called.
        float? Written(FuelSupply supply, float read, int capacity) { float? written = null; Policy.MaintainFuel(supply, () => read, v => written = v, capacity); return written; }
        Assert.Null(Written(FuelSupply.Chests, 3f, 20));
        // BuiltIn fills to capacity: 3 of 20 is written as 20.
        Assert.Equal(20f, Written(FuelSupply.BuiltIn, 3f, 20));
        // FuelEternal writes back the level it read, here 3.
        Assert.Equal(3f, Written(FuelSupply.FuelEternal, 3f, 20));
        Assert.Null(Written(FuelSupply.BuiltIn, 20f, 20));
        // NaN, infinity and negative readings all skip the write instead of overwriting fuel.
        Assert.Null(Written(FuelSupply.BuiltIn, float.NaN, 20));
        Assert.Null(Written(FuelSupply.BuiltIn, float.PositiveInfinity, 20));
        Assert.Null(Written(FuelSupply.BuiltIn, -1f, 20));
        // A capacity of zero allows no write, even for FuelEternal.
        Assert.Null(Written(FuelSupply.FuelEternal, 0f, 0));
    }

    [Fact]
    public void EternalFuelSelectedByToggleOrWholeCustomName()
    {
        Assert.True(Policy.EternalFuelSelected("smelter", true, null));
        Assert.True(Policy.EternalFuelSelected("piece_FrostKiln", false, "smelter,piece_FrostKiln"));
        // List entries are trimmed and matched without regard to case, so " Piece_FrostKiln" still
        // matches.
        Assert.True(Policy.EternalFuelSelected("piece_FrostKiln", false, "smelter, Piece_FrostKiln"));
        // Only whole names match: a prefix of the machine name does not.
        Assert.False(Policy.EternalFuelSelected("piece_FrostKiln", false, "piece_FrostKil"));
        Assert.False(Policy.EternalFuelSelected("smelter", false, null));
    }

    [Fact]
    public void ParseTrimsSkipsEmptyAndIgnoresCase()
    {
        // Two entries remain after the blank one is dropped, and the lowercase "roundlog" is still
        // found as "RoundLog".
        var names = Policy.Parse(" FineWood , ,roundlog");
        Assert.Equal(2, names.Count);
        Assert.Contains("RoundLog", names);
    }
}

public sealed class OwnershipRules
{
    [Fact]
    public void MayClaimOnlyInRangeAndOverOneMetreNearer()
    {
        // A claim needs to be more than one metre nearer: 5 against 6.5 passes, but 5 against 6
        // fails at exactly one metre.
        Assert.True(OwnershipPolicy.MayClaim(5f, 6.5f, 20f));
        Assert.False(OwnershipPolicy.MayClaim(5f, 6f, 20f));
        Assert.False(OwnershipPolicy.MayClaim(21f, float.PositiveInfinity, 20f));
        // A distance beyond the 20 metre range, or a negative one, is refused even when no other
        // player is near.
        Assert.False(OwnershipPolicy.MayClaim(-1f, float.PositiveInfinity, 20f));
    }

    [Fact]
    public void ObserveSettlesLocalOwnershipAndRestartsWhenIneligible()
    {
        var policy = new OwnershipPolicy();
        Assert.Equal("ownership-settling", policy.Observe(1, 7, true, true, false, 10f, null));
        // Three seconds after settling began, at time 13, the object is eligible.
        Assert.Equal("eligible", policy.Observe(1, 7, true, true, false, 13f, null));
        Assert.Equal("outside-player-range-or-access", policy.Observe(1, 7, true, false, false, 14f, null));
        // Losing eligibility at time 14 resets settling, so time 16 is settling again rather than
        // eligible.
        Assert.Equal("ownership-settling", policy.Observe(1, 7, true, true, false, 16f, null));
    }

    [Fact]
    public void ObserveClaimsThenWaitsOutTheCooldownAlsoAfterAnOwnerChange()
    {
        var policy = new OwnershipPolicy(); int claims = 0;
        Assert.Equal("remote-owner-open-close-chest-or-move-closer", policy.Observe(1, 9, false, true, false, 0f, () => claims++));
        Assert.Equal("ownership-claimed-waiting", policy.Observe(1, 9, false, true, true, 1f, () => claims++));
        // At 30 the retry is still in cooldown after the claim at 1, and at 31 it claims again,
        // making two claims in all.
        Assert.Equal("ownership-retry-cooldown", policy.Observe(1, 9, false, true, true, 30f, () => claims++));
        Assert.Equal("ownership-claimed-waiting", policy.Observe(1, 9, false, true, true, 31f, () => claims++));
        Assert.Equal(2, claims);
        policy.Observe(2, 9, false, true, false, 0f, null);
        // Changing the first and second arguments does not clear the cooldown: time 5 still waits,
        // and time 35 claims.
        Assert.Equal("ownership-retry-cooldown", policy.Observe(2, 8, false, true, true, 5f, () => claims++));
        Assert.Equal("ownership-claimed-waiting", policy.Observe(2, 8, false, true, true, 35f, () => claims++));
    }
}

public sealed class TransferRules
{
    readonly Inventory inventory = new Inventory(4);
    readonly ItemDrop.ItemData first, second;
    public TransferRules()
    {
        // Stack sizes come from the name length minus 4, so "First" holds 1 and "Second" holds 2.
        foreach (var name in new[] { "First", "Second" }) inventory.AddItem(new ItemDrop.ItemData { m_dropPrefab = new GameObject(name), m_stack = name.Length - 4 });
        (first, second) = (inventory.GetAllItems()[0], inventory.GetAllItems()[1]);
    }

    [Fact]
    public void ARefusedWriteRestoresTheUnitAtItsPlace()
    {
        // When the commit check fails after the write, the unit goes back to index 0 with its
        // stack of 1.
        Assert.Throws<InvalidOperationException>(() => Plugin.TransferItem(inventory, first, () => true, () => false, () => { }));
        Assert.Equal(new[] { first, second }, inventory.GetAllItems());
        Assert.Equal(1, first.m_stack);
    }

    [Fact]
    public void ACommittedUnitIsNotRestoredWhenTheWriteFailsAfterwards()
    {
        bool taken = false;
        // The write sets taken before it throws, so the commit check sees the unit as taken and it
        // stays removed with a stack of 0.
        Assert.Throws<TimeoutException>(() => Plugin.TransferItem(inventory, first, () => true, () => taken, () => { taken = true; throw new TimeoutException(); }));
        Assert.Equal(new[] { second }, inventory.GetAllItems());
        Assert.Equal(0, first.m_stack);
    }

    [Fact]
    public void AChangedEligibilityThrowsBeforeTheDebit()
    {
        bool written = false;
        // False eligibility throws before any debit: the stack stays at 2 and the write is never
        // called.
        Assert.Throws<InvalidOperationException>(() => Plugin.TransferItem(inventory, second, () => false, () => true, () => written = true));
        Assert.Equal((2, false), (second.m_stack, written));
    }
}
