// Stand-in for the Unity engine's physics (UnityEngine.PhysicsModule): rigid bodies that
// integrate their forces once per fixed step, and world queries against the enabled colliders'
// axis-aligned bounds (no rotation, no contact solving).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Bodies move only when Step is called with a time step, and every query treats a collider as
    /// a box of its size around its transform's position, ignoring rotation.
    /// </summary>
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public class Collision
    {
        public Vector3 relativeVelocity;
        public Collider collider;
    }

    public class PhysicMaterial : Object { }
    public class Mesh : Object { }

    public class Collider : Component
    {
        public bool enabled = true;
        public PhysicMaterial material;
        /// <summary>The axis-aligned box that queries test, around the transform's position.</summary>
        public Vector3 size = Vector3.one;
        internal Vector3 min => transform.position - size / 2f;
        internal Vector3 max => transform.position + size / 2f;
    }

    public class MeshCollider : Collider
    {
        public bool convex;
        public Mesh sharedMesh;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1f, drag, angularDrag = 0.05f, maxAngularVelocity = 7f;
        public bool useGravity = true;
        public Vector3 inertiaTensor = Vector3.one;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
        Vector3 pendingVelocity, pendingAngular;

        public Vector3 position { get => transform.position; set => transform.position = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
            => pendingVelocity += mode switch
            {
                ForceMode.Force => force / mass * Time.fixedDeltaTime,
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                ForceMode.Impulse => force / mass,
                _ => force,
            };

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Force || mode == ForceMode.Impulse)
            {
                Quaternion toLocal = transform.rotation * inertiaTensorRotation;
                Vector3 local = Quaternion.Inverse(toLocal) * torque;
                torque = toLocal * new Vector3(local.x / inertiaTensor.x, local.y / inertiaTensor.y, local.z / inertiaTensor.z);
            }
            pendingAngular += mode == ForceMode.Force || mode == ForceMode.Acceleration ? torque * Time.fixedDeltaTime : torque;
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.rotation * torque, mode);

        internal void Step(float dt)
        {
            velocity += pendingVelocity + (useGravity ? Physics.gravity * dt : Vector3.zero);
            angularVelocity += pendingAngular;
            pendingVelocity = pendingAngular = Vector3.zero;
            velocity *= 1f / (1f + drag * dt);
            angularVelocity = Vector3.ClampMagnitude(angularVelocity * (1f / (1f + angularDrag * dt)), maxAngularVelocity);
            position += velocity * dt;
            float angle = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 0f)
                transform.rotation = Quaternion.AngleAxis(angle, angularVelocity) * transform.rotation;
        }

        /// <summary>Sweeps this body's colliders along the direction against every other
        /// collider; one that it already touches or overlaps is not hit.</summary>
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = Mathf.Infinity, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var own in gameObject.GetComponents<Collider>().Where(c => c.enabled))
            {
                Vector3 half = own.size / 2f, origin = own.transform.position;
                // The query argument is never read, so trigger handling plays no part in the
                // sweep.
                foreach (var other in Physics.Colliders(~0))
                    if (other.gameObject != gameObject && !Physics.GetIgnoreCollision(own, other)
                        && !Physics.GetIgnoreLayerCollision(gameObject.layer, other.gameObject.layer)
                        && Physics.Slab(origin, direction.normalized, other.min - half, other.max + half, out float t) && t <= maxDistance)
                        hits.Add(new RaycastHit { collider = other, distance = t, point = origin + direction.normalized * t });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public bool SweepTest(Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var hits = SweepTestAll(direction, maxDistance, query);
            hit = hits.FirstOrDefault();
            return hits.Length > 0;
        }
    }

    public class Physics
    {
        public static Vector3 gravity = new(0f, -9.81f, 0f);
        static readonly HashSet<(int, int)> ignoredLayers = new();
        static readonly HashSet<(Collider, Collider)> ignoredPairs = new();

        internal static IEnumerable<Collider> Colliders(int mask) => Host.live.OfType<Collider>()
            .Where(c => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0);

        /// <summary>The slab test: where a ray from outside first enters the box.</summary>
        internal static bool Slab(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float tMin)
        {
            tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(direction[i]) < 1e-8f)
                {
                    if (origin[i] <= min[i] || origin[i] >= max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - origin[i]) / direction[i], t2 = (max[i] - origin[i]) / direction[i];
                tMin = MathF.Max(tMin, MathF.Min(t1, t2));
                tMax = MathF.Min(tMax, MathF.Max(t1, t2));
            }
            return tMin > 0f && tMin <= tMax;
        }

        /// <summary>Every collider on the mask that the ray meets within the distance, nearest first.</summary>
        internal static List<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask))
                if (Slab(origin, direction, c.min, c.max, out float t) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = t, point = origin + direction * t });
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = ~0, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            // Here too the query argument is never read.
            var hits = RaycastAll(origin, direction, maxDistance, layerMask);
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = ~0)
            => Raycast(origin, direction, out _, maxDistance, layerMask);

        /// <summary>
        /// orientation and query are never read: the box stays axis-aligned, while Unity turns it
        /// by orientation.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = ~0, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask).Where(c =>
                c.min.x < center.x + halfExtents.x && c.max.x > center.x - halfExtents.x &&
                c.min.y < center.y + halfExtents.y && c.max.y > center.y - halfExtents.y &&
                c.min.z < center.z + halfExtents.z && c.max.z > center.z - halfExtents.z).ToArray();

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers.Contains((Math.Min(layer1, layer2), Math.Max(layer1, layer2)));
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore) ignoredLayers.Add((Math.Min(layer1, layer2), Math.Max(layer1, layer2)));
            else ignoredLayers.Remove((Math.Min(layer1, layer2), Math.Max(layer1, layer2)));
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignoredPairs.Add((collider1, collider2));
            else ignoredPairs.Remove((collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
            => ignoredPairs.Contains((collider1, collider2)) || ignoredPairs.Contains((collider2, collider1));
        /// <summary>
        /// Empty here, since queries read transform positions directly; in Unity it pushes pending
        /// transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }
    }
}
