/*
 * Base for weapon components: holds inspector timing data and the owner's transform, and leaves
 * the hit logic to each subclass's OnAttack.
 */
using UnityEngine;

public abstract class Tool : MonoBehaviour
{
    [SerializeField]
    private Tool_AttackData _attackData;
    public Tool_AttackData AttackData
    {
        get
        {
            return _attackData;
        }
    }

    [SerializeField]
    private Transform _ownerTransform;
    public Transform OwnerTransform
    {
        get
        {
            return _ownerTransform;
        }
    }

    public abstract void OnAttack();
}
