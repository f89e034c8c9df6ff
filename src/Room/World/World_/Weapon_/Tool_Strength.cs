/*
 * Damage settings for one attack: separate amounts for environment, entities and buildings, a
 * knockback force and a long-distance flag. Min(0) stops the inspector from accepting negative
 * values, and the getters only expose what was set there.
 */
using UnityEngine;

[System.Serializable]
public class Tool_Strength
{
    [SerializeField, Min(0)]
    private float _knockBackForce = 1f;
    public float KnockBackForce
    {
        get
        {
            return _knockBackForce;
        }
    }

    [SerializeField, Min(0)]
    private int _environmentDamage = 10;
    public int EnvironmentDamage
    {
        get
        {
            return _environmentDamage;
        }
    }

    [SerializeField, Min(0)]
    private int _entityDamage = 10;
    public int EntityDamage
    {
        get
        {
            return _entityDamage;
        }
    }

    [SerializeField]
    private bool _isLongDistance = false;
    public bool IsLongDistance
    {
        get
        {
            return _isLongDistance;
        }
    }

    [SerializeField, Min(0)]
    private int _buildingDamage = 10;
    public int BuildingDamage
    {
        get
        {
            return _buildingDamage;
        }
    }
}
