/*
 * Decodes a hex string into bytes, reading two characters per byte with the first as the high
 * nibble and looking each digit up in a table built once by the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

static class HexDecoder
{
    static readonly Dictionary<char, byte> charsToBytes;

    static HexDecoder()
    {
        charsToBytes = "0123456789ABCDEF".Select((c, i) => new { Char = c, Value = (byte)i }).ToDictionary(p => p.Char, p => p.Value);
    }

    public static byte[] Decode(string chars)
    {
        if (chars == null)
            return null;
        // With an odd length the last character is dropped, so "ABC" gives the single byte 0xAB.
        var buffer = new byte[chars.Length / 2];
        for (int i = 0; i < buffer.Length; i++)
        {
            buffer[i] = (byte)(ToByte(chars[2 * i]) << 4 | ToByte(chars[2 * i + 1]));
        }
        return buffer;
    }

    static byte ToByte(char hexChar)
    {
        byte value;
        // Upper-casing first lets lowercase digits match, so "ff" decodes to 255.
        if (charsToBytes.TryGetValue(char.ToUpper(hexChar), out value))
        {
            return value;
        }

        throw new ArgumentException($"Could not convert '{hexChar}' to hex digit", nameof(hexChar));
    }
}
