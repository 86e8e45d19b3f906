/*
 * Declares enums shared by the skill code: drum pitch, input action kinds, and impact kinds with
 * explicit numeric values.
 */
using RoR2;
using UnityEngine;

namespace Timpanist
{
    public enum Tuning : byte { Low, Mid, High }
    public enum ActionKind : byte { None, Left, Right, Roll, Stop, TuneLeft, TuneRight }
    public enum ImpactKind : uint { ChargeContact = 0, Afterbeat = 1, HeavyContact = 2, Grand = 3, Lance = 4 }
}
