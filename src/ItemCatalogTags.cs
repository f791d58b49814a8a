/*
 * Maps item and equipment tokens to arrays of BuildTag categories, held in two fixed,
 * case-insensitive tables: one for items and one for equipment. A caller asks For with a token and
 * a flag saying which table to search. The result is either the stored array for that token or an
 * empty array, never null. The two Known…Tokens properties expose each table's keys so other code
 * can enumerate every token that has tags. Both tables are filled once when the class is first
 * used, and nothing in the class changes them afterwards.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace RoR2BuildAssistant
{
    /// <summary>
    /// Tags internas por item e por equipamento, indexadas pelo token sem
    /// distinção de maiúsculas.
    /// </summary>
    internal static class ItemCatalogTags
    {
        /// <summary>
        /// Item tokens are written in upper case, but the OrdinalIgnoreCase comparer makes lookups
        /// ignore case, so "syringe", "Syringe" and "SYRINGE" all find the same entry. The
        /// comparison is ordinal, so it does not depend on the current culture. Entries use
        /// index-initializer syntax, which calls the indexer setter. A token listed twice would
        /// therefore replace its earlier entry silently instead of throwing at type initialization,
        /// so a duplicate shows up only as lost tags. Each token can carry one or more tags. A tag
        /// can repeat across many tokens, but within one array each tag appears once.
        /// </summary>
        private static readonly Dictionary<string, BuildTag[]> ItemTags =
            new Dictionary<string, BuildTag[]>(StringComparer.OrdinalIgnoreCase)
            {
//── itens ──
                ["SYRINGE"] = new[] { BuildTag.AttackSpeed },
                ["ATTACKSPEEDANDMOVESPEED"] = new[] { BuildTag.AttackSpeed, BuildTag.Mobility },
                ["ATTACKSPEEDONCRIT"] = new[] { BuildTag.AttackSpeed, BuildTag.Crit },
                ["WARCRYONMULTIKILL"] = new[] { BuildTag.AttackSpeed, BuildTag.OnKill, BuildTag.Mobility },
                ["ATTACKSPEEDPERNEARBYALLYORENEMY"] = new[] { BuildTag.AttackSpeed },
                ["CRITGLASSES"] = new[] { BuildTag.Crit },
                ["CRITGLASSESVOID"] = new[] { BuildTag.Crit, BuildTag.Damage },
                ["CRITDAMAGE"] = new[] { BuildTag.Crit, BuildTag.Damage },
                ["CRITATLOWERELEVATION"] = new[] { BuildTag.Crit },
                ["HEALONCRIT"] = new[] { BuildTag.Healing, BuildTag.Crit },
                ["COOLDOWNONCRIT"] = new[] { BuildTag.Cooldown, BuildTag.Crit },
                ["MISSILE"] = new[] { BuildTag.OnHit, BuildTag.Damage },
                ["MISSILEVOID"] = new[] { BuildTag.OnHit, BuildTag.Damage },
                ["MOREMISSILE"] = new[] { BuildTag.OnHit, BuildTag.Damage },
                ["CHAINLIGHTNING"] = new[] { BuildTag.OnHit, BuildTag.AreaDamage },
                ["CHAINLIGHTNINGVOID"] = new[] { BuildTag.OnHit, BuildTag.AreaDamage },
                ["STICKYBOMB"] = new[] { BuildTag.OnHit, BuildTag.Damage },
                ["BLEEDONHIT"] = new[] { BuildTag.OnHit, BuildTag.BossDamage },
                ["BLEEDONHITVOID"] = new[] { BuildTag.OnHit, BuildTag.BossDamage },
                ["BLEEDONHITANDEXPLODE"] = new[] { BuildTag.OnHit, BuildTag.AreaDamage },
                ["STUNCHANCEONHIT"] = new[] { BuildTag.OnHit },
                ["SLOWONHIT"] = new[] { BuildTag.OnHit },
                ["SLOWONHITVOID"] = new[] { BuildTag.OnHit },
                ["BOUNCENEARBY"] = new[] { BuildTag.OnHit, BuildTag.AreaDamage },
                ["CLOVER"] = new[] { BuildTag.OnHit },
                ["CLOVERVOID"] = new[] { BuildTag.OnHit },
                ["FIREBALLSONHIT"] = new[] { BuildTag.OnHit, BuildTag.BossDamage },
                ["LIGHTNINGSTRIKEONHIT"] = new[] { BuildTag.OnHit, BuildTag.BossDamage },
                ["FIRERING"] = new[] { BuildTag.OnHit, BuildTag.BossDamage },
                ["ICERING"] = new[] { BuildTag.OnHit, BuildTag.BossDamage },
                ["ELEMENTALRINGS"] = new[] { BuildTag.OnHit, BuildTag.BossDamage },
                ["ELEMENTALRINGVOID"] = new[] { BuildTag.OnHit, BuildTag.BossDamage },
                ["PRIMARYSKILLSHURIKEN"] = new[] { BuildTag.OnHit, BuildTag.Damage },
                ["PERMANENTDEBUFFONHIT"] = new[] { BuildTag.OnHit, BuildTag.BossDamage },
                ["STUNANDPIERCE"] = new[] { BuildTag.OnHit },
                ["ARMORREDUCTIONONHIT"] = new[] { BuildTag.BossDamage, BuildTag.OnHit },
                ["CROWBAR"] = new[] { BuildTag.BossDamage, BuildTag.Damage },
                ["BOSSDAMAGEBONUS"] = new[] { BuildTag.BossDamage, BuildTag.Damage },
                ["DEATHMARK"] = new[] { BuildTag.BossDamage, BuildTag.Damage },
                ["FRAGILEDAMAGEBONUS"] = new[] { BuildTag.Damage },
                ["INCREASEPRIMARYDAMAGE"] = new[] { BuildTag.Damage },
                ["LUNARDAGGER"] = new[] { BuildTag.Damage },
                ["LASERTURBINE"] = new[] { BuildTag.Damage, BuildTag.Cooldown },
                ["NEARBYDAMAGEBONUS"] = new[] { BuildTag.Melee, BuildTag.Damage },
                ["SHOCKNEARBY"] = new[] { BuildTag.Melee, BuildTag.AreaDamage },
                ["THORNS"] = new[] { BuildTag.Melee, BuildTag.Defense },
                ["BEHEMOTH"] = new[] { BuildTag.AreaDamage, BuildTag.Damage },
                ["ICICLE"] = new[] { BuildTag.AreaDamage, BuildTag.OnKill },
                ["METEORATTACKONHIGHDAMAGE"] = new[] { BuildTag.AreaDamage, BuildTag.Damage },
                ["EXPLODEONDEATH"] = new[] { BuildTag.AreaDamage, BuildTag.OnKill },
                ["EXPLODEONDEATHVOID"] = new[] { BuildTag.AreaDamage, BuildTag.Damage },
                ["IGNITEONKILL"] = new[] { BuildTag.AreaDamage, BuildTag.OnKill },
                ["STRENGTHENBURN"] = new[] { BuildTag.AreaDamage, BuildTag.Damage },
                ["HEADHUNTER"] = new[] { BuildTag.OnKill },
                ["KILLELITEFRENZY"] = new[] { BuildTag.OnKill, BuildTag.Cooldown },
                ["EXECUTELOWHEALTHELITE"] = new[] { BuildTag.OnKill, BuildTag.BossDamage },
                ["INCREASEDAMAGEONMULTIKILL"] = new[] { BuildTag.OnKill, BuildTag.Damage },
                ["MOVESPEEDONKILL"] = new[] { BuildTag.OnKill, BuildTag.Mobility },
                ["ALIENHEAD"] = new[] { BuildTag.Cooldown },
                ["BANDOLIER"] = new[] { BuildTag.Cooldown },
                ["SECONDARYSKILLMAGAZINE"] = new[] { BuildTag.SecondaryCharge },
                ["UTILITYSKILLMAGAZINE"] = new[] { BuildTag.UtilityCharge, BuildTag.Cooldown },
                ["EQUIPMENTMAGAZINE"] = new[] { BuildTag.Equipment },
                ["EQUIPMENTMAGAZINEVOID"] = new[] { BuildTag.Equipment, BuildTag.Cooldown },
                ["TALISMAN"] = new[] { BuildTag.Equipment, BuildTag.OnKill },
                ["ENERGIZEDONEQUIPMENTUSE"] = new[] { BuildTag.Equipment, BuildTag.AttackSpeed },
                ["AUTOCASTEQUIPMENT"] = new[] { BuildTag.Equipment },
                ["HOOF"] = new[] { BuildTag.Mobility },
                ["FEATHER"] = new[] { BuildTag.Mobility },
                ["SPRINTBONUS"] = new[] { BuildTag.Mobility },
                ["SPRINTOUTOFCOMBAT"] = new[] { BuildTag.Mobility },
                ["JUMPBOOST"] = new[] { BuildTag.Mobility },
                ["SPEEDBOOSTPICKUP"] = new[] { BuildTag.Mobility },
                ["PHASING"] = new[] { BuildTag.Defense, BuildTag.Mobility },
                ["BEAR"] = new[] { BuildTag.Defense },
                ["BEARVOID"] = new[] { BuildTag.Defense },
                ["PERSONALSHIELD"] = new[] { BuildTag.Defense },
                ["SHIELDBOOSTER"] = new[] { BuildTag.Defense },
                ["FLATHEALTH"] = new[] { BuildTag.Defense },
                ["BARRIERONKILL"] = new[] { BuildTag.Defense, BuildTag.OnKill },
                ["BARRIERONOVERHEAL"] = new[] { BuildTag.Defense, BuildTag.Healing },
                ["BARRIERONCOOLDOWN"] = new[] { BuildTag.Defense, BuildTag.Cooldown },
                ["SPRINTARMOR"] = new[] { BuildTag.Defense },
                ["OUTOFCOMBATARMOR"] = new[] { BuildTag.Defense },
                ["REPULSIONARMORPLATE"] = new[] { BuildTag.Defense },
                ["INFUSION"] = new[] { BuildTag.Defense, BuildTag.OnKill },
                ["KNURL"] = new[] { BuildTag.Defense, BuildTag.Healing },
                ["PEARL"] = new[] { BuildTag.Defense },
                ["SHINYPEARL"] = new[] { BuildTag.Defense, BuildTag.Damage },
                ["EXTRALIFE"] = new[] { BuildTag.Defense },
                ["EXTRALIFEVOID"] = new[] { BuildTag.Defense },
                ["NOVAONLOWHEALTH"] = new[] { BuildTag.Defense, BuildTag.AreaDamage },
                ["DELAYEDDAMAGE"] = new[] { BuildTag.Defense },
                ["TELEPORTONLOWHEALTH"] = new[] { BuildTag.Defense },
                ["IMMUNETODEBUFF"] = new[] { BuildTag.Defense },
                ["CAPTAINDEFENSEMATRIX"] = new[] { BuildTag.Defense },
                ["BOOSTALLSTATS"] = new[] { BuildTag.Defense, BuildTag.Damage },
                ["SEED"] = new[] { BuildTag.Healing, BuildTag.OnHit },
                ["MUSHROOM"] = new[] { BuildTag.Healing },
                ["MUSHROOMVOID"] = new[] { BuildTag.Healing },
                ["TOOTH"] = new[] { BuildTag.Healing, BuildTag.OnKill },
                ["MEDKIT"] = new[] { BuildTag.Healing },
                ["HEALWHILESAFE"] = new[] { BuildTag.Healing },
                ["HEALINGPOTION"] = new[] { BuildTag.Healing, BuildTag.Defense },
                ["INCREASEHEALING"] = new[] { BuildTag.Healing },
                ["NOVAONHEAL"] = new[] { BuildTag.Healing, BuildTag.AreaDamage },
                ["TPHEALINGNOVA"] = new[] { BuildTag.Healing },
                ["PARENTEGG"] = new[] { BuildTag.Healing, BuildTag.Defense },
                ["SIPHONONLOWHEALTH"] = new[] { BuildTag.Healing, BuildTag.AreaDamage },
                ["DAGGER"] = new[] { BuildTag.Allies, BuildTag.OnKill },
                ["GHOSTONKILL"] = new[] { BuildTag.Allies, BuildTag.OnKill },
                ["SQUIDTURRET"] = new[] { BuildTag.Allies },
                ["DRONEWEAPONS"] = new[] { BuildTag.Allies },
                ["BEETLEGLAND"] = new[] { BuildTag.Allies },
                ["ROBOBALLBUDDY"] = new[] { BuildTag.Allies },
                ["TITANGOLDDURINGTP"] = new[] { BuildTag.Allies },
                ["MINORCONSTRUCTONKILL"] = new[] { BuildTag.Allies, BuildTag.OnKill },
                ["WARDONLEVEL"] = new[] { BuildTag.AttackSpeed, BuildTag.Allies },
                ["FIREWORK"] = new[] { BuildTag.AreaDamage },
                ["FALLBOOTS"] = new[] { BuildTag.AreaDamage, BuildTag.Mobility },
                ["SPRINTWISP"] = new[] { BuildTag.Mobility, BuildTag.Damage },
                ["SHIELDONLY"] = new[] { BuildTag.Defense },
                ["PROTECTIONPOTION"] = new[] { BuildTag.Defense },
                ["REPEATHEAL"] = new[] { BuildTag.Healing },
                ["INTERSTELLARDESKPLANT"] = new[] { BuildTag.Healing, BuildTag.OnKill },
                ["ANCESTRALINCUBATOR"] = new[] { BuildTag.Allies, BuildTag.OnKill },
                ["RANDOMDAMAGEZONE"] = new[] { BuildTag.Damage },
                ["RANDOMEQUIPMENTTRIGGER"] = new[] { BuildTag.Equipment },
                ["LUNARSUN"] = new[] { BuildTag.AreaDamage },
                ["LUNARBADLUCK"] = new[] { BuildTag.Cooldown },
                ["HALFSPEEDDOUBLEHEALTH"] = new[] { BuildTag.Defense },
                ["HALFATTACKSPEEDHALFCOOLDOWNS"] = new[] { BuildTag.Cooldown },
                ["LUNARPRIMARYREPLACEMENT"] = new[] { BuildTag.OnHit, BuildTag.Damage },
                ["LUNARSECONDARYREPLACEMENT"] = new[] { BuildTag.AreaDamage },
                ["LUNARUTILITYREPLACEMENT"] = new[] { BuildTag.Defense, BuildTag.Mobility },
                ["LUNARSPECIALREPLACEMENT"] = new[] { BuildTag.BossDamage },
                ["VOIDMEGACRABITEM"] = new[] { BuildTag.Allies },
                ["BARRAGEONBOSS"] = new[] { BuildTag.BossDamage },
                ["KNOCKBACKHITENEMIES"] = new[] { BuildTag.OnHit },
                ["TRIGGERENEMYDEBUFFS"] = new[] { BuildTag.OnHit, BuildTag.OnKill },
                ["DRONESDROPDYNAMITE"] = new[] { BuildTag.Allies },
                ["EXTRAEQUIPMENT"] = new[] { BuildTag.Equipment },
                ["JUMPDAMAGESTRIKE"] = new[] { BuildTag.Mobility, BuildTag.AreaDamage },
                ["PHYSICSPROJECTILE"] = new[] { BuildTag.Allies, BuildTag.Mobility },
                ["POWERCUBE"] = new[] { BuildTag.Defense },
                ["POWERORB"] = new[] { BuildTag.AttackSpeed },
                ["POWERPYRAMID"] = new[] { BuildTag.Mobility },
                ["SHAREDSUFFERING"] = new[] { BuildTag.AreaDamage, BuildTag.BossDamage },
                ["SHOCKDAMAGEAURA"] = new[] { BuildTag.AttackSpeed, BuildTag.Crit, BuildTag.Allies },
                ["SPEEDONPICKUP"] = new[] { BuildTag.AttackSpeed, BuildTag.Damage },
                ["COOKEDSTEAK"] = new[] { BuildTag.Defense },
                ["BONUSHEALTHBOOST"] = new[] { BuildTag.Healing, BuildTag.Defense },
                ["STEW"] = new[] { BuildTag.Healing, BuildTag.Damage },
                ["ULTIMATEMEAL"] = new[] { BuildTag.OnHit },
                ["WYRMONHIT"] = new[] { BuildTag.OnHit, BuildTag.Damage },
                ["RECHARGEABLEJUMP"] = new[] { BuildTag.Mobility, BuildTag.Defense },
                ["MUSHSHOT"] = new[] { BuildTag.AreaDamage, BuildTag.Mobility },
                ["WISPONKILL"] = new[] { BuildTag.OnKill, BuildTag.AreaDamage },
                ["BLIGHTZONE"] = new[] { BuildTag.AreaDamage },
                ["SPRINTDAMAGE"] = new[] { BuildTag.Mobility, BuildTag.Damage },
                ["GHOSTBLADES"] = new[] { BuildTag.Healing, BuildTag.Damage },
                ["CAUSTICPHEROMONES"] = new[] { BuildTag.OnHit, BuildTag.AreaDamage },
                ["DREAMDEMON"] = new[] { BuildTag.OnHit, BuildTag.Damage },
                ["SANGUINECHALICE"] = new[] { BuildTag.OnHit, BuildTag.Healing },
                ["VENGEFULSPIRIT"] = new[] { BuildTag.Defense, BuildTag.AttackSpeed },
                ["LOWHEALTHORBSPAWNER"] = new[] { BuildTag.Defense },
                ["GOLDENGOOSE"] = new[] { BuildTag.Damage, BuildTag.AreaDamage },
                ["VILECENSER"] = new[] { BuildTag.OnHit, BuildTag.AreaDamage },
                ["CURSEDBOOK_SPELL_CLARITY"] = new[] { BuildTag.Cooldown },
                ["CURSEDBOOK_SPELL_PURIFY"] = new[] { BuildTag.BossDamage, BuildTag.AreaDamage },
                ["CURSEDBOOK_SPELL_TEAMINVISIBILITY"] = new[] { BuildTag.Defense, BuildTag.Mobility },
                ["CURSEDBOOK_SPELL_SUMMONFERALTODDLERS"] = new[] { BuildTag.Allies },
                ["CURSEDBOOK_SPELL_WARPGATE"] = new[] { BuildTag.Mobility, BuildTag.AreaDamage },
            };

        /// <summary>
        /// Kept separate from ItemTags so the same token text could carry different tags as an item
        /// and as equipment. For searches only the table chosen by its flag. For example,
        /// "LIGHTNING" exists only here, so For("LIGHTNING", false) finds nothing even though
        /// ItemTags holds the different key "CHAINLIGHTNING". It uses the same case-insensitive
        /// ordinal comparer, so equipment lookups behave the same way as item lookups.
        /// </summary>
        private static readonly Dictionary<string, BuildTag[]> EquipmentTags =
            new Dictionary<string, BuildTag[]>(StringComparer.OrdinalIgnoreCase)
            {
//── equipamentos ──
                ["LIGHTNING"] = new[] { BuildTag.BossDamage, BuildTag.AreaDamage },
                ["BFG"] = new[] { BuildTag.AreaDamage, BuildTag.BossDamage },
                ["COMMANDMISSILE"] = new[] { BuildTag.AreaDamage, BuildTag.Damage },
                ["CRITONUSE"] = new[] { BuildTag.Crit, BuildTag.AttackSpeed },
                ["CLEANSE"] = new[] { BuildTag.Defense },
                ["GAINARMOR"] = new[] { BuildTag.Defense },
                ["FIREBALLDASH"] = new[] { BuildTag.Mobility, BuildTag.AreaDamage },
                ["JETPACK"] = new[] { BuildTag.Mobility },
                ["GOLDGAT"] = new[] { BuildTag.Damage, BuildTag.OnHit },
                ["BLACKHOLE"] = new[] { BuildTag.AreaDamage },
                ["METEOR"] = new[] { BuildTag.AreaDamage },
                ["MOLOTOV"] = new[] { BuildTag.AreaDamage },
                ["DEATHPROJECTILE"] = new[] { BuildTag.AreaDamage },
                ["BURNNEARBY"] = new[] { BuildTag.AreaDamage, BuildTag.Healing },
                ["SAWMERANG"] = new[] { BuildTag.Damage, BuildTag.OnHit },
                ["GHOSTGUN"] = new[] { BuildTag.BossDamage, BuildTag.Damage },
                ["BOSSHUNTER"] = new[] { BuildTag.BossDamage, BuildTag.OnKill },
                ["TONIC"] = new[] { BuildTag.AttackSpeed, BuildTag.Damage },
                ["TEAMWARCRY"] = new[] { BuildTag.AttackSpeed, BuildTag.Allies },
                ["FRUIT"] = new[] { BuildTag.Healing },
                ["PASSIVEHEALING"] = new[] { BuildTag.Healing },
                ["LIFESTEALONHIT"] = new[] { BuildTag.Healing, BuildTag.Damage },
                ["DRONEBACKUP"] = new[] { BuildTag.Allies },
                ["GUMMYCLONE"] = new[] { BuildTag.Allies },
                ["SOULJAR"] = new[] { BuildTag.Allies },
                ["GROUNDENEMIES"] = new[] { BuildTag.AreaDamage },
                ["PARRY"] = new[] { BuildTag.Defense },
                ["DRONESHOCKDAMAGE"] = new[] { BuildTag.OnHit, BuildTag.Allies },
                ["IRRADIATINGLASER"] = new[] { BuildTag.AreaDamage },
                ["CRIPPLEWARD"] = new[] { BuildTag.Defense },
                ["VENDINGMACHINE"] = new[] { BuildTag.Healing, BuildTag.AreaDamage },
                ["GATEWAY"] = new[] { BuildTag.Mobility },
            };

        /// <summary>
        /// Returns the dictionary's live key collection, not a copy. Keys come back in their stored
        /// upper-case spelling. Dictionary enumeration order is not specified, so callers should
        /// not rely on the order of the written entries. Because the table is never modified after
        /// initialization, enumerating these keys cannot be interrupted by a collection-changed
        /// exception from this class.
        /// </summary>
        internal static IEnumerable<string> KnownItemTokens { get { return ItemTags.Keys; } }
        /// <summary>
        /// The equipment counterpart of KnownItemTokens: the live key collection of EquipmentTags,
        /// in upper-case spelling and unspecified order. Tokens listed here give non-empty results
        /// only from For(token, true). Passing them with false searches the item table instead.
        /// </summary>
        internal static IEnumerable<string> KnownEquipmentTokens { get { return EquipmentTags.Keys; } }

        /// <summary>
        /// Looks up a token's tags in exactly one table, with no fallback to the other. For
        /// example, For("syringe", false) searches ItemTags, matches "SYRINGE" ignoring case, and
        /// returns the stored array holding AttackSpeed. For("SYRINGE", true) searches
        /// EquipmentTags, finds no key and returns an empty array. On a hit the caller gets the
        /// same array instance the table holds. Writing into it would change the tags every later
        /// caller sees, so callers must treat the result as read-only.
        /// </summary>
        public static BuildTag[] For(string token, bool equipment)
        {
            BuildTag[] tags;
            // The flag alone decides the table. An equipment token passed with false, or an item
            // token passed with true, simply misses and yields the empty result rather than an
            // error.
            Dictionary<string, BuildTag[]> pool = equipment ? EquipmentTags : ItemTags;
            // A null token is replaced before the lookup because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key. With the substitution, a null token just
            // misses. A miss allocates a new zero-length array on each call, so callers can always
            // iterate or read Length without a null check. A hit returns the shared stored array.
            return pool.TryGetValue(token ?? string.Empty, out tags) ? tags : new BuildTag[0];
        }
    }
}
