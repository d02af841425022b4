namespace DealersRetaliate;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

/// <summary>
/// Dealer personality data. Weights index into
/// Dealers/Categories/Strains/Quality below.
/// Counts sum to ~100; they are weights, not required to total 100.
/// </summary>
public static class DealerProfiles
{
    public static readonly string[] Dealers = {
        "benji_coleman", "molly_presley", "brad_crosby",
        "jane_lucero", "wei_long", "leo_rivers",
    };

    public static readonly string[] Categories = { "weed", "shroom", "meth", "cocaine" };

    public static readonly string[] Strains = {
        "ogkush", "sourdiesel", "greencrack", "granddaddypurple",
    };

    // Category order for weighting: [weed, shroom, meth, cocaine].
    public static int[] ProductWeights(string dealer) => dealer switch {
        "benji_coleman"  => new[] { 45, 30, 15, 10 },
        "molly_presley"  => new[] { 20, 40, 30, 10 },
        "brad_crosby"    => new[] { 20, 15, 40, 25 },
        "jane_lucero"    => new[] { 15, 15, 35, 35 },
        "wei_long"       => new[] { 15, 15, 25, 45 },
        "leo_rivers"     => new[] { 10, 10, 25, 55 },
        _               => new[] { 25, 25, 25, 25 },
    };

    // Five quality tiers per row; the first two tiers always weigh 0.
    // Wei/Leo have a separate row for cocaine.
    public static int[] QualityWeights(string dealer, string category) => dealer switch {
        "wei_long" when category == "cocaine" => new[] { 0, 0, 27, 55, 18 },
        "leo_rivers" when category == "cocaine" => new[] { 0, 0, 20, 55, 25 },
        "wei_long"      => new[] { 0, 0, 45, 43, 12 },
        "leo_rivers"    => new[] { 0, 0, 40, 45, 15 },
        "benji_coleman" => new[] { 0, 0, 75, 23, 2 },
        "molly_presley" => new[] { 0, 0, 65, 30, 5 },
        "brad_crosby"   => new[] { 0, 0, 60, 34, 6 },
        "jane_lucero"   => new[] { 0, 0, 55, 37, 8 },
        _              => new[] { 0, 0, 65, 30, 5 },
    };

    /// <summary>
    /// Index into weights; roll is 0 inclusive up to 1 exclusive.
    /// </summary>
    public static int WeightedIndex(IReadOnlyList<int> weights, double roll)
    {
        if (weights.Count == 0 || weights.Any(w => w < 0) || weights.Sum() <= 0
            || double.IsNaN(roll) || roll < 0 || roll >= 1)
            throw new ArgumentOutOfRangeException(nameof(weights));
        // Because roll is below 1, need stays below the total weight.
        double need = roll * weights.Sum();

        for (int i = 0; i < weights.Count; i++)
        {
            // Example: weights {45,30,15,10} and roll 0.5 give need 50. Subtracting 45 leaves 5,
            // then subtracting 30 goes below 0, so index 1 is picked. A weight of 0 can never be
            // picked here.
            need -= weights[i];
            if (need < 0) return i;
        }

        // Reached only if floating-point rounding keeps need at or above 0 after the last weight.
        return weights.Count - 1;
    }

    /// <summary>
    /// Weighted pick over the sale's available categories, weighted by the
    /// dealer's product table. Unknown dealer falls back to uniform weights.
    /// </summary>
    public static string PickCategory(string dealer, IReadOnlyList<string> available, double roll)
    {
        int[] weights = ProductWeights(dealer);
        // The weights follow the order of available, so the returned index points back into
        // available. An empty list, or one whose categories all weigh 0, throws.
        int index = WeightedIndex(available
            .Select(c => weights[Array.IndexOf(Categories, c)]).ToArray(), roll);
        return available[index];
    }
}
