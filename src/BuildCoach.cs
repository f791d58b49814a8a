/*
 * Tracks item builds for one survivor at a time. Each Update rebuilds the inventory and item cards
 * from a catalog and makes a new BuildEngine. When the survivor, the count of plannable items or
 * PlanVariant changes, Update either reuses a cached plan or starts one on a background task that
 * Poll collects later. FinishPlan copies the plan into Builds, adds survive-mode items, saved
 * edits and the user's own build, and restores the remembered selection. Later Updates grow the
 * selected build's targets as each tier is completed. The remaining members turn this state into
 * ranked options, tooltips, stat tables and advice text, and save edits, selections and own builds
 * to text files in the given folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace RoR2BuildAssistant
{
    /// <summary>
    /// Holds state that is read and written from Update, Poll and the UI calls. Only plan
    /// generation runs on another task, and that task reads cards and pendingProfile through
    /// FallbackValue.
    /// </summary>
    internal sealed class BuildCoach
    {
        /// <summary>
        /// Set only when a plan is applied, or when an Update arrives with an unchanged signature
        /// and no plan pending. It can therefore lag behind the body passed to Update while a plan
        /// is still running.
        /// </summary>
        public string SurvivorName { get; private set; }
        public string Focus { get { return profile.Focus; } }
        /// <summary>
        /// False until the first plan has been applied.
        /// </summary>
        public bool HasSurvivor { get { return !string.IsNullOrEmpty(SurvivorName); } }
        public List<GeneratedBuild> Builds { get; private set; }
        public GeneratedBuild Selected { get; private set; }
        /// <summary>
        /// The sum of PermanentCount over cards whose tier is "Hex". It is recomputed on every
        /// Update.
        /// </summary>
        public int HexCount { get { return hexCount; } }
        /// <summary>
        /// Raised on every change that alters the selected build or its display. StatsLines uses it
        /// in its cache key, and a caller can compare it to decide when to redraw.
        /// </summary>
        public int Revision { get; private set; }
        /// <summary>
        /// Tiers that SynergyLine and SwapLine search.
        /// </summary>
        private static readonly HashSet<string> BuildTiers = new HashSet<string> { "Tier1", "Tier2", "Tier3" };
        /// <summary>
        /// Tiers whose eligible, visible items are handed to the planner. Their count is also part
        /// of the plan signature.
        /// </summary>
        private static readonly HashSet<string> PlanTiers = new HashSet<string>
        {
            "Tier1", "Tier2", "Tier3", "Boss", "Lunar", "Cursed", "VoidTier1", "VoidTier2", "VoidTier3"
        };
        // Itens não calculam dano, mas ajudam a chegar mais rápido: entram pela nota pura, nunca obrigatórios.
        private static readonly Dictionary<string, KeyValuePair<int, string>> Utility = new Dictionary<string, KeyValuePair<int, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "SCRAPWHITE", Note(2, "sucata: use em uma impressora para copiar um item que falta na build") },
            { "SCRAPGREEN", Note(2, "sucata: use em uma impressora para copiar um item que falta na build") },
            { "SCRAPRED", Note(2, "sucata: use em uma impressora para copiar um item que falta na build") },
            { "SCRAPYELLOW", Note(2, "sucata: use em uma impressora para copiar um item que falta na build") },
            { "REGENERATINGSCRAP", Note(3, "sucata que volta a cada fase: rende um item incomum por fase em impressoras") },
            { "TREASURECACHE", Note(2, "não ajuda em combate, mas abre uma provisão com um item na fase") },
            { "TREASURECACHEVOID", Note(2, "não ajuda em combate, mas abre uma provisão com um item na fase") },
            { "FREECHEST", Note(3, "entrega itens grátis a cada fase: acelera a build") },
            { "LOWERPRICEDCHESTS", Note(3, "um item a mais no primeiro baú de cada fase") },
            { "ITEMDROPCHANCEONKILL", Note(3, "monstros grandes soltam itens: acelera a build") },
            { "EXTRASHRINEITEM", Note(1, "só ajuda se você usa Templos do Acaso") },
            { "DUPLICATOR", Note(3, "cada item coletado dá uma cópia temporária") },
            { "BONUSGOLDPACKONKILL", Note(2, "ouro extra ao abater: compra mais baús") },
            { "GOLDONHURT", Note(1, "ouro ao apanhar: ajuda pouco") },
            { "GOLDONHIT", Note(1, "ouro ao acertar, mas perde ouro ao apanhar: arriscado") },
            { "MONEYLOAN", Note(1, "ouro agora em troca de dívida: arriscado") },
            { "ONLEVELUPFREEUNLOCK", Note(0, "todo o ouro vira experiência e tudo fica mais caro: muda a run inteira") },
            { "FOCUSEDCONVERGENCE", Note(1, "acelera o Teleportador, mas a zona encolhe") },
            { "MONSTERSONSHRINEUSE", Note(-1, "chama inimigos ao usar um templo: mais perigo") },
            { "TRANSFERDEBUFFONHIT", Note(-2, "reduz suas estatísticas em combate até passar para um inimigo") },
            { "TONICAFFLICTION", Note(-3, "só reduz suas estatísticas") },
            { "PAGESHREDDED", Note(0, "não faz nada") },
            { "LUNARTRINKET", Note(0, "parece não fazer nada") },
            { "RECYCLER", Note(4, "troca o item que não serve por outro da mesma raridade: ótimo para ajustar a build") },
            { "SCANNER", Note(2, "mostra baús e templos: ajuda a achar itens") },
            { "MULTISHOPCARD", Note(2, "devolve ouro e deixa os outros terminais abertos") },
            { "HEALANDREVIVE", Note(4, "revive você ou um aliado uma vez") },
            { "LUNARPORTALONUSE", Note(1, "só serve para ir ao Bazar") }
        };
        /// <summary>
        /// Growth step for each tier, used by FollowProgress in array order. The number is how many
        /// items Extend is asked to add once every target of that tier is owned: 10 for Tier1, 4
        /// for Tier2 and 1 for Tier3.
        /// </summary>
        private static readonly KeyValuePair<string, int>[] LevelSteps = new[]
        {
            new KeyValuePair<string, int>("Tier1", 10), new KeyValuePair<string, int>("Tier2", 4), new KeyValuePair<string, int>("Tier3", 1),
        };
        /// <summary>
        /// Pairs a score with its reason, so the Utility table stays compact. OptionValue returns
        /// the score as it is, and OptionReason shows the reason with its first letter capitalized.
        /// </summary>
        private static KeyValuePair<int, string> Note(int score, string reason)
        {
            return new KeyValuePair<int, string>(score, reason);
        }
        // Extras do modo Sobreviver: itens de segurança somados às metas de todas as builds.
        private static readonly KeyValuePair<string, int>[] SurviveItems = new[]
        {
            new KeyValuePair<string, int>("DELAYEDDAMAGE", 1), new KeyValuePair<string, int>("EXTRALIFE", 1),
            new KeyValuePair<string, int>("VENGEFULSPIRIT", 1), new KeyValuePair<string, int>("TELEPORTONLOWHEALTH", 1),
            new KeyValuePair<string, int>("HEALINGPOTION", 2), new KeyValuePair<string, int>("PERSONALSHIELD", 3),
            new KeyValuePair<string, int>("BEAR", 3)
        };
        /// <summary>
        /// PickPriority uses this set to weigh defensive pickups against the rest of the inventory.
        /// IsCore also uses it as the fallback test for what is not a core item.
        /// </summary>
        private static readonly HashSet<string> DefenseItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Defesa: vida, regeneração, blindagem, cura e esquiva.
            "SEED", "HEALONCRIT", "GHOSTBLADES", "SANGUINECHALICE", "BEAR", "BEARVOID", "PERSONALSHIELD",
            "DELAYEDDAMAGE", "EXTRALIFE", "TELEPORTONLOWHEALTH", "HEALINGPOTION", "FLATHEALTH", "COOKEDSTEAK",
            "KNURL", "INFUSION", "TOOTH", "MEDKIT", "MUSHROOM", "BARRIERONKILL", "SPRINTARMOR", "REPULSIONARMORPLATE",
            "OUTOFCOMBATARMOR", "HEALWHILESAFE", "INCREASEHEALING", "PEARL", "VENGEFULSPIRIT", "PHASING",
            "SHIELDBOOSTER", "BARRIERONCOOLDOWN", "BARRIERONOVERHEAL", "PARENTEGG", "POWERCUBE"
        };
        /// <summary>
        /// Counted apart from defense and other items in PickPriority, and excluded from the core
        /// set by IsCore when the archetype gives no Core list.
        /// </summary>
        private static readonly HashSet<string> MovementItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "HOOF", "SPRINTBONUS", "FEATHER", "SPEEDBOOSTPICKUP", "JUMPDAMAGESTRIKE",
            "MOVESPEEDONKILL", "SPRINTOUTOFCOMBAT", "JUMPBOOST", "POWERPYRAMID"
        };
        /// <summary>
        /// Archetype key of the user's own build. It is stored in selections so the own build is
        /// picked again when a plan is reapplied.
        /// </summary>
        internal const string CustomKey = "minha";
        /// <summary>
        /// Added to the option score of a build item that is still missing. OptionValue caps every
        /// other score at 999, so with a PickPriority of at least 300 these items sort above all
        /// others in Catalog.
        /// </summary>
        private const double BuildPriority = 1000.0;
        /// <summary>
        /// Maps "survivorKey|archetypeKey|token" to a count and mirrors editsFile. A count of 0 is
        /// kept on purpose: ApplyEdits treats it as removing that item.
        /// </summary>
        private readonly Dictionary<string, int> edits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Its folder also locates CustomFile.
        /// </summary>
        private readonly string editsFile;
        private readonly string selectionFile;
        /// <summary>
        /// Key of the survivor whose plan is applied. It prefixes edits and keys selections and
        /// custom, and it stays empty until then; Adjust and NewCustomBuild do nothing while it is
        /// empty.
        /// </summary>
        private string survivorKey = "";
        /// <summary>
        /// Maps survivorKey to the chosen archetype key, one "key=value" line per pair in
        /// selectionFile.
        /// </summary>
        private readonly Dictionary<string, string> selections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each token to its owned count, refilled on every Update. Tokens with a count of
        /// zero are absent.
        /// </summary>
        private readonly Dictionary<string, int> inventory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private BuildEngine engine;
        /// <summary>
        /// Every catalog card with a token from the latest Update. Update replaces the whole
        /// dictionary rather than editing it.
        /// </summary>
        private Dictionary<string, ItemCard> cards = new Dictionary<string, ItemCard>(StringComparer.OrdinalIgnoreCase);
        private int hexCount;
        private SurvivorProfile profile = SurvivorProfiles.Default;
        /// <summary>
        /// Signature of the most recently requested plan. Setting it to empty makes the next Update
        /// take the plan path again, and NeedsUpdate reports that state.
        /// </summary>
        private string planSignature = "";
        /// <summary>
        /// Token-to-tier map of plannable items from the last Update that reached FollowProgress.
        /// It is null before that.
        /// </summary>
        private IDictionary<string, string> lastTiers;
        /// <summary>
        /// Growth level per tier for the selected build. Applying a plan or selecting a build
        /// clears it.
        /// </summary>
        private readonly Dictionary<string, int> tierLevels = new Dictionary<string, int>();
        /// <summary>
        /// Generated plans keyed by signature, with no entries ever removed. FinishPlan copies the
        /// plan, so edits never reach the cached lists.
        /// </summary>
        private readonly Dictionary<string, List<GeneratedBuild>> planCache = new Dictionary<string, List<GeneratedBuild>>();
        /// <summary>
        /// Cached StatsLines output, paired with the key in statsKey.
        /// </summary>
        private string[] statsLines = new string[0];
        private string statsKey = "";
        private bool surviveMode;
        /// <summary>
        /// Maps survivorKey to the targets of the user's own build. It is saved as
        /// "key=token:count,token:count" lines.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, int>> custom = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The latest background plan. The pending fields describe the request it belongs to, and
        /// FinishPlan copies them into the live survivor fields, so they must be set before
        /// FinishPlan runs, as Update does.
        /// </summary>
        private Task<List<GeneratedBuild>> pendingPlan;
        private string pendingKey;
        private string pendingName;
        private string pendingSignature;
        private SurvivorProfile pendingProfile;
        /// <summary>
        /// Appended to the plan signature, so changing it makes the next Update request a different
        /// plan.
        /// </summary>
        public string PlanVariant = "";
        /// <summary>
        /// Counts Update calls. It is part of the StatsLines key because the inventory may change
        /// on each call.
        /// </summary>
        private int updates;
        /// <summary>
        /// FastKill and GlassRun change the weights in PickPlanner and PickPriority and add their
        /// labels to PhaseText.
        /// </summary>
        public bool FastKill;
        public bool GlassRun;
        /// <summary>
        /// Loads own builds, edits and selections. editsFile must be assigned before LoadCustom
        /// runs, because CustomFile is derived from its folder. Read errors are swallowed, so a
        /// missing or unreadable file leaves that table empty or partly filled.
        /// </summary>
        public BuildCoach(string folder)
        {
            Builds = new List<GeneratedBuild>();
            selectionFile = Path.Combine(folder, "builds_escolhidas.txt");
            editsFile = Path.Combine(folder, "ajustes_das_builds.txt");
            LoadCustom();
            try
            {
                if (File.Exists(editsFile))
                {
                    foreach (var line in File.ReadAllLines(editsFile))
                    {
                        // A line is kept only if it splits into exactly two parts and the count
                        // parses as an integer. A repeated key keeps its last value, so "A|b|T=3"
                        // stores edits["A|b|T"] = 3.
                        var parts = line.Split('=');
                        int count;
                        if (parts.Length == 2 && int.TryParse(parts[1], out count))
                        {
                            edits[parts[0]] = count;
                        }
                    }
                }
            }
            catch { }
            try
            {
                if (File.Exists(selectionFile))
                {
                    foreach (var line in File.ReadAllLines(selectionFile))
                    {
                        var parts = line.Split('=');
                        // A value that itself contains '=' splits into more than two parts, so the
                        // whole line is skipped.
                        if (parts.Length == 2)
                        {
                            selections[parts[0]] = parts[1];
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Strips a trailing "_BODY_NAME", ignoring case, so "ABC_BODY_NAME" becomes "ABC". Other
        /// tokens come back unchanged, and null or empty gives an empty string.
        /// </summary>
        public static string ProfileKey(string bodyToken)
        {
            if (string.IsNullOrEmpty(bodyToken)) return string.Empty;
            return bodyToken.EndsWith("_BODY_NAME", StringComparison.OrdinalIgnoreCase) ? bodyToken.Substring(0, bodyToken.Length - "_BODY_NAME".Length) : bodyToken;
        }
        /// <summary>
        /// Called repeatedly with the current body and catalog. It always refreshes inventory,
        /// cards, hexCount and engine. On a new signature it requests a plan and returns.
        /// Otherwise, once no plan is pending, it updates the survivor fields and grows the
        /// selected build.
        /// </summary>
        public void Update(string bodyToken, string bodyName, BaseStats stats, CombatProfile combat, double danger, double difficulty, IEnumerable<ItemCard> catalog)
        {
            var key = ProfileKey(bodyToken);
            updates++;
            // Cleared and refilled so that items whose count drops to zero vanish from the
            // inventory.
            inventory.Clear();
            // Filled apart and then swapped in, never cleared: a background plan may still be
            // reading the last one through FallbackValue.
            var known = new Dictionary<string, ItemCard>(StringComparer.OrdinalIgnoreCase);
            hexCount = 0;
            var descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var tiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var card in catalog)
            {
                if (string.IsNullOrEmpty(card.Token)) continue;
                known[card.Token] = card;
                if (!string.IsNullOrEmpty(card.Description)) descriptions[card.Token] = card.Description;
                // Hex cards add PermanentCount, not Count.
                if (card.Tier == "Hex") hexCount += card.PermanentCount;
                if (card.Count > 0) inventory[card.Token] = card.Count;
                // Only eligible, visible cards of category "Item" in PlanTiers reach the planner.
                if (card.Category == "Item" && card.IsEligible && !card.Hidden && PlanTiers.Contains(card.Tier)) tiers[card.Token] = card.Tier;
            }
            cards = known;
            // The survival weight rises with difficulty and danger and is capped at 1.4. For
            // example, difficulty 3 and danger 0.1 give 0.55 + 0.15 + 0.4 = 1.1. Mobility stays
            // fixed at 0.25.
            var objective = new Objective { Survival = Math.Min(1.4, 0.55 + 0.05 * Math.Max(0.0, difficulty) + danger * 4.0), Mobility = 0.25 };
            engine = new BuildEngine(combat, stats, objective, descriptions, FallbackValue);
            // The same survivor, with the same number of plannable items and the same variant,
            // keeps its plan. For example, one more eligible item gives a new signature and a new
            // plan request.
            var signature = key + "|" + tiers.Count + PlanVariant;
            if (signature != planSignature)
            {
                planSignature = signature;
                pendingKey = key;
                pendingName = bodyName;
                // Uses the raw body token, not the stripped key.
                pendingProfile = SurvivorProfiles.Find(bodyToken);
                pendingSignature = signature;
                List<GeneratedBuild> cached;
                // On a cache hit the plan is applied at once. Clearing pendingPlan also drops any
                // older plan still running, so Poll ignores it.
                if (planCache.TryGetValue(signature, out cached))
                {
                    pendingPlan = null;
                    FinishPlan(cached);
                }
                else
                {
                    // The engine is copied into a local so the task keeps the engine of this call
                    // even after later Updates replace the field. tiers is a new dictionary on
                    // each call, so the task has it to itself.
                    var planner = engine;
                    var signatureBuilds = SurvivorBuilds.For(key);
                    pendingPlan = Task.Run(() => planner.GenerateBuilds(tiers, signatureBuilds));
                }
                // Progress is not followed on this call; lastTiers is set by a later call with the
                // same signature.
                return;
            }
            // While a plan runs, Builds still belongs to the earlier request, so progress tracking
            // waits.
            if (pendingPlan != null) return;
            survivorKey = key;
            SurvivorName = bodyName;
            lastTiers = tiers;
            FollowProgress();
        }
        /// <summary>
        /// The highest level over all tiers, or 1 when none has grown. If Tier1 has grown twice,
        /// the result is 3.
        /// </summary>
        public int BuildLevel
        {
            get { return tierLevels.Count == 0 ? 1 : tierLevels.Values.Max(); }
        }
        /// <summary>
        /// Grows the selected build one tier at a time: when every target of a tier is owned,
        /// Extend adds that tier's step of items at the next level. An empty inventory instead
        /// restores the cached base plan if the build had grown.
        /// </summary>
        private void FollowProgress()
        {
            if (Selected == null || lastTiers == null) return;
            if (inventory.Count == 0)
            {
                // With nothing owned, a grown build is reset by reapplying the cached plan. That
                // also reapplies edits and the selection.
                List<GeneratedBuild> baseline;
                if (tierLevels.Count > 0 && planCache.TryGetValue(planSignature, out baseline)) FinishPlan(baseline);
                return;
            }
            foreach (var step in LevelSteps)
            {
                var needed = Selected.Targets.Where(goal => {
                    string tier;
                    return lastTiers.TryGetValue(goal.Key, out tier) && tier == step.Key;
                }).ToList();
                // A tier is skipped when the build has no target in it or any target is still
                // short. Consumed copies count as owned.
                if (needed.Count == 0 || needed.Any(goal => OwnedOf(goal.Key) < goal.Value)) continue;
                int current;
                tierLevels.TryGetValue(step.Key, out current);
                // The first growth stores 2: the missing entry reads as 0, Math.Max lifts it to 1,
                // and 1 is added. The next growth stores 3.
                current = Math.Max(current, 1) + 1;
                tierLevels[step.Key] = current;
                var objective = Selected.Archetype.Objective;
                var builder = objective == null ? engine : engine.WithObjective(objective);
                // Candidates are the archetype tokens plus the current targets. The same token can
                // appear twice.
                var core = Selected.Archetype.Tokens.Concat(Selected.Targets.Keys).ToList();
                var before = Selected.Targets.Values.Sum();
                builder.Extend(Selected.Targets, core, lastTiers, step.Key, step.Value, current);
                // If growing from the core candidates added nothing, the search is retried over
                // every plannable item.
                if (Selected.Targets.Values.Sum() == before) builder.Extend(Selected.Targets, lastTiers.Keys, lastTiers, step.Key, step.Value, current);
                Revision++;
            }
        }
        /// <summary>
        /// Survive mode is not part of the signature. Toggling it clears planSignature, so the next
        /// Update reapplies the plan, from the cache when present, and AddSurviveItems then adds or
        /// leaves out the safety items.
        /// </summary>
        public bool SurviveMode
        {
            get { return surviveMode; }
            set
            {
                if (surviveMode == value) return;
                surviveMode = value;
                planSignature = "";
                Revision++;
            }
        }
        /// <summary>
        /// Raises each build's target for an eligible, visible safety item to at least the listed
        /// count and never lowers it. A target of 1 with a listed 3 becomes 3; a target of 5 stays
        /// 5. The own build is added after this step, so it gets none of these items.
        /// </summary>
        private void AddSurviveItems()
        {
            if (!surviveMode) return;
            foreach (var build in Builds)
            {
                foreach (var item in SurviveItems)
                {
                    ItemCard card;
                    if (!cards.TryGetValue(item.Key, out card) || !card.IsEligible || card.Hidden) continue;
                    int current;
                    build.Targets.TryGetValue(item.Key, out current);
                    if (current < item.Value) build.Targets[item.Key] = item.Value;
                }
            }
        }
        /// <summary>
        /// Returns -1 when the item should be kept: it is still needed, it is Boss tier, or there
        /// is no copy beyond the target. Spare copies of a build item score 50. Items outside the
        /// build score 100 minus the one-copy gain clamped to 0..99, so a gain of 30 gives 70, 150
        /// gives 1, and a negative gain or no engine gives 100.
        /// </summary>
        public double ScrapValue(ItemCard card)
        {
            var token = card.Token ?? string.Empty;
            if (LeftFor(token) > 0 || card.Tier == "Boss") return -1;
            int spare = OwnedOf(token) - TargetOf(token);
            if (spare <= 0) return -1;
            return TargetOf(token) > 0 ? 50 : 100 - Math.Max(0.0, Math.Min(99.0, engine == null ? 0.0 : engine.Gain(inventory, token, 1).Score));
        }
        /// <summary>
        /// Must be called regularly to collect a finished plan. A faulted plan is only logged, and
        /// planSignature keeps its value, so the same request is not retried until something
        /// changes the signature.
        /// </summary>
        public void Poll()
        {
            if (pendingPlan == null || !pendingPlan.IsCompleted) return;
            var finished = pendingPlan;
            pendingPlan = null;
            if (finished.IsFaulted)
            {
                UnityEngine.Debug.LogWarning("[RoR2 Build Assistant] Cálculo das builds falhou: " + finished.Exception.GetBaseException().Message);
                return;
            }
            // pendingSignature belongs to this task, because Update replaces both together.
            planCache[pendingSignature] = finished.Result;
            FinishPlan(finished.Result);
        }
        /// <summary>
        /// Makes the pending survivor live and rebuilds Builds from a copy of the plan. The order
        /// of steps matters: survive items come first, then edits, so a user's removal wins, and
        /// the own build is added last so neither step touches it.
        /// </summary>
        private void FinishPlan(List<GeneratedBuild> plan)
        {
            survivorKey = pendingKey;
            SurvivorName = pendingName;
            profile = pendingProfile;
            // Cópia por sobrevivente: os ajustes digitados mexem numa cópia, nunca no cache compartilhado.
            Builds = plan.Select(build => new GeneratedBuild
            {
                Archetype = build.Archetype,
                Targets = new Dictionary<string, int>(build.Targets, StringComparer.OrdinalIgnoreCase),
                Order = build.Order, Rating = build.Rating, DamagePercent = build.DamagePercent, SurvivalPercent = build.SurvivalPercent
            }).ToList();
            // The copy holds base targets, so any earlier growth levels no longer apply.
            tierLevels.Clear();
            AddSurviveItems();
            ApplyEdits();
            AddCustomBuild();
            string chosen;
            // Restores this survivor's remembered build by archetype key. If it is gone, the first
            // build is used, or null when the plan is empty.
            Selected = selections.TryGetValue(survivorKey, out chosen) ? Builds.FirstOrDefault(build => build.Archetype.Key == chosen) : null;
            if (Selected == null) Selected = Builds.FirstOrDefault();
            Revision++;
            try
            {
                UnityEngine.Debug.Log("[RoR2 Build Assistant] Builds de " + survivorKey + ": " + Builds.Count +
                    " (" + pendingSignature + " itens disponíveis), escolhida: " + (Selected == null ? "nenhuma" : Selected.Name));
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Also true before the first Update, since planSignature starts empty.
        /// </summary>
        public bool NeedsUpdate
        {
            get { return planSignature.Length == 0; }
        }
        // Comparação lado a lado: base x agora (com o que já tem) x build. Texto pronto, só recalcula quando algo muda.
        public string[] StatsLines(bool showNow)
        {
            // The cache lasts only until the next Update or Revision change, because updates is
            // part of the key.
            var signature = Revision + "|" + updates + "|" + showNow;
            if (signature == statsKey) return statsLines;
            statsKey = signature;
            if (engine == null || Selected == null)
            {
                statsLines = new string[0];
                return statsLines;
            }
            var none = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Compares three evaluations: no items, the current inventory and the selected build's
            // targets.
            var start = engine.Evaluate(none);
            var now = engine.Evaluate(inventory);
            var goal = engine.Evaluate(Selected.Targets);
            // Column positions use TextMeshPro <pos> tags. Without showNow the "now" column is
            // dropped, and row ignores its third argument.
            var header = showNow ? "<pos=50%>base<pos=68%>agora<pos=85%>build" : "<pos=62%>base<pos=82%>build";
            Func<string, string, string, string, string> row = (label, a, b, c) => label + (showNow
                ? "<pos=50%>" + a + "<pos=68%>" + b + "<pos=85%>" + c
                : "<pos=62%>" + a + "<pos=82%>" + c);
            var lines = new List<string>
            {
                "<style=cStack>" + header + "</style>",
                row("Velocidade de ataque", Mult(start.AttackSpeed), Mult(now.AttackSpeed), "<style=cIsDamage>" + Mult(goal.AttackSpeed) + "</style>"),
                row("Chance de crítico", Pct(start.Crit), Pct(now.Crit), "<style=cIsDamage>" + Pct(goal.Crit) + "</style>"),
                row("Vida", Whole(start.Health), Whole(now.Health), "<style=cIsHealing>" + Whole(goal.Health) + "</style>"),
                row("Bloqueio", Pct(start.Block), Pct(now.Block), "<style=cIsHealing>" + Pct(goal.Block) + "</style>"),
                row("Velocidade (m/s)", One(start.Speed), One(now.Speed), "<style=cIsUtility>" + One(goal.Speed) + "</style>"),
                row("Dano total", "x1.0", Mult(now.Dps / Math.Max(start.Dps, 0.01)), "<style=cIsDamage>" + Mult(goal.Dps / Math.Max(start.Dps, 0.01)) + "</style>"),
                row("Aguenta (vida efetiva)", "x1.0", Mult(now.Effective / Math.Max(start.Effective, 1.0)), "<style=cIsHealing>" + Mult(goal.Effective / Math.Max(start.Effective, 1.0)) + "</style>")
            };
            statsLines = lines.ToArray();
            return statsLines;
        }
        /// <summary>
        /// Below 100 it shows one decimal in invariant culture, so 2.345 gives "x2.3". At 100 or
        /// more it rounds to a whole number, so 123.6 gives "x124".
        /// </summary>
        private static string Mult(double value)
        {
            return "x" + (value >= 100 ? Math.Round(value).ToString() : value.ToString("0.0", CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Turns a fraction into a whole percentage: 0.254 gives "25%".
        /// </summary>
        private static string Pct(double value)
        {
            return Math.Round(value * 100.0) + "%";
        }
        private static string Whole(double value)
        {
            return Math.Round(value).ToString();
        }
        private static string One(double value)
        {
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Replays this survivor's saved edits onto each generated build, matched by archetype key.
        /// A count of 0 or less removes the item.
        /// </summary>
        private void ApplyEdits()
        {
            foreach (var build in Builds)
            {
                var prefix = survivorKey + "|" + build.Archetype.Key + "|";
                foreach (var entry in edits.Where(entry => entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    var token = entry.Key.Substring(prefix.Length);
                    if (entry.Value <= 0) build.Targets.Remove(token);
                    else build.Targets[token] = entry.Value;
                }
            }
        }
        /// <summary>
        /// True when the selected build has at least one saved edit for this survivor.
        /// </summary>
        public bool HasEdits
        {
            get
            {
                if (Selected == null) return false;
                var prefix = survivorKey + "|" + Selected.Archetype.Key + "|";
                return edits.Keys.Any(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }
        }
        /// <summary>
        /// Changes one target by delta, clamped to 0..99. For example, 2 with -3 gives 0, which
        /// removes the item, and 99 with +1 gives no change. On the own build the whole target set
        /// is saved; on any other build only this token's edit is stored.
        /// </summary>
        public void Adjust(string token, int delta)
        {
            if (Selected == null || string.IsNullOrEmpty(survivorKey)) return;
            int current;
            Selected.Targets.TryGetValue(token, out current);
            var next = Math.Max(0, Math.Min(99, current + delta));
            if (next == current) return;
            if (IsCustom)
            {
                if (next == 0) Selected.Targets.Remove(token);
                else Selected.Targets[token] = next;
                custom[survivorKey] = new Dictionary<string, int>(Selected.Targets, StringComparer.OrdinalIgnoreCase);
                Revision++;
                SaveCustom();
                return;
            }
            // A zero is stored too, so the removal survives when the plan is reapplied.
            edits[survivorKey + "|" + Selected.Archetype.Key + "|" + token] = next;
            if (next == 0) Selected.Targets.Remove(token);
            else Selected.Targets[token] = next;
            Revision++;
            SaveEdits();
        }
        /// <summary>
        /// Drops the selected build's edits and clears the signature, so the next Update reapplies
        /// the cached plan with its original targets. The own build's targets live in custom and
        /// are not reset here.
        /// </summary>
        public void ResetEdits()
        {
            if (Selected == null) return;
            var prefix = survivorKey + "|" + Selected.Archetype.Key + "|";
            foreach (var key in edits.Keys.Where(candidate => candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList()) edits.Remove(key);
            planSignature = "";
            Revision++;
            SaveEdits();
        }
        /// <summary>
        /// Rewrites the whole file. On failure the in-memory edits remain.
        /// </summary>
        private void SaveEdits()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(editsFile));
                File.WriteAllLines(editsFile, edits.Select(pair => pair.Key + "=" + pair.Value).ToArray());
            }
            catch { }
        }
        /// <summary>
        /// Wraps in both directions: with 3 builds, index 0 and direction -1 give (0 - 1 + 3) % 3 =
        /// 2. A selection not in Builds counts as index 0.
        /// </summary>
        public void CycleBuild(int direction)
        {
            if (Builds.Count == 0) return;
            var current = Math.Max(0, Builds.IndexOf(Selected));
            Select(Builds[(current + direction + Builds.Count) % Builds.Count]);
        }
        /// <summary>
        /// Clears growth levels because they belonged to the previous build, then remembers the
        /// choice for this survivor and saves it.
        /// </summary>
        public void Select(GeneratedBuild build)
        {
            Selected = build;
            tierLevels.Clear();
            selections[survivorKey] = build.Archetype.Key;
            Revision++;
            SaveSelections();
        }
        private void SaveSelections()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(selectionFile));
                File.WriteAllLines(selectionFile, selections.Select(pair => pair.Key + "=" + pair.Value).ToArray());
            }
            catch { }
        }
        /// <summary>
        /// Passed to each new BuildEngine. Equipment cards are flagged to ItemCatalogTags.
        /// </summary>
        private double FallbackValue(string token)
        {
            ItemCard card;
            if (!cards.TryGetValue(token, out card)) return 0;
            var tags = ItemCatalogTags.For(token, card.Category == "Equipamento");
            if (tags.Length == 0) return 0;
            // The strongest tag weight is scaled by 0.8, so weight 5 gives 4.0. Unknown cards and
            // items without tags give 0. The weights are those of the survivor whose plan was
            // asked for last: a plan in the background needs them before profile changes.
            var strongest = tags.Max(tag => { int weight; return pendingProfile.Weights.TryGetValue(tag, out weight) ? weight : 0; });
            return strongest * 0.8;
        }
        /// <summary>
        /// The selected build's entries, with missing items first.
        /// </summary>
        public List<BarEntry> Bar()
        {
            return EntriesFor(Selected);
        }
        /// <summary>
        /// Targets without a known card are dropped. The stable order sorts by tier, then name. The
        /// default order puts unfinished entries first (false sorts before true), then by tier,
        /// then by the largest shortfall.
        /// </summary>
        public List<BarEntry> EntriesFor(GeneratedBuild build, bool stable = false)
        {
            if (build == null) return new List<BarEntry>();
            var entries = build.Targets.Where(target => cards.ContainsKey(target.Key)).Select(target => new BarEntry
            {
                Card = cards[target.Key],
                Target = target.Value,
                Owned = OwnedOf(target.Key)
            });
            // Ordem fixa: por tier e nome.
            if (stable) return entries.OrderBy(entry => TierOrder(entry.Card.Tier)).ThenBy(entry => entry.Card.Name).ToList();
            // O que falta vem primeiro, por tier e pelo que mais falta.
            return entries.OrderBy(entry => entry.Remaining == 0).ThenBy(entry => TierOrder(entry.Card.Tier)).ThenByDescending(entry => entry.Remaining).ToList();
        }
        /// <summary>
        /// Never negative: a target of 3 with 5 owned gives 0.
        /// </summary>
        public int LeftFor(string token)
        {
            return Math.Max(0, TargetOf(token) - OwnedOf(token));
        }
        /// <summary>
        /// Gives 0 with no selection or no target.
        /// </summary>
        public int TargetOf(string token)
        {
            int target;
            return Selected != null && Selected.Targets.TryGetValue(token, out target) ? target : 0;
        }
        /// <summary>
        /// Eligible, visible items of one tier, best OptionValue first, ties broken by name.
        /// </summary>
        public List<ItemCard> Catalog(string tier)
        {
            return cards.Values
                .Where(card => card.Category == "Item" && card.IsEligible && !card.Hidden && card.Tier == tier)
                .OrderByDescending(card => OptionValue(card))
                .ThenBy(card => card.Name)
                .ToList();
        }
        public bool IsCustom
        {
            get { return Selected != null && Selected.Archetype.Key == CustomKey; }
        }
        /// <summary>
        /// Kept in the same folder as editsFile.
        /// </summary>
        private string CustomFile
        {
            get { return Path.Combine(Path.GetDirectoryName(editsFile), "builds_proprias.txt"); }
        }
        /// <summary>
        /// Each line is "survivor=token:count,...". Pairs with a bad or non-positive count are
        /// skipped, and a survivor with no valid pairs still gets an empty build.
        /// </summary>
        private void LoadCustom()
        {
            try
            {
                if (!File.Exists(CustomFile)) return;
                foreach (var line in File.ReadAllLines(CustomFile))
                {
                    var parts = line.Split('=');
                    if (parts.Length != 2) continue;
                    var build = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var item in parts[1].Split(','))
                    {
                        var pair = item.Split(':');
                        int count;
                        if (pair.Length == 2 && int.TryParse(pair[1], out count) && count > 0) build[pair[0]] = count;
                    }
                    custom[parts[0]] = build;
                }
            }
            catch { }
        }
        /// <summary>
        /// Writes every own build back in the format LoadCustom reads. Errors are ignored.
        /// </summary>
        private void SaveCustom()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CustomFile));
                File.WriteAllLines(CustomFile, custom.Select(pair => pair.Key + "=" + string.Join(",", pair.Value.Select(item => item.Key + ":" + item.Value).ToArray())).ToArray());
            }
            catch { }
        }
        /// <summary>
        /// Appends this survivor's own build as a copy. Adjust edits that copy and then replaces
        /// the entry in custom with a new copy.
        /// </summary>
        private void AddCustomBuild()
        {
            Dictionary<string, int> build;
            if (!custom.TryGetValue(survivorKey, out build)) return;
            Builds.Add(new GeneratedBuild
            {
                Archetype = new BuildArchetype { Key = CustomKey, Name = "Minha build", Why = "Montada por você: use Editar build para escolher os itens e as quantidades.", Tokens = new string[0] },
                Targets = new Dictionary<string, int>(build, StringComparer.OrdinalIgnoreCase)
            });
        }
        /// <summary>
        /// Copies the selected targets, edits included, into the own build, replacing any earlier
        /// one. It then selects the own build and clears the signature, so the next Update
        /// reapplies the plan with it appended.
        /// </summary>
        public void NewCustomBuild()
        {
            if (Selected == null || string.IsNullOrEmpty(survivorKey)) return;
            custom[survivorKey] = new Dictionary<string, int>(Selected.Targets, StringComparer.OrdinalIgnoreCase);
            selections[survivorKey] = CustomKey;
            planSignature = "";
            Revision++;
            SaveCustom();
            SaveSelections();
        }
        /// <summary>
        /// Also forgets the selection, so the reapplied plan falls back to its first build.
        /// </summary>
        public void DeleteCustomBuild()
        {
            if (!IsCustom) return;
            custom.Remove(survivorKey);
            selections.Remove(survivorKey);
            planSignature = "";
            Revision++;
            SaveCustom();
            SaveSelections();
        }
        /// <summary>
        /// Sort rank: Tier3 first, then Tier2, then every other tier.
        /// </summary>
        private static int TierOrder(string tier)
        {
            if (tier == "Tier3") return 0;
            if (tier == "Tier2") return 1;
            return 2;
        }
        /// <summary>
        /// Adds the count stored under the token with a "CONSUMED" suffix. A token with 0 copies
        /// and 1 consumed counts as 1 owned.
        /// </summary>
        private int OwnedOf(string token)
        {
            int owned, consumed;
            inventory.TryGetValue(token, out owned);
            inventory.TryGetValue(token + "CONSUMED", out consumed);
            return owned + consumed;
        }
        /// <summary>
        /// The share of modeled, known, non-Hex inventory copies that the build uses, each capped
        /// at its target. With 3 copies of a target-2 item and 2 copies outside the build, the
        /// result is 2 * 100 / 5 = 40. Integer division truncates.
        /// </summary>
        public int MatchPercent(GeneratedBuild build)
        {
            var have = inventory.Where(pair => BuildEngine.IsModeled(pair.Key) && cards.ContainsKey(pair.Key) && cards[pair.Key].Tier != "Hex").ToList();
            var total = have.Sum(pair => pair.Value);
            if (total == 0) return 0;
            var useful = have.Sum(pair => { int target; return build.Targets.TryGetValue(pair.Key, out target) ? Math.Min(pair.Value, target) : 0; });
            return useful * 100 / total;
        }
        public string DescribeBuild(GeneratedBuild build)
        {
            var items = build.Targets
                .Where(target => cards.ContainsKey(target.Key))
                .OrderBy(target => TierOrder(cards[target.Key].Tier))
                .Select(target => target.Value + "x " + cards[target.Key].Name);
            var text = build.Why + "\n\n<style=cIsDamage>Itens:</style> " + string.Join(", ", items.ToArray());
            // Tokens in Order without a known card are left out of the priority list.
            var order = build.Order.Where(token => cards.ContainsKey(token)).ToList();
            // Comuns e incomuns formam a prioridade; o resto entra como opcional.
            var nowCore = order.Where(token => cards[token].Tier == "Tier1" || cards[token].Tier == "Tier2" || cards[token].Tier == "VoidTier1" || cards[token].Tier == "VoidTier2").Select(token => cards[token].Name).ToList();
            var later = order.Where(token => cards[token].Tier != "Tier1" && cards[token].Tier != "Tier2" && cards[token].Tier != "VoidTier1" && cards[token].Tier != "VoidTier2").Select(token => cards[token].Name).ToList();
            // The priority section appears only with at least three Tier1, Tier2, VoidTier1 or
            // VoidTier2 items.
            if (nowCore.Count >= 3)
            {
                // The first half rounds up: 5 items give 3 to start with and 2 for later.
                var now = (int)Math.Ceiling(nowCore.Count / 2.0);
                text += "\n\n<style=cIsHealing>Prioridade:</style>\n1. Comece por: " + string.Join(", ", nowCore.Take(now).ToArray()) + "\n2. Depois: " + string.Join(", ", nowCore.Skip(now).ToArray());
                if (later.Count > 0) text += "\n3. Se aparecer, pegue: " + string.Join(", ", later.ToArray());
            }
            // The own build has no estimate, so it is not shown.
            if (build.Archetype.Key != CustomKey) text += "\n\n<style=cIsUtility>Ao completar (estimativa):</style> " + Signed(build.DamagePercent) + " dano, " + Signed(build.SurvivalPercent) + " sobrevivência.";
            return text;
        }
        /// <summary>
        /// 12.4 gives "+12%", -3.6 gives "-4%" and 0 gives "+0%".
        /// </summary>
        private static string Signed(double value)
        {
            return (value >= 0 ? "+" : "") + Math.Round(value) + "%";
        }
        /// <summary>
        /// The native description, then the shortfall or a met-target note, then the reasons from
        /// AppendWhy.
        /// </summary>
        public string TooltipForBarEntry(BarEntry entry)
        {
            var lines = new List<string>();
            lines.Add(string.IsNullOrEmpty(entry.Card.NativeDescription) ? "Descrição indisponível." : entry.Card.NativeDescription);
            lines.Add(string.Empty);
            lines.Add(entry.Remaining > 0
                ? "<style=cIsHealing>Faltam " + entry.Remaining + " de " + entry.Target + "</style> na build " + Selected.Name + "."
                : "<style=cIsHealing>Meta cumprida (" + entry.Target + ").</style> Cópias extras ainda somam, mas outros itens rendem mais.");
            AppendWhy(lines, entry.Card);
            return string.Join("\n", lines.ToArray());
        }
        /// <summary>
        /// Adds the engine's note when one exists, and the next copy's gain for modeled items. It
        /// adds nothing before the first Update.
        /// </summary>
        private void AppendWhy(List<string> lines, ItemCard card)
        {
            if (engine == null) return;
            var note = BuildEngine.NoteFor(card.Token);
            if (note != null) lines.Add("<style=cIsUtility>Por quê:</style> " + note + ".");
            if (BuildEngine.IsModeled(card.Token)) lines.Add("<style=cIsDamage>Próxima cópia:</style> " + engine.Gain(inventory, card.Token, 1).Describe() + ".");
        }
        public string TooltipForOption(ItemCard card)
        {
            var lines = new List<string>();
            lines.Add(string.IsNullOrEmpty(card.NativeDescription) ? "Descrição indisponível." : card.NativeDescription);
            lines.Add(string.Empty);
            lines.Add(OptionReason(card));
            return string.Join("\n", lines.ToArray());
        }
        /// <summary>
        /// Checks cases in order and returns on the first match: hex curse, Utility item, token
        /// starting with "AFFIX", then a line on build membership plus an engine line.
        /// </summary>
        public string OptionReason(ItemCard card)
        {
            var token = card.Token ?? string.Empty;
            if (card.Tier == "Hex") return "<style=cDeath>Maldição:</style> só tem penalidade" + (engine != null && BuildEngine.IsModeled(token) ? " (" + engine.Gain(inventory, token, 1).Describe() + ")" : "") + ". " + HexAdvice();
            KeyValuePair<int, string> utility;
            if (Utility.TryGetValue(token, out utility)) return "<style=cIsUtility>" + Capitalize(utility.Value) + ".</style>";
            if (token.StartsWith("AFFIX", StringComparison.OrdinalIgnoreCase)) return "<style=cIsUtility>Dá o poder de uma elite enquanto estiver equipado.</style>";
            var lines = new List<string>();
            int target;
            if (Selected != null && Selected.Targets.TryGetValue(token, out target))
            {
                var left = Math.Max(0, target - OwnedOf(token));
                lines.Add("<style=cIsHealing>" + (left > 0 ? "Da sua build: faltam " + left + " de " + target : "Meta da build já cumprida (" + target + ")") + ".</style>");
            }
            else
            {
                // For an item outside the selected build, it names the first other build that
                // wants it.
                var used = Builds.FirstOrDefault(build => build.Targets.ContainsKey(token));
                if (used != null) lines.Add("<style=cStack>Fora da sua build, mas serve para " + used.Name + ".</style>");
                else if (Selected != null) lines.Add("<style=cStack>Fora da sua build.</style>");
            }
            if (engine != null)
            {
                var note = BuildEngine.NoteFor(token);
                // Modeled items show the one-copy gain. Tagged items are valued by type, and items
                // with no data point to the description.
                if (BuildEngine.IsModeled(token)) lines.Add("<style=cIsDamage>Agora:</style> " + engine.Gain(inventory, token, 1).Describe() + (note != null ? " — " + note : "") + ".");
                else if (ItemCatalogTags.For(token, card.Category == "Equipamento").Length > 0) lines.Add("<style=cSub>Efeito sem cálculo exato; avaliado pelo tipo do item.</style>");
                else lines.Add("<style=cSub>Sem dados deste item; leia a descrição.</style>");
            }
            return string.Join("\n", lines.ToArray());
        }
        private static string Capitalize(string text)
        {
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
        /// <summary>
        /// Sort score for Catalog. A missing build item scores 1000 plus PickPriority plus its
        /// non-negative gain, so a missing Tier3 item with gain 5 scores 1905. Other items score,
        /// in order of the checks: their Utility score, 4 for "AFFIX" tokens, -3 for owned
        /// equipment, and otherwise the one-copy gain.
        /// </summary>
        public double OptionValue(ItemCard card)
        {
            var token = card.Token ?? string.Empty;
            if (engine == null) return 0.0;
            // Item da sua build que ainda falta tem prioridade dentro do seu tier, nunca acima de outro tier.
            int target;
            if (Selected != null && Selected.Targets.TryGetValue(token, out target) && OwnedOf(token) < target) return BuildPriority + PickPriority(card, token) + Math.Max(0, PickPlanner().Gain(inventory, token, 1).Score);
            KeyValuePair<int, string> utility;
            if (Utility.TryGetValue(token, out utility)) return utility.Key;
            if (token.StartsWith("AFFIX", StringComparison.OrdinalIgnoreCase)) return 4.0;
            if (card.Category == "Equipamento" && card.Count > 0) return -3.0;
            var gain = engine.Gain(inventory, token, 1).Score;
            // Lunar tiers lose 2 and are capped at 0.4: a gain of 10 gives 0.4, and a gain of 1
            // gives -1.
            if (card.Tier.IndexOf("Lunar", StringComparison.OrdinalIgnoreCase) >= 0) return Math.Min(gain - 2.0, 0.4);
            return Math.Min(gain, 999.0);
        }
        /// <summary>
        /// Uses the archetype's Core list when it has one. Otherwise any token outside the defense
        /// and movement sets counts as core.
        /// </summary>
        private bool IsCore(string token)
        {
            var core = Selected == null ? null : Selected.Archetype.Core;
            return core != null ? core.Contains(token, StringComparer.OrdinalIgnoreCase) : !DefenseItems.Contains(token) && !MovementItems.Contains(token);
        }
        /// <summary>
        /// "DANO PRIMEIRO" while any core target is still short, otherwise "ESCALANDO", followed by
        /// the mode labels. With no selection it gives only the labels.
        /// </summary>
        public string PhaseText
        {
            get
            {
                var mode = (FastKill ? "  FARM" : "") + (GlassRun ? "  VIDRO" : "");
                if (Selected == null) return mode.Trim();
                var leftCore = Selected.Targets.Keys.Any(token => IsCore(token) && LeftFor(token) > 0);
                return (leftCore ? "DANO PRIMEIRO" : "ESCALANDO") + mode;
            }
        }
        /// <summary>
        /// Orders missing build items. Defense and movement items rank high only while their share
        /// is below the need. With no objective, survival need is 0.7 / 1 / 2 = 0.35, so with 10
        /// other items a defense item scores 850 while fewer than 3 defense items are owned, and
        /// 300 after that. Mobility need is 0.2, which gives a threshold of 2.
        /// </summary>
        private double PickPriority(ItemCard card, string token)
        {
            var objective = Selected.Archetype.Objective;
            var baseline = objective == null ? 1.0 : Math.Max(objective.Damage, 0.1);
            // GlassRun doubles survival need and survive mode multiplies it by 1.5. The
            // archetype's damage weight divides it, floored at 0.1.
            var survivalNeed = (objective == null ? 0.7 : objective.Survival) / baseline / 2.0 * (GlassRun ? 2 : 1) * (surviveMode ? 1.5 : 1.0);
            var mobilityNeed = (objective == null ? 0.8 : objective.Mobility) / baseline / 4.0;
            int other = 0, defense = 0, movement = 0;
            foreach (var pair in inventory)
            {
                if (DefenseItems.Contains(pair.Key)) defense += pair.Value;
                else if (MovementItems.Contains(pair.Key)) movement += pair.Value;
                else other += pair.Value;
            }
            if (DefenseItems.Contains(token)) return defense < Math.Floor(other * survivalNeed) ? 850 : 300;
            if (MovementItems.Contains(token)) return movement < Math.Floor(other * mobilityNeed) ? 840 : 400;
            if (card.Tier == "Tier3" || card.Tier == "Boss") return 900;
            return IsCore(token) ? 800 : 500;
        }
        /// <summary>
        /// Uses the archetype objective reweighted by the flags: FastKill multiplies damage by 1.3,
        /// and GlassRun multiplies damage by 0.7 and survival by 1.5. Without an objective it
        /// returns the base engine.
        /// </summary>
        private BuildEngine PickPlanner()
        {
            var objective = Selected == null ? null : Selected.Archetype.Objective;
            if (objective == null) return engine;
            return engine.WithObjective(new Objective
            {
                Damage = objective.Damage * (FastKill ? 1.3 : 1.0) * (GlassRun ? 0.7 : 1.0),
                Survival = objective.Survival * (GlassRun ? 1.5 : 1.0),
                Mobility = objective.Mobility
            });
        }
        /// <summary>
        /// Suggests the strongest pairing between an owned item and an eligible Tier1 to Tier3
        /// item. It gives null when there is none or the score is below 1.0.
        /// </summary>
        public string SynergyLine()
        {
            if (engine == null) return null;
            var tokens = cards.Values.Where(card => card.Category == "Item" && card.IsEligible && !card.Hidden && BuildTiers.Contains(card.Tier)).Select(card => card.Token).ToList();
            string owned, wanted;
            double score;
            if (!engine.BestSynergy(inventory, tokens, out owned, out wanted, out score) || score < 1.0) return null;
            return "<style=cIsUtility>Combo:</style> com " + NameOf(owned) + " você ganha muito mais com " + NameOf(wanted) + ".";
        }
        /// <summary>
        /// Looks for a swap from an owned item to a wanted item of the same tier, and returns the
        /// first one found with a score of at least 3.0. Tiers with nothing owned are skipped.
        /// </summary>
        public string SwapLine()
        {
            if (engine == null) return null;
            foreach (var tier in BuildTiers)
            {
                var printable = cards.Values.Where(card => card.Tier == tier && card.Count > 0 && !card.Hidden).Select(card => card.Token).ToList();
                var wanted = cards.Values.Where(card => card.Tier == tier && card.IsEligible && !card.Hidden).Select(card => card.Token).ToList();
                if (printable.Count == 0) continue;
                string from, to;
                double score;
                if (engine.BestSwap(inventory, printable, wanted, out from, out to, out score) && score >= 3.0)
                    return "<style=cIsUtility>Troca que compensa:</style> use " + NameOf(from) + " em uma impressora de " + NameOf(to) + ".";
            }
            return null;
        }
        /// <summary>
        /// Falls back to the token when the card is unknown.
        /// </summary>
        private string NameOf(string token)
        {
            ItemCard card;
            return cards.TryGetValue(token, out card) ? card.Name : token;
        }
        /// <summary>
        /// Advice built from thresholds on hexCount. For example, 3 gives "2 escolhas: comum e
        /// incomum" and "Faltam 2" to reach 5. At 5 or 6 the progress counts toward 7, and at 7 or
        /// more it says to purify.
        /// </summary>
        public string HexAdvice()
        {
            string next;
            if (hexCount <= 0) next = "nada ainda";
            else if (hexCount == 1) next = "1 escolha comum";
            else if (hexCount <= 3) next = "2 escolhas: comum e incomum";
            else if (hexCount == 4) next = "2 escolhas, com todas as opções incomuns";
            else if (hexCount <= 6) next = "3 escolhas, com item Santificado quase certo";
            else next = "3 escolhas: Santificado ou Lendário na última";
            string progress;
            if (hexCount < 5) progress = "Faltam " + (5 - hexCount) + " para liberar item Santificado.";
            else if (hexCount < 7) progress = "Faltam " + (7 - hexCount) + " para liberar a opção Lendária.";
            else progress = "Purifique já: a Mão da Vida drena 7 por vez e pode ser usada de novo.";
            return "Com " + hexCount + " na Mão da Vida do Templo Santificado: " + next + ". " + progress + " A Mão da Morte dá mais 3 por jogador, mas fecha o templo.";
        }
    }
}
