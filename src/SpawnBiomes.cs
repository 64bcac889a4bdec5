using System;
using System.Collections.Generic;

namespace AchievementTracker
{
    /// <summary>
    /// Biome is a bit mask that Raids ORs per prefab; Event is added to the caller's name sets.
    /// </summary>
    internal sealed record RaidSpawn(string Prefab, int Biome, string Event);

    /// Pure logic for where a creature can groundspawn.
    internal static class SpawnBiomes
    {
        /// <summary>
        /// A spawner is gated when it needs a persistent event, or when its global key is
        /// `defeated_<boss>`. Any other global key (`GDKing`, ...) leaves it ungated.
        /// </summary>
        public static bool IsGated(string requiredPersistentEvent, string requiredGlobalKey)
        {
            // A null key counts as empty, and the prefix test ignores case, so `Defeated_...` also
            // gates.
            return !string.IsNullOrEmpty(requiredPersistentEvent)
                   || (requiredGlobalKey ?? "").StartsWith("defeated_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Union the biome bits per prefab over its ungated spawners. A prefab that only has gated
        /// spawners keeps the gated bits, except -1 ("everywhere"), which becomes 0.
        ///
        /// Prefab names are case-sensitive.
        /// </summary>
        public static Dictionary<string, int> Natural(IEnumerable<Spawner> spawners)
        {
            var ungated = new Dictionary<string, int>();
            var gated = new Dictionary<string, int>();
            foreach (var spawner in spawners)
            {
                var bucket = spawner.Gated ? gated : ungated;
                // Biomes are bit flags, so OR merges spawners of one prefab: 2 and 8 give 10, and
                // repeats change nothing.
                bucket[spawner.Prefab] = (bucket.TryGetValue(spawner.Prefab, out var b) ? b : 0) | spawner.Biome;
            }
            foreach (var kv in gated)
                if (!ungated.ContainsKey(kv.Key)) ungated[kv.Key] = kv.Value == -1 ? 0 : kv.Value;
            return ungated;
        }

        /// <summary>
        /// Each raid is its prefab at the biomes its event sets. A prefab shared by several raids
        /// keeps every event name in <paramref name="names"/>.
        /// </summary>
        public static Dictionary<string, int> Raids(IEnumerable<RaidSpawn> spawns,
                                                     Dictionary<string, HashSet<string>> names)
        {
            var bits = new Dictionary<string, int>();
            foreach (var (Prefab, Biome, Event) in spawns)
            {
                bits[Prefab] = (bits.TryGetValue(Prefab, out var b) ? b : 0) | Biome;
                // The caller's map is filled in place, so names from earlier calls stay.
                if (!names.TryGetValue(Prefab, out var set)) names[Prefab] = set = new HashSet<string>();
                set.Add(Event);
            }
            return bits;
        }
    }
}
