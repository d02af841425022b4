/*
 * Holds the tunable values for the retaliation events, with their defaults, and checks that they
 * are in range. Validate throws a FormatException for the first value out of range, and the
 * message names the field, its value and the range it expects. ApplyBuildPolicy returns a fresh
 * instance that holds only the defaults declared here.
 */
using System;
using MelonLoader;

namespace DealersRetaliate;

public sealed class Settings
{
    public bool Enabled { get; set; } = true;
    public bool RequireHostileCartel { get; set; } = true;
    public bool DevMode { get; set; }
    public bool EnableTestCleanup { get; set; }
    /// <summary>
    /// EventRules.Attempt fires a day when that day's roll is below this value, so 0.40 fires on
    /// rolls under 0.40. At 0, misses are not counted and no dry-spell event is ever forced.
    /// </summary>
    public double DailyChance { get; set; } = 0.40;
    public int CooldownDays { get; set; } = 2;
    public double SuccessChance { get; set; } = 0.80;
    public double JewelleryChance { get; set; } = 0.10;
    public double GoldBarChance { get; set; } = 0.005;
    public double BrickChance { get; set; } = 0.05;
    public double TwoBrickChance { get; set; } = 0.10;
    public int BrickValueBudget { get; set; } = 6000;
    // Independent event cadence in in-game minutes. Zero disables the independent schedule and uses
    // DailyChance.
    public int AutomaticEventIntervalMinutes { get; set; }
    public int MinCash { get; set; } = 500;
    public int MaxCash { get; set; } = 1500;
    public int MinProductUnits { get; set; } = 5;
    public int MaxProductUnits { get; set; } = 12;
    public int ProductValueBudget { get; set; } = 1000;

    /// <summary>
    /// None of this instance's values carry over into the returned object. It has exactly the
    /// initial values declared on the properties.
    /// </summary>
    public Settings ApplyBuildPolicy() => new();

    public void Validate()
    {
        static void Probability(string name, double value)
        {
            // The NaN test is needed because every comparison with NaN is false, so a NaN value
            // would pass the range pattern by itself. The pattern then rejects values such as -0.1
            // or 1.5.
            if (double.IsNaN(value) || value is < 0 or > 1)
                throw new FormatException($"{name} is {value}; expected a chance between 0 and 1.");
        }
        Probability(nameof(DailyChance), DailyChance);
        Probability(nameof(SuccessChance), SuccessChance);
        Probability(nameof(JewelleryChance), JewelleryChance);
        Probability(nameof(GoldBarChance), GoldBarChance);
        Probability(nameof(BrickChance), BrickChance);
        Probability(nameof(TwoBrickChance), TwoBrickChance);
        if (BrickValueBudget < 1) throw new FormatException($"BrickValueBudget is {BrickValueBudget}; expected at least 1.");
        if (CooldownDays is < 0 or > 30) throw new FormatException($"CooldownDays is {CooldownDays}; expected 0 to 30.");
        if (AutomaticEventIntervalMinutes is < 0 or > 1440) throw new FormatException($"AutomaticEventIntervalMinutes is {AutomaticEventIntervalMinutes}; expected 0 (daily scheduler) or 1 to 1440 in-game minutes.");
        if (MinCash < 1) throw new FormatException($"MinCash is {MinCash}; expected at least 1.");
        // MinCash is checked first, so this message always quotes a valid minimum. For example,
        // MinCash 500 with MaxCash 400 fails here.
        if (MaxCash < MinCash) throw new FormatException($"MaxCash is {MaxCash}; it must be at least MinCash ({MinCash}).");
        if (MaxCash > 1_000_000_000) throw new FormatException($"MaxCash is {MaxCash}; the game supports at most 1000000000 per cash item.");
        if (MaxProductUnits is < 1 or > 20) throw new FormatException($"MaxProductUnits is {MaxProductUnits}; expected 1 to 20 for this build's single product stack.");
        if (MinProductUnits is < 1 or > 20) throw new FormatException($"MinProductUnits is {MinProductUnits}; expected 1 to 20; budget and maximum take priority.");
        if (ProductValueBudget < 1) throw new FormatException($"ProductValueBudget is {ProductValueBudget}; expected at least 1.");
    }
}
