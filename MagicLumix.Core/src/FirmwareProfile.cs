/*
 * Fixed data for one firmware release: named byte checks at camera addresses, version strings and
 * tags, and the RAM addresses that the uninstaller reads and writes. All values are constants,
 * with one shared FirmwareVersion instance. FirmwareProfile gathers them with the bundled loader,
 * wrapper and card start-up programs of that release (resources named with ResourcePrefix).
 */
using System.Security.Cryptography;
using System.Text.Json;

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

/// <summary>
/// The stock bytes of one release: storage sites read over USB in service mode, and code and data
/// read in RAM over the console. RamChecks must cover Hook and Pointer.
/// </summary>
public sealed class FirmwareDefinition
{
    public IReadOnlyList<FirmwareCheck> StorageChecks { get; } =
    [
        new(0x02cc0100, "fd7bbfa91f2003d5fd7bc1a8c0035fd6", "Start-up call site"),
        new(0x0308d9c0, "ffffffffffffffffffffffffffffffff", "Loader slot"),
        new(0x03abb7f8, "00000000000000000000000000000000", "Loader table"),
    ];
    public IReadOnlyList<FirmwareCheck> RamChecks { get; } =
    [
        new(0x11ca5e4c0, "fd7bbfa91f2003d5fd7bc1a8c0035fd6", "Start-up call"),
        new(0x11f60b908, "e08b751c01000000", "Diagnostic callback"),
        new(0x11c758be0, "e00300aac0035fd6", "Diagnostic routine"),
        new(0x10f9845f0, "000880d2c0035fd6", "Return routine"),
        new(0x11cef5af0, "9f3f03d5c0035fd6", "Data sync"),
        new(0x11cef5c10, "df3f03d5c0035fd6", "Instruction sync"),
        new(0x10f97c420, "fd7bbfa9fd030091", "Core routine"),
    ];
}

/// <summary>
/// The one supported release, S9 2.1. The bundled programs are read from resources on each
/// access, so every caller gets its own copy.
/// </summary>
public sealed class FirmwareProfile
{
    /// <summary>Options for the bundled JSON definitions and manifests: camel-case, case-insensitive.</summary>
    public static readonly JsonSerializerOptions DefinitionOptions = new(JsonSerializerDefaults.Web);
    public FirmwareVersion Version => FirmwareVersion.V21;
    public FirmwareAddresses Addresses { get; } = new();
    public FirmwareDefinition Definition { get; } = new();
    internal byte[] Resource(string name) => BundledData.Read(Version.ResourcePrefix + name);
    /// <summary>S9TEST.BIN as the card holds it; its length must be TestProgramBytes.</summary>
    public byte[] TestProgram => Resource("S9TEST.BIN") is { } data && data.Length == Version.TestProgramBytes ? data : throw new CameraError("Bundled test program failed verification");
    /// <summary>S9AUTO.BIN as the card holds it; the console transfer allows at most 2048 bytes.</summary>
    public byte[] StartupProgram => Resource("S9AUTO.BIN");
    /// <summary>The loader placed at LoaderAddress; it fits the first 944 bytes of the loader region.</summary>
    public byte[] Loader => Resource("loader.bin");
    /// <summary>The wrapper placed at WrapperAddress, 1280 bytes into the loader region.</summary>
    public byte[] Wrapper => Resource("wrapper.bin");
    /// <summary>
    /// The 10 payload bytes of service command 115: the service build as ASCII ("0210"), then the
    /// package tag as a 32-bit word, then two zero bytes.
    /// </summary>
    public void ValidateServiceInfo(byte[] info)
    {
        if (info.Length != 10 || Bytes.Text(info.Prefix(4)) != Version.ServiceBuild || info.U32(4) != Version.PackageTag || info[8] != 0 || info[9] != 0)
            throw new CameraError("This app supports only S9 firmware " + Version.RawValue + ". Update the camera to firmware " + Version.RawValue + " and try again");
    }
}
