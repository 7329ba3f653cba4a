/*
 * Automates nearby furnaces, kilns and frost foundries from the local peer. It feeds them fuel and
 * inputs from nearby public chests, collects matching ground drops into those chests, and can
 * optionally refill fuel for free. Update throttles work into passes. Each Scan rediscovers
 * objects on a timer, decides each machine's ownership status, fills the machines, collects drops,
 * and then fills again. One shared per-pass budget, `remaining`, caps the item moves made by
 * filling and collecting. Every single-unit move rechecks ownership, range, ward access and chest
 * status, and rolls back if the target did not take the item. Two Harmony prefixes route manual
 * fuel interactions through the same free-fuel policy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReliableSmelting
{
    /// <summary>
    /// Plugin entry point. One instance is published through the static Instance field so the
    /// nested Harmony patch classes can reach its config entries and reflected methods.
    /// </summary>
    [BepInPlugin("au.quarazo.reliablesmelting", "Reliable Smelting", "0.3.1")]
    [BepInDependency(FuelEternalCompatibility.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Require looks only for non-public instance methods, so every reflected lookup below must
        /// name a private or internal instance member.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Set in InitializeFoundry and cleared in OnDestroy. The static Harmony prefixes run the
        /// original game logic whenever this is null.
        /// </summary>
        static Plugin Instance;
        Harmony fuelHarmony;
        ConfigEntry<bool> feedCasts;
        ConfigEntry<bool> collectCastOutputs;
        /// <summary>
        /// Reflected CookingStation members used for the foundry. They are resolved once in
        /// InitializeFoundry, and a missing one throws into Awake's handler.
        /// </summary>
        MethodInfo foundryFuel, foundrySetFuel, freeSlot, addCast, haveDone, removeDone;
        ConfigEntry<bool> automation, collect, outputs, diagnostics, respectEternalFuel, keepFueled;
        ConfigEntry<float> interval, radius, playerRadius, discoveryInterval;
        ConfigEntry<OperatingMode> operatingMode;
        /// <summary>
        /// Called last inside Awake's try block. It binds the foundry options, resolves the foundry
        /// methods and only then applies the assembly's Harmony patches, so a failed lookup here or
        /// earlier leaves the game unpatched.
        /// </summary>
        void InitializeFoundry()
        {
            Instance = this;
            feedCasts = Config.Bind("Foundry", "AutoLoadCasts", false, "Opt in to processing casts in nearby owned public chests. Uses native foundry recipes, one cast per slot; leave off to select casts manually.");
            collectCastOutputs = Config.Bind("Foundry", "AutoCollectCastOutputs", false, "Opt in to native output ejection and collecting foundry products near supported machines. Leave off to collect your equipment manually. Requires a living local player for crafter attribution.");
            foundryFuel = Require(typeof(CookingStation), "GetFuel", Type.EmptyTypes);
            foundrySetFuel = Require(typeof(CookingStation), "SetFuel", new Type[] { typeof(float) });
            freeSlot = Require(typeof(CookingStation), "GetFreeSlot", Type.EmptyTypes);
            addCast = Require(typeof(CookingStation), "RPC_AddItem", new Type[] { typeof(long), typeof(string), typeof(bool) });
            haveDone = Require(typeof(CookingStation), "HaveDoneItem", Type.EmptyTypes);
            removeDone = Require(typeof(CookingStation), "RPC_RemoveDoneItem", new Type[] { typeof(long), typeof(Vector3), typeof(int) });
            fuelHarmony = new Harmony("au.quarazo.reliablesmelting");
            // PatchAll applies every HarmonyPatch class in this assembly, including
            // FreeSmelterFuel and FreeFoundryFuel below.
            fuelHarmony.PatchAll(typeof(Plugin).Assembly);
        }
        void OnDestroy()
        {
            // Removes only the patches made under this Harmony id. The field is null when Awake
            // faulted before InitializeFoundry ran.
            if (fuelHarmony != null) fuelHarmony.UnpatchSelf();
            // Clears the static only if it still points at this instance, so the prefixes fall
            // back to the original game behavior.
            if (Instance == this) Instance = null;
        }
        void FillAny(Component machine, Container[] chests)
        { var smelter = machine as Smelter; if (smelter != null) Fill(smelter, chests); else FillFoundry((CookingStation)machine, chests); }
        bool FoundryEligible(CookingStation station)
        { return station && Owned(station) && OperatingRange(station) && Access(station.transform.position); }
        /// <summary>
        /// Feeds one frost foundry from chests sorted by distance, one unit per TransferItem call.
        /// It then optionally ejects one finished product. It shares `remaining` and `blocked` with
        /// Fill, so Scan must have set both first.
        /// </summary>
        void FillFoundry(CookingStation station, Container[] chests)
        {
            if (!FoundryEligible(station)) return;
            // The supply choice is made per prefab name. The external-manager check is consulted
            // only when RespectFuelEternal is on.
            var supply = Policy.SelectFuelSupply("piece_FrostFoundry", respectEternalFuel.Value && FuelEternalCompatibility.Manages("piece_FrostFoundry", foundrySetFuel), keepFueled.Value);
            // The setter rechecks eligibility, because MaintainFuel may call it after state has
            // changed.
            Policy.MaintainFuel(supply, () => (float)foundryFuel.Invoke(station, null), value =>
            { if (FoundryEligible(station)) foundrySetFuel.Invoke(station, new object[] { value }); }, station.m_maxFuel);
            // Nearest chest first, with ties broken by instance id, so repeated passes drain
            // chests in a stable order.
            foreach (var chest in chests.Where(c => InRange(c.transform.position, station.transform.position, radius.Value)).OrderBy(c => (c.transform.position - station.transform.position).sqrMagnitude).ThenBy(c => c.GetInstanceID()))
            {
                if (!UsableChest(chest)) continue;
                var inventory = chest.GetInventory();
                // Iterates a snapshot, because TransferItem removes an item from the live list
                // when its stack reaches zero.
                foreach (var item in inventory.GetAllItems().ToArray())
                {
                    // Chest fuel is used only when the supply policy picks Chests. Prohibited names
                    // are never fed.
                    string name = ItemName(item); bool fuel = supply == FuelSupply.Chests && station.m_fuelItem && name == Prefab(station.m_fuelItem.gameObject) && !blocked.Contains(name);
                    // Only plain quality-1 items with no custom data qualify as casts, and only if
                    // one of the station's conversions takes that prefab name as input.
                    bool cast = feedCasts.Value && !blocked.Contains(name) && item.m_quality == 1 && item.m_customData.Count == 0 && station.m_conversion.Any(c => c.m_from && name == Prefab(c.m_from.gameObject));
                    if (!fuel && !cast) continue;
                    // `remaining` is the pass-wide budget. For example, with a budget of 200 and
                    // 199 units already moved, this loop moves at most one more unit and then
                    // stops for every chest.
                    while (remaining > 0 && inventory.ContainsItem(item) && item.m_stack > 0)
                    {
                        // Returning here rather than breaking stops feeding this station from
                        // every chest once it or the chest becomes ineligible mid-loop.
                        if (!FoundryEligible(station) || !UsableChest(chest)) return;
                        // Fuel wins whenever the item is usable fuel and FuelFits accepts the
                        // current level. Otherwise a cast needs a free slot, which GetFreeSlot
                        // reports as a non-negative index.
                        float beforeFuel = (float)foundryFuel.Invoke(station, null); int slot = (int)freeSlot.Invoke(station, null); bool useFuel = fuel && Policy.FuelFits(beforeFuel, station.m_maxFuel);
                        if (!useFuel && (!cast || slot < 0)) break;
                        var view = station.GetComponent<ZNetView>(); string slotKey = "slot" + slot;
                        // For a cast, the ZDO string "slot"+slot becomes non-empty once the
                        // station takes the item. For fuel, the commit check is any change from
                        // beforeFuel.
                        TransferItem(inventory, item, () => FoundryEligible(station) && UsableChest(chest), () => useFuel ? (float)foundryFuel.Invoke(station, null) != beforeFuel : view.GetZDO().GetString(slotKey, "") != "", () =>
                        { if (useFuel) foundrySetFuel.Invoke(station, new object[] { beforeFuel + 1f }); else addCast.Invoke(station, new object[] { 0L, name, item.m_cheated }); });
                        remaining--;
                    }
                }
            }
            // Ejects a finished product only with AutoCollectCastOutputs on, a living local
            // player, and a done item present. It targets the point one unit in front of the
            // station, passing 1 as the final argument.
            if (collectCastOutputs.Value && FoundryEligible(station) && Player.m_localPlayer && !Player.m_localPlayer.IsDead() && (bool)haveDone.Invoke(station, null) && FoundryEligible(station)) removeDone.Invoke(station, new object[] { 0L, station.transform.position + station.transform.forward, 1 });
        }
        /// <summary>
        /// Moves one unit from a chest into a machine. It debits the chest first, then calls write,
        /// then confirms with committed. Any exception leaves this method after the inventory is
        /// notified, and it reaches Update, which pauses automation.
        /// </summary>
        internal static void TransferItem(Inventory inventory, ItemDrop.ItemData item, Func<bool> valid, Func<bool> committed, Action write)
        {
            // Throws before touching the inventory, so nothing needs restoring on this path.
            if (!valid() || !inventory.ContainsItem(item) || item.m_stack <= 0) throw new InvalidOperationException("Transfer eligibility changed before debit.");
            var items = inventory.GetAllItems(); int index = items.IndexOf(item); int before = item.m_stack;
            // The item object leaves the list when its last unit is taken. Its index is kept so a
            // rollback can put it back in place.
            item.m_stack--; if (item.m_stack == 0) items.Remove(item);
            try
            {
                if (!valid()) throw new InvalidOperationException("Ownership/access changed before station commit.");
                write();
                // A write that threw, or one that silently changed nothing, both end in the catch,
                // which restores the chest.
                if (!committed()) throw new InvalidOperationException("Station did not accept its input.");
            }
            catch
            {
                // Restores the unit only if the machine did not take it. For example, a stack of 1
                // at index 3 is reinserted at index 3, or at the list end if fewer items remain.
                if (!committed()) { item.m_stack = before; if (!items.Contains(item)) items.Insert(Math.Min(index, items.Count), item); }
                // Inventory.Changed is invoked by reflection on both the failure path and the
                // success path below.
                AccessTools.Method(typeof(Inventory), "Changed").Invoke(inventory, new object[] { false, false });
                throw;
            }
            AccessTools.Method(typeof(Inventory), "Changed").Invoke(inventory, new object[] { false, false });
        }
        /// <summary>
        /// Discovery caches refreshed in Scan every DiscoveryIntervalSeconds. Entries can become
        /// destroyed objects between refreshes, so users filter them with Unity null checks.
        /// </summary>
        CookingStation[] cachedFoundries = Array.Empty<CookingStation>();
        Smelter[] cachedMachines = Array.Empty<Smelter>();
        Container[] cachedChests = Array.Empty<Container>();
        float nextDiscovery;
        ConfigEntry<bool> claimMachines;
        /// <summary>
        /// Throttles the multiplayer ownership hint to one log line per 60 seconds of unscaled
        /// time.
        /// </summary>
        float nextOwnershipNotice;
        /// <summary>
        /// When the local player object changes, Update resets ownership and drop-tracking state
        /// tied to the previous one.
        /// </summary>
        Player sessionPlayer;
        /// <summary>
        /// Decides a manual fuel interaction for the Harmony prefixes. Returning true runs the
        /// game's handler, and returning false skips it, with `result` becoming the handler's
        /// return value. The handler runs normally unless automation and KeepFurnacesFueled are
        /// both on, a living, non-teleporting local player exists, and the policy chooses built-in
        /// fuel for this prefab.
        /// </summary>
        bool ManualFree(Component station, MethodInfo setter, MethodInfo getter, int capacity, ref bool result)
        {
            if (!automation.Value || !keepFueled.Value || !Player.m_localPlayer || Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting()) return true;
            if (Policy.SelectFuelSupply(Prefab(station.gameObject), false, true) != FuelSupply.BuiltIn) return true;
            // From here on the original handler is always skipped. Result stays false unless the
            // refill below succeeds.
            result = false;
            if (faulted) return false;
            if (!Owned(station) || !OperatingRange(station) || !Access(station.transform.position)) return false;
            try { Policy.MaintainFuel(FuelSupply.BuiltIn, () => (float)getter.Invoke(station, null), value => setter.Invoke(station, new object[] { value }), capacity); result = true; return false; }
            catch (Exception ex) { StopOnError(ex); return false; }
        }
        readonly OwnershipPolicy ownership = new OwnershipPolicy();
        /// <summary>
        /// Keyed by machine instance id. It holds the status string from PrepareMachine for the
        /// current pass, and "eligible" gates filling.
        /// </summary>
        readonly Dictionary<int, string> machineStatus = new Dictionary<int, string>();
        /// <summary>
        /// Prefab names of the supported Smelter-based machines. The frost foundry is matched
        /// separately by name in Scan.
        /// </summary>
        static readonly HashSet<string> Machines = Policy.Parse("charcoal_kiln,smelter,blastfurnace,piece_FrostKiln");
        /// <summary>
        /// Prefab names of chests that may be used. Any other container is reported as
        /// unsupported-container-type.
        /// </summary>
        static readonly HashSet<string> Chests = Policy.Parse("piece_chest_wood,piece_chest,piece_chest_blackmetal");
        ConfigEntry<int> budget;
        ConfigEntry<string> prohibitedWood;
        /// <summary>
        /// Per-machine count of units fed this pass, used only by diagnostics and cleared at the
        /// start of each Scan.
        /// </summary>
        readonly Dictionary<int, int> fed = new Dictionary<int, int>();
        ConfigEntry<float> diagnosticInterval;
        float nextDiagnostic;
        float nextScan;
        /// <summary>
        /// Once set by StopOnError, Update does nothing and the manual-fuel path skips refilling,
        /// until a restart.
        /// </summary>
        bool faulted;
        /// <summary>
        /// Pass-wide transfer budget, reset from MaxItemsPerPass in Scan and decremented by every
        /// unit moved by Fill, FillFoundry or Collect.
        /// </summary>
        int remaining;
        /// <summary>
        /// Rebuilt from ProhibitedWoodTypes at the start of each Scan. It is null before the first
        /// pass, so the fill paths must run only after Scan has set it.
        /// </summary>
        HashSet<string> blocked;
        PrivateArea[] wards = Array.Empty<PrivateArea>();
        /// <summary>
        /// Case-insensitive set of prefab names Collect may pick up. It is rebuilt each pass in
        /// BuildResourceSet, plus the additions in Scan.
        /// </summary>
        readonly HashSet<string> resources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Drop instance id mapped to the unscaled time it was first seen. Collect uses it to delay
        /// pickup of new drops by one interval.
        /// </summary>
        readonly Dictionary<int, float> firstSeen = new Dictionary<int, float>();
        MethodInfo getFuel, setFuel, getQueue, queueOre, loadChest, saveDrop, wardEnabled, wardInside;

        void Awake()
        {
            automation = Config.Bind("General", "Enabled", true, "Enable automation in loaded areas.");
            operatingMode = Config.Bind("Multiplayer", "OperatingMode", OperatingMode.WhileLoaded, "WhileLoaded: automate loaded locally owned objects beyond PlayerRangeMeters. NearbyOnly: every machine, chest and drop must also be within PlayerRangeMeters. Neither mode keeps areas loaded or works offline. New ownership claims always require proximity.");
            discoveryInterval = Config.Bind("Performance", "DiscoveryIntervalSeconds", 15f, new ConfigDescription("Seconds between discovering machines and chests. New arrivals/builds may wait this long plus a processing pass. Access and ownership are rechecked for transfers.", new AcceptableValueRange<float>(1f, 60f)));
            playerRadius = Config.Bind("Multiplayer", "PlayerRangeMeters", 20f, new ConfigDescription("Takeover distance in both modes. NearbyOnly also requires machines, chests and drops within this 3D distance. WhileLoaded allows owned loaded objects beyond this range.", new AcceptableValueRange<float>(2f, 30f)));
            claimMachines = Config.Bind("Multiplayer", "ClaimNearbyMachines", true, "Experimental: claim supported player-built machines only when you are at least 1m nearer than every other loaded player. Wait for ownership to settle; retry no more than every 30s. Never claims chests or drops. Open and close nearby public chests normally to acquire them.");
            respectEternalFuel = Config.Bind("Compatibility", "RespectFuelEternal", true, "When Fuel Eternal's fuel patch and settings manage a supported machine, leave chest fuel alone and let its patch initialize fuel. Ore feeding and collection remain enabled. Install/configure both mods on the owning peer.");
            keepFueled = Config.Bind("Fuel", "KeepFurnacesFueled", false, "Opt-in free refills for locally owned smelters, blast furnaces, Frigid Kilns (Ice) and Frost Foundries (Liquid Frost). No chest fuel consumed. Free kiln ice creates free Liquid Frost. Fuel Eternal takes priority when detected on the matching setter. Does not affect charcoal-kiln wood, ovens, fireplaces, remote-owned or unloaded machines. Use consistent settings on owning clients.");
            interval = Config.Bind("General", "CheckIntervalSeconds", 5f, new ConfigDescription("Seconds between collection/refill passes.", new AcceptableValueRange<float>(1f, 60f)));
            radius = Config.Bind("General", "RangeMeters", 10f, new ConfigDescription("3D radius around each machine; collected drops must also be within this distance of their chest.", new AcceptableValueRange<float>(1f, 50f)));
            prohibitedWood = Config.Bind("Fuel", "ProhibitedWoodTypes", "FineWood,RoundLog", "Comma-separated prefab names forbidden as machine input or fuel. RoundLog = core wood. Still collected into chests.");
            collect = Config.Bind("Collection", "CollectGroundResources", true, "Collect wood, coal, and inputs accepted by kiln/smelter/blast furnace recipes.");
            outputs = Config.Bind("Collection", "CollectMetalProducts", true, "Also collect the products of supported machines, including metal bars.");
            budget = Config.Bind("Performance", "MaxItemsPerPass", 200, new ConfigDescription("Global item transfer cap per pass; remaining work continues next pass.", new AcceptableValueRange<int>(1, 2000)));
            diagnostics = Config.Bind("Diagnostics", "LogTransfers", false, "Log counts per pass for troubleshooting.");
            diagnosticInterval = Config.Bind("Diagnostics", "DetailIntervalSeconds", 15f, new ConfigDescription("When LogTransfers is true, log per-machine/chest rejection reasons this often.", new AcceptableValueRange<float>(5f, 120f)));
            // A missing reflected method pauses automation instead of failing load.
            // InitializeFoundry, and with it the Harmony patching, is skipped when an earlier
            // lookup throws.
            try
            {
                getFuel = Require(typeof(Smelter), "GetFuel", Type.EmptyTypes);
                setFuel = Require(typeof(Smelter), "SetFuel", new[] { typeof(float) });
                getQueue = Require(typeof(Smelter), "GetQueueSize", Type.EmptyTypes);
                queueOre = Require(typeof(Smelter), "QueueOre", new[] { typeof(string), typeof(bool) });
                loadChest = Require(typeof(Container), "Load", Type.EmptyTypes);
                saveDrop = Require(typeof(ItemDrop), "Save", Type.EmptyTypes);
                wardEnabled = Require(typeof(PrivateArea), "IsEnabled", Type.EmptyTypes);
                wardInside = Require(typeof(PrivateArea), "IsInside", new[] { typeof(Vector3), typeof(float) });
                InitializeFoundry();
                Logger.LogInfo("Reliable Smelting 0.3.1 loaded. Frigid Kiln and Frost Foundry supported. Mode=" + operatingMode.Value + "; takeover range=" + playerRadius.Value + "m; machine/chest range=" + radius.Value + "m. Open/close public chests to obtain ownership. Nearby machine claims=" + claimMachines.Value + "; free furnace/Deep North fuel=" + keepFueled.Value + ". Settling is not a network acknowledgement; multiplayer testing required.");
            }
            catch (Exception ex) { StopOnError(ex); }
        }

        static MethodInfo Require(Type type, string name, Type[] args)
        {
            // Matches the exact parameter type list, so a changed game signature yields null and
            // the exception below.
            var method = type.GetMethod(name, Private, null, args, null);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            return method;
        }

        void Update()
        {
            // Does nothing until both the scene and network singletons exist.
            if (faulted || !automation.Value || !ZNetScene.instance || !ZNet.instance) return;
            var player = Player.m_localPlayer;
            // A different player object counts as a new session. Claims, statuses and first-seen
            // times from the old one are dropped, and discovery is forced on the next pass.
            if (player != sessionPlayer) { ownership.Clear(); machineStatus.Clear(); firstSeen.Clear(); sessionPlayer = player; nextDiscovery = 0f; }
            // Without a living, settled local player, ownership tracking and the caches are
            // emptied, so the next pass rediscovers everything.
            if (player == null || player.IsDead() || player.IsTeleporting()) { ownership.Clear(); firstSeen.Clear(); nextDiscovery = 0f; cachedMachines = Array.Empty<Smelter>(); cachedChests = Array.Empty<Container>(); return; }
            if (Time.unscaledTime < nextScan) return;
            // The next pass time is set before scanning, so even a pass that throws waits a full
            // interval.
            nextScan = Time.unscaledTime + interval.Value;
            try { Scan(); }
            catch (Exception ex) { StopOnError(ex); }
        }

        void StopOnError(Exception ex)
        { faulted = true; Logger.LogError("Automation paused until restart following an unexpected error. Preserve this log and check affected inventories: " + ex); }

        /// <summary>
        /// Strips Unity's clone suffix to recover the prefab name, for example "smelter(Clone)"
        /// becomes "smelter". A null object gives "", which matches no configured name.
        /// </summary>
        static string Prefab(UnityEngine.Object obj) { return obj == null ? "" : obj.name.Replace("(Clone)", "").Trim(); }
        static string ItemName(ItemDrop.ItemData item) { return item == null ? "" : Prefab(item.m_dropPrefab); }
        static bool Owned(Component component)
        { var view = component.GetComponent<ZNetView>(); return view != null && view.IsValid() && view.IsOwner(); }
        static bool InRange(Vector3 a, Vector3 b, float range)
        { return Policy.InRange((a - b).sqrMagnitude, range); }
        /// <summary>
        /// With a local player, the game's PrivateArea.CheckAccess decides. Otherwise the position
        /// is checked against each enabled ward in `wards` through reflection.
        /// </summary>
        bool Access(Vector3 position)
        { return Player.m_localPlayer != null ? PrivateArea.CheckAccess(position, 0f, false, true) : !wards.Any(w => w != null && (bool)wardEnabled.Invoke(w, null) && (bool)wardInside.Invoke(w, new object[] { position, 0f })); }
        bool UsableChest(Container chest) { return ChestStatus(chest) == "eligible"; }
        /// <summary>
        /// Passes the squared distance to the local player, or infinity when there is none, along
        /// with the mode and PlayerRangeMeters, to Policy.CanOperate.
        /// </summary>
        bool OperatingRange(Component component)
        { var player = Player.m_localPlayer; return component != null && Policy.CanOperate(operatingMode.Value, component.gameObject.activeInHierarchy, player != null && !player.IsDead() && !player.IsTeleporting(), player == null ? float.PositiveInfinity : (component.transform.position - player.transform.position).sqrMagnitude, playerRadius.Value); }
        /// <summary>
        /// Returns a status string for one machine. The network view must be valid. Otherwise
        /// OwnershipPolicy decides from the current owner, local ownership, access and whether a
        /// claim is allowed, and it may call ClaimOwnership.
        /// </summary>
        string PrepareMachine(Component machine)
        {
            var view = machine.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return "invalid-network-view";
            var piece = machine.GetComponent<Piece>();
            bool access = OperatingRange(machine) && Access(machine.transform.position) && piece != null && piece.IsPlacedByPlayer();
            // Reads the local player's position without a null check. Scan runs only after Update
            // has confirmed a living local player.
            float local = Vector3.Distance(Player.m_localPlayer.transform.position, machine.transform.position), nearestOther = float.PositiveInfinity;
            // Finds the distance from the machine to the nearest other loaded player. It stays
            // infinite when the local player is alone.
            foreach (var other in Player.GetAllPlayers()) if (other != null && other != Player.m_localPlayer) nearestOther = Math.Min(nearestOther, Vector3.Distance(other.transform.position, machine.transform.position));
            return ownership.Observe(machine.GetInstanceID(), view.GetZDO().GetOwner(), view.IsOwner(), access, claimMachines.Value && OwnershipPolicy.MayClaim(local, nearestOther, playerRadius.Value), Time.unscaledTime, () => view.ClaimOwnership());
        }
        /// <summary>
        /// Checks run in a fixed order, and the first failure names the reason. Only a chest
        /// passing every check returns "eligible", which UsableChest compares against.
        /// </summary>
        string ChestStatus(Container chest)
        {
            if (chest == null) return "destroyed"; if (!Chests.Contains(Prefab(chest.gameObject))) return "unsupported-container-type";
            if (!OperatingRange(chest)) return "outside-player-vicinity";
            if (!Owned(chest)) return "not-owned-by-this-peer";
            var piece = chest.GetComponent<Piece>(); if (piece == null || !piece.IsPlacedByPlayer()) return "not-player-built";
            if (chest.m_privacy != Container.PrivacySetting.Public) return "private-container";
            var view = chest.GetComponent<ZNetView>();
            // A chest counts as busy if it is open locally or its shared in-use flag is set, so a
            // chest someone else has open is not modified.
            if (chest.IsInUse() || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0) return "chest-open-or-in-use";
            if (!Access(chest.transform.position)) return "ward-access-denied"; return "eligible";
        }
        /// <summary>
        /// Seeds the set with wood and coal names, then adds fuel, inputs and, with
        /// CollectMetalProducts on, outputs. These come from both the registered prefab of each
        /// supported type and every ready machine instance.
        /// </summary>
        void BuildResourceSet(Smelter[] machines)
        {
            resources.Clear(); resources.UnionWith(Policy.Parse("Wood,FineWood,RoundLog,YggdrasilWood,Blackwood,Coal"));
            foreach (var name in Machines) { var prefab = ZNetScene.instance.GetPrefab(name); if (prefab != null) AddRecipes(prefab.GetComponent<Smelter>()); }
            foreach (var machine in machines) AddRecipes(machine);
        }
        void AddRecipes(Smelter machine)
        {
            if (machine == null) return; if (machine.m_fuelItem != null) resources.Add(Prefab(machine.m_fuelItem.gameObject));
            foreach (var conversion in machine.m_conversion)
            {
                if (conversion.m_from != null) resources.Add(Prefab(conversion.m_from.gameObject));
                if (outputs.Value && conversion.m_to != null) resources.Add(Prefab(conversion.m_to.gameObject));
            }
        }

        void Scan()
        {
            // Prohibited names are re-read every pass, so config edits take effect without
            // restarting.
            blocked = Policy.Parse(prohibitedWood.Value);
            remaining = budget.Value; fed.Clear();
            if (Time.unscaledTime >= nextDiscovery)
            {
                // FindObjectsByType walks the whole scene, so it runs only when the discovery
                // timer expires.
                cachedMachines = UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None).Where(s => Machines.Contains(Prefab(s.gameObject))).ToArray();
                cachedFoundries = UnityEngine.Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None).Where(s => Prefab(s.gameObject) == "piece_FrostFoundry").ToArray();
                cachedChests = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Where(c => Chests.Contains(Prefab(c.gameObject))).ToArray();
                nextDiscovery = Time.unscaledTime + discoveryInterval.Value;
            }
            // Cast to Component lets smelters and foundries share one list. Destroyed or inactive
            // entries from the cache are dropped here.
            var loadedMachines = cachedMachines.Cast<Component>().Concat(cachedFoundries).Where(s => s != null && s.gameObject.activeInHierarchy).ToArray();
            // Ownership state is kept only for machines still loaded this pass.
            ownership.Prune(new HashSet<int>(loadedMachines.Select(s => s.GetInstanceID())));
            machineStatus.Clear(); foreach (var station in loadedMachines) machineStatus[station.GetInstanceID()] = PrepareMachine(station);
            // Ready machines are sorted by instance id, so the shared budget is spent in a stable
            // order across passes.
            var machines = loadedMachines.Where(s => machineStatus[s.GetInstanceID()] == "eligible" && Owned(s)).OrderBy(s => s.GetInstanceID()).ToArray();
            var chests = cachedChests.Where(c => c != null && c.gameObject.activeInHierarchy).ToArray();
            var usable = chests.Where(UsableChest).ToArray();
            if (Time.unscaledTime >= nextOwnershipNotice)
            {
                var nearby = loadedMachines.Where(OperatingRange).ToArray();
                int waiting = nearby.Count(s => machineStatus[s.GetInstanceID()] != "eligible");
                // Counts chests another peer owns that lie within RangeMeters of a nearby machine.
                // These are the ones the log line tells the player to open and close.
                int remoteChests = chests.Count(c => ChestStatus(c) == "not-owned-by-this-peer" && nearby.Any(s => InRange(c.transform.position, s.transform.position, radius.Value)));
                if (waiting > 0 || remoteChests > 0) Logger.LogInfo("[Multiplayer] nearby machines waiting=" + waiting + "; nearby remote chests=" + remoteChests + ". To acquire ownership, move within " + playerRadius.Value + "m, stand at least 1m closer to the machine than other players, and open then close its public chest. Enable LogTransfers for per-object reasons.");
                nextOwnershipNotice = Time.unscaledTime + 60f;
            }
            // With no ready machine, the first-seen times are dropped, so drops must wait a fresh
            // interval once a machine becomes ready.
            if (machines.Length == 0) { firstSeen.Clear(); if (diagnostics.Value) { Logger.LogInfo("Transferred 0 items; ready machines=0; loaded supported machines=" + loadedMachines.Length); LogDetails(loadedMachines.OfType<Smelter>().ToArray(), chests); } return; }

            // Calls Container.Load on each usable chest, by reflection, before any item is read or
            // moved.
            foreach (var chest in usable) loadChest.Invoke(chest, null);
            // Ice and FrozenFuel are added unconditionally after the Smelter recipes.
            BuildResourceSet(machines.OfType<Smelter>().ToArray()); resources.Add("Ice"); resources.Add("FrozenFuel");
            if (collectCastOutputs.Value && outputs.Value) foreach (var foundry in machines.OfType<CookingStation>()) foreach (var conversion in foundry.m_conversion) if (conversion.m_to != null) resources.Add(Prefab(conversion.m_to.gameObject));
            // The first fill empties chests into machines. Collect then stores drops in the same
            // chests, and the second fill passes any newly stored inputs on within the same pass,
            // all under one budget.
            foreach (var machine in machines) FillAny(machine, usable);
            if (collect.Value && remaining > 0) Collect(machines, usable);
            foreach (var machine in machines) FillAny(machine, usable);

            if (diagnostics.Value)
            {
                // budget minus remaining equals units moved by all three stages this pass.
                Logger.LogInfo("Transferred " + (budget.Value - remaining) + " items; owned/accessible machines=" + machines.Length + ", eligible chests across loaded area=" + usable.Length);
                LogDetails(loadedMachines.OfType<Smelter>().ToArray(), chests);
            }
        }
        /// <summary>
        /// Same supply choice as the foundry path, keyed by this machine's prefab name and checked
        /// against the smelter fuel setter.
        /// </summary>
        FuelSupply FuelMode(Smelter machine)
        { var id = Prefab(machine.gameObject); return Policy.SelectFuelSupply(id, respectEternalFuel.Value && FuelEternalCompatibility.Manages(id, setFuel), keepFueled.Value); }

        /// <summary>
        /// Feeds one smelter-type machine. It first maintains fuel per the chosen supply, then
        /// moves fuel and accepted inputs from chests within RangeMeters, nearest first, one unit
        /// per TransferItem call.
        /// </summary>
        void Fill(Smelter machine, Container[] chests)
        {
            if (!Owned(machine) || !OperatingRange(machine) || !Access(machine.transform.position)) return;
            var supply = FuelMode(machine);
            Policy.MaintainFuel(supply, () => (float)getFuel.Invoke(machine, null), value =>
            { if (Owned(machine) && OperatingRange(machine) && Access(machine.transform.position)) setFuel.Invoke(machine, new object[] { value }); }, machine.m_maxFuel);
            // With no budget left, the fuel upkeep above still runs but no items move.
            if (remaining <= 0) return;
            // Input names are matched case-insensitively. Policy.CanFeed decides, using the
            // blocked names.
            var accepted = new HashSet<string>(machine.m_conversion.Where(c => c.m_from != null).Select(c => Prefab(c.m_from.gameObject)), StringComparer.OrdinalIgnoreCase);
            string fuel = machine.m_fuelItem == null ? "" : Prefab(machine.m_fuelItem.gameObject);
            foreach (var chest in chests.Where(c => InRange(c.transform.position, machine.transform.position, radius.Value)).OrderBy(c => (c.transform.position - machine.transform.position).sqrMagnitude).ThenBy(c => c.GetInstanceID()))
            {
                if (!UsableChest(chest)) continue;
                var inventory = chest.GetInventory();
                foreach (var item in inventory.GetAllItems().ToArray())
                {
                    string name = ItemName(item);
                    bool feedFuel = supply == FuelSupply.Chests && name == fuel && !blocked.Contains(name);
                    bool feedOre = Policy.CanFeed(name, accepted, blocked);
                    if (!feedFuel && !feedOre) continue;
                    // Rechecks list membership each time, because a finished stack is removed from
                    // the inventory list by TransferItem.
                    while (remaining > 0 && inventory.GetAllItems().Contains(item) && item.m_stack > 0)
                    {
                        if (!Owned(machine) || !OperatingRange(machine) || !Access(machine.transform.position) || !UsableChest(chest)) return;
                        float beforeFuel = (float)getFuel.Invoke(machine, null); int beforeQueue = (int)getQueue.Invoke(machine, null);
                        // Fuel takes priority. Input is queued only when fuel was not chosen and
                        // the queue is below m_maxOre, for example a queue of 10 against a maximum
                        // of 10 stops here.
                        bool useFuel = feedFuel && Policy.FuelFits(beforeFuel, machine.m_maxFuel); bool ore = !useFuel && feedOre && beforeQueue < machine.m_maxOre;
                        if (!useFuel && !ore) break;
                        TransferItem(inventory, item,
                            () => Owned(machine) && OperatingRange(machine) && Access(machine.transform.position) && UsableChest(chest),
                            () => useFuel ? (float)getFuel.Invoke(machine, null) != beforeFuel : (int)getQueue.Invoke(machine, null) != beforeQueue,
                            () => { if (useFuel) setFuel.Invoke(machine, new object[] { beforeFuel + 1f }); else queueOre.Invoke(machine, new object[] { name, item.m_cheated }); });
                        // Each unit costs one from the pass budget and is credited to this machine
                        // for the detail log.
                        remaining--; int id = machine.GetInstanceID(); fed.TryGetValue(id, out int supplied); fed[id] = supplied + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the invariant culture with two decimals, so 3.5 logs as "3.50" under any locale.
        /// </summary>
        static string Number(float value) { return value.ToString("0.00", CultureInfo.InvariantCulture); }
        static string Location(Component component)
        { var p = component.transform.position; return Prefab(component.gameObject) + "#" + component.GetInstanceID() + "@(" + Number(p.x) + "," + Number(p.y) + "," + Number(p.z) + ")"; }
        static string Owner(Component component)
        { var view = component.GetComponent<ZNetView>(); if (view == null || !view.IsValid()) return "invalid-network-view"; return "local=" + view.IsOwner() + ",owner=" + view.GetZDO().GetOwner(); }
        /// <summary>
        /// Logs a throttled snapshot for the ten smelter-type machines nearest the player and up to
        /// eight of the nearest chests each. Foundries are not passed in. Any exception is logged
        /// as a warning and does not pause automation.
        /// </summary>
        void LogDetails(Smelter[] machines, Container[] chests)
        {
            if (Time.unscaledTime < nextDiagnostic) return;
            nextDiagnostic = Time.unscaledTime + diagnosticInterval.Value;
            try
            {
                var player = Player.m_localPlayer;
                // Without a local player every distance key is 0, so the machines keep their input
                // order.
                var ordered = machines.OrderBy(m => player == null ? 0f : (m.transform.position - player.transform.position).sqrMagnitude).ToArray();
                Logger.LogInfo("[Detail] range=" + Number(radius.Value) + "m; prohibited=" + prohibitedWood.Value + "; pass-budget-left=" + remaining + "; showing nearest " + Math.Min(10, ordered.Length) + "/" + ordered.Length + " loaded machines. Chest counts are observed local inventory; remote/open chest snapshots may be stale.");
                foreach (var machine in ordered.Take(10))
                {
                    if (!machineStatus.TryGetValue(machine.GetInstanceID(), out string status)) status = "not-scanned";
                    var view = machine.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid()) { Logger.LogInfo("[Machine] " + Location(machine) + "; skipped=invalid-network-view"); continue; }
                    var accepted = new HashSet<string>(machine.m_conversion.Where(c => c.m_from != null).Select(c => Prefab(c.m_from.gameObject)), StringComparer.OrdinalIgnoreCase);
                    int queue = (int)getQueue.Invoke(machine, null);
                    fed.TryGetValue(machine.GetInstanceID(), out int supplied);
                    var orderedChests = chests.Where(c => c != null).OrderBy(c => (c.transform.position - machine.transform.position).sqrMagnitude).ToArray();
                    int inRange = orderedChests.Count(c => InRange(c.transform.position, machine.transform.position, radius.Value));
                    int usable = orderedChests.Count(c => InRange(c.transform.position, machine.transform.position, radius.Value) && UsableChest(c));
                    Logger.LogInfo("[Machine] " + Location(machine) + "; " + Owner(machine) + "; status=" + status + "; input-queue=" + queue + "/" + machine.m_maxOre + "; fuel=" + Number((float)getFuel.Invoke(machine, null)) + "/" + machine.m_maxFuel + "; fed-this-pass=" + supplied + "; input-full=" + (queue >= machine.m_maxOre) + "; fuel-manager=" + FuelMode(machine) + "; chests-in-range=" + inRange + "; usable-in-range=" + usable + "; recipes=" + string.Join(",", accepted.ToArray()));
                    foreach (var chest in orderedChests.Take(8))
                    {
                        float distance = Vector3.Distance(chest.transform.position, machine.transform.position);
                        var inventory = chest.GetInventory();
                        var items = inventory == null ? Array.Empty<ItemDrop.ItemData>() : inventory.GetAllItems().ToArray();
                        // normal-Wood counts only the plain "Wood" prefab. allowed-input counts
                        // what CanFeed would accept, and prohibited-input counts accepted names
                        // that are also blocked.
                        int wood = items.Where(i => string.Equals(ItemName(i), "Wood", StringComparison.OrdinalIgnoreCase)).Sum(i => i.m_stack);
                        int allowed = items.Where(i => Policy.CanFeed(ItemName(i), accepted, blocked)).Sum(i => i.m_stack);
                        int prohibited = items.Where(i => accepted.Contains(ItemName(i)) && blocked.Contains(ItemName(i))).Sum(i => i.m_stack);
                        // Items whose drop prefab is null get the name "", so they show up here
                        // and are never fed.
                        int missing = items.Where(i => i.m_dropPrefab == null).Sum(i => i.m_stack);
                        Logger.LogInfo("[Chest for " + machine.GetInstanceID() + "] " + Location(chest) + "; distance=" + Number(distance) + "m; in-range=" + InRange(chest.transform.position, machine.transform.position, radius.Value) + "; " + Owner(chest) + "; status=" + ChestStatus(chest) + "; normal-Wood=" + wood + "; allowed-input=" + allowed + "; prohibited-input=" + prohibited + "; missing-prefab=" + missing);
                    }
                    if (orderedChests.Length > 8) Logger.LogInfo("[Detail] " + (orderedChests.Length - 8) + " farther chests omitted for machine " + machine.GetInstanceID() + ".");
                }
            }
            catch (Exception ex) { Logger.LogWarning("Detailed diagnostic snapshot failed (automation remains enabled): " + ex); }
        }
        /// <summary>
        /// Moves matching ground drops into usable chests one unit at a time. A drop must be loaded
        /// and owned locally, lie near a ready machine, and be seen on an earlier pass. The target
        /// chest must lie within RangeMeters of both the drop and one of those machines.
        /// </summary>
        void Collect(Component[] machines, Container[] chests)
        {
            var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            var seen = new HashSet<int>();
            foreach (var drop in drops)
            {
                int key = drop.GetInstanceID(); seen.Add(key);
                // A drop seen for the first time is only recorded. With a 5-second interval, a
                // drop first seen at t=100 is skipped until t=105 or later.
                if (!firstSeen.ContainsKey(key)) { firstSeen[key] = Time.unscaledTime; continue; }
                if (Time.unscaledTime - firstSeen[key] < interval.Value) continue;
                if (!OperatingRange(drop) || !Owned(drop) || !drop.CanPickup(false)) continue;
                // Reloads the drop's item data before its name and stack are read.
                drop.Load();
                if (!resources.Contains(ItemName(drop.m_itemData)) || drop.m_itemData.m_stack <= 0) continue;
                var nearbyMachines = machines.Where(m => InRange(m.transform.position, drop.transform.position, radius.Value)).ToArray();
                if (nearbyMachines.Length == 0 || !Access(drop.transform.position)) continue;
                foreach (var chest in chests
                    .Where(c => InRange(c.transform.position, drop.transform.position, radius.Value) && nearbyMachines.Any(m => InRange(c.transform.position, m.transform.position, radius.Value)))
                    .OrderBy(c => (c.transform.position - drop.transform.position).sqrMagnitude).ThenBy(c => c.GetInstanceID()))
                {
                    if (!UsableChest(chest)) continue;
                    var inventory = chest.GetInventory();
                    // Every condition is rechecked per unit. The loop stops once no nearby machine
                    // is still owned, in range and accessible.
                    while (remaining > 0 && drop.m_itemData.m_stack > 0 && Owned(drop) && OperatingRange(drop) && Access(drop.transform.position) && UsableChest(chest) && nearbyMachines.Any(m => Owned(m) && OperatingRange(m) && Access(m.transform.position)))
                    {
                        var split = drop.m_itemData.Clone(); split.m_stack = 1;
                        if (!inventory.CanAddItem(split, 1)) break;
                        int before = inventory.GetAllItems().Sum(i => i.m_stack);
                        // The drop is debited and saved before the chest is credited.
                        bool stashLeft = false; drop.m_itemData.m_stack--;
                        try
                        {
                            saveDrop.Invoke(drop, null);
                            // On a refused add, the unit goes back onto the drop and is saved
                            // again, and this chest is abandoned for the next one.
                            if (!inventory.AddItem(split)) { drop.m_itemData.m_stack++; stashLeft = true; saveDrop.Invoke(drop, null); break; }
                        }
                        catch
                        {
                            // Restores the drop only when the chest total is unchanged, so a unit
                            // that did reach the chest is not restored as well.
                            if (!stashLeft && inventory.GetAllItems().Sum(i => i.m_stack) == before) { drop.m_itemData.m_stack++; saveDrop.Invoke(drop, null); }
                            throw;
                        }
                        remaining--;
                    }
                    // An emptied drop is destroyed through ZNetScene, and its timing entry is
                    // removed.
                    if (drop.m_itemData.m_stack == 0) { ZNetScene.instance.Destroy(drop.gameObject); firstSeen.Remove(key); break; }
                    if (remaining <= 0) break;
                }
                if (remaining <= 0) break;
            }
            // Pruning runs only when the loop was not cut short by the budget. A cut-short loop
            // leaves later drops unvisited, and their first-seen times must survive.
            if (remaining > 0) foreach (int key in firstSeen.Keys.Where(k => !seen.Contains(k)).ToArray()) firstSeen.Remove(key);
        }

        /// <summary>
        /// Intercepts manual fuel additions to smelter-type machines so that ManualFree can apply
        /// the free refill policy.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        internal static class FreeSmelterFuel
        {
            /// <summary>
            /// Runs ahead of other prefixes. If an earlier prefix already cancelled the original,
            /// this one also returns false. Calls from anyone but the local player run the game's
            /// handler unchanged.
            /// </summary>
            [HarmonyPriority(Priority.First), HarmonyBefore("au.quarazo.reliablecrafting")]
            static bool Prefix(Smelter __instance, Humanoid __1, ref bool __result, bool __runOriginal)
            { if (!__runOriginal) return false; var plugin = Instance; return plugin == null || __1 != Player.m_localPlayer || plugin.ManualFree(__instance, plugin.setFuel, plugin.getFuel, __instance.m_maxFuel, ref __result); }
        }

        /// <summary>
        /// Same interception for the foundry's fuel switch. It uses the CookingStation fuel getter
        /// and setter resolved in InitializeFoundry.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
        internal static class FreeFoundryFuel
        {
            /// <summary>
            /// Same ordering and early exits as the smelter prefix. ManualFree decides only when
            /// the local player triggers the switch.
            /// </summary>
            [HarmonyPriority(Priority.First), HarmonyBefore("au.quarazo.reliablecrafting")]
            static bool Prefix(CookingStation __instance, Humanoid __1, ref bool __result, bool __runOriginal)
            { if (!__runOriginal) return false; var plugin = Instance; return plugin == null || __1 != Player.m_localPlayer || plugin.ManualFree(__instance, plugin.foundrySetFuel, plugin.foundryFuel, __instance.m_maxFuel, ref __result); }
        }
    }
}
