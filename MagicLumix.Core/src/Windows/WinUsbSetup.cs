/*
 * Binds the camera's service-mode device instance to Windows' winusb.inf through SetupAPI. Bind
 * checks the instance ID, the device's product string, compatible ID, current service and the x64
 * struct sizes, then opens the instance in a new device info set. FindWinUsb builds the driver
 * list from winusb.inf alone and, through Detail, requires exactly one Microsoft entry with the
 * WinUSB hardware ID. Bind then adds the interface GUID to the device's registry parameters and
 * installs, and the set is destroyed on every path. RunElevated reports Bind's outcome through a
 * result file and exit code.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using MagicLumix.Core;

namespace MagicLumix.Core.Windows;

/// Installs Windows' own WinUSB catalog driver on the camera's temporary service
/// bootloader. No third-party driver is bundled or loaded by the app.

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WinUsbSetup
{
	public const string Argument = "--setup-usb-driver";
	/// <summary>
	/// Bind writes this into the device's DeviceInterfaceGUIDs, so WinUSB registers a device
	/// interface under it.
	/// </summary>
	public static readonly Guid InterfaceGuid = new("9B2A0769-A55B-4A4C-942E-F5F967D10AF8");
	/// <summary>
	/// Accepts only USB\VID_04DA&amp;PID_2370\ followed by a single segment with no backslash or
	/// ampersand, ignoring case.
	/// </summary>
	private static readonly Regex Service = new(@"^USB\\VID_04DA&PID_2370\\[^\\&]+$", RegexOptions.IgnoreCase);

	/// <summary>
	/// SP_DEVINFO_DATA layout, 32 bytes in a 64-bit process, checked in Bind.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct Device { public int Size; public Guid Class; public uint DevInst; public nuint Reserved; }

	/// <summary>
	/// SP_DRVINFO_DATA_V2_W layout: a 16-byte header, three 256-character strings, a FILETIME and a
	/// version, 1568 bytes in all on x64.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct Driver
	{
		public int Size;
		public uint Type;
		public nuint Reserved;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Manufacturer;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Provider;
		public System.Runtime.InteropServices.ComTypes.FILETIME Date;
		public ulong Version;
	}

	/// <summary>
	/// SP_DEVINSTALL_PARAMS_W layout, 584 bytes on x64 including the 260-character DriverPath.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct InstallParams
	{
		public int Size; public uint Flags; public uint FlagsEx;
		public nint Parent; public nint Handler; public nint Context;
		public nint Queue; public nuint ClassReserved; public uint Reserved;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DriverPath;
	}
	/// <summary>
	/// SP_DRVINFO_DETAIL_DATA_W on x64 has a fixed size of 1584, with InfFileName at byte 544 and
	/// the HardwareID buffer at byte 1576.
	/// </summary>
	private const int DetailSize = 1584;
	private const int InfFileOffset = 544;
	private const int HardwareIdOffset = 1576;

	[DllImport("setupapi.dll", SetLastError = true)] private static extern nint SetupDiCreateDeviceInfoList(nint guid, nint parent);
	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiOpenDeviceInfoW(nint set, string instance, nint parent, uint flags, ref Device device);
	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiGetDeviceInstallParamsW(nint set, ref Device d, ref InstallParams p);
	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiSetDeviceInstallParamsW(nint set, ref Device d, ref InstallParams p);
	[DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiBuildDriverInfoList(nint set, ref Device d, uint type);
	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiEnumDriverInfoW(nint set, ref Device d, uint type, uint index, ref Driver info);
	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiGetDriverInfoDetailW(nint set, ref Device d, ref Driver info, nint detail, int size, out int required);
	[DllImport("newdev.dll", SetLastError = true)] private static extern bool DiInstallDevice(nint parent, nint set, ref Device d, ref Driver driver, uint flags, out bool reboot);
	[DllImport("setupapi.dll")] private static extern bool SetupDiDestroyDeviceInfoList(nint set);

	/// <summary>
	/// Turns a false SetupAPI result into a Win32Exception carrying the last error and the step
	/// name.
	/// </summary>
	private static void Check(bool ok, string name) { if (!ok) { throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), name); } }

	/// WinUSB is catalogued by several sources. Accepting an arbitrary third-party
	/// provider would make the setup command capable of binding the camera to a
	/// non-Windows driver, so both the provider and the staged INF identity are fixed.
	private const string WinUsbHardwareId = "USB\\MS_COMP_WINUSB";
	/// <summary>
	/// All three must hold: the provider is exactly "Microsoft" (case-sensitive), and the INF path
	/// and the hardware ID equal the expected values, ignoring case.
	/// </summary>
	internal static bool IsWindowsWinUsb(string provider, string infFile, string hardwareId, string expectedInf)
		=> provider == "Microsoft" && string.Equals(infFile, expectedInf, StringComparison.OrdinalIgnoreCase) && string.Equals(hardwareId, WinUsbHardwareId, StringComparison.OrdinalIgnoreCase);

	private static (string FileName, string HardwareId) Detail(nint set, ref Device d, ref Driver info)
	{
		// Tries 8192 bytes first; if the call fails with error 122 and asks for more, it retries
		// once with the required size.
		var size = 8192;
		for (var attempt = 0; attempt < 2; attempt++)
		{
			var detail = Marshal.AllocHGlobal(size);
			try
			{
				// cbSize must equal sizeof(SP_DRVINFO_DETAIL_DATA_W), not the allocation.
				Marshal.WriteInt32(detail, DetailSize);
				if (SetupDiGetDriverInfoDetailW(set, ref d, ref info, detail, size, out var required))
				{
					// The value at offset 12 must exceed 1 for a hardware ID string to be read;
					// otherwise the hardware ID is empty and the match fails.
					var count = Marshal.ReadInt32(detail, 12);
					var hardwareId = count > 1 ? Marshal.PtrToStringUni(detail + HardwareIdOffset) ?? string.Empty : string.Empty;
					return (Marshal.PtrToStringUni(detail + InfFileOffset) ?? string.Empty, hardwareId);
				}
				var error = Marshal.GetLastWin32Error();
				if (error != 122 || required <= size) { throw new System.ComponentModel.Win32Exception(error, "Read Windows' WinUSB driver details"); }
				size = required;
			}
			finally { Marshal.FreeHGlobal(detail); }
		}
		throw new System.ComponentModel.Win32Exception(122, "Read Windows' WinUSB driver details");
	}

	private static Driver FindWinUsb(nint set, ref Device d, string inf)
	{
		var p = new InstallParams { Size = Marshal.SizeOf<InstallParams>() };
		Check(SetupDiGetDeviceInstallParamsW(set, ref d, ref p), "Get install parameters");
		// DriverPath names winusb.inf and 0x010000 limits enumeration to that one INF, so the list
		// cannot include drivers from other files.
		p.Flags |= 0x010000 | 0x800000; p.FlagsEx |= 0x00000800; p.DriverPath = inf;
		Check(SetupDiSetDeviceInstallParamsW(set, ref d, ref p), "Set install parameters");
		// Type 1 asks for this device's compatible-driver list.
		Check(SetupDiBuildDriverInfoList(set, ref d, 1), "List Windows' WinUSB driver");

		var found = default(Driver);
		var matches = 0;
		for (uint i = 0; ; i++)
		{
			var candidate = new Driver { Size = Marshal.SizeOf<Driver>() };
			if (!SetupDiEnumDriverInfoW(set, ref d, 1, i, ref candidate))
			{
				var error = Marshal.GetLastWin32Error();
				// Error 259 marks the end of the list; any other failure throws.
				if (error == 259) { break; }
				throw new System.ComponentModel.Win32Exception(error);
			}
			if (candidate.Provider != "Microsoft") { continue; }
			var (infFile, hardwareId) = Detail(set, ref d, ref candidate);
			if (IsWindowsWinUsb(candidate.Provider, infFile, hardwareId, inf)) { found = candidate; matches++; }
		}
		// Zero matches and more than one match are both refused.
		if (matches != 1) { throw new CameraError("Windows' own WinUSB driver was not found", false); }
		return found;
	}

	public static void Bind(string instance)
	{
		if (!Environment.Is64BitProcess) { throw new CameraError("USB driver setup needs 64-bit Windows", false); }
		if (!Service.IsMatch(instance)) { throw new CameraError("USB driver setup is only for an S9 in service mode", false); }
		var device = WindowsUsb.Present(false).SingleOrDefault(d => string.Equals(d.InstanceId, instance, StringComparison.OrdinalIgnoreCase)) ?? throw new CameraError("The S9 in service mode is no longer connected", false);
		if (device.Product != "DC-S9") { throw new CameraError("Camera model mismatch", false); }
		if (!device.CompatibleIds.Contains(@"USB\Class_FF&SubClass_A0&Prot_B0", StringComparer.OrdinalIgnoreCase)) { throw new CameraError("Service interface mismatch", false); }
		// An empty service means no driver is bound yet, and a device already on WinUSB also
		// passes.
		if (!string.IsNullOrEmpty(device.Service) && !string.Equals(device.Service, "WinUSB", StringComparison.OrdinalIgnoreCase)) { throw new CameraError("Another USB driver (" + device.Service + ") is installed for the S9's service mode. Remove it in Device Manager first", false); }
		// Guards the struct layouts, which are x64-only, before any SetupAPI call uses them.
		if (Marshal.SizeOf<Device>() != 32 || Marshal.SizeOf<InstallParams>() != 584 || Marshal.SizeOf<Driver>() != 1568) { throw new CameraError("Interop size mismatch", false); }
		var set = SetupDiCreateDeviceInfoList(nint.Zero, nint.Zero);
		if (set == Native.InvalidHandle) { throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }
		try
		{
			var d = new Device { Size = Marshal.SizeOf<Device>() };
			Check(SetupDiOpenDeviceInfoW(set, instance, nint.Zero, 0, ref d), "Open the camera's service instance");
			var inf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"INF\winusb.inf");
			var driver = FindWinUsb(set, ref d, inf);
			using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instance + @"\Device Parameters"))
			{
				// Keep unrelated GUIDs, but make MagicLumix's guaranteed.
				var guids = ((key.GetValue("DeviceInterfaceGUIDs") as string[]) ?? Array.Empty<string>()).Append(InterfaceGuid.ToString("B").ToUpperInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
				// Example: an existing value {A} becomes {A} plus this GUID in upper-case braces,
				// and if the GUID is already present in any case, the value keeps its count. It is
				// written before DiInstallDevice so WinUSB finds it when it starts.
				key.SetValue("DeviceInterfaceGUIDs", guids, RegistryValueKind.MultiString);
			}
			// Whether a reboot is needed is discarded.
			Check(DiInstallDevice(nint.Zero, set, ref d, ref driver, 0, out _), "Install Windows' WinUSB driver");
		}
		finally { SetupDiDestroyDeviceInfoList(set); }
	}

	public static int RunElevated(string instance, string resultFile)
	{
		// Writes "ok" or the exception message to resultFile and returns 0 or 1; a failure to
		// write the message is swallowed, and the exit code stays 1.
		try { Bind(instance); File.WriteAllText(resultFile, "ok"); return 0; }
		catch (Exception e) { try { File.WriteAllText(resultFile, e.Message); } catch { } return 1; }
	}
}
