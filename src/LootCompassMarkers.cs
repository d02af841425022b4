/*
 * Shows a compass marker for each looted dead drop listed in the save state that still has items.
 * Sync reads the current compass singleton and the dead-drop registry, prunes emptied drops from
 * state.LootDropGuids, removes markers whose GUID left that list, and adds markers for new GUIDs.
 * All markers share one lazily built icon template. Markers stay tied to the compass instance that
 * created them, and Clear releases them along with the template.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.UI.Compass;
using UnityEngine;
using UnityEngine.UI;

namespace DealersRetaliate;

internal sealed class LootCompassMarkers
{
    internal static readonly Color BrandGreen = new(0.224f, 1f, 0.078f, 1f);
    /// <summary>
    /// Marker per drop GUID, all registered on owner; the key set is compared against
    /// state.LootDropGuids on every Sync.
    /// </summary>
    private readonly Dictionary<string, CompassManager.Element> elements = new();
    private RectTransform iconTemplate;
    private CompassManager owner;

    public void Sync(SaveState state)
    {
        if (!Singleton<CompassManager>.InstanceExists) return;
        var compass = Singleton<CompassManager>.Instance;
        // A different compass instance means the old markers belong to a compass that is no longer
        // current, so they are dropped before any are added to the new one.
        if (owner != null && owner != compass) Clear();
        owner = compass;
        var drops = new Dictionary<string, DeadDrop>();
        foreach (var drop in DeadDrop.DeadDrops)
            if (drop != null && drop.Storage != null) drops[drop.GUID.ToString()] = drop;
        // Only drops that are loaded and emptied are pruned; a GUID whose drop is not in the
        // registry stays in state but gets no marker below.
        state.LootDropGuids.RemoveAll(id => drops.TryGetValue(id, out var drop)
            && drop.Storage.ItemCount == 0);

        foreach (var id in elements.Keys.ToArray())
            if (!state.LootDropGuids.Contains(id))
            {
                compass.RemoveElement(elements[id]);
                elements.Remove(id);
            }

        // Distinct keeps a GUID listed twice from reaching elements.Add a second time, which would
        // throw.
        foreach (var id in state.LootDropGuids.Distinct())
        {
            if (elements.ContainsKey(id) || !drops.TryGetValue(id, out var drop)) continue;
            iconTemplate ??= CreateIcon();
            var element = compass.AddElement(drop.transform, iconTemplate);
            // The throw leaves Sync at once; markers added earlier in this loop stay registered
            // and tracked.
            if (element == null)
                throw new InvalidOperationException("Compass did not create a loot marker.");
            elements.Add(id, element);
        }
    }

    internal static RectTransform CreateIcon()
    {
        var icon = new GameObject("DealersRetaliate_LootIcon").AddComponent<RectTransform>();
        icon.sizeDelta = new Vector2(28, 28);
        var diamond = Block(icon, "NeonGreenDiamond", new Vector2(20, 20),
            Vector2.zero, BrandGreen);
        // The 45-degree turn makes the 20x20 square a diamond about 28 px across its points,
        // filling the 28x28 root.
        diamond.localRotation = Quaternion.Euler(0, 0, 45);
        // Children draw in sibling order, so the box, lid and slot render over the diamond.
        Block(icon, "DropBox", new Vector2(12, 10), new Vector2(0, -1),
            new Color(0.12f, 0.14f, 0.17f, 1));
        Block(icon, "BoxLid", new Vector2(14, 2), new Vector2(0, 5),
            new Color(0.12f, 0.14f, 0.17f, 1));
        Block(icon, "BoxSlot", new Vector2(6, 2), new Vector2(0, 1), BrandGreen);
        return icon;
    }

    private static RectTransform Block(RectTransform parent, string name, Vector2 size,
        Vector2 position, Color color)
    {
        var block = new GameObject(name).AddComponent<RectTransform>();
        block.SetParent(parent, false);
        // With pivot and anchors centred, anchoredPosition is an offset from the parent's centre;
        // (0, 5) sits the lid 5 px above it.
        block.pivot = block.anchorMin = block.anchorMax = new Vector2(.5f, .5f);
        block.sizeDelta = size;
        block.anchoredPosition = position;
        var image = block.gameObject.AddComponent<Image>();
        image.color = color;
        // Not a raycast target, so the icon never catches pointer input.
        image.raycastTarget = false;
        return block;
    }

    public void Clear()
    {
        // The finally block resets local state even if removing a marker throws.
        try
        {
            if (owner != null) foreach (var element in elements.Values) owner.RemoveElement(element);
        }
        finally
        {
            elements.Clear();
            owner = null;
            if (iconTemplate != null) UnityEngine.Object.Destroy(iconTemplate.gameObject);
            iconTemplate = null;
        }
    }
}
