/*
 * Feeds the game's item picker into the plugin and supplies the static per-survivor data that
 * build advice is scored from. Two Harmony postfixes run after PickupPickerPanel sets its options
 * and after it refreshes a button. Each forwards the panel and the original argument to
 * Plugin.Instance when one is set. SurvivorBuilds maps a survivor key to a fixed array of build
 * archetypes, each made by BuildEngine.Signature from damage, survival and mobility weights and a
 * list of item tokens. SurvivorProfiles maps the same 21 keys to tag weights on a 1 to 9 scale and
 * a focus sentence, and falls back to a neutral profile for any other survivor. Both tables are
 * built once, in static initializers, and callers get the stored objects rather than copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2BuildAssistant
{
    /// <summary>
    /// The target method is named by a string, so the compiler does not check it; if
    /// PickupPickerPanel has no method called SetPickupOptions, Harmony cannot apply this patch.
    /// </summary>
    [HarmonyPatch(typeof(PickupPickerPanel), "SetPickupOptions")]
    internal static class SelectionPickerPatch
    {
        /// <summary>
        /// As a postfix this runs after the original SetPickupOptions has finished, so the panel
        /// already holds the new options when the plugin sees them. Harmony binds __instance to the
        /// panel and binds options to the original parameter of the same name, so this parameter's
        /// name must keep matching the original's.
        /// </summary>
        [HarmonyPostfix]
        private static void AfterSetPickupOptions(PickupPickerPanel __instance, PickupPickerController.Option[] options)
        {
            // The null check skips the forward whenever no Plugin instance is set, so a picker
            // opened at such a time gets no extra handling and throws nothing from here.
            if (Plugin.Instance != null) Plugin.Instance.SetSelectionOptions(options, __instance);
        }
    }

    /// <summary>
    /// Also targets a method by string name, so a missing UpdateButtonUI on PickupPickerPanel
    /// leaves this patch unapplied rather than failing the build.
    /// </summary>
    [HarmonyPatch(typeof(PickupPickerPanel), "UpdateButtonUI")]
    internal static class PickerButtonTooltipPatch
    {
        /// <summary>
        /// __0 asks Harmony for the original's first argument by position, so this postfix does not
        /// depend on what that parameter is called; its type still has to be int to bind.
        /// </summary>
        [HarmonyPostfix]
        private static void AfterUpdateButtonUI(PickupPickerPanel __instance, int __0)
        {
            // Runs after the original has refreshed the button, so whatever SetPickerButtonTooltip
            // changes sits on top of the game's own update for that same call.
            if (Plugin.Instance != null) Plugin.Instance.SetPickerButtonTooltip(__instance, __0);
        }
    }

    /// <summary>
    /// Read-only lookup of hand-written build archetypes per survivor key. For is the only public
    /// member; B, Must and WithCore are private helpers that keep the table below compact.
    /// </summary>
    internal static class SurvivorBuilds
    {
        /// <summary>
        /// Passes its arguments straight to BuildEngine.Signature in the same order. In the table
        /// the three numbers are the damage, survival and mobility weights, running from 0.2 up to
        /// 1.6, and the trailing strings are item tokens.
        /// </summary>
        private static BuildArchetype B(string key, string name, string why, double damage, double survival, double mobility, params string[] tokens)
        {
            return BuildEngine.Signature(key, name, why, damage, survival, mobility, tokens);
        }

        /// <summary>
        /// Replaces Must with the given tokens rather than adding to them, then hands back the same
        /// build so the call can wrap a B call inline. In the table only hun_velocista uses it,
        /// with six tokens that also appear at the head of its own main token list.
        /// </summary>
        private static BuildArchetype Must(BuildArchetype build, params string[] tokens) { build.Must = tokens; return build; }
        /// <summary>
        /// Declared as an extension method, but the table calls it as a plain static call wrapped
        /// around Must. Like Must it overwrites the field; hun_velocista sets four Core tokens,
        /// SYRINGE, ATTACKSPEEDANDMOVESPEED, CRITGLASSES and ATTACKSPEEDONCRIT, each also present
        /// in its main list.
        /// </summary>
        private static BuildArchetype WithCore(this BuildArchetype build, params string[] tokens) { build.Core = tokens; return build; }

        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so "commando" finds the COMMANDO entry. The
        /// collection initializer calls Add, which throws on a repeated key, and that would surface
        /// as a TypeInitializationException on the first use of SurvivorBuilds. Each survivor has
        /// one to four archetypes: HUNTRESS has four, while DRIFTER, DRONETECH, ENFORCER and
        /// ACOLYTE have one each. Every archetype starts with its own id string, then the name and
        /// why text in Portuguese, and the array order is the order For returns.
        /// </summary>
        private static readonly Dictionary<string, BuildArchetype[]> All = new Dictionary<string, BuildArchetype[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "COMMANDO", new[]
            {
                B("cmd_rajada", "Rajada de efeitos",
                    "Tiro Duplo acerta muito e sempre ativa efeitos: cada Seringa multiplica tudo.",
                    1.3, 0.6, 0.35, "SYRINGE", "CRITGLASSES", "BLEEDONHIT", "STICKYBOMB", "MISSILE", "CHAINLIGHTNING", "ATTACKSPEEDONCRIT", "HEALONCRIT", "BEHEMOTH", "CLOVER", "SEED"),
                B("cmd_fogo", "Fogo e explosões",
                    "Abates incendeiam o grupo; bom para limpar a tela no meio da partida.",
                    1.2, 0.6, 0.35, "IGNITEONKILL", "EXPLODEONDEATH", "SYRINGE", "CRITGLASSES", "STRENGTHENBURN", "BEHEMOTH", "DAGGER", "FIREBALLSONHIT"),
                B("cmd_marca", "Sangue e Marca Fatal",
                    "Sangramento mais Marca Fatal e Justiça: derrete chefes sem precisar de crítico.",
                    1.4, 0.5, 0.3, "BLEEDONHIT", "DEATHMARK", "SYRINGE", "SLOWONHIT", "ARMORREDUCTIONONHIT", "BLEEDONHITANDEXPLODE", "CHAINLIGHTNING", "BOSSDAMAGEBONUS")
            } },
            { "HUNTRESS", new[]
            {
                WithCore(Must(B("hun_velocista", "Velocista vampira",
                    "Super velocidade, roubo de vida em cada flecha e muito dano, com proteção contra golpe fatal de chefe. Equipamento ideal: Sanguessuga Supermassiva.",
                    1.4, 0.8, 1.1,
                    "SEED", "HEALONCRIT", "GHOSTBLADES", "HOOF", "DELAYEDDAMAGE", "EXTRALIFE",
                    "CRITGLASSES", "SYRINGE", "ATTACKSPEEDANDMOVESPEED", "SPRINTBONUS", "SPEEDBOOSTPICKUP",
                    "JUMPDAMAGESTRIKE", "MOVESPEEDONKILL", "FEATHER", "ATTACKSPEEDONCRIT", "ATTACKSPEEDPERNEARBYALLYORENEMY",
                    "INCREASEDAMAGEONMULTIKILL", "CHAINLIGHTNING", "BEHEMOTH", "CRITDAMAGE", "BOOSTALLSTATS",
                    "SANGUINECHALICE", "SPRINTDAMAGE", "TELEPORTONLOWHEALTH"),
                    "SEED", "HEALONCRIT", "GHOSTBLADES", "HOOF", "DELAYEDDAMAGE", "EXTRALIFE"),
                    "SYRINGE", "ATTACKSPEEDANDMOVESPEED", "CRITGLASSES", "ATTACKSPEEDONCRIT"),
                B("hun_critico", "Rajada crítica",
                    "A Rajada dispara o dobro de flechas no crítico: 100% de crítico é o coração da build.",
                    1.3, 0.5, 0.4, "CRITGLASSES", "ATTACKSPEEDONCRIT", "HEALONCRIT", "SYRINGE", "CRITDAMAGE", "CHAINLIGHTNING", "BEHEMOTH", "MISSILE", "BLEEDONHITANDEXPLODE"),
                B("hun_glaive", "Glaive sem parar",
                    "Mais cargas e menos recarga do Glaive, que ricocheteia e ativa efeitos em cada salto.",
                    1.2, 0.5, 0.4, "SECONDARYSKILLMAGAZINE", "ALIENHEAD", "BANDOLIER", "CHAINLIGHTNING", "BOUNCENEARBY", "CROWBAR", "CRITGLASSES", "SYRINGE"),
                B("hun_balista", "Balista caça-chefes",
                    "Pé de Cabra e Cinturões transformam cada flecha pesada em um golpe enorme.",
                    1.5, 0.4, 0.35, "CROWBAR", "FIRERING", "ICERING", "ALIENHEAD", "ARMORREDUCTIONONHIT", "BOSSDAMAGEBONUS", "CRITGLASSES", "CRITDAMAGE")
            } },
            { "BANDIT2", new[]
            {
                B("ban_desperado", "Desperado",
                    "Abater com a especial reinicia tudo e soma dano: Pé de Cabra e Cinturões garantem o abate.",
                    1.5, 0.4, 0.4, "CROWBAR", "FIRERING", "ICERING", "SECONDARYSKILLMAGAZINE", "IGNITEONKILL", "EXPLODEONDEATH", "DAGGER", "CRITGLASSES", "BOSSDAMAGEBONUS"),
                B("ban_hemorragia", "Hemorragia",
                    "A faca causa hemorragia; com sangramento e Marca Fatal o alvo morre sozinho.",
                    1.3, 0.5, 0.4, "BLEEDONHIT", "DEATHMARK", "SECONDARYSKILLMAGAZINE", "BLEEDONHITANDEXPLODE", "ALIENHEAD", "BANDOLIER", "CRITGLASSES", "SYRINGE"),
                B("ban_recarga", "Recarga infinita",
                    "Menos recarga para repetir bomba de fumaça e especial, ficando sempre invisível.",
                    1.1, 0.8, 0.5, "ALIENHEAD", "BANDOLIER", "UTILITYSKILLMAGAZINE", "SECONDARYSKILLMAGAZINE", "CROWBAR", "IGNITEONKILL", "SEED", "TOOTH")
            } },
            { "TOOLBOT", new[]
            {
                B("mul_pregos", "Pregos sem fim",
                    "Muitos tiros por segundo compensam o coeficiente baixo: efeitos de chance rendem muito.",
                    1.3, 0.6, 0.3, "SYRINGE", "BLEEDONHIT", "STICKYBOMB", "MISSILE", "CRITGLASSES", "ATTACKSPEEDONCRIT", "BEHEMOTH", "CLOVER", "SEED", "SLOWONHIT"),
                B("mul_vergalhao", "Vergalhão",
                    "Tiro único e pesado: Pé de Cabra e Cinturões fazem cada acerto valer muito.",
                    1.5, 0.5, 0.3, "CROWBAR", "FIRERING", "ICERING", "SYRINGE", "BOSSDAMAGEBONUS", "CRITGLASSES", "ARMORREDUCTIONONHIT", "CHAINLIGHTNING"),
                B("mul_transporte", "Transporte blindado",
                    "Corre e atropela: velocidade e armadura enquanto corre, com vida de sobra.",
                    0.8, 1.2, 0.8, "SPRINTARMOR", "BANDOLIER", "WARCRYONMULTIKILL", "INFUSION", "KNURL", "UTILITYSKILLMAGAZINE", "SYRINGE", "TOOTH")
            } },
            { "ENGI", new[]
            {
                B("eng_fortaleza", "Fortaleza de torretas",
                    "As torretas herdam seus itens e ficam paradas: o Fungo vira uma zona de cura enorme.",
                    1.1, 1.2, 0.2, "MUSHROOM", "NOVAONHEAL", "INCREASEHEALING", "BARRIERONOVERHEAL", "SYRINGE", "BLEEDONHIT", "STICKYBOMB", "THORNS", "ICICLE", "BEHEMOTH", "SEED"),
                B("eng_efeitos", "Torretas de efeitos",
                    "Cada torreta dispara e ativa os seus efeitos: é como ter três personagens.",
                    1.4, 0.6, 0.3, "SYRINGE", "BLEEDONHIT", "STICKYBOMB", "MISSILE", "CHAINLIGHTNING", "CRITGLASSES", "BEHEMOTH", "CLOVER", "ARMORREDUCTIONONHIT", "MUSHROOM"),
                B("eng_minas", "Minas e explosão",
                    "Minas pesadas com Pé de Cabra e Cinturões limpam o caminho antes da luta.",
                    1.3, 0.7, 0.4, "SECONDARYSKILLMAGAZINE", "CROWBAR", "FIRERING", "ICERING", "ALIENHEAD", "BANDOLIER", "IGNITEONKILL", "MUSHROOM")
            } },
            { "MAGE", new[]
            {
                B("art_cinturoes", "Cinturões e Pé de Cabra",
                    "Golpes pesados e raros: os Cinturões disparam em quase toda magia forte.",
                    1.5, 0.6, 0.5, "FIRERING", "ICERING", "CROWBAR", "SECONDARYSKILLMAGAZINE", "ALIENHEAD", "CRITGLASSES", "UTILITYSKILLMAGAZINE", "JUMPBOOST", "ARMORREDUCTIONONHIT"),
                B("art_abates", "Abates em cadeia",
                    "Pouca cadência combina com efeitos ao abater: Gasolina e Fogo Fátuo limpam o grupo.",
                    1.3, 0.6, 0.5, "IGNITEONKILL", "EXPLODEONDEATH", "STRENGTHENBURN", "DAGGER", "CROWBAR", "BEHEMOTH", "DEATHMARK", "ICICLE", "JUMPBOOST"),
                B("art_voo", "Voo e raios",
                    "Fica no ar, longe de tudo: mobilidade, vida e dano automático enquanto desvia.",
                    1.1, 0.9, 0.8, "SHOCKNEARBY", "JUMPBOOST", "INFUSION", "UTILITYSKILLMAGAZINE", "ALIENHEAD", "FIRERING", "ICERING", "COOKEDSTEAK", "FLATHEALTH")
            } },
            { "MERC", new[]
            {
                B("mer_invulneravel", "Sempre invulnerável",
                    "As habilidades deixam intocável: quanto menos recarga, menos você leva dano.",
                    1.1, 1.0, 0.5, "ALIENHEAD", "UTILITYSKILLMAGAZINE", "SECONDARYSKILLMAGAZINE", "BANDOLIER", "NEARBYDAMAGEBONUS", "SEED", "SYRINGE", "BLEEDONHIT"),
                B("mer_lamina", "Lâmina de efeitos",
                    "Muitos golpes de perto com coeficiente cheio: ótimo para efeitos e Cristal de Foco.",
                    1.4, 0.6, 0.4, "NEARBYDAMAGEBONUS", "BLEEDONHIT", "STICKYBOMB", "CHAINLIGHTNING", "SYRINGE", "CRITGLASSES", "BEHEMOTH", "SEED", "ATTACKSPEEDONCRIT", "CLOVER"),
                B("mer_gelo", "Círculo de gelo",
                    "Vive no meio do grupo: a Relíquia Congelada e a Fúria crescem a cada abate.",
                    1.3, 0.8, 0.4, "ICICLE", "WARCRYONMULTIKILL", "NEARBYDAMAGEBONUS", "TOOTH", "SEED", "IGNITEONKILL", "BANDOLIER", "SYRINGE")
            } },
            { "TREEBOT", new[]
            {
                B("rex_injecao", "Injeção e fraqueza",
                    "Injeção deixa o alvo fraco e devolve vida: bom para Marca Fatal e efeitos.",
                    1.2, 0.9, 0.3, "DEATHMARK", "SYRINGE", "BLEEDONHIT", "STICKYBOMB", "CRITGLASSES", "HEALONCRIT", "SEED", "ARMORREDUCTIONONHIT", "BEHEMOTH"),
                B("rex_furadeira", "Furadeira e vida",
                    "Gasta a própria vida para causar dano: Infusão e Suporte pagam esse custo.",
                    1.3, 1.1, 0.2, "INFUSION", "INCREASEHEALING", "MUSHROOM", "SECONDARYSKILLMAGAZINE", "ALIENHEAD", "KNURL", "SEED", "NOVAONHEAL", "FLATHEALTH"),
                B("rex_area", "Área e abates",
                    "Habilidades que pegam muitos alvos pedem efeitos de abate.",
                    1.3, 0.8, 0.3, "IGNITEONKILL", "EXPLODEONDEATH", "BEHEMOTH", "DAGGER", "ALIENHEAD", "INFUSION", "ICICLE", "SEED")
            } },
            { "LOADER", new[]
            {
                B("loa_soco", "Soco supremo",
                    "Um soco carregado causa muito: Pé de Cabra, Cinturões e Ukulele espalham esse dano.",
                    1.5, 0.7, 0.6, "CROWBAR", "NEARBYDAMAGEBONUS", "FIRERING", "ICERING", "CHAINLIGHTNING", "BEHEMOTH", "BOUNCENEARBY", "CRITGLASSES", "ARMORREDUCTIONONHIT"),
                B("loa_velocidade", "Velocidade é dano",
                    "O soco fica mais forte quanto mais rápido você vem: velocidade também é dano.",
                    1.3, 0.7, 1.0, "SPRINTBONUS", "HOOF", "JUMPBOOST", "MOVESPEEDONKILL", "NEARBYDAMAGEBONUS", "CROWBAR", "FIRERING", "ICERING", "SECONDARYSKILLMAGAZINE", "UTILITYSKILLMAGAZINE"),
                B("loa_tanque", "Lutadora de vida alta",
                    "Já começa resistente: vida e cura deixam ficar no meio da luta o tempo todo.",
                    1.0, 1.3, 0.5, "INFUSION", "KNURL", "SEED", "NEARBYDAMAGEBONUS", "BARRIERONKILL", "TOOTH", "COOKEDSTEAK", "CROWBAR", "SIPHONONLOWHEALTH")
            } },
            { "CROCO", new[]
            {
                B("cro_veneno", "Veneno e Marca Fatal",
                    "Veneno já é um efeito negativo: com Marca Fatal e efeitos extras, todo mundo recebe mais dano.",
                    1.3, 0.8, 0.5, "DEATHMARK", "BLEEDONHIT", "SLOWONHIT", "NEARBYDAMAGEBONUS", "ALIENHEAD", "ARMORREDUCTIONONHIT", "SYRINGE", "SECONDARYSKILLMAGAZINE"),
                B("cro_epidemia", "Epidemia sem parar",
                    "Menos recarga da especial e do salto para envenenar o mapa inteiro.",
                    1.2, 0.8, 0.6, "ALIENHEAD", "BANDOLIER", "UTILITYSKILLMAGAZINE", "IGNITEONKILL", "EXPLODEONDEATH", "BEHEMOTH", "INFUSION", "SEED"),
                B("cro_tanque", "Monstro resistente",
                    "Muita vida base: mais vida, cura e bloqueio deixam brigar de perto sem medo.",
                    1.0, 1.3, 0.5, "INFUSION", "KNURL", "TOOTH", "SEED", "NEARBYDAMAGEBONUS", "BARRIERONKILL", "COOKEDSTEAK", "THORNS", "SYRINGE")
            } },
            { "CAPTAIN", new[]
            {
                B("cap_escopeta", "Escopeta de efeitos",
                    "Cada disparo são vários projéteis: muitos acertos para efeitos e Cristal de Foco.",
                    1.3, 0.7, 0.4, "NEARBYDAMAGEBONUS", "BLEEDONHIT", "STICKYBOMB", "SYRINGE", "CHAINLIGHTNING", "CRITGLASSES", "BEHEMOTH", "SEED", "CLOVER"),
                B("cap_orbital", "Ataque orbital",
                    "Menos recarga para repetir os golpes pesados do céu e os Cinturões.",
                    1.4, 0.6, 0.4, "ALIENHEAD", "UTILITYSKILLMAGAZINE", "FIRERING", "ICERING", "CROWBAR", "SECONDARYSKILLMAGAZINE", "ARMORREDUCTIONONHIT", "CRITGLASSES"),
                B("cap_base", "Base protegida",
                    "Luta perto dos seus sinalizadores, usando cura em área e estandarte.",
                    1.0, 1.2, 0.3, "MUSHROOM", "WARDONLEVEL", "INCREASEHEALING", "INFUSION", "SYRINGE", "NEARBYDAMAGEBONUS", "SEED", "BARRIERONOVERHEAL")
            } },
            { "HERETIC", new[]
            {
                B("her_marca", "Ruína e Marca Fatal",
                    "Os efeitos de Ruína combinam com abates e Marca Fatal; a vida cai sozinha, então precisa de reserva.",
                    1.4, 0.8, 0.4, "DEATHMARK", "IGNITEONKILL", "NEARBYDAMAGEBONUS", "BEHEMOTH", "KNURL", "INFUSION", "SLOWONHIT", "STRENGTHENBURN"),
                B("her_vida", "Vida contra a queda",
                    "A vida drena sem parar: muita vida e cura mantêm a pressão por mais tempo.",
                    1.1, 1.3, 0.4, "KNURL", "INFUSION", "COOKEDSTEAK", "FLATHEALTH", "TOOTH", "SEED", "BEHEMOTH", "ALIENHEAD")
            } },
            { "RAILGUNNER", new[]
            {
                B("rai_um_tiro", "Um tiro, um abate",
                    "Nela, crítico vira dano de crítico: Óculos e Mira Laser somam direto no tiro no ponto fraco.",
                    1.6, 0.4, 0.4, "CRITGLASSES", "CRITDAMAGE", "CROWBAR", "FIRERING", "ICERING", "ARMORREDUCTIONONHIT", "ATTACKSPEEDONCRIT", "BOSSDAMAGEBONUS", "SECONDARYSKILLMAGAZINE"),
                B("rai_carga", "Supercarga rápida",
                    "Menos recarga e mais cargas para usar o tiro carregado de novo e de novo.",
                    1.4, 0.5, 0.4, "ALIENHEAD", "SECONDARYSKILLMAGAZINE", "BANDOLIER", "CRITGLASSES", "CROWBAR", "FIRERING", "ICERING", "CRITDAMAGE"),
                B("rai_automatica", "Tiro rápido de efeitos",
                    "A arma leve atira muito e ativa efeitos, útil antes de ter dano alto.",
                    1.2, 0.6, 0.4, "SYRINGE", "CRITGLASSES", "BLEEDONHIT", "STICKYBOMB", "MISSILE", "CHAINLIGHTNING", "BEHEMOTH", "SHOCKNEARBY")
            } },
            { "VOIDSURVIVOR", new[]
            {
                B("voi_corrompido", "Corrupção controlada",
                    "O modo corrompido atira muito: cadência e efeitos aproveitam bem esse tempo.",
                    1.3, 0.7, 0.4, "CRITGLASSES", "SYRINGE", "ATTACKSPEEDONCRIT", "NEARBYDAMAGEBONUS", "BEHEMOTH", "CHAINLIGHTNING", "CRITDAMAGE", "BLEEDONHIT"),
                B("voi_resistencia", "Vida para corromper",
                    "Ser corrompido gasta vida: mais vida e cura deixam ficar nesse modo por mais tempo.",
                    1.1, 1.2, 0.4, "INFUSION", "KNURL", "SEED", "HEALONCRIT", "CRITGLASSES", "SYRINGE", "NEARBYDAMAGEBONUS", "COOKEDSTEAK")
            } },
            { "SEEKER", new[]
            {
                B("see_cura", "Curandeira de luta",
                    "As curas em grupo combinam com Suporte e dano por cura.",
                    1.0, 1.3, 0.4, "INCREASEHEALING", "NOVAONHEAL", "BARRIERONOVERHEAL", "INFUSION", "NEARBYDAMAGEBONUS", "SEED", "CRITGLASSES", "TOOTH"),
                B("see_soco", "Soco espiritual",
                    "Golpes de perto com coeficiente cheio: dano e efeitos para limpar mais rápido.",
                    1.3, 0.7, 0.4, "NEARBYDAMAGEBONUS", "CRITGLASSES", "SYRINGE", "BLEEDONHIT", "BEHEMOTH", "CROWBAR", "CHAINLIGHTNING", "HEALONCRIT")
            } },
            { "FALSESON", new[]
            {
                B("fal_vida", "Vida vira poder",
                    "O crescimento dele vem da vida extra: mais vida também é mais dano e velocidade.",
                    1.2, 1.2, 0.4, "INFUSION", "KNURL", "COOKEDSTEAK", "FLATHEALTH", "PEARL", "SHINYPEARL", "NEARBYDAMAGEBONUS", "SEED", "CRITDAMAGE"),
                B("fal_clava", "Clava esmagadora",
                    "Golpes lentos e pesados pedem Cinturões, Pé de Cabra e crítico.",
                    1.5, 0.7, 0.3, "CROWBAR", "FIRERING", "ICERING", "NEARBYDAMAGEBONUS", "CRITGLASSES", "CRITDAMAGE", "ARMORREDUCTIONONHIT", "INFUSION")
            } },
            { "CHEF", new[]
            {
                B("che_fogo", "Cozinha em chamas",
                    "Queima e óleo se somam com Gasolina e Tanque de Ignição.",
                    1.3, 0.7, 0.4, "IGNITEONKILL", "STRENGTHENBURN", "EXPLODEONDEATH", "BEHEMOTH", "SYRINGE", "CRITGLASSES", "SECONDARYSKILLMAGAZINE", "DEATHMARK"),
                B("che_corte", "Facas afiadas",
                    "Facas que vão e voltam acertam muito: bom para crítico e efeitos.",
                    1.3, 0.6, 0.4, "CRITGLASSES", "CRITDAMAGE", "SYRINGE", "BLEEDONHIT", "CHAINLIGHTNING", "ATTACKSPEEDONCRIT", "HEALONCRIT", "SECONDARYSKILLMAGAZINE")
            } },
            { "DRIFTER", new[]
            {
                B("dri_pancada", "Pancada de perto",
                    "Golpes de perto: Cristal de Foco, efeitos e vida para ficar na briga.",
                    1.3, 0.9, 0.4, "NEARBYDAMAGEBONUS", "CROWBAR", "BLEEDONHIT", "STICKYBOMB", "BEHEMOTH", "INFUSION", "SEED", "CRITGLASSES")
            } },
            { "DRONETECH", new[]
            {
                B("dro_enxame", "Enxame de drones",
                    "Os drones fazem o trabalho: peças e efeitos deixam cada um mais forte.",
                    1.2, 0.9, 0.4, "DRONEWEAPONS", "SYRINGE", "BLEEDONHIT", "STICKYBOMB", "ALIENHEAD", "CRITGLASSES", "MISSILE", "SEED")
            } },
            { "ENFORCER", new[]
            {
                B("enf_escudo", "Muralha",
                    "Fica na frente com o escudo: vida, bloqueio e dano por perto.",
                    1.1, 1.3, 0.3, "INFUSION", "KNURL", "NEARBYDAMAGEBONUS", "SYRINGE", "SEED", "THORNS", "COOKEDSTEAK", "CRITGLASSES")
            } },
            { "ACOLYTE", new[]
            {
                B("aco_lamina", "Lâminas rápidas",
                    "Cortes rápidos de perto: cadência, Cristal de Foco e cura ao acertar.",
                    1.3, 0.7, 0.4, "NEARBYDAMAGEBONUS", "SYRINGE", "CRITGLASSES", "SEED", "BLEEDONHIT", "ATTACKSPEEDONCRIT", "BEHEMOTH", "HEALONCRIT")
            } }
        };

        /// <summary>
        /// Returns the stored array itself, so a caller that overwrites an element changes it for
        /// every later call; as an IList over an array, Add and Remove throw NotSupportedException.
        /// A null, empty or unknown key gives a new empty array. The key is used as given, because
        /// unlike SurvivorProfiles.Find it does not pass through BuildCoach.ProfileKey, so a caller
        /// must pass the bare key such as HUNTRESS.
        /// </summary>
        public static IList<BuildArchetype> For(string key)
        {
            // TryGetValue leaves this null when the key is missing, and in that case the
            // conditional returns the empty array instead of it.
            BuildArchetype[] list;
            // IsNullOrEmpty comes first because TryGetValue throws ArgumentNullException on a null
            // key, and the || short-circuits so the lookup never receives null. An empty string is
            // caught here as well, though it would simply miss in the table.
            return string.IsNullOrEmpty(key) || !All.TryGetValue(key, out list) ? new BuildArchetype[0] : list;
        }
    }

    /// <summary>
    /// Per-survivor scoring inputs: a weight for each BuildTag plus per-item overrides. Instances
    /// come from SurvivorProfiles.P and are handed out shared, so every field is public and a write
    /// to one affects all holders of that object.
    /// </summary>
    internal sealed class SurvivorProfile
    {
        /// <summary>
        /// Dictionary key in SurvivorProfiles.All, so it must be unique among the table's profiles.
        /// Default carries an empty Token and is not stored in that table.
        /// </summary>
        public string Token;
        /// <summary>
        /// One Portuguese sentence for each survivor in the table; null only for Default.
        /// </summary>
        public string Focus;
        /// <summary>
        /// P fills this with every BuildTag, so an indexer read for any defined tag finds a value
        /// instead of throwing KeyNotFoundException. Values in the table run from 1, RAILGUNNER's
        /// Melee, to 9.
        /// </summary>
        public Dictionary<BuildTag, int> Weights;
        /// <summary>
        /// Maps an item token to a score bonus and its reason text, matched case-insensitively. It
        /// starts empty for every profile, Default included, and within this code only Prefer
        /// writes to it.
        /// </summary>
        public Dictionary<string, KeyValuePair<int, string>> Overrides = new Dictionary<string, KeyValuePair<int, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stores or replaces the override for one item, so a second call with the same token in
        /// any letter case keeps only the later bonus and reason. Returns the profile itself so
        /// calls can be chained after P.
        /// </summary>
        public SurvivorProfile Prefer(string itemToken, int bonus, string reason) { Overrides[itemToken] = new KeyValuePair<int, string>(bonus, reason); return this; }
    }

    /// <summary>
    /// Static table of survivor profiles built once at type initialization; outside callers reach
    /// it through Find or the Default field.
    /// </summary>
    internal static class SurvivorProfiles
    {
        /// <summary>
        /// The middle of the weight scale, which runs from 1 to 9 in this table. FallbackValue
        /// multiplies the weight by 0.8, so 5 gives 4.0, below the first copy of most modelled
        /// common items, and 9 gives 7.2.
        /// </summary>
        private const int Neutral = 5;

        /// <summary>
        /// Every BuildTag starts at Neutral, so Weights always holds all of them. Each pair then
        /// writes through the indexer, and a tag given twice keeps the later weight.
        /// </summary>
        private static SurvivorProfile P(string token, string focus, params KeyValuePair<BuildTag, int>[] weights)
        {
            // Weights starts empty here and is filled in two passes, the neutral base first and
            // the listed overrides second; swapping the passes would reset every listed weight
            // back to Neutral.
            var profile = new SurvivorProfile { Token = token, Focus = focus, Weights = new Dictionary<BuildTag, int>() };
            // Enum.GetValues lists every defined BuildTag, so any tag a survivor's W list leaves
            // out reads Neutral. COMMANDO sets four tags, so Melee, Healing and every other tag it
            // does not name read 5.
            foreach (BuildTag tag in Enum.GetValues(typeof(BuildTag))) profile.Weights[tag] = Neutral;
            // For RAILGUNNER this pass raises Crit from 5 to 9 and lowers Melee from 5 to 1, while
            // tags it does not mention keep the base written above.
            foreach (var weight in weights) profile.Weights[weight.Key] = weight.Value;
            return profile;
        }
        /// <summary>
        /// Builds one tag and weight pair. P receives these through its params array in the order
        /// written, which decides the result only when a tag appears twice.
        /// </summary>
        private static KeyValuePair<BuildTag, int> W(BuildTag tag, int weight) { return new KeyValuePair<BuildTag, int>(tag, weight); }

        /// <summary>
        /// Neutral on every tag and without Focus, so the build list shows no focus line.
        /// </summary>
        public static readonly SurvivorProfile Default = P(string.Empty, null);

        /// <summary>
        /// Keyed by Token with OrdinalIgnoreCase, the same keys as SurvivorCombat and
        /// SurvivorBuilds. ToDictionary throws on a repeated token, which surfaces as
        /// TypeInitializationException on the first use of SurvivorProfiles.
        /// </summary>
        private static readonly Dictionary<string, SurvivorProfile> All = new[]
        {
            P("COMMANDO", "Cadência e efeitos ao acertar: o Tiro Duplo ativa tudo o tempo todo.",
                W(BuildTag.AttackSpeed, 8), W(BuildTag.OnHit, 8), W(BuildTag.Crit, 6), W(BuildTag.Cooldown, 3)),
            P("HUNTRESS", "Crítico e velocidade: atire correndo, e cada crítico da Rajada dobra as flechas.",
                W(BuildTag.Crit, 9), W(BuildTag.Mobility, 8), W(BuildTag.AttackSpeed, 7), W(BuildTag.SecondaryCharge, 6), W(BuildTag.Healing, 6), W(BuildTag.Melee, 2)),
            P("BANDIT2", "Golpes pesados e menos recarga: cada abate com a especial reinicia tudo.",
                W(BuildTag.Damage, 7), W(BuildTag.BossDamage, 7), W(BuildTag.Cooldown, 7), W(BuildTag.SecondaryCharge, 7), W(BuildTag.OnKill, 6), W(BuildTag.AttackSpeed, 3)),
            P("TOOLBOT", "Cadência acima de tudo: muitos pregos por segundo ativam muitos efeitos.",
                W(BuildTag.AttackSpeed, 9), W(BuildTag.OnHit, 7), W(BuildTag.Defense, 6), W(BuildTag.Cooldown, 3)),
            P("ENGI", "As torretas herdam seus itens: aliados, cura e defesa valem em dobro.",
                W(BuildTag.Allies, 9), W(BuildTag.Defense, 7), W(BuildTag.Healing, 7), W(BuildTag.OnHit, 7), W(BuildTag.SecondaryCharge, 6), W(BuildTag.Mobility, 2)),
            P("MAGE", "Golpes fortes e menos recarga: os Cinturões disparam em quase toda magia.",
                W(BuildTag.Cooldown, 8), W(BuildTag.BossDamage, 7), W(BuildTag.AreaDamage, 7), W(BuildTag.SecondaryCharge, 7), W(BuildTag.Mobility, 6), W(BuildTag.AttackSpeed, 3), W(BuildTag.Melee, 2)),
            P("MERC", "Luta de perto e menos recarga: as habilidades deixam você intocável.",
                W(BuildTag.Melee, 9), W(BuildTag.Cooldown, 8), W(BuildTag.UtilityCharge, 7), W(BuildTag.OnHit, 7), W(BuildTag.SecondaryCharge, 6)),
            P("TREEBOT", "Vida e cura pagam o custo das habilidades; a Injeção ainda deixa o alvo fraco.",
                W(BuildTag.Healing, 8), W(BuildTag.Defense, 7), W(BuildTag.BossDamage, 6), W(BuildTag.AreaDamage, 6), W(BuildTag.Cooldown, 6), W(BuildTag.Mobility, 3)),
            P("LOADER", "Soco e velocidade: chegue rápido e bata forte, sempre de perto.",
                W(BuildTag.Melee, 9), W(BuildTag.Mobility, 8), W(BuildTag.Damage, 7), W(BuildTag.BossDamage, 7), W(BuildTag.Defense, 6), W(BuildTag.AttackSpeed, 3)),
            P("CROCO", "Veneno e efeitos negativos: espalhe no grupo e aguente a briga de perto.",
                W(BuildTag.BossDamage, 7), W(BuildTag.AreaDamage, 7), W(BuildTag.Cooldown, 7), W(BuildTag.Melee, 7), W(BuildTag.Defense, 7), W(BuildTag.Healing, 6), W(BuildTag.Crit, 3)),
            P("CAPTAIN", "Escopeta de muitos projéteis e golpes do céu: efeitos e menos recarga.",
                W(BuildTag.OnHit, 7), W(BuildTag.Cooldown, 7), W(BuildTag.UtilityCharge, 7), W(BuildTag.BossDamage, 6), W(BuildTag.Healing, 6), W(BuildTag.Mobility, 3)),
            P("HERETIC", "A vida cai sozinha: vida e cura primeiro, depois Ruína com abates.",
                W(BuildTag.Defense, 8), W(BuildTag.Healing, 7), W(BuildTag.OnKill, 7), W(BuildTag.BossDamage, 6), W(BuildTag.Damage, 6)),
            P("RAILGUNNER", "Tiro no ponto fraco: crítico vira dano, e cada acerto precisa valer muito.",
                W(BuildTag.Crit, 9), W(BuildTag.Damage, 8), W(BuildTag.BossDamage, 8), W(BuildTag.SecondaryCharge, 7), W(BuildTag.Cooldown, 7), W(BuildTag.AttackSpeed, 3), W(BuildTag.AreaDamage, 3), W(BuildTag.Melee, 1)),
            P("VOIDSURVIVOR", "Cadência no modo corrompido e vida para ficar nele por mais tempo.",
                W(BuildTag.AttackSpeed, 7), W(BuildTag.Crit, 7), W(BuildTag.OnHit, 7), W(BuildTag.Defense, 7), W(BuildTag.Healing, 7)),
            P("SEEKER", "Cura em grupo: Suporte e dano por cura, com golpes de perto.",
                W(BuildTag.Healing, 9), W(BuildTag.Defense, 6), W(BuildTag.Melee, 6), W(BuildTag.Damage, 6)),
            P("FALSESON", "Vida extra vira dano e velocidade: empilhe vida e golpes pesados.",
                W(BuildTag.Defense, 9), W(BuildTag.Damage, 7), W(BuildTag.BossDamage, 7), W(BuildTag.Melee, 7), W(BuildTag.Crit, 6), W(BuildTag.AttackSpeed, 4), W(BuildTag.Mobility, 3)),
            P("CHEF", "Fogo e óleo em área: efeitos de abate e queima limpam o grupo.",
                W(BuildTag.AreaDamage, 8), W(BuildTag.OnKill, 7), W(BuildTag.Cooldown, 7), W(BuildTag.SecondaryCharge, 6), W(BuildTag.Crit, 6), W(BuildTag.AttackSpeed, 4)),
            P("DRIFTER", "Pancada de perto: dano por perto, efeitos e vida para ficar na briga.",
                W(BuildTag.Melee, 8), W(BuildTag.Defense, 7), W(BuildTag.OnHit, 6), W(BuildTag.Damage, 6)),
            P("DRONETECH", "Os drones fazem o trabalho: tudo que fortalece aliados vale muito.",
                W(BuildTag.Allies, 9), W(BuildTag.Cooldown, 7), W(BuildTag.OnHit, 6)),
            P("ENFORCER", "Fique na frente com o escudo: vida, bloqueio e dano por perto.",
                W(BuildTag.Defense, 9), W(BuildTag.Melee, 7), W(BuildTag.Healing, 6), W(BuildTag.AttackSpeed, 6), W(BuildTag.Mobility, 2)),
            P("ACOLYTE", "Cortes rápidos de perto: cadência, efeitos e cura ao acertar.",
                W(BuildTag.Melee, 8), W(BuildTag.AttackSpeed, 7), W(BuildTag.OnHit, 7), W(BuildTag.Healing, 6), W(BuildTag.Crit, 6))
        }.ToDictionary(profile => profile.Token, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Never returns null: a null, empty or unknown body token gives Default. The token goes
        /// through BuildCoach.ProfileKey, so "COMMANDO_BODY_NAME" finds "COMMANDO". It returns the
        /// table's own profile, not a copy, so writing to it changes every later caller.
        /// </summary>
        public static SurvivorProfile Find(string bodyToken)
        {
            SurvivorProfile profile;
            // On a miss every caller receives the same Default instance, so a change made to
            // Default, such as a Prefer call, would show up for every unknown survivor as well.
            return All.TryGetValue(BuildCoach.ProfileKey(bodyToken), out profile) ? profile : Default;
        }
    }
}
