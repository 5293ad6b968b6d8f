/*
 * Lists the cameras attached over USB. On Windows every present Panasonic device is read through
 * SetupAPI: product ID 0x2370 is the S9's service mode, which needs Windows' WinUSB driver bound
 * with its interface GUID; any other Panasonic device with a COM port is a console. On other
 * systems no camera is found.
 */
namespace MagicLumix.Core;

public static class CameraDiscovery
{
	public static List<CameraDevice> Scan() => OperatingSystem.IsWindows() ? Attached() : [];

	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	private static List<CameraDevice> Attached() => Windows.WindowsUsb.Present(true).Select(d =>
	{
		var service = d.ProductId == 0x2370;
		return new CameraDevice(d.Serial, d.Product, d.Ports, service, !service && d.Ports.Count > 0, service && !d.WinUsbReady, d.Link, d.InstanceId);
	}).ToList();
}
