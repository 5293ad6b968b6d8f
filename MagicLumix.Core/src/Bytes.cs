/*
 * Byte-array helpers: lowercase hex and SHA-256 text, little-endian integer reads and writes,
 * slicing, searching and UTF-8 conversion. The integer reads and Sub check bounds first and raise
 * CameraError. Put, SuffixFrom, Replace and the searches leave range errors to the runtime's span
 * checks.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace MagicLumix.Core;

public static class Bytes
{
    public static string Hex(this byte[] data) => Convert.ToHexString(data).ToLowerInvariant();
    public static string Sha256(this byte[] data) => SHA256.HashData(data).Hex();
    /// <summary>
    /// Rejects odd lengths and any non-hex character before converting, so prefixes or signs can
    /// never reach Convert.ToByte.
    /// </summary>
    public static byte[] FromHex(string hex)
    {
        if (hex.Length % 2 != 0) throw new CameraError("Invalid hexadecimal data");
        var output = new byte[hex.Length / 2];
        for (var i = 0; i < output.Length; i++)
        {
            if (!IsHex(hex[i * 2]) || !IsHex(hex[i * 2 + 1])) throw new CameraError("Invalid hexadecimal data");
            output[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        return output;
    }
    private static bool IsHex(char c) => c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');
    private static void Check(byte[] data, int offset, int size)
    {
        if (offset < 0 || offset + size > data.Length) throw new CameraError("Truncated camera response");
    }
    public static uint U32(this byte[] data, int offset) { Check(data, offset, 4); return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset)); }
    public static ushort U16(this byte[] data, int offset) { Check(data, offset, 2); return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset)); }
    public static ulong U64(this byte[] data, int offset) { Check(data, offset, 8); return BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset)); }
    public static void Put(this byte[] data, ushort value, int offset) => BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset), value);
    public static void Put(this byte[] data, uint value, int offset) => BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(offset), value);
    public static void Put(this byte[] data, ulong value, int offset) => BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(offset), value);
    public static byte[] Word(ulong value) { var b = new byte[8]; b.Put(value, 0); return b; }
    /// <summary>
    /// Returns false if either array is null; otherwise compares contents.
    /// </summary>
    public static bool Same(this byte[] a, byte[] b) => a is not null && b is not null && a.AsSpan().SequenceEqual(b);
    public static byte[] Sub(this byte[] data, int start, int count)
    {
        if (start < 0 || count < 0 || start + count > data.Length) throw new CameraError("Truncated camera response");
        return data.AsSpan(start, count).ToArray();
    }
    /// <summary>
    /// Clamps to the array length, so Prefix(13) of a 5-byte array returns all 5 bytes.
    /// </summary>
    public static byte[] Prefix(this byte[] data, int count) => data.AsSpan(0, Math.Min(count, data.Length)).ToArray();
    /// <summary>
    /// Returns the last min(count, length) bytes.
    /// </summary>
    public static byte[] Suffix(this byte[] data, int count) => data.AsSpan(data.Length - Math.Min(count, data.Length)).ToArray();
    public static byte[] SuffixFrom(this byte[] data, int start) => data.AsSpan(start).ToArray();
    /// <summary>
    /// Joins the parts in argument order into one new array.
    /// </summary>
    public static byte[] Concat(params byte[][] parts)
    {
        var output = new byte[parts.Sum(p => p.Length)];
        var n = 0; foreach (var p in parts) { p.CopyTo(output, n); n += p.Length; }
        return output;
    }
    /// <summary>
    /// Overwrites in place from start and throws if the replacement does not fit.
    /// </summary>
    public static void Replace(this byte[] data, int start, byte[] with) => with.CopyTo(data, start);
    public static int IndexOf(this byte[] data, byte[] pattern) => data.AsSpan().IndexOf(pattern);
    public static int LastIndexOf(this byte[] data, byte[] pattern) => data.AsSpan().LastIndexOf(pattern);
    public static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);
    /// <summary>
    /// Invalid UTF-8 sequences decode to replacement characters rather than throwing.
    /// </summary>
    public static string Text(byte[] data) => Encoding.UTF8.GetString(data);
}
