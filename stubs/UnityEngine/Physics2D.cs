// Stands in for the Unity engine (not on these machines): 2D physics on circle colliders. A body's velocity
// moves its transform each frame; there is no gravity and no collision response. Overlap queries, and the
// contact messages OnCollisionEnter2D, OnTriggerEnter2D and OnTriggerExit2D, as Unity sends them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only the int conversions exist here; Unity's LayerMask also has value, GetMask and
    /// NameToLayer.
    /// </summary>
    public struct LayerMask
    {
        private int _mask;

        public static implicit operator int(LayerMask mask) => mask._mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { _mask = mask };
    }

    public class Collider2D : Behaviour
    {
        private static int count;
        internal readonly int id = count++;

        [SerializeField] private bool _isTrigger;

        public bool isTrigger { get => _isTrigger; set => _isTrigger = value; }

        internal virtual float WorldRadius => 0f;

        internal bool InWorld => enabled && !IsDestroyed && gameObject.active;
    }

    public class CircleCollider2D : Collider2D
    {
        [SerializeField] private float _radius = 0.5f;

        public float radius { get => _radius; set => _radius = value; }

        internal override float WorldRadius => radius * Math.Max(Math.Abs(transform.localScale.x), Math.Abs(transform.localScale.y));
    }

    public class Rigidbody2D : Component
    {
        [SerializeField] private Vector2 _velocity;

        public Vector2 velocity { get => _velocity; set => _velocity = value; }
    }

    /// <summary>
    /// Only gameObject is filled in here; Unity's Collision2D also carries the collider, rigidbody,
    /// contact points and relative velocity.
    /// </summary>
    public class Collision2D
    {
        public GameObject gameObject { get; }

        internal Collision2D(GameObject gameObject) { this.gameObject = gameObject; }
    }

    public static class Physics2D
    {
        internal static readonly List<Collider2D> colliders = new List<Collider2D>();
        internal static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        private static readonly HashSet<(Collider2D, Collider2D)> ignoredPairs = new HashSet<(Collider2D, Collider2D)>();
        private static readonly HashSet<(int, int)> ignoredLayers = new HashSet<(int, int)>();
        private static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();

        private static (Collider2D, Collider2D) Pair(Collider2D a, Collider2D b) => a.id < b.id ? (a, b) : (b, a);

        private static (int, int) LayerPair(int a, int b) => (Math.Min(a, b), Math.Max(a, b));

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (ignore)
                ignoredPairs.Add(Pair(collider1, collider2));
            else
                ignoredPairs.Remove(Pair(collider1, collider2));
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore)
                ignoredLayers.Add(LayerPair(layer1, layer2));
            else
                ignoredLayers.Remove(LayerPair(layer1, layer2));
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask) =>
            Query(layerMask, collider => Vector2.Distance(collider.transform.position, point) < radius + collider.WorldRadius);

        /// <summary>The colliders that touch a box of that size, turned by <paramref name="angle"/> degrees about its centre.</summary>
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask)
        {
            float cos = Mathf.Cos(angle * Mathf.Deg2Rad), sin = Mathf.Sin(angle * Mathf.Deg2Rad);
            return Query(layerMask, collider =>
            {
                Vector2 d = (Vector2)collider.transform.position - point;
                Vector2 local = new Vector2(d.x * cos + d.y * sin, -d.x * sin + d.y * cos);
                Vector2 closest = new Vector2(Mathf.Clamp(local.x, -size.x / 2, size.x / 2), Mathf.Clamp(local.y, -size.y / 2, size.y / 2));
                return Vector2.Distance(local, closest) < collider.WorldRadius;
            });
        }

        private static Collider2D[] Query(int layerMask, Func<Collider2D, bool> touches) =>
            colliders.Where(c => c.InWorld && (layerMask & (1 << c.gameObject.layer)) != 0 && touches(c)).ToArray();

        private static bool HasContactMessages(GameObject gameObject) =>
            gameObject.components.Any(c => FrameLoop.Find(c.GetType(), "OnCollisionEnter2D") != null
                                        || FrameLoop.Find(c.GetType(), "OnTriggerEnter2D") != null
                                        || FrameLoop.Find(c.GetType(), "OnTriggerExit2D") != null);

        private static bool CanTouch(Collider2D a, Collider2D b)
        {
            return a.gameObject != b.gameObject && b.InWorld
                && (a.GetComponent<Rigidbody2D>() != null || b.GetComponent<Rigidbody2D>() != null)
                && !ignoredLayers.Contains(LayerPair(a.gameObject.layer, b.gameObject.layer)) && !ignoredPairs.Contains(Pair(a, b))
                && Vector2.Distance(a.transform.position, b.transform.position) < a.WorldRadius + b.WorldRadius;
        }

        /// <summary>Moves the bodies, then sends a message to both sides of each contact that begins or,
        /// for triggers, ends; a side that is destroyed or deactivated ends its contacts.</summary>
        internal static void Simulate(float deltaTime)
        {
            colliders.RemoveAll(c => c.IsDestroyed);
            bodies.RemoveAll(b => b.IsDestroyed);
            ignoredPairs.RemoveWhere(p => p.Item1.IsDestroyed || p.Item2.IsDestroyed);

            foreach (Rigidbody2D body in bodies)
                if (body.gameObject.active)
                    body.transform.position += (Vector3)(body.velocity * deltaTime);

            var now = new HashSet<(Collider2D, Collider2D)>();
            foreach (Collider2D a in colliders.Where(c => c.InWorld && HasContactMessages(c.gameObject)).ToArray())
                foreach (Collider2D b in colliders)
                    if (CanTouch(a, b))
                        now.Add(Pair(a, b));

            foreach (var (a, b) in now.Where(p => !touching.Contains(p)).ToArray())
            {
                if (a.isTrigger || b.isTrigger)
                {
                    SendAll(a, "OnTriggerEnter2D", b);
                    SendAll(b, "OnTriggerEnter2D", a);
                }
                else
                {
                    SendAll(a, "OnCollisionEnter2D", new Collision2D(b.gameObject));
                    SendAll(b, "OnCollisionEnter2D", new Collision2D(a.gameObject));
                }
            }
            foreach (var (a, b) in touching.Where(p => !now.Contains(p)).ToArray())
            {
                if (a.isTrigger || b.isTrigger)
                {
                    SendAll(a, "OnTriggerExit2D", b);
                    SendAll(b, "OnTriggerExit2D", a);
                }
            }
            touching = now;
        }

        private static void SendAll(Collider2D to, string message, object arg)
        {
            if (to.IsDestroyed || !to.gameObject.active)
                return;
            foreach (Component component in to.gameObject.components.ToArray())
                if (component is MonoBehaviour)
                    FrameLoop.Send(component, message, arg);
        }
    }
}
