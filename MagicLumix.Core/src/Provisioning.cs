/*
 * Validates a downloaded feature bundle and turns it into the files to put on a card.
 * ProvisioningPackage.Validate checks the manifest alone: feature order, token and hash format,
 * expiry, size limits, and that the policy mask and hash match the release features.
 * ProvisionedCard calls Validate first, then checks every downloaded byte array against the
 * manifest. It compares the start-up files with the app's own and checks the launcher header,
 * embedded policy block and FNV-1a checksum. Programs supplies both the required file names and
 * their write order.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MagicLumix.Core;

public sealed record ProvisioningPolicy(int Schema, int Mask, string Sha256);

public sealed record ProvisioningPackageFile(string Name, string Sha256, int Bytes);

public sealed record ProvisioningPackage(string ReleaseId, string Version, string Token, string ExpiresAt,
    int Build, string[] Features, string[] ReleaseFeatures, ProvisioningPolicy FeaturePolicy,
    ProvisioningPackageFile[] Files, string DownloadBaseURL, string? HelpText)
{
    /// <summary>
    /// Canonical feature order; both Features and ReleaseFeatures must appear as an ordered
    /// subsequence of this list.
    /// </summary>
    static readonly string[] OrderedFeatures = ["QUAKE", "RAW VIDEO", "CARD BENCHMARK", "XPAN", "3K48 SOURCE TRACE", "3K48 MOV CHECK", "FILMIC MODE"];
    /// <summary>
    /// One bit per feature; for ReleaseFeatures ["QUAKE", "XPAN"] the expected policy mask is 1 | 8
    /// = 9.
    /// </summary>
    static readonly Dictionary<string, int> FeatureBits = new()
    {
        ["QUAKE"] = 1,
        ["RAW VIDEO"] = 2,
        ["CARD BENCHMARK"] = 4,
        ["XPAN"] = 8,
        ["3K48 SOURCE TRACE"] = 16,
        ["3K48 MOV CHECK"] = 32,
        ["FILMIC MODE"] = 64,
    };

    /// <summary>
    /// For ["QUAKE", "XPAN"] this yields S9TEST.BIN, S9QK24.PAK, S9QG45.BIN, S9MENU4.BIN,
    /// S9QL45.BIN, S9AUTO.BIN, with S9AUTO.BIN always last.
    /// </summary>
    public static string[] Programs(string[] features)
    {
        var names = new List<string> { "S9TEST.BIN" };
        names.AddRange(features.Contains("QUAKE") ? ["S9QK24.PAK", "S9QG45.BIN"] : []);
        names.AddRange(features.Contains("RAW VIDEO") ? ["S9MENU1.BIN"] : []);
        names.AddRange(features.Contains("CARD BENCHMARK") ? ["S9MENU2.BIN"] : []);
        names.AddRange(features.Contains("XPAN") ? ["S9MENU4.BIN"] : []);
        names.AddRange(features.Contains("3K48 SOURCE TRACE") ? ["S9MENU3.BIN"] : []);
        names.AddRange(features.Contains("3K48 MOV CHECK") ? ["S9MENU5.BIN"] : []);
        names.AddRange(features.Contains("FILMIC MODE") ? ["S9MENU8.BIN"] : []);
        names.Add("S9QL45.BIN");
        names.Add("S9AUTO.BIN");
        return [.. names];
    }

    /// <summary>
    /// Requires fractional seconds and an explicit Z or offset, so "2030-01-01T00:00:00Z" returns
    /// null.
    /// </summary>
    internal static DateTimeOffset? ParseDate(string text)
    {
        if (!Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}\.\d+(Z|[+-]\d{2}:\d{2})$"))
            return null;
        return DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Accepts upper- or lower-case hex digits.
    /// </summary>
    static bool Hex64(string s) => s.Length == 64 && s.All(Uri.IsHexDigit);

    public void Validate()
    {
        // A duplicate name shrinks this set below Files.Length, which the check below rejects.
        var names = Files.Select(f => f.Name).ToHashSet();
        var ordered = OrderedFeatures.Where(Features.Contains).ToArray();
        // Comparing against the filtered canonical list rejects unknown, duplicated or misordered
        // features, so every feature reaching the mask has a bit.
        if (!Features.SequenceEqual(ordered) || !ReleaseFeatures.SequenceEqual(OrderedFeatures.Where(ReleaseFeatures.Contains)) ||
            !Features.All(ReleaseFeatures.Contains) ||
            Build <= 0 || !Hex64(Token) || DownloadBaseURL != "https://www.torbeto.example/magic-lumix/provisioning/files/" ||
            ParseDate(ExpiresAt) is not { } expiry || expiry <= DateTimeOffset.UtcNow ||
            Files.Length != names.Count || !names.SetEquals(Programs(Features).Concat(CardBundle.NoticeNames)) ||
            Files.Any(f => f.Bytes is < 1 or > 67108864 || !Hex64(f.Sha256)) ||
            Files.Sum(f => (long)f.Bytes) > 256L * 1048576)
            throw new CameraError("Invalid customer feature bundle");

        AppRelease.VersionParts(Version);
        // Rebuilds the exact JSON bytes whose hash the policy must carry; key order and escaping
        // both change the hash.
        var releaseMetadata = Bytes.Utf8("{\"features\":" + JsonSerializer.Serialize(ReleaseFeatures,
            new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
            + ",\"firmware\":\"0210\",\"model\":\"DC-S9\"}");
        var mask = ReleaseFeatures.Aggregate(0, (m, f) => m | (FeatureBits.GetValueOrDefault(f)));
        if (FeaturePolicy.Schema != 1 || FeaturePolicy.Mask != mask || FeaturePolicy.Sha256 != Bytes.Sha256(releaseMetadata))
            throw new CameraError("Shared launcher policy does not match this release");
    }
}

/// <summary>Validates every downloaded byte before the files are put on a card.</summary>
public sealed class ProvisionedCard
{
    public string[] Features { get; }
    internal List<CardFile> Files { get; }

    internal ProvisionedCard(ProvisioningPackage package, Dictionary<string, byte[]> data)
    {
        package.Validate();
        // Extra or missing downloads fail here, before any content is inspected.
        if (!data.Keys.ToHashSet().SetEquals(package.Files.Select(static f => f.Name)))
            throw new CameraError("Incomplete feature download");
        foreach (var expected in package.Files)
            if (!data.TryGetValue(expected.Name, out var downloaded) || downloaded.Length != expected.Bytes || Bytes.Sha256(downloaded) != expected.Sha256.ToLowerInvariant())
                throw new CameraError(expected.Name + " failed download verification");

        var free = new FirmwareProfile();
        // The start-up programs must be byte-identical to the ones bundled with the app.
        if (!Bytes.Same(data["S9TEST.BIN"], free.TestProgram) || !Bytes.Same(data["S9AUTO.BIN"], free.StartupProgram))
            throw new CameraError("The full version on the licence server is for a different Magic Lumix release: its start-up files (S9AUTO.BIN, S9TEST.BIN) differ from this app's. Nothing was written to the SD card. The full version can be prepared once the server has this release.");
        // Eight bytes: schema 1 at offset 0 and the feature mask at offset 4, matching the schema
        // and mask Validate already checked.
        var metadata = new byte[8]; Bytes.Put(metadata, 1u, 0); Bytes.Put(metadata, (uint)package.FeaturePolicy.Mask, 4);
        var block = Bytes.Concat(Bytes.Utf8("ML-S9-21-GATE1\0\0"), metadata, Bytes.FromHex(package.FeaturePolicy.Sha256));
        // The launcher needs a 64-byte header with a fixed first word, 528 at offset 12, payload
        // length at offset 4 and zeros in bytes 16–63, and the policy block must appear in the
        // payload.
        if (!data.TryGetValue("S9QL45.BIN", out var launcher) || launcher.Length < 64 || Bytes.IndexOf(Bytes.SuffixFrom(launcher, 64), block) < 0 ||
            Bytes.U32(launcher, 0) != 0x3241_3953u || Bytes.U32(launcher, 12) != 528 || (int)Bytes.U32(launcher, 4) != launcher.Length - 64 ||
            launcher[16..64].AsSpan().ContainsAnyExcept((byte)0))
            throw new CameraError("Incorrect shared launcher for this release");
        // 32-bit FNV-1a over the payload only; the result must equal the word at header offset 8.
        var checksum = 0x811c9dc5u;
        for (var i = 64; i < launcher.Length; i++) checksum = (checksum ^ launcher[i]) * 16777619u;
        if (Bytes.U32(launcher, 8) != checksum) throw new CameraError("Launcher checksum mismatch");

        Features = package.Features;
        var programs = ProvisioningPackage.Programs(Features);
        // A help file is added only when CardHelp.File returns bytes for the given text.
        var help = package.HelpText is { } helpText && CardHelp.File(helpText) is { } helpBytes
            ? new[] { new CardFile(CardHelp.FileName, helpBytes) }
            : [];
        // programs[..^1] drops S9AUTO.BIN so it can go after the notices and optional help, making
        // it the final file.
        Files = [.. programs[..^1].Concat(CardBundle.NoticeNames).Select(n => new CardFile(n, data[n])), .. help, new CardFile("S9AUTO.BIN", data["S9AUTO.BIN"])];
    }
}
