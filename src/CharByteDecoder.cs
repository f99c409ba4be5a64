/*
 * Converts a string to bytes, one per character, by looking up each uppercased character in a
 * table built from positions in a resource string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class CharByteDecoder
{
    /// <summary>
    /// Maps each character to its index; a repeated character makes ToDictionary throw.
    /// </summary>
    private static readonly Dictionary<char, byte> Alphabet = ((IEnumerable<char>)StringResources.GetString(24020)).Select((c, i) => new { Char = c, Value = (byte)i }).ToDictionary(p => p.Char, p => p.Value);

    public static byte[] DecodeString(string data)
    {
        // Null input yields null instead of throwing.
        if (data == null)
            return null;

        byte[] bytes = new byte[data.Length];

        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = ToByte(data[i]);

        return bytes;
    }

    private static byte ToByte(char c)
    {
        if (!Alphabet.TryGetValue(char.ToUpper(c), out byte value))
            throw new ArgumentException($"The hash contains an invalid character: {c}", nameof(c));

        return value;
    }
}
