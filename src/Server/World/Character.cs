/*
 * Body of a player on the server. Init resets its health, tool and abilities and places it at a
 * random free spot inside SpawnRect. Incoming hits are turned into a damage number reduced by its
 * abilities and reported through Server, not subtracted from Health here.
 */
using Room.World_;
using UnityEngine;

namespace Room.World_
{
    public class Character : MonoBehaviour, IHealth
    {
        [SerializeField] private Transform _transform;
        [SerializeField] private CircleCollider2D _collider;
        [SerializeField] private Rigidbody2D _rigidbody;
        [SerializeField] private Rect _spawnRect;

        public int ID { get; private set; }
        public Transform Transform => _transform;
        public CircleCollider2D Collider => _collider;
        public Rigidbody2D Rigidbody => _rigidbody;
        public Rect SpawnRect => _spawnRect;

        public CharacterAbilities Abilities { get; set; } = new CharacterAbilities();

        public int Health { get; set; }
        public int ToolID { get; set; }

        public void Init(int id, int maxHealth)
        {
            this.ID = id;
            this.ToolID = 0;
            this.Health = maxHealth;
            this.Abilities = new CharacterAbilities();

            Vector2 spawnPos;
            // Keeps drawing random points inside SpawnRect until World.HasAnyCollision finds no
            // overlap for this collider's radius.
            do
            {
                spawnPos.x = Random.Range(SpawnRect.xMin, SpawnRect.xMax);
                spawnPos.y = Random.Range(SpawnRect.yMin, SpawnRect.yMax);
            } while (World.HasAnyCollision(spawnPos, Collider.radius));

            Transform.position = spawnPos;
        }

        /// <summary>
        /// Unity calls Reset in the editor when the component is added or reset, filling the
        /// serialized references from this object.
        /// </summary>
        private void Reset()
        {
            _transform = transform;
            _collider = GetComponent<CircleCollider2D>();
            _rigidbody = GetComponent<Rigidbody2D>();
        }

        public void TakeDamage(Tool_Strength strength, Vector2 position, int playerID)
        {
            // Damage is (EntityDamage - AdditionalProtection) * MultiplierProtection rounded to an
            // int: 20 damage, 5 protection and multiplier 0.5 give 7.5, which Mathf.RoundToInt
            // turns into 8.
            Server.SendPlayerDamage(this.ID, Mathf.RoundToInt((strength.EntityDamage - Abilities.AdditionalProtection) * Abilities.MultiplierProtection), position, strength.KnockBackForce);
        }

        /// <summary>
        /// Editor-only green outline of SpawnRect, showing where Init may place the character.
        /// </summary>
        private void OnDrawGizmos()
        {
            Gizmos.color = Color.green;
            Gizmos.DrawLine(new Vector3(SpawnRect.xMin, SpawnRect.yMin), new Vector3(SpawnRect.xMin, SpawnRect.yMax));
            Gizmos.DrawLine(new Vector3(SpawnRect.xMin, SpawnRect.yMax), new Vector3(SpawnRect.xMax, SpawnRect.yMax));
            Gizmos.DrawLine(new Vector3(SpawnRect.xMax, SpawnRect.yMax), new Vector3(SpawnRect.xMax, SpawnRect.yMin));
            Gizmos.DrawLine(new Vector3(SpawnRect.xMax, SpawnRect.yMin), new Vector3(SpawnRect.xMin, SpawnRect.yMin));
        }
    }
}
