/*
 * Fetches a JSON release description, validates it, compares its version with another version and
 * build, and downloads the installer it names. ReleaseService.Latest reads the feed through the
 * redirect-limited client and passes the bytes to AppRelease.Decode, which rejects anything
 * outside fixed schema, product, size and URL rules. Download rechecks the URL and the Windows
 * minimum. It keeps the file only if the final address, byte count and hash all match, and then
 * writes it to a new file.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MagicLumix.Core;

public sealed record AppRelease(int Schema, string Product, string Version, int Build,
    string MinimumWindows, string PublishedAt, string ReleaseNotes, AppRelease.DownloadFile Download)
{
    public static readonly Uri Feed = new("https://www.torbeto.example/magic-lumix/windows/latest.json");

    public sealed record DownloadFile(string Url, int Bytes, string Sha256);

    public static int[] VersionParts(string value)
    {
        var parts = value.Split('.');
        if (parts is not [_, _] and not [_, _, _] || !parts.All(p =>
            p.Length > 0 && p.All(char.IsAsciiDigit) && int.TryParse(p, out _)))
            throw new CameraError("Invalid release version");
        var result = new List<int>(parts.Select(int.Parse));
        result.AddRange(Enumerable.Repeat(0, 3 - parts.Length));
        return result.ToArray();
    }

    static bool Precedes(int[] a, int[] b)
    {
        // Compares the triples left to right. Equal triples return false, so this is a strict
        // less-than.
        for (int i = 0; i < 3; i++) if (a[i] != b[i]) return a[i] < b[i];
        return false;
    }

    public static AppRelease Decode(byte[] data)
    {
        if (data.Length > 128 * 1024) throw new CameraError("Update feed is too large");
        var release = JsonSerializer.Deserialize<AppRelease>(data, ProvisioningService.Options)
            ?? throw new CameraError("Unexpected update feed");
        if (release.Schema != 1 || release.Product != "magic-lumix-windows" ||
            release.Build <= 0 || release.ReleaseNotes is not { Length: <= 16000 })
            throw new CameraError("Unexpected update feed");
        // These calls are made only for validation, and their results are discarded.
        VersionParts(release.Version); VersionParts(release.MinimumWindows);
        // A null Download is allowed. When one is present, its URL must be on the allowed hosts
        // and end in .exe, its size must be from 1 byte to 1 GiB, and its hash must be 64 hex
        // characters of either case.
        if (release.Download is { } file &&
            (!Uri.TryCreate(file.Url, UriKind.Absolute, out var address) || !TORBETO.TrustedUrl(address) ||
             !address.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
             file.Bytes is < 1 or > 1024 * 1024 * 1024 || file.Sha256.Length != 64 ||
             !file.Sha256.All(Uri.IsHexDigit)))
            throw new CameraError("Invalid installer download");
        return release;
    }

    public bool IsNewer(string version, int build)
    {
        var mine = VersionParts(Version); var theirs = VersionParts(version);
        // Take this release as 2.1 build 7. Against 2.1.0 build 5 the triples match, so the build
        // numbers decide and the result is true. Against 2.0.9 the argument's triple precedes this
        // one, so the result is also true.
        return !mine.SequenceEqual(theirs) ? Precedes(theirs, mine) : Build > build;
    }

    public bool SupportsCurrentWindows()
    {
        // For example, a MinimumWindows of "10.0.19041" rejects any Windows 10.0 build below
        // 19041.
        var windows = Environment.OSVersion.Version;
        return !Precedes(new[] { windows.Major, windows.Minor, windows.Build },
            VersionParts(MinimumWindows));
    }
}

public sealed class ReleaseService
{
    readonly HttpClient client = TORBETO.Client(TimeSpan.FromMinutes(10));

    public async Task<AppRelease> Latest()
    {
        var (status, address, bytes) = await TORBETO.Get(client, AppRelease.Feed, 128 * 1024);
        // The redirect handler can return a response that stopped off the allowed hosts, so the
        // final address is checked here along with the status.
        if (status != HttpStatusCode.OK || !TORBETO.TrustedUrl(address))
            throw new CameraError("Could not read TORBETO release notes");
        return AppRelease.Decode(bytes);
    }

    public async Task<string> Download(AppRelease release, string folder, CancellationToken cancel)
    {
        if (release.Download is not { } file || !TORBETO.TrustedUrl(new Uri(file.Url)) ||
            !release.SupportsCurrentWindows())
            throw new CameraError("No compatible installer download is available");
        using var response = await client.GetAsync(new Uri(file.Url), cancel).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK ||
            !TORBETO.TrustedUrl(response.RequestMessage?.RequestUri))
            throw new CameraError("Installer download failed");
        var bytes = await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
        // The size check runs first, so a wrong length fails without hashing. The expected hash is
        // lowercased before it is compared with the result of Bytes.Sha256.
        if (bytes.Length != file.Bytes || Bytes.Sha256(bytes) != file.Sha256.ToLowerInvariant())
            throw new CameraError("Installer download failed its size or SHA-256 check");
        Directory.CreateDirectory(folder);
        var destination = Path.Combine(folder, $"MagicLumix-{release.Version}-{release.Build}.exe");
        // An existing file for the same version and build is never overwritten; the caller gets an
        // error instead.
        if (File.Exists(destination)) throw new CameraError("Update destination already exists");
        // A write that is cancelled or fails removes its partial file, so a later download of the
        // same release can write it again.
        try { await File.WriteAllBytesAsync(destination, bytes, cancel).ConfigureAwait(false); }
        catch { File.Delete(destination); throw; }
        return destination;
    }
}
