/*
 * Drives a boss mob that wanders, vanishes, reappears beside an enemy and strikes it. RestState
 * loops forever. It makes four one-second moves toward points 3 units from a random collider in
 * its view box, or from itself. It then parks at (500, 500) and sends RPC 1 with the spot it left.
 * After a second it reappears facing a target, sends RPC 0 with its new pose and deals damage
 * after a flight delay.
 */
using System.Collections;

using UnityEngine;

using Room;

public class Boss_Ghost : Room.World_.Mobs_.Mob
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
    private Tool_Strength _strength;
    public Tool_Strength Strength
    {
        get
        {
            return _strength;
        }
    }

    protected override void OnInitialized()
    {
        CurrentState = StartCoroutine(RestState());
    }


    protected IEnumerator RestState()
    {
        yield return new WaitForSeconds(Random.Range(0.1f, 0.2f));

        // Twenty bytes hold five floats: x at 0, y at 4, rotation at 8 and a second point at 12
        // and 16. RPC 1 sends only the first eight bytes.
        byte[] buf = new byte[20];

        IHealth enemy = null;
        while (true)
        {
            Vector3 enemyDirection;
            for (int i = 0; i < 4; i++)
            {
                Collider2D[] colliders = Physics2D.OverlapBoxAll(Transform.position, _viewRectSize, 0f, _colliderMask);
                // A zero vector would normalise to zero, so it is redrawn until non-zero, keeping
                // the offset exactly 3 units long.
                do
                {
                    enemyDirection.x = Random.Range(-1f, 1f);
                    enemyDirection.y = Random.Range(-1f, 1f);
                    enemyDirection.z = 0f;
                } while (enemyDirection.sqrMagnitude == 0f);
                if (colliders.Length != 0)
                {
                    // Every collider on _colliderMask must carry an IHealth, since its Transform
                    // is read without a null check.
                    enemyDirection = colliders[Random.Range(0, colliders.Length)].GetComponent<IHealth>().Transform.position + enemyDirection.normalized * 3f;
                }
                else
                    enemyDirection = Transform.position + enemyDirection.normalized * 3f;

                TargetPosition = enemyDirection;
                yield return new WaitForSeconds(1);
            }

            Collider2D[] allColliders = Physics2D.OverlapBoxAll(Transform.position, _viewRectSize, 0f, _colliderMask);

            Vector3 position = Transform.position;
            Transform.position = new Vector3(500, 500);
            TargetPosition = new Vector3(500, 500);
            Server.CopyBuffer(System.BitConverter.GetBytes(position.x), buf, 0);
            Server.CopyBuffer(System.BitConverter.GetBytes(position.y), buf, 4);
            Server.SendMobRPC(ID, 1, buf, 8);

            yield return new WaitForSeconds(1);

            do
            {
                enemyDirection.x = Random.Range(-1f, 1f);
                enemyDirection.y = Random.Range(-1f, 1f);
                enemyDirection.z = 0f;
            } while (enemyDirection.sqrMagnitude == 0f);
            if (allColliders.Length != 0)
            {
                enemy = allColliders[Random.Range(0, allColliders.Length)].GetComponent<IHealth>();
                enemyDirection = enemy.Transform.position + enemyDirection.normalized * 3f;
                // dir points from the new spot to the enemy, and subtracting 90° from its Atan2
                // angle turns Transform.up toward it. For example, an enemy straight to the right
                // gives 0° − 90° = −90°.
                Vector2 dir = enemy.Transform.position - enemyDirection;
                Transform.eulerAngles = new Vector3(0, 0, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);

            }
            else
            {
                enemy = null;
                enemyDirection = position + enemyDirection.normalized * 3f;
                Transform.eulerAngles = new Vector3(0, 0, Random.Range(0, 360f));
            }

            // Clamping runs after the rotation is set, so near the edges the ghost may not face
            // the enemy exactly.
            enemyDirection.x = Mathf.Clamp(enemyDirection.x, -12.5f, 237.5f);
            enemyDirection.y = Mathf.Clamp(enemyDirection.y, -12.5f, 237.5f);
            Transform.position = enemyDirection;
            Server.CopyBuffer(System.BitConverter.GetBytes(Transform.position.x), buf, 0);
            Server.CopyBuffer(System.BitConverter.GetBytes(Transform.position.y), buf, 4);
            Server.CopyBuffer(System.BitConverter.GetBytes(Transform.eulerAngles.z), buf, 8);


            if (enemy == null)
            {
                TargetPosition = Transform.position;
                // With no enemy, the second point is sent as (500, 500), the same spot used for
                // parking.
                Server.CopyBuffer(System.BitConverter.GetBytes(500f), buf, 12);
                Server.CopyBuffer(System.BitConverter.GetBytes(500f), buf, 16);
                Server.SendMobRPC(ID, 0, buf, 20);
            }
            else
            {
                // The move target is 10 units ahead of the ghost, past the enemy 3 units away. The
                // point one unit behind the ghost goes to AddKnockback with force 20 and into
                // bytes 12 to 19.
                TargetPosition = enemyDirection + Transform.up * 10;
                position = Transform.position - Transform.up;
                AddKnockback(position, 20f);
                Server.CopyBuffer(System.BitConverter.GetBytes(position.x), buf, 12);
                Server.CopyBuffer(System.BitConverter.GetBytes(position.y), buf, 16);
                Server.SendMobRPC(ID, 0, buf, 20);

                // Flight time is distance over 40, so 3 units gives 0.075 s before damage, and the
                // later wait makes up the rest of 0.5 s. If clamping leaves the enemy 20 or more
                // units away, that remaining wait is not positive.
                float flightTime = Vector2.Distance(Transform.position, enemy.Transform.position) / 40f;
                yield return new WaitForSeconds(flightTime);
                enemy?.TakeDamage(Strength, Transform.position, -1);


                yield return new WaitForSeconds(0.5f - flightTime);
            }
        }
    }
}
