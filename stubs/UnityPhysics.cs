/*
 * Stand-in for the Unity engine's physics: layers and LayerMask, rigidbodies moved by gravity and
 * their velocity unless kinematic (no collision response), box and sphere colliders kept axis
 * aligned, and OverlapSphere and Raycast over them by layer. Only the members the plug-in, the
 * other stand-ins and the example call.
 */
using System;
using System.Collections.Generic;
using Stubs;

namespace UnityEngine
{
    public struct LayerMask
    {
        /// <summary>
        /// A layer's number is its index in this table, so "Ignore Raycast" is layer 1 here, while
        /// Unity's built-in layers put it at 2. An unknown name gives -1, and GetMask skips it.
        /// </summary>
        private static readonly string[] Names =
        {
            "Default", "Ignore Raycast", "Player", "Enemy", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject",
        };

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool useGravity = true;
        public bool isKinematic;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public Vector3 center;

        internal Vector3 WorldCenter => transform.TransformPoint(center);

        /// <summary>Distance from the point to the collider's surface, 0 inside it.</summary>
        internal abstract float Distance(Vector3 point);

        /// <summary>Distance along the ray to the first surface it enters, or -1.</summary>
        internal abstract float Cast(Vector3 origin, Vector3 direction);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        private Vector3 Half => Vector3.Scale(transform.lossyScale, size) * 0.5f;

        /// <summary>
        /// The box stays axis aligned and the transform's rotation is ignored, both here and in
        /// Cast, whereas a Unity box collider turns with its object.
        /// </summary>
        internal override float Distance(Vector3 point)
        {
            Vector3 c = WorldCenter, h = Half;
            float dx = Math.Max(Math.Abs(point.x - c.x) - h.x, 0f);
            float dy = Math.Max(Math.Abs(point.y - c.y) - h.y, 0f);
            float dz = Math.Max(Math.Abs(point.z - c.z) - h.z, 0f);
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        internal override float Cast(Vector3 origin, Vector3 direction)
        {
            if (Distance(origin) == 0f) return -1f;
            Vector3 c = WorldCenter, h = Half;
            float near = 0f, far = float.MaxValue;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] min = { c.x - h.x, c.y - h.y, c.z - h.z }, max = { c.x + h.x, c.y + h.y, c.z + h.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return -1f;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return -1f;
            }
            return near;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = 0.5f;

        private float WorldRadius => radius * Math.Max(transform.lossyScale.x, Math.Max(transform.lossyScale.y, transform.lossyScale.z));

        internal override float Distance(Vector3 point) => Math.Max(Vector3.Distance(point, WorldCenter) - WorldRadius, 0f);

        internal override float Cast(Vector3 origin, Vector3 direction)
        {
            Vector3 toCenter = WorldCenter - origin;
            float r = WorldRadius;
            if (toCenter.sqrMagnitude <= r * r) return -1f;
            float along = Vector3.Dot(toCenter, direction);
            float squared = r * r - (toCenter.sqrMagnitude - along * along);
            if (along < 0f || squared < 0f) return -1f;
            return along - (float)Math.Sqrt(squared);
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<Collider> Colliders(int layerMask)
        {
            foreach (Collider c in Engine.Live<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0) yield return c;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1)
        {
            var hits = new List<Collider>();
            foreach (Collider c in Colliders(layerMask))
                if (c.Distance(position) <= radius) hits.Add(c);
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            Vector3 d = direction.normalized;
            foreach (Collider c in Colliders(layerMask))
            {
                float t = c.Cast(origin, d);
                if (t >= 0f && t <= maxDistance) return true;
            }
            return false;
        }

        internal static void Simulate(float dt)
        {
            foreach (Rigidbody rb in Engine.Live<Rigidbody>())
            {
                if (rb.isKinematic) continue;
                if (rb.useGravity) rb.velocity += gravity * dt;
                rb.transform.position += rb.velocity * dt;
            }
        }
    }
}
