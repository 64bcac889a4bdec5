using System.Collections.Generic;

namespace AchievementTracker;

/// <summary>
/// One nearby station. Level is set for crafting stations only, and Slots (Rows.Slot rows) for
/// cooking stations only.
/// </summary>
internal sealed record StationInfo(string Kind, string Name, string Prefab, float Dist, bool Mine, string Owner,
  int? Level, List<object[]> Slots);
