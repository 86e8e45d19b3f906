using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace Timpanist.Tests
{
    /// <summary>The four skills, the stat hook and input gating, on the spawned survivor against Commando-template targets.</summary>
    public sealed class CombatTests : Host
    {
        /// <summary>
        /// Loads plugins and content and starts a run before spawning, so each test gets its
        /// survivor at the origin inside a live run.
        /// </summary>
        static CharacterBody Ready() { Load(); return SpawnSurvivor(); }
        /// <summary>A target <paramref name="d"/> units from the origin, <paramref name="deg"/> degrees off the +z aim.</summary>
        static CharacterBody Target(float deg, float d) => SpawnTarget(d * Mathf.Sin(deg * Mathf.Deg2Rad), d * Mathf.Cos(deg * Mathf.Deg2Rad));
        /// <summary>
        /// First throws when the body has no machine of that name, so a renamed machine fails at
        /// lookup rather than at the state check.
        /// </summary>
        static EntityStateMachine M(CharacterBody b, string name) => b.GetComponents<EntityStateMachine>().First(m => m.customName == name);
        /// <summary>
        /// Damage taken so far, zero for an untouched target.
        /// </summary>
        static float Lost(CharacterBody b) => b.healthComponent.fullHealth - b.healthComponent.health;
        static void Hold(CharacterBody b, SkillSlot slot, bool down = true) => StandIn.Hold(b, slot, down);
        /// <summary>
        /// 1000 damage is far above the survivor's 130 maximum health checked in ContentTests, so
        /// one hit kills it.
        /// </summary>
        static void Kill(CharacterBody b) => b.healthComponent.TakeDamage(new DamageInfo { damage = 1000f });

        /// <summary>
        /// The hit and miss sets bracket the cone: it reaches past 21 but not 23 units and spreads
        /// past 36 but not 39 degrees to a side, and a target 5 units behind is never struck. For
        /// example, Target(36, 10) stands at about (5.88, 0, 8.09).
        /// </summary>
        [Fact]
        public void HeldHammerstrokeStrikesTheConeOncePerStrokeWithAlternatingHands()
        {
            var s = Ready(); var c = s.GetComponent<TimpanistController>();
            var hit = new[] { Target(0, 10), Target(36, 10), Target(0, 21) };
            var miss = new[] { Target(39, 10), Target(0, 23), Target(180, 5) };
            Hold(s, SkillSlot.Primary);
            StandIn.Step(.6f);
            // 48 by .6 s is one stroke per target and 96 by .8 s is two; RulesTests gives a .62 s
            // stroke and a .12 s contact time at speed 1, which fits contacts near .12 and .74 s.
            Assert.All(hit, t => Assert.Equal(48f, Lost(t), 3));
            Assert.All(miss, t => Assert.Equal(0f, Lost(t)));
            // Only the left hand has struck so far: its flash is positive while the right's is
            // still negative.
            Assert.True(c.LeftFlash > 0f && c.RightFlash < 0f);
            StandIn.Step(.2f);
            Assert.All(hit, t => Assert.Equal(96f, Lost(t), 3));
            // The hands' flashes lie one stroke apart, with .05 s of slack above
            // StrikeDuration(1), which is .62 s.
            Assert.InRange(c.RightFlash - c.LeftFlash, CavalryRules.StrikeDuration(1f), CavalryRules.StrikeDuration(1f) + .05f);
        }

        /// <summary>
        /// Targets 55 degrees off or 15 units out stay untouched while the one 8 units ahead is
        /// struck, which bounds the roll's cone.
        /// </summary>
        [Fact]
        public void PressureRollTicksAndSlowsTheConeWhileHeldAndCoolsDownFromItsEnd()
        {
            var s = Ready(); var weapon = M(s, "Weapon"); var a = Target(0, 8); var miss = new[] { Target(55, 8), Target(0, 15) };
            Hold(s, SkillSlot.Secondary);
            StandIn.Step(.3f);
            Assert.IsType<RollState>(weapon.state);
            // Each tick deals 2.88, the survivor's 12 damage times RollDamage(1), which is .24;
            // two ticks have landed by .3 s.
            Assert.Equal(2 * 2.88f, Lost(a), 3);
            // 4.9 is .7 of the 7 the target moves at once the roll ends.
            Assert.Equal(4.9f, a.moveSpeed, 3);
            StandIn.Step(2f);
            // The roll ends by itself while the key is still held, after ten ticks in all.
            Assert.IsNotType<RollState>(weapon.state);
            Assert.Equal(10 * 2.88f, Lost(a), 3);
            Assert.Equal(7f, a.moveSpeed);
            Assert.All(miss, t => Assert.Equal(0f, Lost(t)));
            Hold(s, SkillSlot.Secondary, false);
            // After release the stock stays empty for 5.5 s and is back within another .5 s, so
            // the cooldown is longer than 5.5 s and ends within 6.1 s.
            StandIn.Step(5.5f);
            Assert.Equal(0, s.skillLocator.secondary.stock);
            StandIn.Step(.5f);
            Hold(s, SkillSlot.Secondary);
            StandIn.Step(.1f);
            Assert.IsType<RollState>(weapon.state);
            Hold(s, SkillSlot.Secondary, false);
            // Releasing the key ends the roll within two ticks.
            StandIn.Step(.04f);
            Assert.IsNotType<RollState>(weapon.state);
        }

        /// <summary>
        /// Targets at x = 0, 3 and 7 on the z = 10 line check the charge's single hit and the reach
        /// of the afterbeat that follows it.
        /// </summary>
        [Fact]
        public void ThunderousChargeHitsOnceQueuesAnAfterbeatAndEndsByTimeWallOrStroke()
        {
            var s = Ready(); var cavalry = M(s, "Cavalry"); var weapon = M(s, "Weapon");
            var a = SpawnTarget(0, 10); var near = SpawnTarget(3, 10); var far = SpawnTarget(7, 10);
            var p = Vector3.zero;
            // Releases utility, waits 7 s so the next press can start a charge, records the start
            // position p, sets the steering input and presses utility for one tick.
            void Charge(Vector3 move) { Hold(s, SkillSlot.Utility, false); StandIn.Step(7f); p = s.transform.position; s.inputBank.moveVector = move; Hold(s, SkillSlot.Utility); StandIn.Tick(); }
            Hold(s, SkillSlot.Utility);
            StandIn.Tick();
            Assert.IsType<ChargeState>(cavalry.state);
            // Armor is 50 only while the charge runs and drops back to 0 when it ends.
            Assert.Equal(50f, s.armor);
            while (Lost(a) == 0f) StandIn.Tick();
            // The charge hits once for 42, and the target takes nothing more until the afterbeat.
            Assert.Equal(42f, Lost(a), 3);
            StandIn.Step(.3f);
            Assert.Equal(0f, Lost(near));
            // The afterbeat lands .3 to .34 s after the hit and adds 21.6 to the targets 0 and 3
            // units off, but not to the one 7 units off.
            StandIn.Step(.04f);
            Assert.Equal(42f + 21.6f, Lost(a), 3);
            Assert.Equal(21.6f, Lost(near), 3);
            Assert.Equal(0f, Lost(far));
            float z = s.transform.position.z;
            StandIn.Tick();
            // One tick moves the body ChargeSpeed at age 1 times the fixed step. Age 1 is past the
            // .15 s ramp, so this is full speed, for example 21 per second at move speed 7.
            Assert.Equal(CavalryRules.ChargeSpeed(s.moveSpeed, 1f) * Time.fixedDeltaTime, s.transform.position.z - z, 3);
            // Stepping to age .9 and then .14 more puts the charge's end between .9 and 1.04 s.
            StandIn.Step(.9f - ((ChargeState)cavalry.state).Age);
            Assert.IsType<ChargeState>(cavalry.state);
            StandIn.Step(.14f);
            Assert.IsType<Idle>(cavalry.state);
            Assert.Equal(0f, s.armor);
            // With no move input the charge runs straight along +z, leaving x at 0.
            Assert.Equal(0f, s.transform.position.x, 3);

            // A sideways input carries the body over 2 units in x within .1 s with z unchanged;
            // switching to forward then carries it over 5 units along z.
            Charge(Vector3.right);
            StandIn.Step(.1f);
            Assert.True(s.transform.position.x - p.x > 2f && System.Math.Abs(s.transform.position.z - p.z) < .01f);
            s.inputBank.moveVector = Vector3.forward;
            StandIn.Step(.8f);
            Assert.True(s.transform.position.z - p.z > 5f);

            Charge(Vector3.zero);
            // Holding primary from the charge's start does not end it within .1 s. Releasing and
            // pressing again does end it, and the weapon machine starts a stroke.
            Hold(s, SkillSlot.Primary);
            StandIn.Step(.1f);
            Assert.IsType<ChargeState>(cavalry.state);
            Hold(s, SkillSlot.Primary, false);
            StandIn.Tick();
            Hold(s, SkillSlot.Primary);
            StandIn.Tick();
            Assert.IsType<Idle>(cavalry.state);
            Assert.IsType<StrokeState>(weapon.state);
            Hold(s, SkillSlot.Primary, false);

            // A wall 6 units ahead, 20 wide and 1 deep, stops the charge within .5 s, leaving the
            // body .5 to 1.5 units short of the wall's centre, and the armor returns to 0.
            var wall = StandIn.Wall(s.transform.position + new Vector3(0f, 1f, 6f), new Vector3(20f, 4f, 1f)).transform.position.z;
            Charge(Vector3.zero);
            StandIn.Step(.5f);
            Assert.IsType<Idle>(cavalry.state);
            Assert.Equal(0f, s.armor);
            Assert.InRange(wall - s.transform.position.z, .5f, 1.5f);
        }

        /// <summary>
        /// Hits at 53 degrees and at 24 units, with misses at 57 degrees and at 26 units, bound the
        /// accent's cone.
        /// </summary>
        [Fact]
        public void GrandAccentInterruptsAStrokeAndStunsTheWideCone()
        {
            var s = Ready();
            var hit = new[] { Target(0, 10), Target(53, 10), Target(0, 24) };
            var miss = new[] { Target(57, 10), Target(0, 26) };
            Hold(s, SkillSlot.Primary);
            StandIn.Tick();
            Assert.IsType<StrokeState>(M(s, "Weapon").state);
            // Special is pressed mid-stroke, and within .2 s the weapon machine has switched to
            // the accent.
            Hold(s, SkillSlot.Special);
            StandIn.Step(.2f);
            Assert.IsType<GrandAccentState>(M(s, "Weapon").state);
            // Each target in the cone takes 108, and its Body machine is in StunState.
            Assert.All(hit, t => { Assert.Equal(108f, Lost(t), 3); Assert.IsType<StunState>(M(t, "Body").state); });
            Assert.All(miss, t => { Assert.Equal(0f, Lost(t)); Assert.IsNotType<StunState>(M(t, "Body").state); });
        }

        /// <summary>
        /// a carries poise and every Low and Mid buff, b the resonant and half ones, and c only the
        /// half ones, so comparing the three shows which buffs count.
        /// </summary>
        [Fact]
        public void TheStatHookAddsPoiseAndTheStrongestLowAndMidBuffAndArmourCutsDamage()
        {
            var s = Ready(); var a = Target(0, 10); var b = Target(20, 10); var c = Target(-20, 10);
            foreach (var buff in new[] { Content.Poise, Content.LowFull, Content.LowResonant, Content.LowHalf, Content.MidFull, Content.MidResonant, Content.MidHalf }) a.AddBuff(buff);
            foreach (var buff in new[] { Content.LowResonant, Content.LowHalf, Content.MidResonant, Content.MidHalf }) b.AddBuff(buff);
            c.AddBuff(Content.LowHalf); c.AddBuff(Content.MidHalf);
            Assert.Equal(new[] { 90f, 24f, 20f }, new[] { a.armor, b.armor, c.armor });
            // Against the unslowed speed of 7, these values are .7, .82 and .85 of it.
            Assert.Equal(4.9f, a.moveSpeed, 3); Assert.Equal(5.74f, b.moveSpeed, 3); Assert.Equal(5.95f, c.moveSpeed, 3);
            Hold(s, SkillSlot.Primary);
            StandIn.Step(.2f);
            // One 48-damage stroke cut by armor as 48 × 100 / (100 + armor): 90 armor gives 4800 /
            // 190, 24 gives 4800 / 124, and 20 gives 4800 / 120, which is 40.
            Assert.Equal(4800f / 190f, Lost(a), 3);
            Assert.Equal(4800f / 124f, Lost(b), 3);
            Assert.Equal(40f, Lost(c), 3);
        }

        /// <summary>
        /// UI focus keeps every skill from starting, while losing window focus or dying ends a
        /// running roll or charge.
        /// </summary>
        [Fact]
        public void FocusUiFocusAndDeathGateTheSkills()
        {
            var s = Ready(); var weapon = M(s, "Weapon"); var cavalry = M(s, "Cavalry");
            var slots = new[] { SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special };
            StandIn.SetUIFocus(true);
            foreach (var slot in slots) Hold(s, slot);
            // With UI focus on, all four held keys start nothing in either machine.
            StandIn.Step(.2f);
            Assert.IsType<Idle>(weapon.state); Assert.IsType<Idle>(cavalry.state);
            foreach (var slot in slots) Hold(s, slot, false);
            StandIn.SetUIFocus(false);
            StandIn.Tick();

            Hold(s, SkillSlot.Secondary); StandIn.Tick();
            Assert.IsType<RollState>(weapon.state);
            StandIn.SetFocus(false); StandIn.Tick();
            Assert.IsType<Idle>(weapon.state);
            StandIn.SetFocus(true); Hold(s, SkillSlot.Utility); StandIn.Tick();
            Assert.IsType<ChargeState>(cavalry.state);
            StandIn.SetFocus(false); StandIn.Tick();
            Assert.IsType<Idle>(cavalry.state);
            StandIn.SetFocus(true);

            var roller = SpawnSurvivor(-50f, 0f);
            Hold(roller, SkillSlot.Secondary); StandIn.Tick();
            Assert.IsType<RollState>(M(roller, "Weapon").state);
            Kill(roller); StandIn.Tick();
            Assert.IsType<Idle>(M(roller, "Weapon").state);

            var charger = SpawnSurvivor(50f, 0f); var target = SpawnTarget(50f, 8f);
            Hold(charger, SkillSlot.Utility); StandIn.Tick();
            while (Lost(target) == 0f) StandIn.Tick();
            // The charger dies right after its hit. Half a second later the target still shows
            // only the 42, so death also drops the afterbeat that lands about .34 s after the hit.
            Kill(charger); StandIn.Tick();
            Assert.IsType<Idle>(M(charger, "Cavalry").state);
            StandIn.Step(.5f);
            Assert.Equal(42f, Lost(target), 3);
        }
    }
}
