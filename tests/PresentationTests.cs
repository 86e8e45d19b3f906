/*
 * Covers how the survivor is presented. The first test checks impact effects, pressure ribbons and
 * graybox motion with rendering on, and their absence in batch mode. The second checks the skinned
 * LOD model and physics corpse built from three TIMP0001 detail files. Timp writes those files
 * with controlled faults, and the third test expects each fault to make Presentation.TryBuild
 * fail, leave its root empty and log one fallback line naming the error. Run advances the host
 * tick by tick and records every live impact effect and ribbon in the test's fields, which Count
 * and Life then summarise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RoR2;
using UnityEngine;
using Xunit;

namespace Timpanist.Tests
{
    /// <summary>Writes the three TIMP0001 detail files beside Timpanist.dll, and deletes them.</summary>
    static class Timp
    {
        /// <summary>
        /// Ten bone names; the parents table below gives each one's parent by index.
        /// </summary>
        internal const string Bones = "HorsePelvis HorseChest Saddle Spine RiderChest ShoulderL ElbowL HandL HeadStrikeL HeadStrikeR";
        /// <summary>
        /// Bone 0 is the root (-1); bones 1, 2, 8 and 9 hang from it, and bones 3 to 7 form a chain
        /// under bone 2, so every parent comes before its child.
        /// </summary>
        static readonly int[] parents = { -1, 0, 0, 2, 3, 4, 5, 6, 0, 0 };
        static string Path(int lod) => Presentation.AssetPath("character-lod" + lod + ".timp");
        /// <summary>The given files for levels 0, 1 and 2, the first for those not given; null leaves a level's file out.</summary>
        internal static void Write(params byte[][] lods)
        {
            // Missing trailing entries repeat the first array, and a null entry deletes that
            // level's file.
            for (int i = 0; i < 3; i++) { var bytes = lods.Length > i ? lods[i] : lods[0]; if (bytes == null) File.Delete(Path(i)); else File.WriteAllBytes(Path(i), bytes); }
        }
        internal static void Delete() { for (int i = 0; i < 3; i++) File.Delete(Path(i)); }
        /// <summary>The bones, each at 0.3 above its parent, and two parts (material 0 on bone 0, the given one on bone 4).</summary>
        internal static byte[] Bytes(string bones = Bones, int[] parent = null, string magic = "TIMP0001", int parts = 2, int material = 1, int indices = 3, int index = 2, int tail = 0)
        {
            // Layout: ASCII magic, bone count, then each bone's name, parent and ten floats, then
            // part count and each part's fields and indices, then tail zero bytes.
            var s = new MemoryStream(); var w = new BinaryWriter(s);
            // The length prefix is the string's char count, which equals its UTF-8 byte count for
            // the ASCII names used here.
            void Name(string n) { w.Write(n.Length); w.Write(Encoding.UTF8.GetBytes(n)); }
            w.Write(Encoding.ASCII.GetBytes(magic));
            var names = bones.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            w.Write(names.Length);
            for (int b = 0; b < names.Length; b++)
            {
                // A given parent array replaces the default table; new int[10] makes bone 0 its
                // own parent, which the reader rejects as Skeleton order.
                Name(names[b]); w.Write((parent ?? parents)[b]);
                foreach (var f in new[] { 0f, .3f, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f }) w.Write(f);
            }
            w.Write(parts);
            for (int p = 0; p < parts; p++)
            {
                // Part 0 is always written with material 0, so material: 8 changes only part 1 and
                // draws the Mesh budget error.
                Name("Part" + p); w.Write(p * 4); w.Write(p == 0 ? 0 : material); w.Write(3);
                // Eighteen floats, all zero except slots 3, 7 and 14.
                for (int v = 0; v < 18; v++) w.Write(v == 3 || v == 7 || v == 14 ? 1f : 0f);
                // Indices run 0, 1 and then index; index: 3 draws the Mesh index error and
                // indices: 2 the Triangle budget error.
                w.Write(indices); for (int i = 0; i < indices; i++) w.Write(i == 2 ? index : i);
            }
            // Extra zero bytes after the last part; a single one draws the Trailing mesh data
            // error.
            w.Write(new byte[tail]);
            return s.ToArray();
        }
    }

    /// <summary>
    /// Re-implementing IDisposable routes xUnit's disposal here, so the detail files are deleted
    /// before Host's Dispose resets the host.
    /// </summary>
    public sealed class PresentationTests : Host, IDisposable
    {
        void IDisposable.Dispose() { Timp.Delete(); Dispose(); }

        /// <summary>Steps time, noting each impact effect's kind and the span it is seen alive, and counting ribbons.</summary>
        readonly Dictionary<ImpactEffect, (ImpactKind kind, float first, float last)> effects = new Dictionary<ImpactEffect, (ImpactKind, float, float)>();
        /// <summary>
        /// Every ribbon seen at any tick, active or not.
        /// </summary>
        readonly HashSet<PressureVisual> ribbons = new HashSet<PressureVisual>();
        void Run(float seconds)
        {
            // Ticks of .02 s, rounded: Run(.14f) takes 7 ticks and Run(1.2f) takes 60.
            for (int i = (int)Math.Round(seconds / .02f); i > 0; i--)
            {
                StandIn.Tick();
                // Only active effects are recorded. An effect keeps the time it was first seen and
                // updates its last-seen time each tick, and its kind comes from the effect data's
                // genericUInt.
                foreach (var e in StandIn.Objects.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<ImpactEffect>()).Where(e => e))
                    effects[e] = ((ImpactKind)e.GetComponent<EffectComponent>().effectData.genericUInt, effects.TryGetValue(e, out var seen) ? seen.first : Time.time, Time.time);
                ribbons.UnionWith(StandIn.Objects.Select(g => g.GetComponent<PressureVisual>()).Where(r => r));
            }
        }
        /// <summary>
        /// Size of the rotation quaternion's x part, zero when a transform has no turn about x.
        /// </summary>
        static float Swing(Transform t) => Math.Abs(t.localRotation.x);
        int Count(ImpactKind kind) => effects.Values.Count(e => e.kind == kind);
        /// <summary>
        /// Longest span any effect of that kind was seen alive; Max throws if no effect of that
        /// kind was recorded.
        /// </summary>
        float Life(ImpactKind kind) => effects.Values.Where(e => e.kind == kind).Max(e => e.last - e.first);

        [Fact]
        public void StrokeChargeAndAccentEffectsAndGrayboxMotionRunOutsideBatchMode()
        {
            Load();
            var body = SpawnSurvivor();
            // Thirteen targets on the z = 12 line, from x = -6 to 6.
            var targets = Enumerable.Range(0, 13).Select(i => SpawnTarget(i - 6, 12)).ToArray();
            var hands = new[] { "HandL", "HandR" }.Select(n => body.modelLocator.modelTransform.GetComponentsInChildren<Transform>().First(t => t.name == n)).ToArray();
            StandIn.Hold(body, SkillSlot.Primary, true);
            Run(.14f);
            StandIn.Hold(body, SkillSlot.Primary, false);
            Assert.All(targets, t => Assert.True(t.healthComponent.health < t.healthComponent.fullHealth));
            var heavy = effects.Keys.ToArray();
            // All thirteen targets take damage, but exactly twelve heavy effects appear, each
            // within .1 of some target's core.
            Assert.Equal(12, heavy.Length);
            Assert.All(heavy, e => Assert.Contains(targets, t => Vector3.Distance(t.corePosition, e.transform.position) < .1f));
            var bands = heavy[0].GetComponentsInChildren<LineRenderer>();
            Assert.Equal(3, bands.Length);
            // Each effect has three bands of 49 points, with point 24 standing apart from point 0.
            Assert.All(bands, l => Assert.True(l.positionCount == 49 && Vector3.Distance(l.GetPosition(0), l.GetPosition(24)) > .1f));
            var mesh = ribbons.Single().GetComponent<MeshFilter>().sharedMesh;
            // The one ribbon seen has 390 vertices and 2304 triangle indices, which is 768
            // triangles.
            Assert.Equal((390, 2304), (mesh.vertices.Length, mesh.triangles.Length));
            // Without detail files no SonicBurst is made; the detail-file test finds one at a drum
            // bone.
            Assert.DoesNotContain(StandIn.Objects, g => g.GetComponent<SonicBurst>());
            Run(.1f);
            // After the first stroke the left hand has swung while the right is still at rest.
            Assert.True(Swing(hands[0]) > .1f && Swing(hands[1]) < 1e-3f);
            var leg = body.modelLocator.modelTransform.GetComponentsInChildren<Transform>().First(t => t.name.StartsWith("HorseLeg"));
            // A horse leg stays still while the body stands and swings once it moves.
            Assert.Equal(0f, Swing(leg));
            body.inputBank.moveVector = Vector3.forward;
            Run(.2f);
            Assert.True(Swing(leg) > .01f);
            body.inputBank.moveVector = Vector3.zero;
            StandIn.Hold(body, SkillSlot.Utility, true);
            Run(1.2f);
            StandIn.Hold(body, SkillSlot.Utility, false);
            StandIn.Hold(body, SkillSlot.Special, true);
            Run(1f);
            // The 1.2 s charge yields 9 to 11 lance effects and at least one afterbeat effect.
            Assert.InRange(Count(ImpactKind.Lance), 9, 11);
            Assert.True(Count(ImpactKind.Afterbeat) > 0);
            // Each kind's longest seen span must sit within .016 of .03 below its listed life, for
            // example about .29 for HeavyContact's .32.
            foreach (var (kind, life) in new[] { (ImpactKind.HeavyContact, .32f), (ImpactKind.Lance, .18f), (ImpactKind.Grand, .5f) })
                Assert.Equal(life - .03f, Life(kind), .016f);

            // In batch mode a new survivor at x = 100 still deals damage with stroke and charge,
            // but no effect or ribbon is recorded.
            StandIn.SetBatchMode(true);
            effects.Clear(); ribbons.Clear();
            body = SpawnSurvivor(100f);
            var target = SpawnTarget(100f, 8f);
            StandIn.Hold(body, SkillSlot.Primary, true);
            Run(.2f);
            StandIn.Hold(body, SkillSlot.Primary, false);
            StandIn.Hold(body, SkillSlot.Utility, true);
            Run(1f);
            Assert.True(target.healthComponent.health < target.healthComponent.fullHealth);
            Assert.Empty(effects);
            Assert.Empty(ribbons);
        }

        [Fact]
        public void DetailFilesGiveASkinnedLodModelThatLeavesAPhysicsCorpse()
        {
            // The same file serves all three levels.
            Timp.Write(Timp.Bytes());
            Load();
            var body = SpawnSurvivor();
            var model = body.modelLocator.modelTransform;
            var lods = model.GetComponentInChildren<LODGroup>().GetLODs();
            Assert.Equal(3, lods.Length);
            Assert.All(lods, l => Assert.All(l.renderers, r => Assert.IsType<SkinnedMeshRenderer>(r)));
            Assert.Equal(24, model.GetComponentsInChildren<Renderer>().Length);
            var live = model.GetComponentInChildren<PresentationMotion>();
            // Motion, audio and drum-surface visuals share one object, and that object is switched
            // off on death.
            Assert.True(live.GetComponent<PresentationAudio>() && live.GetComponent<DrumSurfaceVisual>());
            Assert.Null(model.GetComponentInChildren<GrayboxMotion>());
            StandIn.Hold(body, SkillSlot.Primary, true);
            StandIn.Step(.14f);
            var drum = model.GetComponentsInChildren<Transform>().First(t => t.name == "HeadStrikeL");
            // The first stroke's sonic burst spawns exactly at the HeadStrikeL bone.
            Assert.Equal(drum.position, StandIn.Objects.Single(g => g.GetComponent<SonicBurst>()).transform.position);

            body.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });
            // A lethal hit switches the live model off and leaves one corpse object.
            Assert.False(live.gameObject.activeSelf);
            var corpse = StandIn.Objects.Single(g => g.name == "TimpanistPhysicsCorpse");
            var parts = corpse.GetComponentsInChildren<Rigidbody>().ToDictionary(r => r.name);
            // Only six of the ten bones get rigidbodies, each with a box collider on the ragdoll
            // layer and not kinematic.
            Assert.Equal(new[] { "HorsePelvis", "HorseChest", "Saddle", "RiderChest", "ShoulderL", "ElbowL" }, parts.Keys);
            Assert.All(parts.Values, r => Assert.True(r.GetComponent<BoxCollider>() && r.gameObject.layer == LayerIndex.ragdoll.intVal && !r.isKinematic));
            // Saddle is fixed to HorsePelvis, RiderChest is jointed to Saddle across Spine, which
            // has no body, and ElbowL is jointed to ShoulderL; the root HorsePelvis has no joint.
            Assert.Equal(parts["HorsePelvis"], parts["Saddle"].GetComponent<FixedJoint>().connectedBody);
            Assert.Equal(parts["Saddle"], parts["RiderChest"].GetComponent<CharacterJoint>().connectedBody);
            Assert.Equal(parts["ShoulderL"], parts["ElbowL"].GetComponent<CharacterJoint>().connectedBody);
            Assert.Null(parts["HorsePelvis"].GetComponent<Joint>());
            // The corpse still exists at 9.9 s and is destroyed by 10 s.
            StandIn.Step(9.9f);
            Assert.True(corpse);
            StandIn.Step(.1f);
            Assert.False(corpse);
        }

        [Fact]
        public void BrokenDetailFilesLogAFallbackAndLeaveNothingBehind()
        {
            // A wrong magic makes the model fall back to graybox motion with no skinned renderers,
            // and the fallback is logged.
            Timp.Write(Timp.Bytes(magic: "TIMP0002"));
            Load();
            var model = SpawnSurvivor().modelLocator.modelTransform;
            Assert.True(model.GetComponentInChildren<GrayboxMotion>());
            Assert.Empty(model.GetComponentsInChildren<SkinnedMeshRenderer>());
            Assert.Contains("Presentation fallback: System.IO.InvalidDataException: Unknown mesh format", Log);

            var good = Timp.Bytes();
            // The cases, in order: level 1 with 2 bones against 10, level 2 with Saddle renamed
            // and the count unchanged, a trailing byte, no bones, a 257-character name, all-zero
            // parents, no parts, material 8, two indices, an index of 3, and a missing level 2
            // file.
            foreach (var (files, error) in new (byte[][], string)[] {
                (new[] { good, Timp.Bytes("HorsePelvis HorseChest") }, "InvalidDataException: LOD skeleton mismatch"),
                (new[] { good, good, Timp.Bytes(Timp.Bones.Replace("Saddle", "Seat")) }, "InvalidDataException: LOD bone identity"),
                (new[] { Timp.Bytes(tail: 1) }, "InvalidDataException: Trailing mesh data"),
                (new[] { Timp.Bytes("") }, "InvalidDataException: Skeleton budget"),
                (new[] { Timp.Bytes(new string('x', 257)) }, "InvalidDataException: Invalid node name"),
                (new[] { Timp.Bytes(parent: new int[10]) }, "InvalidDataException: Skeleton order"),
                (new[] { Timp.Bytes(parts: 0) }, "InvalidDataException: Part count"),
                (new[] { Timp.Bytes(material: 8) }, "InvalidDataException: Mesh budget"),
                (new[] { Timp.Bytes(indices: 2) }, "InvalidDataException: Triangle budget"),
                (new[] { Timp.Bytes(index: 3) }, "InvalidDataException: Mesh index"),
                (new[] { good, good, null }, "FileNotFoundException"),
                (new byte[][] { null }, null) })
            {
                // The last case deletes all three files, and TryBuild then fails without logging
                // anything.
                Timp.Write(files);
                var root = new GameObject("Root").transform;
                int length = Log.Length;
                // Every case must make TryBuild return false and leave the root with no children.
                Assert.False(Presentation.TryBuild(root, null));
                Assert.Empty(root);
                // Only log text added since this case began is searched, so an earlier case's
                // message cannot satisfy a later one.
                if (error == null) Assert.Equal(length, Log.Length);
                else Assert.Contains("Presentation fallback: System.IO." + error, Log.Substring(length));
            }
        }
    }
}
