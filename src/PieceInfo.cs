/*
 * Holds one buildable piece's name, tool, category, station, enabled flag and material rows.
 */
using System.Collections.Generic;

namespace AchievementTracker
{
    internal sealed record PieceInfo(string Name, string Tool, string Cat, string Station, bool Enabled, List<object[]> Mats);
}
