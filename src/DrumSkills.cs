/*
 * Defines the drum skills: alternating single strokes, a held roll and a two-drum grand accent,
 * plus a short particle burst at a drum head. It also defines a main state that gates every skill
 * on the controller, and skill defs that decide when a skill may start. The drum skill def builds
 * each StrokeState with its side, attack speed and cast id, then flips the side for the next
 * press. Each attack state resolves once at its contact time: damage only on the server, sound and
 * visuals on every instance. Only the authority ends a state.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Timpanist
{
    public sealed class StrokeState : BaseSkillState
    {
        public bool right; public Tuning mode = Tuning.Mid; public float attackSpeed = 1f; public int castId;
        TimpanistController c; bool fired;
        public override void OnEnter() { base.OnEnter(); c = GetComponent<TimpanistController>(); c.VisualMask = 0; c.StrokeSpeed = attackSpeed; if(right) c.RightFlash = Time.time; else c.LeftFlash = Time.time; StartAimMode(2f, false); }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The fired latch makes contact happen once. If input is blocked at that moment, the
            // whole strike is skipped but still latched, so it cannot fire later.
            if(!fired && fixedAge >= CavalryRules.ContactTime(attackSpeed)) { fired = true; if(c.InputAllowed()) {
                if(NetworkServer.active) Combat.Strike(characterBody, mode, right);
                // Presentation errors are logged and swallowed, so recoil and the normal state
                // exit still run.
                try { PresentationAudio.Strike(characterBody, right, 1f); PressureVisual.Emit(characterBody, Tuning.Mid, CavalryRules.StrikeRange, true, 1f); SonicBurst.AtDrum(characterBody, right, Tuning.Mid); } catch(System.Exception ex){ Plugin.Log("Strike presentation: " + ex.Message); }
                if(isAuthority) AddRecoil(-1.2f, -.6f, -.3f, .3f); } }
            if(isAuthority && (!c.InputAllowed() || fixedAge >= CavalryRules.StrikeDuration(attackSpeed))) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(right); w.Write(attackSpeed); w.Write(castId); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); right = r.ReadBoolean(); attackSpeed = r.ReadSingle(); castId = r.ReadInt32(); }
    }

    public sealed class RollState : BaseSkillState
    {
        TimpanistController c; float visualTick;
        public override void OnEnter() { base.OnEnter(); c = GetComponent<TimpanistController>(); c.VisualMask = 1; c.RollClock = Time.time; StartAimMode(2f, false); }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The roll stops when input is blocked, when the secondary slot no longer holds the
            // Right skill, or when RollDuration has elapsed.
            bool stop = !c.InputAllowed() || skillLocator.secondary.skillDef != Content.Right || fixedAge >= CavalryRules.RollDuration;
            // Only the authority also ends the roll when the secondary button is released.
            if(isAuthority && (!inputBank.skill2.down || stop)) { outer.SetNextStateToMain(); return; }
            // Copies without authority only hide the roll visual here and wait for the authority's
            // exit to reach them.
            if(stop) { c.VisualMask = 0; return; }
            c.VisualMask = 1;
            // The next tick time lives on the controller, not the state, so re-entering the roll
            // cannot land a damage tick sooner than RollTick after the previous one.
            if(NetworkServer.active && Time.fixedTime >= c.NextEffectTick) { c.NextEffectTick = Time.fixedTime + CavalryRules.RollTick; Combat.Roll(characterBody); }
            visualTick -= Time.fixedDeltaTime;
            // Adding .25 instead of resetting keeps the pulse cadence from drifting when a frame
            // overshoots.
            if(visualTick <= 0f) { visualTick += .25f; PressureVisual.Emit(characterBody, Tuning.Low, CavalryRules.RollRange, false, 1f); }
        }
        public override void OnExit() { if(c) c.VisualMask = 0; base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public sealed class GrandAccentState : BaseSkillState
    {
        TimpanistController c; float speed; bool fired;
        /// <summary>
        /// Attack speed is sampled once on entry, so both the contact time and the exit time use
        /// the same value.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); c = GetComponent<TimpanistController>(); c.CancelCharge(); c.VisualMask = 0; speed = Rules.Speed(characterBody.attackSpeed); c.StrokeSpeed=speed; c.LeftFlash=c.RightFlash=c.GrandFlash=Time.time; StartAimMode(2f,false); }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // A fresh hit set is made for this single cast, so nothing carries over from earlier
            // accents.
            if(!fired && fixedAge >= CavalryRules.ContactTime(speed)) { fired=true; if(c.InputAllowed()) { Ray a=Combat.Aim(characterBody); if(NetworkServer.active) { Combat.Area(characterBody,a.origin,a.direction,CavalryRules.GrandRange,CavalryRules.GrandAngle,CavalryRules.GrandDamage,1f,DamageSource.Special,characterBody.RollCrit(),true,new System.Collections.Generic.HashSet<HealthComponent>(),10f); ImpactVisual.Emit(characterBody,a.origin,a.direction,CavalryRules.GrandRange,ImpactKind.Grand); } PresentationAudio.Strike(characterBody,false,.85f); PresentationAudio.Strike(characterBody,true,.85f); SonicBurst.AtDrum(characterBody,false,Tuning.High); SonicBurst.AtDrum(characterBody,true,Tuning.High); if(isAuthority)AddRecoil(-2.2f,-1.4f,-.5f,.5f); } }
            // The exit time is .8/speed with a floor of .22 s. For example, speed 2 gives .4 s,
            // and speed 5 gives .16 s, which is raised to .22 s.
            if(isAuthority && (!c.InputAllowed()||fixedAge>=Mathf.Max(.22f,.8f/speed))) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public sealed class SonicBurst : MonoBehaviour
    {
        /// <summary>
        /// Eight diamonds, each with 6 vertices and 8 triangles (24 indices).
        /// </summary>
        readonly Vector3[] vertices=new Vector3[8*6]; readonly int[] triangles=new int[8*24]; Mesh mesh; Material material; float age;
        public static void AtDrum(CharacterBody body, bool right, Tuning pitch)
        {
            if(!body.modelLocator || !body.modelLocator.modelTransform || !PressureVisual.Template) return;
            // Every call scans all model children by name. If there is no matching strike bone or
            // template, no burst is made.
            Transform strike = null; foreach(Transform t in body.modelLocator.modelTransform.GetComponentsInChildren<Transform>()) if(t.name == (right?"HeadStrikeR":"HeadStrikeL")) { strike=t; break; }
            if(!strike) return;
            // Per diamond, vertices 0/1 are ±x, 2/3 are ±y and 4/5 are ±z. The pattern fans four
            // triangles around the +z tip and four around the −z tip to form an octahedron, and
            // d*6 offsets each diamond into its own vertex block.
            var obj=new GameObject("TimpanistContactParticles"); obj.transform.position=strike.position; var burst=obj.AddComponent<SonicBurst>(); burst.material=PressureVisual.CreateMaterial(PressureVisual.ColorFor(pitch)); burst.mesh=new Mesh{name="TimpanistContactDiamonds"}; obj.AddComponent<MeshFilter>().sharedMesh=burst.mesh; obj.AddComponent<MeshRenderer>().sharedMaterial=burst.material; int[] pattern={0,2,4,2,1,4,1,3,4,3,0,4,2,0,5,1,2,5,3,1,5,0,3,5}; for(int d=0; d<8; d++) for(int i=0; i<24; i++) burst.triangles[d*24+i]=pattern[i]+d*6; burst.Draw();
        }
        /// <summary>
        /// The burst lives .24 s and rebuilds its mesh every rendered frame until then.
        /// </summary>
        void Update() { age += Time.deltaTime; if(age>.24f) { Destroy(gameObject); return; } Draw(); }
        /// <summary>
        /// Diamonds sit at 45-degree steps on a ring of radius age, rising .7×age, and shrink from
        /// a half-size of .04 to 0 at .24 s. For example, at age .12 the radius is .12, the height
        /// .084 and the half-size .02.
        /// </summary>
        void Draw() { for(int i=0;i<8;i++){float a=i*Mathf.PI/4f; Vector3 c=new Vector3(Mathf.Cos(a)*age, age*.7f, Mathf.Sin(a)*age); float s=.04f*(1f-age/.24f); vertices[i*6]=c+Vector3.right*s;vertices[i*6+1]=c-Vector3.right*s;vertices[i*6+2]=c+Vector3.up*s;vertices[i*6+3]=c-Vector3.up*s;vertices[i*6+4]=c+Vector3.forward*s;vertices[i*6+5]=c-Vector3.forward*s;}mesh.vertices=vertices;mesh.triangles=triangles;mesh.RecalculateNormals();mesh.RecalculateBounds(); }
        /// <summary>
        /// The mesh and material are created per burst, so each burst destroys its own.
        /// </summary>
        void OnDestroy() { if(mesh) Destroy(mesh); if(material) Destroy(material); }
    }

    public sealed class TimpanistMain : GenericCharacterMain
    {
        TimpanistController c;
        public override void OnEnter() { base.OnEnter(); c = GetComponent<TimpanistController>(); }
        /// <summary>
        /// With no controller, only the base rules apply.
        /// </summary>
        protected override bool CanExecuteSkill(GenericSkill skill) => (!c || c.InputAllowed()) && base.CanExecuteSkill(skill);
        /// <summary>
        /// PrimaryPressed is cleared after every main tick, so it holds for one tick only.
        /// </summary>
        public override void FixedUpdate() { base.FixedUpdate(); if(c) c.PrimaryPressed=false; }
    }

    public sealed class DrumSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill slot)
        {
            var c = slot.GetComponent<TimpanistController>();
            if(!c || !c.InputAllowed()) return false;
            if(c.Weapon.state is RollState) return false;
            // During a charge, a stroke may start only if ChargeCancel accepts the current primary
            // press and the charge's age.
            if(c.Cavalry.state is ChargeState charge && !CavalryRules.ChargeCancel(slot.GetComponent<InputBankTest>().skill1.justPressed, charge.Age)) return false;
            return base.CanExecute(slot);
        }
        protected override EntityStates.EntityState InstantiateNextState(GenericSkill slot) => new StrokeState { right=slot.GetComponent<TimpanistController>().NextRight, mode=Tuning.Mid, attackSpeed=Rules.Speed(slot.GetComponent<TimpanistController>().Body.attackSpeed), castId=slot.GetComponent<TimpanistController>().NextCast(), activatorSkillSlot=slot };
        /// <summary>
        /// The side flips only after a successful execution, so strokes alternate left and right.
        /// Starting a stroke also cancels any charge.
        /// </summary>
        public override void OnExecute(GenericSkill slot) { base.OnExecute(slot); var c = slot.GetComponent<TimpanistController>(); c.NextRight = !c.NextRight; c.CancelCharge(); }
    }

    public sealed class RollSkillDef : SkillDef
    {
        /// <summary>
        /// A roll cannot start during a charge or while a roll is already running.
        /// </summary>
        public override bool CanExecute(GenericSkill slot) { var c=slot.GetComponent<TimpanistController>(); return c && c.InputAllowed() && !(c.Cavalry.state is ChargeState) && !(c.Weapon.state is RollState) && base.CanExecute(slot); }
    }
}
