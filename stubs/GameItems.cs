// Stand-in for the game's own classes (global namespace), not the game: items, recipes, pieces,
// stations and the creatures, plants and fish the catalogue reads.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Plain field-holding imitations of the game's item, recipe, piece, station, drop, plant and fish
/// classes, with ObjectDB listing items and recipes and a few helpers deriving stats from an item's
/// shared data.
/// </summary>
public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(o => o && o.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public bool m_equipped;
        /// <summary>Set on items that were spawned with a cheat.</summary>
        public bool m_cheated;

        public float GetArmor() => m_shared.m_armor + (m_quality - 1) * m_shared.m_armorPerLevel;
        public float GetMaxDurability() => m_shared.m_maxDurability + (m_quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetBaseBlockPower() => m_shared.m_blockPower;

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Chest, Tool }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType, m_attachOverride;
            public Skills.SkillType m_skillType;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public HitData.DamageTypes m_damages;
            public float m_food, m_foodStamina, m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public float m_timedBlockBonus, m_maxAdrenaline;
            /// <summary>An item whose food values the tooltip shows too.</summary>
            public ItemDrop m_appendToolTip;
            public PieceTable m_buildPieces;
            public int m_maxQuality = 1;
            public float m_armor, m_armorPerLevel, m_maxDurability, m_durabilityPerLevel, m_blockPower;
        }
    }
}

public class Skills
{
    public enum SkillType { None, Swords, Clubs }
}

public class Attack
{
    public string m_attackAnimation = "";
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_fire;

        public float GetTotalDamage() => m_blunt + m_slash + m_fire;
    }
}

public class StatusEffect { }

public class Recipe
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1, m_amount = 1, m_listSortWeight;
    public bool m_enabled = true, m_noCraftOnlyUpgrade, m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];

    public enum PieceCategory { Misc, Crafting }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        /// <summary>Used only when upgrading an item.</summary>
        public bool m_upgraderResource;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    /// <summary>An upgrade station takes the upgrade-only materials.</summary>
    public bool m_upgrader;
    public int m_level = 1;
    public float m_rangeBuild = 20f;

    /// <summary>
    /// The stub returns the stored m_level and ignores checkExtensions, unlike the game, where the
    /// level comes from the station extensions attached to it.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;

    /// <summary>A station of that name in the world whose build range reaches the point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        ZNetScene.instance.m_instances.Values.Where(v => v).Select(v => v.GetComponent<CraftingStation>())
            .FirstOrDefault(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class CookingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_useFuel;
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public float m_cookTime = 10f;
    }
}

public class Fermenter : MonoBehaviour
{
    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public int m_producedItems = 4;
    }
}

public class Smelter : MonoBehaviour
{
    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public string m_overrideName = "";
}

public class Fish : MonoBehaviour
{
    public string m_name = "";
    public List<BaitSetting> m_baits = new List<BaitSetting>();

    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }
}

public class TreeBase : MonoBehaviour
{
    public PlayerStatType m_treeStatType;
}
