/*
 * Projectile that, once Init runs, flies along its own up axis at Speed, removes itself after
 * covering about Distance, and on its first contact passes its Strength to any IHealth component
 * before destroying itself. Init also makes the physics engine ignore contacts between the bullet
 * and its shooter. For a player that means the player and the clan leader and members; for a mob
 * it means that mob.
 */
using Room.World_.Mobs_;
using UnityEngine;

namespace Room.World_.Bullets_
{
    [RequireComponent(typeof(Rigidbody2D), typeof(Collider2D))]
    public class Bullet : MonoBehaviour
    {
        [SerializeField] protected int _id;
        [SerializeField] protected float _speed;
        [SerializeField] protected float _distance;

        [SerializeField] protected Tool_Strength _strength;

        public GameObject GameObject { get; protected set; }
        public Transform Transform { get; protected set; }
        public Rigidbody2D Rigidbody { get; protected set; }
        public Collider2D Collider { get; protected set; }
        public Player Owner { get; protected set; }

        public int ID => _id;
        public float Speed => _speed;
        public float Distance => _distance;

        public Tool_Strength Strength => _strength;

        /// <summary>
        /// Must run right after instantiation; ownerID is looked up in Server.Players or World.Mobs
        /// depending on ownerType, so it has to be a key present there.
        /// </summary>
        public Bullet Init(int ownerID, ObjectType ownerType)
        {
            GameObject = gameObject;
            Transform = transform;
            Rigidbody = GetComponent<Rigidbody2D>();
            Collider = GetComponent<Collider2D>();

            Rigidbody.velocity = Transform.up * this.Speed;
            // Lifetime is Distance divided by Speed: Distance 12 and Speed 24 destroy the bullet
            // after 0.5 seconds, about when it has travelled Distance.
            Destroy(GameObject, this.Distance / this.Speed);
            if (ownerType.Equals(ObjectType.Player))
            {
                Owner = Server.Players[ownerID];
                Physics2D.IgnoreCollision(Collider, Owner.Character.Collider, true);
                if (Owner.Clan is not null)
                {
                    if (Owner.Clan.Owner.Character != null)
                        Physics2D.IgnoreCollision(Collider, Owner.Clan.Owner.Character.Collider, true);
                    for (int j = 0; j < Owner.Clan.Members.Count; j++)
                        if (Owner.Clan.Members[j].Character != null)
                            Physics2D.IgnoreCollision(Collider, Owner.Clan.Members[j].Character.Collider, true);
                }
            }
            else if (ownerType.Equals(ObjectType.Mob))
            {
                Mob mob = World.Mobs[ownerID];
                Physics2D.IgnoreCollision(Collider, mob.Collider, true);
            }
            // Enabled only after the ignore pairs are registered, so contacts are tested only once
            // the owner's side is excluded.
            Collider.enabled = true;
            return this;
        }

        public void OnCollisionEnter2D(Collision2D collision)
        {
            if(collision.gameObject.TryGetComponent(out IHealth health))
            {
                // Mob-fired bullets have no Owner, so -1 is passed as the attacker ID.
                health.TakeDamage(_strength, Transform.position, Owner?.ID ?? -1);
            }
            // Any contact ends the bullet, whether or not the other object can take damage.
            Destroy(GameObject);
        }
    }
}
