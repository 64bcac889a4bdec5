using System.Collections.Generic;

namespace AchievementTracker
{
    /// <summary>
    /// One tick's worth of state.
    ///
    /// `CatalogV` is the catalog version this state belongs to.
    ///
    /// `ChestDist` holds the nearest chest's distance per item token.
    /// </summary>
    internal sealed record State(
        bool Ok,
        int CatalogV,
        string Time,
        string Player,
        string World,
        string CurrentDiff,
        CheatInfo Cheat,
        List<object[]> Ach,
        Dictionary<string, float> Current,
        Dictionary<string, int> Inv,
        List<StationInfo> Stations,
        AvailabilityInfo Avail,
        Dictionary<string, float> ChestDist,
        KnownRecipes Known,
        Perf Perf);

    /// <summary>
    /// Shares the Ok and CatalogV names with State, so either shape can be checked for Ok and its
    /// catalog version before reading anything else.
    /// </summary>
    internal sealed record NotReady(bool Ok, string Reason, int CatalogV);

    internal sealed record CheatInfo(bool CanGet, bool UsedCheats, bool CheatedItem, bool Modded);

    /// <summary>
    /// Timings in milliseconds (per tick, worst tick, catalog, availability) and a byte count.
    /// </summary>
    internal sealed record Perf(float TickMs, float MaxTickMs, float CatalogMs, float AvailMs, int Bytes);
}
