/*
 * Collects per-round statistics for the local client's own Martian.Player, Game.s.client, through
 * Harmony postfixes that each ignore every other player. The round-start postfixes zero a state
 * entry kept in a ConditionalWeakTable keyed by that player. The FixedUpdate, doDamage and
 * addHealth postfixes add to that entry. BuildTelemetryFields reads the entry and derives a
 * game-to-real clock ratio and a fixed-steps-per-second rate. It logs everything and returns six
 * invariant-culture strings for a request form, or null if no round start or tracked event has
 * created an entry yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Martian;
using UnityEngine;

namespace AW3Patches.Patches
{
    /// <summary>
    /// Per-round telemetry accumulation for the local client's own Martian.Player: elapsed real and game time,
    /// fixed steps, distance travelled, top speed, damage dealt and damage taken. Reset at the start of every round.
    /// </summary>
    internal static class PlayerRoundTelemetry
    {
        private class TelemetryState
        {
            /// <summary>
            /// Wall-clock start of the round, used as the divisor for both ratios.
            /// </summary>
            public DateTime RealStartUtc;
            public float GameStartTime;    // Time.time at this player's own round start
            /// <summary>
            /// Counted once per Martian.Player.FixedUpdate of the local client.
            /// </summary>
            public long FixedStepCount;
            public float DistanceThisRound;
            public float MaxSpeedThisRound;
            public float TotalDmgDealt;
            public float TotalDmgTaken;
        }

        // Keyed weakly so an entry can never outlive its own Martian.Player instance.
        private static readonly ConditionalWeakTable<Martian.Player, TelemetryState> Table =
            new ConditionalWeakTable<Martian.Player, TelemetryState>();

        private static TelemetryState GetOrCreate(Martian.Player player)
        {
            // GetValue calls CreateInitializedState only when no entry exists. The first tracked
            // event, rather than a round start, can therefore open the timing window.
            return Table.GetValue(player, CreateInitializedState);
        }

        private static TelemetryState CreateInitializedState(Martian.Player player)
        {
            // Both start times are stamped at creation, so an entry created mid-round measures
            // from that moment.
            return new TelemetryState { RealStartUtc = DateTime.UtcNow, GameStartTime = Time.time };
        }

        private static void ResetForClient()
        {
            // Without Game.s.client there is no key to reset, so nothing happens.
            if (Game.s == null || Game.s.client == null)
            {
                return;
            }
            TelemetryState state = GetOrCreate(Game.s.client);
            state.RealStartUtc = DateTime.UtcNow;
            state.GameStartTime = Time.time;
            state.FixedStepCount = 0;
            state.DistanceThisRound = 0f;
            state.MaxSpeedThisRound = 0f;
            state.TotalDmgDealt = 0f;
            state.TotalDmgTaken = 0f;
        }

        [HarmonyPatch(typeof(Game), nameof(Game.startFirstRound))]
        internal static class StartFirstRoundResetPatch
        {
            private static void Postfix()
            {
                ResetForClient();
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.beginNextRound))]
        internal static class BeginNextRoundResetPatch
        {
            private static void Postfix()
            {
                ResetForClient();
            }
        }

        [HarmonyPatch(typeof(Martian.Player), "FixedUpdate")]
        internal static class PlayerFixedUpdateStepPatch
        {
            private static void Postfix(Martian.Player __instance)
            {
                // FixedUpdate is patched for every Player, so this check limits counting to the
                // local client's own steps.
                if (Game.s == null || __instance != Game.s.client)
                {
                    return;
                }
                GetOrCreate(__instance).FixedStepCount++;
            }
        }

        [HarmonyPatch(typeof(PlayerEntity), "FixedUpdate")]
        internal static class PlayerEntityFixedUpdateMovementPatch
        {
            // An estimate: speed times the fixed time step, summed per fixed step of the local client's entity.
            private static void Postfix(PlayerEntity __instance)
            {
                // hasPlayer is tested before player is read, so entities without a player never
                // reach the comparison.
                if (Game.s == null || !__instance.hasPlayer || __instance.player != Game.s.client)
                {
                    return;
                }
                TelemetryState state = GetOrCreate(__instance.player);
                // For example, curVelMag 10 at a fixedDeltaTime of 0.02 adds 0.2 per step, or 10
                // per second of steps.
                state.DistanceThisRound += __instance.curVelMag * Time.fixedDeltaTime;
                if (__instance.curVelMag > state.MaxSpeedThisRound)
                {
                    state.MaxSpeedThisRound = __instance.curVelMag;
                }
            }
        }

        [HarmonyPatch(typeof(Martian.Player), nameof(Martian.Player.doDamage))]
        internal static class DoDamageDealtTrackingPatch
        {
            private static void Postfix(Martian.Player __instance, float __result)
            {
                if (Game.s == null || __instance != Game.s.client)
                {
                    return;
                }
                // __result is doDamage's return value, added as-is to damage dealt.
                GetOrCreate(__instance).TotalDmgDealt += __result;
            }
        }

        [HarmonyPatch(typeof(PlayerEntity), nameof(PlayerEntity.addHealth))]
        internal static class AddHealthDmgTakenTrackingPatch
        {
            // Negative addHealth() amounts on the local client's entity count as damage taken.
            private static void Postfix(PlayerEntity __instance, float amount)
            {
                // Zero and positive amounts (healing) are rejected before the entity checks.
                if (Game.s == null || amount >= 0f)
                {
                    return;
                }
                if (!__instance.hasPlayer || __instance.player != Game.s.client)
                {
                    return;
                }
                // Negating turns a call such as addHealth(-25) into 25 damage taken.
                GetOrCreate(__instance.player).TotalDmgTaken += -amount;
            }
        }

        /// <summary>
        /// Invariant-culture key/value fields for the current round - null when there is no valid telemetry
        /// state yet, in which case the caller adds no telemetry fields.
        /// </summary>
        internal static KeyValuePair<string, string>[] BuildTelemetryFields()
        {
            // Uses TryGetValue rather than GetOrCreate, so asking for fields never creates state.
            if (Game.s == null || Game.s.client == null || !Table.TryGetValue(Game.s.client, out TelemetryState state))
            {
                return null;
            }
            double realElapsed = (DateTime.UtcNow - state.RealStartUtc).TotalSeconds;
            // Guards the divisions below. realElapsed can be zero, or negative if the system clock
            // steps back.
            if (realElapsed <= 0)
            {
                return null;   // degenerate, not meaningfully computable - treat the same as "no data yet"
            }
            double gameElapsed = Time.time - state.GameStartTime;
            // For example, 58s of game time over 60s of real time gives clkRatio 0.967, and 3000
            // fixed steps in 60s give pRatioFixed 50.0.
            double clkRatio = gameElapsed / realElapsed;
            double pRatioFixed = state.FixedStepCount / realElapsed;

            CrashSafeLog.Write(string.Format(
                "PlayerRoundTelemetry: realElapsed={0:F2}s gameElapsed={1:F2}s fixedSteps={2} clkRatio={3:F3} pRatioFixed={4:F1} distance={5:F1} maxSpeed={6:F1} dmgDealt={7:F1} dmgTaken={8:F1}",
                realElapsed, gameElapsed, state.FixedStepCount, clkRatio, pRatioFixed,
                state.DistanceThisRound, state.MaxSpeedThisRound, state.TotalDmgDealt, state.TotalDmgTaken));
            // These key names are the form field names that get posted. InvariantCulture keeps '.'
            // as the decimal separator in every locale.
            return new[]
            {
                new KeyValuePair<string, string>("clkRatio", clkRatio.ToString("F3", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("pRatioFixed", pRatioFixed.ToString("F1", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("mDist", state.DistanceThisRound.ToString("F1", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("mMaxSpd", state.MaxSpeedThisRound.ToString("F1", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("mDmgDealt", state.TotalDmgDealt.ToString("F1", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("mDmgTaken", state.TotalDmgTaken.ToString("F1", CultureInfo.InvariantCulture))
            };
        }
    }
}
