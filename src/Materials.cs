/*
 * Counts the materials held, keyed by token and quality, and tests recipes against those counts.
 * Add drops items whose world level is below the one given to the constructor. CanCraft compares
 * the best single-quality count for each Mat against its amount, using only materials that
 * Materials.UsedAt accepts. CanBuild compares totals summed over all qualities.
 */
using System.Collections.Generic;

namespace AchievementTracker
{
    /// <summary>
    /// MaxQuality limits which quality buckets Best considers for this material.
    /// </summary>
    internal sealed record Mat(string Token, int Amount, bool UpgradeOnly, int MaxQuality);

    internal sealed record Spawner(string Prefab, int Biome, bool Gated);

    internal sealed class MaterialCounts
    {
        private readonly int _worldLevel;
        /// <summary>
        /// Token, then quality, then the summed stack size.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, int>> _byQuality = new Dictionary<string, Dictionary<int, int>>();

        public MaterialCounts(int worldLevel)
        {
            _worldLevel = worldLevel;
        }

        public void Add(string token, int quality, int stack, int itemWorldLevel)
        {
            // Items below the counter's world level count toward neither Best nor Total.
            if (itemWorldLevel < _worldLevel) return;
            if (!_byQuality.TryGetValue(token, out var counts))
                _byQuality[token] = counts = new Dictionary<int, int>();
            // For a new quality, current stays 0, so the first Add just stores the stack.
            counts.TryGetValue(quality, out int current);
            counts[quality] = current + stack;
        }

        /// <summary>
        /// Returns the largest count of any one quality from 1 to maxQuality, not a sum: with {1:3,
        /// 2:5, 3:10} and maxQuality 2 it returns 5. Quality keys below 1 never count.
        /// </summary>
        public int Best(string token, int maxQuality)
        {
            if (!_byQuality.TryGetValue(token, out var counts)) return 0;
            int best = 0;
            foreach (var entry in counts)
            {
                if (entry.Key >= 1 && entry.Key <= maxQuality && entry.Value > best)
                    best = entry.Value;
            }
            return best;
        }

        public int Total(string token)
        {
            if (!_byQuality.TryGetValue(token, out var counts)) return 0;
            int total = 0;
            foreach (int count in counts.Values) total += count;
            return total;
        }

        /// <summary>
        /// If UsedAt skips every material, oneOf yields false and otherwise true.
        /// </summary>
        public bool CanCraft(IEnumerable<Mat> mats, bool oneOf, bool? stationUpgrader)
        {
            bool any = false;
            bool all = true;
            foreach (Mat m in mats)
            {
                if (!Materials.UsedAt(m, stationUpgrader)) continue;
                bool enough = Best(m.Token, m.MaxQuality) >= m.Amount;
                any |= enough;
                all &= enough;
            }
            return oneOf ? any : all;
        }

        public bool CanBuild(IEnumerable<Mat> mats)
        {
            foreach (Mat m in mats)
            {
                // Amounts of zero or less are ignored. Unlike CanCraft, quality is ignored and
                // UpgradeOnly is not consulted.
                if (m.Amount > 0 && Total(m.Token) < m.Amount) return false;
            }
            return true;
        }
    }

    internal static class Materials
    {
        /// <summary>
        /// A null stationUpgrader counts as false, so only non-upgrade materials apply.
        /// </summary>
        public static bool UsedAt(Mat m, bool? stationUpgrader) => m.UpgradeOnly == stationUpgrader.GetValueOrDefault();

        public static bool Needed(Mat m, bool? stationUpgrader) => m.Amount > 0 && UsedAt(m, stationUpgrader);

        /// <summary>
        /// Passes when no station is needed. Otherwise names must match exactly and the level must
        /// reach minLevel.
        /// </summary>
        public static bool StationOk(string needed, int minLevel, string at, int atLevel) =>
            needed == null || (at != null && at == needed && atLevel >= minLevel);
    }
}
