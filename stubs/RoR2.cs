// Stand-in for the game (namespace RoR2): its content, loaded from gamedata.tsv, and the run
// state that the plugin reads: catalogues, language, run, rules, artifacts, local user, body,
// inventory and damage events. The host (example/) sets the state from its commands.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// GameData's static constructor reads the tab-separated rows once, and every catalogue reads
    /// those lists. So an item's or equipment's index is its row order. A pickup index is an item
    /// index, or the item count plus an equipment index. Runs, rule books, users and bodies hold
    /// only what the host puts in them.
    /// </summary>
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, Hex }
    public enum DamageColorIndex { Default, Bleed, Heal, Item, Fragile, WeakPoint }

    public struct PickupIndex
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
    }

    public class RuleChoiceDef { }

    public class ExpansionDef
    {
        public string nameToken;
        public RuleChoiceDef enabledChoice;
    }

    public class ItemDef
    {
        public string name, nameToken, descriptionToken;
        public ItemTier tier;
        public bool hidden;
        public ExpansionDef requiredExpansion;
        public ItemIndex itemIndex;
    }

    public class EquipmentDef
    {
        public string name, nameToken, descriptionToken;
        public bool isLunar;
        public ExpansionDef requiredExpansion;
        public EquipmentIndex equipmentIndex;
    }

    public class PickupDef
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public class SkillDef { public string skillName, skillNameToken; }
    public class GenericSkill { public SkillDef baseSkill; }
    public class SkillLocator { public GenericSkill primary, secondary, utility, special; }
    public class SurvivorDef { public string cachedName; public GameObject bodyPrefab; public SurvivorIndex survivorIndex; }

    /// <summary>The content of gamedata.tsv: items, equipment, expansions, bodies and English text.</summary>
    public static class GameData
    {
        public static readonly List<ItemDef> Items = new List<ItemDef>();
        public static readonly List<EquipmentDef> Equipment = new List<EquipmentDef>();
        public static readonly Dictionary<string, ExpansionDef> Expansions = new Dictionary<string, ExpansionDef>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, CharacterBody> Bodies = new Dictionary<string, CharacterBody>(StringComparer.OrdinalIgnoreCase);
        public static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();
        internal static readonly Dictionary<string, string> English = new Dictionary<string, string>();

        static GameData()
        {
            using (Stream raw = typeof(GameData).Assembly.GetManifestResourceStream("gamedata.tsv"))
            using (var reader = new StreamReader(raw))
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    if (line.Length > 0 && !line.StartsWith("#")) Read(line.Split('\t'));
        }

        static void Read(string[] cells)
        {
            switch (cells[0])
            {
                case "item":
                    // hidden is derived from the NoTier tier here, while in the game it is a
                    // separate field.
                    Items.Add(new ItemDef { name = cells[1], nameToken = cells[2], descriptionToken = cells[3], tier = (ItemTier)Enum.Parse(typeof(ItemTier), cells[4]),
                        hidden = cells[4] == "NoTier", requiredExpansion = Expansion(cells[5]), itemIndex = (ItemIndex)Items.Count });
                    break;
                case "equipment":
                    Equipment.Add(new EquipmentDef { name = cells[1], nameToken = cells[2], descriptionToken = cells[3], isLunar = cells[4] == "Lunar",
                        requiredExpansion = Expansion(cells[5]), equipmentIndex = (EquipmentIndex)Equipment.Count });
                    break;
                case "survivor":
                case "body":
                    Bodies[cells[1]] = Body(cells, cells[0] == "survivor");
                    return;
                case "token":
                    English[cells[1]] = cells[2];
                    return;
            }
            English[cells[2]] = cells[6];
            English[cells[3]] = cells[7];
        }

        static ExpansionDef Expansion(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            ExpansionDef found;
            if (!Expansions.TryGetValue(name, out found))
                Expansions[name] = found = new ExpansionDef { nameToken = name + "_NAME", enabledChoice = new RuleChoiceDef() };
            return found;
        }

        static CharacterBody Body(string[] cells, bool survivor)
        {
            var prefab = new GameObject(cells[1]);
            // A prefab is an asset, not part of the scene.
            GameObject.Roots.Remove(prefab);
            prefab.SetActive(false);
            var body = prefab.AddComponent<CharacterBody>();
            Func<int, float> number = index => float.Parse(cells[index], CultureInfo.InvariantCulture);
            body.baseNameToken = cells[2];
            body.bodyIndex = (BodyIndex)Bodies.Count;
            body.baseMaxHealth = number(3); body.levelMaxHealth = number(4);
            body.baseRegen = number(5); body.levelRegen = number(6);
            body.baseDamage = number(7); body.levelDamage = number(8);
            body.baseArmor = number(9); body.levelArmor = number(10);
            body.baseCrit = number(11); body.baseMoveSpeed = number(12); body.baseAttackSpeed = number(13);
            Func<int, GenericSkill> skill = index =>
            {
                string[] parts = cells.Length > index ? cells[index].Split('|') : new string[0];
                return parts.Length < 2 ? null : new GenericSkill { baseSkill = new SkillDef { skillName = parts[0], skillNameToken = parts[1] } };
            };
            body.skillLocator = new SkillLocator { primary = skill(14), secondary = skill(15), utility = skill(16), special = skill(17) };
            if (survivor) Survivors.Add(new SurvivorDef { cachedName = cells[1], bodyPrefab = prefab, survivorIndex = (SurvivorIndex)Survivors.Count });
            return body;
        }
    }

    public static class ItemCatalog
    {
        public static ItemDef[] allItemDefs { get { return GameData.Items.ToArray(); } }
        public static ItemDef GetItemDef(ItemIndex index) { return index >= 0 && (int)index < GameData.Items.Count ? GameData.Items[(int)index] : null; }
    }

    public static class EquipmentCatalog
    {
        public static EquipmentDef[] equipmentDefs { get { return GameData.Equipment.ToArray(); } }
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) { return index >= 0 && (int)index < GameData.Equipment.Count ? GameData.Equipment[(int)index] : null; }
    }

    /// <summary>Items first, then equipment, one pickup each.</summary>
    public static class PickupCatalog
    {
        public static PickupIndex FindPickupIndex(ItemIndex index) { return new PickupIndex((int)index); }
        public static PickupIndex FindPickupIndex(EquipmentIndex index) { return new PickupIndex(GameData.Items.Count + (int)index); }

        public static PickupDef GetPickupDef(PickupIndex index)
        {
            int value = index.value, items = GameData.Items.Count;
            if (value < 0 || value >= items + GameData.Equipment.Count) return null;
            // Each call builds a new PickupDef, so two results for one index are never the same
            // object, unlike the game's catalogue entries.
            return value < items ? new PickupDef { itemIndex = (ItemIndex)value } : new PickupDef { equipmentIndex = (EquipmentIndex)(value - items) };
        }
    }

    /// <summary>Holds the game's English text only; the language name is what the host sets.</summary>
    public static class Language
    {
        public static string currentLanguageName = "pt-BR";
        public static string GetString(string token)
        {
            string text;
            return token != null && GameData.English.TryGetValue(token, out text) ? text : token;
        }
    }

    public class RuleBook
    {
        public readonly HashSet<RuleChoiceDef> inactive = new HashSet<RuleChoiceDef>();
        /// <summary>
        /// Every choice counts as active unless the host lists it in inactive, whereas the game's
        /// rule book reports the choices actually made.
        /// </summary>
        public bool IsChoiceActive(RuleChoiceDef choice) { return !inactive.Contains(choice); }
    }

    public class PreGameController
    {
        public static PreGameController instance;
        public RuleBook readOnlyRuleBook;
    }

    public class Run
    {
        public static Run instance;
        public RuleBook ruleBook;
        public float difficultyCoefficient = 1f;
        public int stageClearCount;
        public bool IsExpansionEnabled(ExpansionDef expansion) { return expansion == null || ruleBook.IsChoiceActive(expansion.enabledChoice); }
        /// <summary>
        /// Availability depends only on the required expansion here, not on the run's set of
        /// available items as in the game.
        /// </summary>
        public bool IsItemAvailable(ItemIndex index) { ItemDef def = ItemCatalog.GetItemDef(index); return def != null && IsExpansionEnabled(def.requiredExpansion); }
        public bool IsEquipmentAvailable(EquipmentIndex index) { EquipmentDef def = EquipmentCatalog.GetEquipmentDef(index); return def != null && IsExpansionEnabled(def.requiredExpansion); }
    }

    public class ArtifactDef { public string cachedName; }

    public static class RoR2Content
    {
        public static class Artifacts
        {
            public static readonly ArtifactDef Swarms = new ArtifactDef { cachedName = "Swarms" };
            public static readonly ArtifactDef Sacrifice = new ArtifactDef { cachedName = "Sacrifice" };
            public static readonly ArtifactDef Glass = new ArtifactDef { cachedName = "Glass" };
        }
    }

    public class RunArtifactManager
    {
        public static RunArtifactManager instance;
        public readonly HashSet<ArtifactDef> enabled = new HashSet<ArtifactDef>();
        public bool IsArtifactEnabled(ArtifactDef artifact) { return enabled.Contains(artifact); }
    }

    public class LocalUser { public CharacterBody cachedBody; }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsers = new List<LocalUser>();
        public static ReadOnlyCollection<LocalUser> readOnlyLocalUsersList { get { return localUsers.AsReadOnly(); } }
    }

    public static class SurvivorCatalog
    {
        public static SurvivorIndex GetSurvivorIndexFromBodyIndex(BodyIndex index)
        {
            SurvivorDef found = GameData.Survivors.FirstOrDefault(survivor => survivor.bodyPrefab.GetComponent<CharacterBody>().bodyIndex == index);
            return found == null ? SurvivorIndex.None : found.survivorIndex;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken;
        public BodyIndex bodyIndex;
        public float level = 1f, baseMaxHealth, levelMaxHealth, baseRegen, levelRegen, baseDamage, levelDamage, baseArmor, levelArmor, baseCrit, levelCrit, baseMoveSpeed, baseAttackSpeed;
        public SkillLocator skillLocator;
        public HealthComponent healthComponent;
        public CharacterMotor characterMotor;
        public Inventory inventory;
        public bool isSprinting, isBoss;
        /// <summary>
        /// These stats come from base and per-level values only, and items and buffs change
        /// nothing, unlike the game's recalculated stats. At level 3 with baseDamage 12 and
        /// levelDamage 2.4, damage is 12 + 2.4 × 2 = 16.8.
        /// </summary>
        public float damage { get { return baseDamage + levelDamage * (level - 1f); } }
        public float crit { get { return baseCrit + levelCrit * (level - 1f); } }
        public float maxHealth { get { return baseMaxHealth + levelMaxHealth * (level - 1f); } }
        /// <summary>
        /// Read from the object's own position, not from a separate core transform as in the game.
        /// </summary>
        public Vector3 corePosition { get { return transform.position; } }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, fullHealth = 100f;
        public bool alive { get { return health > 0f; } }
        /// <summary>
        /// Shield and barrier are not modelled, so the combined values equal plain health: 50 of
        /// 100 health gives a fraction of 0.5.
        /// </summary>
        public float fullCombinedHealth { get { return fullHealth; } }
        public float combinedHealthFraction { get { return fullHealth > 0f ? health / fullHealth : 0f; } }
    }

    public class CharacterMotor : MonoBehaviour { public Vector3 velocity; }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
        public event Action onInventoryChanged;

        public int GetItemCount(ItemIndex index) { int count; return counts.TryGetValue(index, out count) ? count : 0; }
        /// <summary>
        /// Counts change wherever this is called, with none of the game's server-only check.
        /// </summary>
        public void GiveItem(ItemIndex index, int count = 1) { counts[index] = Math.Max(0, GetItemCount(index) + count); Changed(); }
        public void RemoveItem(ItemIndex index, int count = 1) { GiveItem(index, -count); }
        public void SetEquipmentIndex(EquipmentIndex index) { currentEquipmentIndex = index; Changed(); }
        void Changed() { if (onInventoryChanged != null) onInventoryChanged(); }
    }

    public class ScrapperController : MonoBehaviour { }

    public class DamageDealtMessage
    {
        public GameObject attacker, victim;
        public float damage;
        public bool crit;
        public Vector3 position;
        public DamageColorIndex damageColorIndex;
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageDealtMessage> onClientDamageNotified;
        public static void ClientDamageNotified(DamageDealtMessage message) { if (onClientDamageNotified != null) onClientDamageNotified(message); }
    }

    public static class Chat
    {
        /// <summary>
        /// Writes to the console instead of the game's chat window.
        /// </summary>
        public static void AddMessage(string message) { Console.WriteLine("[Chat] " + message); }
    }
}
