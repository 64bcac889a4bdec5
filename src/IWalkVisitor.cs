namespace AchievementTracker
{
    /// <summary>
    /// What ObjectWalk reports to. Enter decides whether an object is walked into, and SourceOf
    /// can name the mod that owns a subtree, or give null to keep the inherited source.
    /// </summary>
    internal interface IWalkVisitor
    {
        bool Enter(object v, string plugin, string source);
        string SourceOf(object o);
    }
}
