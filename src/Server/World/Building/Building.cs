/*
 * A placeable building component that takes a sequential ID when constructed. Init then sets its
 * owner, full health, position and rotation. Damage is not applied to Health locally but sent to
 * the server, together with the owner, the building and the attacker.
 */
using UnityEngine;

namespace Room.World_.Building_
{
    public class Building : MonoBehaviour, IHealth
    {
        [SerializeField] private Transform _transform;
        [SerializeField] private CircleCollider2D _collider;
        [SerializeField] private int _buildingID;
        [SerializeField] private int _resourceID;
        [SerializeField] private Loot[] _loot;
        [SerializeField] private int _maxHealth = 100;
        [SerializeField] private int _ownerID;

        


        /// <summary>
        /// Shared by every Building and never reset, so IDs keep growing.
        /// </summary>
        private static int Count;

        /// <summary>
        /// Each read increments Count, so three reads return 0, 1, 2.
        /// </summary>
        public int GenerateID => Count++;

        public int ID { get; private set; }

        public Transform Transform => _transform;
        public CircleCollider2D Collider => _collider;
        public int BuildingID => _buildingID;
        public int ResourceID => _resourceID;
        public Loot[] Loot => _loot;
        public int MaxHealth => _maxHealth;
        public int OwnerID => _ownerID;
        public int Health { get; set; }
        
        /// <summary>
        /// If Count is 5, this building gets ID 5 and Count becomes 6.
        /// </summary>
        public Building()
        {
            ID = GenerateID;
        }


        /// <summary>
        /// Replaces the serialized owner with owner.ID, so owner must be non-null. Rotation is
        /// around z, in degrees.
        /// </summary>
        public void Init(Vector2 pos, float rotation, Player owner)
        {
            _ownerID = owner.ID;

            Health = MaxHealth;
            Transform.position = pos;
            Transform.eulerAngles = new Vector3(0, 0, rotation);
        }

        /// <summary>
        /// Editor callback that fills the references from this GameObject's Transform and
        /// CircleCollider2D.
        /// </summary>
        private void Reset()
        {
            _transform = transform;
            _collider = GetComponent<CircleCollider2D>();
        }

        /// <summary>
        /// Health is left unchanged here; the hit is reported using the tool's BuildingDamage
        /// value.
        /// </summary>
        public void TakeDamage(Tool_Strength strength, Vector2 position, int playerID)
        {
            Server.SendBuildingDamage(OwnerID, ID, strength.BuildingDamage, position, playerID);
        }
    }
}
