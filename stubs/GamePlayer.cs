// Stand-in for the game's own classes (global namespace), not the game: the player, the profile
// with its stats, achievements, inventories, localisation and small utilities.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimPlus.GameClasses;

public class Game
{
    public static Game instance;
    public static int m_worldLevel;
    public static bool isModded;
    public PlayerProfile m_playerProfile;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;

    public bool IsBoss() => m_boss;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public readonly Inventory m_inventory = new Inventory();
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    /// <summary>The station the player is using, or null.</summary>
    public CraftingStation m_currentStation;
    Dictionary<string, int> m_knownStations = new Dictionary<string, int>();

    public Inventory GetInventory() => m_inventory;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);

    /// <summary>The player has seen this station at its level (the highest level seen is kept).</summary>
    public void AddKnownStation(CraftingStation station)
    {
        m_knownStations.TryGetValue(station.m_name, out int level);
        m_knownStations[station.m_name] = Math.Max(level, station.GetLevel(true));
    }

    /// <summary>
    /// The game's own check: each material used at this quality (upgrade-only ones when upgrading),
    /// counted over the inventory and the nearby-chest cache (items below the world level
    /// do not count), or only discovered when discover is set.
    /// </summary>
    bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        bool any = false, all = true;
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r.m_resItem == null || r.m_amount <= 0 || r.m_upgraderResource != qualityLevel > 1) continue;
            string token = r.m_resItem.m_itemData.m_shared.m_name;
            bool ok = discover ? IsKnownMaterial(token)
                : Inventory_NearbyChests_Cache.chests.Where(c => c).Select(c => c.GetInventory()).Append(m_inventory)
                    .SelectMany(i => i.GetAllItems()).Where(i => i.m_shared.m_name == token && i.m_worldLevel >= Game.m_worldLevel)
                    .Sum(i => i.m_stack) >= r.m_amount * amount;
            any |= ok;
            all &= ok;
        }
        return piece.m_requireOnlyOneIngredient ? any : all;
    }
}

public class Container : MonoBehaviour
{
    readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool AnyCheatedItem() => m_inventory.Exists(i => i.m_cheated);
}

public enum AchievementDifficulty { Any, Normal, Hard }

public enum PlayerStatType { Trophies, KilledTrophies, TreeChopsBeech }

public enum RequirementOperator { GreaterOrEqual, Equal }

public class Achievements
{
    public static Achievements m_instance;
    /// <summary>The difficulty the world is played at.</summary>
    public static AchievementDifficulty m_currentDifficulty = AchievementDifficulty.Normal;
    public List<AchievementList> m_achievementLists = new List<AchievementList>();

    public static AchievementDifficulty GetCurrentAchievementDifficulty() => m_currentDifficulty;

    /// <summary>No achievement is earned in a modded game, after cheats or with a cheated item.</summary>
    public static bool CanGetAchievements(bool showMessage) =>
        !Game.isModded && !Game.instance.GetPlayerProfile().m_usedCheats && !Player.m_localPlayer.GetInventory().AnyCheatedItem();
}

public class AchievementList
{
    public List<Achievement> m_achievements = new List<Achievement>();
}

public class Achievement
{
    public string m_id, m_name, m_description;
    public bool m_isSecret, m_isDynamicallyPopulated, m_lenientBuildAchievement, m_unlocked;
    public AchievementDifficulty m_difficultyRequirement;
    public List<PlayerStatRequirement> m_statTrigger = new List<PlayerStatRequirement>();
    public List<DictStatRequirement> m_knownWorldTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_knownWorldKeysTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_knownCommandsTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_itemPickupTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_itemCraftTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_pickableTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_foodEatenTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_piecePlacedTriggers = new List<DictStatRequirement>();
    public List<EnemyStatRequirement> m_enemyStatsTriggers = new List<EnemyStatRequirement>();
    public List<Achievement> m_otherAchievementTriggers = new List<Achievement>();

    public enum EnemyModifier { Any, Starred }

    public class PlayerStatRequirement
    {
        public PlayerStatType m_stat;
        public float m_amountAboveEquals;
    }

    public class DictStatRequirement
    {
        public string m_stat;
        public float m_amount = 1;
        public RequirementOperator m_operator;
    }

    /// <summary>m_modifier picks the profile's enemy stats table.</summary>
    public class EnemyStatRequirement : DictStatRequirement
    {
        public EnemyModifier m_modifier;
    }
}

public class PlayerProfile
{
    public string m_playerName = "";
    public bool m_usedCheats;
    /// <summary>One set of stats per AchievementDifficulty.</summary>
    public PlayerStats[] m_playerStats;

    public string GetName() => m_playerName;

    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownWorldKeys = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownCommands = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_foodEatenStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_piecesPlacedStats = new Dictionary<string, float>();
        /// <summary>Kills per creature token, one table per Achievement.EnemyModifier.</summary>
        public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>(), new Dictionary<string, float>() };
    }
}

public class Localization
{
    public static Localization instance;
    /// <summary>Words by token without the "$".</summary>
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Each $token is replaced by its word, or by [$token] when there is none.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$\w+", m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : "[" + m.Value + "]");
}

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        int clone = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? go.name : go.name.Substring(0, clone);
    }
}

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return h;
        }
    }
}
