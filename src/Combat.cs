/*
 * Builds a playable survivor and the server-side hit logic its skills use. Content.Build clones a
 * stock body prefab from the game's resources and sets its stats, state machines, skills, buffs,
 * camera, display and AI master, then adds everything to the given ContentPack. Combat.Aim bends
 * the input aim toward whatever the crosshair ray hits. Area and Sweep gather hurtboxes through
 * one shared static overlap buffer, filter them by team, cone and walls, and hand each one to Hit,
 * which deals the damage and fires the global on-hit events. The caller-owned seen sets keep a
 * health component from being hit twice, and Roll reads Content.MidFull, so Build must run before
 * Roll does.
 */
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
namespace Timpanist
{
    public static class Combat
    {
        /// <summary>
        /// Area and Sweep share this buffer, so its contents hold only until the next query. When a
        /// query fills all 512 slots, each method repeats it with the allocating overload so no
        /// results are cut off.
        /// </summary>
        private static readonly Collider[] overlaps=new Collider[512];
        /// <summary>
        /// The input ray is first passed through the camera rig and then cast up to 1000 units
        /// against world and precise entity layers. The target is the hit point, or the point 1000
        /// units along the ray if nothing is hit. The returned ray starts at the body's own aim
        /// origin but points at that target, so attacks leave the character yet still land where
        /// the crosshair is.
        /// </summary>
        public static Ray Aim(CharacterBody body)
        {var gameObject=body.gameObject;var ray=new Ray(body.inputBank.aimOrigin,body.inputBank.aimDirection);float distance;ray=CameraRigController.ModifyAimRayIfApplicable(ray,gameObject,out distance);var target=ray.GetPoint(1000f);RaycastHit hit;if(Util.CharacterRaycast(gameObject,ray,out hit,1000f,LayerIndex.world.mask|LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Ignore))target=hit.point;return new Ray(body.aimOrigin,(target-body.aimOrigin).normalized);}
        /// <summary>
        /// Only the stun flag changes the base type, from Generic to Stun1s; the extended type is
        /// always Generic and the source records which skill slot dealt the hit.
        /// </summary>
        public static DamageTypeCombo Type(DamageSource source,bool stun=false)=>new DamageTypeCombo(stun?DamageType.Stun1s:DamageType.Generic,DamageTypeExtended.Generic,source);
        /// <summary>
        /// Returns false without dealing damage off the server, for a missing or dead target, or
        /// for the attacker's own health. Damage is body.damage times coefficient; for example, 12
        /// base damage with a coefficient of 4 deals 48. A given hurtbox can reject the hit
        /// outright, and otherwise its damage modifier is applied. Because OnHitEnemy and OnHitAll
        /// are called after TakeDamage, on-hit item effects fire. A true result tells callers to
        /// record the target in their seen set.
        /// </summary>
        public static bool Hit(CharacterBody body,HealthComponent health,Vector3 point,float coefficient,float proc,DamageSource source,bool crit,bool stun,Vector3 force,ProcChainMask mask,GameObject inflictor=null,HurtBox hurtBox=null)
        {if(!NetworkServer.active||!health||health==body.healthComponent||!health.alive)return false;var info=new DamageInfo{attacker=body.gameObject,inflictor=inflictor?inflictor:body.gameObject,damage=body.damage*coefficient,crit=crit,position=point,force=force,procCoefficient=proc,procChainMask=mask,damageType=Type(source,stun),damageColorIndex=DamageColorIndex.Default};if(hurtBox){info.inflictedHurtbox=hurtBox;if(hurtBox.AttackHitRejectsHurtbox(new HurtBox.HurtBoxAttackHitProcessorArgs(info,body.aimOrigin)))return false;info.ModifyDamageInfo(hurtBox.damageModifier);}health.TakeDamage(info);GlobalEventManager.instance.OnHitEnemy(info,health.gameObject);GlobalEventManager.instance.OnHitAll(info,health.gameObject);var controller=body.GetComponent<TimpanistController>();if(controller)controller.Trace("direct-hit",source.ToString(),source==DamageSource.Primary?body.skillLocator.primary:source==DamageSource.Utility?body.skillLocator.utility:body.skillLocator.secondary,0f,coefficient,proc,crit,health.GetInstanceID());return true;}
        /// <summary>
        /// The cone check runs only when halfAngle is below 180 and uses the angle to the
        /// collider's closest point; with halfAngle 60, a target at 75 degrees is skipped. A world
        /// linecast blocks hits through walls. Stun hits push 800 outward and 250 upward, while
        /// other hits push by knockback. Several hurtboxes on one body are hit once, because Hit's
        /// success adds the target to seen. The log runs only with diagnostics on and proc at least
        /// 1, so Roll's 0.12 calls stay silent.
        /// </summary>
        public static void Area(CharacterBody body,Vector3 origin,Vector3 aim,float radius,float halfAngle,float coefficient,float proc,DamageSource source,bool crit,bool stun,HashSet<HealthComponent> seen,float knockback=10f)
        {int found=Physics.OverlapSphereNonAlloc(origin,radius,overlaps,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide),before=seen.Count;var colliders=overlaps;if(found==colliders.Length){colliders=Physics.OverlapSphere(origin,radius,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);found=colliders.Length;}for(int i=0;i<found;i++){var hurt=colliders[i].GetComponent<HurtBox>();if(!hurt||!hurt.healthComponent)continue;var target=hurt.healthComponent;if(seen.Contains(target)||target==body.healthComponent||!FriendlyFireManager.ShouldSplashHitProceed(target,body.teamComponent.teamIndex))continue;var point=colliders[i].ClosestPoint(origin);var direction=point-origin;if(halfAngle<180f&&Vector3.Angle(aim,direction)>halfAngle)continue;if(Physics.Linecast(origin,point,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;Vector3 force=stun?direction.normalized*800f+Vector3.up*250f:direction.normalized*knockback;if(Hit(body,target,point,coefficient,proc,source,crit,stun,force,default(ProcChainMask),hurtBox:hurt))seen.Add(target);}if(Plugin.Diagnostics.Value&&proc>=1f)Plugin.Log("strike-query source="+source+" candidates="+found+" selected="+(seen.Count-before)+" radius="+radius+" angle="+halfAngle);}
        /// <summary>
        /// The path is sampled at most 0.4 units apart, with both ends included. A 2-unit move
        /// gives 5 steps and 6 capsules, at t = 0, 0.2, and so on up to 1. A zero-length move still
        /// takes 1 step, which samples the same point twice. Each capsule is 0.9 tall. A hit must
        /// have a clear line from both the sample centre and the body's core. Each newly hit target
        /// gets an afterbeat queued into afterbeatHits.
        /// </summary>
        public static void Sweep(CharacterBody body,Vector3 from,Vector3 to,float radius,float coefficient,float proc,bool crit,HashSet<HealthComponent> seen,HashSet<HealthComponent> afterbeatHits)
        {var move=to-from;int steps=Mathf.Max(1,Mathf.CeilToInt(move.magnitude/.4f));for(int step=0;step<=steps;step++){var center=Vector3.Lerp(from,to,step/(float)steps);var bottom=center-Vector3.up*.45f;var tip=center+Vector3.up*.45f;int found=Physics.OverlapCapsuleNonAlloc(bottom,tip,radius,overlaps,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);var colliders=overlaps;if(found==colliders.Length){colliders=Physics.OverlapCapsule(bottom,tip,radius,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);found=colliders.Length;}for(int i=0;i<found;i++){var hurt=colliders[i].GetComponent<HurtBox>();if(!hurt||!hurt.healthComponent||seen.Contains(hurt.healthComponent)||hurt.healthComponent==body.healthComponent||!FriendlyFireManager.ShouldSplashHitProceed(hurt.healthComponent,body.teamComponent.teamIndex))continue;var point=colliders[i].ClosestPoint(center);if(Physics.Linecast(center,point,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;if(Physics.Linecast(body.corePosition,point,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;if(Hit(body,hurt.healthComponent,point,coefficient,proc,DamageSource.Utility,crit,false,move.normalized*150f,default(ProcChainMask),hurtBox:hurt)){seen.Add(hurt.healthComponent);body.GetComponent<TimpanistController>().QueueAfterbeat(hurt.healthComponent,point,crit,afterbeatHits);}}}}
        /// <summary>
        /// The crit is rolled once for the whole strike, and a fresh seen set means each target is
        /// hit at most once. Visuals are capped at 12: emitted is compared before it is
        /// incremented, so the values 0 through 11 pass.
        /// </summary>
        public static void Strike(CharacterBody body,Tuning mode,bool right)
        {var aim=Aim(body);var seen=new HashSet<HealthComponent>();Area(body,aim.origin,aim.direction,CavalryRules.StrikeRange,CavalryRules.StrikeAngle,CavalryRules.StrikeDamage,1f,DamageSource.Primary,body.RollCrit(),false,seen,100f);int emitted=0;foreach(var target in seen)if(target&&target.body&&emitted++<12)ImpactVisual.Emit(body,target.body.corePosition,aim.direction,.8f,ImpactKind.HeavyContact);}
        /// <summary>
        /// Damage scales with attack speed through RollDamage. Every target hit gets MidFull for
        /// 0.35 seconds, which needs Build to have run first.
        /// </summary>
        public static void Roll(CharacterBody body)
        {var aim=Aim(body);var seen=new HashSet<HealthComponent>();Area(body,aim.origin,aim.direction,CavalryRules.RollRange,CavalryRules.RollAngle,CavalryRules.RollDamage(body.attackSpeed),.12f,DamageSource.Secondary,body.RollCrit(),false,seen,130f);foreach(var target in seen)if(target&&target.body)target.body.AddTimedBuff(Content.MidFull,.35f);}
    }
    /// <summary>
    /// Static definitions stay null until Build assigns them.
    /// </summary>
    public static class Content
    {
        public static DrumSkillDef Left;
        public static RollSkillDef Right;
        public static SkillDef Charge;
        public static SkillDef Retune;
        public static BuffDef Poise;
        public static BuffDef LowFull;
        public static BuffDef LowHalf;
        public static BuffDef MidFull;
        public static BuffDef MidHalf;
        public static BuffDef LowResonant;
        public static BuffDef MidResonant;
        /// <summary>
        /// Sets an instance field of any visibility by reflection. It throws MissingFieldException
        /// when the field is absent, so a changed game type stops Build instead of being skipped
        /// silently.
        /// </summary>
        private static void Field(object target,string name,object value){var field=target.GetType().GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);if(field==null)throw new System.MissingFieldException(target.GetType().FullName,name);field.SetValue(target,value);}
        /// <summary>
        /// Language tokens are registered first so the skills and survivor built below can refer to
        /// them.
        /// </summary>
        public static void Build(ContentPack pack)
        {SurvivorIdentity.RegisterLanguage();LanguageAPI.Add("TIMPANIST_NAME","The Timpanist");LanguageAPI.Add("TIMPANIST_SUBTITLE","Cavalry Percussionist");LanguageAPI.Add("TIMPANIST_DESCRIPTION","A mounted percussionist who breaks enemy lines with heavy sound waves. Strike hard, control crowds with a roll, and charge through them for a delayed Afterbeat.");LanguageAPI.Add("TIMPANIST_OUTRO","...and so they left, the last note still ringing.");LanguageAPI.Add("TIMPANIST_FAILURE","...and so they vanished, an unfinished cadence.");LanguageAPI.Add("TIMPANIST_DEFAULT","Cavalry Percussionist");
// Automatic level-stat calculation is turned off so the per-level values set here are kept. The
// capsule is 2.2 tall, so the model parent is lowered by half of that, 1.1, to line the model up
// with the collider. The aim anchor sits 0.65 above the body origin and the core anchor sits at
// it.
var main=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");if(!main)throw new System.InvalidOperationException("CommandoBody runtime reference unavailable");var body=PrefabAPI.InstantiateClone(main,"ValnetixTimpanistBody",true);var character=body.GetComponent<CharacterBody>();character.baseNameToken="TIMPANIST_NAME";character.subtitleNameToken="TIMPANIST_SUBTITLE";character.baseMaxHealth=130f;character.levelMaxHealth=39f;character.baseRegen=1f;character.levelRegen=.2f;character.baseDamage=12f;character.levelDamage=2.4f;character.baseCrit=1f;character.levelCrit=0f;character.baseArmor=0f;character.levelArmor=0f;character.baseMoveSpeed=8.5f;character.levelMoveSpeed=0f;character.baseAcceleration=110f;character.baseJumpPower=15f;character.levelJumpPower=0f;character.baseJumpCount=1;character.sprintingSpeedMultiplier=1.6f;character.baseAttackSpeed=1f;character.levelAttackSpeed=0f;character.autoCalculateLevelStats=false;character.bodyColor=Graybox.Green;body.GetComponent<CharacterMotor>().mass=100f;var rigidBody=body.GetComponent<Rigidbody>();if(rigidBody)rigidBody.mass=100f;var motor=body.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();motor.Capsule=body.GetComponent<CapsuleCollider>();motor.SetCapsuleDimensions(.48f,2.2f,0f);body.GetComponent<ModelLocator>().modelTransform.parent.localPosition=new Vector3(0f,-1.1f,0f);character.aimOriginTransform=Anchor(body.transform,"TimpanistAim",new Vector3(0f,.65f,0f));character.overrideCoreTransform=Anchor(body.transform,"TimpanistCore",Vector3.zero);
// The Body and Weapon machines are found by their custom names, and Build throws if either is
// missing.
var machines=new List<EntityStateMachine>(body.GetComponents<EntityStateMachine>());EntityStateMachine weapon=null,bodyMachine=null;foreach(var machine in machines){if(machine.customName=="Body"){machine.mainStateType=new SerializableEntityStateType(typeof(TimpanistMain));bodyMachine=machine;}if(machine.customName=="Weapon")weapon=machine;}if(!weapon||!bodyMachine)throw new System.InvalidOperationException("Template state-machine contract changed");
// A "Cavalry" machine is added, and Charge activates on it. The network component's private array
// is then replaced with the full list so the added machine is synchronised too.
weapon.initialStateType=weapon.mainStateType=new SerializableEntityStateType(typeof(EntityStates.Idle));foreach(string name in new[]{"Cavalry"}){var added=body.AddComponent<EntityStateMachine>();added.customName=name;added.initialStateType=added.mainStateType=new SerializableEntityStateType(typeof(EntityStates.Idle));machines.Add(added);}Field(body.GetComponent<NetworkStateMachine>(),"stateMachines",machines.ToArray());
// When hurt-stunned, every machine except Body is idled, and any machine named "Tuning" is also
// left alone. On death, every machine except Body is idled.
var setter=body.GetComponent<SetStateOnHurt>();if(setter)setter.idleStateMachine=machines.FindAll(x=>x!=bodyMachine&&x.customName!="Tuning").ToArray();var death=body.GetComponent<CharacterDeathBehavior>();if(death)death.idleStateMachine=machines.FindAll(x=>x!=bodyMachine).ToArray();
// The first renderer's default material serves as the shared material template for the pressure
// visuals, the impact visuals and the graybox model.
var model=body.GetComponent<ModelLocator>().modelTransform;var template=model.GetComponent<CharacterModel>().baseRendererInfos[0].defaultMaterial;PressureVisual.Template=template;ImpactVisual.Build(pack);Graybox.BuildModel(body,model,template);body.AddComponent<TimpanistController>();
// Camera parameters are instantiated first so the edits do not touch the asset the template body
// uses. The edited data is then written back, and the negated distance places the camera behind
// the body.
var camera=body.GetComponent<CameraTargetParams>();camera.cameraParams=UnityEngine.Object.Instantiate(camera.cameraParams);var data=camera.cameraParams.data;data.pivotVerticalOffset=1.65f;data.idealLocalCameraPos=new Vector3(Plugin.CameraOffset.Value,0f,-Plugin.CameraDistance.Value);camera.cameraParams.data=data;
// All inherited skill components are destroyed before the new slots are added. Right uses a 6 s
// recharge with the cooldown starting when the skill ends. Charge runs on the Cavalry machine,
// separate from the Weapon machine, and Retune recharges in 10 s.
var locator=body.GetComponent<SkillLocator>();foreach(var skill in body.GetComponents<GenericSkill>())UnityEngine.Object.DestroyImmediate(skill);Left=Make<DrumSkillDef>("LEFT","Hammerstroke","Strike a broad sound wave for <style=cIsDamage>400% damage</style>. Hold to repeat.","Weapon",typeof(StrokeState),0,0,false);Right=Make<RollSkillDef>("RIGHT","Pressure Roll","Hold for up to <style=cIsUtility>2s</style>: deal <style=cIsDamage>120% damage per second</style>, slow enemies by <style=cIsUtility>30%</style>, and push them back.","Weapon",typeof(RollState),6,1,true);Right.mustKeyPress=true;Right.autoHandleLuminousShot=true;Right.interruptPriority=InterruptPriority.PrioritySkill;Charge=Make<SkillDef>("CHARGE","Thunderous Charge","Charge forward for <style=cIsDamage>350% damage</style>. Hits erupt in an <style=cIsDamage>180% Afterbeat</style>. Primary ends the charge early.","Cavalry",typeof(ChargeState),7,1,false);Charge.mustKeyPress=true;Retune=Make<SkillDef>("RETUNE","Grand Accent","Strike both drums for a staggering <style=cIsDamage>900% damage</style> wave.","Weapon",typeof(GrandAccentState),10,1,false);Retune.mustKeyPress=true;Retune.interruptPriority=InterruptPriority.PrioritySkill;
// Each slot's family is also added to the pack inside Slot.
locator.primary=Slot(body,Left,pack);locator.secondary=Slot(body,Right,pack);locator.utility=Slot(body,Charge,pack);locator.special=Slot(body,Retune,pack);
// Only the Mid buffs are marked as debuffs, and none of the buffs stack.
Poise=ScriptableObject.CreateInstance<BuffDef>();Poise.name="ValnetixMountedPoise";Poise.canStack=false;Poise.isDebuff=false;Poise.buffColor=Graybox.Green;Poise.iconSprite=Graybox.Icon(Graybox.Green);LowFull=Buff("TimpanistLowFull",false,new Color(.35f,.95f,.85f));LowResonant=Buff("TimpanistLowResonant",false,new Color(.3f,1f,1f));MidResonant=Buff("TimpanistMidResonant",true,new Color(1f,.9f,.4f));LowHalf=Buff("TimpanistLowHalf",false,new Color(.35f,.7f,.65f));MidFull=Buff("TimpanistMidFull",true,new Color(1f,.75f,.25f));MidHalf=Buff("TimpanistMidHalf",true,new Color(.8f,.6f,.25f));
// The temporary object is kept inactive while it is built and is destroyed after being cloned. If
// the custom presentation cannot be built, a graybox visual is used instead. The display prefab is
// created without network registration.
var presentation=new GameObject("ValnetixTimpanistDisplay");presentation.SetActive(false);if(!Presentation.TryBuild(presentation.transform,template))Graybox.BuildVisual(presentation.transform,template);UnityEngine.Object.DontDestroyOnLoad(presentation);var display=PrefabAPI.InstantiateClone(presentation,"ValnetixTimpanistDisplayPrefab",false);display.SetActive(true);UnityEngine.Object.Destroy(presentation);
var survivor=ScriptableObject.CreateInstance<SurvivorDef>();survivor.name="ValnetixTimpanist";survivor.bodyPrefab=body;survivor.displayPrefab=display;survivor.displayNameToken="TIMPANIST_NAME";survivor.descriptionToken="TIMPANIST_DESCRIPTION";survivor.outroFlavorToken="TIMPANIST_OUTRO";survivor.mainEndingEscapeFailureFlavorToken="TIMPANIST_FAILURE";survivor.primaryColor=Graybox.Green;survivor.desiredSortPosition=100;survivor.hidden=false;character.portraitIcon=SurvivorIdentity.LoadPortrait();
// Drivers are evaluated in the order they are added. For example, an enemy 15 units away is
// outside the secondary's 10-unit range, so Hammerstroke is used if it is ready. Beyond 22 units
// the AI uses Charge up to 40, and otherwise just chases.
var master=PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster"),"ValnetixTimpanistMonsterMaster",true);master.GetComponent<CharacterMaster>().bodyPrefab=body;foreach(var driver in master.GetComponents<RoR2.CharacterAI.AISkillDriver>())UnityEngine.Object.DestroyImmediate(driver);Driver(master,"Crowd control",SkillSlot.Secondary,0f,10f);Driver(master,"Hammerstroke",SkillSlot.Primary,0f,22f);Driver(master,"Charge",SkillSlot.Utility,22f,40f);Driver(master,"Approach",SkillSlot.None,22f,float.PositiveInfinity);
// This log line runs only after every definition has been added to the pack.
pack.bodyPrefabs.Add(new[]{body});pack.masterPrefabs.Add(new[]{master});pack.survivorDefs.Add(new[]{survivor});pack.buffDefs.Add(new[]{Poise,LowFull,LowHalf,MidFull,MidHalf,LowResonant,MidResonant});pack.skillDefs.Add(new SkillDef[]{Left,Right,Charge,Retune});pack.entityStateTypes.Add(new[]{typeof(TimpanistMain),typeof(StrokeState),typeof(RollState),typeof(ChargeState),typeof(GrandAccentState)});Plugin.Log("Registered Timpanist content; runtime acceptance NOT yet established.");}
        /// <summary>
        /// Every skill gets a single stock, refilled in full when assigned. Sprinting neither
        /// cancels nor is cancelled by these skills. With id "LEFT", the tokens become
        /// TIMPANIST_LEFT_NAME and TIMPANIST_LEFT_DESCRIPTION.
        /// </summary>
        private static T Make<T>(string id,string title,string description,string machine,System.Type state,float recharge,int consume,bool end) where T:SkillDef {var skill=ScriptableObject.CreateInstance<T>();skill.name="ValnetixTimpanist"+id;skill.skillName="TIMPANIST_"+id;skill.skillNameToken=skill.skillName+"_NAME";skill.skillDescriptionToken=skill.skillName+"_DESCRIPTION";LanguageAPI.Add(skill.skillNameToken,title);LanguageAPI.Add(skill.skillDescriptionToken,description);skill.activationStateMachineName=machine;skill.activationState=new SerializableEntityStateType(state);skill.baseMaxStock=1;skill.baseRechargeInterval=recharge;skill.rechargeStock=1;skill.requiredStock=consume;skill.stockToConsume=consume;skill.fullRestockOnAssign=true;skill.resetCooldownTimerOnUse=false;skill.beginSkillCooldownOnSkillEnd=end;skill.isCombatSkill=true;skill.cancelSprintingOnActivation=false;skill.canceledFromSprinting=false;skill.interruptPriority=InterruptPriority.Skill;skill.icon=SkillIcons.Load(id);return skill;}
        /// <summary>
        /// The family has a single variant and is written into the slot's private _skillFamily
        /// field through Field.
        /// </summary>
        private static GenericSkill Slot(GameObject body,SkillDef def,ContentPack pack){var slot=body.AddComponent<GenericSkill>();slot.skillName=def.skillName;var family=ScriptableObject.CreateInstance<SkillFamily>();family.name=def.skillName+"Family";family.variants=new[]{new SkillFamily.Variant{skillDef=def,viewableNode=new ViewablesCatalog.Node(def.skillNameToken,false,null)}};Field(slot,"_skillFamily",family);pack.skillFamilies.Add(new[]{family});return slot;}
        /// <summary>
        /// Only the skill-less driver, such as Approach, skips the skill-ready check. Every driver
        /// needs line of sight to the target both to be picked and to activate.
        /// </summary>
        private static void Driver(GameObject master,string name,SkillSlot slot,float min,float max){var driver=master.AddComponent<RoR2.CharacterAI.AISkillDriver>();driver.customName=name;driver.skillSlot=slot;driver.requireSkillReady=slot!=SkillSlot.None;driver.minDistance=min;driver.maxDistance=max;driver.selectionRequiresTargetLoS=true;driver.activationRequiresTargetLoS=true;driver.moveTargetType=RoR2.CharacterAI.AISkillDriver.TargetType.CurrentEnemy;driver.movementType=RoR2.CharacterAI.AISkillDriver.MovementType.ChaseMoveTarget;driver.aimType=RoR2.CharacterAI.AISkillDriver.AimType.AtCurrentEnemy;driver.shouldSprint=true;driver.moveInputScale=1;driver.driverUpdateTimerOverride=.2f;}
        /// <summary>
        /// Passing false to SetParent keeps the given position local to the parent.
        /// </summary>
        public static Transform Anchor(Transform parent,string name,Vector3 position){var transform=new GameObject(name).transform;transform.SetParent(parent,false);transform.localPosition=position;return transform;}
        /// <summary>
        /// The icon is a solid sprite in the buff's own colour.
        /// </summary>
        private static BuffDef Buff(string name,bool debuff,Color color){var buff=ScriptableObject.CreateInstance<BuffDef>();buff.name=name;buff.isDebuff=debuff;buff.canStack=false;buff.buffColor=color;buff.iconSprite=Graybox.Icon(color);return buff;}
    }
}
