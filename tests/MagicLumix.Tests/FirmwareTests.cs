/*
 * Firmware profile rules: the service reply must name build 0210, the console policy refuses
 * writes outside the loader region and callback targets it knows, and the stored blocks map to a
 * state only when they match one byte for byte and both readings agree.
 */
using MagicLumix.Core;
using Xunit;

namespace MagicLumix.Tests;

public class FirmwareTests
{
	static readonly FirmwareProfile Profile = new();

	[Fact]
	public void ServiceInfoMustNameBuild0210()
	{
		byte[] Info(string build) { var info = new byte[10]; Bytes.Utf8(build).CopyTo(info, 0); info.Put(0x210u, 4); return info; }
		Profile.ValidateServiceInfo(Info("0210"));
		Assert.Throws<CameraError>(() => Profile.ValidateServiceInfo(Info("0200")));
	}

	[Fact]
	public void PolicyRefusesWritesOutsideTheLoaderRegion()
	{
		var a = Profile.Addresses;
		ConsolePolicy.Validate($"wr 0x{a.LoaderAddress:x} 00112233", a, InstallationMode.Standard);
		Assert.Throws<CameraError>(() => ConsolePolicy.Validate($"wr 0x{a.Entry:x} 00112233", a, InstallationMode.Standard));
		Assert.Throws<CameraError>(() => ConsolePolicy.Validate($"wr 0x{a.LoaderAddress + 1660:x} 0011223344", a, InstallationMode.Standard));
		// The callback may only point at known routines, and the start-up call is written only in Super safe mode.
		Assert.Throws<CameraError>(() => ConsolePolicy.Validate($"wr 0x{a.Pointer:x} {Bytes.Word(0x11c700000).Hex()}", a, InstallationMode.Standard));
		Assert.Throws<CameraError>(() => ConsolePolicy.Validate($"wr 0x{a.Hook:x} {a.Branch.Hex()}", a, InstallationMode.Standard));
		ConsolePolicy.Validate($"wr 0x{a.Hook:x} {a.Branch.Hex()}", a, InstallationMode.SuperSafe);
	}

	[Fact]
	public void StoredBlocksNameTheirState()
	{
		var persistent = new PersistentProfile();
		var blocks = PersistentProfile.Blocks.Select(_ => Enumerable.Repeat((byte)0xff, PersistentProfile.BlockBytes).ToArray()).ToArray();
		foreach (var check in Profile.Definition.StorageChecks)
		{
			int i = Array.FindIndex(PersistentProfile.Blocks, b => check.Address >= b && check.Address < b + PersistentProfile.BlockBytes);
			check.Bytes.CopyTo(blocks[i], (int)(check.Address - PersistentProfile.Blocks[i]));
		}
		int reads = 0; Func<int, byte> noise = _ => 0;
		byte[] Read(ulong address, int count)
		{
			reads++; int i = Array.FindIndex(PersistentProfile.Blocks, b => address >= b && address < b + PersistentProfile.BlockBytes);
			var data = blocks[i].AsSpan((int)(address - PersistentProfile.Blocks[i]), count * 2048).ToArray(); data[0] ^= noise(reads); return data;
		}
		Assert.Equal(PersistentState.Original, persistent.IdentifyStorage(Read, (_, _) => { }, _ => { }, "read", "test"));
		blocks[2][0x1b7f8] = 1;
		Assert.Null(persistent.IdentifyStorage(Read, (_, _) => { }, _ => { }, "read", "test"));
		noise = n => (byte)(n > 6 ? 1 : 0);
		reads = 0; Assert.Throws<CameraError>(() => persistent.IdentifyStorage(Read, (_, _) => { }, _ => { }, "read", "test"));
	}
}
