/*
 * Records a verification pass as two counts plus Last.
 */
namespace AchievementTracker;

internal sealed record VerifyInfo(int Checked, int Mismatches, string Last);
