using System.Collections.Generic;

namespace AchievementTracker;

/** Defines the file types for JSON serialization and deserialization. */
internal sealed record AchievementInfo(string Id, string Name, string Desc, bool Secret, bool Dynamic, bool Lenient,
  string Diff, int List, List<object[]> Reqs);
