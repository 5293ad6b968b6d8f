/*
 * Opens the single connected service-mode camera through WinUSB, proves its identity and interface
 * layout, and carries its control, bulk-out and bulk-in transfers. Open picks the one present
 * device with product ID 0x2370, opens its first interface path, initialises WinUSB and runs
 * Verify, disposing both handles if Verify throws. Transfer methods report failure as negative
 * codes rather than throwing.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using MagicLumix.Core;
using static MagicLumix.Core.Windows.Native;

namespace MagicLumix.Core.Windows;

/// WinUSB implementation of IServiceUsb. No third-party driver.

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WinUsbServiceDevice : IServiceUsb
{
	public const string DriverMissing = "Windows has no USB driver for the S9's service mode yet. Choose Set up USB driver (once per camera, needs administrator rights)";
	private readonly SafeFileHandle file;
	private nint usb;
	private WinUsbServiceDevice(SafeFileHandle file, nint usb) { this.file = file; this.usb = usb; }

	public static WinUsbServiceDevice Open(string serial)
	{
		var devices = WindowsUsb.Present(true).Where(d => d.ProductId == 0x2370).ToList();
		if (devices.Count != 1) { throw new CameraError("Connect exactly one S9 in temporary service mode", false); }
		var device = devices[0];
		if (!device.WinUsbReady) { throw new CameraError(WinUsbServiceDevice.DriverMissing, false); }
		// Takes the first interface path across all of the device's interface GUIDs; finding none
		// at all is reported as a connection failure.
		var path = device.InterfaceGuids.SelectMany(guid => Native.InterfacePaths(new Guid(guid), device.InstanceId)).FirstOrDefault() ?? throw new CameraError("USB connection failed", false);
		var file = Native.CreateFileW(path, 0xC0000000, 3, nint.Zero, 3, 0x40000000, nint.Zero);
		if (file.IsInvalid) { throw new CameraError(Marshal.GetLastWin32Error() == 5 ? "S9 USB interface is busy. Close other camera utilities" : "Could not open the S9. Close other camera utilities", false); }
		if (!Native.WinUsb_Initialize(file, out var usb)) { file.Dispose(); throw new CameraError("S9 USB interface is busy. Close other camera utilities", false); }
		var opened = new WinUsbServiceDevice(file, usb);
		try { opened.Verify(serial); return opened; } catch { opened.Dispose(); throw; }
	}

	private byte[] Descriptor(byte type, byte index, ushort language, int size)
	{
		var buffer = new byte[size];
		if (!Native.WinUsb_GetDescriptor(usb, type, index, language, buffer, (uint)size, out var read)) { throw new CameraError("USB connection failed", false); }
		return Bytes.Prefix(buffer, (int)read);
	}

	private string? Text(byte index)
	{
		if (index == 0) { return null; }
		// String descriptor 0 lists the language IDs, so it needs its 2-byte header plus at least
		// one ID; the first ID, at offset 2, is used to fetch the string.
		var languages = Descriptor(3, 0, 0, 255);
		if (languages.Length < 4) { return null; }
		var descriptor = Descriptor(3, index, Bytes.U16(languages, 2), 255);
		if (descriptor.Length < 2 || descriptor[1] != 3) { return null; }
		var text = new StringBuilder();
		// Reads UTF-16LE pairs up to the smaller of the bytes read and bLength, and any non-ASCII
		// code unit becomes '?'. Example: bytes 06 03 41 00 E9 00 give "A?".
		for (var offset = 2; offset + 1 < Math.Min(descriptor.Length, descriptor[0]); offset += 2) { var value = descriptor[offset] | (descriptor[offset + 1] << 8); text.Append((char)(value < 128 ? value : '?')); }
		return text.ToString();
	}

	private void Verify(string serial)
	{
		var device = Descriptor(1, 0, 0, 18);
		if (device.Length != 18 || Bytes.U16(device, 8) != 0x04DA || Bytes.U16(device, 10) != 0x2370) { throw new CameraError("Connect exactly one S9 in temporary service mode", false); }
		// The 9-byte configuration header is read first only to learn wTotalLength at offset 2,
		// which sizes the full read below.
		var header = Descriptor(2, 0, 0, 9);
		if (header.Length != 9) { throw new CameraError("Unexpected camera USB configuration", false); }
		var config = Descriptor(2, 0, 0, Bytes.U16(header, 2));
		// The full read must match wTotalLength, declare one interface (byte 4) and have
		// configuration value 1 (byte 5).
		if (config.Length != Bytes.U16(header, 2) || config[5] != 1 || config[4] != 1) { throw new CameraError("Unexpected camera USB configuration", false); }
		var interfaces = new List<byte[]>();
		var endpoints = new List<byte[]>();
		// Walks the descriptors after the header by each one's bLength; a bLength below 2 ends the
		// walk, because offset would otherwise stop advancing.
		for (int offset = config[0]; offset + 2 <= config.Length && config[offset] >= 2; offset += config[offset])
		{
			if (offset + config[offset] > config.Length) { throw new CameraError("Unexpected camera USB configuration", false); }
			// Endpoint descriptors are kept only while exactly one interface descriptor has been
			// seen.
			if (config[offset + 1] == 4) { interfaces.Add(Bytes.Sub(config, offset, config[offset])); }
			else if (config[offset + 1] == 5 && interfaces.Count == 1) { endpoints.Add(Bytes.Sub(config, offset, config[offset])); }
		}
		if (interfaces.Count != 1 || interfaces[0].Length < 9) { throw new CameraError("Unexpected camera USB configuration", false); }
		var interfaceDesc = interfaces[0];
		// Requires interface 0, alternate setting 0, vendor class FF with subclass A0 and protocol
		// B0, and exactly three endpoints.
		if (interfaceDesc[2] != 0 || interfaceDesc[3] != 0 || interfaceDesc[5] != 0xFF || interfaceDesc[6] != 0xA0 || interfaceDesc[7] != 0xB0 || interfaceDesc[4] != 3 || endpoints.Count != 3) { throw new CameraError("Camera is not using the supported S9 service interface", false); }
		var foundEndpoints = 0; var packetSize = 0;
		foreach (var endpoint in endpoints)
		{
			if (endpoint.Length < 7) { throw new CameraError("Camera endpoints differ from the supported interface", false); }
			var size = Bytes.U16(endpoint, 4) & 0x7FF;
			var address = endpoint[2]; var kind = endpoint[3] & 3;
			// Bulk endpoints 0x01 and 0x81 set bits 1 and 2 only with a 512 or 1024 byte packet
			// size, and the first size accepted must be matched by the other.
			if (kind == 2 && (address == 0x01 || address == 0x81) && (size == 1024 || size == 512) && (packetSize == 0 || packetSize == size)) { packetSize = size; foundEndpoints |= address == 0x01 ? 1 : 2; }
			if (address == 0x82 && kind == 3 && size > 0) { foundEndpoints |= 4; }
		}
		// All three bits (7) are needed: bulk OUT, bulk IN and an interrupt IN endpoint at 0x82
		// with a nonzero size.
		if (foundEndpoints != 7) { throw new CameraError("Camera endpoints differ from the supported interface", false); }
		// iProduct (byte 15) must read exactly "DC-S9", and iSerialNumber (byte 16) must be
		// nonempty and match the requested serial, ignoring case.
		var product = Text(device[15]);
		if (product != "DC-S9") { throw new CameraError("Camera identity changed; reconnect the selected S9", false); }
		var serialNumber = Text(device[16]);
		if (string.IsNullOrEmpty(serialNumber) || !string.Equals(serialNumber, serial, StringComparison.OrdinalIgnoreCase)) { throw new CameraError("Camera identity changed; reconnect the selected S9", false); }
		uint controlTimeout = 1500, bulkTimeout = 2000;
		// Policy 3 with a 4-byte value sets each pipe's transfer timeout in milliseconds: 1500 for
		// control, 2000 for bulk OUT and IN.
		if (!Native.WinUsb_SetPipePolicy(usb, 0x00, 3, 4, ref controlTimeout) || !Native.WinUsb_SetPipePolicy(usb, 0x01, 3, 4, ref bulkTimeout) || !Native.WinUsb_SetPipePolicy(usb, 0x81, 3, 4, ref bulkTimeout))
		{ throw new CameraError("USB connection failed", false); }
	}

	/// <summary>
	/// Maps the last Win32 error after a failed transfer to a negative code: 121 gives -7, 31 gives
	/// -9, 22 or 1167 give -4, and anything else gives -1.
	/// </summary>
	private static int Error() => Marshal.GetLastWin32Error() switch
	{
		121 => -7,
		31 => -9,
		22 or 1167 => -4,
		_ => -1,
	};

	public int Control(ushort index)
	{
		if (index > 1) { return -2; }
		var setup = new SetupPacket { RequestType = 0x40, Request = 0x00, Value = 0x0000, Index = index, Length = 0 };
		if (!Native.WinUsb_ControlTransfer(usb, setup, null, 0, out _, nint.Zero)) { return Error(); }
		return 0;
	}

	public int Out(byte[] data)
	{
		// Only 16- or 31-byte messages are written. Any other length returns -2 without touching
		// the device, and success returns the bytes written.
		if (data.Length != 16 && data.Length != 31) { return -2; }
		if (!Native.WinUsb_WritePipe(usb, 0x01, data, (uint)data.Length, out var written, nint.Zero)) { return Error(); }
		return (int)written;
	}
	public int In(byte[] buffer)
	{
		// The buffer must hold 13 to 65536 bytes; the result is the byte count actually read,
		// which may be smaller.
		if (buffer.Length < 13 || buffer.Length > 65536) { return -2; }
		if (!Native.WinUsb_ReadPipe(usb, 0x81, buffer, (uint)buffer.Length, out var read, nint.Zero)) { return Error(); }
		return (int)read;
	}

	public void Dispose()
	{
		if (usb != nint.Zero) { Native.WinUsb_Free(usb); usb = nint.Zero; }
		file.Dispose();
	}
}
