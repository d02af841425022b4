using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Il2Cpp;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Compass;
using Xunit;

namespace DealersRetaliate.Tests;

/// <summary>The branches and error paths of the jobs, through the mod as the example runs it.</summary>
public class FlowTests
{
    /// <summary>
    /// Assert.Single fails unless exactly one dead drop holds any item, so every caller also checks
    /// that a delivery used only one drop; the name it returns is the key Session.Drop looks drops
    /// up by.
    /// </summary>
    private static string DropHolding() => Assert.Single(DeadDrop.DeadDrops, d => d.Storage.ItemCount > 0).DeadDropName;

    [Fact]
    public void A_state_file_of_another_version_or_without_a_seed_stops_the_mod_before_anything_happens()
    {
        // A state with Version 2 and a state whose Seed is only whitespace must both be refused
        // with the same FormatException message.
        foreach (var state in new[] { new SaveState { Version = 2, Seed = "s" }, new SaveState { Seed = " " } })
        {
            // A pending win for Benji is queued, so the null LastText below proves that a refused
            // state also pays nothing out.
            state.Pending = Session.Win("benji_coleman");
            using var session = new Session(state);
            session.Frame();
            session.Frame(60);
            Assert.Contains("[Error] Retaliation stopped to prevent repeated or partial rewards. Restart after fixing the error. System.FormatException: Unsupported save state.", session.Log);
            Assert.Null(Session.LastText("benji_coleman"));
            // No SCHEDULE line means that no daily roll ran after the state was refused.
            Assert.DoesNotContain("SCHEDULE", session.Log);
        }
    }

    [Fact]
    public void No_session_starts_unless_a_save_is_loaded_on_the_host_and_a_scene_load_unhooks_the_save()
    {
        using var session = new Session();
        // While this is not the host, and again after ExitToMenu leaves no save loaded, a frame
        // must not create the state file.
        InstanceFinder.IsServer = false;
        session.Frame();
        LoadManager.Instance.ExitToMenu();
        InstanceFinder.IsServer = true;
        session.Frame();
        Assert.False(File.Exists(session.StatePath));
        // The state file appears only after StartGame loads the session folder on the host and a
        // frame runs.
        LoadManager.Instance.StartGame(session.Folder);
        session.Frame();
        Assert.True(File.Exists(session.StatePath));
        // After a scene load the mod no longer writes on save, so the file deleted here stays gone
        // after Save.
        session.Mod.OnSceneWasLoaded(1, "Main");
        File.Delete(session.StatePath);
        SaveManager.Instance.Save();
        Assert.False(File.Exists(session.StatePath));
    }

    [Fact]
    public void The_schedule_notices_block_defer_or_skip_a_roll_and_a_dry_spell_forces_one()
    {
        // On day 0 the event roll is at least 0.4 and the success roll is at least 0.8, so an
        // ordinary roll would fail; ConsecutiveDailyMisses of 4 is what makes the log later show
        // the dry-spell safeguard choosing an attempt.
        var fails = Session.Seed(s => EventRules.Roll(s, 0, "event") >= 0.4 && EventRules.Roll(s, 0, "success") >= 0.8);
        using (var session = new Session(new SaveState { Seed = fails, ConsecutiveDailyMisses = 4 }))
        {
            // A truced cartel blocks the day, and the same day is rolled again once the cartel is
            // hostile.
            Cartel.Instance.Status = ECartelStatus.Truced;
            session.Play(900);
            Assert.Contains("SCHEDULE: Day 0. Blocked: cartel is not hostile.", session.Log);
            // With every dealer unconscious the roll is deferred rather than used up, so the next
            // frame can still select an attempt on day 0.
            foreach (var dealer in Dealer.AllPlayerDealers) dealer.IsConscious = false;
            Cartel.Instance.Status = ECartelStatus.Hostile;
            session.Frame(1);
            Assert.Contains("SCHEDULE: Day 0. Roll deferred: no conscious recruited dealer with a conversation is available.", session.Log);
            // Molly is the only dealer made conscious again, so the safeguard has no one else to
            // select.
            Session.Dealer("molly_presley").IsConscious = true;
            session.Frame(1);
            Assert.Contains("SCHEDULE: Day 0 DRY-SPELL SAFEGUARD selected an attempt. Selected Molly Presley.", session.Log);
        }
        // With LastAttemptDay 4, NextEligibleDay 6 and the session starting on day 4, the already
        // checked day 4 is not rolled again and day 5 is skipped as cooldown; no FAILED line may
        // appear even though the seed fails.
        using (var session = new Session(new SaveState { Seed = fails, LastAttemptDay = 4, NextEligibleDay = 6 }, day: 4))
        {
            session.Play(1440);
            Assert.Contains("SCHEDULE: Day 4 was already checked. No reroll on reload.", session.Log);
            Assert.Contains("SCHEDULE: Day 5 is in cooldown/grace period. No roll before day 6.", session.Log);
            Assert.DoesNotContain("roll FAILED", session.Log);
        }
    }

    [Fact]
    public void A_planned_reward_pays_cash_in_range_keeps_bricks_alone_and_finds_a_gold_bar_by_name()
    {
        // Passes picks day-0 seeds whose event roll is under 0.4 and whose success roll is under
        // 0.8, the opposite of the failing seed above.
        bool Passes(string s) => EventRules.Roll(s, 0, "event") < 0.4 && EventRules.Roll(s, 0, "success") < 0.8;
        // The three seeds differ only in which reward roll crosses its threshold: this one should
        // yield cash, with the brick, gold and jewellery rolls all above their cut-offs.
        var cash = Session.Seed(s => Passes(s) && EventRules.Roll(s, 0, "kind") < 0.45 && EventRules.Roll(s, 0, "brick") >= 0.05
            && EventRules.Roll(s, 0, "gold") >= 0.005 && EventRules.Roll(s, 0, "jewellery") >= 0.1);
        var brick = Session.Seed(s => Passes(s) && EventRules.Roll(s, 0, "kind") < 0.45 && EventRules.Roll(s, 0, "brick") < 0.05);
        // The kind roll is at least 0.45 and the gold roll is under 0.005, which the test expects
        // to yield the gold bar.
        var gold = Session.Seed(s => Passes(s) && EventRules.Roll(s, 0, "kind") >= 0.45 && EventRules.Roll(s, 0, "brick") >= 0.05
            && EventRules.Roll(s, 0, "gold") < 0.005);
        // Every call runs its own session from day 0 and returns the non-empty slots of the one
        // drop that was filled.
        ItemInstance[] Loot(string seed, Action world = null)
        {
            using var session = new Session(new SaveState { Seed = seed });
            // world runs after the session has rebuilt the world but before any frame, so its
            // registry changes are in place when the reward is made.
            world?.Invoke();
            session.Play(900);
            return Session.Drop(DropHolding()).Storage.ItemSlots.Select(s => s.ItemInstance).Where(i => i is not null).ToArray();
        }

        var money = Assert.IsType<CashInstance>(Assert.Single(Loot(cash)));
        // The cash reward is a single CashInstance whose balance lies between 500 and 1500.
        Assert.InRange(money.Balance, 500, 1500);
        var bricks = Assert.IsType<ProductItemInstance>(Assert.Single(Loot(brick)));
        Assert.Equal("brick", bricks.PackagingID);
        // A brick reward keeps brick packaging, gives one or two units and is worth at most 6000.
        Assert.InRange(bricks.Quantity, 1, 2);
        Assert.True(bricks.GetMonetaryValue() <= 6000);
        // The existing gold bar definition is given a new ID and registered again, so the drop
        // must still contain it under GOLD_BAR_01.
        var items = Loot(gold, () =>
        {
            var bar = Registry.GetItem("goldbar");
            bar.ID = "GOLD_BAR_01";
            Registry.Instance.AddItem(bar);
        });
        Assert.Contains(items, i => i.Definition.ID == "GOLD_BAR_01");
    }

    [Fact]
    public void Delivery_takes_the_nearest_usable_drop_and_waits_while_none_fits_or_the_dealer_is_out()
    {
        // Wei Long stands by the Water Tower Base (locked region); the Laundromat is opened, the Rail Yard is
        // the game's quest drop, the Canal holds an item and the Car Park has two slots for three items.
        void Block()
        {
            Session.Drop("Laundromat Back Door").Storage.IsOpened = true;
            Session.Drop("Canal Bridge Arch").Storage.SetStoredInstance(null, 5, Registry.GetItem("goldbar").GetDefaultInstance());
        }
        using (var session = new Session(Session.Pending(Session.Win("wei_long"))))
        {
            Block();
            // While Wei is unconscious nothing is placed, even at the one drop that is still
            // usable.
            Session.Dealer("wei_long").IsConscious = false;
            session.Frame(1);
            Assert.Equal(0, Session.Drop("Chapel Bins").Storage.ItemCount);
            Session.Dealer("wei_long").IsConscious = true;
            session.Frame(1);
            // Once Wei is conscious all three items go to Chapel Bins, and his text must end with
            // the name of that drop.
            Assert.Equal(3, Session.Drop("Chapel Bins").Storage.ItemCount);
            Assert.EndsWith("Chapel Bins.", Session.LastText("wei_long"));
        }
        using (var session = new Session(Session.Pending(Session.Win("wei_long"))))
        {
            Block();
            // Locking one Chapel Bins slot leaves no usable drop, so two frames send no text and
            // the pending reward is still saved under Wei's id.
            Session.Drop("Chapel Bins").Storage.ItemSlots[4].IsLocked = true;
            session.Frame(1);
            session.Frame(1);
            Assert.Null(Session.LastText("wei_long"));
            SaveManager.Instance.Save();
            Assert.Equal("wei_long", session.Saved.Pending.DealerId);
        }
    }

    [Fact]
    public void A_reward_the_registry_cannot_make_or_a_store_the_drop_does_not_confirm_stops_the_mod()
    {
        // A product ID and a valuable ID that the registry cannot supply must both stop the mod
        // before any text is sent.
        foreach (var reward in new[] { new PendingReward { DealerId = "leo_rivers", Success = true, ProductId = "ketamine", ProductUnits = 5 },
                     new PendingReward { DealerId = "leo_rivers", Success = true, ValuableId = "diamond" } })
        {
            using var session = new Session(Session.Pending(reward));
            session.Frame();
            Assert.Contains("[Error] Retaliation stopped", session.Log);
            Assert.Null(Session.LastText("leo_rivers"));
        }

        // The prefix skips SetStoredInstance entirely, so nothing is stored in the drop.
        var harmony = new Harmony("tests.unconfirmed-store");
        harmony.Patch(AccessTools.Method(typeof(StorageEntity), nameof(StorageEntity.SetStoredInstance)),
            prefix: new HarmonyMethod(typeof(FlowTests), nameof(DropTheItem)));
        try
        {
            using var session = new Session(Session.Pending(Session.Win("leo_rivers")));
            session.Frame();
            Assert.Contains("Dead-drop insertion was not confirmed. Event consumed to prevent a duplicate payout.", session.Log);
            Assert.Null(Session.LastText("leo_rivers"));
            SaveManager.Instance.Save();
            // An unconfirmed store still uses up the pending reward, so the saved state no longer
            // holds it.
            Assert.Null(session.Saved.Pending);
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }

    /// <summary>
    /// In Harmony, a prefix that returns false skips the original method.
    /// </summary>
    private static bool DropTheItem() => false;

    [Fact]
    public void The_state_is_not_written_under_a_save_error_and_a_failed_write_stops_the_mod()
    {
        using var session = new Session(Session.Pending(Session.Win("brad_crosby")));
        session.Frame();
        // With SaveError set, Save must leave the file as it was, so the saved state still shows a
        // pending reward.
        SaveManager.SaveError = true;
        SaveManager.Instance.Save();
        Assert.NotNull(session.Saved.Pending);
        SaveManager.SaveError = false;
        File.Delete(session.StatePath);
        // A directory now sits at the state file's path, so writing the state must fail and log
        // the error.
        Directory.CreateDirectory(session.StatePath);
        SaveManager.Instance.Save();
        Assert.Contains("[Error] Could not save retaliation state.", session.Log);
    }

    [Fact]
    public void Markers_follow_the_distinct_live_ids_of_the_save_and_are_cleared_on_a_scene_load()
    {
        var missing = Guid.NewGuid().ToString();
        using var session = new Session(new SaveState { Seed = "s", NextEligibleDay = 9 });
        var drop = Session.Drop("Laundromat Back Door");
        // The drop is given a gold bar before the state file is rewritten.
        drop.Storage.SetStoredInstance(null, 0, Registry.GetItem("goldbar").GetDefaultInstance());
        // The file is replaced after the session has started, listing the drop's GUID twice plus a
        // GUID that no drop has; after two frames exactly one compass marker must point at the
        // drop.
        File.WriteAllText(session.StatePath, System.Text.Json.JsonSerializer.Serialize(new SaveState
            { Seed = "s", NextEligibleDay = 9, LootDropGuids = { drop.GUID.ToString(), drop.GUID.ToString(), missing } }));
        session.Frame();
        session.Frame();
        Assert.Same(drop.transform, Assert.Single(CompassManager.Instance.Elements).Target);
        SaveManager.Instance.Save();
        // The GUID with no drop behind it is kept in the saved state, not removed from it.
        Assert.Contains(missing, session.Saved.LootDropGuids);
        // A scene load must remove every compass marker.
        session.Mod.OnSceneWasLoaded(0, "Menu");
        Assert.Empty(CompassManager.Instance.Elements);
    }

    [Fact]
    public void Objectives_adopt_the_games_guid_retire_stray_copies_and_retry_a_failure_without_holding_up_others()
    {
        // This builds the same GUIDs that GameWorld.AddDrop gives drops 1, 2 and 3, the
        // Laundromat, Canal and Chapel drops; the format only holds for single-digit numbers.
        string Guid(int drop) => $"d7d70000-0000-4000-8000-00000000000{drop}";
        var (laundromat, canal, chapel) = (Guid(1), Guid(2), Guid(3));
        var (own, saved) = (System.Guid.NewGuid().ToString(), System.Guid.NewGuid().ToString());
        var state = new SaveState
        {
            Seed = "s", NextEligibleDay = 9, LootDropGuids = { laundromat, canal, chapel },
            LootDeliveries =
            {
                new LootDelivery { DropGuid = laundromat, QuestGuid = own, DealerName = "Benji Coleman", Location = "Laundromat Back Door" },
                // This GUID belongs to the game's own quest, so making the objective fails until it is gone.
                new LootDelivery { DropGuid = canal, QuestGuid = GameWorld.GameQuestGuid.ToString(), DealerName = "Molly Presley", Location = "Canal Bridge Arch" },
                new LootDelivery { DropGuid = chapel, QuestGuid = saved, DealerName = "Brad Crosby", Location = "Chapel Bins" },
            },
        };
        using var session = new Session(state);
        // Each delivery's drop is given a gold bar before the first frame.
        foreach (var id in new[] { laundromat, canal, chapel })
            DeadDrop.DeadDrops.Single(d => d.GUID.ToString() == id).Storage.SetStoredInstance(null, 0, Registry.GetItem("goldbar").GetDefaultInstance());
        // Copy makes a game quest at a drop with a fresh GUID, then gives it the title the mod's
        // objectives are checked by below, along with a matching description.
        DeaddropQuest Copy(string drop, string description)
        {
            var quest = QuestManager.Instance.CreateDeaddropCollectionQuest(drop, System.Guid.NewGuid().ToString());
            (quest.title, quest.Description) = ("Collect your cut", description);
            return quest;
        }
        // ours carries the GUID saved for the Laundromat delivery, stray is a second copy at the
        // same drop, and native sits at Chapel Bins under a GUID other than the saved one.
        var ours = QuestManager.Instance.CreateDeaddropCollectionQuest(laundromat, own);
        var stray = Copy(laundromat, "Benji Coleman left a drop at Laundromat Back Door.");
        var native = Copy(chapel, "Brad Crosby left a drop at Chapel Bins.");
        session.Frame();

        // After one frame the stray copy is cancelled and removed from the active quests, while
        // ours stays active.
        Assert.Equal((EQuestState.Cancelled, EQuestState.Active), (stray.State, ours.State));
        Assert.DoesNotContain(stray, Quest.ActiveQuests);
        Assert.Contains("objective at Canal Bridge Arch will retry in 5 seconds.", session.Log);
        // Destroy makes the game's quest compare equal to null, and CreateDeaddropCollectionQuest
        // skips null entries when it checks GUIDs, so the Canal objective's GUID becomes free.
        UnityEngine.Object.Destroy(Quest.Quests.Single(q => q.GUID == GameWorld.GameQuestGuid));
        session.Frame();
        Assert.DoesNotContain(DeaddropQuest.DeaddropQuests, q => q.Drop.GUID.ToString() == canal && q.Title == "Collect your cut");
        // One frame after that is not enough; the retry has to wait for its delay, so the Canal
        // objective only appears after these frames.
        for (var second = 0; second < 5; second++) session.Frame();
        Assert.Contains(DeaddropQuest.DeaddropQuests, q => q.Drop.GUID.ToString() == canal && q.Title == "Collect your cut");

        SaveManager.Instance.Save();
        // The Chapel delivery adopts native's GUID, keeps its old saved GUID in PreviousQuestGuids
        // and leaves native active.
        var adopted = session.Saved.LootDeliveries.Single(d => d.DropGuid == chapel);
        Assert.Equal(native.GUID.ToString(), adopted.QuestGuid);
        Assert.Contains(saved, adopted.PreviousQuestGuids);
        Assert.Equal(EQuestState.Active, native.State);
    }
}
