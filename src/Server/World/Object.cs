/*
 * Plain data record: collider size, position, rotation and health.
 */
using UnityEngine;

namespace Room.World_
{
    public class Object
    {
        public float Collider { get; set; }
        public Vector2 Position;
        public float Rotation;
        public int Health { get; set; }
    }
}
