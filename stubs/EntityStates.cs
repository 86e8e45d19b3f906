// Stand-in for the game's entity states (namespace EntityStates): the state base the mod's skills
// derive from, the idle, main and stun states, and interrupt priorities. Written from the mod's callers.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Stun }

    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public Transform transform => outer.transform;
        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        public InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        public SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        public bool isAuthority { get { var body = characterBody; return !body || body.hasEffectiveAuthority; } }
        public T GetComponent<T>() where T : class => outer.GetComponent<T>();
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
    }

    public class Idle : EntityState { }

    public class BaseSkillState : EntityState
    {
        public GenericSkill activatorSkillSlot;
        /// <summary>Camera and aim presentation: nothing to do without a camera.</summary>
        protected void StartAimMode(float duration, bool snap) { }
        /// <summary>Camera recoil: nothing to do without a camera.</summary>
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
    }

    /// <summary>The main body state: motor input from the input bank, and skills fired from held buttons.</summary>
    public class GenericCharacterMain : EntityState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            var input = inputBank; var motor = characterMotor; var skills = skillLocator;
            if (motor && input) motor.moveDirection = input.moveVector;
            if (!input || !skills) return;
            Fire(skills.primary, input.skill1); Fire(skills.secondary, input.skill2);
            Fire(skills.utility, input.skill3); Fire(skills.special, input.skill4);
        }
        void Fire(GenericSkill slot, InputBankTest.ButtonState button)
        {
            if (!slot || !slot.skillDef) return;
            if (!(slot.skillDef.mustKeyPress ? button.justPressed : button.down)) return;
            if (CanExecuteSkill(slot)) slot.ExecuteIfReady();
        }
        protected virtual bool CanExecuteSkill(GenericSkill skillSlot) => true;
    }

    /// <summary>Where Stun1s puts a body's Body machine; it returns to the main state after the stun.</summary>
    public class StunState : EntityState
    {
        public float duration = 1f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Stun;
    }
}
