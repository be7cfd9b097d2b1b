/*
 * Computes MD5 digests in managed code: GetHash pads the input to whole 64-byte blocks and passes
 * each block to Transform. Transform updates one ABCDStruct chaining state by reference, and
 * GetHash writes its four final words out as 16 bytes. GetHashString wraps this for text, hashing
 * the string's UTF-8 bytes and returning hex digits.
 */
using System;
using System.Text;

/// <summary>
/// MD5 (RFC 1321) over the state ABCDStruct, for the platform that has no MD5 of its own.
/// </summary>
public static class MD5Core
{
    private static readonly int[] Shifts =
    {
        7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
        5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
        4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
        6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
    };

    /// <summary>
    /// Per-step additive constants, filled once by the static constructor as floor(|sin(i+1)| *
    /// 2^32) for i = 0..63.
    /// </summary>
    private static readonly uint[] Sines = new uint[64];

    static MD5Core()
    {
        for (int i = 0; i < 64; i++)
        {
            Sines[i] = (uint)(long)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
        }
    }

    /// <summary>The hex MD5 (upper case) of the string's UTF-8 bytes.</summary>
    public static string GetHashString(string input)
    {
        byte[] hash = GetHash(Encoding.UTF8.GetBytes(input));
        // BitConverter.ToString joins upper-case byte pairs with dashes, as in "0A-FF"; dropping
        // the dashes leaves 32 hex digits.
        return BitConverter.ToString(hash).Replace("-", "");
    }

    public static byte[] GetHash(byte[] input)
    {
        ABCDStruct abcd = new ABCDStruct { A = 0x67452301, B = 0xefcdab89, C = 0x98badcfe, D = 0x10325476 };

        // 补位：0x80，再补 0 到 56 (mod 64) 字节，最后 8 字节为位长度（低位在前）
        int length = ((input.Length + 8) / 64 + 1) * 64;
        // The length always leaves room for the 0x80 byte and the 8-byte bit count: 55 input bytes
        // give ((55+8)/64+1)*64 = 64, but 56 give 128, since 56+1+8 exceeds one block.
        byte[] message = new byte[length];
        Array.Copy(input, message, input.Length);
        message[input.Length] = 0x80;
        ulong bits = (ulong)input.Length * 8;
        for (int i = 0; i < 8; i++)
        {
            // The bit count is stored low byte first, so 3 input bytes put 24 in message[length-8]
            // and zeros after it.
            message[length - 8 + i] = (byte)(bits >> (8 * i));
        }

        uint[] x = new uint[16];
        for (int block = 0; block < length; block += 64)
        {
            for (int i = 0; i < 16; i++)
            {
                // Takes 16 32-bit words from one 64-byte block, in the byte order BitConverter
                // uses on the platform.
                x[i] = BitConverter.ToUInt32(message, block + i * 4);
            }
            // abcd is passed by reference, so each block starts from the state the previous block
            // left.
            Transform(ref abcd, x);
        }

        byte[] result = new byte[16];
        Array.Copy(BitConverter.GetBytes(abcd.A), 0, result, 0, 4);
        Array.Copy(BitConverter.GetBytes(abcd.B), 0, result, 4, 4);
        Array.Copy(BitConverter.GetBytes(abcd.C), 0, result, 8, 4);
        Array.Copy(BitConverter.GetBytes(abcd.D), 0, result, 12, 4);
        return result;
    }

    /// <summary>
    /// Runs the 64 steps on one block: each round of 16 steps has its own mixing function f and
    /// word order g, so step 17 reads x[(5*17+1)%16] = x[6], step 33 reads x[8] and step 49 reads
    /// x[7]; the working copies are then added back into the state.
    /// </summary>
    private static void Transform(ref ABCDStruct abcd, uint[] x)
    {
        uint a = abcd.A, b = abcd.B, c = abcd.C, d = abcd.D;
        for (int i = 0; i < 64; i++)
        {
            uint f;
            int g;
            if (i < 16) { f = (b & c) | (~b & d); g = i; }
            else if (i < 32) { f = (d & b) | (~d & c); g = (5 * i + 1) % 16; }
            else if (i < 48) { f = b ^ c ^ d; g = (3 * i + 5) % 16; }
            else { f = c ^ (b | ~d); g = (7 * i) % 16; }
            uint sum = a + f + Sines[i] + x[g];
            a = d;
            d = c;
            c = b;
            b = b + ((sum << Shifts[i]) | (sum >> (32 - Shifts[i])));
        }
        abcd.A += a;
        abcd.B += b;
        abcd.C += c;
        abcd.D += d;
    }
}
