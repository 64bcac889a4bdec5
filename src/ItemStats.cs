/*
 * Holds the stats for one item. Each positional parameter is declared again as an init property
 * set from that parameter, so a JsonProperty attribute can give it a short JSON key, such as "dmg"
 * for TotalDamage, when Newtonsoft.Json writes or reads it.
 */
using Newtonsoft.Json;

namespace AchievementTracker;

/** Defines the file types for JSON serialization and deserialization. */
internal sealed record ItemStats(int ItemType, int AttachOverride, int SkillType, string AmmoType, string AttackAnimation,
  float TotalDamage, float[] Food, bool HasConsumeEffect, float Armor, float Durability, float BlockPower,
  float TimedBlockBonus, float MaxAdrenaline, int ListSortWeight, float[] AppendedFood)
{
  /// <summary>
  /// The JSON key comes from the attribute string, not the property name, so changing a key changes
  /// the file format.
  /// </summary>
  [JsonProperty("t")] public int ItemType { get; init; } = ItemType;
  [JsonProperty("ao")] public int AttachOverride { get; init; } = AttachOverride;
  [JsonProperty("sk")] public int SkillType { get; init; } = SkillType;
  [JsonProperty("am")] public string AmmoType { get; init; } = AmmoType;
  [JsonProperty("an")] public string AttackAnimation { get; init; } = AttackAnimation;
  [JsonProperty("dmg")] public float TotalDamage { get; init; } = TotalDamage;
  /// <summary>
  /// The property holds the array it was given, with no copy, so later changes to that array show
  /// through the record.
  /// </summary>
  [JsonProperty("f")] public float[] Food { get; init; } = Food;
  [JsonProperty("se")] public bool HasConsumeEffect { get; init; } = HasConsumeEffect;
  [JsonProperty("arm")] public float Armor { get; init; } = Armor;
  [JsonProperty("dur")] public float Durability { get; init; } = Durability;
  [JsonProperty("blk")] public float BlockPower { get; init; } = BlockPower;
  [JsonProperty("tbb")] public float TimedBlockBonus { get; init; } = TimedBlockBonus;
  [JsonProperty("adr")] public float MaxAdrenaline { get; init; } = MaxAdrenaline;
  [JsonProperty("lsw")] public int ListSortWeight { get; init; } = ListSortWeight;
  [JsonProperty("ap")] public float[] AppendedFood { get; init; } = AppendedFood;
}
