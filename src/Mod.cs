/*
 * A MelonLoader mod that, on the host of a loaded save, decides at scheduled game times whether a
 * recruited dealer retaliates, and then puts cash, product or a valuable into a nearby empty dead
 * drop and messages the player through that dealer's conversation. OnUpdate polls once per real
 * second. It starts a session for each save folder, loading or creating a JSON state file under
 * ModData, and hooks the game's save-complete event so the state is written after each successful
 * save. A planned reward sits in state.Pending until DeliverPending finds both the dealer and a
 * usable drop. Any unexpected exception calls Stop, which disables the mod for the rest of the
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2Cpp;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.Events;

[assembly: MelonInfo(typeof(DealersRetaliate.Mod), "Dealers Retaliate", "1.0.0", "Dealers Retaliate authors")]

namespace DealersRetaliate
{
    public sealed partial class Mod : MelonMod
    {
        /// <summary>
        /// Replaced in OnInitializeMelon by the build-policy version of a fresh Settings before it
        /// is validated.
        /// </summary>
        private Settings settings = new();
        /// <summary>
        /// Null means no active session; StartSession fills it and ResetSession clears it, and
        /// OnUpdate starts a session whenever it is null.
        /// </summary>
        private SaveState state;
        /// <summary>
        /// Folder of the save the state belongs to, compared case-insensitively against the loaded
        /// path each poll.
        /// </summary>
        private string saveFolder = "";
        /// <summary>
        /// Set only by Stop and never cleared, so after a failure OnUpdate stays idle until the
        /// game restarts.
        /// </summary>
        private bool disabled;
        /// <summary>
        /// Real-time moment before which OnUpdate does nothing, giving one poll per second.
        /// </summary>
        private float nextPoll;
        /// <summary>
        /// Absolute game minute (day * 1440 + minute) of the last delivery attempt, so a pending
        /// reward is retried at most once per in-game minute; -1 means no attempt yet.
        /// </summary>
        private int lastDeliveryMinute = -1;
        /// <summary>
        /// The manager and delegate are kept together so ResetSession can remove exactly the
        /// listener that StartSession added.
        /// </summary>
        private SaveManager hookedSaveManager;
        private UnityAction saveCompleteAction;
        private readonly LootCompassMarkers lootMarkers = new();
        /// <summary>
        /// Once true, compass markers stay off until ResetSession clears it at the next session.
        /// </summary>
        private bool markersFailed;
        private readonly LootObjectives lootObjectives = new();
        /// <summary>
        /// Real-time moment before which a failed objective sync is not retried.
        /// </summary>
        private float nextObjectiveRetry;
        /// <summary>
        /// Message of the last objective failure, used so an identical repeated error is logged
        /// only once.
        /// </summary>
        private string lastObjectiveError = "";
        /// <summary>
        /// Day already covered by ReportDailySchedule; -1 forces a report on the first poll of a
        /// session.
        /// </summary>
        private int diagnosticDay = -1;
        /// <summary>
        /// Keys of schedule notices already logged for the current day; cleared when the day
        /// changes.
        /// </summary>
        private readonly HashSet<string> scheduleNotices = new();
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// A settings failure calls Stop and skips the HUD guard, while a guard failure only logs a
        /// warning and leaves the mod running.
        /// </summary>
        public override void OnInitializeMelon()
        {
            try
            {
                settings = new Settings();
                settings = settings.ApplyBuildPolicy();
                settings.Validate();
                LoggerInstance.Msg("v1.0.0 loaded. Autonomous retaliation; host authority; no S1API dependency.");
                LoggerInstance.Msg("Balanced edition: fixed balance, hostile cartel and daily schedule. No editable config or testing shortcuts; legacy test configs are ignored.");
                LoggerInstance.Msg("Collection objectives: scoped row reuse guard, native HUD rebuild, and saved identity recovery enabled.");
                LoggerInstance.Msg("Dealer identity: individual message decks, turf-weighted products, four base weed strains, and variable quality enabled.");
                if (settings.DevMode) LoggerInstance.Warning("DEV MODE: F8 triggers an event; Shift+F8 guarantees success. These create real loot and messages.");
                if (settings.EnableTestCleanup) LoggerInstance.Msg("TEST CLEANUP: Shift+F9 discards contents of tracked DR drops and completes their collection objectives. No rewards are granted.");
                if (settings.AutomaticEventIntervalMinutes > 0) LoggerInstance.Msg($"Automatic event interval: {settings.AutomaticEventIntervalMinutes} in-game minutes. Daily chance is applied per interval; daily time window and day cooldown are replaced.");
            }
            catch (Exception error)
            {
                Stop("Configuration could not be loaded", error);
            }

            // Stop has already marked the mod disabled, so no Harmony patch is installed for a mod
            // that will never run.
            if (disabled) return;
            try
            {
                ObjectiveHudGuard.Install(HarmonyInstance);
                LoggerInstance.Msg("Native collection entry-row reuse guard installed.");
            }
            catch (Exception error)
            {
                LoggerInstance.Warning("Could not install the collection entry-row reuse guard. " + error);
            }
        }

        public override void OnUpdate()
        {
            if (disabled || !settings.Enabled) return;

            try
            {
                var testRequested = false;
                // Throttles all work to once per second of real time.
                if (!testRequested && Time.realtimeSinceStartup < nextPoll) return;
                nextPoll = Time.realtimeSinceStartup + 1.0f;
                // While no save is loaded or a load is in progress, the session is dropped so the
                // next loaded save starts from its own state file.
                if (!LoadManager.InstanceExists || !LoadManager.Instance.IsGameLoaded || LoadManager.Instance.IsLoading)
                {
                    ResetSession();
                    if (testRequested) LoggerInstance.Msg("TEST: Load a save before using test controls.");
                    return;
                }
                // Only the server instance plans or delivers rewards, so clients never touch the
                // state file.
                if (!InstanceFinder.IsServer || !TimeManager.InstanceExists || !SaveManager.InstanceExists)
                {
                    if (testRequested) LoggerInstance.Msg("TEST: Only the loaded server/host can use test controls.");
                    return;
                }
                var path = LoadManager.Instance.LoadedGameFolderPath;
                if (string.IsNullOrWhiteSpace(path)) return;
                // A changed folder means a different save was loaded, so its state is read fresh.
                if (state is null || !string.Equals(path, saveFolder, StringComparison.OrdinalIgnoreCase)) StartSession(path);
                UpdateLootMarkers();
                // Objectives are not refreshed during a save, although markers still are.
                if (!SaveManager.Instance.IsSaving) UpdateLootObjectives();
                // No roll or delivery happens while saving or after a save error, keeping the
                // state file in step with the game save.
                if (SaveManager.Instance.IsSaving || SaveManager.SaveError || state is null)
                {
                    if (testRequested) LoggerInstance.Msg("TEST: Cannot use test controls while saving or while a save error is active.");
                    return;
                }
                // Tracked drops are repaired on every poll, before any scheduling decision.
                LootProducts.RepairTrackedDrops(state);

                var day = TimeManager.Instance.ElapsedDays;
                var time = TimeManager.Instance.CurrentTime;
                // CurrentTime is an HHMM number; for example 1430 becomes 14 * 60 + 30 = 870
                // minutes after midnight.
                var minute = ((time / 100) * 60) + (time % 100);
                ReportDailySchedule(day, minute);

                // With the hostile-cartel rule on, a missing cartel or any status other than
                // Hostile blocks both rolling and delivery of a pending reward.
                if (settings.RequireHostileCartel && (!Cartel.InstanceExists || Cartel.Instance.Status != ECartelStatus.Hostile))
                {
                    ScheduleNotice(day, "cartel", "Blocked: cartel is not hostile.");
                    return;
                }

                // A pending reward blocks new rolls. Its delivery is retried once per absolute
                // game minute; for example, day 3 at 14:30 gives 3 * 1440 + 870 = 5190.
                if (state.Pending is not null)
                {
                    ScheduleNotice(day, "pending", "An existing reward is pending delivery; new event rolls wait for it.");
                    var absolute = (day * 1440) + minute;
                    if (lastDeliveryMinute != absolute)
                    {
                        lastDeliveryMinute = absolute;
                        DeliverPending();
                    }
                    return;
                }

                if (!EventRules.Due(state, day, minute)) return;
                // With no eligible dealer the method returns before EventRules.Attempt runs.
                var dealers = EligibleDealers();
                if (dealers.Count == 0)
                {
                    ScheduleNotice(day, "dealers", "Roll deferred: no conscious recruited dealer with a conversation is available.");
                    return;
                }
                // Read before Attempt so the log can say whether the safeguard, rather than the
                // chance roll, produced this attempt.
                var safeguard = EventRules.DrySpellDue(state, settings);
                if (!EventRules.Attempt(state, settings, day))
                {
                    LoggerInstance.Msg($"SCHEDULE: Day {day} daily event roll FAILED (chance {settings.DailyChance:P0}). No event selected today. Dry-spell misses {state.ConsecutiveDailyMisses}/{EventRules.DrySpellMissLimit}{(EventRules.DrySpellDue(state, settings) ? "; next eligible day's attempt is guaranteed." : ".")}");
                    return;
                }
                // The dealer index comes from the save seed and the day, applied to an ID-sorted
                // list, so the same save and day pick the same dealer.
                var selected = dealers[EventRules.Pick(state.Seed, day, "dealer", dealers.Count)];
                LoggerInstance.Msg($"SCHEDULE: Day {day}{(safeguard ? " DRY-SPELL SAFEGUARD selected an attempt. " : " daily event roll PASSED. ")}Selected {selected.FullName}. Dry-spell misses reset to 0.");
                // The reward is stored before delivery; if no drop is usable it stays pending and
                // is retried on a later game minute.
                state.Pending = PlanReward(selected, day);
                // Records this minute so the pending branch on the next poll within the same game
                // minute does not try a second delivery.
                lastDeliveryMinute = day * 1440 + minute;
                DeliverPending();
            }
            catch (Exception error)
            {
                Stop("Retaliation stopped to prevent repeated or partial rewards", error);
            }
        }

        /// <summary>
        /// Formats minutes after midnight as HH:MM; for example 870 gives "14:30".
        /// </summary>
        private static string ClockText(int minutes) => $"{minutes / 60:00}:{minutes % 60:00}";
        /// <summary>
        /// Runs its logging at most once per day and clears that day's notice keys; in interval
        /// mode only the reset happens.
        /// </summary>
        private void ReportDailySchedule(int day, int minutes)
        {
            if (diagnosticDay == day) return;
            diagnosticDay = day;
            scheduleNotices.Clear();
            if (settings.AutomaticEventIntervalMinutes > 0) return;
            LoggerInstance.Msg($"SCHEDULE: Current day {day} at {ClockText(minutes)}. Daily roll time {ClockText(EventRules.ScheduledMinute(state.Seed, day))}; base event chance {settings.DailyChance:P0}; next eligible day {state.NextEligibleDay}; dry-spell misses {state.ConsecutiveDailyMisses}/{EventRules.DrySpellMissLimit}{(EventRules.DrySpellDue(state, settings) ? " (next eligible attempt guaranteed)." : ".")}");
            // LastAttemptDay is checked first, so an already-rolled day reports as checked rather
            // than as being in cooldown.
            if (state.Pending is null && day <= state.LastAttemptDay) LoggerInstance.Msg($"SCHEDULE: Day {day} was already checked. No reroll on reload.");
            else if (state.Pending is null && day < state.NextEligibleDay)
                LoggerInstance.Msg($"SCHEDULE: Day {day} is in cooldown/grace period. No roll before day {state.NextEligibleDay}.");
        }
        /// <summary>
        /// HashSet.Add returns false for a key already present, so each notice key is logged at
        /// most once per day.
        /// </summary>
        private void ScheduleNotice(int day, string key, string message)
        {
            if (scheduleNotices.Add(key)) LoggerInstance.Msg($"SCHEDULE: Day {day}. {message}");
        }

        /// <summary>
        /// Every scene load ends the session; OnUpdate starts a new one once a save is loaded
        /// again.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            try { ResetSession(); }
            catch (Exception error) { Stop("Could not reset the previous session", error); }
        }

        /// <summary>
        /// Lists non-null dealers that are recruited, conscious and have a message conversation.
        /// Ordinal ID order keeps Pick indexes stable whatever order AllPlayerDealers returns.
        /// </summary>
        private List<Dealer> EligibleDealers()
        {
            var result = new List<Dealer>();
            foreach (var dealer in Dealer.AllPlayerDealers)
                if (dealer != null && dealer.IsRecruited && dealer.IsConscious && dealer.MSGConversation is not null) result.Add(dealer);
            return result.OrderBy(static d => d.ID, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Every random choice comes from EventRules.Roll or Pick keyed by seed, day and a label,
        /// so a plan can be reproduced from the same inputs. Success is decided first, and a failed
        /// reward gets only a message variant.
        /// </summary>
        private PendingReward PlanReward(Dealer dealer, int day, string seedOverride = null, bool forceSuccess = false)
        {
            var seed = seedOverride ?? state.Seed;
            var reward = new PendingReward
            {
                DealerId = dealer.ID,
                Success = forceSuccess || EventRules.Roll(seed, day, "success") < settings.SuccessChance
            };
            reward.MessageVariant = DealerTexts.ChooseVariant(state, dealer.ID, reward.Success, seed, day);
            if (!reward.Success) return reward;

            var kind = EventRules.Roll(seed, day, "kind");
            var brick = EventRules.Roll(seed, day, "brick") < settings.BrickChance;
            // The kind roll splits the outcomes: below 0.45 gives cash only, 0.45 up to 0.85 gives
            // product only, and 0.85 or above gives both. A successful brick roll adds a product
            // attempt even when kind is below 0.45.
            if (kind < 0.45 || kind >= 0.85)
                reward.Cash = settings.MinCash + EventRules.Pick(seed, day, "cash", settings.MaxCash - settings.MinCash + 1);
            if ((kind >= 0.45 || brick) && ProductManager.InstanceExists)
            {
                // Weed is always offered when its strains resolve; the other families are offered
                // only after the game has marked them discovered.
                var weed = new List<ProductDefinition>();
                foreach (var strain in DealerProfiles.Strains) LootProducts.Add(weed, strain);
                var categories = new Dictionary<string, List<ProductDefinition>>();
                if (weed.Count > 0) categories.Add("weed", weed);
                foreach (var prefix in new[] { "shroom", "meth", "cocaine" })
                {
                    var discovered = prefix == "shroom" ? ProductManager.ShroomsDiscovered : prefix == "meth" ? ProductManager.MethDiscovered : ProductManager.CocaineDiscovered;
                    if (!discovered) continue;
                    var family = new List<ProductDefinition>();
                    LootProducts.Add(family, prefix);
                    if (family.Count > 0) categories.Add(prefix, family);
                }
                if (categories.Count > 0)
                {
                    // The category is a dealer-weighted choice among the families that actually
                    // produced definitions.
                    var category = DealerProfiles.PickCategory(dealer.ID, categories.Keys.ToArray(), EventRules.Roll(seed, day, "product"));
                    var products = categories[category];
                    var product = products[EventRules.Pick(seed, day, "strain", products.Count)];
                    // Quality is an index into the dealer's weight list for that category.
                    var quality = DealerProfiles.WeightedIndex(DealerProfiles.QualityWeights(dealer.ID, category), EventRules.Roll(seed, day, "quality"));
                    // A brick is valued at no less than 20 times the base price. MaxPackages fits
                    // that value into BrickValueBudget, capped at 2 and at the stack limit, and
                    // BrickCount may still return 0.
                    if (brick)
                    {
                        var instance = LootProducts.Create(product.ID, 1, quality, "brick");
                        if (instance is not null)
                        {
                            var packages = LootPackagingRules.MaxPackages(Math.Max(product.BasePrice * 20.0, instance.GetMonetaryValue()), settings.BrickValueBudget, 2, product.StackLimit);
                            var count = LootPackagingRules.BrickCount(packages, EventRules.Roll(seed, day, "brickcount"), settings.TwoBrickChance);
                            if (count > 0)
                            {
                                reward.ProductId = product.ID; reward.ProductQuality = quality; reward.ProductUnits = count; reward.PackagingId = "brick";
                            }
                        }
                    }
                    // Falls back to baggies when no brick was rolled or the brick plan produced no
                    // units.
                    if (reward.ProductUnits == 0)
                    {
                        var instance = LootProducts.Create(product.ID, 1, quality, "baggie");
                        if (instance is not null)
                        {
                            // Each baggie is valued at the higher of the base price and the
                            // instance's own value when fitting ProductValueBudget.
                            var packages = LootPackagingRules.MaxPackages(Math.Max(product.BasePrice, instance.GetMonetaryValue()), settings.ProductValueBudget, settings.MaxProductUnits, product.StackLimit);
                            if (packages > 0) { reward.ProductId = product.ID; reward.ProductQuality = quality; reward.ProductUnits = LootPackagingRules.BaggieCount(packages, settings.MinProductUnits, EventRules.Roll(seed, day, "units")); reward.PackagingId = "baggie"; }
                        }
                    }
                }
            }
            // A brick haul returns here, so it never carries a gold bar or jewellery.
            if (LootPackagingRules.IsBrickHaul(reward))
            {
                LootPackagingRules.EnforceExclusiveBricks(reward);
                return reward;
            }
            // Jewellery is rolled only when the gold roll misses. A valuable that is not found in
            // the registry leaves the empty id, meaning no valuable.
            if (EventRules.Roll(seed, day, "gold") < settings.GoldBarChance) reward.ValuableId = FindValuable("goldbar")?.ID ?? "";
            else if (EventRules.Roll(seed, day, "jewellery") < settings.JewelleryChance)
            {
                var options = new[] { "silverwatch", "goldwatch", "silverchain", "goldchain" };
                reward.ValuableId = FindValuable(options[EventRules.Pick(seed, day, "jewellerytype", options.Length)])?.ID ?? "";
            }
            // Guarantees that a successful reward is never empty by falling back to the minimum
            // cash amount.
            if (reward.Cash == 0 && reward.ProductUnits == 0 && reward.ValuableId == "")
                reward.Cash = settings.MinCash;
            return reward;
        }

        /// <summary>
        /// Returns the first registry item whose normalized ID or name matches, skipping product
        /// definitions; null when nothing matches.
        /// </summary>
        private ItemDefinition FindValuable(string normalized)
        {
            foreach (var item in Singleton<Registry>.Instance.GetAllItems())
            {
                if (item == null) continue;
                if (Normalize(item.ID) == normalized || Normalize(item.Name) == normalized)
                    if (item.TryCast<ProductDefinition>() == null) return item;
            }
            return null;
        }

        // Folds an id or display name to lower-case letters and digits, e.g. "Gold Bar" to "goldbar".
        private static string Normalize(string text) => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        /// <summary>
        /// The dealer must still be eligible and an empty, usable drop must exist. Until then the
        /// reward stays pending and OnUpdate retries once per game minute.
        /// </summary>
        private void DeliverPending()
        {
            var reward = state.Pending;
            var dealer = EligibleDealers().FirstOrDefault(candidate => candidate.ID == reward.DealerId);
            if (dealer == null) return; // Retry later without consuming the cooldown or dry-spell state.
            // A failed outcome is cleared and messaged immediately; it needs no drop.
            if (!reward.Success)
            {
                state.Pending = null;
                Send(dealer, DealerTexts.Failure(reward.DealerId, reward.MessageVariant));
                LoggerInstance.Msg($"Retaliation unsuccessful for {dealer.FullName}. No loot.");
                return;
            }
            // Applied again to the reward as stored in Pending, before any items are built.
            LootPackagingRules.EnforceExclusiveBricks(reward);

            var items = new List<ItemInstance>();
            var parts = new List<string>();
            if (reward.Cash > 0)
            {
                // A missing definition throws out to OnUpdate, which calls Stop, while Pending is
                // still set.
                var cashDefinition = FindValuable("cash") ?? throw new InvalidOperationException("Cash item definition missing.");
                var cash = new CashInstance(cashDefinition, 1);
                cash.SetBalance(reward.Cash, false);
                items.Add(cash);
                parts.Add($"${reward.Cash}");
            }
            if (reward.ProductUnits > 0)
            {
                var definition = LootProducts.Resolve(reward.ProductId) ?? throw new InvalidOperationException($"Initialized loot product definition missing: {reward.ProductId}");
                // Stores the resolved definition's ID so the rest of delivery uses the id that
                // actually resolved.
                reward.ProductId = definition.ID;
                var product = LootProducts.Create(definition.ID, reward.ProductUnits, reward.ProductQuality, reward.PackagingId) ?? throw new InvalidOperationException($"Loot product instance missing: {definition.ID}");
                items.Add(product);
                var packagingText = string.IsNullOrEmpty(reward.PackagingId) ? "loose" : reward.PackagingId;
                parts.Add($"{reward.ProductUnits} x {packagingText} of {product.Quality} {definition.Name} [{definition.ID}, {product.GetTotalAmount()} product units total]");
            }
            if (reward.ValuableId != "")
            {
                var valuable = Registry.GetItem(reward.ValuableId) ?? throw new InvalidOperationException($"Valuable definition missing: {reward.ValuableId}");
                items.Add(valuable.GetDefaultInstance(1));
                parts.Add($"a {valuable.Name} [{valuable.ID}]");
            }

            // A drop qualifies only when it is unopened, empty, in an unlocked region, not used by
            // any dead-drop quest, and has no filled or locked slot. It also needs enough slots,
            // and each of the first items.Count slots must hold its item's full quantity.
            var candidates = new List<DeadDrop>();
            foreach (var drop in DeadDrop.DeadDrops)
            {
                if (drop == null || drop.Storage == null || drop.Storage.IsOpened || drop.Storage.ItemCount != 0) continue;
                if (!Singleton<Map>.Instance.GetRegionData(drop.Region).IsUnlocked || drop.Storage.ItemSlots.Count < items.Count) continue;
                var questActive = false;
                foreach (var quest in DeaddropQuest.DeaddropQuests)
                    if (quest != null && quest.Drop != null && quest.Drop.GUID == drop.GUID)
                        questActive = true;
                if (questActive) continue;
                var usable = true;
                foreach (var slot in drop.Storage.ItemSlots)
                    if (slot.ItemInstance is not null || slot.IsLocked || slot.IsAddLocked) usable = false;
                for (var index = 0; index < items.Count; index++)
                {
                    var slot = drop.Storage.ItemSlots[index];
                    if (slot.ItemInstance is not null || slot.IsLocked || slot.IsAddLocked || slot.GetCapacityForItem(items[index], true) < items[index].Quantity) usable = false;
                }
                if (usable) candidates.Add(drop);
            }
            // The qualifying drop closest to the dealer is used.
            var selected = candidates.OrderBy(d => Vector3.Distance(d.transform.position, dealer.transform.position)).FirstOrDefault();
            // With no usable drop nothing has been committed, so the reward stays pending.
            if (selected == null) return;

            // Commit all ownership state before the storage mutation. If the host loses power after insertion but before saving,
            // a reload still exposes the existing drop and its completion-only objective; it cannot create a second random reward.
            state.Pending = null;
            // The cooldown counts from today, and Math.Max keeps any later eligible day already
            // set.
            state.NextEligibleDay = Math.Max(state.NextEligibleDay, TimeManager.Instance.ElapsedDays + settings.CooldownDays);
            // In interval mode the automatic schedule is pushed back from the current absolute
            // minute, computed the same way as in OnUpdate.
            if (settings.AutomaticEventIntervalMinutes > 0)
            {
                var clock = TimeManager.Instance.CurrentTime;
                var absolute = (TimeManager.Instance.ElapsedDays * 1440) + (clock / 100 * 60) + (clock % 100);
                AutomaticTiming.Delay(state.AutomaticSchedule, settings.AutomaticEventIntervalMinutes, absolute);
            }

            // Item i goes into slot i and is read back. A mismatch throws after Pending was
            // cleared, so the event is not paid again.
            for (var index = 0; index < items.Count; index++)
            {
                selected.Storage.SetStoredInstance(null, index, items[index]);
                var stored = selected.Storage.ItemSlots[index].ItemInstance;
                if (stored is null || stored.Definition.ID != items[index].Definition.ID || stored.Quantity != items[index].Quantity)
                    throw new InvalidOperationException("Dead-drop insertion was not confirmed. Event consumed to prevent a duplicate payout.");
                var actualProduct = items[index].TryCast<ProductItemInstance>();
                if (actualProduct is not null)
                {
                    var storedProduct = stored.TryCast<ProductItemInstance>();
                    if (storedProduct is null || storedProduct.Quality != actualProduct.Quality || storedProduct.PackagingID != actualProduct.PackagingID || storedProduct.GetTotalAmount() != actualProduct.GetTotalAmount())
                        throw new InvalidOperationException("Dead-drop product quality/packaging was not confirmed. Event consumed to prevent a duplicate payout.");
                }
            }
            // Storage and drop are notified only after every item has been confirmed.
            selected.Storage.ContentsChanged();
            selected.UpdateDeadDrop();
            var dropGuid = selected.GUID.ToString();
            // A drop GUID is listed only once even if the drop is reused.
            if (!state.LootDropGuids.Contains(dropGuid)) state.LootDropGuids.Add(dropGuid);
            var locationDescription = LootObjectives.DropName(selected);
            // Each delivery gets its own new quest GUID for its collection objective.
            state.LootDeliveries.Add(new LootDelivery
            {
                DropGuid = dropGuid, QuestGuid = Guid.NewGuid().ToString(), DealerId = dealer.ID,
                DealerName = dealer.FullName, Location = locationDescription
            });
            Send(dealer, DealerTexts.Success(reward.DealerId, reward.MessageVariant, locationDescription));
            // Markers and objectives are refreshed at once rather than on the next poll.
            UpdateLootMarkers();
            UpdateLootObjectives();
            LoggerInstance.Msg($"Retaliation delivered by {dealer.FirstName} to {selected.DeadDropName}: {string.Join(", ", parts)}");
        }

        private static void Send(Dealer dealer, string text)
        {
            // Posts the text into the dealer's conversation as a message from the other party.
            dealer.MSGConversation.SendMessage(new Message(text, Message.ESenderType.Other, true, -1), true, true);
        }

        /// <summary>
        /// Any previous session is reset first. An existing file must have version 1 and a seed, or
        /// a FormatException reaches OnUpdate and Stop; null lists from older files are replaced
        /// with empty ones. A new file gets a fresh seed and a first eligible day CooldownDays
        /// ahead, and is written at once.
        /// </summary>
        private void StartSession(string folder)
        {
            ResetSession();
            saveFolder = folder;
            var path = StatePath;
            if (File.Exists(path))
            {
                state = JsonSerializer.Deserialize<SaveState>(File.ReadAllText(path)) ?? throw new FormatException("Empty save state.");
                if (state.Version != 1 || string.IsNullOrWhiteSpace(state.Seed))
                    throw new FormatException("Unsupported save state.");
                state.LootDropGuids ??= new(); state.LootDeliveries ??= new(); state.AutomaticSchedule ??= new(); state.MessageHistory ??= new();
            }
            else
            {
                state = new SaveState { Seed = Guid.NewGuid().ToString("N"), NextEligibleDay = TimeManager.Instance.ElapsedDays + settings.CooldownDays };
                AtomicWrite(path, state);
            }
            // State is then written after every completed game save of this session.
            hookedSaveManager = SaveManager.Instance;
            saveCompleteAction = new Action(SaveCompleted);
            hookedSaveManager.onSaveComplete.AddListener(saveCompleteAction);
            LoggerInstance.Msg($"Save loaded. Next eligible day: {state.NextEligibleDay}.");
        }
        /// <summary>
        /// State lives beside the save in ModData/DealersRetaliate.json, so each save has its own
        /// seed and schedule.
        /// </summary>
        private string StatePath => Path.Combine(saveFolder, "ModData", "DealersRetaliate.json");
        /// <summary>
        /// Skipped when the game save failed, so the file follows only successful saves; a write
        /// error stops the mod.
        /// </summary>
        private void SaveCompleted()
        {
            if (state is null || SaveManager.SaveError) return;
            try { AtomicWrite(StatePath, state); }
            catch (Exception error) { Stop("Could not save retaliation state", error); }
        }
        /// <summary>
        /// Cleanup failures for markers and objectives are only logged, so the session is always
        /// cleared. The save listener is removed so an old manager cannot write this state later.
        /// </summary>
        private void ResetSession()
        {
            try { lootMarkers.Clear(); }
            catch (Exception error) { LoggerInstance.Warning("Could not clear a previous compass marker: " + error.Message); }
            markersFailed = false;
            try { lootObjectives.Clear(); }
            catch (Exception error) { LoggerInstance.Warning("Could not clear a previous objective icon: " + error.Message); }
            nextObjectiveRetry = 0f; lastObjectiveError = "";
            diagnosticDay = -1;
            scheduleNotices.Clear();
            if (hookedSaveManager != null && saveCompleteAction != null)
                hookedSaveManager.onSaveComplete.RemoveListener(saveCompleteAction);
            hookedSaveManager = null;
            saveCompleteAction = null;
            state = null;
            saveFolder = "";
            lastDeliveryMinute = -1;
        }
        /// <summary>
        /// The first marker failure turns markers off for the rest of the session.
        /// </summary>
        private void UpdateLootMarkers()
        {
            if (state is null || markersFailed) return;
            try { lootMarkers.Sync(state); }
            catch (Exception error)
            {
                // A marker call must never cancel secure delivery or player cleanup.
                markersFailed = true;
                LoggerInstance.Warning("Loot compass markers disabled for this session; delivery remains available. " + error);
            }
        }
        /// <summary>
        /// A failed objective sync is retried after 5 real seconds, and a warning is logged only
        /// when the error message changes.
        /// </summary>
        private void UpdateLootObjectives()
        {
            if (state is null || Time.realtimeSinceStartup < nextObjectiveRetry) return;
            try { lootObjectives.Sync(state); }
            catch (Exception error)
            {
                nextObjectiveRetry = Time.realtimeSinceStartup + 5f;
                if (lastObjectiveError != error.Message)
                    LoggerInstance.Warning("Could not refresh collection objectives; retrying in 5 seconds. Loot and compass remain available. " + error);
                lastObjectiveError = error.Message;
            }
        }
        /// <summary>
        /// Writes the full JSON to a .tmp file and then moves it over the target, so the existing
        /// file is replaced only after the new text is complete.
        /// </summary>
        private static void AtomicWrite<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonOptions));
            File.Move(temp, path, true);
        }
        /// <summary>
        /// Sets the disabled flag and logs the reason; OnUpdate does no further work after this.
        /// </summary>
        private void Stop(string reason, Exception error)
        {
            disabled = true;
            LoggerInstance.Error(reason + ". Restart after fixing the error. " + error);
        }
    }
}
