/*
 * Poses the model's bone rig each frame as offsets from the bind pose captured in Start, after the
 * game's own animation update. A phase clock driven by horizontal speed drives the legs, neck,
 * tail and banners. The controller's state drives the chest lean and the mallet lifts. Once the
 * body is dead, or MakeCorpse has been called, the rig eases into a collapsed pose and skips all
 * other posing. Each arm is placed by AnimateHand: it resets the bones to bind, aims the wrist
 * between a point above the drum and a point by the shoulder, and lets Solve bend shoulder and
 * elbow.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Timpanist
{
    // Drives the purely visual bone rig: readable striding legs, bobbing neck, banner sway and drum-strike lifts.
    public sealed class PresentationMotion : MonoBehaviour
    {
        /// <summary>
        /// Bones keyed by transform name; when two bones share a name, the one found later replaces
        /// the earlier one.
        /// </summary>
        private readonly Dictionary<string, Transform> nodes = new();
        /// <summary>
        /// Bind local rotations from Start; Rotate composes each offset onto these, so offsets
        /// replace last frame's pose instead of stacking on it.
        /// </summary>
        private readonly Dictionary<string, Quaternion> rotation = new();
        /// <summary>
        /// Bind local positions; only RiderChest's is read, as the base for the lean shift.
        /// </summary>
        private readonly Dictionary<string, Vector3> position = new();
        private static readonly string[] legs = { "LFront", "RFront", "LRear", "RRear" };
        private TimpanistController c;
        private CharacterModel model;
        /// <summary>
        /// deathAt stays negative until the collapse starts.
        /// </summary>
        private float phase, deathAt = -1f;
        private bool corpse;
        /// <summary>
        /// Forces the death pose even while health is alive, and restarts the collapse from the
        /// current time.
        /// </summary>
        public void MakeCorpse()
        {
            corpse = true;
            deathAt = Time.time;
        }

        private void Start()
        {
            foreach (var t in GetComponentsInChildren<Transform>())
            {
                nodes[t.name] = t;
                rotation[t.name] = t.localRotation;
                position[t.name] = t.localPosition;
            }

            // Without a CharacterModel parent the controller is never found, and every
            // controller-driven value falls back to its default.
            model = GetComponentInParent<CharacterModel>();
        }

        /// <summary>
        /// Bones that are not present are skipped silently; the Euler offset applies in the bone's
        /// own bind frame.
        /// </summary>
        private void Rotate(string name, Vector3 v)
        {
            if (nodes.TryGetValue(name, out Transform t))
                t.localRotation = rotation[name] * Quaternion.Euler(v);
        }

        private static float StrikeLift(float t)
        {
            // A quick snap up and back, then a slower rise to a lower ready height that settles again.
            if (t < 0 || t > 0.62f) { return 0f; }
            // At t = 0.03 the lift is 0.03 / 0.065 ≈ 0.46; at t = 0.2 it is (0.08 / 0.18) × 0.8 ≈
            // 0.36.
            if (t < 0.065f) { return Mathf.Lerp(0f, 1f, t / 0.065f); }
            if (t < 0.12f) { return Mathf.Lerp(1f, 0f, (t - 0.065f) / 0.055f); }
            if (t < 0.30f) { return Mathf.Lerp(0f, 0.8f, (t - 0.12f) / 0.18f); }
            return Mathf.Lerp(0.8f, 0f, (t - 0.3f) / 0.32f);
        }

        private void LateUpdate()
        {
            // The lookup repeats every frame until the body exposes a controller.
            if (!c && model && model.body) { c = model.body.GetComponent<TimpanistController>(); }

            // Horizontal speed only, so jumping and falling do not speed up the stride.
            var h = c && c.Body.characterMotor ? Vector3.ProjectOnPlane(c.Body.characterMotor.velocity, Vector3.up).magnitude : 0f;
            // Moving at speed 5 advances the phase by 9 per second; the cap of 21 is reached at
            // about 11.7. At rest the phase still advances 1.7 per second, which keeps the idle
            // bob going.
            phase += Time.deltaTime * (h > 0.1f ? Mathf.Min(21f, h * 1.8f) : 1.7f);
            var dead = corpse || (c && c.Body.healthComponent && !c.Body.healthComponent.alive);
            if (dead && deathAt < 0f) { deathAt = Time.time; }
            if (dead)
            {
                // Eases from 0 to 1 over 0.85 s; 0.425 s after death gives d = 0.5, so Root is
                // rolled −34° and lowered 0.09.
                var d = Mathf.SmoothStep(0f, 1f, (Time.time - deathAt) / 0.85f);
                if (nodes.TryGetValue("Root", out Transform r)) { r.localRotation = Quaternion.Euler(0f, 0f, -68f * d); r.localPosition = new Vector3(0f, -0.18f * d, 0f); }
                foreach (var s in legs) { Rotate("Leg" + s, new Vector3(-35f * d, 0f, 0f)); Rotate("Knee" + s, new Vector3(70f * d, 0f, 0f)); }
                Rotate("RiderChest", new Vector3(40f * d, 0f, 12f * d));
                Rotate("HorseNeck", new Vector3(30f * d, 0f, 0f));
                // Returning here stops the gait, lean and IK code from overwriting the collapse.
                return;
            }
            var fall = c && c.Body.characterMotor && !c.Body.characterMotor.isGrounded;
            var chargeRear = c && c.Cavalry && c.Cavalry.state is ChargeState;
            foreach (var s in legs)
            {
                // Above speed 10 the legs use four staggered offsets; at lower speeds diagonal
                // pairs move together and half a cycle apart from the other pair.
                var offset = h > 10 ? (s == "LFront" ? 0f : s == "RFront" ? 0.6f : s == "LRear" ? 2.5f : 3.1f) : (s == "LFront" || s == "RRear" ? 0f : Mathf.PI);
                // The swing grows 4° per unit of speed and caps at 44° from speed 11; while
                // airborne every leg is held at 18°.
                var swing = fall ? 18f : Mathf.Sin(phase + offset) * Mathf.Min(44f, h * 4f);
                Rotate("Leg" + s, new Vector3(swing, 0f, 0f));
                // Knees bend only on the backswing: a swing of −20° gives a 14° knee bend.
                Rotate("Knee" + s, new Vector3(fall ? 25f : Mathf.Max(0f, -swing) * 0.7f, 0f, 0f));
            }
            Rotate("HorseNeck", new Vector3(Mathf.Sin(phase) * 1.5f + (chargeRear ? 8 : 0), 0f, 0f));
            Rotate("Tail", new Vector3(0f, Mathf.Sin(phase * 0.65f) * 8f, 0f));
            Rotate("BannerL", new Vector3(h * 1.2f + Mathf.Sin(phase) * 3f, 0f, 0f));
            Rotate("BannerR", new Vector3(h * 1.2f - Mathf.Sin(phase) * 3f, 0f, 0f));
            var mask = c ? c.VisualMask : (byte)0;
            var leanShift = mask == 1 ? -0.26f : mask == 2 ? 0.26f : 0f;
            if (nodes.TryGetValue("RiderChest", out Transform chest))
            {
                // Body-language read of the held stance: mask left shifts clearly left, mask right shifts clearly right.
                chest.localPosition = position["RiderChest"] + new Vector3(leanShift, 0f, 0f);
                // The fallback of −100 lies far in the past, so the dip below evaluates to sin(π)
                // = 0.
                var flash = c ? Mathf.Max(c.LeftFlash, c.RightFlash) : -100f;
                var charge = chargeRear
                    ? 18f
                    : Mathf.Sin(Mathf.Clamp01((Time.time - flash) / 0.62f) * Mathf.PI) * -7f;
                // The chest also yaws 45° toward the held drum.
                Rotate("RiderChest", new Vector3(charge, mask == 1 ? -45f : mask == 2 ? 45f : 0f, 0f));
            }

            // Strikes lift each mallet over its own drum; a held stance rolls both mallets over the chosen drum.
            var rollClock = c ? (Time.time - c.RollClock) * Mathf.Min(7f, 5.55f * Mathf.Sqrt(Rules.Speed(c.Body.attackSpeed))) * Mathf.PI : 0f;
            for (var i = 0; i < 2; i++)
            {
                var side = i == 0 ? "L" : "R";
                // A held stance sends both hands to the chosen drum; otherwise the left hand uses
                // drum 0 and the right hand drum 1.
                var drum = mask == 2 ? 1 : mask == 1 ? 0 : i;
                var flash = c ? (i == 0 ? c.LeftFlash : c.RightFlash) : -100f;
                var lift = mask != 0
                    ? (1f - Mathf.Cos(rollClock + (i == 1 ? Mathf.PI : 0f))) * .5f
                    : StrikeLift(c ? (Time.time - flash) * Rules.Speed(c.StrokeSpeed) : 1f);
                // During a charge both mallets are held at a fixed raised lift.
                if (chargeRear) { lift = .75f; }
                AnimateHand(side, drum, lift, mask != 0);
                // The pedal on the last-tuned side dips up to 18° in a sine hump lasting 0.25 s.
                var pedalDown = (c && c.LastTuneRight == (i == 1)) ? Mathf.Sin(Mathf.Clamp01((Time.time - c.TuneFlash) / 0.25f) * Mathf.PI) : 0f;
                Rotate("Pedal" + side, new Vector3(pedalDown * 18f, 0f, 0f));
                // Each step of the pitch value turns the gauge 30°, with value 1 centred.
                Rotate("Gauge" + side, new Vector3(0f, c ? ((byte)c.Pitch(i == 1) - 1) * 30f : (i == 0 ? -30f : 30f), 0f));
            }
        }

        private void AnimateHand(string side, int drum, float lift, bool rolling)
        {
            // If any bone of the arm or the target head is missing, the hand is left unposed.
            if (!nodes.TryGetValue("Shoulder" + side, out Transform shoulder) || !nodes.TryGetValue("Elbow" + side, out Transform elbow) ||
                !nodes.TryGetValue("Hand" + side, out Transform hand) || !nodes.TryGetValue(drum == 0 ? "HeadStrikeL" : "HeadStrikeR", out Transform target)) { return; }
            // Solve fresh from imported local bind rotations every frame so repeated strokes never accumulate offsets.
            // IK aims the hand between a ready point above the drum head and a raised staging point by the shoulder.
            shoulder.localRotation = rotation[shoulder.name]; elbow.localRotation = rotation[elbow.name]; hand.localRotation = rotation[hand.name];
            // While rolling, both hands share one drum, so each is pushed sideways: a left hand
            // sits 0.135 left of the right drum or 0.045 left of the left drum.
            var rest = target.position + transform.TransformVector(new Vector3(rolling ? (side == "L" ? (drum == 1 ? -0.135f : -0.045f) : (drum == 0 ? 0.135f : 0.045f)) : 0f, 0f, 0.035f));
            var ready = rest + transform.TransformVector(new Vector3(0f, 0.325f, -0.09f));
            var stage = shoulder.position + transform.TransformVector(new Vector3(side == "L" ? -0.1f : 0.1f, 0.35f, -0.08f));
            // Besides the smoothed blend, the wrist arcs forward by up to 0.1 at mid-lift.
            var wrist = Vector3.Lerp(ready, stage, Mathf.SmoothStep(0f, 1f, lift)) + transform.TransformVector(new Vector3(0f, 0f, 0.1f * Mathf.Sin(Mathf.PI * lift)));
            // The pole points outward and forward in chest space, so each elbow bows away from the
            // body.
            Solve(shoulder, elbow, hand, wrist, nodes["RiderChest"].TransformDirection(new Vector3(side == "L" ? -1 : 1, 0f, 2f)));
            // The mallet shaft lies roughly along the hand's local +Z; point it at the drum head at rest and upward as it lifts.
            var handLocalLongAxis = new Vector3(side == "L" ? -.04f : .04f, -.1f, .295f);
            // At lift 0 the mallet points at the rest point on the drum; at lift 1 it points up
            // and slightly back.
            var forwardTarget = Vector3.Slerp((rest - hand.position).normalized, transform.TransformDirection(new Vector3(0f, 1f, -0.1f)), lift);
            var up = Vector3.ProjectOnPlane(transform.up, forwardTarget).normalized;
            // Falls back when the aim direction is almost parallel to the model's up axis and the
            // projection collapses.
            if (up.sqrMagnitude < .01f) { up = transform.forward; }
            // Maps the hand's own shaft axis onto the aim direction, not the hand's +Z.
            hand.rotation = Quaternion.LookRotation(forwardTarget, up) * Quaternion.Inverse(Quaternion.LookRotation(handLocalLongAxis.normalized, Vector3.up));
        }

        // Two-bone solve for a humanoid limb: rotates shoulder and elbow to reach the target using the actual bone lengths.
        private static void Solve(Transform shoulder, Transform elbow, Transform hand, Vector3 target, Vector3 pole)
        {
            var a = shoulder.position; var dir = target - a; var l1 = Vector3.Distance(a, elbow.position); var l2 = Vector3.Distance(elbow.position, hand.position);
            // The clamp keeps d above zero and just short of full reach, so the square root below
            // never takes a negative value.
            var d = Mathf.Clamp(dir.magnitude, 0.02f, l1 + l2 - 0.001f); var del = dir.normalized; var bend = Vector3.ProjectOnPlane(pole, del).normalized;
            // For l1 = l2 = 0.3 and d = 0.4: x = 0.2 and h2 = √(0.09 − 0.04) ≈ 0.224, the elbow's
            // offset from the shoulder–target line.
            var x = (l1 * l1 - l2 * l2 + d * d) / (2f * d); var h2 = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - x * x));
            var joint = a + del * x + bend * h2;
            // The shoulder turns first, which carries the elbow and hand along; the elbow step
            // then reads their new positions.
            shoulder.rotation = Quaternion.FromToRotation(elbow.position - a, joint - a) * shoulder.rotation;
            // Aims the hand at the clamped reach point, which lies on the line toward the target.
            elbow.rotation = Quaternion.FromToRotation(hand.position - elbow.position, a + del * d - elbow.position) * elbow.rotation;
        }
    }
}
