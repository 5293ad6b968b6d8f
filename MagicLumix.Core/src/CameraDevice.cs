/*
 * One camera found on USB: its serial, model string, the COM ports of its console, whether it is in
 * service or console mode, whether Windows still needs a driver for it, its USB link speed and its
 * device instance ID. Two scans of the same camera compare equal, Ports included, so a repeated
 * poll is seen as no change.
 */
namespace MagicLumix.Core;

/// <summary>The speed the camera's USB link runs at, as the hub reports it.</summary>
public enum USBLink { Low, Full, High, Super }

public static class USBLinkText
{
	public static string Label(this USBLink link) => link switch
	{
		USBLink.Low => "USB 1.1 low speed",
		USBLink.Full => "USB 1.1 full speed",
		USBLink.High => "USB 2.0 high speed",
		_ => "USB 3 SuperSpeed",
	};
}

public sealed record CameraDevice(string Serial, string Model, List<string> Ports, bool IsService, bool IsConsole, bool NeedsDriver = false, USBLink? Link = null, string InstanceId = "")
{
	public string DisplayIdentity => (string.IsNullOrEmpty(Model) ? "Camera" : Model) + " (serial " + Serial + ")";

	/// <summary>
	/// Compares Ports by content, so a list from one scan equals the same ports from the next.
	/// </summary>
	public bool Equals(CameraDevice? other) => other is not null && Serial == other.Serial && Model == other.Model
		&& IsService == other.IsService && IsConsole == other.IsConsole && NeedsDriver == other.NeedsDriver
		&& Link == other.Link && InstanceId == other.InstanceId && Ports.SequenceEqual(other.Ports);
	public override int GetHashCode() => HashCode.Combine(Serial, Model, IsService, IsConsole, NeedsDriver, Link, InstanceId, Ports.Count);
}
