/*
 * Exercises the plugin end to end through the shared Host fixture. Each test loads plugins or
 * content, spawns bodies and drives skills by holding slots and stepping time. It then inspects
 * the accumulated Log text, files in the config folder and component state. Session wraps one
 * configured load with a registered content pack, so the diagnostics test can compare a run with
 * Diagnostics on against one with it off, calling StandIn.Reset between them. Private PCM types
 * are reached by reflection, and entity states are copied through a NetworkWriter and
 * NetworkReader to check which fields survive serialization.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Timpanist.Tests
{
    public sealed class ServiceTests : Host
    {
        /// <summary>
        /// Covers public and private, static and instance members, so reflection can reach private
        /// fields such as unsupportedReported and the private nested types of CustomPcmOutput.
        /// </summary>
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        [Fact]
        public void OffWindowsTheDetailedBodyStrikesAndRollsSilently()
        {
            const string message = "Custom timpani PCM requires Windows; no native explosion fallback.";
            // Clears the static flag before the run, so exactly one report of the message is
            // expected in this test even if an earlier test in the process already set it.
            typeof(CustomPcmOutput).GetField("unsupportedReported", All).SetValue(null, false);
            // Console.Error is redirected to a StringWriter so the last assertion can require that
            // nothing reached standard error; the original writer is restored in finally.
            var errors = new StringWriter(); var console = Console.Error;
            Console.SetError(errors);
            // Timp.Write runs before the try block, and Timp.Delete in finally undoes it even when
            // an assertion fails.
            Timp.Write(Timp.Bytes());
            try
            {
                Load();
                var body = SpawnSurvivor();
                var target = SpawnTarget(0f, 6f);
                // The body's model must still carry a PresentationAudio component although custom
                // PCM output is unavailable here.
                Assert.True(body.modelLocator.modelTransform.GetComponentInChildren<PresentationAudio>());
                // Primary is held for 0.2 s, released, and time advanced 0.6 s, then Secondary is
                // held for 1 s, so both a strike and a roll pass through presentation.
                StandIn.Hold(body, SkillSlot.Primary, true);
                StandIn.Step(.2f);
                StandIn.Hold(body, SkillSlot.Primary, false);
                StandIn.Step(.6f);
                StandIn.Hold(body, SkillSlot.Secondary, true);
                StandIn.Step(1f);
                // One occurrence after both skills have played; the two direct TryCreate calls
                // that follow must return null and add no second report.
                Assert.Single(Regex.Matches(Log, Regex.Escape(message)));
                Assert.Null(CustomPcmOutput.TryCreate(Presentation.AssetPath("audio"), Plugin.Log));
                Assert.Null(CustomPcmOutput.TryCreate(Presentation.AssetPath("audio"), Plugin.Log));
                Assert.Single(Regex.Matches(Log, Regex.Escape(message)));
                // The gameplay effect still lands: the target gains the MidFull buff and its
                // health drops below full.
                Assert.True(target.HasBuff(Content.MidFull) && target.healthComponent.health < target.healthComponent.fullHealth);
                // Neither 'unavailable' nor 'Strike presentation' may appear in the log, and
                // standard error must stay empty.
                Assert.DoesNotContain("unavailable", Log);
                Assert.DoesNotContain("Strike presentation", Log);
                Assert.Empty(errors.ToString());
            }
            finally { Timp.Delete(); Console.SetError(console); }
        }

        /// <summary>
        /// Content pack provider that contributes one ItemDef and one EquipmentDef under the
        /// identifier tests.pack, giving the runtime catalog known definitions to list.
        /// </summary>
        sealed class Pack : IContentPackProvider
        {
            public string identifier => "tests.pack";
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                // ContentPack.identifier is set through its property by reflection; the catalog
                // entries later read tests.pack back as their owner.
                typeof(ContentPack).GetProperty("identifier").SetValue(args.output, identifier);
                var item = ScriptableObject.CreateInstance<ItemDef>(); item.name = "TestItem";
                var equipment = ScriptableObject.CreateInstance<EquipmentDef>(); equipment.name = "TestEquipment";
                args.output.itemDefs.Add(new[] { item }); args.output.equipmentDefs.Add(new[] { equipment });
                yield break;
            }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
        }

        /// <summary>Loads with the test pack, strikes a target, and runs the probe for the survivor and for the target.</summary>
        (CharacterBody, string) Session(bool diagnostics)
        {
            // Records the current log length, so the final Substring returns only text written
            // during this session.
            int start = Log.Length;
            // Overwrites the config with only the Development section; concatenating the bool
            // writes True or False.
            File.WriteAllText(ConfigFile, "[Development]\nDiagnostics = " + diagnostics + "\n");
            LoadPlugins();
            // The provider is subscribed after the plugins load and before StandIn.LoadContent, so
            // Pack takes part when content is collected.
            ContentManager.collectContentPackProviders += add => add(new Pack());
            StandIn.LoadContent();
            StandIn.StartRun();
            var body = SpawnSurvivor();
            var target = SpawnTarget(0f, 6f);
            StandIn.Hold(body, SkillSlot.Primary, true);
            StandIn.Step(.2f);
            // The probe runs only with diagnostics on, once for the survivor and once for the
            // target; the target run is expected to log No Timpanist sender body.
            if (diagnostics) { StandIn.RunCommand("timpanist_probe", body); StandIn.RunCommand("timpanist_probe", target); }
            return (body, Log.Substring(start));
        }

        [Fact]
        public void DiagnosticsWriteTheCatalogTraceHitsAndAnswerTheProbe()
        {
            // The catalog JSON is expected in the config folder only when diagnostics are enabled.
            var catalog = Path.Combine(ConfigFolder, "TimpanistRuntimeCatalog.json");
            var (body, log) = Session(true);
            var json = JsonDocument.Parse(File.ReadAllText(catalog)).RootElement;
            var mods = json.GetProperty("mods").EnumerateArray().Select(m => m.GetString()).ToArray();
            // Four mod entries are expected, one being the plugin GUID at 0.3.2; the definitions
            // list holds only the two Pack entries, item before equipment, each formatted as
            // stableName kind owner.
            Assert.Equal(4, mods.Length);
            Assert.Contains(Plugin.Guid + "@0.3.2", mods);
            Assert.Equal(new[] { "TestItem item tests.pack", "TestEquipment equipment tests.pack" },
                json.GetProperty("definitions").EnumerateArray().Select(r => r.GetProperty("stableName") + " " + r.GetProperty("kind") + " " + r.GetProperty("owner")));
            // The strike-query and direct-hit lines come from the 0.2 s primary hold inside
            // Session.
            Assert.Contains("strike-query source=Primary candidates=", log);
            Assert.Contains("TIMP event=direct-hit action=Primary", log);
            Assert.True(body.GetComponent<DevelopmentHarness>());
            // The survivor's probe line reports the version, authority True and the body state
            // TimpanistMain.
            Assert.Matches(@"TIMP 0\.3\.2 authority=True .* bodyState=TimpanistMain ", log);
            Assert.Contains("No Timpanist sender body", log);

            // Resets the environment and deletes the catalog, so the second session shows the file
            // is not recreated with diagnostics off.
            StandIn.Reset();
            File.Delete(catalog);
            (body, log) = Session(false);
            Assert.False(File.Exists(catalog));
            Assert.DoesNotContain("strike-query", log);
            Assert.DoesNotContain("TIMP event", log);
            // Without diagnostics no DevelopmentHarness is attached to the body.
            Assert.Null(body.GetComponent<DevelopmentHarness>());
        }

        [Fact]
        public void TheMonsterRollsStrikesChargesOrClosesInByDistance()
        {
            Load();
            // Exactly one master prefab must be loaded across all content packs, otherwise Single
            // throws.
            var master = ContentManager.allLoadedContentPacks.SelectMany(p => p.masterPrefabs).Single();
            Assert.Equal("ValnetixTimpanistMonsterMaster", master.name);
            var commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            // Each distance gets its own lane 1000 units apart on x, pairing a player-team
            // Commando at z = distance with a monster at that lane's origin.
            var monsters = new[] { 5f, 15f, 30f, 60f }.Select((distance, i) =>
            {
                StandIn.Spawn(commando, new Vector3(i * 1000f, 0f, distance), TeamIndex.Player);
                return StandIn.Spawn(master, new Vector3(i * 1000f, 0f, 0f)).GetComponent<TimpanistController>();
            }).ToArray();
            // first[i] keeps the first Weapon and Cavalry state pair that is not Idle Idle over
            // five ticks; a lane that stays idle keeps null.
            var first = new string[4];
            for (int step = 0; step < 5; step++)
            {
                StandIn.Tick();
                for (int i = 0; i < 4; i++)
                {
                    var states = monsters[i].Weapon.state.GetType().Name + " " + monsters[i].Cavalry.state.GetType().Name;
                    if (first[i] == null && states != "Idle Idle") first[i] = states;
                }
            }
            // At 5 the monster rolls, at 15 it strokes, at 30 it charges, and at 60 no skill state
            // starts; that far monster must instead have moved past z = 0.4 toward its target.
            Assert.Equal(new[] { "RollState Idle", "StrokeState Idle", "Idle ChargeState", null }, first);
            Assert.True(monsters[3].transform.position.z > .4f);
        }

        /// <summary>
        /// Serializes the state through its OnSerialize override into a byte array.
        /// </summary>
        static byte[] Bytes(EntityState state) { var writer = new NetworkWriter(); state.OnSerialize(writer); return writer.ToArray(); }
        /// <summary>
        /// Builds a fresh state of the same type and fills it with OnDeserialize, so only fields
        /// the state writes to the network carry over.
        /// </summary>
        static T Copy<T>(T state) where T : EntityState, new() { var copy = new T(); copy.OnDeserialize(new NetworkReader(Bytes(state))); return copy; }

        [Fact]
        public void StrokeAndChargeStatesRoundTripTheirSyncedFields()
        {
            Load();
            var body = SpawnSurvivor();
            var c = body.GetComponent<TimpanistController>();
            // Attack speed 1.5 is set before primary is held; after 0.5 s the copied stroke must
            // read right side, speed 1.5 and castId 2.
            body.baseAttackSpeed = 1.5f; body.RecalculateStats();
            StandIn.Hold(body, SkillSlot.Primary, true);
            StandIn.Step(.5f);
            var stroke = Copy((StrokeState)c.Weapon.state);
            Assert.Equal((true, 1.5f, 2), (stroke.right, stroke.attackSpeed, stroke.castId));
            StandIn.Hold(body, SkillSlot.Primary, false);
            // A rightward move vector is set before Utility is held; the first value the charge
            // serializes must be that vector.
            body.inputBank.moveVector = Vector3.right;
            StandIn.Hold(body, SkillSlot.Utility, true);
            StandIn.Step(.06f);
            var charge = Copy((ChargeState)c.Cavalry.state);
            Assert.Equal(Vector3.right, new NetworkReader(Bytes(charge)).ReadVector3());
        }

        [Fact]
        public void PcmMixAndStrikeClampGainPanTuningAndLevel()
        {
            // Nested finds private nested types, Make calls instance constructors including
            // non-public ones, and Get reads any field.
            Type Nested(string name) => typeof(CustomPcmOutput).GetNestedType(name, All);
            object Make(Type type, params object[] args) => Activator.CreateInstance(type, All & ~BindingFlags.Static, null, args, null);
            object Get(object o, string field) => o.GetType().GetField(field, All).GetValue(o);
            // Fills the 2 by 3 Strikes and Rolls arrays, indexed by side then pitch, with
            // one-sample entries so each cell is a distinct object the assertions can identify.
            var library = Make(Nested("Library"));
            var strikes = (Array)Get(library, "Strikes"); var rolls = (Array)Get(library, "Rolls");
            for (int side = 0; side < 2; side++)
                for (int pitch = 0; pitch < 3; pitch++)
                {
                    var takes = Array.CreateInstance(Nested("Sample"), 1);
                    takes.SetValue(Make(Nested("Sample"), new float[1]), 0);
                    strikes.SetValue(Make(Nested("StrikeSet"), takes), side, pitch);
                    rolls.SetValue(Make(Nested("Sample"), new float[1]), side, pitch);
                }
            // Engine.Add returns the per-output state whose TargetL, TargetR and Loops fields the
            // mix checks read.
            var engine = Make(Nested("Engine"), library);
            var state = engine.GetType().GetMethod("Add").Invoke(engine, null);
            var output = (CustomPcmOutput)Make(typeof(CustomPcmOutput), engine, state, (Action<string>)Console.WriteLine);
            (object, object) Targets() => (Get(state, "TargetL"), Get(state, "TargetR"));

            // With these arguments the targets must be (0, 1), pitch -4 selects roll column 0 for
            // the left loop, pitch 9 selects column 2 for the right loop, and the left loop's
            // level is 1.
            output.SetMix(2f, 5f, true, true, -4, true, 9, 3f);
            Assert.Equal((0f, 1f), Targets());
            var loops = (Array)Get(state, "Loops");
            Assert.Equal(rolls.GetValue(0, 0), Get(loops.GetValue(0), "Wanted"));
            Assert.Equal(rolls.GetValue(1, 2), Get(loops.GetValue(1), "Wanted"));
            Assert.Equal(1f, Get(loops.GetValue(0), "Level"));
            // NaN in the first argument with -5 in the second gives (0, 0); 0.5 with NaN gives
            // (0.5, 0).
            output.SetMix(float.NaN, -5f, true, false, 0, false, 0, 0f);
            Assert.Equal((0f, 0f), Targets());
            output.SetMix(.5f, float.NaN, true, false, 0, false, 0, 0f);
            Assert.Equal((.5f, 0f), Targets());

            // The right strike with pitch 9 and level 4 must use column 2 at level 1; the left
            // strike with pitch -3 and NaN uses column 0 at level 0.
            output.Strike(true, 9, 4f);
            output.Strike(false, -3, float.NaN);
            var voices = (Array)Get(engine, "Strikes");
            Assert.Equal((((Array)Get(strikes.GetValue(1, 2), "Variants")).GetValue(0), (object)1f), (Get(voices.GetValue(0), "Sample"), Get(voices.GetValue(0), "Level")));
            // PumpLogs runs between the checks, and the second voice must still be present
            // afterwards.
            output.PumpLogs();
            Assert.Equal((((Array)Get(strikes.GetValue(0, 0), "Variants")).GetValue(0), (object)0f), (Get(voices.GetValue(1), "Sample"), Get(voices.GetValue(1), "Level")));
        }
    }
}
