/*
 * Per-body component that finds the body's named state machines and latches primary-press edges
 * each frame. In each physics tick it cancels the roll and charge whenever input is disallowed. On
 * the server, it also fires queued afterbeats once their delay passes and ends the poise buff when
 * its timer runs out. Death and destruction clear the queue and cancel both actions.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
namespace Timpanist {
    public sealed class TimpanistController : MonoBehaviour {
        public CharacterBody Body;
        public EntityStateMachine Weapon, Cavalry, BodyMachine;
        public Tuning LeftMode = Tuning.Mid, RightMode = Tuning.Mid;
        public byte VisualMask; public float LeftFlash=-100f,RightFlash=-100f,TuneFlash=-100f,StrokeSpeed=1f,ImpactSoundAt=-100f,RollClock, NextEffectTick, ChargeFlash=-100f,GrandFlash=-100f;
        public bool VisualRolling => VisualMask != 0;
        public bool LastTuneRight, NextRight, PrimaryPressed; public int Cast; public string LastCancellation="";
        bool oldPrimary, focus=true; float chargeUntil; readonly List<PendingBeat> pending=new List<PendingBeat>();
        /// <summary>
        /// Machines are matched by customName. Any that are absent stay null, and later uses check
        /// for null.
        /// </summary>
        void Awake() { Body=GetComponent<CharacterBody>(); foreach(EntityStateMachine m in GetComponents<EntityStateMachine>()) { if(m.customName=="Weapon") Weapon=m; if(m.customName=="Cavalry") Cavalry=m; if(m.customName=="Body") BodyMachine=m; } }
        void Start() { Body.OnBodyDeath += Died; if(Plugin.Diagnostics.Value) gameObject.AddComponent<DevelopmentHarness>(); }
        public Tuning Pitch(bool right) => right ? RightMode : LeftMode;
        void Died(CharacterBody b){ PresentationRagdoll.Release(b); pending.Clear(); CancelRoll("death"); CancelCharge(); }
        public int NextCast() => ++Cast;
        public bool InputAllowed(){
            if(!Body||Body.allSkillsDisabled||!Body.healthComponent||!Body.healthComponent.alive||!BodyMachine||!(BodyMachine.state is TimpanistMain)) return false;
            // The focus and UI checks apply only to the local user controlling this body. Any
            // other body, including remote players, falls through to true.
            if(Body.isPlayerControlled) foreach(LocalUser user in LocalUserManager.readOnlyLocalUsersList) if(user.cachedBody==Body) return focus && !user.isUIFocused;
            return true; }
        void OnApplicationFocus(bool value){ focus=value; if(!value && Body&&Body.hasEffectiveAuthority){CancelRoll("application focus");CancelCharge();} }
        /// <summary>
        /// The rising edge sets PrimaryPressed, which stays set until something clears it. It is
        /// dropped at once if input is disallowed.
        /// </summary>
        void Update(){ if(!Body||!Body.hasEffectiveAuthority||!Body.inputBank) return; bool now=Body.inputBank.skill1.down; PrimaryPressed |= now && !oldPrimary; oldPrimary=now; if(!InputAllowed()) PrimaryPressed=false; }
        void FixedUpdate(){
            if(!Body||!Body.skillLocator) return;
            // A chargeUntil of 0 means no poise timer is running.
            if(NetworkServer.active && chargeUntil>0 && Time.fixedTime>=chargeUntil) EndChargePoise();
            // This runs on every peer, but the cancel calls switch states only where the body has
            // authority.
            if(!InputAllowed()){CancelRoll("body interruption");CancelCharge();}
            if(Body.skillLocator.utility.skillDef!=Content.Charge)CancelCharge();
            if(!NetworkServer.active) return;
            if(!Body.healthComponent.alive) pending.Clear();
            else
            for(int i=pending.Count-1;i>=0;i--){PendingBeat beat=pending[i];if(Time.fixedTime<beat.at)continue;pending.RemoveAt(i);Vector3 point=beat.target&&beat.target.body?beat.target.body.corePosition:beat.point;
                Combat.Area(Body,point,Vector3.forward,CavalryRules.AfterbeatRadius,180f,CavalryRules.AfterbeatDamage,.35f,DamageSource.Utility,beat.crit,false,beat.hit,100f);
                ImpactVisual.Emit(Body,point,Vector3.forward,CavalryRules.AfterbeatRadius,ImpactKind.Afterbeat);}
        }
        /// <summary>
        /// Beats beyond 64 pending are dropped. A beat queued at fixedTime 10 fires on the first
        /// tick at or after 10.32.
        /// </summary>
        public void QueueAfterbeat(HealthComponent target, Vector3 point, bool crit, HashSet<HealthComponent> shared){ if(!NetworkServer.active||pending.Count>=64)return;pending.Add(new PendingBeat{target=target,point=point,crit=crit,at=Time.fixedTime+CavalryRules.AfterbeatDelay,hit=shared});ImpactVisual.Emit(Body,point,Vector3.forward,1.5f,ImpactKind.ChargeContact); }
        /// <summary>
        /// Each call restarts the timer from now, and the buff is added only if it is missing.
        /// </summary>
        public void GrantPoise(float duration,bool charge=false){ if(!NetworkServer.active)return;chargeUntil=Time.fixedTime+duration;if(!Body.HasBuff(Content.Poise))Body.AddBuff(Content.Poise); }
        public void EndChargePoise(){ if(NetworkServer.active&&Body&&Content.Poise&&Body.HasBuff(Content.Poise))Body.RemoveBuff(Content.Poise);chargeUntil=0; }
        public void CancelCharge(){ if(Cavalry&&Cavalry.state is ChargeState&&Body.hasEffectiveAuthority)Cavalry.SetNextStateToMain(); }
        /// <summary>
        /// The reason is recorded and VisualMask is cleared even without authority, so visuals stop
        /// on every peer.
        /// </summary>
        public void CancelRoll(string why){ LastCancellation=why; if(Body&&Body.hasEffectiveAuthority&&Weapon&&Weapon.state is RollState)Weapon.SetNextStateToMain(); VisualMask=0; }
        public void Trace(string evt, string action, GenericSkill slot, float q, float coefficient, float proc, bool crit, int target = 0) { if(Plugin.Diagnostics.Value) Plugin.Log($"TIMP event={evt} action={action} damage={coefficient:R} proc={proc:R} target={target}"); }
        /// <summary>
        /// The handler is unhooked here because Start subscribed it.
        /// </summary>
        void OnDestroy() { if(Body) Body.OnBodyDeath -= Died; pending.Clear(); EndChargePoise(); }
        sealed class PendingBeat { public HealthComponent target; public Vector3 point; public float at; public bool crit; public HashSet<HealthComponent> hit; }
    }
}
