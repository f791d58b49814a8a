/*
 * Holds built-in combat profiles per survivor token and a recorder that measures how the local
 * body actually fights, then blends those measurements into a profile. A CombatTelemetry instance
 * subscribes to client damage notifications when it is constructed. Track is meant to run every
 * frame: it binds the current body and loadout key, which OnDamage reads to filter hits. Totals
 * are kept per loadout key in a text file: switching keys saves the old totals and loads the new
 * ones. Apply mixes the measured rates into an estimate, giving them more weight as the hit count
 * grows. ItemCard is a plain data record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RoR2;
using UnityEngine;

namespace RoR2BuildAssistant {
    internal static class SurvivorCombat {
        /// <summary>
        /// Lookup ignores case, so "commando" finds the COMMANDO entry. Each entry's arguments map,
        /// in order, onto the parameters of C. LOADER is the only entry that passes a fifteenth
        /// value, speedDamage.
        /// </summary>
        private static readonly Dictionary<string, CombatProfile> All = new Dictionary<string, CombatProfile>(StringComparer.OrdinalIgnoreCase) {
            { "COMMANDO", C(6, 1, 1, 0.8, 0.2, 0.2, 0.3, 0.25, 0.1, 0.05, 1.2, 0.4, 0.3, 0.1) },
            { "HUNTRESS", C(2.5, 1.6, 0.8, 0.6, 0.4, 0.3, 0.1, 0.25, 0.15, 0.1, 1.6, 0.4, 0.8, 0) },
            { "BANDIT2", C(1.5, 3, 0.7, 0.45, 0.55, 0.3, 0.4, 0.25, 0.3, 0.4, 1.3, 0.4, 0.5, 0).With(0.4, -1, false) },
            { "TOOLBOT", C(12, 0.7, 0.6, 0.85, 0.15, 0.1, 0.3, 0.25, 0.05, 0.05, 1.3, 0.5, 0.2, 0.1) },
            { "ENGI", C(5, 1, 1, 0.6, 0.4, 0.2, 0.2, 0.25, 0.1, 0.05, 1.2, 0.4, 0.2, 0.6) },
            { "MAGE", C(1.2, 3.5, 1, 0.4, 0.6, 0.4, 0.2, 0.25, 0.25, 0.5, 2, 0.4, 0.1, 0.2).With(0.4, -1, false) },
            { "MERC", C(4, 1.5, 1, 0.55, 0.45, 0.2, 0.9, 0.25, 0.15, 0.2, 2, 0.5, 0.4, 0).With(0.35, -1, false) },
            { "TREEBOT", C(2.5, 2, 0.6, 0.45, 0.55, 0.3, 0.3, 0.25, 0.15, 0.2, 1.8, 0.4, 0.2, 0.2).With(0.5, -1, false) },
            { "LOADER", C(1.2, 5, 1, 0.25, 0.75, 0.2, 0.95, 0.3, 0.3, 0.7, 1.8, 0.4, 0.3, 0, 0.6) },
            { "CROCO", C(3, 1.5, 1, 0.45, 0.55, 0.2, 0.5, 0.25, 0.1, 0.15, 2.5, 0.5, 0.6, 0).With(0.6, 0.6, false) },
            { "CAPTAIN", C(4, 1, 0.75, 0.6, 0.4, 0.25, 0.4, 0.25, 0.15, 0.1, 1.5, 0.4, 0.2, 0.2) },
            { "HERETIC", C(2.5, 2, 0.8, 0.45, 0.55, 0.3, 0.3, 0.25, 0.15, 0.3, 2, 0.5, 0.2, 0) },
            { "RAILGUNNER", C(1, 8, 1.2, 0.3, 0.7, 0.5, 0.05, 0.35, 0.4, 0.8, 1.5, 0.3, 0.1, 0.3).With(-1, -1, true) },
            { "VOIDSURVIVOR", C(5, 1.2, 0.8, 0.65, 0.35, 0.35, 0.3, 0.25, 0.1, 0.1, 1.4, 0.4, 0.3, 0.1) },
            { "SEEKER", C(2.5, 2.5, 1, 0.45, 0.55, 0.3, 0.4, 0.25, 0.15, 0.3, 2, 0.4, 0.2, 0.1) },
            { "FALSESON", C(1.5, 4, 1, 0.5, 0.5, 0.3, 0.8, 0.3, 0.2, 0.5, 2, 0.4, 0.1, 0.1) },
            { "CHEF", C(3, 2, 1, 0.35, 0.65, 0.3, 0.5, 0.25, 0.15, 0.25, 2.5, 0.5, 0.2, 0) },
            { "DRIFTER", C(2.5, 2.2, 1, 0.55, 0.45, 0.2, 0.85, 0.25, 0.15, 0.2, 1.8, 0.4, 0.2, 0.1) },
            { "DRONETECH", C(3, 1, 0.8, 0.35, 0.65, 0.2, 0.2, 0.25, 0.1, 0.1, 1.5, 0.4, 0.3, 0.2) },
            { "ENFORCER", C(1.8, 3, 1, 0.65, 0.35, 0.2, 0.6, 0.3, 0.2, 0.3, 1.6, 0.4, 0.1, 0.3) },
            { "ACOLYTE", C(3, 1.8, 1, 0.65, 0.35, 0.2, 0.85, 0.25, 0.15, 0.15, 1.8, 0.5, 0.3, 0) }
        };

        /// <summary>
        /// Copies the positional arguments into the fields of the same order. speedDamage defaults
        /// to 0 when omitted.
        /// </summary>
        private static CombatProfile C(double hits, double percent, double coef, double attack, double cooldown, double secondary, double near, double boss, double first, double big, double targets, double kills, double sprint, double still, double speedDamage = 0) {
            return new CombatProfile {
                HitsPerSecond = hits, HitPercent = percent, ProcCoefficient = coef,
                AttackSpeedShare = attack, CooldownShare = cooldown, SecondaryShare = secondary,
                NearShare = near, BossShare = boss, FirstHitShare = first, BigHitShare = big,
                Targets = targets, KillsPerSecond = kills, SprintShare = sprint, StillShare = still,
                SpeedDamageShare = speedDamage
            };
        }

        /// <summary>
        /// A null, empty or unknown token yields a fresh default CombatProfile rather than an
        /// error. A known token returns profile.Clone() of the table entry, not the entry itself.
        /// </summary>
        public static CombatProfile For(string profileToken) {
            CombatProfile profile;
            if (string.IsNullOrEmpty(profileToken) || !All.TryGetValue(profileToken, out profile)) return new CombatProfile();
            return profile.Clone();
        }
    }

    internal sealed class CombatTelemetry {
        /// <summary>
        /// Seconds after the last counted hit during which frames still count as combat time.
        /// </summary>
        private const float CombatWindow = 3f;
        /// <summary>
        /// Compared as a squared distance (13 × 13 = 169) against the hit position's offset from
        /// the body's core.
        /// </summary>
        private const float NearDistance = 13f;
        private const int MinimumHits = 60;
        /// <summary>
        /// Apply gives measurements no weight below MinimumHits. Between MinimumHits and
        /// FullTrustHits the weight rises linearly with hits, reaching 1 at FullTrustHits.
        /// </summary>
        private const int FullTrustHits = 500;

        private readonly string folder;
        /// <summary>
        /// Distinct victims hit in the current two-second bucket. Its size feeds the average target
        /// count.
        /// </summary>
        private readonly HashSet<GameObject> recentVictims = new HashSet<GameObject>();
        private CharacterBody body;
        private string key = "";
        /// <summary>
        /// Starting far in the past keeps Time.time - lastHit above CombatWindow, so no combat time
        /// accrues before the first hit.
        /// </summary>
        private float lastHit = -100f;
        private float lastVictimReset;
        private float lastHealth;
        private double hits;
        private double damagePercent;
        private double nearHits;
        private double bossHits;
        private double firstHits;
        private double bigHits;
        private double kills;
        private double combatSeconds;
        private double sprintSeconds;
        private double stillSeconds;
        private double victimSamples;
        private double victimSum;
        private double healthLost;

        public CombatTelemetry(string folder) {
            this.folder = folder;
            // From here on OnDamage receives every client damage notification, and it filters out
            // hits that are not the tracked body's.
            GlobalEventManager.onClientDamageNotified += OnDamage;
        }

        public bool Trusted { get { return hits >= MinimumHits; } }
        /// <summary>
        /// Returns 0 until more than one combat second has been gathered, which avoids unstable
        /// rates from tiny samples.
        /// </summary>
        public double HitsPerSecond { get { return combatSeconds > 1 ? hits / combatSeconds : 0; } }
        public double NearShare { get { return hits > 0 ? nearHits / hits : 0; } }
        /// <summary>
        /// Defaults to 1 target when no bucket has been sampled yet.
        /// </summary>
        public double Targets { get { return victimSamples > 0 ? victimSum / victimSamples : 1; } }
        public double DangerPerSecond { get { return combatSeconds > 1 ? healthLost / combatSeconds : 0; } }

        private string FilePath { get { return Path.Combine(folder, "medicao_" + key + ".txt"); } }

        public void Track(CharacterBody current, string loadoutKey) {
            // On a body change, the health baseline is reset to the new body, so its health is
            // never compared with the previous body's.
            if (current != body) {
                body = current;
                lastHealth = current == null || current.healthComponent == null ? 0f : current.healthComponent.combinedHealthFraction;
            }
            // Save must run before key is reassigned, because FilePath is built from key. Load
            // then zeroes the totals and reads the new key's file.
            if (loadoutKey != key) {
                Save();
                key = loadoutKey;
                Load();
            }
            if (body == null || body.healthComponent == null) return;
            float health = body.healthComponent.combinedHealthFraction;
            // Example: a hit at t=10 makes every frame up to t=13 count toward combat, sprint and
            // standing-still time.
            if (Time.time - lastHit < CombatWindow) {
                combatSeconds += Time.deltaTime;
                if (body.isSprinting) sprintSeconds += Time.deltaTime;
                if (body.characterMotor != null && body.characterMotor.velocity.sqrMagnitude < 1f) stillSeconds += Time.deltaTime;
                // Only drops in the combined health fraction count, and healing is ignored. Going
                // from 0.8 to 0.6 adds 0.2.
                if (health < lastHealth) healthLost += lastHealth - health;
            }
            // The baseline updates every frame, even outside combat, so damage taken while idle is
            // not charged to the next fight.
            lastHealth = health;
            // Every two seconds the bucket's victim count is recorded and the set cleared. Empty
            // buckets are skipped, so idle time does not pull the average down.
            if (Time.time - lastVictimReset > 2f) {
                if (recentVictims.Count > 0) {
                    victimSum += recentVictims.Count;
                    victimSamples++;
                    recentVictims.Clear();
                }
                lastVictimReset = Time.time;
            }
        }

        private void OnDamage(DamageDealtMessage message) {
            if (body == null || message == null || message.attacker != body.gameObject || message.victim == null) return;
            DamageColorIndex color = message.damageColorIndex;
            // Hits whose damage colour is not in this accepted set are ignored entirely.
            if (color != DamageColorIndex.Default && color != DamageColorIndex.WeakPoint && color != (DamageColorIndex)10 && color != (DamageColorIndex)11 && color != (DamageColorIndex)12) return;
            lastHit = Time.time;
            hits++;
            recentVictims.Add(message.victim);
            // Damage is expressed as a multiple of the body's base damage, and crits are halved.
            // Example: base 12 with a crit of 48 gives 4, then 2. A base of 0 counts as 1.
            float percent = body.damage > 0f ? message.damage / body.damage : 1f;
            if (message.crit) percent *= 0.5f;
            damagePercent += percent;
            // Uses the post-halving multiple, so a crit needs 8× base damage to count as big.
            if (percent >= 4f) bigHits++;
            if ((message.position - body.corePosition).sqrMagnitude < NearDistance * NearDistance) nearHits++;
            // Boss hits are counted before the health checks, so they count even when the victim
            // has no HealthComponent.
            CharacterBody victim = message.victim.GetComponent<CharacterBody>();
            if (victim == null) return;
            if (victim.isBoss) bossHits++;
            HealthComponent health = victim.healthComponent;
            if (health == null) return;
            // A victim not alive after the hit counts as a kill. Otherwise, the hit counts as a
            // first hit when the remaining fraction plus the damage's share of full health is at
            // least 0.9. Example: 1000 full health, 0.85 left and 100 damage gives 0.95.
            if (!health.alive) kills++;
            else if (health.combinedHealthFraction + message.damage / Mathf.Max(1f, health.fullCombinedHealth) >= 0.9f) firstHits++;
        }

        /// <summary>
        /// Returns the estimate unchanged until there are at least 60 hits and 5 combat seconds.
        /// Example: 250 hits gives trust 0.5. Fields not reassigned here, such as ProcCoefficient
        /// and the shares set only in the table, keep the estimate's values.
        /// </summary>
        public CombatProfile Apply(CombatProfile estimate) {
            if (!Trusted || combatSeconds < 5) return estimate;
            double trust = Math.Min(1.0, hits / FullTrustHits);
            CombatProfile result = estimate.Clone();
            result.HitsPerSecond = Mix(estimate.HitsPerSecond, HitsPerSecond, trust);
            result.HitPercent = Mix(estimate.HitPercent, damagePercent / hits, trust);
            result.NearShare = Mix(estimate.NearShare, NearShare, trust);
            result.BossShare = Mix(estimate.BossShare, bossHits / hits, trust);
            result.FirstHitShare = Mix(estimate.FirstHitShare, firstHits / hits, trust);
            result.BigHitShare = Mix(estimate.BigHitShare, bigHits / hits, trust);
            result.Targets = Mix(estimate.Targets, Targets, trust);
            result.KillsPerSecond = Mix(estimate.KillsPerSecond, kills / combatSeconds, trust);
            result.SprintShare = Mix(estimate.SprintShare, sprintSeconds / combatSeconds, trust);
            result.StillShare = Mix(estimate.StillShare, stillSeconds / combatSeconds, trust);
            return result;
        }

        /// <summary>
        /// Linear interpolation: trust 0 keeps the estimate and trust 1 takes the measurement.
        /// Example: estimate 2, measured 4, trust 0.5 gives 3.
        /// </summary>
        private static double Mix(double estimate, double measured, double trust) {
            return estimate + (measured - estimate) * trust;
        }

        public void Save() {
            // Nothing is written without a key or with zero hits. Write errors are logged as
            // warnings and do not propagate.
            if (string.IsNullOrEmpty(key) || hits <= 0) return;
            try {
                Directory.CreateDirectory(folder);
                // The order of these thirteen values must match the indices read back in Load.
                double[] values = { hits, damagePercent, nearHits, bossHits, firstHits, bigHits, kills, combatSeconds, sprintSeconds, stillSeconds, victimSamples, victimSum, healthLost };
                File.WriteAllText(FilePath, string.Join(" ", Array.ConvertAll(values, Format)));
            }
            catch (Exception error) {
                Debug.LogWarning("[RoR2 Build Assistant] Medição não salva: " + error.Message);
            }
        }

        private static string Format(double value) {
            // The round-trip format with the invariant culture always writes '.' as the decimal
            // separator, so Load parses the same value back under any locale.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private void Load() {
            // Totals are zeroed first, so a missing, short or unparsable file leaves the key
            // starting from nothing. A parse failure throws before any assignment, so no partial
            // load occurs.
            hits = damagePercent = nearHits = bossHits = firstHits = bigHits = kills = 0;
            combatSeconds = sprintSeconds = stillSeconds = victimSamples = victimSum = healthLost = 0;
            try {
                if (string.IsNullOrEmpty(key) || !File.Exists(FilePath)) return;
                string[] parts = File.ReadAllText(FilePath).Split(' ');
                // A file with any token count other than thirteen is ignored.
                if (parts.Length != 13) return;
                double[] values = Array.ConvertAll(parts, part => double.Parse(part, CultureInfo.InvariantCulture));
                hits = values[0];
                damagePercent = values[1];
                nearHits = values[2];
                bossHits = values[3];
                firstHits = values[4];
                bigHits = values[5];
                kills = values[6];
                combatSeconds = values[7];
                sprintSeconds = values[8];
                stillSeconds = values[9];
                victimSamples = values[10];
                victimSum = values[11];
                healthLost = values[12];
            }
            catch (Exception error) {
                Debug.LogWarning("[RoR2 Build Assistant] Medição não lida: " + error.Message);
            }
        }
    }

    /// <summary>
    /// Mutable data record for one item. Definition, CatalogIndex and ExpansionDef are stored as
    /// plain objects.
    /// </summary>
    internal sealed class ItemCard {
        public string Name;
        public string Tier;
        public string Category;
        public string Unlock;
        public string Expansion;
        public object Definition;
        public int Count;
        public int PermanentCount;
        public int Score;
        public bool IsEligible;
        public string Key;
        public string NativeDescription;
        public string Token;
        public object CatalogIndex;
        public object ExpansionDef;
        public bool Hidden;
        public string Description;
        public string Acquisition;
    }
}
