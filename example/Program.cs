// The start: plays the mod loader's and the game's part around the mod, on the stand-in world of
// stubs/. Usage: dotnet run --project example -- <save folder> [days]
using System;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using MelonLoader;
using UnityEngine;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <save folder> [days]");
    return 2;
}
var folder = args[0];
var days = args.Length > 1 ? int.Parse(args[1]) : 14;
var cash = 0f;

// The loader's part: find the registration in the mod's assembly, create the mod, initialise it.
var info = Assembly.Load("DealersRetaliate").GetCustomAttribute<MelonInfoAttribute>();
Console.WriteLine($"[Loader] {info.Name} v{info.Version} by {info.Author}");
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
mod.OnInitializeMelon();

// The game's part: start the world and load the save.
GameWorld.Start();
Load();
var clock = TimeManager.Instance;
var lastDay = clock.ElapsedDays + days;
while (clock.ElapsedDays < lastDay) Frame();

Console.WriteLine("[Game] Quit to the menu.");
LoadManager.Instance.ExitToMenu();
mod.OnUpdate();
mod.OnSceneWasLoaded(0, "Menu");
Load();
// Play on until the next morning's pickup, then save once more.
do Frame(); while (clock.CurrentTime != 800);
SaveManager.Instance.Save();
Console.WriteLine($"[Game] Saved on day {clock.ElapsedDays} at 08:00. The player holds ${cash:0} from the cuts.");
return 0;

void Load()
{
    LoadManager.Instance.StartGame(folder);
    Console.WriteLine($"[Game] Loaded {folder}: day {TimeManager.Instance.ElapsedDays}, {TimeManager.Instance.CurrentTime:00:00}.");
    mod.OnSceneWasLoaded(1, "Main");
    // The scene's first frame, before the clock moves on.
    Time.Advance(1f);
    mod.OnUpdate();
}

// One frame: a second of real time, ten minutes of game time, then the mod's update.
void Frame()
{
    Time.Advance(1f);
    clock.Advance(10);
    if (clock.CurrentTime == 0) Console.WriteLine($"--- Day {clock.ElapsedDays} ---");
    if (clock.CurrentTime == 800) EmptyDrops();
    mod.OnUpdate();
    if (clock.CurrentTime == 2350)
    {
        SaveManager.Instance.Save();
        Console.WriteLine($"[Game] Saved on day {clock.ElapsedDays}.");
    }
}

// Each morning the player empties every drop that holds something.
void EmptyDrops()
{
    foreach (var drop in DeadDrop.DeadDrops.Where(d => d.Storage.ItemCount > 0))
    {
        drop.Storage.IsOpened = true;
        for (var slot = 0; slot < drop.Storage.ItemSlots.Count; slot++)
        {
            var item = drop.Storage.Take(slot);
            if (item is CashInstance money) cash += money.Balance;
            var text = item switch
            {
                null => null,
                CashInstance money2 => $"${money2.Balance:0} cash (player's cash now ${cash:0})",
                ProductItemInstance product => $"{product.Quantity} x {(product.PackagingID == "" ? "loose" : product.PackagingID)} of {product.Definition.Name}, {product.Quality} quality ({product.GetTotalAmount()} units)",
                _ => $"{item.Quantity} x {item.Definition.Name}",
            };
            if (text != null) Console.WriteLine($"  [Player] takes from {drop.DeadDropName}: {text}");
        }
        drop.Storage.IsOpened = false;
        drop.Storage.ContentsChanged();
        drop.UpdateDeadDrop();
    }
}
