/*
 * Passive mob that wanders in a rest state and switches to a flee state every time it is hit.
 */
using System.Collections;
using UnityEngine;

namespace Room.World_.Mobs_
{
    public class Mob_Friendly : Mob
    {
        [SerializeField] private float _eatTime = 1;
        public float EatTime => _eatTime;

        protected override void OnInitialized()
        {
            CurrentState = StartCoroutine(RestState());
        }

        /// <summary>
        /// After a short random delay that staggers mobs, it picks four random targets up to 6
        /// units away per axis, each kept 5 to 10 s, then stops and plays the eat animation for
        /// EatTime, repeating forever.
        /// </summary>
        protected IEnumerator RestState()
        {
            _speed = WalkSpeed;
            yield return new WaitForSeconds(Random.Range(0.1f, 0.2f));

            while (true)
            {
                for (int i = 0; i < 4; i++)
                {
                    TargetPosition = Transform.position + new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0) * 6;
                    yield return new WaitForSeconds(Random.Range(5f, 10f));
                }
                TargetPosition = Transform.position;
                SetEatAnimation();
                yield return new WaitForSeconds(EatTime);
            }
        }

        /// <summary>
        /// Every 0.1 s aims 5 units straight away from the attacker. It stops when the attacker is
        /// gone or inactive, over 30 units away, or after 500 steps, then returns to rest after a 2
        /// s pause.
        /// </summary>
        protected IEnumerator GetawayState()
        {
            _speed = RunSpeed;
            for (int i = 0; TargetEnemy?.Transform && TargetEnemy.Transform.gameObject.activeSelf && i < 500; i++)
            {
                if (Vector2.Distance(TargetEnemy.Transform.position, Transform.position) > 30)
                    break;
                TargetPosition = Transform.position + (Transform.position - TargetEnemy.Transform.position).normalized * 5;
                yield return new WaitForSeconds(0.1f);
            }
            TargetPosition = Transform.position;

            yield return new WaitForSeconds(2);
            CurrentState = StartCoroutine(RestState());
        }

        public override void OnHit(IHealth Damager)
        {
            base.OnHit(Damager);
            // Each hit restarts the flee from the newest attacker.
            StopCoroutine(CurrentState);
            CurrentState = StartCoroutine(GetawayState());
        }
    }
}
