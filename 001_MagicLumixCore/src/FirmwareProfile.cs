/*
 * Fixed data for one firmware release: named byte checks at camera addresses, version strings and
 * tags, and the RAM addresses that the uninstaller reads and writes. All values are constants,
 * with one shared FirmwareVersion instance.
 */
using System.Security.Cryptography;

namespace MagicLumix.Core;

public sealed record FirmwareCheck(ulong Address, string Hex, string Label)
{
    /// <summary>
    /// Hex is decoded again on each access.
    /// </summary>
    public byte[] Bytes => global::MagicLumix.Core.Bytes.FromHex(Hex);
}

public sealed class FirmwareVersion
{
    public static readonly FirmwareVersion V21 = new();
    public string RawValue => "2.1";
    public string ServiceBuild => "0210";
    public int TestProgramBytes => 72;
    internal uint Tag => 0x210;
    internal uint PackageTag => 0x210;
    internal string ResourcePrefix => "fw21-";
}

public sealed class FirmwareAddresses
{
    public readonly ulong Entry = 0x11c758be0;
    public readonly ulong Pointer = 0x11f60b908;
    public readonly ulong DataSync = 0x11cef5af0;
    public readonly ulong InstructionSync = 0x11cef5c10;
    public readonly ulong LoaderAddress = 0x11e5aa400;
    /// <summary>
    /// This is 0x500 bytes after LoaderAddress, and State is 0x600 after it, which gives the 1280
    /// and 1536 offsets used for the wrapper and the record.
    /// </summary>
    public readonly ulong WrapperAddress = 0x11e5aa900;
    public readonly ulong Hook = 0x11ca5e4c4;
    public readonly ulong State = 0x11e5aaa00;
    public readonly ulong Witness = 0x11e5aa800;
    public readonly byte[] Branch = [0x0f, 0x31, 0x6d, 0x94];
    public readonly ulong Return64 = 0x10f9845f0;
    public readonly ulong Core = 0x10f97c420;
}
