/*
 * Attack that damages every IHealth in a circle of AttackRange around a point offset from the
 * owner in the owner's rotated frame, skipping the owner itself.
 */
using UnityEngine;

public class Tool_CommonRange : Tool
{
    [SerializeField]
    private LayerMask _colliderMask = 567;
    public LayerMask ColliderMask
    {
        get
        {
            return _colliderMask;
        }
    }

    [SerializeField]
    protected Vector2 _attackOffset = new Vector2(0, 0.7f);

    [SerializeField]
    protected float _attackRange = 6;

    [SerializeField]
    private Tool_Strength _strength;
    public Tool_Strength Strength
    {
        get
        {
            return _strength;
        }
    }

    public Vector2 AttackOffset
    {
        get
        {
            return _attackOffset;
        }
    }
    public float AttackRange
    {
        get
        {
            return _attackRange;
        }
    }

    public override void OnAttack()
    {
        // angle is the owner's up direction and angle2 its right, so offset.y moves forward and
        // offset.x sideways. At rotation 90° the default (0, 0.7) puts the centre at (x − 0.7, y).
        float angle = (OwnerTransform.localEulerAngles.z + 90f) * Mathf.Deg2Rad;
        float angle2 = (OwnerTransform.localEulerAngles.z) * Mathf.Deg2Rad;
        Vector2 pos = new Vector2(OwnerTransform.position.x + Mathf.Cos(angle) * _attackOffset.y + Mathf.Cos(angle2) * _attackOffset.x,
                                  OwnerTransform.position.y + Mathf.Sin(angle) * _attackOffset.y + Mathf.Sin(angle2) * _attackOffset.x);
        Collider2D[] colliders = Physics2D.OverlapCircleAll(pos, AttackRange, ColliderMask);
        // Every collider on ColliderMask must carry an IHealth. The owner's own IHealth is
        // compared against each hit and skipped.
        IHealth owner = OwnerTransform.GetComponent<IHealth>();
        foreach (Collider2D collider in colliders)
        {
            IHealth health = collider.GetComponent<IHealth>();
            if (!Equals(owner, health))
            {
                health.TakeDamage(_strength, pos, -1);
            }
        }
    }
}
