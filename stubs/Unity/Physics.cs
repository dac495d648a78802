// Stand-in for UnityEngine (Unity can't be had here): box colliders and exact sphere casts against them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
    }

    public struct RaycastHit
    {
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public struct LayerMask
    {
        // Fixed stand-in layer table.
        static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5,
            ["character"] = 9, ["piece"] = 10, ["terrain"] = 11, ["item"] = 12, ["Default_small"] = 13,
            ["static_solid"] = 15, ["character_noenv"] = 26, ["vehicle"] = 28,
        };
        public static int NameToLayer(string layerName) => s_layers.TryGetValue(layerName, out int l) ? l : -1;
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        /// <summary>
        /// An origin inside a box gives a hit at distance 0 in this stub, whereas Unity's raycasts
        /// do not detect colliders that contain their origin.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            List<RaycastHit> hits = Cast(origin, 0f, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // Every hit box, nearest first.
        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (GameObject go in GameObject.s_live.ToArray())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                // Only BoxCollider components are tested in this stub, while Unity's casts hit
                // every collider type.
                foreach (BoxCollider box in go.GetComponents<BoxCollider>())
                    if (box.enabled && !(box.isTrigger && q == QueryTriggerInteraction.Ignore) && Sweep(box, origin, radius, dir, maxDistance, out RaycastHit h))
                        hits.Add(h);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // Sphere tracing along the ray against the box's signed distance (box space, no scale).
        static bool Sweep(BoxCollider box, Vector3 origin, float radius, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Transform t = box.transform;
            Quaternion rot = t.rotation, inv = Quaternion.Inverse(rot);
            Vector3 half = new Vector3(Math.Abs(box.size.x), Math.Abs(box.size.y), Math.Abs(box.size.z)) * 0.5f;
            Vector3 o = inv * (origin - t.position) - box.center, d = inv * dir;
            if (Sdf(o, half) - radius <= 0f)
            {
                // A sphere that starts overlapping a box is reported here with the cast origin as
                // its point, while Unity's SphereCastNonAlloc gives the zero vector as point for
                // such hits, with the same zero distance and reversed normal.
                hit = new RaycastHit { distance = 0f, point = origin, normal = -dir, collider = box };
                return true;
            }
            if (d.sqrMagnitude == 0f) return false;
            float dist = 0f;
            for (int i = 0; i < 1000; i++)
            {
                Vector3 p = o + d * dist;
                float s = Sdf(p, half) - radius;
                if (s <= 1e-4f)
                {
                    Vector3 c = new Vector3(Mathf.Clamp(p.x, -half.x, half.x), Mathf.Clamp(p.y, -half.y, half.y), Mathf.Clamp(p.z, -half.z, half.z));
                    hit = new RaycastHit
                    {
                        distance = dist, collider = box,
                        point = t.position + rot * (c + box.center),
                        normal = rot * Normal(p, half),
                    };
                    return true;
                }
                dist += s;
                if (float.IsNaN(s) || dist > maxDistance || dist > 1e7f) break;
            }
            return false;
        }

        static float Sdf(Vector3 p, Vector3 half)
        {
            Vector3 q = new Vector3(Math.Abs(p.x) - half.x, Math.Abs(p.y) - half.y, Math.Abs(p.z) - half.z);
            Vector3 outside = new Vector3(Math.Max(q.x, 0f), Math.Max(q.y, 0f), Math.Max(q.z, 0f));
            return outside.magnitude + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f);
        }

        // The box's outward normal nearest to p (the signed distance gradient).
        static Vector3 Normal(Vector3 p, Vector3 half)
        {
            Vector3 q = new Vector3(Math.Abs(p.x) - half.x, Math.Abs(p.y) - half.y, Math.Abs(p.z) - half.z);
            Vector3 n;
            if (q.x > 0f || q.y > 0f || q.z > 0f) n = new Vector3(Math.Max(q.x, 0f), Math.Max(q.y, 0f), Math.Max(q.z, 0f));
            else if (q.x >= q.y && q.x >= q.z) n = new Vector3(1f, 0f, 0f);
            else if (q.y >= q.z) n = new Vector3(0f, 1f, 0f);
            else n = new Vector3(0f, 0f, 1f);
            return new Vector3(n.x * Math.Sign(p.x), n.y * Math.Sign(p.y), n.z * Math.Sign(p.z)).normalized;
        }
    }
}
