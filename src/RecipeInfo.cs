using System.Collections.Generic;

namespace AchievementTracker;

/** Defines the file types for JSON serialization and deserialization. */
internal sealed record RecipeInfo(string Station, int Level, bool Upgrader, int Amount, bool Enabled, bool UpgradeOnly,
  bool OneOf, List<object[]> Mats);
