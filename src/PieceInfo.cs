using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace AchievementTracker
{
    /// <summary>
    /// Mats holds object[] rows, so they serialize as JSON arrays rather than objects.
    /// </summary>
    internal sealed record PieceInfo(string Name, string Tool, string Cat, string Station, bool Enabled, List<object[]> Mats);
}
