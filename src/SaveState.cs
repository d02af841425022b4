using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using MelonLoader;

namespace DealersRetaliate;

public sealed class IntervalSchedule
{
    public int IntervalMinutes { get; set; }
    /// <summary>
    /// -1 marks a schedule that has never run. Due then restarts the wait instead of firing.
    /// </summary>
    public int LastClockMinute { get; set; } = -1;
    public int NextAttemptMinute { get; set; } = -1;
    public int Sequence { get; set; }
}

// Interval-based events are bound to the save. A changed interval, a missing schedule or a clock
// that runs backwards restarts the wait rather than firing.
public static class AutomaticTiming
{
    public static bool Due(IntervalSchedule schedule, int interval, int now)
    {
        // A zero interval turns this schedule off and hands control to the daily roll.
        if (interval <= 0) return false;
        // A changed interval, a never-run schedule or a clock that moved backwards, such as after
        // loading an older save, pushes the next attempt one full interval from now.
        if (schedule.IntervalMinutes != interval || schedule.NextAttemptMinute < 0 ||
            now < schedule.LastClockMinute)
        {
            Delay(schedule, interval, now);
            return false;
        }
        // The clock is recorded on every check so that a later backwards jump can be detected.
        schedule.LastClockMinute = now;
        return now >= schedule.NextAttemptMinute;
    }

    /// <summary>
    /// Called once an event fires. The sequence increases and the next attempt lands a full
    /// interval later. For example, an interval of 180 at minute 900 gives the next attempt at
    /// 1080.
    /// </summary>
    public static void Consume(IntervalSchedule schedule, int interval, int now)
    {
        schedule.Sequence++;
        Delay(schedule, interval, now);
    }

    public static void Delay(IntervalSchedule schedule, int interval, int now)
    {
        schedule.IntervalMinutes = interval;
        schedule.LastClockMinute = now;
        schedule.NextAttemptMinute = now + interval;
    }
}

public sealed class SaveState
{
    public int Version { get; set; } = 1;
    public string Seed { get; set; } = "";
    /// <summary>
    /// -1 lets day 0 count as a new day on the first attempt.
    /// </summary>
    public int LastAttemptDay { get; set; } = -1;
    public int NextEligibleDay { get; set; }
    public int EventCount { get; set; }
    // Consecutive daily trigger rolls that have failed. Once the limit is
    // reached, the next allowed attempt is forced; cooldown and pending
    // state still take priority.
    public int ConsecutiveDailyMisses { get; set; }
    public PendingReward? Pending { get; set; }
    public List<string> LootDropGuids { get; set; } = new();
    public List<LootDelivery> LootDeliveries { get; set; } = new();
    public IntervalSchedule AutomaticSchedule { get; set; } = new();
    // Selected texts per dealer and outcome, so coverage does not
    // restart at every load. Indices are revalidated against the current voice pool.
    public Dictionary<string, List<int>> MessageHistory { get; set; } = new();
}

public sealed class LootDelivery
{
    public string DropGuid { get; set; } = "";
    public string QuestGuid { get; set; } = "";
    public List<string> PreviousQuestGuids { get; set; } = new();
    public string DealerId { get; set; } = "";
    public string DealerName { get; set; } = "Your dealer";
    public string Location { get; set; } = "the dead drop";
    [JsonIgnore]
    public string ObjectiveTitle => "Collect your cut";
    [JsonIgnore]
    public string ObjectiveDescription => DealerName + " left a drop at " + Location + ".";
}

public sealed class PendingReward
{
    public string DealerId { get; set; } = "";
    public int ProductUnits { get; set; }
    public string ProductId { get; set; } = "";
    public int ProductQuality { get; set; } = 2;
    public string PackagingId { get; set; } = "";
    public int Cash { get; set; }
    public string ValuableId { get; set; } = "";
    public bool Success { get; set; }
    public int MessageVariant { get; set; }
}
