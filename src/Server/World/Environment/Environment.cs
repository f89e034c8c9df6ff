/*
 * Destructible world object. Init hides it, gives it the next static ID and hands setup to a
 * coroutine on CoroutineManager. On later frames that coroutine randomises its scale and the
 * matching health, searches SpawnRect for a free spot, then shows the object and calls the
 * optional callback. Damage is not applied locally; TakeDamage forwards the tool's environment
 * damage and the attacker ID to Server.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Room.World_.Environment_
{
    public class Environment : MonoBehaviour, IHealth
    {
        #region 게임 요소
        private static int nextID;

        // Init to inspector
        [SerializeField] private Transform _transform;
        [SerializeField] private CircleCollider2D _collider;

        /// <summary>
        /// Post-increment, so IDs start at 0 and rise by one per read across all instances; each
        /// read of this property uses up an ID.
        /// </summary>
        public static int GenerateID { get { return nextID++; } }

        // Init to inspector
        [SerializeField, Min(0)] private int _resourceID;
        [SerializeField] private Loot[] _loot;

        // Sync
        [SerializeField]  private int _maxHealth = 100;
        [SerializeField] private Vector2 _minMaxScale = new Vector2(0.9f, 1.1f);

        [SerializeField] private Rect _spawnRect;

        public int ID { get; private set; }

        public Transform Transform => _transform;
        public CircleCollider2D Collider => _collider;
        public int ResourceID => _resourceID;
        public Loot[] Loot => _loot;
        public Rect SpawnRect => _spawnRect;

        public int MaxHealth => _maxHealth;
        public int Health { get; set; }

        #endregion
        /// <summary>
        /// The object is deactivated first, and a coroutine cannot be started on an inactive
        /// GameObject, so setup runs on CoroutineManager instead.
        /// </summary>
        public void Init(Action<Environment> onInitialized = null)
        {
            gameObject.SetActive(false);

            this.ID = GenerateID;
            CoroutineManager.Instance.StartCoroutine(InitializationCoroutine(onInitialized));
        }

        private IEnumerator InitializationCoroutine(Action<Environment> onInitialized)
        {
            // Setup begins on the next frame rather than inside Init.
            yield return null;

            float scaleMultiplier = UnityEngine.Random.Range(_minMaxScale.x, _minMaxScale.y);
            Transform.localScale = new Vector3(scaleMultiplier, scaleMultiplier, 1);
            // Health scales with size and is truncated: scale 1.05 with MaxHealth 100 gives 105,
            // scale 0.937 gives 93.
            this.Health = (int)(scaleMultiplier * MaxHealth);

            Vector2 spawnPos;
            do
            {
                spawnPos.x = UnityEngine.Random.Range(SpawnRect.x, SpawnRect.x + SpawnRect.width);
                spawnPos.y = UnityEngine.Random.Range(SpawnRect.y, SpawnRect.y + SpawnRect.height);
                // One candidate point is tried per frame, so a long search spreads over many
                // frames while the object stays inactive.
                yield return null;
            } while (World.HasAnyCollision(spawnPos, Collider.radius));

            Transform.position = spawnPos;

            gameObject.SetActive(true);
            // The callback fires only once the object is placed and active again.
            onInitialized?.Invoke(this);
        }

        private void Reset()
        {
            _transform = transform;
            _collider = GetComponent<CircleCollider2D>();
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = Color.green;
            Gizmos.DrawLine(new Vector3(SpawnRect.xMin, SpawnRect.yMin), new Vector3(SpawnRect.xMin, SpawnRect.yMax));
            Gizmos.DrawLine(new Vector3(SpawnRect.xMin, SpawnRect.yMax), new Vector3(SpawnRect.xMax, SpawnRect.yMax));
            Gizmos.DrawLine(new Vector3(SpawnRect.xMax, SpawnRect.yMax), new Vector3(SpawnRect.xMax, SpawnRect.yMin));
            Gizmos.DrawLine(new Vector3(SpawnRect.xMax, SpawnRect.yMin), new Vector3(SpawnRect.xMin, SpawnRect.yMin));
        }

        public void TakeDamage(Tool_Strength strength, Vector2 position, int playerID)
        {
            Server.SendEnvironmentDamage(ID, strength.EnvironmentDamage, position, playerID);
        }
    }
}
