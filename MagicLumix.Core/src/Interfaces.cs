/*
 * The seams between the camera logic and its transports: the service-mode USB device, the raw
 * serial console stream, the console protocol on top of it, and the camera session the
 * activation store drives.
 */
namespace MagicLumix.Core;

/// <summary>The S9's service-mode USB interface: one control request, bulk out and bulk in.</summary>
public interface IServiceUsb : IDisposable
{
	int Control(ushort index);
	int Out(byte[] data);
	int In(byte[] buffer);
}

/// <summary>A raw byte stream to the camera's serial console.</summary>
public interface IConsoleStream : IDisposable
{
	void Send(byte[] data);
	byte[] Receive(double timeout);
}

/// <summary>The camera console: one command and its reply, and the startup programs it sends.</summary>
public interface IConsoleIO : IDisposable
{
	string Command(string text, double timeout = 6.0);
	byte[] StartupFile(bool test);
}

/// <summary>The camera jobs ActivationStore runs; CameraService is the real one.</summary>
public interface ICameraSession
{
	Task<string> SessionFolder();
	Task<List<CameraDevice>> Scan();
	Task<FirmwareVersion> Inspect(CameraDevice device, Action<string> progress);
	Task EnableConsole(CameraDevice device, InstallationMode mode, bool batteryConfirmed, Action<string> progress);
	Task Activate(CameraDevice device, InstallationMode mode, Action<string> progress);
	Task VerifyStandardInstallation(CameraDevice device, Action<string> progress);
	Task DeferVerification();
	Task<int> ReadFirmwareState(CameraDevice device, Action<string> progress);
	Task ReleaseConsole(CameraDevice device, Action<string> progress);
	Task EnableUninstallConsole(CameraDevice device, bool batteryConfirmed, bool dryRun, Action<string> progress);
	Task Uninstall(CameraDevice device, Action<string> progress);
	Task VerifyUninstall(CameraDevice device, Action<string> progress);
	Task EnableTesterConsole(CameraDevice device, Action<string> progress);
	Task<List<TesterCheck>> TestConsole(CameraDevice device, bool colourBars, Action<bool> barsShowing, Action<string> progress);
}
