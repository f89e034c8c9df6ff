/*
 * Drives a boss mob with two coroutine states. RestState walks to random nearby points and polls
 * its view box. On seeing a collider it hands that IHealth to AttackState and ends; otherwise it
 * pauses and heals itself. AttackState chases the target every 0.1 s and, under a 2 to 5 s
 * cooldown, either swings in melee or fires a bullet from mid range. It returns to RestState when
 * the target is lost.
 */
using System.Collections;

using UnityEngine;

using Room;


public class Boss_Golem : Room.World_.Mobs_.Mob
{
    [SerializeField, Header("View")]
    private LayerMask _colliderMask = 567;
    public LayerMask ColliderMask
    {
        get
        {
            return _colliderMask;
        }
    }

    [SerializeField]
    private Vector2 _viewRectSize = new Vector2(16f, 9f);
    public Vector2 ViewRectSize
    {
        get
        {
            return _viewRectSize;
        }
    }


    [SerializeField]
    private int _healValue = 100;
    public int HealValue
    {
        get
        {
            return _healValue;
        }
    }


    protected override void OnInitialized()
    {
        CurrentState = StartCoroutine(RestState());
    }

    protected IEnumerator RestState()
    {
        _speed = WalkSpeed;

        yield return new WaitForSeconds(Random.Range(0.1f, 0.2f));
        while (true)
        {
            // Each axis is offset by up to 6 units, so the point lies within a 12 × 12 square
            // centred on the golem.
            TargetPosition = Transform.position + new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * 6;


            // Checks 5 to 7 times at 0.2 s intervals, about 1 to 1.4 s of walking, before
            // stopping.
            int count = Random.Range(5, 8);
            for (int i = 0; i < count; i++)
            {
                Collider2D[] colliders = Physics2D.OverlapBoxAll(Transform.position, _viewRectSize, 0f, _colliderMask);

                if (colliders.Length != 0)
                {
                    // Every collider on _colliderMask must carry an IHealth. RestState ends here,
                    // so only AttackState keeps running.
                    TargetEnemy = colliders[Random.Range(0, colliders.Length)].GetComponent<IHealth>();
                    StartCoroutine(AttackState());
                    yield break;
                }

                yield return new WaitForSeconds(0.2f);
            }

            TargetPosition = Transform.position;

            yield return new WaitForSeconds(2f);
            if (Health < MaxHealth)
            {
                // A negative damage value heals, so the default HealValue of 100 is sent as −100.
                // The check runs once per rest cycle.
                Server.SendMobDamage(ID, -HealValue, Transform.position, 0, -1);
            }
        }
    }

    protected IEnumerator AttackState()
    {
        float lastAttackTime = 0;
        float waitForAttackTime = 0;

        Vector3 lastPosition = Vector3.zero;

        _speed = RunSpeed;

        int fakeTimer = 0;

        // Unity's bool test on Transform treats a destroyed target as false, and fakeTimer caps
        // the chase at 500 ticks.
        while (TargetEnemy?.Transform && TargetEnemy.Transform.gameObject.activeSelf && fakeTimer < 500)
        {
            fakeTimer++;

            Vector3 enemyPosition = TargetEnemy.Transform.position;
            float distance = Vector2.Distance(enemyPosition, Transform.position);


            if (distance > 30)
            {
                break;
            }

            // Melee starts when the cooldown has passed and the target is within 5 units, or the
            // golem moved less than RunSpeed × 0.05 since the last tick (under 0.5 units at
            // RunSpeed 10). lastPosition starts at the origin, so the first tick compares against
            // (0, 0, 0).
            if (lastAttackTime + waitForAttackTime <= Time.time && ((distance < 5 || (lastPosition - Transform.position).magnitude < RunSpeed * 0.05f)))
            {
                _speed = 0f;
                float normalRotSpeed = _rotSpeed;
                _rotSpeed = 0f;
                IsAttack = true;
                yield return new WaitForSeconds(1.26f);
                IsAttack = false;
                yield return new WaitForSeconds(0.14f);
                // The target may have moved during the 1.4 s swing, so its position is read again
                // before chasing resumes.
                if(TargetEnemy?.Transform)
                {
                    enemyPosition = TargetEnemy.Transform.position;
                }
                _rotSpeed = normalRotSpeed;
                _speed = RunSpeed;

                lastAttackTime = Time.time;
                waitForAttackTime = Random.Range(2f, 5f);
            }

            else if (lastAttackTime + waitForAttackTime <= Time.time && (distance > 10 && distance < 20))
            {
                Quaternion normalQuaternion = Quaternion.LookRotation(Vector3.forward, enemyPosition - Transform.position);
                Quaternion clampedQuaternion = Quaternion.RotateTowards(Transform.rotation, normalQuaternion, 10f);
                // RotateTowards reaches the exact rotation only when the target is within 10° of
                // the current facing, so the shot fires only when the golem is already aimed.
                // Otherwise it keeps chasing.
                if (Mathf.Approximately(clampedQuaternion.eulerAngles.z, normalQuaternion.eulerAngles.z))
                {
                    _speed = 0f;
                    float normalRotSpeed = _rotSpeed;
                    _rotSpeed = 0f;

                    Server.SendMobRPC(ID, 0, null, 0);
                    yield return new WaitForSeconds(2.06f);


                    // angle is the facing direction (Transform.up) and angle2 the right side, so
                    // the muzzle is 4.2 units ahead and 0.9 to the right. At rotation 0 that is (x
                    // + 0.9, y + 4.2).
                    float angle = (Transform.localEulerAngles.z + 90f) * Mathf.Deg2Rad;
                    float angle2 = (Transform.localEulerAngles.z) * Mathf.Deg2Rad;

                    Vector3 pos = new Vector2(Transform.position.x + Mathf.Cos(angle) * 4.2f + Mathf.Cos(angle2) * .9f,
                                              Transform.position.y + Mathf.Sin(angle) * 4.2f + Mathf.Sin(angle2) * .9f);
                    if (TargetEnemy?.Transform)
                    {
                        enemyPosition = TargetEnemy.Transform.position;
                    }
                    normalQuaternion = Quaternion.LookRotation(Vector3.forward, enemyPosition - pos);
                    // The bullet's heading turns at most 30° from the current facing toward the
                    // target's latest position.
                    clampedQuaternion = Quaternion.RotateTowards(Transform.rotation, normalQuaternion, 30f);
                    Room.World_.World.GenerateBullet(4, pos.x, pos.y, clampedQuaternion.eulerAngles.z, ID, ObjectType.Mob);
                    yield return new WaitForSeconds(0.06f);


                    if (TargetEnemy?.Transform)
                    {
                        enemyPosition = TargetEnemy.Transform.position;
                    }
                    _rotSpeed = normalRotSpeed;
                    _speed = RunSpeed;

                    lastAttackTime = Time.time;
                    waitForAttackTime = Random.Range(2f, 5f);
                }
            }


            lastPosition = Transform.position;

            TargetPosition = enemyPosition;

            yield return new WaitForSeconds(.1f);
        }

        // After leaving the loop the golem stops, waits 2 s and restarts RestState.
        IsAttack = false;
        TargetPosition = Transform.position;
        yield return new WaitForSeconds(2);
        StartCoroutine(RestState());
    }
}
