// Stand-in for the game's skills and entity states (RoR2, RoR2.Skills, EntityStates): skill
// slots that run their skill's hooks, and state machines that run their states' OnEnter,
// FixedUpdate, Update and OnExit and take the next state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData { }

        public Type activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, requiredStock = 1, stockToConsume = 1;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual void OnUnassigned(GenericSkill skillSlot) { }
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;

        /// <summary>Enters the activation state on the slot's state machine and spends stock.</summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var state = EntityStateCatalog.InstantiateState(activationState);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            skillSlot.stateMachine.SetInterruptState(state, interruptPriority);
            skillSlot.DeductStock(stockToConsume);
        }
    }
}

namespace RoR2
{
    public class GenericSkill : MonoBehaviour
    {
        SkillDef _skillDef;
        /// <summary>
        /// Stock never recharges over time here: nothing reads the recharge interval, cooldownScale
        /// or flatCooldownReduction, and only DeductStock, AddOneStock and assigning a skill change
        /// the stock. The game's skill slots regain stock as their cooldown runs.
        /// </summary>
        public int stock;
        public float cooldownScale = 1f, flatCooldownReduction;
        public SkillDef.BaseSkillInstanceData skillInstanceData;
        public EntityStateMachine stateMachine;

        /// <summary>Setting a skill unassigns the old one and assigns the new one, full of stock.</summary>
        public SkillDef skillDef
        {
            get => _skillDef;
            set
            {
                _skillDef?.OnUnassigned(this);
                skillInstanceData = null;
                _skillDef = value;
                if (value == null) return;
                skillInstanceData = value.OnAssigned(this);
                stock = maxStock;
            }
        }

        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public int maxStock => _skillDef ? _skillDef.baseMaxStock : 0;
        public bool IsReady() => _skillDef && _skillDef.IsReady(this);
        public void DeductStock(int count) => stock = Math.Max(0, stock - count);
        public void AddOneStock() => stock = Math.Min(maxStock, stock + 1);

        public bool ExecuteIfReady()
        {
            if (!IsReady()) return false;
            _skillDef.OnExecute(this);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanApplyAmmoPack() => stock < maxStock;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill[] allSkills => GetComponents<GenericSkill>();

        /// <summary>The pick-up of an ammo pack: a stock for each slot that takes it.</summary>
        public void ApplyAmmoPack()
        {
            foreach (var skill in allSkills)
                if (skill.CanApplyAmmoPack())
                    skill.AddOneStock();
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public Type initialStateType, mainStateType = typeof(Idle);
        public EntityState state { get; private set; }
        EntityState nextState;

        public void SetState(EntityState newState)
        {
            nextState = null;
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        public void SetNextState(EntityState newState) => nextState = newState;
        /// <summary>
        /// The main state is made directly with Activator, so no EntityStateConfiguration values
        /// reach it; the game builds it through its state catalog instead.
        /// </summary>
        public void SetNextStateToMain() => SetNextState((EntityState)Activator.CreateInstance(mainStateType));
        public bool SetInterruptState(EntityState newState, InterruptPriority priority)
        {
            if (state != null && state.GetMinimumInterruptPriority() > priority) return false;
            SetState(newState);
            return true;
        }

        /// <summary>Starts in the prefab's initial state where it has one, else in main.</summary>
        void Awake() => SetState((EntityState)Activator.CreateInstance(initialStateType ?? mainStateType));

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state.fixedAge += Time.fixedDeltaTime;
            state.FixedUpdate();
            if (nextState != null) SetState(nextState);
        }

        void Update() => state.Update();
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Frozen, Death }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;

        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CameraTargetParams cameraTargetParams => GetComponent<CameraTargetParams>();
        public bool isAuthority => Util.HasEffectiveAuthority(gameObject);

        public T GetComponent<T>() => outer.GetComponent<T>();
        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        public static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f, damageStat, critStat;

        public override void OnEnter()
        {
            if (characterBody)
            {
                attackSpeedStat = characterBody.attackSpeed;
                damageStat = characterBody.damage;
                critStat = characterBody.crit;
            }
        }

        public bool RollCrit() => Util.CheckRoll(critStat, characterBody.master);
        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;

        /// <summary>Whether the key of the activating skill slot is held.</summary>
        public bool IsKeyDownAuthority()
        {
            // The key is chosen by the slot's position among the body's GenericSkill components.
            // For example, the third component reads skill3, and a fifth component or a slot that
            // isn't found gives false. The game maps the slot through the skill locator's named
            // slots.
            var skills = skillLocator.allSkills;
            int index = Array.IndexOf(skills, activatorSkillSlot);
            return index switch
            {
                0 => inputBank.skill1.down,
                1 => inputBank.skill2.down,
                2 => inputBank.skill3.down,
                3 => inputBank.skill4.down,
                _ => false,
            };
        }
    }

    /// <summary>Fires one bullet built from its fields on enter, then leaves after its duration.</summary>
    public class GenericBulletBaseState : BaseState
    {
        public float baseDuration = 0.1f, damageCoefficient = 1f, procCoefficient = 1f, force, maxDistance = 256f, bulletRadius, minSpread, maxSpread;
        public int bulletCount = 1;
        public string muzzleName;
        public GameObject muzzleFlashPrefab, tracerEffectPrefab, hitEffectPrefab;
        protected float duration;

        public virtual void ModifyBullet(BulletAttack bulletAttack) { }

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            Ray aimRay = GetAimRay();
            if (muzzleFlashPrefab) EffectManager.SimpleMuzzleFlash(muzzleFlashPrefab, gameObject, muzzleName, false);
            if (!isAuthority) return;
            var bullet = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                damage = damageCoefficient * damageStat,
                force = force,
                procCoefficient = procCoefficient,
                maxDistance = maxDistance,
                radius = bulletRadius,
                minSpread = minSpread,
                maxSpread = maxSpread,
                bulletCount = (uint)bulletCount,
                isCrit = RollCrit(),
                muzzleName = muzzleName,
                tracerEffectPrefab = tracerEffectPrefab,
                hitEffectPrefab = hitEffectPrefab,
            };
            ModifyBullet(bullet);
            bullet.Fire();
        }

        public override void FixedUpdate()
        {
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
    }

    public class SpawnTeleporterState : BaseState
    {
        public static float initialDelay = 0.5f;
        public static string soundString = "Play_UI_teleporter_spawn";
    }
}
