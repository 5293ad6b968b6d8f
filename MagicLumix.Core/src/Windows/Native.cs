/*
 * The Windows API calls the USB, serial-port and volume code makes: kernel32 files, serial ports
 * and device I/O controls, SetupAPI and cfgmgr32 device enumeration, and WinUSB transfers, with
 * the structs and constants they take. InterfacePaths lists the device interface paths one device
 * instance registers under one interface GUID. Nothing here runs on other systems.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MagicLumix.Core.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class Native
{
	public const uint DIGCF_PRESENT = 0x02, DIGCF_ALLCLASSES = 0x04, DIGCF_DEVICEINTERFACE = 0x10;
	public const uint SPDRP_COMPATIBLEIDS = 0x02, SPDRP_SERVICE = 0x04, SPDRP_ADDRESS = 0x1C;
	public const uint KEY_READ = 0x20019;
	public static readonly nint InvalidHandle = new(-1);

	[StructLayout(LayoutKind.Sequential)]
	public struct DCB
	{
		public uint DCBlength; public uint BaudRate; public uint Flags;
		public ushort wReserved; public ushort XonLim; public ushort XoffLim;
		public byte ByteSize; public byte Parity; public byte StopBits;
		public byte XonChar; public byte XoffChar; public byte ErrorChar; public byte EofChar; public byte EvtChar;
		public ushort wReserved1;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct COMMTIMEOUTS { public uint ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant, WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant; }

	/// <summary>WINUSB_SETUP_PACKET, 8 bytes with no padding.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SetupPacket { public byte RequestType; public byte Request; public ushort Value; public ushort Index; public ushort Length; }

	/// <summary>SP_DEVINFO_DATA.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct DevInfo { public int Size; public Guid Class; public uint DevInst; public nuint Reserved; }

	/// <summary>SP_DEVICE_INTERFACE_DATA.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct InterfaceData { public int Size; public Guid Class; public uint Flags; public nuint Reserved; }

	/// <summary>DEVPROPKEY.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PropertyKey { public Guid Category; public uint Id; }

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);
	[DllImport("kernel32.dll", SetLastError = true)] public static extern bool ReadFile(SafeFileHandle file, byte[] buffer, uint size, out uint read, nint overlapped);
	[DllImport("kernel32.dll", SetLastError = true)] public static extern bool WriteFile(SafeFileHandle file, byte[] buffer, uint size, out uint written, nint overlapped);
	[DllImport("kernel32.dll", SetLastError = true)] public static extern bool GetCommState(SafeFileHandle file, ref DCB dcb);
	[DllImport("kernel32.dll", SetLastError = true)] public static extern bool SetCommState(SafeFileHandle file, ref DCB dcb);
	[DllImport("kernel32.dll", SetLastError = true)] public static extern bool SetCommTimeouts(SafeFileHandle file, ref COMMTIMEOUTS timeouts);
	[DllImport("kernel32.dll", SetLastError = true)] public static extern bool EscapeCommFunction(SafeFileHandle file, uint function);
	[DllImport("kernel32.dll", SetLastError = true)] public static extern bool DeviceIoControl(SafeFileHandle file, uint code, byte[]? input, uint inputSize, byte[]? output, uint outputSize, out uint returned, nint overlapped);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool GetVolumeInformationW(string root, nint name, uint nameSize, out uint serial, out uint componentLength, out uint flags, nint fileSystem, uint fileSystemSize);

	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern nint SetupDiGetClassDevsW(nint guid, string? enumerator, nint parent, uint flags);
	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern nint SetupDiGetClassDevsW(ref Guid guid, string? enumerator, nint parent, uint flags);
	[DllImport("setupapi.dll", SetLastError = true)] public static extern bool SetupDiEnumDeviceInfo(nint set, uint index, ref DevInfo info);
	[DllImport("setupapi.dll", SetLastError = true)] public static extern bool SetupDiGetDeviceRegistryPropertyW(nint set, ref DevInfo info, uint property, out uint type, byte[] buffer, uint size, out uint required);
	[DllImport("setupapi.dll", SetLastError = true)] public static extern bool SetupDiGetDevicePropertyW(nint set, ref DevInfo info, ref PropertyKey key, out uint type, byte[] buffer, uint size, out uint required, uint flags);
	[DllImport("setupapi.dll", SetLastError = true)] public static extern bool SetupDiEnumDeviceInterfaces(nint set, nint info, ref Guid guid, uint index, ref InterfaceData data);
	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool SetupDiGetDeviceInterfaceDetailW(nint set, ref InterfaceData data, nint detail, uint size, out uint required, nint info);
	[DllImport("setupapi.dll", SetLastError = true)] public static extern bool SetupDiDestroyDeviceInfoList(nint set);

	[DllImport("cfgmgr32.dll")] public static extern uint CM_Get_Parent(out uint parent, uint devInst, uint flags);
	[DllImport("cfgmgr32.dll")] public static extern uint CM_Get_Child(out uint child, uint devInst, uint flags);
	[DllImport("cfgmgr32.dll")] public static extern uint CM_Get_Sibling(out uint sibling, uint devInst, uint flags);
	[DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] public static extern uint CM_Get_Device_IDW(uint devInst, [Out] char[] buffer, uint size, uint flags);
	[DllImport("cfgmgr32.dll")] public static extern uint CM_Open_DevNode_Key(uint devInst, uint access, uint profile, uint disposition, out nint key, uint flags);

	[DllImport("winusb.dll", SetLastError = true)] public static extern bool WinUsb_Initialize(SafeFileHandle file, out nint usb);
	[DllImport("winusb.dll", SetLastError = true)] public static extern bool WinUsb_Free(nint usb);
	[DllImport("winusb.dll", SetLastError = true)] public static extern bool WinUsb_GetDescriptor(nint usb, byte type, byte index, ushort language, byte[] buffer, uint size, out uint read);
	[DllImport("winusb.dll", SetLastError = true)] public static extern bool WinUsb_SetPipePolicy(nint usb, byte pipe, uint policy, uint size, ref uint value);
	[DllImport("winusb.dll", SetLastError = true)] public static extern bool WinUsb_ControlTransfer(nint usb, SetupPacket setup, byte[]? buffer, uint size, out uint transferred, nint overlapped);
	[DllImport("winusb.dll", SetLastError = true)] public static extern bool WinUsb_WritePipe(nint usb, byte pipe, byte[] buffer, uint size, out uint written, nint overlapped);
	[DllImport("winusb.dll", SetLastError = true)] public static extern bool WinUsb_ReadPipe(nint usb, byte pipe, byte[] buffer, uint size, out uint read, nint overlapped);

	/// <summary>
	/// The paths of the present interfaces the device instance registers under guid, in SetupAPI's
	/// order; empty when it registers none.
	/// </summary>
	public static List<string> InterfacePaths(Guid guid, string instance)
	{
		var paths = new List<string>();
		var set = SetupDiGetClassDevsW(ref guid, instance, nint.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
		if (set == InvalidHandle) { return paths; }
		try
		{
			var data = new InterfaceData { Size = Marshal.SizeOf<InterfaceData>() };
			for (uint i = 0; SetupDiEnumDeviceInterfaces(set, nint.Zero, ref guid, i, ref data); i++)
			{
				SetupDiGetDeviceInterfaceDetailW(set, ref data, nint.Zero, 0, out var required, nint.Zero);
				var detail = Marshal.AllocHGlobal((int)Math.Max(required, 8));
				try
				{
					// cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_W is 8 in a 64-bit process and 6 in a
					// 32-bit one; the path starts at byte 4.
					Marshal.WriteInt32(detail, nint.Size == 8 ? 8 : 6);
					if (SetupDiGetDeviceInterfaceDetailW(set, ref data, detail, required, out _, nint.Zero)) { paths.Add(Marshal.PtrToStringUni(detail + 4)!); }
				}
				finally { Marshal.FreeHGlobal(detail); }
			}
		}
		finally { SetupDiDestroyDeviceInfoList(set); }
		return paths;
	}
}
