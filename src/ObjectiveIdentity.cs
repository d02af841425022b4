using System;
using System.Collections.Generic;
using System.Linq;

namespace DealersRetaliate;

/// <summary>
/// Keeps a tracked collection order and the game's native quest row as one
/// identity, matched by GUID first and by objective text as a fallback.
/// </summary>
internal static class ObjectiveIdentity
{
    /// The native order is the only continuity anchor after a save is loaded.
    /// Adopt its GUID without changing the objective recorded when the order
    /// was accepted. Keeping the replaced GUIDs also stops another
    /// recreation pass from instantiating a duplicate native row.
    public static void AdoptNativeGuid(LootDelivery delivery, string nativeGuid)
    {
        // An unparsable GUID throws before the delivery is changed.
        if (!Guid.TryParse(nativeGuid, out _))
            throw new FormatException("Native collection quest has an invalid GUID.");

        // Initialised before the early return so callers can rely on a non-null list.
        delivery.PreviousQuestGuids ??= new List<string>();
        if (string.Equals(delivery.QuestGuid, nativeGuid, StringComparison.OrdinalIgnoreCase)) return;

        // The replaced GUID is kept once, compared case-insensitively, so rows under the old GUID
        // still match.
        if (!string.IsNullOrWhiteSpace(delivery.QuestGuid)
            && !delivery.PreviousQuestGuids.Any(id => string.Equals(id, delivery.QuestGuid, StringComparison.OrdinalIgnoreCase)))
            delivery.PreviousQuestGuids.Add(delivery.QuestGuid);
        delivery.QuestGuid = nativeGuid;
    }

    public static bool Owns(LootDelivery delivery, string guid, string title, string description)
    {
        // A blank GUID never matches, so lookup falls to the text comparison.
        if (!string.IsNullOrWhiteSpace(guid)
            && (string.Equals(guid, delivery.QuestGuid, StringComparison.OrdinalIgnoreCase)
                || delivery.PreviousQuestGuids?.Any(id => string.Equals(id, guid, StringComparison.OrdinalIgnoreCase)) == true))
            return true;

        // Keep legacy states recoverable by matching the objective text.
        return title == delivery.ObjectiveTitle && description == delivery.ObjectiveDescription;
    }
}

/// <summary>
/// Caches one resolved object per GUID and drops entries that fail validation.
/// </summary>
internal sealed class ObjectiveResolver<T> where T : class
{
    private readonly Dictionary<string, T> cache = new();

    public T Resolve(string guid, Func<T, bool> valid, Func<string, T> lookup, Func<T> create)
    {
        // A cached entry that no longer validates is evicted, then lookup runs again.
        if (cache.TryGetValue(guid, out var cached) && valid(cached)) return cached;
        cache.Remove(guid);

        var found = lookup(guid);
        // Create runs only when lookup gives nothing valid.
        if (found == null || !valid(found)) found = create();
        // A second lookup covers a create that registers the object without returning it.
        if (found == null || !valid(found)) found = lookup(guid);
        if (found != null && valid(found)) { cache[guid] = found; return found; }
        // Nothing is cached on failure, so the next call retries.
        return null;
    }

    public void Remove(string guid) => cache.Remove(guid);
    public void Clear() => cache.Clear();
}
