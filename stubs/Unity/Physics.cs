// Stand-in for Unity's engine (UnityEngine): rigidbodies, colliders and raycasts against box colliders.
using System;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 linearVelocity;

        // Force and impulse change the velocity at once by the mass; Force counts one physics step.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // The velocity changes at the moment of the call, while Unity accumulates forces and
            // applies them at the next physics step.
            float k = mode switch
            {
                ForceMode.Force => Time.fixedDeltaTime / mass,
                ForceMode.Acceleration => Time.fixedDeltaTime,
                ForceMode.Impulse => 1f / mass,
                _ => 1f
            };
            linearVelocity += force * k;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
    }

    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        // Slab test in each box's local space; the nearest hit wins.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance,
                                   int layerMask, QueryTriggerInteraction triggers)
        {
            hit = default;
            bool any = false;
            Vector3 dir = direction.normalized;
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                // Only box colliders are tested, so spheres and capsules are never hit, and a ray
                // starting inside a box reports a hit at distance zero, which Unity does not
                // detect.
                if (!box.enabled || (box.isTrigger && triggers == QueryTriggerInteraction.Ignore)) continue;
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Transform t = box.transform;
                Vector3 o = t.InverseTransformPoint(origin) - box.center;
                Vector3 d = t.InverseTransformPoint(origin + dir) - box.center - o;
                float near = 0f, far = float.MaxValue;
                if (!Slab(o.x, d.x, box.size.x / 2f, ref near, ref far) || !Slab(o.y, d.y, box.size.y / 2f, ref near, ref far)
                    || !Slab(o.z, d.z, box.size.z / 2f, ref near, ref far)) continue;
                if (near > maxDistance || (any && near >= hit.distance)) continue;
                any = true;
                hit = new RaycastHit { point = origin + dir * near, distance = near, collider = box };
            }
            return any;
        }

        static bool Slab(float o, float d, float half, ref float near, ref float far)
        {
            if (MathF.Abs(d) < 1e-9f) return o >= -half && o <= half;
            float a = (-half - o) / d, b = (half - o) / d;
            if (a > b) (a, b) = (b, a);
            near = Math.Max(near, a); far = Math.Min(far, b);
            return near <= far;
        }
    }
}
