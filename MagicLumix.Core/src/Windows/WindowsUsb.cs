/*
 * Lists the present Panasonic USB devices through SetupAPI. Only instance IDs of the form
 * USB\VID_04DA&PID_xxxx\<serial> count, so composite functions and devices without a serial
 * number are skipped. Each device gives its product ID, serial, product string, bound driver
 * service and compatible IDs; with details it also gives the interface GUIDs in its Device
 * Parameters, the COM ports of the device and its child functions, and the link speed its hub
 * reports.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using static MagicLumix.Core.Windows.Native;

namespace MagicLumix.Core.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsUsb
{
	/// <summary>
	/// WinUsbReady needs WinUSB bound and an interface GUID for it to register, which is what
	/// WinUsbSetup.Bind sets up.
	/// </summary>
	internal sealed record Device(string InstanceId, int ProductId, string Serial, string Product, string Service, string[] CompatibleIds, string[] InterfaceGuids, List<string> Ports, USBLink? Link)
	{
		public bool WinUsbReady => string.Equals(Service, "WinUSB", StringComparison.OrdinalIgnoreCase) && InterfaceGuids.Length > 0;
	}

	private static readonly Regex Panasonic = new(@"^USB\\VID_04DA&PID_([0-9A-F]{4})\\([^\\&]+)$", RegexOptions.IgnoreCase);
	/// <summary>GUID_DEVINTERFACE_USB_HUB.</summary>
	private static readonly Guid Hub = new("F18A0E88-C30C-11D0-8815-00A0C906BED8");
	/// <summary>DEVPKEY_Device_BusReportedDeviceDesc: the device's USB product string.</summary>
	private static readonly PropertyKey ProductKey = new() { Category = new("540B947E-8B40-45BC-A8A2-6A0B894CBDA2"), Id = 4 };

	public static List<Device> Present(bool details)
	{
		var found = new List<Device>();
		var set = SetupDiGetClassDevsW(nint.Zero, "USB", nint.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
		if (set == InvalidHandle) { throw new CameraError("Could not list USB devices", false); }
		try
		{
			var info = new DevInfo { Size = Marshal.SizeOf<DevInfo>() };
			for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref info); i++)
			{
				var id = Id(info.DevInst);
				var match = Panasonic.Match(id ?? "");
				if (!match.Success) { continue; }
				var guids = Array.Empty<string>(); var ports = new List<string>(); USBLink? link = null;
				if (details)
				{
					guids = Parameter(info.DevInst, "DeviceInterfaceGUIDs") as string[] ?? Array.Empty<string>();
					// A device that is itself a serial port names it in its own Device Parameters;
					// a composite one names it in a child function's.
					if (Parameter(info.DevInst, "PortName") is string own) { ports.Add(own); }
					for (var ok = CM_Get_Child(out var child, info.DevInst, 0) == 0; ok; ok = CM_Get_Sibling(out child, child, 0) == 0)
					{
						if (Parameter(child, "PortName") is string port) { ports.Add(port); }
					}
					link = Link(set, ref info);
				}
				var product = Property(set, ref info);
				found.Add(new Device(id!, Convert.ToInt32(match.Groups[1].Value, 16), match.Groups[2].Value, product, Strings(set, ref info, SPDRP_SERVICE).FirstOrDefault() ?? "", Strings(set, ref info, SPDRP_COMPATIBLEIDS), guids, ports, link));
			}
		}
		finally { SetupDiDestroyDeviceInfoList(set); }
		return found;
	}

	private static string? Id(uint devInst)
	{
		var buffer = new char[201];
		return CM_Get_Device_IDW(devInst, buffer, (uint)buffer.Length, 0) == 0 ? new string(buffer).TrimEnd('\0') : null;
	}

	/// <summary>
	/// One value from the device's hardware registry key (Device Parameters), or null when the key
	/// or the value is missing.
	/// </summary>
	private static object? Parameter(uint devInst, string name)
	{
		// Disposition 1 opens an existing key only; flag 0 picks the hardware key.
		if (CM_Open_DevNode_Key(devInst, KEY_READ, 0, 1, out var handle, 0) != 0) { return null; }
		using var key = RegistryKey.FromHandle(new SafeRegistryHandle(handle, true));
		return key.GetValue(name);
	}

	/// <summary>A REG_SZ or REG_MULTI_SZ device property as its strings; empty when unset.</summary>
	private static string[] Strings(nint set, ref DevInfo info, uint property)
	{
		var buffer = new byte[4096];
		if (!SetupDiGetDeviceRegistryPropertyW(set, ref info, property, out _, buffer, (uint)buffer.Length, out var size)) { return Array.Empty<string>(); }
		return Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(size, (uint)buffer.Length)).Split('\0', StringSplitOptions.RemoveEmptyEntries);
	}

	private static string Property(nint set, ref DevInfo info)
	{
		var buffer = new byte[512]; var key = ProductKey;
		if (!SetupDiGetDevicePropertyW(set, ref info, ref key, out _, buffer, (uint)buffer.Length, out var size, 0)) { return ""; }
		return Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(size, (uint)buffer.Length)).TrimEnd('\0');
	}

	/// <summary>
	/// Asks the parent hub for the connection on the device's port (its SPDRP_ADDRESS) through
	/// IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX, whose Speed byte sits at offset 23: 0 low,
	/// 1 full, 2 high, 3 super speed. Null when any step fails.
	/// </summary>
	private static USBLink? Link(nint set, ref DevInfo info)
	{
		var address = new byte[4];
		if (CM_Get_Parent(out var parent, info.DevInst, 0) != 0 || Id(parent) is not { } hub
			|| !SetupDiGetDeviceRegistryPropertyW(set, ref info, SPDRP_ADDRESS, out _, address, 4, out _)) { return null; }
		foreach (var path in InterfacePaths(Hub, hub))
		{
			using var file = CreateFileW(path, 0x40000000, 2, nint.Zero, 3, 0, nint.Zero);
			if (file.IsInvalid) { continue; }
			var buffer = new byte[512];
			address.CopyTo(buffer, 0);
			if (DeviceIoControl(file, 0x220448, buffer, (uint)buffer.Length, buffer, (uint)buffer.Length, out _, nint.Zero) && buffer[23] <= 3) { return (USBLink)buffer[23]; }
		}
		return null;
	}
}
