/*
 * Attack that damages every IHealth in a box of AttackSize placed ahead of the owner and rotated
 * with it, reporting the owner's position as the hit origin.
 */
using UnityEngine;

public class Tool_ShortRange : Tool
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
    protected Vector2 _attackSize = new Vector2(2, 1f);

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
    public Vector2 AttackSize
    {
        get
        {
            return _attackSize;
        }
    }
    public override void OnAttack()
    {
        // Uses the same frame as Tool_CommonRange: offset.y along the owner's up and offset.x
        // along its right. At rotation 0 the default (0, 0.7) centres the box at (x, y + 0.7).
        float angle = (OwnerTransform.localEulerAngles.z + 90f) * Mathf.Deg2Rad;
        float angle2 = (OwnerTransform.localEulerAngles.z) * Mathf.Deg2Rad;
        Collider2D[] colliders = Physics2D.OverlapBoxAll(new Vector2(OwnerTransform.position.x + Mathf.Cos(angle) * _attackOffset.y + Mathf.Cos(angle2) * _attackOffset.x,
                                                                    OwnerTransform.position.y + Mathf.Sin(angle) * _attackOffset.y + Mathf.Sin(angle2) * _attackOffset.x),
                                                        _attackSize, OwnerTransform.localEulerAngles.z, ColliderMask);
        foreach (Collider2D collider in colliders)
        {
            // There is no owner check here, so ColliderMask decides whether the owner is hit. Each
            // matched collider must carry an IHealth.
            collider.GetComponent<IHealth>().TakeDamage(_strength, OwnerTransform.position, -1);
        }
    }
}
