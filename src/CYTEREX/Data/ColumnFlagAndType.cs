using System;

namespace CYTEREX.Data
{
    /// <summary>
    /// Each flag is one bit so that a column can combine several; new values must stay distinct
    /// powers of two.
    /// </summary>
    [Flags]
    public enum ColumnFlag
    {
        EnableGoods = 0b1,
        EnableProperty = 0b10,
        ForceInput = 0b100,
        ForceOutput = 0b1000,
        NeverInInput = 0b10000,
        DisabledByDefault = 0b10_0000,
        IsDescription = 0b100_0000,
        /// <summary>
        /// Column present but disabled when in blind inventory mode
        /// </summary>
        DisableWhenBlind = 0b1000_0000,
    }

    public enum ColumnType
    {
        TypeStr,
        /// <summary>
        /// Data is convertible to a 32-bit signed integer and cannot be empty
        /// </summary>
        TypeInt,
        /// <summary>
        /// Data is convertible to a 32-bit signed integer and can be empty
        /// </summary>
        TypeOptInt,
        /// <summary>
        /// Data is convertible to a boolean and cannot be empty
        /// </summary>
        TypeBool,
        /// <summary>
        /// Data is convertible to a boolean and can be empty
        /// </summary>
        TypeOptBool
    }
}
