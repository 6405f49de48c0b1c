/*
 * Adds bonus drops after an enemy's own drop logic runs, as a Harmony postfix on Enemy.DropItem.
 * Postfix handles each dead enemy once, then Roll makes one attempt per gate from
 * Formula.LootGates. An attempt passes only if a random draw is below its gate. It then adds ring
 * luck to a 1 to 100 roll, maps the total to a tier against the enemy's thresholds, reads that
 * tier's prefab array by reflection and spawns one prefab.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Renrozo.AttributeMatrix {
    [HarmonyPatch(typeof(Enemy), nameof(Enemy.DropItem))]
    public static class Loot {
        /// <summary>
        /// Thresholds give the tier, for example t = {40, 70, 90}: roll 30 gives -1 (no drop), 75
        /// gives 1, and 95 gives 2.
        /// </summary>
        public static int Tier(int roll, int[] t) {
            if (roll < t[2]) { if (roll < t[1]) { if (roll < t[0]) return -1; return 0; } return 1; } return 2;
        }
        /// <summary>
        /// Rings 32 and 33 add 10 and 25, for 35 together; wearing the same ring twice does not add
        /// more.
        /// </summary>
        public static int Luck(Progress p) {
            bool minorLuckRing = (p.ring1 == 32) || (p.ring2 == 32) || (p.ring3 == 32) || (p.ring4 == 32);
            bool majorLuckRing = (p.ring1 == 33) || (p.ring2 == 33) || (p.ring3 == 33) || (p.ring4 == 33);
            return (minorLuckRing ? 10 : 0) + (majorLuckRing ? 25 : 0);
        }
        public static int Roll(Enemy enemy, Progress p, Func<double> random,
                               Func<int,int,int> tableRandom, Action<GameObject,Vector3> spawn) {
            // Tier reads t[2], so fewer than three thresholds means no drop.
            if (!enemy || !p || enemy.dropReqTiers == null || enemy.dropReqTiers.Length < 3) return 0;
            int spawned = 0;
            foreach (double gate in Formula.LootGates(Plugin.C("bonus_loot"))) {
                if (random() >= gate) continue;
                // Random.Range with integer bounds excludes the maximum, so the base roll is 1 to
                // 100.
                int tier = Tier(tableRandom(1, 101) + Luck(p), enemy.dropReqTiers);
                if (tier < 0) continue;
                var drops = Tables[tier].GetValue(enemy) as GameObject[];
                if (drops == null || drops.Length == 0) continue;
                GameObject prefab = drops[tableRandom(0, drops.Length)];
                if (!prefab) continue;
                // Items appear at the death particle point if it is set, otherwise at the enemy.
                spawn(prefab, enemy.deathParticleSpwanPoint
                    ? enemy.deathParticleSpwanPoint.transform.position : enemy.transform.position);
                spawned++;
            }
            return spawned;
        }
        /// <summary>
        /// Tier 0, 1 and 2 index dropTier1, dropTier2 and dropTier3.
        /// </summary>
        private static readonly FieldInfo[] Tables = {
            AccessTools.Field(typeof(Enemy), "dropTier1"),
            AccessTools.Field(typeof(Enemy), "dropTier2"),
            AccessTools.Field(typeof(Enemy), "dropTier3"),
        };
        private sealed class Marker { public bool Processed; }
        /// <summary>
        /// Held weakly, so entries do not keep destroyed enemies alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Enemy, Marker> Seen = new ConditionalWeakTable<Enemy, Marker>();
        private static void Postfix(Enemy __instance) {
            if (!Plugin.Ready || !__instance.isDead || !__instance.progress) return;
            Marker m = Seen.GetValue(__instance, _ => new Marker());
            // Any later DropItem call on the same enemy adds no further bonus loot.
            if (m.Processed) return;
            m.Processed = true;
            Roll(__instance, __instance.progress,
                () => UnityEngine.Random.value,
                UnityEngine.Random.Range,
                (prefab, where) => UnityEngine.Object.Instantiate(prefab, where, Quaternion.identity));
        }
    }
}
