/*
 * Checks and installs a downloaded replacement executable on Windows. Verify requires a writable
 * program folder, a version resource matching the release's product name, version and build, and a
 * signature accepted by WinVerifyTrust. When the running program is signed, the new file must also
 * carry the same certificate subject and issuer. HandOver starts the new file with the finish
 * argument, this process id, the current path and a log path. Finish then runs in that new
 * process: it waits for the old process, moves the old file to a backup, copies itself into place
 * and relaunches, restoring the backup if the copy fails.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MagicLumix.Core;

public static class WindowsUpdater
{
    public const string FinishArgument = "--finish-update";

    /// <summary>
    /// Sequential layouts passed to WinVerifyTrust by pointer; Size fields hold the marshalled
    /// struct sizes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoData
    {
      public uint Size;
      public string Path;
      public nint Handle;
      public nint KnownSubject;
    }
    private struct TrustData
    {
      public uint Size;
      public nint Policy;
      public nint SipClient;
      public uint UIChoice;
      public uint RevocationChecks;
      public uint UnionChoice;
      public nint File;
      public uint StateAction;
      public nint StateData;
      public nint URLReference;
      public uint ProvFlags;
      public uint UIContext;
      public nint Signature;
    }
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(
      nint window, ref Guid action, ref TrustData data);
    public static void Verify(string file, string current, AppRelease release)
    {
      if (!OperatingSystem.IsWindows())
        throw new CameraError("Updates are installed on Windows only");
      var folder = Path.GetDirectoryName(current) ??
        throw new CameraError("Could not find this program's folder");
      if (!Writable(folder))
        throw new CameraError("Move Magic Lumix to a folder you can write to (for example Documents) before updating");
      var version = FileVersionInfo.GetVersionInfo(file);
      var parts = AppRelease.VersionParts(release.Version);
      // For example, if VersionParts yields 1, 2, 3 and Build is 45, the file version must be
      // exactly 1.2.3.45.
      if (version.ProductName != "TORBETO Magic Lumix" ||
          version.FileMajorPart != parts[0] || version.FileMinorPart != parts[1] ||
          version.FileBuildPart != parts[2] || version.FilePrivatePart != release.Build)
        throw new CameraError("The downloaded program does not match the Magic Lumix release");
      if (!Trusted(file))
        throw new CameraError("The update failed signature verification");
      var currentSigner = Signer(current);
      // When the current program has no readable signature, any signer that passed Trusted is
      // accepted.
      if (currentSigner is not null && Signer(file) != currentSigner)
        throw new CameraError("The update is signed by a different publisher");
    }
    private static bool Writable(string folder)
    {
      try
      {
        // A random name avoids touching an existing file; success is judged by creating and
        // deleting it.
        var probe = Path.Combine(folder, ".magic-lumix-write-" + Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(probe, []);
        File.Delete(probe);
        return true;
      }
      catch { return false; }
    }
    private static string? Signer(string file)
    {
      try
      {
        // Returns the signing certificate's subject and issuer, or null if the file has no
        // readable signature.
        using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
        return cert.Subject + "|" + cert.Issuer;
      }
      catch { return null; }
    }
    private static bool Trusted(string file)
    {
      var info = new FileInfoData
      {
        Size = (uint)Marshal.SizeOf<FileInfoData>(),
        Path = file
      };
      // The file info is copied to unmanaged memory so TrustData can point at it. DestroyStructure
      // frees the marshalled path string before the block itself is freed.
      var infoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoData>());
      try
      {
        Marshal.StructureToPtr(info, infoPointer, false);
        var data = new TrustData
        {
          Size = (uint)Marshal.SizeOf<TrustData>(),
          UIChoice = 2,
          RevocationChecks = 0,
          UnionChoice = 1,
          File = infoPointer,
          StateAction = 0,
          ProvFlags = 0x10
        };
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        // Only a zero result counts as trusted.
        return WinVerifyTrust(new nint(-1), ref action, ref data) == 0;
      }
      finally
      {
        Marshal.DestroyStructure<FileInfoData>(infoPointer);
        Marshal.FreeHGlobal(infoPointer);
      }
    }
    public static void HandOver(string file, string current, int pid, string log)
    {
      var psi = new ProcessStartInfo(file) { UseShellExecute = false };
      // This order is the one Finish expects in args[0] to args[3].
      foreach (var argument in new[] { FinishArgument, pid.ToString(), current, log })
        psi.ArgumentList.Add(argument);
      Process.Start(psi);
    }
    public static int Finish(string[] args)
    {
      // Any other argument shape returns 2 without touching files.
      if (args.Length != 4 || !int.TryParse(args[1], out var pid)) return 2;
      var current = args[2];
      var log = args[3];
      void Note(string text)
      {
        try
        {
          // Logging is best-effort; write failures are ignored.
          File.AppendAllText(log, DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
        }
        catch { }
      }
      var source = Environment.ProcessPath ?? "";
      // Eight random hex characters keep repeated updates from colliding on the backup name.
      var backup = current + ".previous-" + Guid.NewGuid().ToString("N")[..8];
      try
      {
        try
        {
          using var process = Process.GetProcessById(pid);
          // Waits up to 60 seconds for the old process to exit. GetProcessById throws
          // ArgumentException when it has already exited, and that case proceeds.
          if (!process.WaitForExit(60_000))
          {
            Note("Old app is still running; update cancelled.");
            return 1;
          }
        }
        catch (ArgumentException) { }
        // Moving the old file first frees its path for the copy.
        File.Move(current, backup);
        try { File.Copy(source, current); }
        catch (Exception ex)
        {
          Note("Copy failed: " + ex.Message);
          // Removes any partial copy, puts the backup back and relaunches the old program.
          if (File.Exists(current)) File.Delete(current);
          File.Move(backup, current);
          Process.Start(new ProcessStartInfo(current) { UseShellExecute = true });
          return 1;
        }
        Process.Start(new ProcessStartInfo(current) { UseShellExecute = true });
        // The backup is kept, not deleted.
        Note("Update launched. Previous app retained at: " + backup);
        return 0;
      }
      catch (Exception ex)
      {
        // Any other failure is logged and returns 1 with no further rollback.
        Note("Update stopped: " + ex.Message);
        return 1;
      }
    }
}
