/*
 * Opens a COM port as the camera's console with 115200 baud, 8 data bits, no parity, one stop bit,
 * and DTR and RTS raised, then sends and receives raw bytes. Receive reconfigures the read timeout
 * only when it changes.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using MagicLumix.Core;
using static MagicLumix.Core.Windows.Native;

namespace MagicLumix.Core.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsSerialPort : IConsoleStream
{
	private readonly SafeFileHandle handle;
	private uint timeoutSet;
	private WindowsSerialPort(SafeFileHandle handle) { this.handle = handle; }

	public static WindowsSerialPort Open(string name)
	{
		// Accepts only COM1 to COM999, with no leading zero.
		if (!Regex.IsMatch(name, @"^COM[1-9][0-9]{0,2}$")) { throw new CameraError("Unexpected USB serial port", false); }
		// Share mode 0 opens the port exclusively; the \\.\ prefix lets names above COM9 open.
		var file = Native.CreateFileW(@"\\.\" + name, 0xC0000000, 0, nint.Zero, 3, 0, nint.Zero);
		if (file.IsInvalid) { throw new CameraError(Marshal.GetLastWin32Error() == 5 ? "Camera console is in use by another app" : "Could not open the camera console", false); }
		try
		{
			var settings = new DCB { DCBlength = (uint)Marshal.SizeOf<DCB>() };
			if (!Native.GetCommState(file, ref settings)) { throw new CameraError("Could not read serial settings", false); }
			settings.BaudRate = 115200;
			settings.Flags = 4113; // Binary, DTR and RTS enabled, XON/XOFF disabled.
			settings.ByteSize = 8; settings.Parity = 0; settings.StopBits = 0;
			if (!Native.SetCommState(file, ref settings)) { throw new CameraError("Could not configure the camera console", false); }
			// Raises DTR (5) and then RTS (3); if either fails the open is aborted and the catch
			// closes the handle.
			if (!Native.EscapeCommFunction(file, 5) || !Native.EscapeCommFunction(file, 3)) { throw new CameraError("Could not enable the USB console", false); }
			var stream = new WindowsSerialPort(file); stream.SetTimeout(1); return stream;
		}
		catch { file.Dispose(); throw; }
	}

	private void SetTimeout(uint milliseconds)
	{
		if (milliseconds == timeoutSet) { return; }
		// With the interval and multiplier at uint.MaxValue, ReadFile returns at once if bytes are
		// waiting, and otherwise waits up to the constant for the first byte.
		var times = new COMMTIMEOUTS { ReadIntervalTimeout = uint.MaxValue, ReadTotalTimeoutMultiplier = uint.MaxValue, ReadTotalTimeoutConstant = milliseconds, WriteTotalTimeoutConstant = 5000 };
		if (!Native.SetCommTimeouts(handle, ref times)) { throw new CameraError("Camera USB connection was lost", false); }
		timeoutSet = milliseconds;
	}

	public void Send(byte[] data)
	{
		if (!Native.WriteFile(handle, data, (uint)data.Length, out var written, nint.Zero) || written != data.Length) { throw new CameraError("Console write failed; connection may have been lost", false); }
	}

	public byte[] Receive(double timeout)
	{
		// Converts seconds to milliseconds with a floor of 1: 0.25 gives 250, and 0 or a negative
		// value gives 1.
		SetTimeout((uint)Math.Clamp(Math.Max(1, timeout * 1000), 1, int.MaxValue));
		var buffer = new byte[8192];
		if (!Native.ReadFile(handle, buffer, (uint)buffer.Length, out var read, nint.Zero)) { throw new CameraError("Camera USB connection was lost", false); }
		// Returns an empty array when nothing arrived before the timeout.
		return Bytes.Prefix(buffer, (int)read);
	}

	public void Dispose() => handle.Dispose();
}
