/*
 * Runs a timed forward charge. On entry it picks a flat heading from movement input, aim or
 * facing. On every fixed tick the authority steers that heading toward movement input, sets
 * horizontal velocity from CavalryRules.ChargeSpeed, and ends the state on timeout, blocked input,
 * a changed utility skill or a steep wall ahead. The server sweeps a hit capsule from last tick's
 * front point to this tick's, and the two hit sets persist across ticks for the whole charge.
 * Copies without authority infer the heading from how the body actually moved.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Timpanist
{
    public sealed class ChargeState : BaseSkillState
    {
        /// <summary>
        /// previous is the front point swept from on the last server tick. lastCenter is the body
        /// centre from the last tick, which copies without authority use to derive the heading. The
        /// hit sets live for the whole charge, so Combat.Sweep sees every target already struck.
        /// </summary>
        Vector3 direction, previous, lastCenter; bool stopped, crit; readonly HashSet<HealthComponent> hit=new HashSet<HealthComponent>(), afterbeatHits=new HashSet<HealthComponent>(); float visualTick;
        TimpanistController c; public float Age => fixedAge;
        public override void OnEnter()
        {
            base.OnEnter(); c = GetComponent<TimpanistController>(); c.CancelRoll("charge"); if(isAuthority && !(c.Weapon.state is EntityStates.Idle)) c.Weapon.SetNextStateToMain();
            previous=lastCenter=characterBody.footPosition+Vector3.up*1.1f;
            // A heading that is already set, such as one read in OnDeserialize, is kept. Only a
            // near-zero heading is derived here, projected flat so the charge never tilts.
            if(direction.sqrMagnitude<.1f) direction=Vector3.ProjectOnPlane(inputBank.moveVector.sqrMagnitude>.01f?inputBank.moveVector:inputBank.aimDirection,Vector3.up).normalized;
            if(direction.sqrMagnitude<.1f) direction=transform.forward;
            // previous starts 1.7 units ahead, the same front offset FixedUpdate uses, so the
            // first sweep covers only the ground travelled since entry.
            previous += direction * 1.7f; crit=characterBody.RollCrit(); c.GrantPoise(CavalryRules.ChargeDuration, true); c.ChargeFlash = Time.time; PresentationAudio.Strike(characterBody,false,.45f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Vector3 actual=characterBody.footPosition+Vector3.up*1.1f;
            if(!isAuthority)
            {
                Vector3 sync=Vector3.ProjectOnPlane(actual-lastCenter,Vector3.up);
                // Horizontal moves under 0.01 units (squared .0001) are ignored as jitter. Jumps
                // of 8 units or more (squared 64) are treated as teleports and keep the old
                // heading.
                if(sync.sqrMagnitude>.0001f && sync.sqrMagnitude<64f) direction=sync.normalized;
            }
            lastCenter=actual; Vector3 center=actual+direction*1.7f;
            if(NetworkServer.active)
            {
                // A segment of 8 units or more, such as after a teleport, is not swept. previous
                // still resets, so the next tick sweeps normally.
                if(Vector3.Distance(previous,center)<8f) Combat.Sweep(characterBody,previous,center,1.4f,CavalryRules.ChargeDamage,1f,crit,hit,afterbeatHits);
                previous=center;
            }
            visualTick -= Time.fixedDeltaTime;
            // The lance visual plays every 0.1 s on every machine, not only on the authority.
            if(visualTick<=0f) { visualTick=.1f; ImpactVisual.LocalLance(characterBody,direction); }
            if(!isAuthority) return;
            if(fixedAge >= CavalryRules.ChargeDuration || !c.InputAllowed() || skillLocator.utility.skillDef != Content.Charge) { outer.SetNextStateToMain(); return; }
            Vector3 move = Vector3.ProjectOnPlane(inputBank.moveVector, Vector3.up);
            if(move.sqrMagnitude>.01f) direction=Vector3.RotateTowards(direction,move.normalized,95f*Mathf.Deg2Rad*Time.fixedDeltaTime,0f);
            // This divides out the sprint multiplier so the charge scales from unsprinted speed.
            // For example, moveSpeed 14.5 while sprinting with a multiplier of 1.45 gives 10.
            float baseSpeed=characterBody.moveSpeed/(characterBody.isSprinting?characterBody.sprintingSpeedMultiplier:1f);
            float target=CavalryRules.ChargeSpeed(baseSpeed,fixedAge);
            Vector3 foot=characterBody.footPosition, a=foot+Vector3.up*.5f, b=foot+Vector3.up*1.7f;
            // The cast reaches exactly one tick of travel. A surface whose normal has an upward
            // dot below 0.5 is steeper than 60 degrees, so it counts as a wall and stops the
            // charge. Gentler slopes are ridden over.
            if(Physics.CapsuleCast(a,b,.48f,direction,out RaycastHit hitWorld,target*Time.fixedDeltaTime,LayerIndex.world.mask,QueryTriggerInteraction.Ignore) && Vector3.Dot(hitWorld.normal,Vector3.up)<.5f) { stopped=true; outer.SetNextStateToMain(); return; }
            characterMotor.velocity=new Vector3(direction.x*target,characterMotor.velocity.y,direction.z*target); characterMotor.moveDirection=direction; if(characterDirection) characterDirection.forward=direction;
        }
        /// <summary>
        /// A wall stop leaves zero horizontal speed. Any other exit carries normal moveSpeed along
        /// the heading. Vertical velocity is kept either way.
        /// </summary>
        public override void OnExit() { c.EndChargePoise(); if(isAuthority && characterMotor) { float s=stopped?0:characterBody.moveSpeed; characterMotor.velocity=new Vector3(direction.x*s,characterMotor.velocity.y,direction.z*s); } base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(direction); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); direction=r.ReadVector3(); }
    }
}
