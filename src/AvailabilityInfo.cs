/*
 * Bundles one availability snapshot into an immutable positional record; Items and Pieces map keys
 * to untyped object arrays.
 */
using System.Collections.Generic;

namespace AchievementTracker;

internal sealed record AvailabilityInfo(string Time, string Station, string StationTok, int Level, string Tool,
                                        Dictionary<string, object[]> Items, Dictionary<string, object[]> Pieces,
                                        int Chests, Dictionary<string, int> ChestInv, VerifyInfo Verify, float Ms);
