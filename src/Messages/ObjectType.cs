/// <summary>
/// Byte-sized categories of world objects: players, mobs, buildings and environment.
/// </summary>
public enum ObjectType : byte
{
    Player,
    Mob,
    Building,
    Environment
}
