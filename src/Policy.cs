/*
 * Holds decision helpers for running stations. OwnershipPolicy keeps per-key ownership timing
 * across repeated Observe calls and returns a status string. Policy picks a fuel supply, keeps
 * that fuel topped up, and checks range and operating mode.
 */
namespace ReliableSmelting;
using System;
using System.Collections.Generic;

public enum OperatingMode { WhileLoaded, NearbyOnly }

enum FuelSupply { Chests, FuelEternal, BuiltIn }

sealed class OwnershipPolicy
{
    internal const float SettleSeconds = 3f, RetrySeconds = 30f;
    sealed class State { public long Owner; public float Since, NextClaim; public bool Observed; }
    readonly Dictionary<int, State> states = new Dictionary<int, State>();
    /// <summary>
    /// A negative local distance never qualifies, and the nearest other player must be more than
    /// one unit farther away: local 5 with other 6 fails, because 6 is not greater than 6.
    /// </summary>
    internal static bool MayClaim(float localDistance, float nearestOtherDistance, float range) =>
        localDistance >= 0f && localDistance <= range && nearestOtherDistance > localDistance + 1f;

    internal string Observe(int key, long owner, bool local, bool eligible, bool mayClaim, float now, Action claim)
    {
        if (!states.TryGetValue(key, out var state)) states[key] = state = new State();
        // A change of owner after the first observation pushes the next claim at least
        // RetrySeconds out and restarts the settling clock.
        if (!state.Observed || state.Owner != owner) { if (state.Observed) state.NextClaim = Math.Max(state.NextClaim, now + RetrySeconds); state.Owner = owner; state.Since = now; state.Observed = true; }
        // While ineligible, Since keeps moving forward, so settling starts only once the key
        // becomes eligible.
        if (!eligible) { state.Since = now; return "outside-player-range-or-access"; }
        // A local owner must hold for SettleSeconds: first seen at 10, it reports eligible from
        // 13.
        if (local) return now - state.Since >= SettleSeconds ? "eligible" : "ownership-settling";
        if (!mayClaim) return "remote-owner-open-close-chest-or-move-closer";
        if (now < state.NextClaim) return "ownership-retry-cooldown";
        // State is updated before the claim callback runs, so claims for a key happen at most once
        // per RetrySeconds.
        state.NextClaim = now + RetrySeconds; state.Since = now; claim(); return "ownership-claimed-waiting";
    }
    /// <summary>
    /// Stale keys are collected first, because removing entries while enumerating Keys would throw.
    /// </summary>
    internal void Prune(HashSet<int> live) { var stale = new List<int>(); foreach (var key in states.Keys) if (!live.Contains(key)) stale.Add(key); foreach (var key in stale) states.Remove(key); }
    internal void Clear() => states.Clear();
}

static class Policy
{
    /// <summary>
    /// External fuel always wins, and BuiltIn applies only to the four listed prefabs.
    /// </summary>
    internal static FuelSupply SelectFuelSupply(string prefab, bool external, bool keepFueled) =>
        external ? FuelSupply.FuelEternal : keepFueled && (prefab == "smelter" || prefab == "blastfurnace" || prefab == "piece_FrostKiln" || prefab == "piece_FrostFoundry") ? FuelSupply.BuiltIn : FuelSupply.Chests;

    internal static void MaintainFuel(FuelSupply supply, Func<float> read, Action<float> write, int capacity)
    {
        if (supply == FuelSupply.Chests) return;
        // With capacity 10 and a read of 4, BuiltIn writes 10 and FuelEternal writes 4. Reads of
        // NaN, infinity, negative values or 10 and above write nothing.
        InitializeExternalFuel(read, value => write(supply == FuelSupply.BuiltIn ? capacity : value), capacity);
    }
    /// <summary>
    /// Matching ignores case, and blank items are dropped: " a, ,B " yields {a, B}.
    /// </summary>
    internal static HashSet<string> Parse(string value) { var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (var item in value.Split(',')) if (item.Trim().Length > 0) result.Add(item.Trim()); return result; }
    internal static bool InRange(float distanceSquared, float radius) => distanceSquared <= radius * radius;
    internal static bool CanOperate(OperatingMode mode, bool loaded, bool playerReady, float distanceSquared, float range) => loaded && playerReady && (mode == OperatingMode.WhileLoaded || (mode == OperatingMode.NearbyOnly && InRange(distanceSquared, range)));
    /// <summary>
    /// There must be room for one whole unit: 9 with capacity 10 fits, but 9.5 does not.
    /// </summary>
    internal static bool FuelFits(float current, int capacity) => current >= 0f && current + 1f <= capacity;
    internal static bool EternalFuelSelected(string prefab, bool selected, string customItems) => selected || Parse(customItems ?? "").Contains(prefab);
    internal static void InitializeExternalFuel(Func<float> read, Action<float> write, int capacity) { var value = read(); if (capacity > 0 && !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value < capacity) write(value); }
    internal static bool CanFeed(string prefab, HashSet<string> recipes, HashSet<string> prohibited) => recipes.Contains(prefab) && !prohibited.Contains(prefab);
}
