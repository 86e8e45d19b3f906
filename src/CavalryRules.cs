/*
 * Holds the tuning constants and small formulas for the cavalry skills. The formulas cover strike
 * timing, charge speed, roll damage and charge cancelling. Speed-based values go through
 * Rules.Speed, so an attack speed below .1 counts as .1.
 */
using System;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace Timpanist
{
    public static class CavalryRules
    {
        public const float StrikeDamage = 4f, StrikeRange = 22f, StrikeAngle = 38f;
        public const float RollDuration = 2f, RollTick = .2f, RollRange = 14f, RollAngle = 50f;
        public const float ChargeDuration = 1f, ChargeDamage = 3.5f, AfterbeatDamage = 1.8f, AfterbeatDelay = .32f, AfterbeatRadius = 5f;
        public const float GrandDamage = 9f, GrandRange = 25f, GrandAngle = 55f;
        /// <summary>
        /// The base .62 is divided by attack speed, with a floor of .16. At speed 2 this gives .31,
        /// and at speed 5 the .124 is raised to .16.
        /// </summary>
        public static float StrikeDuration(float speed) => Math.Max(.16f, .62f / Rules.Speed(speed));
        public static float ContactTime(float speed) => .12f / Rules.Speed(speed);
        /// <summary>
        /// Walk speed is floored at 1. The multiplier rises from 2.5 at age 0 to 3 at age .15 and
        /// then stays at 3. At walk 7 and age .075 the speed is 7 × 2.75 = 19.25.
        /// </summary>
        public static float ChargeSpeed(float walk, float age) => Math.Max(1f, walk) * (2.5f + .5f * Math.Min(1f, Math.Max(0f, age) / .15f));
        public static float RollDamage(float speed) => .24f * Rules.Speed(speed);
        /// <summary>
        /// A press counts only once the charge is at least .1 seconds old.
        /// </summary>
        public static bool ChargeCancel(bool pressed, float age) => pressed && age >= .1f;
    }
}
