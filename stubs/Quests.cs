// Stand-in for the game's quests, their HUD rows and the compass: registries of quests, the
// dead-drop collection quest factory, and a HUD that rebuilds entry rows as the game does. The game
// is not available here; the HUD and compass are kept as objects and reported on the console.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Compass;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Compass
{
    public sealed class CompassManager : Singleton<CompassManager>
    {
        public sealed class Element
        {
            public Transform Target;
            public RectTransform Icon;
        }

        public List<Element> Elements { get; } = new();

        public Element AddElement(Transform target, RectTransform iconPrefab)
        {
            var element = new Element { Target = target, Icon = iconPrefab };
            Elements.Add(element);
            Console.WriteLine($"  [Compass] marker added: {target.name}");
            return element;
        }

        public void RemoveElement(Element element)
        {
            if (Elements.Remove(element)) Console.WriteLine($"  [Compass] marker removed: {element.Target.name}");
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    /// <summary>A quest's box on the HUD; its entry rows sit under EntryContainer.</summary>
    public sealed class QuestHUDUI : MonoBehaviour
    {
        public RectTransform EntryContainer;
        public void Destroy() => UnityEngine.Object.Destroy(gameObject);
    }

    public sealed class QuestEntryHUDUI : MonoBehaviour
    {
        public string Text = "";
    }
}

namespace Il2CppScheduleOne.Quests
{
    using Il2CppScheduleOne.UI;

    public enum EQuestState { Inactive, Active, Completed, Failed, Expired, Cancelled }

    public class Quest : MonoBehaviour
    {
        public static List<Quest> Quests { get; } = new();
        public static List<Quest> ActiveQuests { get; } = new();

        public Guid GUID;
        public string title = "";
        public string Title => title;
        public string Description { get; set; } = "";
        public string Subtitle { get; private set; } = "";
        public EQuestState State { get; private set; }
        public List<QuestEntry> Entries { get; } = new();
        public bool autoInitialize = true;
        public bool Expires { get; private set; }
        public GameDateTime Expiry { get; private set; }
        public bool ShouldSendExpiryReminder = true;
        public bool ShouldSendExpiredNotification = true;
        public int CompletionXP = 100;
        public bool PlayQuestCompleteSound = true;
        public bool TrackOnBegin;
        public bool IsTracked { get; private set; }
        public RectTransform IconPrefab;
        public bool HasChanged;
        public QuestHUDUI hudUI;
        public bool hudUIExists => hudUI != null;
        public GameObject JournalEntry { get; private set; }

        /// <summary>Rows currently under this quest's HUD entry container.</summary>
        public int HudRowCount => hudUI == null ? 0 : hudUI.EntryContainer.childCount;

        public void SetSubtitle(string subtitle) => Subtitle = subtitle;
        public void SetIsTracked(bool tracked) => IsTracked = tracked;
        public void SetQuestState(EQuestState state) => State = state;

        public void ConfigureExpiry(bool expires, GameDateTime expiry)
        {
            Expires = expires;
            Expiry = expiry;
        }

        public void Complete(bool network = true) => End(EQuestState.Completed, "completed");
        public void Cancel(bool network = true) => End(EQuestState.Cancelled, "cancelled");

        private void End(EQuestState state, string verb)
        {
            State = state;
            Report(verb);
            ActiveQuests.Remove(this);
            if (this is DeaddropQuest deaddrop) DeaddropQuest.DeaddropQuests.Remove(deaddrop);
        }

        internal void Report(string verb) =>
            Console.WriteLine($"  [Objective] {verb}: \"{Title}\" - {Description} (HUD rows: {HudRowCount})");

        public void SetupJournalEntry() => JournalEntry ??= new GameObject(Title + " (journal)");

        public void DestroyJournalEntry()
        {
            if (JournalEntry != null) UnityEngine.Object.Destroy(JournalEntry);
            JournalEntry = null;
        }

        /// <summary>Builds the HUD box and asks each active entry for its row.</summary>
        public void SetupHUDUI()
        {
            var box = new GameObject(Title + " (HUD)");
            box.AddComponent<RectTransform>();
            hudUI = box.AddComponent<QuestHUDUI>();
            var container = new GameObject("EntryContainer").AddComponent<RectTransform>();
            container.SetParent(box.transform, false);
            hudUI.EntryContainer = container;
            foreach (var entry in Entries)
                if (entry.State == EQuestState.Active) entry.CreateEntryUI();
        }

        /// <summary>Refreshes the HUD by asking each active entry for its row again, as the game does.</summary>
        public void UpdateHUDUI()
        {
            if (hudUI == null) return;
            foreach (var entry in Entries)
                if (entry.State == EQuestState.Active) entry.CreateEntryUI();
            Report("shown");
        }

        public void DestroyHUDUI()
        {
            if (hudUI != null) UnityEngine.Object.Destroy(hudUI.gameObject);
            hudUI = null;
        }
    }

    public sealed class QuestEntry : MonoBehaviour
    {
        public Quest ParentQuest;
        public string Title = "";
        public EQuestState State = EQuestState.Active;
        public bool AutoCreatePoI = true;
        public bool AutoUpdatePoILocation = true;
        public Transform PoILocation;
        public GameObject PoI;
        public CompassManager.Element compassElement;
        public QuestEntryHUDUI entryUI;

        public void SetEntryTitle(string entryTitle) => Title = entryTitle;

        public void DestroyPoI()
        {
            if (PoI != null) UnityEngine.Object.Destroy(PoI);
            PoI = null;
        }

        /// <summary>Adds a new row under the quest's HUD entry container every time it runs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateEntryUI()
        {
            var row = new GameObject(Title + " (row)").AddComponent<RectTransform>();
            row.SetParent(ParentQuest.hudUI.EntryContainer, false);
            entryUI = row.gameObject.AddComponent<QuestEntryHUDUI>();
            UpdateEntryUI();
        }

        public void UpdateEntryUI()
        {
            if (entryUI != null) entryUI.Text = Title;
        }
    }

    public sealed class DeaddropQuest : Quest
    {
        public static List<DeaddropQuest> DeaddropQuests { get; } = new();
        public DeadDrop Drop;
    }

    public sealed class QuestManager : NetworkSingleton<QuestManager>
    {
        /// <summary>Makes an active quest to collect from a dead drop, with one entry, under the
        /// given GUID, and registers it.</summary>
        public DeaddropQuest CreateDeaddropCollectionQuest(string dropGUID, string guidString = "")
        {
            var drop = DeadDrop.DeadDrops.Find(d => d != null && d.GUID.ToString() == dropGUID);
            if (drop == null) return null;
            var taken = Guid.TryParse(guidString, out var guid) && (Quest.Quests.Exists(q => q != null && q.GUID == guid)
                || Quest.ActiveQuests.Exists(q => q != null && q.GUID == guid));
            if (taken) throw new InvalidOperationException($"A quest with GUID {guid} already exists.");
            var quest = new GameObject("DeaddropQuest").AddComponent<DeaddropQuest>();
            quest.GUID = guid == Guid.Empty ? Guid.NewGuid() : guid;
            quest.Drop = drop;
            quest.title = "Collect dead drop";
            quest.Description = "Collect the package at " + drop.DeadDropName + ".";
            var entry = quest.gameObject.AddComponent<QuestEntry>();
            entry.ParentQuest = quest;
            entry.Title = quest.Description;
            entry.PoILocation = drop.transform;
            quest.Entries.Add(entry);
            quest.SetQuestState(EQuestState.Active);
            Quest.Quests.Add(quest);
            Quest.ActiveQuests.Add(quest);
            DeaddropQuest.DeaddropQuests.Add(quest);
            quest.Report("made");
            return quest;
        }
    }
}
