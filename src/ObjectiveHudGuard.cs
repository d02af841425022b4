using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;

namespace DealersRetaliate;

/// Intercepts native quest row creation only for quests this mod tracks,
/// and only when the quest's existing row is still attached to the HUD,
/// so the native implementation does not create a duplicate row.
internal static class ObjectiveHudGuard
{
    private static readonly HashSet<int> ownedQuests = new();
    private static bool installed;
    private static bool warned;

    public static void Install(Harmony harmony)
    {
        if (installed) return;
        var target = AccessTools.Method(typeof(QuestEntry), "CreateEntryUI")
            ?? throw new MissingMethodException("Native QuestEntry.CreateEntryUI was not found.");
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(ObjectiveHudGuard), nameof(BeforeCreateEntryUI)));
        installed = true;
    }

    /// <summary>
    /// Quests are keyed by Unity instance id, so a recreated quest object must be tracked again.
    /// </summary>
    public static void Track(Quest quest) => ownedQuests.Add(quest.GetInstanceID());
    public static void Forget(int instanceId) => ownedQuests.Remove(instanceId);
    public static void Clear() { ownedQuests.Clear(); warned = false; }

    /// <summary>
    /// Returning false skips the native CreateEntryUI; true lets it run.
    /// </summary>
    private static bool BeforeCreateEntryUI(QuestEntry __instance)
    {
        try
        {
            var quest = __instance.ParentQuest;
            // Quests this mod does not track always keep native behaviour.
            if (quest == null || !ownedQuests.Contains(quest.GetInstanceID())) return true;

            var hud = quest.hudUI;
            var entry = __instance.entryUI;
            // A missing row, or one moved out of the HUD container, falls through to native
            // creation.
            if (hud == null || entry == null || entry.transform.parent != hud.EntryContainer) return true;

            // The existing row is still parented to the quest's HUD container.
            // Reuse it and suppress the native duplicate.
            __instance.UpdateEntryUI();
            return false;
        }
        catch (System.Exception ex)
        {
            // Warns once until Clear resets the flag; failures never block native creation.
            if (!warned)
            {
                MelonLoader.MelonLogger.Warning($"Dealers Retaliate: objective row reuse check failed; native creation remains enabled. {ex}");
                warned = true;
            }
            return true;
        }
    }
}
