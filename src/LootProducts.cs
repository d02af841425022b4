/*
 * Looks up product definitions for loot ids, builds item instances from them, and repairs product
 * slots in tracked dead drops. A definition is usable only if it has a first drug type and a
 * one-unit sample with an icon. Create and RepairTrackedDrops both go through Resolve. Repairs
 * replace a slot's item with one rebuilt from the resolved definition. A shared set of reported
 * keys limits each failure to one warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;

namespace DealersRetaliate;

internal static class LootProducts
{
    /// <summary>
    /// Holds canonical ids from Resolve and "repair:"-prefixed drop and id keys, and is never
    /// cleared here, so each key warns once per session.
    /// </summary>
    private static readonly HashSet<string> reported = new();

    public static ProductDefinition Resolve(string id)
    {
        var canonical = LootProductIds.Canonical(id);
        if (!LootProductIds.IsBaseProduct(canonical)) return null;
        try
        {
            if (!Registry.ItemExists(canonical)) return null;
            var product = Registry.GetItem(canonical)?.TryCast<ProductDefinition>();
            if (!HasDrugType(product)) return null;
            // A one-unit sample proves the definition can produce an item with an icon; exceptions
            // from incomplete definitions land in the catch below.
            var sample = product.GetDefaultInstance(1)?.TryCast<ProductItemInstance>();
            return sample is not null && sample.Icon != null ? product : null;
        }
        catch (Exception ex)
        {
            if (reported.Add(canonical))
                MelonLogger.Warning($"Dealers Retaliate: rejected incomplete loot product {canonical}. {ex.Message}");
            return null;
        }
    }

    private static bool HasDrugType(ProductDefinition product)
        => product != null && product.DrugTypes != null && product.DrugTypes.Count > 0 && product.DrugTypes[0] != null;

    public static ProductItemInstance Create(string id, int units, int quality, string packagingId = "")
    {
        var product = Resolve(id);
        if (product == null) return null;
        var instance = product.GetDefaultInstance(units)?.TryCast<ProductItemInstance>();
        if (instance == null) return null;
        // Out-of-range quality falls back to Standard, so 7 becomes Standard while 3 is cast
        // unchanged.
        instance.SetQuality((EQuality)(quality is >= 0 and <= 4 ? quality : (int)EQuality.Standard));
        if (!string.IsNullOrEmpty(packagingId))
        {
            if (packagingId is not ("baggie" or "brick") || !Registry.ItemExists(packagingId)) return null;
            var packaging = Registry.GetItem(packagingId)?.TryCast<PackagingDefinition>();
            // The packaging's quantity must equal the rule capacity, and the product must list
            // that packaging as valid.
            if (packaging == null || packaging.Quantity != LootPackagingRules.Capacity(packagingId)
                || product.ValidPackaging == null || !product.ValidPackaging.Any(p => p != null && p.ID == packagingId)) return null;
            instance.SetPackaging(packaging);
            // Applying packaging must stick and scale the total; if Capacity returned 5, 3 units
            // must total 15, otherwise no instance is returned.
            if (instance.PackagingID != packagingId || instance.GetTotalAmount() != units * LootPackagingRules.Capacity(packagingId))
                return null;
        }
        return instance.Icon != null ? instance : null;
    }

    public static void Add(List<ProductDefinition> products, string id)
    {
        var product = Resolve(id);
        if (product != null) products.Add(product);
    }

    public static void RepairTrackedDrops(SaveState state)
    {
        foreach (var drop in DeadDrop.DeadDrops)
        {
            if (drop == null || drop.Storage == null || drop.Storage.IsOpened) continue;
            // Only drops whose GUID string is recorded in the save state are touched.
            if (!state.LootDropGuids.Contains(drop.GUID.ToString())) continue;
            for (var slot = 0; slot < drop.Storage.ItemSlots.Count; slot++)
            {
                var itemSlot = drop.Storage.ItemSlots[slot];
                var item = itemSlot.ItemInstance?.TryCast<ProductItemInstance>();
                // Locked slots are left alone so their contents are never swapped.
                if (item?.Definition == null || itemSlot.IsLocked || itemSlot.IsAddLocked || itemSlot.IsRemovalLocked) continue;
                var id = item.Definition.ID;
                if (!LootProductIds.IsBaseProduct(id)) continue;
                var trusted = HasDrugType(item.Definition.TryCast<ProductDefinition>());
                // An item whose definition has a drug type and whose id is already canonical needs
                // no repair.
                if (trusted && id == LootProductIds.Canonical(id)) continue;
                try
                {
                    var fixedDefinition = Resolve(id);
                    if (fixedDefinition == null) continue;
                    // The rebuilt item keeps the old quantity, quality and packaging, and is
                    // skipped if it lacks an icon or exceeds the stack limit.
                    var fixedInstance = new ProductItemInstance(fixedDefinition, item.Quantity, item.Quality, item.AppliedPackaging);
                    if (fixedInstance.Icon == null || fixedInstance.Quantity > fixedDefinition.StackLimit) continue;
                    drop.Storage.SetStoredInstance(null, slot, fixedInstance);
                    // After the slot is replaced, the storage and the drop are told their contents
                    // changed.
                    drop.Storage.ContentsChanged();
                    drop.UpdateDeadDrop();
                    MelonLogger.Msg($"Dealers Retaliate: repaired product at {drop.DeadDropName}: {id} -> {fixedDefinition.ID}, quantity {fixedInstance.Quantity}.");
                }
                catch (Exception ex)
                {
                    // Keying by drop and id keeps each failing slot to a single warning.
                    if (reported.Add("repair:" + drop.GUID + ":" + id))
                        MelonLogger.Warning($"Dealers Retaliate: could not repair product at {drop.DeadDropName}. {ex.Message}");
                }
            }
        }
    }
}
