/*
 * Plugin entry point. On Awake it detaches and hides its own GameObject, applies every Harmony
 * patch in the assembly, and starts a coroutine that registers the tank item through ItemBuilder.
 * The coroutine retries each frame while the vanilla template cannot yet be loaded. The static
 * Logger reads through Instance, so it works only after Awake has run. A Harmony prefix suppresses
 * the honk on any vehicle that has a TankCannon.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using TankMod.Items;
using TankMod.Runtime;
using UnityEngine;

namespace TankMod;

// ============================================================================
//  Plugin entry point.
// ============================================================================
[BepInPlugin("Lantera.TankMod", "TankMod", "1.0.0")]
[BepInDependency("REPOLib")]
public class TankModPlugin : BaseUnityPlugin
{
    internal static TankModPlugin Instance { get; private set; } = null!;
    private ManualLogSource _logger => base.Logger;
    internal static ManualLogSource Logger => Instance._logger;
    internal Harmony? Harmony { get; set; }

    private void Awake()
    {
        Instance = this;
        gameObject.transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        Harmony ??= new Harmony(Info.Metadata.GUID);
        Harmony.PatchAll();

        StartCoroutine(RegisterWhenReady());

        Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
    }

    // The vanilla item templates may not be loadable yet when the plugin
    // wakes up, so registration is retried once per frame for a while.
    private static IEnumerator RegisterWhenReady()
    {
        var pendingItems = new System.Collections.Generic.List<ItemSpec> { Tank.Spec };

        // Runs for at most 1200 frames. A spec leaves the list once Register returns anything
        // other than TemplateMissing, so a Failed result is never retried.
        for (var attempt = 0; attempt < 1200 && pendingItems.Count > 0; attempt++)
        {
            pendingItems.RemoveAll(spec =>
                ItemBuilder.Register(spec, attempt) != ValuableBuilder.Result.TemplateMissing);
            if (pendingItems.Count > 0)
            {
                // Yields only while work remains, so registering on the first pass costs no extra
                // frame.
                yield return null;
            }
        }

        foreach (var item in pendingItems)
        {
            Logger.LogError($"Gave up registering item '{item.Name}': no vanilla item template became available.");
        }
    }

    private void OnDestroy()
    {
        Harmony?.UnpatchSelf();
    }
}

// Vehicles that carry a cannon do not honk.
[HarmonyPatch(typeof(ItemVehicle), "PlayHonk")]
internal static class NoTankHonkPatch
{
    private static bool Prefix(ItemVehicle __instance)
    {
        // Returning false skips the original PlayHonk; returning true lets it run.
        return __instance.GetComponent<TankCannon>() == null;
    }
}
