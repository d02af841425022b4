/*
 * Maps product IDs to canonical lower-case names and recognises the base products.
 */
using System;

namespace DealersRetaliate
{
    internal static class LootProductIds
    {
        public static string Canonical(string id)
        {
            // Comparison ignores case, so "DefaultWeed" maps to "ogkush"; id must be non-null.
            switch (id.ToLowerInvariant())
            {
                case "defaultweed": return "ogkush";
                case "defaultmeth": return "meth";
                case "defaultcocaine": return "cocaine";
                case "defaultshroom": return "shroom";
                default: return id.ToLowerInvariant();
            }
        }

        public static bool IsBaseProduct(string id)
        {
            // IDs are canonicalised first, so the default aliases count as base products.
            switch (Canonical(id))
            {
                case "ogkush":
                case "shroom":
                case "sourdiesel":
                case "greencrack":
                case "granddaddypurple":
                case "meth":
                case "cocaine":
                    return true;
                default:
                    return false;
            }
        }
    }
}
