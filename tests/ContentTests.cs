/*
 * Checks what the plugin registers and what a spawned survivor is built from. The first test
 * covers the single content pack: its body, master, survivor, buffs, skills, entity states, effect
 * and language strings. The second covers the spawned body's controller, state machines, skill
 * slots, stats, model, hurtbox, skin, child locator and item display rules. The third calls
 * DisplayRules.Mounted directly on a hand-built rule set to pin down its name mapping and offset
 * cap.
 */
using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace Timpanist.Tests
{
    public sealed class ContentTests : Host
    {
        /// <summary>
        /// The four skill defs in primary, secondary, utility, special order; the pack, the
        /// families and the spawned slots are all compared against this order.
        /// </summary>
        static SkillDef[] Skills => new SkillDef[] { Content.Left, Content.Right, Content.Charge, Content.Retune };

        [Fact]
        public void TheGamesPackHoldsTheBuiltContent()
        {
            // Plugins alone are loaded, and LoadContent must then return exactly one pack, whose
            // identifier is the plugin's Guid.
            LoadPlugins();
            var pack = Assert.Single(StandIn.LoadContent());
            Assert.Equal(Plugin.Guid, pack.identifier);
            var body = Assert.Single(pack.bodyPrefabs);
            var master = Assert.Single(pack.masterPrefabs);
            var survivor = Assert.Single(pack.survivorDefs);
            Assert.Same(body, survivor.bodyPrefab);
            Assert.Same(body, master.GetComponent<CharacterMaster>().bodyPrefab);
            // The master's AI drivers must appear in exactly this order.
            Assert.Equal(new[] { "Crowd control", "Hammerstroke", "Charge", "Approach" }, master.GetComponents<AISkillDriver>().Select(d => d.customName));
            // The b => b filter uses Unity's object truth test to drop null or destroyed entries
            // before the distinct buffs are counted.
            Assert.Equal(7, pack.buffDefs.Where(b => b).Distinct().Count());
            Assert.Contains(Content.Poise, pack.buffDefs);
            Assert.Equal(Skills, pack.skillDefs);
            // Each skill family holds a single variant, and those variants are the four skills in
            // order.
            Assert.Equal(Skills, pack.skillFamilies.Select(f => Assert.Single(f.variants).skillDef));
            Assert.Equal(new[] { "Hammerstroke", "Pressure Roll", "Thunderous Charge", "Grand Accent" }, Skills.Select(s => Language.GetString(s.skillNameToken)));
            Assert.Equal(new[] { typeof(TimpanistMain), typeof(StrokeState), typeof(RollState), typeof(ChargeState), typeof(GrandAccentState) }, pack.entityStateTypes);
            Assert.NotNull(Assert.Single(pack.effectDefs).prefab.GetComponent<EffectComponent>());
            Assert.NotEmpty(survivor.displayPrefab.GetComponentsInChildren<Renderer>(true));
            Assert.Equal("The Timpanist", Language.GetString(survivor.displayNameToken));
            // A token whose lookup returns the token itself has no string, so keeping only the
            // tokens that resolve and expecting all three means each one must have text.
            Assert.Equal(new[] { "TIMPANIST_DESCRIPTION", "TIMPANIST_OUTRO", "TIMPANIST_FAILURE" },
                new[] { survivor.descriptionToken, survivor.outroFlavorToken, survivor.mainEndingEscapeFailureFlavorToken }.Where(t => Language.GetString(t) != t));
            Assert.Equal(SurvivorIdentity.Lore, Language.GetString("TIMPANIST_LORE"));
            // All four skill icons and the body's portrait must be 64 by 64.
            foreach (var texture in Skills.Select(s => s.icon.texture).Append(body.GetComponent<CharacterBody>().portraitIcon))
                Assert.Equal((64, 64), (texture.width, texture.height));
        }

        [Fact]
        public void TheSpawnedSurvivorIsAGrayboxCopyOfTheBuiltBody()
        {
            Load();
            var prefab = Survivor.bodyPrefab;
            var body = SpawnSurvivor();
            StandIn.Tick();
            var go = body.gameObject;
            Assert.NotSame(prefab, go);
            var c = go.GetComponent<TimpanistController>();
            // The controller's Body and machine references must point at this instance's own
            // components, not at the prefab's.
            Assert.Same(body, c.Body);
            var machines = new[] { c.BodyMachine, c.Weapon, c.Cavalry };
            Assert.Equal(new[] { "Body", "Weapon", "Cavalry" }, machines.Select(m => m.customName));
            Assert.All(machines, m => Assert.Same(go, m.gameObject));
            Assert.IsType<TimpanistMain>(c.BodyMachine.state);
            var l = body.skillLocator;
            var slots = new[] { l.primary, l.secondary, l.utility, l.special };
            // The locator's slots must be the object's GenericSkill components, in the order they
            // sit on it.
            Assert.Equal(go.GetComponents<GenericSkill>(), slots);
            Assert.Equal(Skills, slots.Select(s => s.skillDef));
            Assert.All(slots, s => Assert.Equal(1, s.stock));
            Assert.Equal(new[] { 130f, 12f, 8.5f, 1.6f }, new[] { body.maxHealth, body.damage, body.moveSpeed, body.sprintingSpeedMultiplier });

            var model = body.modelLocator.modelTransform;
            Assert.Same(body, model.GetComponentInParent<CharacterBody>());
            var visual = model.Find("TimpanistGraybox");
            var renderers = visual.GetComponentsInChildren<Renderer>(true);
            // Every renderer under the model sits under the graybox child, and the CharacterModel
            // lists those same renderers in the same order.
            Assert.Equal(renderers, model.GetComponentsInChildren<Renderer>(true));
            var cm = model.GetComponent<CharacterModel>();
            Assert.Equal(renderers, cm.baseRendererInfos.Select(i => i.renderer));
            // A 5-unit sphere on the precise-entity layer, triggers included, must find exactly
            // one collider: the capsule that carries the single HurtBox.
            var hurt = Assert.Single(Physics.OverlapSphere(body.corePosition, 5f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide));
            Assert.IsType<CapsuleCollider>(hurt);
            var box = Assert.Single(model.GetComponentsInChildren<HurtBox>());
            Assert.Same(hurt.gameObject, box.gameObject);
            Assert.Same(body.healthComponent, box.healthComponent);
            Assert.Same(box, model.GetComponent<HurtBoxGroup>().mainHurtBox);
            Assert.Equal("TIMPANIST_DEFAULT", Assert.Single(model.GetComponent<ModelSkinController>().skins).nameToken);

            // transformPairs is private, so reflection reads the child locator's name–transform
            // list.
            var pairs = (ChildLocator.NameTransformPair[])typeof(ChildLocator).GetField("transformPairs", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(model.GetComponent<ChildLocator>());
            var all = visual.GetComponentsInChildren<Transform>();
            // The locator lists every graybox transform in hierarchy order under its own name, so
            // any child name a display rule uses resolves.
            Assert.Equal(all, pairs.Select(p => p.transform));
            Assert.Equal(all.Select(t => t.name), pairs.Select(p => p.name));
            static ItemDisplayRule[] Rules(ItemDisplayRuleSet set) => set.keyAssetRuleGroups.SelectMany(g => g.displayRuleGroup.rules).ToArray();
            var rules = Rules(cm.itemDisplayRuleSet);
            // The body's rules equal Mounted applied to Commando's set, and all six name children
            // present in the locator.
            Assert.Equal(Rules(DisplayRules.Mounted(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody")
                .GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>().itemDisplayRuleSet)), rules);
            Assert.Equal(6, rules.Length);
            Assert.All(rules, r => Assert.Contains(r.childName, pairs.Select(p => p.name)));
        }

        [Fact]
        public void MountedMapsChildNamesToGrayboxAnchorsAndCapsOffsets()
        {
            // Fourteen Commando-style child names plus a null, each with offset (0, .4, .3); a
            // sixteenth group uses Head with a small offset.
            var names = new[] { "HeadTop", "UpperChest", "Neck", "UpperArmL", "ShoulderR", "LowerArmL", "LeftHand", "HandR", "ThighL", "CalfR", "FootL", "PelvisL", "PelvisR", "Stomach", null };
            var source = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            source.keyAssetRuleGroups = names.Select(n => new ItemDisplayRuleSet.KeyAssetRuleGroup
            { displayRuleGroup = new DisplayRuleGroup { rules = new[] { new ItemDisplayRule { childName = n, localPos = new Vector3(0f, .4f, .3f) } } } })
                .Append(new ItemDisplayRuleSet.KeyAssetRuleGroup { displayRuleGroup = new DisplayRuleGroup { rules = new[] { new ItemDisplayRule { childName = "Head", localPos = new Vector3(.1f, 0f, 0f) } } } })
                .ToArray();

            var rules = DisplayRules.Mounted(source).keyAssetRuleGroups.Select(g => Assert.Single(g.displayRuleGroup.rules)).ToArray();
            // Several source names fold onto one anchor: LowerArmL and LeftHand both go to
            // ForearmL, and Stomach and the null name both go to SaddleBack.
            Assert.Equal(new[] { "Head", "Chest", "Neck", "ShoulderL", "ShoulderR", "ForearmL", "ForearmL", "ForearmR", "HorseFlankL", "HorseFlankR", "HorseFlankL",
                "HipL", "HipR", "SaddleBack", "SaddleBack", "Head" }, rules.Select(r => r.childName));
            // Long offsets are scaled down with their direction kept: (0, .4, .3), of length .5,
            // becomes (0, .184, .138), of length .23 with the same .8 to .6 ratio. (.1, 0, 0), of
            // length .1, passes unchanged.
            Assert.All(rules.SkipLast(1), r => Assert.True((r.localPos - new Vector3(0f, .184f, .138f)).magnitude < 1e-4f));
            Assert.Equal(new Vector3(.1f, 0f, 0f), rules.Last().localPos);
            // Mounted builds new rules, leaving the source's names and offsets as they were.
            Assert.Equal(names.Append("Head"), source.keyAssetRuleGroups.Select(g => g.displayRuleGroup.rules[0].childName));
            Assert.All(source.keyAssetRuleGroups.SkipLast(1), g => Assert.Equal(new Vector3(0f, .4f, .3f), g.displayRuleGroup.rules[0].localPos));
            // A null source gives an empty rule set rather than an exception.
            Assert.Empty(DisplayRules.Mounted(null).keyAssetRuleGroups);
        }
    }
}
