/*
 * Builds a verified list of card files from bundled resources and copies it onto the root of a
 * removable Windows volume. CardBundle checks a manifest hash, its model, firmware, feature list
 * and file order, then each program file's length and SHA-256, and places the last program file
 * after the notices and help text. Prepare validates the chosen volume and passes the files to
 * Copy. Copy backs up existing card files, deletes unused modules, writes changed files with
 * readback, and on failure restores changed files in reverse order.
 */
using System.Text.Json;
using System.Text;
using System.Linq;

namespace MagicLumix.Core;

/// <summary>
/// Reads and checks all bundled card files in the constructor, so an instance exists only if every
/// check passed.
/// </summary>
internal sealed class CardBundle
{
    public static readonly string[] NoticeNames = {
        "license.txt", "COPYRIGHT.txt", "AI-NOTICE.txt", "libusb-COPYING.txt", "Quake-GPL.txt", "Quake-README.txt"
    };
    public static string[] ProgramNames => ReleaseSelection.ProgramNames;
    /// <summary>
    /// Default copy order: every program name except the last, then the notices, then S9AUTO.BIN,
    /// which Copy requires to be final.
    /// </summary>
    public static string[] Names => ProgramNames[..^1]
        .Concat(NoticeNames)
        .Concat(new[] { "S9AUTO.BIN" })
        .ToArray();
    private sealed record FileEntry(string Name, string Resource, string Sha256, int Bytes);
    private sealed record Manifest(string Model, string Firmware, string[] Features, FileEntry[] Files);
    public List<CardFile> Files { get; }

    public CardBundle()
    {
        byte[] metadata = BundledData.Read("card-manifest.json");
        // The manifest bytes are hashed before parsing, so the hashes listed inside it are used
        // only when the whole manifest matches the expected value.
        if (Bytes.Sha256(metadata) != ReleaseSelection.ManifestSHA256) throw new CameraError("Card manifest failed verification");
        var manifest = JsonSerializer.Deserialize<Manifest>(metadata, FirmwareProfile.DefinitionOptions)
            ?? throw new CameraError("Unexpected card bundle");
        // File names must match ProgramNames in the same order, because Files below relies on the
        // last manifest entry being the final file.
        if (manifest.Model != "DC-S9" || manifest.Firmware != "0210" || !manifest.Features.SequenceEqual(ReleaseSelection.Features) ||
            !manifest.Files.Select(f => f.Name).SequenceEqual(ProgramNames)) throw new CameraError("Unexpected card bundle");
        var loaded = manifest.Files.Select(file =>
        {
            byte[] data = BundledData.Read(file.Resource);
            if (data.Length != file.Bytes || Bytes.Sha256(data) != file.Sha256)
                throw new CameraError(file.Name + " failed verification");
            return new CardFile(file.Name, data);
        }).ToList();
        var notices = NoticeNames.Select(n => new CardFile(n, BundledData.Read(n))).ToList();
        var optional = new List<CardFile>();
        if (BundledData.Exists(CardHelp.FileName))
        {
            byte[] help = BundledData.Read(CardHelp.FileName);
            // Help text with any byte above 127 is rejected; otherwise it must equal, byte for
            // byte, the file CardHelp.File regenerates from the same text.
            byte[]? expected = help.Any(b => b > 127) ? null : CardHelp.File(Encoding.ASCII.GetString(help));
            if (expected is null || !Bytes.Same(expected, help)) throw new CameraError("Bundled help text failed verification");
            optional.Add(new CardFile(CardHelp.FileName, help));
        }
        // Example: manifest files A, B, C give A, B, the six notices, S9HELP.TXT if bundled, then
        // C.
        Files = [.. loaded[..^1], .. notices, .. optional, loaded[^1]];
    }
}

public sealed record CardPreparationResult(string File, string? Backup, FirmwareVersion Version);

public static class CardPreparation
{
    public static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORBETO Magic Lumix");
    /// <summary>
    /// Returns the S9AUTO.BIN path, the backup folder only if Copy wrote into it, and the version.
    /// Provisioned files replace the bundle, which is then not read.
    /// </summary>
    public static CardPreparationResult Prepare(string root, ProvisionedCard? provisioned = null)
    {
        if (!OperatingSystem.IsWindows()) throw new CameraError("Select the root of a writable SD card or external volume");
        root = CheckVolume(root);
        var files = provisioned?.Files ?? new CardBundle().Files;
        // A fresh GUID folder for each run, so WriteNew with CreateNew never meets an earlier
        // backup.
        string backup = Path.Combine(DataRoot, "Card Backups", Guid.NewGuid().ToString().ToUpperInvariant());
        // Expected names come from the files themselves, so a bundle with help text passes the
        // order check; Copy still requires S9AUTO.BIN last and unique bare names.
        bool created = Copy(files, root, backup, files.Select(f => f.Name).ToArray(), true);
        return new(Path.Combine(root, "S9AUTO.BIN"), created ? backup : null, FirmwareVersion.V21);
    }

    /// <summary>
    /// Accepts only a drive root and returns it. Example: "E:\DCIM" gives drive "E:\" but root
    /// "E:\DCIM\", so it is rejected; a UNC root fails the length and colon test.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string CheckVolume(string selected)
    {
        string root = Path.GetFullPath(selected), drive = Path.GetPathRoot(root)!;
        if (drive is null || !string.Equals(root.TrimEnd('\\') + "\\", drive, StringComparison.OrdinalIgnoreCase) || drive.Length != 3 || drive[1] != ':')
            throw new CameraError("Select the root of a writable SD card or external volume");
        var info = new DriveInfo(drive);
        if (!info.IsReady || VolumeInfo.ReadOnly(drive))
            throw new CameraError("Select the root of a writable SD card or external volume");
        // The volume holding the Windows folder is refused even if it is reported as removable.
        if (string.Equals(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)), drive, StringComparison.OrdinalIgnoreCase))
            throw new CameraError("Select a removable SD card or external volume");
        // Fixed drives pass only when VolumeInfo reports an external medium; network, optical and
        // other drive types fail.
        if (info.DriveType != DriveType.Removable && (info.DriveType != DriveType.Fixed || !VolumeInfo.ExternalMedium(drive)))
            throw new CameraError("Select a removable SD card or external volume");
        return drive;
    }

    /// <summary>
    /// Runs in phases: snapshot and back up, delete unused modules, write, then verify all files.
    /// Rollback covers only names in changed. Returns true when at least one file was backed up.
    /// </summary>
    internal static bool Copy(IReadOnlyList<CardFile> files, string root, string backup, string[]? expectedNames = null,
        bool removeUnusedModules = false, Action<string>? afterWrite = null)
    {
        expectedNames ??= CardBundle.Names;
        afterWrite ??= _ => { };
        // Each name must be a bare file name, because Path.GetFileName drops any folder part; for
        // example "A\B.BIN" fails.
        if (!files.Select(f => f.Name).SequenceEqual(expectedNames) || expectedNames.Length == 0 || expectedNames[^1] != "S9AUTO.BIN" ||
            expectedNames.Distinct().Count() != expectedNames.Length || !expectedNames.All(n => Path.GetFileName(n) == n && n.Length > 0))
            throw new CameraError("Unexpected card copy order");

        // CreateNew throws if the backup file already exists; Flush(true) forces the data to disk
        // before it is read back.
        void WriteNew(string path, byte[] data)
        {
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            stream.Write(data);
            stream.Flush(true);
        }
        // New data goes to a side file and then replaces the target by a move, so a failed write
        // leaves the old card file in place.
        void WriteAtomic(string path, byte[] data)
        {
            string temp = path + ".mltmp";
            if (File.Exists(temp)) File.Delete(temp);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) { stream.Write(data); stream.Flush(true); }
            File.Move(temp, path, true);
        }

        // Known modules are deleted only when this bundle lacks them; for example, a bundle with
        // S9HELP.TXT keeps that file.
        string[] optional = removeUnusedModules
            ? new[] { "S9MENU1.BIN", "S9MENU2.BIN", "S9MENU3.BIN", "S9MENU4.BIN", "S9MENU5.BIN", "S9MENU8.BIN", "S9QG45.BIN", "S9QK24.PAK", "S9HELP.TXT" }
                .Where(n => !expectedNames.Contains(n)).ToArray()
            : [];
        // Gives the rollback order: expected names first, then the removable modules.
        var tracked = expectedNames.Concat(optional).ToArray();
        var originals = new Dictionary<string, byte[]?>();
        // Returns null for a missing file; a directory, a reparse point or a file above 64 MiB
        // (67,108,864 bytes) throws instead of being read.
        byte[]? Existing(string name)
        {
            string path = Path.Combine(root, name);
            if (Directory.Exists(path)) throw new CameraError($"{name} is not a regular card file");
            if (!File.Exists(path)) return null;
            var info = new FileInfo(path);
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.Length > 67_108_864)
                throw new CameraError($"{name} is not a regular card file");
            return File.ReadAllBytes(path);
        }
        // Originals holds only files found at snapshot time, so null here means the file did not
        // exist before.
        byte[]? Original(string name) => originals.TryGetValue(name, out var value) ? value : null;
        var changed = new List<string>();
        // Only existing files whose content will change are backed up, and each backup is read
        // back before any card file is touched.
        foreach (var file in files)
        {
            var original = Existing(file.Name);
            if (original is not null)
            {
                originals[file.Name] = original;
                if (!Bytes.Same(original, file.Data))
                {
                    Directory.CreateDirectory(backup);
                    string saved = Path.Combine(backup, file.Name);
                    WriteNew(saved, original);
                    if (!Bytes.Same(File.ReadAllBytes(saved), original)) throw new CameraError("Card backup verification failed");
                }
            }
        }
        // Every existing unused module is backed up, since all of them are deleted.
        foreach (var name in optional)
        {
            var original = Existing(name);
            if (original is not null)
            {
                originals[name] = original;
                Directory.CreateDirectory(backup);
                string saved = Path.Combine(backup, name);
                WriteNew(saved, original);
                if (!Bytes.Same(File.ReadAllBytes(saved), original)) throw new CameraError("Card backup verification failed");
            }
        }
        try
        {
            foreach (var name in optional)
            {
                // Compares the card with the snapshot, so a file altered since then is neither
                // deleted nor overwritten.
                if (!Same(Existing(name), Original(name))) throw new CameraError($"{name} changed while preparing the card");
                if (Original(name) is not null)
                {
                    // The name is recorded before deleting, so a partial failure is still rolled
                    // back.
                    changed.Add(name);
                    File.Delete(Path.Combine(root, name));
                    afterWrite(name);
                }
                if (Existing(name) is not null) throw new CameraError("Could not remove an unused feature module");
            }
            foreach (var file in files)
            {
                if (!Same(Existing(file.Name), Original(file.Name))) throw new CameraError($"{file.Name} changed while preparing the card");
                // S9AUTO.BIN is written last; before that, every other file must already match its
                // new data on the card.
                if (file.Name == "S9AUTO.BIN")
                    foreach (var required in files.Take(files.Count - 1))
                        if (!Same(Existing(required.Name), required.Data)) throw new CameraError("Card dependency verification failed");
                // Unchanged files are skipped; a file that was missing (null original) always
                // counts as changed.
                if (!Same(Original(file.Name), file.Data))
                {
                    changed.Add(file.Name);
                    WriteAtomic(Path.Combine(root, file.Name), file.Data);
                    if (!Same(Existing(file.Name), file.Data)) throw new CameraError($"{file.Name} readback failed");
                    afterWrite(file.Name);
                }
            }
            // A final pass rereads every file in case a later write disturbed an earlier one.
            foreach (var file in files)
                if (!Same(Existing(file.Name), file.Data)) throw new CameraError("Card readback failed");
        }
        catch (Exception error)
        {
            string message = error.Message;
            try
            {
                // Undoes S9AUTO.BIN first, then the rest in reverse tracked order, restoring each
                // snapshot or deleting files that did not exist.
                foreach (var name in new[] { "S9AUTO.BIN" }.Concat(tracked.Where(n => n != "S9AUTO.BIN").Reverse()).Where(changed.Contains))
                {
                    string path = Path.Combine(root, name);
                    var previous = Original(name);
                    if (previous is not null) WriteAtomic(path, previous);
                    else if (File.Exists(path)) File.Delete(path);
                    if (!Same(Existing(name), Original(name))) throw new CameraError("Card rollback readback failed");
                }
            }
            catch { throw new CameraError(message + "\nCard restoration could not be confirmed. Backups: " + backup); }
            // Both paths throw with the first error's message, adding either that the card was
            // restored or where the backups are.
            throw new CameraError(message + "\nPrevious card files were restored.");
        }
        return Directory.Exists(backup);
    }
    /// <summary>
    /// Two nulls count as equal, meaning absent and expected absent; a null never equals existing
    /// bytes.
    /// </summary>
    internal static bool Same(byte[]? found, byte[]? expected) => found is null ? expected is null : expected is not null && Bytes.Same(found, expected);
}
