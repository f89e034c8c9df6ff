/*
 * Copies the prefab arrays and skin health values assigned in the inspector into static fields in
 * Awake, so other classes can reach them without a reference to this component. The statics stay
 * null until Awake has run, and another instance waking later would overwrite them.
 */
using UnityEngine;

public class NetworkResources : MonoBehaviour
{
    [SerializeField]
    private Room.World_.Environment_.Environment[] _environment = null;
    public static Room.World_.Environment_.Environment[] Environment;


    [SerializeField]
    private Room.World_.Building_.Building[] _buildings = null;
    public static Room.World_.Building_.Building[] Buildings;

    [SerializeField]
    private Room.World_.Mobs_.Mob[] _mobs = null;
    public static Room.World_.Mobs_.Mob[] Mobs;

    /// <summary>
    /// Statue.Destroy spawns its replacement from index 0 of this array.
    /// </summary>
    [SerializeField]
    private Statue[] _statues;
    public static Statue[] Statues;

    [SerializeField]
    private Room.World_.Bullets_.Bullet[] _bullets = null;
    public static Room.World_.Bullets_.Bullet[] Bullets;

    [SerializeField]
    private int[] _skinHealths = null;
    public static int[] SkinHealths;


    [SerializeField]
    private Room.World_.Character _character = null;
    public static Room.World_.Character Character;

    public void Awake()
    {
        Environment = _environment;
        Buildings = _buildings;
        Mobs = _mobs;
        Character = _character;
        SkinHealths = _skinHealths;
        Statues = _statues;
        Bullets = _bullets;
    }
}
