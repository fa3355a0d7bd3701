// Stand-in for the game's attacks, effects and projectiles (RoR2, RoR2.Projectile): bullets cast
// against the colliders' bounds, blasts that hurt the health components within their radius,
// effects that are recorded (nothing is drawn), and projectiles fired from their prefabs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum AttackerFiltering { Default, NeverHitSelf }

    public struct DamageTypeCombo
    {
        public uint damageType;
        public static DamageTypeCombo GenericPrimary => new() { damageType = 1 };
    }

    public class EffectData
    {
        public Vector3 origin;
        public float scale = 1f;
        public Quaternion rotation = Quaternion.identity;
    }

    public class EffectComponent : MonoBehaviour
    {
        public string soundName;
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium }
        public VFXPriority vfxPriority;
    }

    public static class EffectManager
    {
        public static readonly List<(GameObject prefab, EffectData data)> spawned = new();
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) => spawned.Add((effectPrefab, effectData));
        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = obj.transform.position }, transmit);
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient;
        public bool crit;
        public FalloffModel falloffModel;
        public AttackerFiltering attackerFiltering;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;

        /// <summary>Hurts each health component within the radius, not the attacker's team;
        /// linear falloff scales the damage by the distance.</summary>
        public void Fire()
        {
            // In this stub a target is any HealthComponent whose transform is within the radius,
            // and baseForce and procCoefficient are not used, unlike the game's blast, which also
            // pushes what it hits.
            foreach (var health in UnityEngine.Object.FindObjectsOfType<HealthComponent>())
            {
                float distance = Vector3.Distance(health.transform.position, position);
                if (distance > radius || (health.gameObject == attacker && attackerFiltering == AttackerFiltering.NeverHitSelf)) continue;
                if (teamIndex != TeamIndex.None && health.TryGetComponent(out TeamComponent team) && team.teamIndex == teamIndex && health.gameObject != attacker) continue;
                float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(distance / radius) : 1f;
                health.TakeDamage(new DamageInfo { damage = baseDamage * falloff, crit = crit, attacker = attacker, position = position, procChainMask = procChainMask });
            }
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet }
        public struct BulletHit
        {
            public Collider collider;
            public Vector3 point;
            public float distance;
            public HurtBox hitHurtBox;
        }
        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public GameObject owner, weapon, tracerEffectPrefab, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public float damage, force, procCoefficient, maxDistance = 200f, radius, minSpread, maxSpread;
        public uint bulletCount = 1;
        public bool isCrit, HitEffectNormal = true;
        public string muzzleName;
        public LayerMask stopperMask = 1;
        public FalloffModel falloffModel;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public HitCallback hitCallback;

        /// <summary>Casts each bullet along the aim and calls the hit callback for each hit, in
        /// order, while it says to go on. Without one, a hurtbox takes the damage and a collider on
        /// the stopper mask stops the bullet.</summary>
        public void Fire()
        {
            // In this stub each bullet goes straight along aimVector, and minSpread, maxSpread,
            // radius, force and falloffModel are not used; the game spreads each bullet and can
            // cast it with a radius.
            for (uint i = 0; i < bulletCount; i++)
            {
                if (tracerEffectPrefab) EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = origin + aimVector.normalized * maxDistance }, true);
                foreach (var hit in Physics.RaycastAll(origin, aimVector, maxDistance, ~0))
                {
                    if (hit.collider.transform.IsChildOf(owner.transform)) continue;
                    var hitInfo = new BulletHit { collider = hit.collider, distance = hit.distance, point = hit.point, hitHurtBox = hit.collider.GetComponent<HurtBox>() };
                    if (hitEffectPrefab) EffectManager.SimpleEffect(hitEffectPrefab, hit.point, Quaternion.identity, true);
                    if (!(hitCallback ?? DefaultHitCallback)(this, ref hitInfo)) break;
                }
            }
        }

        bool DefaultHitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            if (hitInfo.hitHurtBox && hitInfo.hitHurtBox.healthComponent)
                hitInfo.hitHurtBox.healthComponent.TakeDamage(new DamageInfo { damage = damage, crit = isCrit, attacker = owner, position = hitInfo.point });
            return (stopperMask.value & (1 << hitInfo.collider.gameObject.layer)) == 0;
        }
    }

    public class TemporaryOverlayInstance
    {
        public float duration;
        public Material originalMaterial;
        CharacterModel model;
        public void AddToCharacterModel(CharacterModel characterModel) => (model = characterModel).temporaryOverlays.Add(this);
        public void Destroy() => model?.temporaryOverlays.Remove(this);
    }

    public static class TemporaryOverlayManager
    {
        public static TemporaryOverlayInstance AddOverlay(GameObject owner) => new();
    }

    /// <summary>The teleport-out shimmer on a model.</summary>
    public class TeleportOutController : MonoBehaviour
    {
        /// <summary>
        /// In this stub beginAlpha, endAlpha and duration are ignored and only the component is
        /// added, where the game fades the model over that duration.
        /// </summary>
        public static void AddTPOutEffect(CharacterModel characterModel, float beginAlpha, float endAlpha, float duration)
            => characterModel.gameObject.AddComponent<TeleportOutController>();
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public GameObject teleportEffectPrefab;
        void Awake() => instance = this;
        public GameObject GetTeleportEffectPrefab(GameObject bodyObject) => teleportEffectPrefab;
    }
}

namespace RoR2.Projectile
{
    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    public struct ProjectileImpactInfo
    {
        public Collider collider;
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    /// <summary>Hands an impact that the host delivers to the projectile's impact behaviours.</summary>
    public class ProjectileController : NetworkBehaviour
    {
        public GameObject owner;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        void OnCollisionEnter(Collision collision)
        {
            foreach (var behavior in gameObject.GetComponents<IProjectileImpactBehavior>())
                behavior.OnProjectileImpact(new ProjectileImpactInfo { collider = collision.collider });
        }
    }

    public class ProjectileExplosion : MonoBehaviour
    {
        public float blastDamageCoefficient = 1f, blastRadius;
        public GameObject explosionEffect;
        public ProjectileController projectileController => GetComponent<ProjectileController>();

        /// <summary>Blasts with its coefficient and radius, then the projectile is gone.</summary>
        public void Detonate()
        {
            var damage = GetComponent<ProjectileDamage>();
            if (explosionEffect) EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = transform.position, scale = blastRadius }, true);
            new BlastAttack
            {
                attacker = projectileController.owner,
                inflictor = gameObject,
                teamIndex = projectileController.teamFilter ? projectileController.teamFilter.teamIndex : TeamIndex.None,
                position = transform.position,
                radius = blastRadius,
                baseDamage = damage.damage * blastDamageCoefficient,
                baseForce = damage.force,
                crit = damage.crit,
                falloffModel = BlastAttack.FalloffModel.None,
            }.Fire();
            Destroy(gameObject);
        }
    }

    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
    }

    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new();
        public readonly List<GameObject> firedProjectiles = new();

        /// <summary>Makes the projectile from its prefab, with owner, damage, force and crit.</summary>
        public void FireProjectile(FireProjectileInfo info)
        {
            var projectile = UnityEngine.Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            var controller = projectile.GetComponent<ProjectileController>();
            controller.owner = info.owner;
            if (controller.teamFilter && info.owner.TryGetComponent(out TeamComponent team)) controller.teamFilter.teamIndex = team.teamIndex;
            var damage = projectile.GetComponent<ProjectileDamage>();
            damage.damage = info.damage;
            damage.force = info.force;
            damage.crit = info.crit;
            firedProjectiles.Add(projectile);
        }
    }
}
