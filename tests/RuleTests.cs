/*
 * Unit tests that call the event, pick, packaging, product-id, text, settings and
 * objective-identity rules directly on plain state objects, with no game session. Seeds come from
 * Session.Seed with a predicate over EventRules.Roll, so pass and fail cases are fixed. Shared
 * default settings are used wherever a test does not change a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace DealersRetaliate.Tests;

/// <summary>The rules the jobs rest on, called directly.</summary>
public class RuleTests
{
    /// <summary>
    /// Shared read-only defaults. Tests that change a setting build their own Settings instead.
    /// </summary>
    private static readonly Settings Defaults = new();

    [Fact]
    public void Due_waits_for_the_seeded_minute_and_not_for_a_pending_reward_the_cooldown_or_a_checked_day()
    {
        var state = new SaveState { Seed = "s", NextEligibleDay = 3, LastAttemptDay = 2 };
        // The scheduled minute for day 3 always falls between 600 and 1319, so at − 1 is a real
        // earlier minute of the same day.
        var at = EventRules.ScheduledMinute("s", 3);
        Assert.InRange(at, 600, 1319);
        Assert.False(EventRules.Due(state, 3, at - 1));
        Assert.True(EventRules.Due(state, 3, at));
        // Day 2 is before NextEligibleDay 3, so nothing is due even at the last minute.
        Assert.False(EventRules.Due(state, 2, 1439));
        state.Pending = new PendingReward();
        Assert.False(EventRules.Due(state, 3, at));
        state.Pending = null;
        state.LastAttemptDay = 3;
        // A day already recorded in LastAttemptDay is never due a second time.
        Assert.False(EventRules.Due(state, 3, at));
    }

    [Fact]
    public void Attempt_spends_the_day_counts_misses_and_a_pass_sets_the_cooldown()
    {
        var fails = Session.Seed(s => EventRules.Roll(s, 5, "event") >= 0.4);
        var state = new SaveState { Seed = fails, ConsecutiveDailyMisses = 2 };
        // A failed roll records day 5 as spent and raises the misses from 2 to 3.
        Assert.False(EventRules.Attempt(state, Defaults, 5));
        Assert.Equal((5, 3), (state.LastAttemptDay, state.ConsecutiveDailyMisses));
        state.ConsecutiveDailyMisses = 0;
        // A second attempt on the same day changes nothing, so the misses reset to 0 stay at 0.
        Assert.False(EventRules.Attempt(state, Defaults, 5));
        Assert.Equal(0, state.ConsecutiveDailyMisses);

        var passes = Session.Seed(s => EventRules.Roll(s, 6, "event") < 0.4);
        state = new SaveState { Seed = passes, ConsecutiveDailyMisses = 3, NextEligibleDay = 6 };
        // Day 5 is before NextEligibleDay 6, so even a passing seed is not attempted and
        // LastAttemptDay stays at −1.
        Assert.False(EventRules.Attempt(state, Defaults, 5));
        Assert.Equal(-1, state.LastAttemptDay);
        Assert.True(EventRules.Attempt(state, Defaults, 6));
        // A pass on day 6 sets the next eligible day to 8 (cooldown 2), clears the misses and
        // counts one event.
        Assert.Equal((6, 8, 0, 1), (state.LastAttemptDay, state.NextEligibleDay, state.ConsecutiveDailyMisses, state.EventCount));
    }

    [Fact]
    public void Four_misses_force_the_next_attempt_but_a_chance_of_zero_counts_and_forces_nothing()
    {
        var fails = Session.Seed(s => EventRules.Roll(s, 1, "event") >= 0.4);
        var state = new SaveState { Seed = fails, ConsecutiveDailyMisses = 4 };
        // Four misses make a dry spell due, so the next attempt passes even though its roll fails.
        Assert.True(EventRules.DrySpellDue(state, Defaults));
        Assert.True(EventRules.Attempt(state, Defaults, 1));
        Assert.Equal(0, state.ConsecutiveDailyMisses);

        var off = new Settings { DailyChance = 0 };
        state = new SaveState { Seed = fails, ConsecutiveDailyMisses = 4 };
        // With DailyChance 0, nothing is forced and the miss count is left at 4.
        Assert.False(EventRules.Attempt(state, off, 1));
        Assert.Equal(4, state.ConsecutiveDailyMisses);
        state.ConsecutiveDailyMisses = 0;
        Assert.False(EventRules.Attempt(state, off, 2));
        Assert.Equal(0, state.ConsecutiveDailyMisses);
    }

    [Fact]
    public void Weighted_picks_skip_zero_weights_reject_bad_input_and_map_back_into_the_available_list()
    {
        for (var roll = 0.0; roll < 1; roll += 0.001)
            Assert.Contains(DealerProfiles.WeightedIndex(new[] { 0, 5, 0, 5 }, roll), new[] { 1, 3 });
        // Empty or negative weights, an all-zero total, and a roll that is NaN or outside [0, 1)
        // are all rejected.
        foreach (var (weights, roll) in new[] { (new int[0], 0.5), (new[] { 1, -1 }, 0.5), (new[] { 0, 0 }, 0.5),
                     (new[] { 1 }, double.NaN), (new[] { 1 }, 1.0), (new[] { 1 }, -0.1) })
            Assert.Throws<ArgumentOutOfRangeException>(() => DealerProfiles.WeightedIndex(weights, roll));
        // leo_rivers weighs cocaine 55 and weed 10, in the order of the available list.
        Assert.Equal("cocaine", DealerProfiles.PickCategory("leo_rivers", new[] { "cocaine", "weed" }, 0.84));
        // A roll of 0.85 × 65 = 55.25 passes cocaine's 55, so the pick goes to weed.
        Assert.Equal("weed", DealerProfiles.PickCategory("leo_rivers", new[] { "cocaine", "weed" }, 0.85));
        Assert.Equal("meth", DealerProfiles.PickCategory("someone_else", new[] { "shroom", "meth" }, 0.5));
    }

    [Fact]
    public void Packaging_is_capped_by_budget_maximum_and_stack_and_bricks_stand_alone()
    {
        // floor(100 / 30) = 3 packages fit the budget, under the maximum of 5 and the stack of 10.
        Assert.Equal(3, LootPackagingRules.MaxPackages(30, 100, 5, 10));
        // The budget allows 1000 and the maximum 12, but the stack of 4 caps the result.
        Assert.Equal(4, LootPackagingRules.MaxPackages(1, 1000, 12, 4));
        // 6000 / 760 allows 7, but the maximum of 2 wins.
        Assert.Equal(2, LootPackagingRules.MaxPackages(760, 6000, 2, 20));
        // A NaN value or a zero budget gives no packages at all.
        Assert.Equal(0, LootPackagingRules.MaxPackages(double.NaN, 100, 5, 10));
        Assert.Equal(0, LootPackagingRules.MaxPackages(30, 0, 5, 10));
        Assert.Equal(0, LootPackagingRules.BrickCount(0, 0, 0.1));
        Assert.Equal(1, LootPackagingRules.BrickCount(1, 0, 0.1));
        // Rolls below 0.1 give the full count of 2, and a roll at 0.1 gives 1.
        Assert.Equal(2, LootPackagingRules.BrickCount(2, 0.09, 0.1));
        Assert.Equal(1, LootPackagingRules.BrickCount(2, 0.1, 0.1));
        // The roll spreads over 5 to 12. When the upper bound is under 5, the upper bound is
        // returned.
        Assert.Equal(5, LootPackagingRules.BaggieCount(12, 5, 0));
        Assert.Equal(12, LootPackagingRules.BaggieCount(12, 5, 0.999));
        Assert.Equal(3, LootPackagingRules.BaggieCount(3, 5, 0));
        Assert.Equal(0, LootPackagingRules.BaggieCount(0, 5, 0.5));
        // Capacity accepts only known packaging ids, and "jar" is not one.
        Assert.Throws<ArgumentOutOfRangeException>(() => LootPackagingRules.Capacity("jar"));

        var brick = new PendingReward { PackagingId = "brick", ProductUnits = 1, Cash = 900, ValuableId = "goldbar" };
        LootPackagingRules.EnforceExclusiveBricks(brick);
        // A brick reward is stripped of its cash and valuable, while a baggie reward keeps both.
        Assert.Equal((0, ""), (brick.Cash, brick.ValuableId));
        var baggies = new PendingReward { PackagingId = "baggie", ProductUnits = 5, Cash = 900, ValuableId = "goldbar" };
        LootPackagingRules.EnforceExclusiveBricks(baggies);
        Assert.Equal((900, "goldbar"), (baggies.Cash, baggies.ValuableId));
    }

    [Fact]
    public void Product_ids_fold_aliases_and_casing_to_the_base_products()
    {
        // Lookup ignores casing, and both the weed alias and the strain name fold to "ogkush".
        Assert.Equal("ogkush", LootProductIds.Canonical("DefaultWeed"));
        Assert.Equal("ogkush", LootProductIds.Canonical("OGKush"));
        Assert.Equal("meth", LootProductIds.Canonical("defaultmeth"));
        // Base product checks also ignore case and accept the "default" aliases, but not valuables
        // such as goldbar.
        Assert.True(LootProductIds.IsBaseProduct("COCAINE"));
        Assert.True(LootProductIds.IsBaseProduct("defaultshroom"));
        Assert.False(LootProductIds.IsBaseProduct("goldbar"));
    }

    [Fact]
    public void A_voice_pool_does_not_repeat_until_used_up_and_its_last_text_is_not_first_after_a_reset()
    {
        var state = new SaveState();
        var count = DealerTexts.Count("benji_coleman", true);
        // One pick per day, over as many days as there are texts, uses every variant exactly once.
        var picks = Enumerable.Range(0, count).Select(day => DealerTexts.ChooseVariant(state, "benji_coleman", true, "s", day)).ToList();
        Assert.Equal(Enumerable.Range(0, count), picks.Order());
        var next = DealerTexts.ChooseVariant(state, "benji_coleman", true, "s", count);
        // Once the pool is used up, the history restarts with the last variant, so the next pick
        // cannot repeat it.
        Assert.NotEqual(picks[^1], next);
        Assert.Equal(new List<int> { picks[^1], next }, state.MessageHistory["benji_coleman:success"]);

        // Indices outside the pool no longer count as used.
        state.MessageHistory["benji_coleman:failure"] = new List<int> { 99, -1, 0, 1, 2, 3, 4, 5, 6 };
        // 99 and −1 fall outside the pool and 0 to 6 are taken, so 7 is the only free variant
        // left.
        Assert.Equal(7, DealerTexts.ChooseVariant(state, "benji_coleman", false, "s", 0));
    }

    [Fact]
    public void The_six_profiled_dealers_have_their_own_voice_and_anyone_else_the_generic_one()
    {
        foreach (var id in DealerProfiles.Dealers)
        {
            // Each profiled dealer's text must differ from the generic text produced for an empty
            // id.
            Assert.NotEqual(DealerTexts.Success("", 0, "X"), DealerTexts.Success(id, 0, "X"));
            Assert.NotEqual(DealerTexts.Failure("", 0), DealerTexts.Failure(id, 0));
        }
        // dex_moreno gets the generic text, and so does "Benji_Coleman", because the id lookup is
        // case-sensitive.
        Assert.Equal(DealerTexts.Success(1, "X"), DealerTexts.Success("dex_moreno", 1, "X"));
        Assert.Equal(DealerTexts.Failure(1), DealerTexts.Failure("Benji_Coleman", 1));
        // The success text ends with a blank line and then "Your cut is at" followed by the
        // location.
        Assert.EndsWith("\n\nYour cut is at the car park.", DealerTexts.Success("leo_rivers", 0, "the car park"));
    }

    [Fact]
    public void Settings_defaults_pass_and_a_bad_value_throws()
    {
        // Defaults must pass Validate after the build policy is applied. Each bad value throws
        // FormatException.
        new Settings().ApplyBuildPolicy().Validate();
        foreach (var bad in new[] {
                     new Settings { DailyChance = double.NaN }, new Settings { SuccessChance = 1.5 },
                     new Settings { CooldownDays = 31 }, new Settings { MaxCash = 100 },
                     new Settings { MaxProductUnits = 21 }, new Settings { ProductValueBudget = 0 } })
            Assert.Throws<FormatException>(bad.Validate);
    }

    [Fact]
    public void Adopting_a_native_guid_keeps_the_old_ones_and_ownership_falls_back_to_the_text()
    {
        var old = Guid.NewGuid().ToString();
        var native = Guid.NewGuid().ToString();
        var delivery = new LootDelivery { QuestGuid = old, DealerName = "Benji Coleman", Location = "Chapel Bins" };
        // Adopting the same GUID again in upper case is a no-op, so the old GUID is kept only
        // once.
        ObjectiveIdentity.AdoptNativeGuid(delivery, native);
        ObjectiveIdentity.AdoptNativeGuid(delivery, native.ToUpperInvariant());
        Assert.Equal(native, delivery.QuestGuid);
        Assert.Equal(new List<string> { old }, delivery.PreviousQuestGuids);
        // A malformed GUID throws and leaves the current GUID unchanged.
        Assert.Throws<FormatException>(() => ObjectiveIdentity.AdoptNativeGuid(delivery, "not a guid"));
        Assert.Equal(native, delivery.QuestGuid);

        // Ownership matches a previous GUID regardless of case. With an empty GUID it falls back
        // to the title and description.
        Assert.True(ObjectiveIdentity.Owns(delivery, old.ToUpperInvariant(), "", ""));
        Assert.True(ObjectiveIdentity.Owns(delivery, "", "Collect your cut", "Benji Coleman left a drop at Chapel Bins."));
        // An unknown GUID whose text names a different dealer is not owned.
        Assert.False(ObjectiveIdentity.Owns(delivery, Guid.NewGuid().ToString(), "Collect your cut", "Someone left a drop at Chapel Bins."));
    }

    [Fact]
    public void The_resolver_evicts_a_stale_entry_creates_only_when_lookup_fails_and_caches_nothing_on_failure()
    {
        var resolver = new ObjectiveResolver<string>();
        var live = new HashSet<string> { "a" };
        var lookups = 0;
        // Counts lookups and returns any live object.
        string Lookup(string _) { lookups++; return live.FirstOrDefault(); }
        // The first call looks up "a" and caches it. The factory throws if it is ever called,
        // which proves it is not.
        Assert.Equal("a", resolver.Resolve("g", live.Contains, Lookup, () => throw new InvalidOperationException()));
        Assert.Equal("a", resolver.Resolve("g", live.Contains, Lookup, () => null));
        // The second call uses the cached live entry without another lookup.
        Assert.Equal(1, lookups);

        live.Clear();
        Assert.Null(resolver.Resolve("g", live.Contains, Lookup, () => null));
        // The stale entry is evicted. A lookup, a factory that returns null and a second lookup
        // add 2, and nothing is cached.
        Assert.Equal(3, lookups);
        // A factory that registers without returning is found by the second lookup.
        Assert.Equal("b", resolver.Resolve("g", live.Contains, Lookup, () => { live.Add("b"); return null; }));
        // This call has no cache entry: the first lookup finds nothing, the factory runs, and the
        // second lookup finds "b", bringing the count to 5.
        Assert.Equal(5, lookups);
    }
}
