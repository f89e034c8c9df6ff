/// <summary>
/// Byte-sized loot kinds, each named by a resource and a suffix.
/// </summary>
public enum LootType : byte
{
    WinterWood_x3,
    Stone_2x,
    Food_2x,
    Gold_1x,
    ForestWood_x3,
    PalmWood_x3,
    TundraWood_x3,
    StreepWood_x3
}
