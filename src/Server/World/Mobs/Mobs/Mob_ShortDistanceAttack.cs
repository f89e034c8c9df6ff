/*
 * Melee mob that wanders and scans a box around itself while resting, then chases and attacks a
 * target it spots or one that hits it. Neither state assigns _speed, so both move at the base
 * speed.
 */
using System.Collections;
using UnityEngine;

namespace Room.World_.Mobs_
{
    public class Mob_ShortDistanceAttack : Mob
    {
        [Header("View")]
        [SerializeField] private LayerMask _colliderMask = 567;
        [SerializeField] private Vector2 _viewRectSize = new Vector2(16, 9);

        public LayerMask ColliderMask => _colliderMask;
        public Vector2 ViewRectSize => _viewRectSize;

        protected override void OnInitialized()
        {
            CurrentState = StartCoroutine(RestState());
        }

        protected IEnumerator RestState()
        {
            yield return new WaitForSeconds(Random.Range(0.1f, 0.2f));

            while (true)
            {
                TargetPosition = Transform.position + new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0) * 6;
                // Integer Random.Range excludes its upper bound, so 5 to 7 scans run 0.2 s apart.
                for (int i = Random.Range(5, 8), j = 0; j < i; j++)
                {
                    // Box of full size ViewRectSize centred on the mob, unrotated, filtered by
                    // ColliderMask.
                    Collider2D[] results = Physics2D.OverlapBoxAll(Transform.position, _viewRectSize, 0, _colliderMask);
                    if (results.Length > 0)
                    {
                        // If the chosen collider has no IHealth, TargetEnemy is null and
                        // AttackState's loop ends at once.
                        TargetEnemy = results[Random.Range(0, results.Length)].GetComponent<IHealth>();
                        CurrentState = StartCoroutine(AttackState());
                        // Ends rest; the new AttackState handle is now in CurrentState.
                        yield break;
                    }
                    yield return new WaitForSeconds(0.2f);
                }
                TargetPosition = Transform.position;
                yield return new WaitForSeconds(2);
            }
        }

        protected IEnumerator AttackState()
        {
            // Runs every 0.1 s until the target is gone or inactive, beyond 30 units, or 500 steps
            // have passed.
            for (int i = 0; TargetEnemy?.Transform && TargetEnemy.Transform.gameObject.activeSelf && i < 500; i++)
            {
                float distance = Vector2.Distance(TargetEnemy.Transform.position, Transform.position);
                if (distance > 30)
                    break;

                // Attacks only within 2 units; IsAttack messages clients only when this flips.
                IsAttack = distance < 2;
                // Move to target
                TargetPosition = TargetEnemy.Transform.position;
                yield return new WaitForSeconds(0.1f);

            }
            // Clearing the flag lets the running attack cycle finish and then stop.
            IsAttack = false;

            TargetPosition = Transform.position;
            yield return new WaitForSeconds(2);
            CurrentState = StartCoroutine(RestState());
        }

        public override void OnHit(IHealth Damager)
        {
            base.OnHit(Damager);
            StopCoroutine(CurrentState);
            // Being hit retargets the attacker and restarts the chase.
            CurrentState = StartCoroutine(AttackState());
        }
    }
}
