/*
 * Contract for damageable objects: a Transform plus tool damage from a player.
 */
using Room.World_.Building_;
using UnityEngine;

public interface IHealth
{
    Transform Transform { get; }

    void TakeDamage(Tool_Strength strength, Vector2 position, int playerID);
}
