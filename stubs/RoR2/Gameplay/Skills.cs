// Stand-in for the game: skills and inputs (SkillSlot, GenericSkill with stock, recharge and overrides, SkillLocator,
// InputBankTest) and EntityStateMachine.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// A skill uses its base SkillDef until overrides exist; then the latest override with the
    /// highest priority wins, and any change refills stock to maxStock, which is base stock plus
    /// the body bonus. Below max, FixedUpdate adds rechargeStock each time the stopwatch passes the
    /// base interval times cooldownScale. ExecuteIfReady spends stockToConsume and queues the
    /// activation state on the machine whose customName matches the skill. EntityStateMachine
    /// applies a queued state on its next FixedUpdate, exiting the old state first.
    /// </summary>
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Upgrade = 1 }
        struct Override { public object source; public SkillDef skillDef; public SkillOverridePriority priority; }
        public string skillName;
        public bool hideInLoadoutSelect;
        public SkillFamily _skillFamily;
        public float cooldownScale = 1;
        public int stock;
        readonly List<Override> overrides = new List<Override>();
        float rechargeStopwatch;
        public SkillFamily skillFamily { get => _skillFamily; set => _skillFamily = value; }
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public int maxStock { get; private set; }
        public int bonusStockFromBody { get; private set; }
        public CharacterBody characterBody { get; private set; }
        public EntityStateMachine stateMachine
        {
            get { foreach (var machine in GetComponents<EntityStateMachine>()) if (skillDef && machine.customName == skillDef.activationStateMachineName) return machine; return null; }
        }

        // A skill takes its family's default as base skill when it wakes, or when it starts if the family came later.
        void Awake() { characterBody = GetComponent<CharacterBody>(); Start(); }
        void Start() { if (!baseSkill && skillFamily) SetBaseSkill(skillFamily.defaultSkillDef); }
        void SetBaseSkill(SkillDef def) { baseSkill = def; Refresh(); }
        // The newest override of the highest priority wins over the base skill.
        public void SetSkillOverride(object source, SkillDef def, SkillOverridePriority priority) { overrides.Add(new Override { source = source, skillDef = def, priority = priority }); Refresh(); }
        public void UnsetSkillOverride(object source, SkillDef def, SkillOverridePriority priority)
        {
            int i = overrides.FindIndex(o => o.source == source && o.skillDef == def && o.priority == priority);
            if (i >= 0) { overrides.RemoveAt(i); Refresh(); }
        }
        void Refresh()
        {
            SkillDef next = baseSkill; var best = (SkillOverridePriority)(-1);
            foreach (var o in overrides) if (o.priority >= best) { best = o.priority; next = o.skillDef; }
            if (next == skillDef) return;
            skillDef = next;
            RecalculateMaxStock(); stock = maxStock; rechargeStopwatch = 0;
        }
        public void SetBonusStockFromBody(int newBonusStock) { bonusStockFromBody = newBonusStock; RecalculateMaxStock(); }
        void RecalculateMaxStock() { maxStock = skillDef ? skillDef.baseMaxStock + bonusStockFromBody : 0; stock = Math.Min(stock, maxStock); }
        public float GetFinalRechargeInterval() => skillDef ? skillDef.baseRechargeInterval * cooldownScale : 0;
        public bool IsReady() => skillDef && stock >= skillDef.requiredStock;
        // Spends stock, asks the state machine for the activation state and reports the activation to the body.
        public bool ExecuteIfReady()
        {
            if (!IsReady()) return false;
            stock -= skillDef.stockToConsume;
            if (stateMachine && skillDef.activationState.stateType != null) stateMachine.SetNextState(EntityState.Create(skillDef.activationState.stateType));
            if (characterBody) characterBody.OnSkillActivated(this);
            return true;
        }
        void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) { rechargeStopwatch = 0; return; }
            rechargeStopwatch += Time.fixedDeltaTime;
            float interval = GetFinalRechargeInterval();
            if (rechargeStopwatch >= interval) { rechargeStopwatch -= interval; stock = Math.Min(maxStock, stock + skillDef.rechargeStock); }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public class InputBankTest : MonoBehaviour
    {
        /// <summary>
        /// Only the current state is kept, whereas the game's ButtonState also remembers the
        /// previous frame to give justPressed and justReleased.
        /// </summary>
        public struct ButtonState { public bool down; public void PushState(bool newState) => down = newState; }
        public ButtonState sprint, skill1, skill2, skill3, skill4;
        public Vector3 moveVector;
        Vector3 _aimDirection = Vector3.forward;
        public Vector3 aimDirection { get => _aimDirection; set => _aimDirection = value.normalized; }
        public Vector3 aimOrigin => transform.position;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType = new SerializableEntityStateType(typeof(Idle));
        public EntityState state { get; private set; }
        EntityState nextState;
        void Start() { if (state == null) SetState(EntityState.Create(initialStateType.stateType)); }
        public void SetNextState(EntityState newNextState) => nextState = newNextState;
        public void SetState(EntityState newState) => global::On.RoR2.EntityStateMachine.SetStateChain((self, s) => self.SetStatePlain(s))(this, newState);
        void SetStatePlain(EntityState newState)
        {
            if (newState == null) return;
            nextState = null; state?.OnExit(); state = newState; newState.outer = this; newState.OnEnter();
        }
        void FixedUpdate() { if (nextState != null) SetState(nextState); state?.FixedUpdate(); }
    }
}
