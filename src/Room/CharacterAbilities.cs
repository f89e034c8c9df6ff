/*
 * Holds six character stats as an additive int and a float multiplier each, packs them into a
 * fixed 48-byte block and back, and merges two sets with +. Serialize and Deserialize walk the
 * fields in the same order, int before float within each pair. The two methods must change
 * together, or every later field is read from the wrong bytes. Defaults of 0 and 1 make a fresh
 * instance leave the other operand unchanged under +.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class CharacterAbilities
{
    public int AdditionalMovementSpeed = 0;
    public float MultiplierMovementSpeed = 1f;

    public int AdditionalDamageShortRange = 0;
    public float MultiplierDamageShortRange = 1f;

    public int AdditionalDamageLongRange = 0;
    public float MultiplierDamageLongRange = 1f;

    public int AdditionalHealth = 0;
    public float MultiplierHealth = 1f;

    public int AdditionalRegeneration = 0;
    public float MultiplierRegeneration = 1f;

    public int AdditionalProtection = 0;
    public float MultiplierProtection = 1f;

    /// <summary>
    /// Six pairs of a 4-byte int and a 4-byte float give 6 × 8 = 48. This must match the bytes
    /// Serialize writes and Deserialize reads.
    /// </summary>
    public static int DataSize
    {
        get
        {
            return 48;
        }
    }
    /// <summary>
    /// Writes each value with BitConverter, so the bytes follow the machine's endianness. The
    /// result is DataSize bytes long: the first int is at 0, its multiplier at 4, and so on to the
    /// last float at 44.
    /// </summary>
    public byte[] Serialize()
    {
        List<byte> buffer = new List<byte>(DataSize);

        buffer.AddRange(BitConverter.GetBytes(AdditionalMovementSpeed));
        buffer.AddRange(BitConverter.GetBytes(MultiplierMovementSpeed));

        buffer.AddRange(BitConverter.GetBytes(AdditionalDamageShortRange));
        buffer.AddRange(BitConverter.GetBytes(MultiplierDamageShortRange));

        buffer.AddRange(BitConverter.GetBytes(AdditionalDamageLongRange));
        buffer.AddRange(BitConverter.GetBytes(MultiplierDamageLongRange));

        buffer.AddRange(BitConverter.GetBytes(AdditionalHealth));
        buffer.AddRange(BitConverter.GetBytes(MultiplierHealth));

        buffer.AddRange(BitConverter.GetBytes(AdditionalRegeneration));
        buffer.AddRange(BitConverter.GetBytes(MultiplierRegeneration));

        buffer.AddRange(BitConverter.GetBytes(AdditionalProtection));
        buffer.AddRange(BitConverter.GetBytes(MultiplierProtection));

        return buffer.ToArray();
    }
    /// <summary>
    /// Reads DataSize bytes beginning at start, so buffer must hold at least start + 48 bytes or
    /// BitConverter throws; with start 10 the block spans indexes 10 to 57. The reading machine
    /// must share the writer's endianness.
    /// </summary>
    public static CharacterAbilities Deserialize(byte[] buffer, int start)
    {
        CharacterAbilities abilities = new CharacterAbilities();
        int offset = 0;

        abilities.AdditionalMovementSpeed = BitConverter.ToInt32(buffer, offset + start);
        offset += sizeof(int);
        abilities.MultiplierMovementSpeed = BitConverter.ToSingle(buffer, offset + start);
        offset += sizeof(float);

        abilities.AdditionalDamageShortRange = BitConverter.ToInt32(buffer, offset + start);
        offset += sizeof(int);
        abilities.MultiplierDamageShortRange = BitConverter.ToSingle(buffer, offset + start);
        offset += sizeof(float);

        abilities.AdditionalDamageLongRange = BitConverter.ToInt32(buffer, offset + start);
        offset += sizeof(int);
        abilities.MultiplierDamageLongRange = BitConverter.ToSingle(buffer, offset + start);
        offset += sizeof(float);

        abilities.AdditionalHealth = BitConverter.ToInt32(buffer, offset + start);
        offset += sizeof(int);
        abilities.MultiplierHealth = BitConverter.ToSingle(buffer, offset + start);
        offset += sizeof(float);

        abilities.AdditionalRegeneration = BitConverter.ToInt32(buffer, offset + start);
        offset += sizeof(int);
        abilities.MultiplierRegeneration = BitConverter.ToSingle(buffer, offset + start);
        offset += sizeof(float);

        abilities.AdditionalProtection = BitConverter.ToInt32(buffer, offset + start);
        offset += sizeof(int);
        abilities.MultiplierProtection = BitConverter.ToSingle(buffer, offset + start);
        offset += sizeof(float);

        return abilities;
    }
    /// <summary>
    /// Sums the additive parts and multiplies the multipliers, so the order of operands does not
    /// matter: health bonuses 10 and 5 with multipliers 1.5 and 2 give 15 and 3. Both operands must
    /// be non-null.
    /// </summary>
    public static CharacterAbilities operator +(CharacterAbilities a, CharacterAbilities b)
    {
        return new CharacterAbilities
        {
            AdditionalMovementSpeed = a.AdditionalMovementSpeed + b.AdditionalMovementSpeed,
            MultiplierMovementSpeed = a.MultiplierMovementSpeed * b.MultiplierMovementSpeed,
            AdditionalDamageShortRange = a.AdditionalDamageShortRange + b.AdditionalDamageShortRange,
            MultiplierDamageShortRange = a.MultiplierDamageShortRange * b.MultiplierDamageShortRange,
            AdditionalDamageLongRange = a.AdditionalDamageLongRange + b.AdditionalDamageLongRange,
            MultiplierDamageLongRange = a.MultiplierDamageLongRange * b.MultiplierDamageLongRange,
            AdditionalHealth = a.AdditionalHealth + b.AdditionalHealth,
            MultiplierHealth = a.MultiplierHealth * b.MultiplierHealth,
            AdditionalRegeneration = a.AdditionalRegeneration + b.AdditionalRegeneration,
            MultiplierRegeneration = a.MultiplierRegeneration * b.MultiplierRegeneration,
            AdditionalProtection = a.AdditionalProtection + b.AdditionalProtection,
            MultiplierProtection = a.MultiplierProtection * b.MultiplierProtection,
        };
    }
}
