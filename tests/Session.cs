using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using DealersRetaliate;
using Il2Cpp;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using UnityEngine;
using Xunit;

// The stand-in world is static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DealersRetaliate.Tests;

/// <summary>
/// One play session as the example runs it: the stand-in world started, the mod created from its
/// MelonInfo registration and initialised, and a temporary save folder loaded, with a state file
/// written first where the test gives one. The console (the mod's log and the game's lines) is kept.
/// </summary>
internal sealed class Session : IDisposable
{
    private readonly StringWriter output = new();
    private readonly TextWriter console = Console.Out;
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "dr-test-" + Guid.NewGuid().ToString("N"));
    public readonly Mod Mod;

    public Session(SaveState state = null, int day = 0, int time = 700)
    {
        Console.SetOut(output);
        GameWorld.Start();
        if (state is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
        }
        var info = typeof(Mod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
        Mod = (Mod)Activator.CreateInstance(info.SystemType);
        Mod.OnInitializeMelon();
        LoadManager.Instance.StartGame(Folder);
        TimeManager.Instance.SetTime(day, time);
        Mod.OnSceneWasLoaded(1, "Main");
    }

    public string StatePath => Path.Combine(Folder, "ModData", "DealersRetaliate.json");
    public string Log => output.ToString();
    public SaveState Saved => JsonSerializer.Deserialize<SaveState>(File.ReadAllText(StatePath));

    /// <summary>One frame: a second of real time, the clock moved on, then the mod's update.</summary>
    public void Frame(int minutes = 0)
    {
        Time.Advance(1f);
        TimeManager.Instance.Advance(minutes);
        Mod.OnUpdate();
    }

    public void Play(int minutes)
    {
        for (var i = 0; i < minutes; i += 10) Frame(10);
    }

    public static DeadDrop Drop(string name) => DeadDrop.DeadDrops.Single(d => d.DeadDropName == name);
    public static Dealer Dealer(string id) => Il2CppScheduleOne.Economy.Dealer.AllPlayerDealers.Single(d => d.ID == id);
    public static string LastText(string dealerId) => Dealer(dealerId).MSGConversation.messageHistory.LastOrDefault()?.text;

    /// <summary>A seed whose rolls, made by the mod's own EventRules, pass the given check.</summary>
    public static string Seed(Func<string, bool> check) =>
        Enumerable.Range(0, 100000).Select(i => "seed" + i).First(check);

    /// <summary>A won reward of cash, six baggies of Premium meth and a gold watch.</summary>
    public static PendingReward Win(string dealer = "benji_coleman") => new()
    {
        DealerId = dealer, Success = true, Cash = 700, ProductId = "meth", ProductUnits = 6,
        ProductQuality = 3, PackagingId = "baggie", ValuableId = "goldwatch", MessageVariant = 2,
    };

    public static SaveState Pending(PendingReward reward) =>
        new() { Seed = "fixed", NextEligibleDay = 0, Pending = reward };

    public void Dispose()
    {
        Console.SetOut(console);
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}
