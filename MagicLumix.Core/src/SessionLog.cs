/*
 * Creates a fresh folder for each run, named from the UTC time plus a random eight-character
 * suffix, and starts an empty session.log in it. Append writes timestamped lines under a lock and
 * drops errors. Save replaces files through a temporary file and a move. Callers set Operation,
 * InstallationMode and FirmwareWriteStatus before calling Outcome, which copies them into a
 * key-sorted summary saved as result.json and ignores any failure to write it.
 */
using System.Globalization;

namespace MagicLumix.Core;

internal sealed class SessionLog
{
    private readonly object gate = new();
    private readonly string logPath;

    public string Directory { get; }
    public string Operation { get; set; } = "install";
    public InstallationMode InstallationMode { get; set; }
    public string FirmwareWriteStatus { get; set; } = "not-started";

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORBETO Magic Lumix");

    private static string Now() => DateTime.UtcNow.ToString(
        "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public SessionLog(string? root = null)
    {
        // Colons are replaced because they are not allowed in Windows file names, so 12:30:05
        // becomes 12-30-05 before the suffix is added.
        var stamp = Now().Replace(":", "-") + "-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        Directory = Path.Combine(root ?? Root, "Sessions", stamp);
        System.IO.Directory.CreateDirectory(Directory);
        logPath = Path.Combine(Directory, "session.log");
        File.WriteAllBytes(logPath, []);
    }

    public void Append(string message)
    {
        try
        {
            // The lock keeps lines from concurrent callers on this instance from interleaving, and
            // the empty catch means logging never stops the caller.
            lock (gate) File.AppendAllText(logPath, Now() + " " + message + "\n");
        }
        catch
        {
        }
    }

    public void Save(string name, byte[] data)
    {
        var path = Path.Combine(Directory, name);
        // The random suffix plus CreateNew avoids reusing a leftover temp file, and Flush(true)
        // pushes the data to disk before the move swaps it in.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        {
            using var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write);
            stream.Write(data);
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }

    public void Outcome(string state, string serial, FirmwareVersion? version = null, string? error = null)
    {
        // Ordinal keys give a fixed key order, firmwareWrites turns true once the status leaves
        // "not-started", and the serial is stored only as a hash.
        var summary = new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["state"] = state,
            ["model"] = "DC-S9",
            ["firmware"] = version == null ? "not verified" : version.RawValue + " / FW" + version.ServiceBuild,
            ["deviceID"] = Bytes.Sha256(Bytes.Utf8(serial)),
            ["firmwareWrites"] = FirmwareWriteStatus != "not-started",
            ["configurationCommits"] = false,
            ["installationMode"] = InstallationModeText.RawValue(InstallationMode),
            ["operation"] = Operation,
            ["firmwareWriteStatus"] = FirmwareWriteStatus,
            ["automaticBatteryReading"] = false,
            ["error"] = error ?? "",
            ["date"] = Now()
        };
        try { Save("result.json", Json.Sorted(summary)); } catch { }
    }
}
