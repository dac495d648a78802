/*
 * Each frame, reads the local player's equip-load class and writes a matching value into a load
 * field reached through Eldenheim's controller by reflection. Init resolves the static Local
 * field, the Sim property and the enum-typed Load field once, and adds the component only when all
 * of them resolve, so Update can use them without null checks. Update skips frames with no local
 * player, with Eldenheim inactive or with the combat setting off, and logs only when the wanted
 * value changes.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxleVik;

// Sets Eldenheim's roll load (light, medium, heavy) from the player's equip-load class; anything above medium rolls heavy.
internal class EldenheimLoad : MonoBehaviour
{
    private static FieldInfo local, load;
    private static PropertyInfo sim;
    private static Type loadEnum;

    public static void Init(GameObject host)
    {
        if (!EldenheimCompat.Installed) return;
        try
        {
            var controller = EldenheimCompat.Type("Controller");
            local = controller != null ? AccessTools.Field(controller, "Local") : null;
            sim = controller != null ? AccessTools.Property(controller, "Sim") : null;
            var simType = sim?.PropertyType;
            load = simType != null ? AccessTools.Field(simType, "Load") : null;
            loadEnum = load?.FieldType;
            if (local == null || sim == null || load == null || !loadEnum.IsEnum)
            {
                Plugin.Log.LogWarning("Eldenheim equip-load rolls: Eldenheim's player not found (Eldenheim changed?), rolls stay medium.");
                return;
            }
            host.AddComponent<EldenheimLoad>();
        }
        catch (Exception e) { Plugin.Log.LogWarning("Eldenheim equip-load rolls: " + e.Message); }
    }

    /// <summary>
    /// Starts at -1, which matches no wanted value, so the first successful frame logs.
    /// </summary>
    private int last = -1;

    private void Update()
    {
        try
        {
            var p = Player.m_localPlayer;
            if (p == null || !EldenheimCompat.Active || !Plugin.RuneheimCombat) return;
            var localController = local.GetValue(null);
            var playerSim = localController != null ? sim.GetValue(localController) : null;
            if (playerSim == null) return;
            var loadClass = EquipLoad.Class(p);
            // Light maps to 0, Medium to 1 and anything else to 2. Enum.ToObject treats these as
            // underlying values of Eldenheim's load enum.
            int want = loadClass == LoadClass.Light ? 0 : loadClass == LoadClass.Medium ? 1 : 2;
            // The field is written only when it differs, so an unchanged load costs one read per
            // frame.
            if (Convert.ToInt32(load.GetValue(playerSim)) != want)
                load.SetValue(playerSim, Enum.ToObject(loadEnum, want));
            if (want != last)
            {
                last = want;
                Plugin.Log.LogInfo("Eldenheim roll load: " + EquipLoad.Name(loadClass));
            }
        }
        catch { }
    }
}
