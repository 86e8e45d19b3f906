/*
 * Provides pure helpers for the three Tuning values. They map each tuning to range, angle, damage
 * and note name, clamp attack speed, and decide resonance between the left and right tunings. They
 * also say how a two-bit side mask splits a hit's contribution.
 */
using System;
namespace Timpanist {
    public static class Rules {
        public static float Speed(float speed) => Math.Max(.1f,speed);
        public static float StrokeTime(float speed) => Math.Max(.1f,.42f/Speed(speed));
        /// <summary>
        /// Cycles by underlying number modulo 3, so the third value wraps back to zero.
        /// </summary>
        public static Tuning Next(Tuning value) => (Tuning)(((byte)value+1)%3);
        /// <summary>
        /// Any value other than Mid or Low falls to the last branch, here and in the next two
        /// helpers.
        /// </summary>
        public static float Range(Tuning value)=>value==Tuning.Mid?22:value==Tuning.Low?10:40;
        public static float Angle(Tuning value)=>value==Tuning.Mid?40:value==Tuning.Low?100:12;
        public static float Damage(Tuning value)=>value==Tuning.Mid?2.4f:value==Tuning.Low?1.8f:3.2f;
        public static bool Resonant(Tuning left,Tuning right)=>(left==Tuning.Mid&&right==Tuning.Low)||(left==Tuning.High&&right==Tuning.Mid);
        /// <summary>
        /// A mask of 3 means both sides are sounding. The bonus also needs the pair to be resonant,
        /// so a single side never gets it.
        /// </summary>
        public static float RollBonus(byte mask,Tuning left,Tuning right)=>mask==3&&Resonant(left,right)?1.2f:1f;
        public static string Note(bool right,Tuning pitch) => right?(pitch==Tuning.Mid?"D":pitch==Tuning.Low?"B":"F"):(pitch==Tuning.Mid?"B":pitch==Tuning.Low?"G":"D");
        /// <summary>
        /// Side 0 reads bit 1 and side 1 reads bit 2. For mask 3, side 1 gives .5. For mask 2, side
        /// 0 gives 0.
        /// </summary>
        public static float Contribution(byte mask,int side){ return (mask&(1<<side))==0?0f:mask==3?.5f:1f; }
    }
}
