// Stand-in for the game the mod plugs into (namespaces RoR2, RoR2.Skills, RoR2.ContentManagement,
// RoR2.CharacterAI, RoR2.Networking, RoR2.UI and KinematicCharacterController): bodies, health and
// damage, buffs and stats, skills, state machines, the motor, content packs and catalogs, effects, the
// simple AI and the two template prefabs. Written from the mod's callers; it is not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    [Flags] public enum DamageType { Generic = 0, Stun1s = 1 }
    public enum DamageTypeExtended { Generic }
    public enum DamageSource { Primary, Secondary, Utility, Special }
    public enum DamageColorIndex { Default }
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }
    public enum ConVarFlags { None }
    public enum ItemTier { Tier1 }
    public enum EquipmentIndex { None = -1 }

    public struct ProcChainMask { }
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source) { damageType = type; damageTypeExtended = extended; damageSource = source; }
    }

    public sealed class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient;
        public bool crit;
        public Vector3 position, force;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public HurtBox inflictedHurtbox;
        /// <summary>Normal hurt boxes leave the damage as it is; no other kind is built here.</summary>
        public void ModifyDamageInfo(HurtBox.DamageModifier modifier) { }
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        LayerIndex(int value) { intVal = value; }
        internal const int bodyLayer = 8;
        public static readonly LayerIndex world = new LayerIndex(10);
        public static readonly LayerIndex ragdoll = new LayerIndex(12);
        public static readonly LayerIndex entityPrecise = new LayerIndex(14);
    }

    public static class Util
    {
        /// <summary>Nearest hit along the ray, ignoring the caster's own colliders.</summary>
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hit, float maxDistance, LayerMask layerMask, QueryTriggerInteraction triggers) =>
            UnityEngine.Physics.Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, triggers, c => Owned(bodyObject, c.transform));
        static bool Owned(GameObject owner, Transform t)
        {
            for (; t != null; t = t.parent) if (t == owner.transform) return true;
            return false;
        }
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude < 1e-10f ? Quaternion.identity : Quaternion.LookRotation(forward, Vector3.up);
    }

    public sealed class GlobalEventManager
    {
        public static readonly GlobalEventManager instance = new GlobalEventManager();
        /// <summary>Item procs are the game's: nothing happens here.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public static class FriendlyFireManager
    {
        /// <summary>Hits go through between different teams only.</summary>
        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            var team = victim.GetComponent<TeamComponent>();
            return !team || team.teamIndex != attackerTeamIndex;
        }
    }

    public sealed class TeamComponent : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.Neutral; }

    public class CharacterBody : MonoBehaviour
    {
        internal static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public string baseNameToken, subtitleNameToken;
        public float baseMaxHealth = 100f, levelMaxHealth, baseRegen, levelRegen, baseDamage = 12f, levelDamage, baseCrit = 1f, levelCrit,
            baseArmor, levelArmor, baseMoveSpeed = 7f, levelMoveSpeed, baseAcceleration = 80f, baseJumpPower = 15f, levelJumpPower,
            baseAttackSpeed = 1f, levelAttackSpeed, sprintingSpeedMultiplier = 1.5f;
        public int baseJumpCount = 1;
        public bool autoCalculateLevelStats = true, isSprinting, allSkillsDisabled;
        public Color bodyColor;
        public Transform aimOriginTransform, overrideCoreTransform;
        public Texture2D portraitIcon;
        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float armor { get; private set; }
        public float crit { get; private set; }
        public bool isPlayerControlled { get; internal set; }
        /// <summary>
        /// Every body counts as controlled here; in the game only the peer that owns a body has
        /// authority over it.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public CharacterMaster master { get; internal set; }
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public event Action<CharacterBody> OnBodyDeath;
        readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        readonly Dictionary<BuffDef, float> timedBuffs = new Dictionary<BuffDef, float>();
        internal IEnumerable<KeyValuePair<BuffDef, int>> Buffs => buffs.Where(b => b.Value > 0);

        public Vector3 corePosition => overrideCoreTransform ? overrideCoreTransform.position : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
        public Vector3 footPosition
        {
            get
            {
                var motor = GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
                var capsule = motor && motor.Capsule ? motor.Capsule : GetComponent<CapsuleCollider>();
                return capsule ? transform.position - Vector3.up * (capsule.height * .5f) : transform.position;
            }
        }

        void Awake()
        {
            instances.Add(this);
            RecalculateStats();
            var health = healthComponent;
            if (health) health.health = maxHealth;
            var model = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (model) model.body = this;
        }
        void OnDestroy() => instances.Remove(this);

        /// <summary>Level-1 values from the base fields, then the stat hook's additions.</summary>
        public void RecalculateStats()
        {
            var args = new RecalculateStatsAPI.StatHookEventArgs();
            RecalculateStatsAPI.Raise(this, args);
            maxHealth = baseMaxHealth; damage = baseDamage; attackSpeed = baseAttackSpeed; crit = baseCrit; acceleration = baseAcceleration;
            armor = baseArmor + args.armorAdd;
            // Level stats, items and sprinting are left out here, unlike the game. Only armorAdd
            // and the speed reduction come from the hook. A reduction of 0.5 turns a base speed of
            // 7 into 7 / 1.5 ≈ 4.67.
            moveSpeed = baseMoveSpeed / (1f + args.moveSpeedReductionMultAdd);
        }
        public bool RollCrit() => StandIn.random.NextDouble() * 100.0 < crit;
        public int GetBuffCount(BuffDef buff) => buff && buffs.TryGetValue(buff, out int n) ? n : 0;
        public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;
        public void AddBuff(BuffDef buff)
        {
            if (!buff) return;
            buffs[buff] = buff.canStack ? GetBuffCount(buff) + 1 : 1;
            RecalculateStats();
        }
        public void RemoveBuff(BuffDef buff)
        {
            if (GetBuffCount(buff) == 0) return;
            buffs[buff]--;
            RecalculateStats();
        }
        /// <summary>A refresh of a buff that is already timed resets its time.</summary>
        public void AddTimedBuff(BuffDef buff, float duration)
        {
            if (!buff) return;
            // In this stub a buff holds one timer. For a non-stacking buff that is already timed,
            // a new add only resets the timer to the new duration, even to a shorter one. A
            // stackable buff adds a stack and restarts the shared timer, and its expiry removes
            // one stack. In the game each stack of a stackable buff keeps its own timer.
            bool refresh = timedBuffs.ContainsKey(buff) && !buff.canStack;
            timedBuffs[buff] = duration;
            if (!refresh) AddBuff(buff);
        }
        void FixedUpdate()
        {
            foreach (var buff in timedBuffs.Keys.ToArray())
            {
                timedBuffs[buff] -= Time.fixedDeltaTime;
                if (timedBuffs[buff] > 1e-5f) continue;
                timedBuffs.Remove(buff);
                RemoveBuff(buff);
            }
        }
        internal void Die()
        {
            // Death here raises OnBodyDeath and idles the listed machines. The body stays in the
            // world and its Body machine keeps its state, whereas the game also moves the body
            // into its death state.
            OnBodyDeath?.Invoke(this);
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
        }
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health;
        public float fullHealth => body ? body.maxHealth : 0f;
        public bool alive => health > 0f;
        public CharacterBody body => GetComponent<CharacterBody>();
        /// <summary>Crit doubles, armour scales by 100 / (100 + armour), force pushes the motor, Stun1s stuns.</summary>
        public void TakeDamage(DamageInfo info)
        {
            if (!alive) return;
            float amount = info.damage * (info.crit ? 2f : 1f);
            float armor = body ? body.armor : 0f;
            // Negative armour leaves the damage unchanged here, while in the game it raises damage
            // by 2 − 100 / (100 − armour). For example, a crit of 10 against armour 20 takes 20 ×
            // 100 / 120 ≈ 16.67 health.
            if (armor >= 0f) amount *= 100f / (100f + armor);
            health -= amount;
            var motor = GetComponent<CharacterMotor>();
            if (motor) motor.velocity += info.force / motor.mass;
            if ((info.damageType.damageType & DamageType.Stun1s) != 0 && health > 0f)
            {
                var stun = GetComponent<SetStateOnHurt>();
                if (stun) stun.SetStun(1f);
            }
            if (health > 0f) return;
            health = 0f;
            if (body) body.Die();
        }
    }

    public sealed class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal }
        public struct HurtBoxAttackHitProcessorArgs
        {
            public DamageInfo damageInfo;
            public Vector3 attackerPosition;
            public HurtBoxAttackHitProcessorArgs(DamageInfo damageInfo, Vector3 attackerPosition) { this.damageInfo = damageInfo; this.attackerPosition = attackerPosition; }
        }
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public short indexInGroup;
        public DamageModifier damageModifier;
        /// <summary>No hit processor rejects anything here.</summary>
        public bool AttackHitRejectsHurtbox(HurtBoxAttackHitProcessorArgs args) => false;
    }

    public sealed class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public sealed class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            bool wasDown;
            public bool justPressed => down && !wasDown;
            internal void Push(bool now) { wasDown = down; down = now; }
        }
        public Vector3 moveVector;
        public Vector3 aimDirection = Vector3.forward;
        public Vector3 aimOrigin { get { var body = GetComponent<CharacterBody>(); return body ? body.aimOrigin : transform.position; } }
        public ButtonState skill1, skill2, skill3, skill4;
        /// <summary>What the player (or the AI) holds; pushed into the button states at each step.</summary>
        internal readonly bool[] held = new bool[4];
        internal void Push() { skill1.Push(held[0]); skill2.Push(held[1]); skill3.Push(held[2]); skill4.Push(held[3]); }
    }

    public sealed class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public GenericSkill GetSkill(SkillSlot slot) => slot == SkillSlot.Primary ? primary : slot == SkillSlot.Secondary ? secondary : slot == SkillSlot.Utility ? utility : slot == SkillSlot.Special ? special : null;
    }

    public sealed class GenericSkill : MonoBehaviour
    {
        public string skillName;
        SkillFamily _skillFamily;
        public int stock;
        public float rechargeStopwatch;
        /// <summary>
        /// This stub always uses the family's first variant; the game takes the variant chosen in
        /// the loadout.
        /// </summary>
        public SkillDef skillDef => _skillFamily && _skillFamily.variants != null && _skillFamily.variants.Length > 0 ? _skillFamily.variants[0].skillDef : null;
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        void Awake() { stock = maxStock; }
        /// <summary>Recharges by baseRechargeInterval; with beginSkillCooldownOnSkillEnd, not while its own state runs.</summary>
        void FixedUpdate()
        {
            var def = skillDef;
            if (!def || stock >= maxStock) { rechargeStopwatch = 0f; return; }
            if (def.beginSkillCooldownOnSkillEnd && OwnStateRunning(def)) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch + 1e-5f < def.baseRechargeInterval) return;
            rechargeStopwatch = 0f;
            stock = Math.Min(maxStock, stock + def.rechargeStock);
        }
        bool OwnStateRunning(SkillDef def) => GetComponents<EntityStateMachine>().Any(m => m.customName == def.activationStateMachineName && m.state is BaseSkillState s && s.activatorSkillSlot == this);
        public bool ExecuteIfReady()
        {
            var def = skillDef;
            if (!def || !def.CanExecute(this)) return false;
            def.OnExecute(this);
            return true;
        }
    }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;
        static EntityState Create(Type type) => (EntityState)Activator.CreateInstance(type);
        /// <summary>Enters initialStateType, or mainStateType when the machine has no initial state.</summary>
        void Start()
        {
            var type = initialStateType.stateType ?? mainStateType.stateType;
            if (state == null && nextState == null && type != null) SetState(Create(type));
        }
        void FixedUpdate()
        {
            if (nextState != null) { var next = nextState; nextState = null; SetState(next); }
            state?.FixedUpdate();
        }
        void SetState(EntityState next)
        {
            next.outer = this;
            state?.OnExit();
            state = next;
            next.OnEnter();
        }
        public void SetNextState(EntityState next) { next.outer = this; nextState = next; }
        public void SetNextStateToMain() => SetNextState(Create(mainStateType.stateType));
        public bool CanInterruptState(InterruptPriority priority)
        {
            var current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= priority;
        }
        public bool SetInterruptState(EntityState next, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(next);
            return true;
        }
    }

    public sealed class NetworkStateMachine : MonoBehaviour { internal EntityStateMachine[] stateMachines = new EntityStateMachine[0]; }

    public sealed class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public void SetStun(float duration)
        {
            foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
            if (targetStateMachine) targetStateMachine.SetNextState(new StunState { duration = duration });
        }
    }

    public sealed class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        internal void OnDeath() { foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle()); }
    }

    /// <summary>Grounded on a flat world: horizontal velocity only, pushed by forces, moved toward the move input.</summary>
    public sealed class CharacterMotor : MonoBehaviour
    {
        public float mass = 100f;
        public Vector3 velocity, moveDirection;
        public bool isGrounded => true;
        internal void Simulate(float dt)
        {
            var body = GetComponent<CharacterBody>();
            velocity.y = 0f;
            transform.position += velocity * dt;
            var target = new Vector3(moveDirection.x, 0f, moveDirection.z) * (body ? body.moveSpeed : 0f);
            var change = target - velocity;
            float step = (body ? body.acceleration : 0f) * dt;
            velocity = change.magnitude <= step ? target : velocity + change.normalized * step;
        }
    }

    public sealed class CharacterDirection : MonoBehaviour { public Vector3 forward = Vector3.forward; }
    public sealed class ModelLocator : MonoBehaviour { public Transform modelTransform; }

    public sealed class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool hideOnDeath;
        }
        public struct LightInfo { }
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public LightInfo[] baseLightInfos = new LightInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public CharacterBody body;
    }

    public sealed class ChildLocator : MonoBehaviour
    {
        public struct NameTransformPair { public string name; public Transform transform; }
        NameTransformPair[] transformPairs = new NameTransformPair[0];
        internal NameTransformPair[] Pairs => transformPairs;
    }

    public sealed class ModelSkinController : MonoBehaviour { public SkinDef[] skins = new SkinDef[0]; }

    public sealed class CharacterCameraParams : ScriptableObject
    {
        public struct CameraData { public float pivotVerticalOffset; public Vector3 idealLocalCameraPos; }
        public CameraData data;
    }
    public sealed class CameraTargetParams : MonoBehaviour { public CharacterCameraParams cameraParams; }

    /// <summary>There is no camera here: no rig exists, and aim rays pass unchanged.</summary>
    public sealed class CameraRigController : MonoBehaviour
    {
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList { get; } = new List<CameraRigController>();
        public LocalUser localUserViewer;
        public Camera sceneCam;
        public static Ray ModifyAimRayIfApplicable(Ray originalRay, GameObject target, out float extraRaycastDistance) { extraRaycastDistance = 0f; return originalRay; }
    }

    public struct DisplayRuleGroup { public ItemDisplayRule[] rules; }
    public struct ItemDisplayRule { public string childName; public Vector3 localPos; }
    public sealed class ItemDisplayRuleSet : ScriptableObject
    {
        public struct KeyAssetRuleGroup { public DisplayRuleGroup displayRuleGroup; }
        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
    }

    public sealed class SkinDefParams : ScriptableObject
    {
        public struct GameObjectActivation { }
        public struct MeshReplacement { }
        public struct ProjectileGhostReplacement { }
        public struct MinionSkinReplacement { }
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public CharacterModel.LightInfo[] lightReplacements;
    }
    public sealed class SkinDef : ScriptableObject
    {
        public string nameToken;
        public GameObject rootObject;
        public Sprite icon;
        public SkinDef[] baseSkins;
        public SkinDefParams skinDefParams, optimizedSkinDefParams;
    }

    public sealed class BuffDef : ScriptableObject
    {
        public bool canStack, isDebuff, isElite;
        public Color buffColor;
        public Sprite iconSprite;
    }

    public sealed class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public bool hidden;
    }

    public sealed class ExpansionDef : ScriptableObject { }
    public sealed class ItemDef : ScriptableObject
    {
        public string nameToken;
        public ItemTier tier;
        public bool hidden;
        public ExpansionDef requiredExpansion;
    }
    public sealed class EquipmentDef : ScriptableObject
    {
        public string nameToken;
        public BuffDef passiveBuffDef;
        public ExpansionDef requiredExpansion;
    }
    public static class ItemCatalog { public static IEnumerable<ItemDef> allItemDefs { get; internal set; } = new ItemDef[0]; }
    public static class EquipmentCatalog
    {
        internal static EquipmentDef[] defs = new EquipmentDef[0];
        public static IEnumerable<EquipmentIndex> allEquipment => Enumerable.Range(0, defs.Length).Select(i => (EquipmentIndex)i);
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => (int)index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
    }

    /// <summary>A master holds the body it spawned; without a player it drives the body from its AISkillDrivers.</summary>
    public sealed class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        internal CharacterBody body;
        void FixedUpdate()
        {
            if (!body || body.isPlayerControlled) return;
            var drivers = GetComponents<AISkillDriver>();
            var input = body.inputBank;
            if (drivers.Length == 0 || !input) return;
            Array.Clear(input.held, 0, 4);
            input.moveVector = Vector3.zero;
            if (!body.healthComponent.alive) return;
            var team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            var enemy = CharacterBody.instances.Where(b => b && b.gameObject.activeInHierarchy && b.healthComponent && b.healthComponent.alive && b.teamComponent && b.teamComponent.teamIndex != team)
                .OrderBy(b => Vector3.Distance(b.transform.position, body.transform.position)).FirstOrDefault();
            if (!enemy) return;
            var toEnemy = enemy.corePosition - body.corePosition;
            float distance = Vector3.Distance(enemy.transform.position, body.transform.position);
            bool sight = !UnityEngine.Physics.Linecast(body.corePosition, enemy.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // Drivers are tried in component order, and the first one whose distance, stock and
            // sight checks pass is used. This stub chooses again on every step and ignores
            // driverUpdateTimerOverride, activationRequiresTargetLoS, shouldSprint and aimType. A
            // driver whose slot has no skill, such as the Chase driver of the Commando master,
            // still aims and moves.
            foreach (var driver in drivers)
            {
                var slot = body.skillLocator ? body.skillLocator.GetSkill(driver.skillSlot) : null;
                if (distance < driver.minDistance || distance > driver.maxDistance) continue;
                if (driver.requireSkillReady && (!slot || !slot.skillDef || slot.stock <= 0 || slot.stock < slot.skillDef.requiredStock)) continue;
                if (driver.selectionRequiresTargetLoS && !sight) continue;
                input.aimDirection = (enemy.corePosition - body.aimOrigin).normalized;
                if (slot) input.held[(int)driver.skillSlot] = true;
                if (driver.movementType == AISkillDriver.MovementType.ChaseMoveTarget)
                    input.moveVector = Vector3.ProjectOnPlane(toEnemy, Vector3.up).normalized * driver.moveInputScale;
                return;
            }
        }
    }

    public sealed class ViewablesCatalog
    {
        public sealed class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; }
        }
    }

    public sealed class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
        public EffectData effectData;
    }
    public sealed class VFXAttributes : MonoBehaviour { }
    public sealed class EffectDef
    {
        public readonly GameObject prefab;
        public bool shouldPool;
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }
    public sealed class EffectData
    {
        public Vector3 origin, start;
        public float scale = 1f;
        public uint genericUInt;
        GameObject networkedObject;
        public void SetNetworkedObjectReference(GameObject obj) => networkedObject = obj;
        public GameObject ResolveNetworkedObjectReference() => networkedObject;
    }
    public static class EffectManager
    {
        /// <summary>An active copy of a registered effect prefab at data.origin, carrying the data; the one host is every peer.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || !ContentManager.allLoadedContentPacks.Any(p => p.pack.effectDefs.Any(d => d.prefab == effectPrefab)))
            {
                Console.WriteLine("[Error  : Unity Log] EffectManager: unregistered effect prefab " + (effectPrefab ? effectPrefab.name : "null"));
                return;
            }
            var copy = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, Quaternion.identity);
            var effect = copy.GetComponent<EffectComponent>();
            if (effect) effect.effectData = effectData;
        }
    }

    public sealed class LocalUser
    {
        public CharacterBody cachedBody { get; internal set; }
        public bool isUIFocused { get; internal set; }
    }
    public static class LocalUserManager { public static readonly List<LocalUser> readOnlyLocalUsersList = new List<LocalUser>(); }

    public static class RoR2Application
    {
        public static event Action onLoad;
        internal static void Load() => onLoad?.Invoke();
        internal static void Clear() => onLoad = null;
    }

    public sealed class Run : MonoBehaviour
    {
        public static Run instance { get; internal set; }
    }

    public static class Language
    {
        public static string GetString(string token) => token != null && LanguageAPI.texts.TryGetValue(token, out var text) ? text : token;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConCommandAttribute : Attribute
    {
        public string commandName, helpText;
        public ConVarFlags flags;
    }
    public struct ConCommandArgs { public CharacterBody senderBody; }

    /// <summary>The two templates the mod asks for, built in code; any other path gives null.</summary>
    public static class LegacyResourcesAPI
    {
        static readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();
        static GameObject holder;
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (loaded.TryGetValue(path, out var cached) && cached) return cached as T;
            if (!holder) { holder = new GameObject("Resources"); holder.SetActive(false); }
            GameObject made = path == "Prefabs/CharacterBodies/CommandoBody" ? CommandoBody() :
                path == "Prefabs/CharacterMasters/CommandoMonsterMaster" ? CommandoMaster() : null;
            if (made) loaded[path] = made;
            return made as T;
        }
        static T Add<T>(GameObject go) where T : Component => go.AddComponent<T>();
        static GameObject Child(GameObject parent, string name, Vector3 position)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = position;
            return child;
        }
        static GameObject CommandoBody()
        {
            var root = new GameObject("CommandoBody");
            root.transform.SetParent(holder.transform, false);
            root.layer = LayerIndex.bodyLayer;
            var body = Add<CharacterBody>(root);
            // A sturdy target: its own plain numbers, enough health to take each of the survivor's skills once.
            body.baseNameToken = "COMMANDO_NAME"; body.baseMaxHealth = 300f; body.baseDamage = 10f; body.baseMoveSpeed = 7f; body.baseAcceleration = 60f;
            var health = Add<HealthComponent>(root);
            Add<TeamComponent>(root); Add<InputBankTest>(root); Add<CharacterMotor>(root); Add<CharacterDirection>(root);
            var kinematic = Add<KinematicCharacterController.KinematicCharacterMotor>(root);
            var capsule = Add<CapsuleCollider>(root); capsule.radius = .5f; capsule.height = 2f;
            kinematic.Capsule = capsule;
            var rigid = Add<Rigidbody>(root); rigid.mass = 100f; rigid.isKinematic = true;
            var locator = Add<SkillLocator>(root);
            var slots = new[] { "Primary", "Secondary", "Utility", "Special" }.Select(n => { var s = Add<GenericSkill>(root); s.skillName = n; return s; }).ToArray();
            locator.primary = slots[0]; locator.secondary = slots[1]; locator.utility = slots[2]; locator.special = slots[3];
            var bodyMachine = Add<EntityStateMachine>(root);
            bodyMachine.customName = "Body"; bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weapon = Add<EntityStateMachine>(root);
            weapon.customName = "Weapon"; weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            Add<NetworkStateMachine>(root).stateMachines = new[] { bodyMachine, weapon };
            var hurt = Add<SetStateOnHurt>(root); hurt.targetStateMachine = bodyMachine; hurt.idleStateMachine = new[] { weapon };
            Add<CharacterDeathBehavior>(root).idleStateMachine = new[] { weapon };
            var cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            cameraParams.name = "CommandoCamera"; cameraParams.data = new CharacterCameraParams.CameraData { pivotVerticalOffset = 1f, idealLocalCameraPos = new Vector3(0f, 0f, -8f) };
            Add<CameraTargetParams>(root).cameraParams = cameraParams;

            var modelBase = Child(root, "ModelBase", new Vector3(0f, -1f, 0f));
            var model = Child(modelBase, "CommandoModel", Vector3.zero);
            Add<ModelLocator>(root).modelTransform = model.transform;
            var characterModel = Add<CharacterModel>(model);
            var group = Add<HurtBoxGroup>(model);
            Add<ChildLocator>(model);
            var mesh = Child(model, "CommandoMesh", Vector3.zero);
            var material = new Material(Shader.Find("Standard")) { name = "CommandoMaterial" };
            var renderer = Add<MeshRenderer>(mesh); renderer.sharedMaterial = material;
            Add<MeshFilter>(mesh).sharedMesh = new Mesh { name = "CommandoMesh" };
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material } };
            characterModel.itemDisplayRuleSet = DisplayRules();
            Add<LODGroup>(model).SetLODs(new[] { new LOD(.1f, new Renderer[] { renderer }) });
            var hurtBoxObject = Child(model, "HurtBox", new Vector3(0f, 1f, 0f));
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            var hurtCapsule = Add<CapsuleCollider>(hurtBoxObject); hurtCapsule.radius = .5f; hurtCapsule.height = 2f;
            var hurtBox = Add<HurtBox>(hurtBoxObject);
            hurtBox.healthComponent = health; hurtBox.hurtBoxGroup = group; hurtBox.isBullseye = true;
            group.hurtBoxes = new[] { hurtBox }; group.mainHurtBox = hurtBox; group.bullseyeCount = 1;
            return root;
        }
        static ItemDisplayRuleSet DisplayRules()
        {
            var rules = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            rules.name = "CommandoDisplayRules";
            (string, Vector3)[] entries = { ("Head", new Vector3(0f, .3f, 0f)), ("Chest", new Vector3(0f, .2f, .1f)), ("ThighL", new Vector3(0f, .4f, .3f)),
                ("HandR", new Vector3(0f, .1f, 0f)), ("Pelvis", new Vector3(.1f, 0f, 0f)), ("Stomach", new Vector3(0f, 0f, .15f)) };
            rules.keyAssetRuleGroups = entries.Select(e => new ItemDisplayRuleSet.KeyAssetRuleGroup
            {
                displayRuleGroup = new DisplayRuleGroup { rules = new[] { new ItemDisplayRule { childName = e.Item1, localPos = e.Item2 } } }
            }).ToArray();
            return rules;
        }
        static GameObject CommandoMaster()
        {
            var root = new GameObject("CommandoMonsterMaster");
            root.transform.SetParent(holder.transform, false);
            Add<CharacterMaster>(root).bodyPrefab = Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            foreach (var (name, slot) in new[] { ("Shoot", SkillSlot.Primary), ("Chase", SkillSlot.None) })
            {
                var driver = Add<AISkillDriver>(root);
                driver.customName = name; driver.skillSlot = slot; driver.maxDistance = 50f; driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            }
            return root;
        }
        internal static void Clear() { loaded.Clear(); holder = null; }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public SerializableEntityStateType activationState;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public float baseRechargeInterval;
        public bool fullRestockOnAssign = true, resetCooldownTimerOnUse, beginSkillCooldownOnSkillEnd, isCombatSkill, cancelSprintingOnActivation, canceledFromSprinting, mustKeyPress, autoHandleLuminousShot;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public Sprite icon;
        EntityStateMachine Machine(GenericSkill slot) => slot.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == activationStateMachineName);
        /// <summary>Enough stock, and the target machine can be interrupted at this skill's priority.</summary>
        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            if (!skillSlot || skillSlot.stock < requiredStock) return false;
            var machine = Machine(skillSlot);
            return machine && machine.CanInterruptState(interruptPriority);
        }
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            if (!Machine(skillSlot).SetInterruptState(InstantiateNextState(skillSlot), interruptPriority)) return;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }
        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = (EntityState)Activator.CreateInstance(activationState.stateType);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }
    }

    public sealed class SkillFamily : ScriptableObject
    {
        public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
        public Variant[] variants = new Variant[0];
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public sealed class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] assets) => items.AddRange(assets);
        public int Length => items.Count;
        internal void Clear() => items.Clear();
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ContentPack
    {
        public string identifier { get; internal set; }
        public NamedAssetCollection<GameObject> bodyPrefabs { get; } = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs { get; } = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs { get; } = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<BuffDef> buffDefs { get; } = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<SkillDef> skillDefs { get; } = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies { get; } = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<Type> entityStateTypes { get; } = new NamedAssetCollection<Type>();
        public NamedAssetCollection<EffectDef> effectDefs { get; } = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<ItemDef> itemDefs { get; } = new NamedAssetCollection<ItemDef>();
        public NamedAssetCollection<EquipmentDef> equipmentDefs { get; } = new NamedAssetCollection<EquipmentDef>();
        static void Copy<T>(NamedAssetCollection<T> from, NamedAssetCollection<T> to) { to.Clear(); to.Add(from.ToArray()); }
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            Copy(src.bodyPrefabs, dest.bodyPrefabs); Copy(src.masterPrefabs, dest.masterPrefabs); Copy(src.survivorDefs, dest.survivorDefs);
            Copy(src.buffDefs, dest.buffDefs); Copy(src.skillDefs, dest.skillDefs); Copy(src.skillFamilies, dest.skillFamilies);
            Copy(src.entityStateTypes, dest.entityStateTypes); Copy(src.effectDefs, dest.effectDefs);
            Copy(src.itemDefs, dest.itemDefs); Copy(src.equipmentDefs, dest.equipmentDefs);
        }
    }

    public readonly struct ReadOnlyContentPack
    {
        internal readonly ContentPack pack;
        internal ReadOnlyContentPack(ContentPack pack) { this.pack = pack; }
        public string identifier => pack.identifier;
        public IEnumerable<GameObject> bodyPrefabs => pack.bodyPrefabs;
        public IEnumerable<GameObject> masterPrefabs => pack.masterPrefabs;
        public IEnumerable<SurvivorDef> survivorDefs => pack.survivorDefs;
        public IEnumerable<BuffDef> buffDefs => pack.buffDefs;
        public IEnumerable<SkillDef> skillDefs => pack.skillDefs;
        public IEnumerable<SkillFamily> skillFamilies => pack.skillFamilies;
        public IEnumerable<Type> entityStateTypes => pack.entityStateTypes;
        public IEnumerable<EffectDef> effectDefs => pack.effectDefs;
        public IEnumerable<ItemDef> itemDefs => pack.itemDefs;
        public IEnumerable<EquipmentDef> equipmentDefs => pack.equipmentDefs;
        /// <summary>Key items and spell books: no pack here has any.</summary>
        public IEnumerable<ScriptableObject> keyItemDefs => Enumerable.Empty<ScriptableObject>();
        public IEnumerable<ScriptableObject> cursedBookSpellDefs => Enumerable.Empty<ScriptableObject>();
    }

    public class ProgressArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float value) => progress = value;
    }
    public sealed class LoadStaticContentAsyncArgs : ProgressArgs { }
    public sealed class FinalizeAsyncArgs : ProgressArgs { }
    public sealed class GetContentPackAsyncArgs : ProgressArgs { public ContentPack output { get; internal set; } }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        public static IEnumerable<ReadOnlyContentPack> allLoadedContentPacks { get; private set; } = new ReadOnlyContentPack[0];
        static void Run(IEnumerator routine) { while (routine.MoveNext()) if (routine.Current is IEnumerator inner) Run(inner); }
        /// <summary>Collects the providers, runs their three steps to the end, and fills the catalogs.</summary>
        internal static void Load()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new List<ReadOnlyContentPack>();
            // Each provider finishes all three steps before the next provider begins. The game
            // runs each step for every provider before starting the next step.
            foreach (var provider in providers)
            {
                Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var pack = new ContentPack();
                Run(provider.GenerateContentPackAsync(new GetContentPackAsyncArgs { output = pack }));
                Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                packs.Add(new ReadOnlyContentPack(pack));
            }
            allLoadedContentPacks = packs.ToArray();
            ItemCatalog.allItemDefs = packs.SelectMany(p => p.itemDefs).ToArray();
            EquipmentCatalog.defs = packs.SelectMany(p => p.equipmentDefs).ToArray();
        }
        internal static void Clear() { collectContentPackProviders = null; allLoadedContentPacks = new ReadOnlyContentPack[0]; ItemCatalog.allItemDefs = new ItemDef[0]; EquipmentCatalog.defs = new EquipmentDef[0]; }
    }
}

namespace RoR2.CharacterAI
{
    public sealed class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy }
        public enum MovementType { ChaseMoveTarget }
        public enum AimType { AtCurrentEnemy }
        public string customName;
        public SkillSlot skillSlot;
        public bool requireSkillReady, selectionRequiresTargetLoS, activationRequiresTargetLoS, shouldSprint;
        public float minDistance, maxDistance = float.PositiveInfinity, driverUpdateTimerOverride = -1f, moveInputScale = 1f;
        public TargetType moveTargetType;
        public MovementType movementType;
        public AimType aimType;
    }
}

namespace RoR2.Networking
{
    /// <summary>Placeholder: the mod imports this namespace but uses none of its types.</summary>
    public static class NetworkNamespace { }
}

namespace RoR2.UI
{
    /// <summary>Placeholder: the mod imports this namespace but uses none of its types.</summary>
    public static class UINamespace { }
}

namespace KinematicCharacterController
{
    public sealed class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            if (!Capsule) return;
            Capsule.radius = radius; Capsule.height = height; Capsule.center = new Vector3(0f, yOffset, 0f);
        }
    }
}
