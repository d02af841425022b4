using System;
using System.Globalization;

namespace DealersRetaliate;

public static class EventRules
{
    // After this many consecutive missed rolls the next allowed attempt is
    // forced. Misses are not counted at DailyChance = 0, which keeps that
    // setting an explicit disable.
    public const int DrySpellMissLimit = 4;

    public static bool DrySpellDue(SaveState state, Settings settings) =>
        settings.DailyChance > 0 && state.ConsecutiveDailyMisses >= DrySpellMissLimit;

    public static uint Hash(string text)
    {
        unchecked
        {
            // These are the 32-bit FNV-1a offset basis and prime. Each UTF-16 char is XORed in
            // whole, and unchecked lets the multiplication wrap on overflow.
            uint hash = 2166136261;
            foreach (var c in text)
            {
                hash ^= c;
                hash *= 16777619;
            }

            return hash;
        }
    }

    /// <summary>
    /// Divides by 2^32, so the result lies in [0, 1) and never reaches 1. This keeps Pick below
    /// count.
    /// </summary>
    public static double Roll(string seed, int day, string stream) =>
        Hash($"{seed}:{day.ToString(CultureInfo.InvariantCulture)}:{stream}") / 4294967296.0;

    public static int Pick(string seed, int day, string stream, int count)
    {
        if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
        // The result lies between 0 and count - 1. For example, a roll of 0.75 with 4 options
        // gives 3.
        return (int)(Roll(seed, day, stream) * count);
    }

    /// <summary>
    /// The event time falls between minute 600 and minute 1319 of the day, fixed per seed and day.
    /// For example, a pick of 0 gives 600, which is 10:00.
    /// </summary>
    public static int ScheduledMinute(string seed, int day) => 600 + Pick(seed, day, "time", 720);

    public static bool Due(SaveState state, int day, int minutes) =>
        state.Pending is null && day >= state.NextEligibleDay && day > state.LastAttemptDay &&
        minutes >= ScheduledMinute(state.Seed, day);

    // Assigning the daily outcome also assigns the cooldown and counter. Loading or delivering a pending
    // reward is intentionally independent and therefore cannot consume another event attempt.
    public static bool Attempt(SaveState state, Settings settings, int day)
    {
        // The same guard as Due, except for the time check. A pending reward, the cooldown or an
        // attempt already made today each block a new roll.
        if (state.Pending is not null || day < state.NextEligibleDay || day <= state.LastAttemptDay) return false;
        // The day is marked as used before rolling, so a failed roll cannot be retried later on
        // the same day.
        state.LastAttemptDay = day;
        var naturalDue = DrySpellDue(state, settings) ||
                         Roll(state.Seed, day, "event") < settings.DailyChance;
        if (!naturalDue)
        {
            // A disabled config (0) never counts misses.
            if (settings.DailyChance > 0)
                state.ConsecutiveDailyMisses = Math.Min(
                    DrySpellMissLimit,
                    Math.Max(0, state.ConsecutiveDailyMisses) + 1);
            return false;
        }

        state.ConsecutiveDailyMisses = 0;
        // The cooldown counts from the day of the event. For example, day 5 with a cooldown of 2
        // makes day 7 the next eligible day.
        state.NextEligibleDay = day + settings.CooldownDays;
        state.EventCount++;
        return true;
    }
}
