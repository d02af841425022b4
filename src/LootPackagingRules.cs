/*
 * Pure helpers that size loot rewards: units per packaging, how many packages a budget buys, brick
 * and baggie counts from a random roll, and the rule that a brick haul carries nothing else.
 */
namespace DealersRetaliate
{
    public static class LootPackagingRules
    {
        public static int Capacity(string packaging)
        {
            switch (packaging)
            {
                // An empty packaging ID counts as a baggie; an unknown ID throws.
                case "":
                case "baggie":
                    return 1;
                case "brick":
                    return 20;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(packaging));
            }
        }

        public static int MaxPackages(double packageValue, int budget,
            int maximum, int stackLimit)
        {
            if (double.IsNaN(packageValue) || double.IsInfinity(packageValue)
                || packageValue <= 0 || budget <= 0) return 0;

            // Example: value 150, budget 1000, maximum 10, stack limit 5 gives floor(6.67) = 6,
            // capped to min(10, 5) = 5; the outer Max clamps a negative limit to 0.
            return (int)System.Math.Max(0,
                System.Math.Min(System.Math.Min(maximum, stackLimit),
                    System.Math.Floor(budget / packageValue)));
        }

        public static int BrickCount(int cap, double roll, double twoBrickChance)
        {
            if (cap < 1) return 0;
            // A cap of exactly 1 always gives one brick; two need a cap of at least 2 and a roll
            // below twoBrickChance.
            return cap >= 2 && roll < twoBrickChance ? 2 : 1;
        }

        public static int BaggieCount(int cap, int minimum, double roll)
        {
            if (cap <= 0) return 0;
            var floor = System.Math.Min(cap, System.Math.Max(1, minimum));
            // Example: cap 10, minimum 3, roll 0.5 gives 3 + (int)(0.5 * 8) = 7; any roll in [0,
            // 1) keeps the result between floor and cap.
            return floor + (int)(roll * (cap - floor + 1));
        }

        public static bool IsBrickHaul(PendingReward reward)
        {
            return reward.PackagingId == "brick" && reward.ProductUnits > 0;
        }

        // A brick payload is an atomic haul, so it carries no cash or valuable.
        public static void EnforceExclusiveBricks(PendingReward reward)
        {
            if (!IsBrickHaul(reward)) return;
            reward.Cash = 0;
            reward.ValuableId = "";
        }
    }
}
