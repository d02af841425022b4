/*
 * Keeps one native dead-drop collection quest for each looted drop that still holds items, and
 * retires it once the drop is emptied. Sync first adds a LootDelivery for every listed drop with
 * items and no delivery yet. For each delivery it then either completes and forgets the quest of
 * an empty drop, or finds or creates the quest, adopts its GUID, retires duplicate copies and
 * configures it once per quest instance. A failing delivery is deferred five real-time seconds
 * through retryAt and lastError while the others continue. Clear empties these caches and destroys
 * the icons that Configure built.
 */
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Compass;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace DealersRetaliate;

internal sealed class LootObjectives
{
    private readonly Dictionary<string, DeaddropQuest> configured = new();
    private readonly List<RectTransform> iconTemplates = new();
    private readonly ObjectiveResolver<DeaddropQuest> resolver = new();
    /// <summary>
    /// Real-time second before which a failed drop is not retried; cleared on success or
    /// completion.
    /// </summary>
    private readonly Dictionary<string, float> retryAt = new();
    /// <summary>
    /// Last logged error per drop, so a failure that keeps repeating is logged once.
    /// </summary>
    private readonly Dictionary<string, string> lastError = new();

    public void Sync(SaveState state, bool ignoreRetry = false)
    {
        if (!NetworkSingleton<QuestManager>.InstanceExists) return;
        var drops = new Dictionary<string, DeadDrop>();
        foreach (var drop in DeadDrop.DeadDrops)
            if (drop != null && drop.Storage != null) drops[drop.GUID.ToString()] = drop;

        // Drops that are already empty get no delivery here, and a drop with a delivery is never
        // given a second one.
        foreach (var id in state.LootDropGuids.ToArray())
            if (!state.LootDeliveries.Any(d => d.DropGuid == id)
                && drops.TryGetValue(id, out var drop) && drop.Storage.ItemCount > 0)
                state.LootDeliveries.Add(new LootDelivery
                {
                    DropGuid = id, QuestGuid = Guid.NewGuid().ToString(), Location = DropName(drop)
                });

        // A snapshot is iterated because completed deliveries are removed from the list inside the
        // loop.
        foreach (var delivery in state.LootDeliveries.ToArray())
        {
            // A delivery whose drop is not currently loaded is skipped and left in state.
            if (!drops.TryGetValue(delivery.DropGuid, out var drop)) continue;
            if (!ignoreRetry && retryAt.TryGetValue(delivery.DropGuid, out var retry) && Time.realtimeSinceStartup < retry)
                continue;
            try
            {
                if (drop.Storage.ItemCount == 0)
                {
                    // The creation callback returns null, so an emptied drop only finds an
                    // existing quest and never gets a new one.
                    var completed = resolver.Resolve(delivery.DropGuid, q => q != null,
                        _ => FindDeliveryQuest(delivery), () => null);
                    if (completed != null)
                    {
                        var completedId = completed.GetInstanceID();
                        completed.autoInitialize = false;
                        ObjectiveIdentity.AdoptNativeGuid(delivery, completed.GUID.ToString());
                        if (completed.State == EQuestState.Active) completed.Complete(false);
                        ObjectiveHudGuard.Forget(completedId);
                    }
                    // With completed null, every copy this delivery owns for the drop is retired.
                    RetireOwnedCopies(delivery, completed);
                    // Removing the GUID from LootDropGuids also makes LootCompassMarkers.Sync
                    // remove the drop's compass marker.
                    state.LootDropGuids.Remove(delivery.DropGuid);
                    state.LootDeliveries.Remove(delivery);
                    configured.Remove(delivery.DropGuid);
                    resolver.Remove(delivery.DropGuid);
                    retryAt.Remove(delivery.DropGuid);
                    lastError.Remove(delivery.DropGuid);
                    continue;
                }
                // The factory below needs a non-blank quest GUID to create under.
                if (string.IsNullOrWhiteSpace(delivery.QuestGuid)) delivery.QuestGuid = Guid.NewGuid().ToString();
                var quest = resolver.Resolve(delivery.DropGuid, q => q != null,
                    _ => FindDeliveryQuest(delivery),
                    () =>
                    {
                        var created = NetworkSingleton<QuestManager>.Instance
                            .CreateDeaddropCollectionQuest(delivery.DropGuid, delivery.QuestGuid);
                        if (created != null) created.autoInitialize = false;
                        return created;
                    });
                if (quest == null)
                {
                    Defer(delivery, "Native factory returned no quest; checking existing quest registries again on retry.");
                    continue;
                }
                quest.autoInitialize = false;
                ObjectiveIdentity.AdoptNativeGuid(delivery, quest.GUID.ToString());
                ObjectiveHudGuard.Track(quest);
                RetireOwnedCopies(delivery, quest);
                // Configure tears down and rebuilds the HUD and journal, so it runs only when the
                // resolved instance differs from the one last configured for this drop.
                if (!configured.TryGetValue(delivery.DropGuid, out var configuredQuest) || configuredQuest != quest)
                {
                    Configure(quest, delivery);
                    configured[delivery.DropGuid] = quest;
                }
                retryAt.Remove(delivery.DropGuid);
                lastError.Remove(delivery.DropGuid);
            }
            catch (Exception exception)
            {
                // Catching per delivery keeps one failing drop from stopping the rest of the loop.
                Defer(delivery, exception.ToString());
            }
        }
    }

    private void Defer(LootDelivery delivery, string error)
    {
        // realtimeSinceStartup ignores time scale, so the 5-second wait holds while the game is
        // paused or sped up.
        retryAt[delivery.DropGuid] = Time.realtimeSinceStartup + 5;
        if (!lastError.TryGetValue(delivery.DropGuid, out var previous) || previous != error)
            MelonLogger.Warning("Dealers Retaliate: objective at " + delivery.Location +
                                " will retry in 5 seconds. Other deliveries remain active. Quest=" +
                                delivery.QuestGuid + ". " + error);
        lastError[delivery.DropGuid] = error;
    }

    private static List<Quest> QuestSnapshot()
    {
        // Keyed by instance ID, so a quest in two or three registries appears once.
        var byId = new Dictionary<int, Quest>();
        foreach (var quest in Quest.Quests) if (quest != null) byId[quest.GetInstanceID()] = quest;
        foreach (var quest in Quest.ActiveQuests) if (quest != null) byId[quest.GetInstanceID()] = quest;
        foreach (var quest in DeaddropQuest.DeaddropQuests) if (quest != null) byId[quest.GetInstanceID()] = quest;
        return byId.Values.ToList();
    }

    private static DeaddropQuest FindDeliveryQuest(LootDelivery delivery)
    {
        // Holds the quests whose drop GUID equals this delivery's.
        var matches = new Dictionary<int, DeaddropQuest>();
        foreach (var quest in QuestSnapshot())
        {
            var deaddrop = quest.GetComponent<DeaddropQuest>();
            if (deaddrop != null && deaddrop.Drop != null && deaddrop.Drop.GUID.ToString() == delivery.DropGuid)
                matches[deaddrop.GetInstanceID()] = deaddrop;
        }
        // Ambiguous legacy saves: keep the canonical/in-progress copy and retire the
        // rest below.
        return matches.Values.FirstOrDefault(q => string.Equals(q.GUID.ToString(), delivery.QuestGuid, StringComparison.OrdinalIgnoreCase))
            ?? matches.Values.FirstOrDefault(q => ObjectiveIdentity.Owns(delivery, q.GUID.ToString(), q.Title, q.Description))
            ?? matches.Values.FirstOrDefault(q => q.State == EQuestState.Active)
            ?? matches.Values.FirstOrDefault();
    }

    // Retire every stale copy only when it belongs to this drop.
    private static void RetireOwnedCopies(LootDelivery delivery, DeaddropQuest canonical)
    {
        var all = QuestSnapshot();
        foreach (var quest in all)
        {
            var deaddrop = quest.GetComponent<DeaddropQuest>();
            if (deaddrop == null || deaddrop.Drop == null ||
                deaddrop.Drop.GUID.ToString() != delivery.DropGuid) continue;
            var id = deaddrop.GUID.ToString();
            // Case-insensitive checks skip the current QuestGuid and GUIDs already recorded, so
            // each stale GUID is added once.
            if (!string.Equals(id, delivery.QuestGuid, StringComparison.OrdinalIgnoreCase) &&
                !delivery.PreviousQuestGuids.Any(previous => string.Equals(previous, id, StringComparison.OrdinalIgnoreCase)))
                delivery.PreviousQuestGuids.Add(id);
        }
        foreach (var quest in all)
        {
            if (quest == null) continue;
            if (canonical != null && quest.GetInstanceID() == canonical.GetInstanceID())
            {
                // List.Remove drops one occurrence per call, so the loop clears every duplicate
                // entry; the canonical quest itself is kept alive.
                while (Quest.Quests.Remove(quest)) { }
                continue;
            }
            // Quests Owns rejects are left alone; an owned quest without a DeaddropQuest component
            // is still retired.
            if (!ObjectiveIdentity.Owns(delivery, quest.GUID.ToString(), quest.Title, quest.Description)) continue;
            var deaddrop = quest.GetComponent<DeaddropQuest>();
            if (deaddrop != null && deaddrop.Drop != null)
            {
                // A clone may carry our exact description while
                // pointing at a different drop. Never retire unrelated live work.
                if (deaddrop.Drop.GUID.ToString() != delivery.DropGuid) continue;
            }
            DestroyObjectiveHud(quest);
            quest.DestroyJournalEntry();
            while (Quest.ActiveQuests.Remove(quest)) { }
            while (Quest.Quests.Remove(quest)) { }
            if (deaddrop != null) while (DeaddropQuest.DeaddropQuests.Remove(deaddrop)) { }
            ObjectiveHudGuard.Forget(quest.GetInstanceID());
            // Cancel comes after the quest has left every registry, and only while it is still
            // active.
            if (quest.State == EQuestState.Active) quest.Cancel(false);
        }
    }

    private void Configure(DeaddropQuest quest, LootDelivery delivery)
    {
        quest.title = delivery.ObjectiveTitle;
        quest.Description = delivery.ObjectiveDescription;
        quest.SetSubtitle("");
        quest.ConfigureExpiry(false, new GameDateTime());
        quest.ShouldSendExpiryReminder = false;
        quest.ShouldSendExpiredNotification = false;
        quest.CompletionXP = 0;
        quest.PlayQuestCompleteSound = false;
        quest.TrackOnBegin = true;
        // Entries lose their points of interest and compass elements, so the drop's marker from
        // LootCompassMarkers is not duplicated.
        foreach (var entry in quest.Entries)
        {
            entry.AutoCreatePoI = false;
            entry.AutoUpdatePoILocation = false;
            entry.PoILocation = null;
            entry.DestroyPoI();
            if (entry.compassElement != null && Singleton<CompassManager>.InstanceExists)
                Singleton<CompassManager>.Instance.RemoveElement(entry.compassElement);
            entry.compassElement = null;
        }
        if (quest.Entries.Count > 0) quest.Entries[0].SetEntryTitle(delivery.ObjectiveDescription);
        // A blank DealerId passes null, which yields the plain loot icon.
        var icon = CreatePortraitIcon(string.IsNullOrWhiteSpace(delivery.DealerId) ? null : NPCManager.GetNPC(delivery.DealerId));
        // Each Configure builds a fresh icon; they accumulate here until Clear destroys them.
        iconTemplates.Add(icon);
        quest.IconPrefab = icon;
        // The existing HUD and journal are destroyed first so the rebuilt ones pick up the new
        // title, description and icon.
        DestroyObjectiveHud(quest);
        quest.DestroyJournalEntry();
        // The quest is made active and tracked before its journal entry and HUD are set up.
        if (quest.State != EQuestState.Active) quest.SetQuestState(EQuestState.Active);
        quest.SetIsTracked(true);
        quest.SetupJournalEntry();
        if (!quest.hudUIExists) quest.SetupHUDUI();
        foreach (var entry in quest.Entries)
            if (entry.State == EQuestState.Active)
            {
                if (entry.entryUI == null) entry.CreateEntryUI();
                entry.UpdateEntryUI();
            }
        quest.UpdateHUDUI();
        if (quest.hudUI != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(quest.hudUI.GetComponent<RectTransform>());
        quest.HasChanged = true;
    }

    private static void DestroyObjectiveHud(Quest quest)
    {
        var hud = quest.hudUI;
        if (hud != null)
        {
            hud.gameObject.SetActive(false);
            hud.Destroy();
        }
        quest.DestroyHUDUI();
        // Nulling entryUI makes Configure's entry loop call CreateEntryUI again.
        foreach (var entry in quest.Entries) entry.entryUI = null;
    }

    private static RectTransform CreatePortraitIcon(NPC dealer)
    {
        // With no dealer or no mugshot, the plain loot icon is used.
        if (dealer == null || dealer.MugshotSprite == null) return LootCompassMarkers.CreateIcon();
        var go = new GameObject("DealersRetaliate_DealerObjectiveIcon");
        var icon = go.AddComponent<RectTransform>();
        icon.sizeDelta = new Vector2(32, 32);
        var image = go.AddComponent<Image>();
        image.sprite = dealer.MugshotSprite;
        image.preserveAspect = true;
        image.raycastTarget = false;
        var outline = go.AddComponent<Outline>();
        outline.effectColor = LootCompassMarkers.BrandGreen;
        outline.effectDistance = new Vector2(1, -1);
        var badge = LootCompassMarkers.CreateIcon();
        badge.name = "RetaliationDropBadge";
        badge.SetParent(icon, false);
        badge.anchorMin = badge.anchorMax = new Vector2(1, 0);
        // With corner anchors at (1, 0) and the default centred pivot, the badge's centre sits 3
        // px in from the bottom-right corner; at 0.45 scale its 28 px root draws about 12.6 px
        // wide.
        badge.anchoredPosition = new Vector2(-3, 3);
        badge.localScale = new Vector3(0.45f, 0.45f, 1);
        return icon;
    }

    internal static string DropName(DeadDrop drop)
    {
        // Falls back to the description when the name is blank.
        return string.IsNullOrWhiteSpace(drop.DeadDropName) ? drop.DeadDropDescription : drop.DeadDropName;
    }

    public void Clear()
    {
        // Quests and save state are left untouched; only local caches and icons are released.
        configured.Clear();
        ObjectiveHudGuard.Clear();
        resolver.Clear();
        retryAt.Clear(); lastError.Clear();
        foreach (var icon in iconTemplates)
            if (icon != null) UnityEngine.Object.Destroy(icon.gameObject);
        iconTemplates.Clear();
    }
}
