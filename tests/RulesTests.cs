/*
 * Calls the pure rule functions directly, with no host. The first test covers Rules: the speed
 * floor, the tuning cycle, each tuning's range, angle and damage, resonance, roll bonus, notes and
 * hand contributions. The second covers CavalryRules: stroke time, contact time, charge speed,
 * roll damage and charge cancelling.
 */
using System.Linq;
using Xunit;

namespace Timpanist.Tests
{
    /// <summary>The rules the skills rest on: plain functions of src/Rules.cs and src/CavalryRules.cs.</summary>
    public sealed class RulesTests
    {
        static readonly Tuning[] All = { Tuning.Low, Tuning.Mid, Tuning.High };
        /// <summary>
        /// Compares element by element within 1e-5.
        /// </summary>
        static void Near(float[] expected, params float[] actual) => Assert.Equal(expected, actual, (x, y) => System.Math.Abs(x - y) < 1e-5f);

        [Fact]
        public void RulesFloorTheSpeedCycleTheTuningsAndScoreTheHands()
        {
            // Speed raises anything below .1 to .1 and leaves 2 as is.
            Near(new[] { .1f, .1f, 2f }, Rules.Speed(-1f), Rules.Speed(0f), Rules.Speed(2f));
            Assert.Equal(new[] { Tuning.Mid, Tuning.High, Tuning.Low }, All.Select(Rules.Next));
            Near(new[] { 10f, 22f, 40f, 100f, 40f, 12f, 1.8f, 2.4f, 3.2f }, All.Select(Rules.Range).Concat(All.Select(Rules.Angle)).Concat(All.Select(Rules.Damage)).ToArray());
            var resonant = from l in All from r in All where Rules.Resonant(l, r) select (l, r);
            // Only a left tuning one step above the right resonates: Mid over Low and High over
            // Mid.
            Assert.Equal(new[] { (Tuning.Mid, Tuning.Low), (Tuning.High, Tuning.Mid) }, resonant);
            // 1.2 needs 3 and a resonant pair. A resonant pair with 1 or 2, or an equal pair with
            // 3, gives 1.
            Near(new[] { 1.2f, 1f, 1f, 1f }, Rules.RollBonus(3, Tuning.Mid, Tuning.Low), Rules.RollBonus(1, Tuning.Mid, Tuning.Low), Rules.RollBonus(2, Tuning.High, Tuning.Mid), Rules.RollBonus(3, Tuning.Mid, Tuning.Mid));
            Assert.Equal("GBDBDF", string.Concat(All.Select(t => Rules.Note(false, t)).Concat(All.Select(t => Rules.Note(true, t)))));
            // With 0 neither hand gets anything, with 1 only hand 0 gets 1, with 2 only hand 1
            // gets 1, and with 3 each hand gets .5.
            Near(new[] { 0f, 0f, 1f, 0f, 0f, 1f, .5f, .5f }, Rules.Contribution(0, 0), Rules.Contribution(0, 1), Rules.Contribution(1, 0), Rules.Contribution(1, 1),
                Rules.Contribution(2, 0), Rules.Contribution(2, 1), Rules.Contribution(3, 0), Rules.Contribution(3, 1));
        }

        [Fact]
        public void CavalryRulesTimeTheStrokeAndRampTheChargeAndRoll()
        {
            // Stroke time is .62 divided by the floored speed: 2 gives .31 and 0, floored to .1,
            // gives 6.2. Speed 10 gives .16 rather than .062, so the time also has a floor.
            Near(new[] { .62f, .31f, .16f, 6.2f }, CavalryRules.StrikeDuration(1f), CavalryRules.StrikeDuration(2f), CavalryRules.StrikeDuration(10f), CavalryRules.StrikeDuration(0f));
            Near(new[] { .12f, .06f, 1.2f }, CavalryRules.ContactTime(1f), CavalryRules.ContactTime(2f), CavalryRules.ContactTime(0f));
            // Charge speed ramps from 2.5 to 3 times move speed over the first .15 s: at move
            // speed 7 that is 17.5, then 19.25 at .075 s, then 21 from .15 s on. Negative ages
            // count as 0, and a move speed of .5 still gives 3.
            Near(new[] { 19.25f, 17.5f, 17.5f, 21f, 21f, 3f }, CavalryRules.ChargeSpeed(7f, .075f), CavalryRules.ChargeSpeed(7f, 0f), CavalryRules.ChargeSpeed(7f, -1f),
                CavalryRules.ChargeSpeed(7f, .15f), CavalryRules.ChargeSpeed(7f, 5f), CavalryRules.ChargeSpeed(.5f, 1f));
            // Roll damage is .24 per unit of floored speed, so speed 0 counts as .1 and gives
            // .024.
            Near(new[] { .24f, .48f, .024f }, CavalryRules.RollDamage(1f), CavalryRules.RollDamage(2f), CavalryRules.RollDamage(0f));
            // Cancelling needs both the press and an age of at least .1 s.
            Assert.Equal(new[] { false, true, false }, new[] { CavalryRules.ChargeCancel(true, .09f), CavalryRules.ChargeCancel(true, .1f), CavalryRules.ChargeCancel(false, .5f) });
        }
    }
}
