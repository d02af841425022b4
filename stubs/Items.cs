// Stand-in for the game's item framework: the item registry, definitions and instances of cash,
// products, packaging and valuables, and storage slots. The game is not available here.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product.Packaging;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne
{
    /// <summary>Every item definition of the game, by id.</summary>
    public sealed class Registry : Singleton<Registry>
    {
        private readonly Dictionary<string, ItemDefinition> items = new(StringComparer.OrdinalIgnoreCase);

        public void AddItem(ItemDefinition item) => items[item.ID] = item;
        public Il2CppReferenceArray<ItemDefinition> GetAllItems() => new(items.Values.ToArray());
        public static bool ItemExists(string id) => Instance.items.ContainsKey(id);
        public static ItemDefinition GetItem(string id) => Instance.items.GetValueOrDefault(id);
    }
}

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public class ItemDefinition : UnityEngine.Object
    {
        public string ID;
        public string Name;
        public int StackLimit = 1;
        public Sprite Icon;

        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new(this, quantity);
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EQuality { Trash, Poor, Standard, Premium, Elite }

    public class ItemInstance(ItemDefinition definition, int quantity) : Il2CppObjectBase
    {
        public ItemDefinition Definition { get; } = definition;
        public int Quantity { get; } = quantity;
        public Sprite Icon => Definition.Icon;
    }

    public sealed class CashInstance(ItemDefinition definition, int quantity) : ItemInstance(definition, quantity)
    {
        public float Balance { get; private set; }
        public void SetBalance(float balance, bool blockClear = false) => Balance = balance;
    }

    public sealed class ItemSlot
    {
        public ItemInstance ItemInstance { get; internal set; }
        public bool IsLocked { get; set; }
        public bool IsAddLocked { get; set; }
        public bool IsRemovalLocked { get; set; }

        /// <summary>Room left in this slot for the item: a full stack when empty, the rest of the
        /// stack when it holds the same item, else none.</summary>
        public int GetCapacityForItem(ItemInstance item, bool checkPlayerFilters = false)
        {
            if (ItemInstance is null) return item.Definition.StackLimit;
            return ItemInstance.Definition.ID == item.Definition.ID
                ? Math.Max(0, item.Definition.StackLimit - ItemInstance.Quantity) : 0;
        }
    }
}

namespace Il2CppScheduleOne.Storage
{
    using Il2CppScheduleOne.ItemFramework;

    /// <summary>A container in the world with a fixed number of slots.</summary>
    public sealed class StorageEntity
    {
        public StorageEntity(int slots)
        {
            for (var i = 0; i < slots; i++) ItemSlots.Add(new ItemSlot());
        }

        public List<ItemSlot> ItemSlots { get; } = new();
        public bool IsOpened { get; set; }
        public int ItemCount => ItemSlots.Count(slot => slot.ItemInstance is not null);
        public UnityEvent onContentsChanged { get; } = new();

        /// <summary>Puts the item into the slot (kept out of inlining so Harmony can patch it).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetStoredInstance(NetworkConnection conn, int itemSlotIndex, ItemInstance instance) =>
            ItemSlots[itemSlotIndex].ItemInstance = instance;

        /// <summary>Takes whatever a slot holds out of it.</summary>
        public ItemInstance Take(int itemSlotIndex)
        {
            var item = ItemSlots[itemSlotIndex].ItemInstance;
            ItemSlots[itemSlotIndex].ItemInstance = null;
            return item;
        }

        public void ContentsChanged() => onContentsChanged.Invoke();
    }
}

namespace Il2CppScheduleOne.Product.Packaging
{
    public sealed class PackagingDefinition : ItemDefinition
    {
        /// <summary>How many product units one package holds.</summary>
        public int Quantity = 1;
    }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { Weed, Shroom, Meth, Cocaine }

    public sealed class DrugTypeContainer(EDrugType type)
    {
        public EDrugType DrugType { get; } = type;
    }

    public sealed class ProductDefinition : ItemDefinition
    {
        public float BasePrice;
        public List<DrugTypeContainer> DrugTypes = new();
        public PackagingDefinition[] ValidPackaging = [];

        public override ItemInstance GetDefaultInstance(int quantity = 1) =>
            new ProductItemInstance(this, quantity, EQuality.Standard);
    }

    public sealed class ProductItemInstance(ItemDefinition definition, int quantity, EQuality quality,
        PackagingDefinition packaging = null) : ItemInstance(definition, quantity)
    {
        public EQuality Quality { get; private set; } = quality;
        public PackagingDefinition AppliedPackaging { get; private set; } = packaging;
        public string PackagingID => AppliedPackaging?.ID ?? "";

        public void SetQuality(EQuality quality) => Quality = quality;
        public void SetPackaging(PackagingDefinition packaging) => AppliedPackaging = packaging;

        /// <summary>Product units in the stack: its quantity times what each package holds.</summary>
        public int GetTotalAmount() => Quantity * (AppliedPackaging?.Quantity ?? 1);

        public float GetMonetaryValue() => (Definition as ProductDefinition)?.BasePrice * GetTotalAmount() ?? 0f;
    }

    /// <summary>Which product families the player has discovered.</summary>
    public sealed class ProductManager : NetworkSingleton<ProductManager>
    {
        public static bool ShroomsDiscovered { get; set; }
        public static bool MethDiscovered { get; set; }
        public static bool CocaineDiscovered { get; set; }
    }
}
