// Stand-in for the game's world content: the items, dealers, dead drops, regions, cartel and
// quests that a loaded save starts with. The example and the tests start the same world from here.
using System;
using System.Collections.Generic;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Compass;
using UnityEngine;

namespace Il2Cpp;

public static class GameWorld
{
    private static readonly List<GameObject> made = new();

    /// <summary>The GUID of the game's own dead-drop quest, which targets the Rail Yard Shed.</summary>
    public static readonly Guid GameQuestGuid = new("9a7e0000-0000-4000-8000-00000000a001");

    /// <summary>Throws away any earlier world and builds the one a loaded save starts with.</summary>
    public static void Start()
    {
        foreach (var old in made) UnityEngine.Object.Destroy(old);
        made.Clear();
        Quest.Quests.Clear();
        Quest.ActiveQuests.Clear();
        DeaddropQuest.DeaddropQuests.Clear();
        DeadDrop.DeadDrops.Clear();
        Dealer.AllPlayerDealers.Clear();
        NPCManager.NPCRegistry.Clear();
        InstanceFinder.IsServer = true;
        SaveManager.SaveError = false;
        ProductManager.ShroomsDiscovered = ProductManager.MethDiscovered = ProductManager.CocaineDiscovered = true;

        Make<LoadManager>("LoadManager");
        Make<SaveManager>("SaveManager");
        Make<TimeManager>("TimeManager");
        Make<QuestManager>("QuestManager");
        Make<CompassManager>("CompassManager");
        Make<ProductManager>("ProductManager");
        Make<Cartel>("Cartel").Status = ECartelStatus.Hostile;
        var map = Make<Map>("Map");
        foreach (var region in Enum.GetValues<EMapRegion>())
            map.Regions.Add(new MapRegionData(region, region != EMapRegion.Hillcrest));
        AddItems(Make<Registry>("Registry"));

        AddDealer("benji_coleman", "Benji", "Coleman", new(10, 0, 5));
        AddDealer("molly_presley", "Molly", "Presley", new(110, 0, 50));
        AddDealer("brad_crosby", "Brad", "Crosby", new(55, 0, -70));
        AddDealer("jane_lucero", "Jane", "Lucero", new(-85, 0, 25));
        AddDealer("wei_long", "Wei", "Long", new(5, 0, 140));
        AddDealer("leo_rivers", "Leo", "Rivers", new(45, 0, -25));
        AddDealer("dex_moreno", "Dex", "Moreno", new(0, 0, 60));
        AddDealer("kit_harlow", "Kit", "Harlow", new(200, 0, 200)).IsRecruited = false;

        AddDrop(1, "Laundromat Back Door", EMapRegion.Northside, new(0, 0, 0), 6);
        AddDrop(2, "Canal Bridge Arch", EMapRegion.Docks, new(120, 0, 40), 6);
        AddDrop(3, "Chapel Bins", EMapRegion.Downtown, new(60, 0, -80), 6);
        var railYard = AddDrop(4, "Rail Yard Shed", EMapRegion.Riverside, new(-90, 0, 30), 6);
        AddDrop(5, "Car Park Pillar", EMapRegion.Downtown, new(40, 0, -20), 2);
        AddDrop(6, "Water Tower Base", EMapRegion.Hillcrest, new(0, 0, 150), 6);

        var gameQuest = QuestManager.Instance.CreateDeaddropCollectionQuest(railYard.GUID.ToString(), GameQuestGuid.ToString());
        made.Add(gameQuest.gameObject);
    }

    private static T Make<T>(string name) where T : Component, new()
    {
        var go = new GameObject(name);
        made.Add(go);
        return go.AddComponent<T>();
    }

    private static void AddItems(Registry registry)
    {
        ItemDefinition Item(ItemDefinition item, string id, string name, int stackLimit)
        {
            item.ID = id;
            item.name = item.Name = name;
            item.StackLimit = stackLimit;
            item.Icon = new Sprite { name = name + " icon" };
            registry.AddItem(item);
            return item;
        }
        Item(new ItemDefinition(), "cash", "Cash", 1);
        foreach (var (id, name) in new[] { ("goldbar", "Gold Bar"), ("silverwatch", "Silver Watch"), ("goldwatch", "Gold Watch"),
                     ("silverchain", "Silver Chain"), ("goldchain", "Gold Chain") })
            Item(new ItemDefinition(), id, name, 10);
        var baggie = (PackagingDefinition)Item(new PackagingDefinition { Quantity = 1 }, "baggie", "Baggie", 20);
        var brick = (PackagingDefinition)Item(new PackagingDefinition { Quantity = 20 }, "brick", "Brick", 20);
        foreach (var (id, name, price, type) in new[] {
                     ("ogkush", "OG Kush", 38f, EDrugType.Weed), ("sourdiesel", "Sour Diesel", 40f, EDrugType.Weed),
                     ("greencrack", "Green Crack", 43f, EDrugType.Weed), ("granddaddypurple", "Granddaddy Purple", 44f, EDrugType.Weed),
                     ("shroom", "Shroom", 60f, EDrugType.Shroom), ("meth", "Meth", 70f, EDrugType.Meth),
                     ("cocaine", "Cocaine", 150f, EDrugType.Cocaine) })
        {
            var product = new ProductDefinition { BasePrice = price, ValidPackaging = [baggie, brick] };
            product.DrugTypes.Add(new DrugTypeContainer(type));
            Item(product, id, name, 20);
        }
    }

    private static Dealer AddDealer(string id, string first, string last, Vector3 position)
    {
        var dealer = Make<Dealer>(first + " " + last);
        dealer.ID = id;
        dealer.FirstName = first;
        dealer.LastName = last;
        dealer.IsRecruited = true;
        dealer.MugshotSprite = new Sprite { name = first + " mugshot" };
        dealer.MSGConversation = new MSGConversation(dealer);
        dealer.transform.position = position;
        Dealer.AllPlayerDealers.Add(dealer);
        NPCManager.NPCRegistry.Add(dealer);
        return dealer;
    }

    private static DeadDrop AddDrop(int number, string name, EMapRegion region, Vector3 position, int slots)
    {
        var drop = Make<DeadDrop>(name);
        drop.GUID = new Guid($"d7d70000-0000-4000-8000-00000000000{number}");
        drop.DeadDropName = name;
        drop.DeadDropDescription = name + " in " + region;
        drop.Region = region;
        drop.Storage = new StorageEntity(slots);
        drop.transform.position = position;
        DeadDrop.DeadDrops.Add(drop);
        return drop;
    }
}
