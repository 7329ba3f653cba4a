/*
 * Decides whether the FuelEternal plugin handles fuel for a prefab. It must be loaded with a live
 * instance and own a Harmony prefix on the given fuel setter. Its config is then read, and
 * Policy.EternalFuelSelected makes the final call.
 */
namespace ReliableSmelting;
using BepInEx; using BepInEx.Bootstrap; using HarmonyLib; using System.Linq; using System.Reflection;
static class FuelEternalCompatibility
{
    internal const string Guid = "Marfinator.FuelEternal";
    internal static bool Manages(string prefab, MethodInfo fuelSetter)
    {
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out var addOn) || addOn.Instance == null) return false;
        var patches = Harmony.GetPatchInfo(fuelSetter);
        if (patches == null || !patches.Prefixes.Any(p => p.owner == Guid)) return false;
        var config = addOn.Instance.Config;
        // Only "smelter" and "blastfurnace" have a per-station toggle, so any other prefab can
        // qualify only through the custom list.
        string toggle = prefab == "smelter" ? "AllowSmelter" : prefab == "blastfurnace" ? "AllowBlastFurnace" : null;
        bool smelters = toggle != null && config.TryGetEntry("Smelters", toggle, out BepInEx.Configuration.ConfigEntry<bool> enabled) && enabled.Value;
        // If the custom entry is missing, the list is empty, and the station toggle alone decides.
        string custom = config.TryGetEntry("Custom", "CustomItems", out BepInEx.Configuration.ConfigEntry<string> customEntry) ? customEntry.Value : "";
        return Policy.EternalFuelSelected(prefab, smelters, custom);
    }
}
