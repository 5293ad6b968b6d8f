/*
 * Camera discovery: off Windows the scan finds no camera, and two scans of the same camera compare
 * equal, Ports included, so ActivationStore.Devices sees no change on a repeated poll.
 */
using MagicLumix.Core;
using Xunit;

namespace MagicLumix.Tests;

public class DiscoveryTests
{
	[Fact]
	public void ScanFindsNoCameraOffWindows()
	{
		if (OperatingSystem.IsWindows()) { return; }
		Assert.Empty(CameraDiscovery.Scan());
	}

	[Fact]
	public void RescanComparesPortsByValue()
	{
		List<CameraDevice> Scan(string port) => [new CameraDevice("X1", "DC-S9", [port], false, true, Link: USBLink.High)];
		Assert.True(Scan("COM5").SequenceEqual(Scan("COM5")));
		Assert.Equal(Scan("COM5")[0].GetHashCode(), Scan("COM5")[0].GetHashCode());
		Assert.False(Scan("COM5").SequenceEqual(Scan("COM6")));
	}
}
