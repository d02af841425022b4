/*
 * Integration tests that start a session of the mod and check one scenario each through the game
 * objects, the log and the saved state file. Each test builds a Session around an optional
 * SaveState, day and time, then advances it with Frame or Play. Save is called before each read of
 * session.Saved that depends on what happened during the run. Seeds are chosen by predicates over
 * EventRules.Roll, so every scenario gets the same rolls on every run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Compass;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DealersRetaliate.Tests;

/// <summary>One test for each job of shared/jobs.md, through the mod as the example runs it.</summary>
public class JobTests
{
    [Fact]
    public void Job1_loader_creates_the_registered_mod_which_logs_its_start_and_patches_the_row_guard()
    {
        using var session = new Session();
        // The MelonInfo attribute on the mod's assembly must name the mod, its version and the Mod
        // type, or the loader has nothing to create.
        var info = typeof(Mod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
        Assert.Equal(("Dealers Retaliate", "1.0.0", typeof(Mod)), (info.Name, info.Version, info.SystemType));
        // Only lines carrying the mod's own prefix are counted. The first and fifth are pinned
        // below and the three between are left open.
        var lines = session.Log.Split('\n').Where(l => l.StartsWith("[Dealers Retaliate] ")).ToArray();
        Assert.Equal(5, lines.Length);
        Assert.StartsWith("[Dealers Retaliate] v1.0.0 loaded.", lines[0]);
        Assert.StartsWith("[Dealers Retaliate] Native collection entry-row reuse guard installed.", lines[4]);
        // The guard is a Harmony prefix on QuestEntry.CreateEntryUI, so Single also proves it was
        // not patched twice.
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(QuestEntry), "CreateEntryUI"));
        Assert.Equal("ObjectiveHudGuard", patches.Prefixes.Single().PatchMethod.DeclaringType.Name);
    }

    [Fact]
    public void Job2_a_new_save_gets_its_state_file_and_an_existing_one_is_loaded()
    {
        // A session with no saved state on day 3 should create a state file whose first eligible
        // day is 5, two days ahead, with a non-blank seed.
        using (var session = new Session(day: 3))
        {
            session.Frame();
            Assert.Equal(5, session.Saved.NextEligibleDay);
            Assert.False(string.IsNullOrWhiteSpace(session.Saved.Seed));
            Assert.Contains("Save loaded. Next eligible day: 5.", session.Log);
        }
        // An existing state keeps its seed and its NextEligibleDay of 9 rather than being replaced
        // by fresh defaults.
        using (var session = new Session(new SaveState { Seed = "kept", NextEligibleDay = 9 }, day: 3))
        {
            session.Frame();
            Assert.Contains("Save loaded. Next eligible day: 9.", session.Log);
            Assert.Equal("kept", session.Saved.Seed);
        }
    }

    [Fact]
    public void Job3_the_seeded_minute_rolls_once_a_day_and_a_pass_picks_a_dealer_by_id_order()
    {
        // The predicate asks for a seed whose day 0 roll fails the 40 % chance and whose day 1
        // roll passes it.
        var seed = Session.Seed(s => EventRules.Roll(s, 0, "event") >= 0.4 && EventRules.Roll(s, 1, "event") < 0.4);
        using var session = new Session(new SaveState { Seed = seed });
        var at = EventRules.ScheduledMinute(seed, 0);
        // Frames are stepped one minute at a time until just before the scheduled minute, so the
        // check below proves the roll has not happened early.
        for (var minute = 421; minute < at; minute++) session.Frame(1);
        Assert.Contains("SCHEDULE: Current day 0 at", session.Log);
        Assert.DoesNotContain("roll FAILED", session.Log);
        session.Frame(1);
        Assert.Contains("Day 0 daily event roll FAILED (chance 40 %). No event selected today. Dry-spell misses 1/4.", session.Log);
        // Plays to the end of day 1 (two days of 1440 minutes, less the minutes already spent),
        // which covers day 1's scheduled minute.
        session.Play(1440 * 2 - at);
        var ids = new[] { "benji_coleman", "brad_crosby", "dex_moreno", "jane_lucero", "leo_rivers", "molly_presley", "wei_long" };
        // The dealer is picked by index into the ids in sorted order. EventRules.Pick gets the
        // same seed, day and "dealer" salt as the mod.
        var picked = Session.Dealer(ids[EventRules.Pick(seed, 1, "dealer", ids.Length)]);
        Assert.Contains($"Day 1 daily event roll PASSED. Selected {picked.FullName}.", session.Log);
        SaveManager.Instance.Save();
        // Day 1 was attempted and passed, so the cooldown puts the next eligible day at 3 and the
        // miss count is back to zero.
        Assert.Equal((1, 3, 0), (session.Saved.LastAttemptDay, session.Saved.NextEligibleDay, session.Saved.ConsecutiveDailyMisses));
    }

    [Fact]
    public void Job4_a_product_reward_is_a_weed_strain_in_baggies_within_budget_when_no_other_family_is_known()
    {
        // The predicate fixes the event, success and kind rolls and keeps the brick, gold and
        // jewellery rolls clear of their thresholds. That leaves the drop holding only the product
        // checked below.
        var seed = Session.Seed(s => EventRules.Roll(s, 0, "event") < 0.4 && EventRules.Roll(s, 0, "success") < 0.8
            && EventRules.Roll(s, 0, "kind") is >= 0.45 and < 0.85 && EventRules.Roll(s, 0, "brick") >= 0.05
            && EventRules.Roll(s, 0, "gold") >= 0.005 && EventRules.Roll(s, 0, "jewellery") >= 0.1);
        using var session = new Session(new SaveState { Seed = seed });
        // With shrooms, meth and cocaine marked undiscovered, weed is the only family left to
        // choose from.
        ProductManager.ShroomsDiscovered = ProductManager.MethDiscovered = ProductManager.CocaineDiscovered = false;
        // 15 × 60 minutes covers the whole window in which the scheduled minute can fall.
        session.Play(15 * 60);
        var items = DeadDrop.DeadDrops.SelectMany(d => d.Storage.ItemSlots).Select(s => s.ItemInstance).Where(i => i is not null).ToArray();
        var product = Assert.IsType<ProductItemInstance>(Assert.Single(items));
        Assert.Contains(product.Definition.ID, DealerProfiles.Strains);
        Assert.Equal("baggie", product.PackagingID);
        Assert.InRange(product.Quantity, 5, 12);
        Assert.True(product.GetMonetaryValue() <= 1000);
        Assert.True(product.Quality >= EQuality.Standard);
    }

    [Fact]
    public void Job5_a_pending_reward_lands_item_by_item_in_the_nearest_drop_and_the_dealer_names_it()
    {
        // A stored winning reward on day 4 at 1200 is delivered on the first frame, without
        // waiting for a roll.
        using var session = new Session(Session.Pending(Session.Win()), day: 4, time: 1200);
        session.Frame();
        // The drop by the Laundromat Back Door is the one the reward lands in. Cash, product and
        // valuable fill slots 0, 1 and 2 in that order.
        var slots = Session.Drop("Laundromat Back Door").Storage.ItemSlots;
        Assert.Equal(700f, Assert.IsType<CashInstance>(slots[0].ItemInstance).Balance);
        var product = Assert.IsType<ProductItemInstance>(slots[1].ItemInstance);
        Assert.Equal(("meth", 6, EQuality.Premium, "baggie"), (product.Definition.ID, product.Quantity, product.Quality, product.PackagingID));
        Assert.Equal("goldwatch", slots[2].ItemInstance.Definition.ID);
        // The success text uses variant 2 and ends with the drop's name.
        Assert.Equal(DealerTexts.Success("benji_coleman", 2, "Laundromat Back Door"), Session.LastText("benji_coleman"));
        Assert.EndsWith("Laundromat Back Door.", Session.LastText("benji_coleman"));
        Assert.Contains("Retaliation delivered by Benji to Laundromat Back Door: $700, 6 x baggie of Premium Meth [meth, 6 product units total], a Gold Watch [goldwatch]", session.Log);
        SaveManager.Instance.Save();
        // A delivered reward is cleared from the save, and the cooldown counts from day 4, which
        // gives day 6.
        Assert.Null(session.Saved.Pending);
        Assert.Equal(6, session.Saved.NextEligibleDay);
    }

    [Fact]
    public void Job5_a_loss_sends_the_loss_text_and_leaves_no_loot()
    {
        // A pending reward with no loot stands for a loss. Variant 1 picks which failure text Wei
        // Long sends.
        using var session = new Session(Session.Pending(new PendingReward { DealerId = "wei_long", MessageVariant = 1 }));
        session.Frame();
        Assert.Equal(DealerTexts.Failure("wei_long", 1), Session.LastText("wei_long"));
        // Every dead drop must stay empty, not just the nearest one.
        Assert.All(DeadDrop.DeadDrops, d => Assert.Equal(0, d.Storage.ItemCount));
        Assert.Contains("Retaliation unsuccessful for Wei Long. No loot.", session.Log);
    }

    [Fact]
    public void Job6_a_rolled_event_speaks_in_the_dealers_voice_and_keeps_the_text_in_the_saved_history()
    {
        // The event passes but the success roll is at or above 0.8, so the event rolled today is a
        // failure.
        var seed = Session.Seed(s => EventRules.Roll(s, 0, "event") < 0.4 && EventRules.Roll(s, 0, "success") >= 0.8);
        using var session = new Session(new SaveState { Seed = seed });
        session.Play(15 * 60);
        // Only the selected dealer received a message, which is how the test finds out which
        // dealer was picked.
        var dealer = Dealer.AllPlayerDealers.Single(d => d.MSGConversation.messageHistory.Count == 1);
        SaveManager.Instance.Save();
        // The variant that was sent is kept in the history under the key dealer id + ":failure",
        // and it must be the only entry.
        var variant = Assert.Single(session.Saved.MessageHistory[dealer.ID + ":failure"]);
        Assert.Equal(DealerTexts.Failure(dealer.ID, variant), Session.LastText(dealer.ID));
    }

    [Fact]
    public void Job7_the_games_save_writes_the_state_file_through_a_temporary_file()
    {
        using var session = new Session(Session.Pending(Session.Win()));
        // One frame delivers the reward, but the state file still holds it until the game saves.
        session.Frame();
        Assert.NotNull(session.Saved.Pending);
        SaveManager.Instance.Save();
        Assert.Null(session.Saved.Pending);
        Assert.Equal(Session.Drop("Laundromat Back Door").GUID.ToString(), Assert.Single(session.Saved.LootDropGuids));
        // After the save, no ".tmp" file is left beside the state file.
        Assert.False(File.Exists(session.StatePath + ".tmp"));
    }

    [Fact]
    public void Job8_one_marker_per_loot_drop_goes_when_emptied_and_comes_back_after_a_reload()
    {
        using var session = new Session(Session.Pending(Session.Win()));
        // The first frame delivers the loot. The second is the one the marker test relies on
        // before it looks for a compass element.
        session.Frame();
        session.Frame();
        var drop = Session.Drop("Laundromat Back Door");
        Assert.Same(drop.transform, Assert.Single(CompassManager.Instance.Elements).Target);
        SaveManager.Instance.Save();
        // Reloading the scene removes all compass elements. The next frame rebuilds one from the
        // drop GUIDs kept in the save.
        session.Mod.OnSceneWasLoaded(1, "Main");
        Assert.Empty(CompassManager.Instance.Elements);
        session.Frame();
        Assert.Same(drop.transform, Assert.Single(CompassManager.Instance.Elements).Target);
        // Taking slots 0 to 2 empties the drop, since the win reward fills exactly three slots.
        for (var slot = 0; slot < 3; slot++) drop.Storage.Take(slot);
        session.Frame();
        Assert.Empty(CompassManager.Instance.Elements);
        SaveManager.Instance.Save();
        // An emptied drop is no longer tracked, so its GUID is not saved.
        Assert.Empty(session.Saved.LootDropGuids);
    }

    [Fact]
    public void Job9_a_loot_drop_gets_one_collection_objective_which_completes_when_emptied()
    {
        using var session = new Session(Session.Pending(Session.Win()));
        session.Frame();
        var quest = DeaddropQuest.DeaddropQuests.Single(q => q.Drop == Session.Drop("Laundromat Back Door"));
        // Title and description come from the dealer's full name and the drop's name.
        Assert.Equal(("Collect your cut", "Benji Coleman left a drop at Laundromat Back Door."), (quest.Title, quest.Description));
        // The objective never expires, gives no XP, sends no expiry reminder and plays no
        // completion sound.
        Assert.Equal((false, 0, false, false), (quest.Expires, quest.CompletionXP, quest.ShouldSendExpiryReminder, quest.PlayQuestCompleteSound));
        // The icon shows the dealer's mugshot, and a child named "RetaliationDropBadge" is added
        // to it.
        Assert.Equal(Session.Dealer("benji_coleman").MugshotSprite, quest.IconPrefab.GetComponent<Image>().sprite);
        Assert.Equal("RetaliationDropBadge", quest.IconPrefab.GetChild(0).name);
        quest.UpdateHUDUI();
        // One HUD row proves the entry-row guard kept the refresh from adding a duplicate row.
        Assert.Equal(1, quest.HudRowCount);
        for (var slot = 0; slot < 3; slot++) quest.Drop.Storage.Take(slot);
        session.Frame();
        Assert.Equal(EQuestState.Completed, quest.State);
        SaveManager.Instance.Save();
        // A completed objective drops its delivery record from the saved state.
        Assert.Empty(session.Saved.LootDeliveries);
    }

    [Fact]
    public void Job10_an_aliased_or_untyped_base_product_in_a_tracked_drop_is_repaired_in_place()
    {
        // Listing this GUID in LootDropGuids makes the drop tracked, so the repair pass scans it
        // on the next frame.
        var drop = "d7d70000-0000-4000-8000-000000000001";
        using var session = new Session(new SaveState { Seed = "fixed", NextEligibleDay = 9, LootDropGuids = { drop } });
        var baggie = (PackagingDefinition)Registry.GetItem("baggie");
        // "defaultweed" is an alias, and "OGKush" differs from the registry id only in casing.
        // Neither definition comes from the registry.
        var alias = new ProductDefinition { ID = "defaultweed", Name = "Weed", StackLimit = 20, Icon = new Sprite() };
        alias.DrugTypes.Add(new DrugTypeContainer(EDrugType.Weed));
        var cased = new ProductDefinition { ID = "OGKush", Name = "OG Kush", StackLimit = 20, Icon = new Sprite() };
        var storage = Session.Drop("Laundromat Back Door").Storage;
        storage.SetStoredInstance(null, 0, new ProductItemInstance(alias, 4, EQuality.Premium, baggie));
        storage.SetStoredInstance(null, 1, new ProductItemInstance(cased, 2, EQuality.Poor));
        session.Frame();
        var first = (ProductItemInstance)storage.ItemSlots[0].ItemInstance;
        var second = (ProductItemInstance)storage.ItemSlots[1].ItemInstance;
        // Both stacks are replaced by the registry's ogkush while keeping their quantity, quality
        // and packaging. The unpackaged stack ends up with an empty PackagingID.
        Assert.Equal((Registry.GetItem("ogkush"), 4, EQuality.Premium, "baggie"), (first.Definition, first.Quantity, first.Quality, first.PackagingID));
        Assert.Equal((Registry.GetItem("ogkush"), 2, EQuality.Poor, ""), (second.Definition, second.Quantity, second.Quality, second.PackagingID));
        Assert.Contains("repaired product at Laundromat Back Door: defaultweed -> ogkush, quantity 4.", session.Log);
    }
}
