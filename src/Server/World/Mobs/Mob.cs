/*
 * Server-side creature. Init hides it, and a coroutine on CoroutineManager sizes it, sets health
 * and finds a free spawn point. The coroutine then activates it, starts the steering loop and
 * calls the OnInitialized hook for subclasses. MoveCoroutine steers each frame toward
 * TargetPosition, which subclass state coroutines keep changing; their handle lives in
 * CurrentState. While the summed Knockback vector is non-zero, knockback owns Rigidbody.velocity
 * and steering only updates Velocity. The IsAttack flag drives the tool's timed attack events and
 * reports animation changes to clients.
 */
using Room.World_;
using System;
using System.Collections;
using UnityEngine;

namespace Room.World_.Mobs_
{
    public class Mob : MonoBehaviour, IHealth
    {
        #region 게임 요소
        private static int nextID;

        [SerializeField] private Transform _transform;
        [SerializeField] private CircleCollider2D _collider;
        [SerializeField] private Rigidbody2D _rigidbody;
        /// <summary>
        /// Counter shared by all mobs; IDs begin at 0 and each read takes the next one.
        /// </summary>
        public static int GenerateID { get { return nextID++; } }

        // Init to inspector
        [SerializeField] private int _resourceID;
        [SerializeField] private Loot[] _loot;


        // Sync
        [SerializeField] private int _maxHealth = 100;
        [SerializeField] private Vector2 _minMaxScale = new Vector2(0.9f, 1.1f);
        /// <summary>
        /// Current movement speed read by MoveCoroutine; subclasses may switch it to WalkSpeed or
        /// RunSpeed.
        /// </summary>
        protected float _speed = 2f;
        [SerializeField] protected float _walkSpeed = 1.4f;
        [SerializeField] protected float _runSpeed = 3f;
        [SerializeField] protected float _rotSpeed = 40f;
        [SerializeField] private float _respawnTime = 30;
        [SerializeField] private Rect _spawnRect = new Rect(0, 0, 389.12f, 389.12f);

        public int ID { get; private set; }

        public Transform Transform => _transform;
        public CircleCollider2D Collider => _collider;
        public Rigidbody2D Rigidbody => _rigidbody;
        public int ResourceID => _resourceID;
        public Loot[] Loot => _loot;

        public int MaxHealth => _maxHealth;
        public int Health { get; set; }

        public Vector3 TargetPosition { get; protected set; }
        public IHealth TargetEnemy { get; protected set; }



        public float Speed => _speed;
        public float WalkSpeed => _walkSpeed;
        public float RunSpeed => _runSpeed;

        public float RotSpeed => _rotSpeed;

        #endregion

        [SerializeField] private Tool _tool;
        public Tool Tool => _tool;
        public float RespawnTime => _respawnTime;
        public Rect SpawnRect => _spawnRect;
        protected bool isAttack;
        protected bool inAttackAnimation;
        /// <summary>
        /// Setting true starts an attack loop only if none is running; clients get animation code 1
        /// or 0 only when the value actually changes.
        /// </summary>
        public bool IsAttack
        {
            get => isAttack;
            set
            {
                if (value && !isAttack && !inAttackAnimation)
                    StartCoroutine(AttackAnimation());

                if (value != isAttack)
                    Server.SendMobAnimation(ID, Convert.ToInt32(value));

                isAttack = value;
            }
        }

        public Vector3 Velocity { get; private set; }
        public Vector3 Knockback { get; private set; }

        /// <summary>
        /// Handle of the subclass behaviour coroutine, kept so OnHit can stop it before starting
        /// another.
        /// </summary>
        public Coroutine CurrentState;

        /// <summary>
        /// Knockbacks add into one vector, so several can overlap, and each removes exactly its own
        /// share at the end. With force 5, a 5-unit push is held 0.2 s. About 1 unit is then bled
        /// off over roughly 0.1 s, because sec grows ten times faster than time. The remaining ~4
        /// is subtracted at the end.
        /// </summary>
        public void AddKnockback(Vector2 pos, float force)
        {
            IEnumerator Knockback()
            {
                Vector3 dir = ((Vector2)Transform.position - pos).normalized * force;
                this.Knockback += dir;
                Rigidbody.velocity = this.Knockback;
                yield return new WaitForSeconds(0.2f);

                Vector3 knockbackReduceForce = dir.normalized * 10f;
                for (float sec = 0; sec < 1; sec += Time.deltaTime * 10f)
                {
                    dir -= knockbackReduceForce * Time.deltaTime;
                    this.Knockback -= knockbackReduceForce * Time.deltaTime;
                    Rigidbody.velocity = this.Knockback;
                    yield return new WaitForEndOfFrame();
                }

                this.Knockback -= dir;
                // Steering velocity is restored only when no other knockback is still active.
                Rigidbody.velocity = (this.Knockback == Vector3.zero ? Velocity : this.Knockback);
            }
            StartCoroutine(Knockback());
        }

        /// <summary>
        /// EventsTimes are delays between consecutive hits within AttackTime: AttackTime 1 with
        /// {0.3, 0.2} fires OnAttack at 0.3 s and 0.5 s, then waits 0.5 s. The cycle repeats while
        /// isAttack holds, so clearing it lets the current cycle finish.
        /// </summary>
        private IEnumerator AttackAnimation()
        {
            inAttackAnimation = true;

            do
            {
                float animationTime = _tool.AttackData.AttackTime;
                for (int i = 0; i < _tool.AttackData.EventsTimes.Length; i++)
                {
                    yield return new WaitForSeconds(_tool.AttackData.EventsTimes[i]);
                    _tool.OnAttack();
                    animationTime -= _tool.AttackData.EventsTimes[i];
                }
                yield return new WaitForSeconds(animationTime);
            }
            while (isAttack);

            inAttackAnimation = false;
        }

        protected virtual IEnumerator MoveCoroutine()
        {
            TargetPosition = Transform.position;

            while (true)
            {
                if (Vector2.Distance(Transform.position, TargetPosition) > 0.1f)
                {
                    Vector2 vec = TargetPosition - Transform.position;
                    // Turns at most RotSpeed degrees per second; -90 converts the Atan2 angle,
                    // measured from the x axis, to a facing along Transform.up.
                    Transform.localRotation = Quaternion.RotateTowards(Transform.localRotation, Quaternion.Euler(0, 0, Mathf.Atan2(vec.y, vec.x) * Mathf.Rad2Deg - 90), RotSpeed * Time.deltaTime);
                    // Moves along the current facing, not straight at the target, so the path
                    // curves while turning.
                    Velocity = Transform.up * _speed;
                    // Velocity is still recorded during knockback so AddKnockback can restore it
                    // afterwards.
                    if (this.Knockback == Vector3.zero)
                        Rigidbody.velocity = Velocity;
                }
                else
                {
                    Velocity = Vector3.zero;
                    if (this.Knockback == Vector3.zero)
                        Rigidbody.velocity = Velocity;
                }
                yield return new WaitForEndOfFrame();
            }
        }

        public void Init(Action<Mob> onInitialized)
        {
            gameObject.SetActive(false);

            this.ID = GenerateID;
            CoroutineManager.Instance.StartCoroutine(InitializationCoroutine(onInitialized));
        }

        private IEnumerator InitializationCoroutine(Action<Mob> onInitialized)
        {
            yield return null;

            float scaleMultiplier = UnityEngine.Random.Range(_minMaxScale.x, _minMaxScale.y);
            Transform.localScale = new Vector3(scaleMultiplier, scaleMultiplier, 1);
            this.Health = (int)(scaleMultiplier * MaxHealth);

            Vector2 spawnPos;
            do
            {
                spawnPos.x = UnityEngine.Random.Range(SpawnRect.x, SpawnRect.x + SpawnRect.width);
                spawnPos.y = UnityEngine.Random.Range(SpawnRect.y, SpawnRect.y + SpawnRect.height);
                yield return null;
            } while (World.HasAnyCollision(spawnPos, Collider.radius));

            Transform.position = spawnPos;

            gameObject.SetActive(true);
            // Started only after SetActive(true), since an inactive object cannot run its own
            // coroutines; OnInitialized follows, so subclass states begin with steering running.
            StartCoroutine(MoveCoroutine());
            OnInitialized();
            onInitialized?.Invoke(this);
        }

        protected virtual void OnInitialized() { }

        private void Reset()
        {
            _transform = transform;
            _collider = GetComponent<CircleCollider2D>();
            _rigidbody = GetComponent<Rigidbody2D>();
        }

        public void SetEatAnimation()
        {
            // Animation code 2, alongside the 1 and 0 sent by IsAttack.
            Server.SendMobAnimation(ID, 2);
        }

        public virtual void TakeDamage(Tool_Strength strength, Vector2 position, int playerID)
        {
            Server.SendMobDamage(ID, strength.EntityDamage, position, strength.KnockBackForce, playerID);
        }

        public virtual void OnHit(IHealth damager)
        {
            this.TargetEnemy = damager;
        }

        public virtual void OnDead(IHealth damager)
        {
            // Spawns a fresh mob from the prefab at this mob's ResourceID, replacing it with one
            // of the same kind.
            Server.SpawnMob(NetworkResources.Mobs[ResourceID]);
        }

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
