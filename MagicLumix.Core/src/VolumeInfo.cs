/*
 * Asks Windows about a drive letter's volume: whether it is read-only (a locked SD card counts),
 * whether a fixed drive sits on an external bus (USB, FireWire, SD or MMC) or holds removable
 * media, and ejects it by locking, dismounting, allowing removal and ejecting the medium. Each
 * takes a root such as "E:\" and answers false when the volume cannot be opened, except ReadOnly,
 * which treats an unreadable volume as not writable.
 */
using static MagicLumix.Core.Windows.Native;

namespace MagicLumix.Core;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class VolumeInfo
{
	public static bool ReadOnly(string drive)
		=> !GetVolumeInformationW(drive, nint.Zero, 0, out _, out _, out var flags, nint.Zero, 0) || (flags & 0x00080000) != 0; // FILE_READ_ONLY_VOLUME

	/// <summary>
	/// IOCTL_STORAGE_QUERY_PROPERTY for the StorageDeviceProperty standard query; the reply's
	/// RemovableMedia byte is at offset 10 and its BusType at 28.
	/// </summary>
	public static bool ExternalMedium(string drive)
	{
		using var volume = CreateFileW(@"\\.\" + drive.Substring(0, 2), 0, 3, nint.Zero, 3, 0, nint.Zero);
		if (volume.IsInvalid) { return false; }
		var reply = new byte[1024];
		if (!DeviceIoControl(volume, 0x2D1400, new byte[12], 12, reply, (uint)reply.Length, out var size, nint.Zero) || size < 32) { return false; }
		return reply[10] != 0 || BitConverter.ToInt32(reply, 28) is 4 or 7 or 12 or 13;
	}

	public static bool Eject(string? root)
	{
		if (root is null || root.Length < 2 || root[1] != ':') { return false; }
		using var volume = CreateFileW(@"\\.\" + root.Substring(0, 2), 0xC0000000, 3, nint.Zero, 3, 0, nint.Zero);
		if (volume.IsInvalid) { return false; }
		// FSCTL_LOCK_VOLUME, FSCTL_DISMOUNT_VOLUME, IOCTL_STORAGE_MEDIA_REMOVAL with PreventMediaRemoval
		// false, then IOCTL_STORAGE_EJECT_MEDIA; the lock fails while another program has a file open.
		return DeviceIoControl(volume, 0x90018, null, 0, null, 0, out _, nint.Zero)
			&& DeviceIoControl(volume, 0x90020, null, 0, null, 0, out _, nint.Zero)
			&& DeviceIoControl(volume, 0x2D4804, new byte[1], 1, null, 0, out _, nint.Zero)
			&& DeviceIoControl(volume, 0x2D4808, null, 0, null, 0, out _, nint.Zero);
	}
}
