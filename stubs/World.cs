// Stand-in for the game's world: singletons, the clock, loading and saving, the network host flag,
// NPCs and dealers with their phone conversations, dead drops, map regions and the cartel. The game
// is not available here; nothing is simulated beyond what the host drives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppFishNet
{
    /// <summary>
    /// IsServer is a settable auto-property here, so whatever hosts the run sets it directly; in
    /// FishNet it is read-only and reports whether this machine's network manager has a server
    /// started.
    /// </summary>
    public static class InstanceFinder
    {
        /// <summary>True where this machine hosts the game.</summary>
        public static bool IsServer { get; set; }
    }
}

namespace Il2CppFishNet.Connection
{
    /// <summary>A client connection; null stands for the host itself.</summary>
    public sealed class NetworkConnection { }
}

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>One live instance per type, made when the world is built.</summary>
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        protected Singleton() => Instance = (T)this;
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
    }

    public abstract class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        protected NetworkSingleton() => Instance = (T)this;
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public struct GameDateTime(int elapsedDays, int time)
    {
        public int elapsedDays = elapsedDays;
        public int time = time;
    }

    /// <summary>The in-game clock: whole days elapsed and the time of day as HHMM.</summary>
    public sealed class TimeManager : DevUtilities.NetworkSingleton<TimeManager>
    {
        public int ElapsedDays { get; private set; }
        public int CurrentTime { get; private set; } = 700;

        public void SetTime(int elapsedDays, int time)
        {
            ElapsedDays = elapsedDays;
            CurrentTime = time;
        }

        /// <summary>Moves the clock on; passing midnight starts the next day.</summary>
        public void Advance(int minutes)
        {
            var total = CurrentTime / 100 * 60 + CurrentTime % 100 + minutes;
            ElapsedDays += total / 1440;
            total %= 1440;
            CurrentTime = total / 60 * 100 + total % 60;
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Loaders
{
    /// <summary>The game's own clock file in a save folder.</summary>
    public static class TimeLoader
    {
        private sealed record Clock(int ElapsedDays, int CurrentTime);

        public static string FilePath(string folder) => Path.Combine(folder, "Time.json");

        public static void Load(string folder, TimeManager clock)
        {
            var path = FilePath(folder);
            var saved = File.Exists(path) ? JsonSerializer.Deserialize<Clock>(File.ReadAllText(path)) : new Clock(0, 700);
            clock.SetTime(saved.ElapsedDays, saved.CurrentTime);
        }

        public static void Save(string folder, TimeManager clock) =>
            File.WriteAllText(FilePath(folder), JsonSerializer.Serialize(new Clock(clock.ElapsedDays, clock.CurrentTime)));
    }
}

namespace Il2CppScheduleOne.Persistence
{
    /// <summary>Loads a save folder into the world, and quits to the menu.</summary>
    public sealed class LoadManager : DevUtilities.Singleton<LoadManager>
    {
        public bool IsGameLoaded { get; private set; }
        public bool IsLoading { get; private set; }
        public string LoadedGameFolderPath { get; private set; } = "";

        public void StartGame(string folder)
        {
            IsLoading = true;
            Directory.CreateDirectory(folder);
            TimeLoader.Load(folder, TimeManager.Instance);
            LoadedGameFolderPath = folder;
            IsLoading = false;
            IsGameLoaded = true;
        }

        public void ExitToMenu()
        {
            IsGameLoaded = false;
            LoadedGameFolderPath = "";
        }
    }

    public sealed class SaveManager : DevUtilities.Singleton<SaveManager>
    {
        public static bool SaveError { get; set; }
        public bool IsSaving { get; private set; }
        public UnityEvent onSaveComplete { get; } = new();

        /// <summary>Writes the game's own data to the loaded folder, then announces completion.</summary>
        public void Save()
        {
            IsSaving = true;
            try { TimeLoader.Save(LoadManager.Instance.LoadedGameFolderPath, TimeManager.Instance); }
            catch (IOException) { SaveError = true; }
            IsSaving = false;
            onSaveComplete.Invoke();
        }
    }
}

namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion { Northside, Docks, Downtown, Riverside, Hillcrest }

    public sealed class MapRegionData(EMapRegion region, bool unlocked)
    {
        public EMapRegion Region { get; } = region;
        public bool IsUnlocked { get; set; } = unlocked;
    }

    public sealed class Map : DevUtilities.Singleton<Map>
    {
        public List<MapRegionData> Regions { get; } = new();
        public MapRegionData GetRegionData(EMapRegion region) => Regions.Find(r => r.Region == region);
    }
}

namespace Il2CppScheduleOne.Cartel
{
    public enum ECartelStatus { Unknown, Truced, Hostile, Defeated }

    public sealed class Cartel : DevUtilities.NetworkSingleton<Cartel>
    {
        public ECartelStatus Status { get; set; }
    }
}

namespace Il2CppScheduleOne.Messaging
{
    public sealed class Message(string text, Message.ESenderType sender, bool endOfGroup = false, int messageId = -1)
    {
        public enum ESenderType { Player, Other }

        public string text = text;
        public ESenderType sender = sender;
        public bool endOfGroup = endOfGroup;
        public int messageId = messageId;
    }

    /// <summary>The phone thread between the player and one NPC.</summary>
    public sealed class MSGConversation(NPCs.NPC contact)
    {
        public NPCs.NPC Contact { get; } = contact;
        public List<Message> messageHistory { get; } = new();

        public void SendMessage(Message message, bool notify = true, bool network = true)
        {
            messageHistory.Add(message);
            MessagesApp.Show(this, message);
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Messages
{
    using Il2CppScheduleOne.Messaging;

    /// <summary>The phone's messages screen, shown here as console lines.</summary>
    public static class MessagesApp
    {
        public static void Show(MSGConversation conversation, Message message)
        {
            var from = message.sender == Message.ESenderType.Player ? "You" : conversation.Contact.FullName;
            Console.WriteLine($"  [Phone] {from}: {message.text.Replace("\n\n", "\n\n    ")}");
        }
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string ID;
        public string FirstName;
        public string LastName;
        public string FullName => FirstName + " " + LastName;
        public bool IsConscious { get; set; } = true;
        public Sprite MugshotSprite;
        public Messaging.MSGConversation MSGConversation { get; set; }
    }

    public static class NPCManager
    {
        public static List<NPC> NPCRegistry { get; } = new();
        public static NPC GetNPC(string id) => NPCRegistry.Find(npc => npc != null && npc.ID == id);
    }
}

namespace Il2CppScheduleOne.Economy
{
    public sealed class Dealer : NPCs.NPC
    {
        public static List<Dealer> AllPlayerDealers { get; } = new();
        public bool IsRecruited { get; set; }
    }

    public sealed class DeadDrop : MonoBehaviour
    {
        public static List<DeadDrop> DeadDrops { get; } = new();
        public Guid GUID;
        public string DeadDropName;
        public string DeadDropDescription;
        public EMapRegion Region;
        public StorageEntity Storage;

        /// <summary>Whether the drop shows that it holds something.</summary>
        public bool HasContents { get; private set; }
        public void UpdateDeadDrop() => HasContents = Storage.ItemCount > 0;
    }
}
