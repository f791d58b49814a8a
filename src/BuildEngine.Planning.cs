/*
 * The planning part of BuildEngine. PlanTargets picks the target inventory of one archetype:
 * its available Must items first, then one copy at a time of whatever gains most, within the
 * per-token caps and the per-tier quotas that BuildEngine.cs defines. GenerateBuilds calls it
 * once per archetype, on an engine that weighs by the archetype's objective.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RoR2BuildAssistant
{
    internal sealed partial class BuildEngine
    {
        // Target copies per token for one archetype, with every first entry listed in order.
        public Dictionary<string, int> PlanTargets(string[] tokens, IDictionary<string, string> availableTiers, List<string> order, string[] must)
        {
            // As in Extend, current tracks the simulated inventory, with the void conversions from
            // WithItem, while targets gets only plain counts.
            var targets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var current = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Room left per quota key. Void tiers use the key QuotaTier gives them, and a key not
            // listed here has no room at all.
            var room = new Dictionary<string, int>
            {
                { "Tier1", CommonQuota }, { "Tier2", UncommonQuota }, { "Tier3", LegendaryQuota },
                { "Boss", BossQuota }, { "Lunar", LunarQuota }, { "Cursed", CursedQuota },
            };
            Action<string, int> place = (token, copies) =>
            {
                int count;
                // order gets a token only when it first enters the plan.
                if (!targets.TryGetValue(token, out count)) order.Add(token);
                targets[token] = count + copies;
                current = WithItem(current, token, copies);
                // Every placed copy, anchored ones included, takes room from its quota. Anchors
                // may push it below 0.
                string quota = QuotaTier(availableTiers[token]);
                room.TryGetValue(quota, out count);
                room[quota] = count - copies;
                // WithItem turned the copies of the item this one corrupts into this one, so that
                // item leaves the plan and gives its room back.
                string baseItem;
                if (Corrupts.TryGetValue(token, out baseItem) && targets.TryGetValue(baseItem, out count))
                {
                    targets.Remove(baseItem);
                    order.RemoveAll(entry => string.Equals(entry, baseItem, StringComparison.OrdinalIgnoreCase));
                    room[QuotaTier(availableTiers[baseItem])] += count;
                }
            };
            // Archetypes without a Must list pass null. Each available Must token is anchored
            // once, in its listed order, whatever room its quota has.
            foreach (var token in (must ?? new string[0]).Where(availableTiers.ContainsKey).Distinct(StringComparer.OrdinalIgnoreCase))
                place(token, AnchorCopies(token, availableTiers[token]));
            // Only the archetype's tokens that the available tiers hold, each once.
            var candidates = tokens.Where(availableTiers.ContainsKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            while (true)
            {
                var best = candidates.Where(token =>
                    {
                        int owned, left;
                        // The cap reads the simulated count, as in Extend, so copies a void item
                        // took over count toward the void item's cap.
                        current.TryGetValue(token, out owned);
                        room.TryGetValue(QuotaTier(availableTiers[token]), out left);
                        // Beside its void item a picked copy would turn into the void item, so
                        // the item it corrupts is no candidate then.
                        return owned < MaxCopies(token, availableTiers[token]) && left > 0 && HeldVoidItem(targets, token) == null;
                    })
                    .Select(token => Gain(current, token))
                    .OrderByDescending(gain => gain.Score).FirstOrDefault();
                // Ends when no candidate is left or the best gain is 0.02 or less, as in Extend.
                if (best.Token == null || best.Score <= 0.02) return targets;
                place(best.Token, 1);
            }
        }
    }
}
