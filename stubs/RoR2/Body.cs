// Stand-in for the game's bodies and their parts (RoR2): CharacterBody, CharacterMaster,
// HealthComponent, InputBankTest, Inventory, the model's locators and hurtboxes, buffs and items,
// teams, map zones and the small utilities that the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    public enum ProcType { BleedOnHit = 5 }
    public enum DamageColorIndex { Default }

    public class ItemDef : ScriptableObject { }
    public class BuffDef : ScriptableObject
    {
        static int count;
        /// <summary>
        /// buffIndex comes from the order in which BuffDefs are built in this stub, counting up
        /// from zero; in the game the buff catalog assigns it.
        /// </summary>
        public readonly BuffIndex buffIndex = (BuffIndex)count++;
    }
    public enum BuffIndex { None = -1 }

    public static class RoR2Content
    {
        public static class Items { public static readonly ItemDef JumpBoost = new() { name = "JumpBoost" }; }
        public static class Buffs { public static readonly BuffDef HiddenInvincibility = new() { name = "HiddenInvincibility" }; }
    }

    public static class DLC2Content
    {
        public static class Items { public static readonly ItemDef IncreasePrimaryDamage = new() { name = "IncreasePrimaryDamage" }; }
        public static class Buffs { public static readonly BuffDef DisableAllSkills = new() { name = "DisableAllSkills" }; }
    }

    public struct ProcChainMask
    {
        uint mask;
        public void AddProc(ProcType proc) => mask |= 1u << (int)proc;
        public bool HasProc(ProcType proc) => (mask & (1u << (int)proc)) != 0;
    }

    public class Inventory : MonoBehaviour
    {
        public readonly Dictionary<ItemDef, int> items = new();
        public int GetItemCountEffective(ItemDef item) => items.GetValueOrDefault(item);
    }

    public class PlayerCharacterMasterController : MonoBehaviour { }

    public class CharacterMaster : MonoBehaviour
    {
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public Inventory inventory => GetComponent<Inventory>();
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public Vector3 position;
        public ProcChainMask procChainMask;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public bool isInFrozenState;
        public readonly List<DamageInfo> damageTaken = new();
        public void TakeDamage(DamageInfo damageInfo)
        {
            damageTaken.Add(damageInfo);
            // In this stub the raw damage is subtracted with no armour and no crit multiplier,
            // unlike the game's health component, which applies both.
            health -= damageInfo.damage;
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown, hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            /// <summary>The player's input for this frame.</summary>
            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        public Vector3 aimDirection = Vector3.forward, moveVector;
        public Vector2 rawMoveData;
        public ButtonState jump, skill1, skill2, skill3, skill4;
        public Vector3 aimOrigin => transform.position;
        public Ray GetAimRay() => new(aimOrigin, aimDirection);
    }

    public class SfxLocator : MonoBehaviour
    {
        public string deathSound;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public Collider collider => GetComponent<Collider>();
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        public int hurtBoxesDeactivatorCounter;
        public void SetHurtboxesActive(bool active)
        {
            foreach (var hurtBox in hurtBoxes)
                hurtBox.gameObject.SetActive(active);
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct HurtBoxInfo
        {
            public Transform transform;
            public HurtBoxInfo(HurtBox hurtBox) => transform = hurtBox.transform;
        }
        public HurtBoxInfo[] hurtBoxInfos = new HurtBoxInfo[0];
        public readonly List<TemporaryOverlayInstance> temporaryOverlays = new();
    }

    public class CharacterBody : MonoBehaviour
    {
        public BodyIndex bodyIndex = BodyIndex.None;
        public GameObject _defaultCrosshairPrefab;
        public uint skinIndex;
        public float radius = 1f, moveSpeed = 7f, baseMoveSpeed = 7f, acceleration = 80f;
        public float damage = 12f, crit = 1f, attackSpeed = 1f;
        public int maxJumpCount = 1;
        public bool isSprinting;
        public readonly Dictionary<BuffDef, float> buffs = new();
        public int increasePrimaryDamageStacks;
        public Transform modelChangedTo;

        public CharacterMaster master;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Inventory inventory => master ? master.inventory : null;
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public SfxLocator sfxLocator => GetComponent<SfxLocator>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public HurtBoxGroup hurtBoxGroup => modelLocator?.modelTransform?.GetComponent<HurtBoxGroup>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public Vector3 aimOrigin => inputBank.aimOrigin;

        public bool HasBuff(BuffDef buff) => buffs.ContainsKey(buff);
        public bool HasBuff(BuffIndex buff) => buffs.Keys.Any(b => b.buffIndex == buff);
        /// <summary>
        /// In this stub the duration is stored but never counts down, so the buff stays on; in the
        /// game a timed buff wears off when its time runs out.
        /// </summary>
        public void AddTimedBuff(BuffDef buff, float duration) => buffs[buff] = duration;
        public void AddIncreasePrimaryDamageStack() => increasePrimaryDamageStacks++;
        public void OnSkillActivated(GenericSkill skill) { }
        public void OnModelChanged(Transform modelTransform) => modelChangedTo = modelTransform;
    }

    public static class Util
    {
        public static readonly System.Random random = new();
        /// <summary>Rolls a percent chance; luck from the master is not counted here.</summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null) => percentChance > 0f && random.NextDouble() * 100.0 < percentChance;
        /// <summary>
        /// In this stub only hasAuthority counts; in the game the server also has effective
        /// authority over an object that no client owns.
        /// </summary>
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity) => networkIdentity && networkIdentity.hasAuthority;
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());
        public static uint PlaySound(string soundString, GameObject gameObject) => string.IsNullOrEmpty(soundString) ? 0 : AkSoundEngine.PostEvent(soundString, gameObject);
        /// <summary>
        /// In this stub attackSpeedStat is ignored and the sound plays unchanged, whereas the game
        /// also sets the attack-speed RTPC from it.
        /// </summary>
        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) => PlaySound(soundString, gameObject);
        public static float CalculateAttackSpeedRtpcValue(float attackSpeedStat) => MathF.Log(attackSpeedStat, 2f) * 100f;
    }

    public static class InstanceTracker
    {
        static class Of<T> { internal static readonly List<T> list = new(); }
        public static void Add<T>(T instance) => Of<T>.list.Add(instance);
        public static void Remove<T>(T instance) => Of<T>.list.Remove(instance);
        public static List<T> GetInstancesList<T>() => Of<T>.list;
    }

    public static class GetComponentsCache<T>
    {
        public static List<T> RequestBuffer() => new();
        public static void ReturnBuffer(List<T> buffer) => buffer.Clear();
    }

    public static class LayerIndex
    {
        public struct LayerInfo { public LayerMask collisionMask; }
        /// <summary>
        /// In this stub every layer's mask has all bits set, so each layer collides with all
        /// others, unlike the game's masks, which differ by layer.
        /// </summary>
        public static readonly int[] collisionMasks = Enumerable.Repeat(~0, 32).ToArray();
        public static LayerInfo projectile = new() { collisionMask = ~0 };
    }

    public static class HGPhysics
    {
        public static int OverlapBox(out Collider[] results, Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query)
        {
            results = Physics.OverlapBox(center, halfExtents, orientation, layerMask, query);
            return results.Length;
        }
        public static void ReturnResults(Collider[] results) { }
    }

    public class LocalUser
    {
        public GameObject cachedBodyObject;
    }

    public static class LocalUserManager
    {
        public static readonly LocalUser firstLocalUser = new();
        public static LocalUser GetFirstLocalUser() => firstLocalUser;
    }

    public class JumpVolume : MonoBehaviour { }

    /// <summary>Sends a body that leaves the map (or enters a kick-out zone) back onto it.</summary>
    public class MapZone : MonoBehaviour
    {
        public enum TriggerType { TriggerExit, TriggerEnter }
        public enum ZoneType { OutOfBounds, KickOutPlayers }
        public TriggerType triggerType;
        public ZoneType zoneType;
        public Vector3 teleportPosition;

        public bool IsPointInsideMapZone(Vector3 point)
        {
            var box = GetComponent<Collider>();
            Vector3 min = box.min, max = box.max;
            return point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;
        }

        /// <summary>The host's part: a body's collider meets the zone's trigger.</summary>
        public void OnTrigger(bool enter, Collider other)
        {
            if ((triggerType == TriggerType.TriggerEnter) == enter && other.TryGetComponent(out CharacterBody body))
                TeleportBody(body);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportBody(CharacterBody characterBody)
        {
            if (!Physics.GetIgnoreLayerCollision(gameObject.layer, characterBody.gameObject.layer))
            {
                characterBody.transform.position = teleportPosition;
                if (characterBody.rigidbody) characterBody.rigidbody.velocity = Vector3.zero;
            }
        }
    }
}

namespace RoR2
{
    public struct PhysForceInfo
    {
        public Vector3 force;
        public int _flags;
    }

    public interface IPhysMotor
    {
        float mass { get; }
        Vector3 velocityAuthority { get; set; }
        void ApplyForceImpulse(in PhysForceInfo physForceInfo);
    }

    public interface IDisplacementReceiver
    {
        void AddDisplacement(Vector3 displacement);
    }
}

namespace KinematicCharacterController
{
    /// <summary>The character controller that the game's other bodies use; the ESF body brings
    /// its own motor instead.</summary>
    internal class KinematicCharacterMotor { }
}

namespace RoR2.CharacterAI
{
    /// <summary>The game's AI that drives a master without a player.</summary>
    internal class BaseAI { }
}
