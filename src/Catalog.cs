/*
 * Gathers the whole catalogue into one positional record, keyed mostly by strings; its collections
 * stay mutable because the record holds only references to them.
 */
using System.Collections.Generic;

namespace AchievementTracker;

/// <summary>
/// Cook, Ferment and Smelt hold rows as string arrays, while Drops and Pickables map each key to a
/// set, so duplicate entries collapse.
/// </summary>
internal sealed record Catalog(int V, string Built, List<AchievementInfo> Achievements,
                               Dictionary<string, string> Modded, Dictionary<string, List<RecipeInfo>> Recipes,
                               Dictionary<string, ItemStats> ItemInfo, List<string[]> Cook, List<string[]> Ferment,
                               List<string[]> Smelt, Dictionary<string, HashSet<string>> Drops,
                               Dictionary<string, HashSet<string>> Pickables, Dictionary<string, object[]> Creatures,
                               Dictionary<string, int> FishBiomes, Dictionary<string, List<string>> FishBaits,
                               Dictionary<string, int> TreeBiomes, Dictionary<string, PieceInfo> Pieces,
                               Dictionary<string, string> Names);
