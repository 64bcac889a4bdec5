// Stand-in for the optional ValheimPlus mod: only its cache of the chests near the player, which
// the tracker finds by name in the loaded assemblies and the game stand-in's requirement check
// counts.
using System.Collections.Generic;

namespace ValheimPlus.GameClasses
{
    public static class Inventory_NearbyChests_Cache
    {
        public static List<Container> chests = new List<Container>();
    }
}
