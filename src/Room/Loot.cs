/*
 * Pairs a loot type with a random count from an inclusive range.
 */
using UnityEngine;

[System.Serializable]
public class Loot
{
    [SerializeField]
    private LootType _type;
    public LootType Type
    {
        get
        {
            return _type;
        }
    }

    [SerializeField, Min(0)]
    private Vector2Int _minMaxCount;
    public int Count
    {
        get
        {
            // Int Random.Range excludes its maximum, hence the + 1: (2, 4) yields 2, 3 or 4, drawn
            // anew on each read.
            return Random.Range(_minMaxCount.x, _minMaxCount.y + 1);
        }
    }
}
