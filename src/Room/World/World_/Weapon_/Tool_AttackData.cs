/*
 * Inspector data for an attack: its duration, 0.3 s by default, and an array of event times that
 * stays null unless set.
 */
using UnityEngine;

[System.Serializable]
public class Tool_AttackData
{
    [SerializeField]
    private float _attackTime = 0.3f;
    public float AttackTime
    {
        get
        {
            return _attackTime;
        }
    }

    [SerializeField]
    private float[] _eventsTimes = null;
    public float[] EventsTimes
    {
        get
        {
            return _eventsTimes;
        }
    }
}
