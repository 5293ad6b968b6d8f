/*
 * Works on camera RAM through the console: identifies the camera, puts the USB selector back,
 * reads and writes memory, points the diagnostic callback and calls through it. Activate is the
 * Super safe installation: it checks the stock code and the card's start-up files, places the
 * loader and wrapper in RAM, switches the start-up call to them, and runs the card's test program
 * once through the loader. ConsolePolicy is the list of console commands the app may send.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace MagicLumix.Core;

/// <summary>
/// Checks each console command before it is sent. Reads stay inside camera RAM; writes reach only
/// the loader region, the diagnostic callback (pointed at known routines) and, in Super safe mode,
/// the start-up call.
/// </summary>
internal static class ConsolePolicy
{
	const ulong RamStart = 0x1_0000_0000, RamEnd = 0x1_2000_0000;
	public const int MaxRead = 2048, MaxWrite = 256, Region = 1664;
	static readonly Regex Read = new(@"^rd 0x([0-9a-f]{1,16}) (\d{1,4})$"), Write = new(@"^wr 0x([0-9a-f]{1,16}) ((?:[0-9a-f]{2})+)$"),
		Call = new(@"^call -?\d{1,19} -?\d{1,10}$"), Screen = new(@"^(planesw 0 [0-5] [01]|mtx_colbar -?\d)$");
	public static void Validate(string text, FirmwareAddresses addresses, InstallationMode mode)
	{
		if (text is "" or "version" or "read_ow 9340" or "write_ow 9340 0" or @"sx A:\S9AUTO.BIN" or @"sx A:\S9TEST.BIN" || Call.IsMatch(text)
			|| (text.StartsWith("echo ") && text.Length < 80 && text.All(c => c is >= ' ' and <= '~'))
			|| (mode == InstallationMode.SuperSafe && Screen.IsMatch(text))) return;
		var read = Read.Match(text);
		if (read.Success && ulong.TryParse(read.Groups[1].Value, NumberStyles.HexNumber, null, out var from) && int.Parse(read.Groups[2].Value) is var count and >= 1 and <= MaxRead
			&& from >= RamStart && from + (ulong)count <= RamEnd) return;
		var write = Write.Match(text);
		if (write.Success && ulong.TryParse(write.Groups[1].Value, NumberStyles.HexNumber, null, out var at) && Bytes.FromHex(write.Groups[2].Value) is { Length: <= MaxWrite } data)
		{
			ulong end = at + (ulong)data.Length;
			if (at >= addresses.LoaderAddress && end <= addresses.LoaderAddress + Region) return;
			ulong[] targets = [addresses.Entry, addresses.Return64, addresses.Core, addresses.DataSync, addresses.InstructionSync, addresses.LoaderAddress];
			if (at == addresses.Pointer && data.Length == 8 && targets.Contains(data.U64(0))) return;
			if (mode == InstallationMode.SuperSafe && at == addresses.Hook && data.Length == 4) return;
		}
		throw new CameraError("Console command refused by the app's safety policy: " + (text.Length > 40 ? text[..40] + "…" : text));
	}
}

internal sealed class RAMActivator
{
	/// <summary>The four words the loader leaves at State once it has started.</summary>
	public const uint Started = 0x53394250, StartedMark = 0xffffff99, StartedEnd = 0x53394251;
	/// <summary>Witness word a test program run from the card leaves, and the call result that goes with it.</summary>
	public const uint TestWitness = 0x53395431;
	static readonly Regex Line = new(@"^\s*0x([0-9a-fA-F]+):\s*([0-9a-fA-F\s]*?)\s*$", RegexOptions.Multiline), Result = new(@"result\s*=\s*(-?\d+)");
	readonly IConsoleIO console;
	readonly FirmwareProfile profile;
	readonly Action<string> progress;
	readonly Action<string, byte[]> save;
	/// <summary>The console was opened for mode, and ConsolePolicy already holds its commands to it.</summary>
	public RAMActivator(IConsoleIO console, FirmwareProfile profile, Action<string> progress, Action<string, byte[]> save, InstallationMode mode)
	{
		this.console = console; this.profile = profile; this.progress = progress; this.save = save;
	}
	public string Command(string text, double timeout = 6.0) => console.Command(text, timeout);
	/// <summary>The version reply must name the S9 and the service build of this profile.</summary>
	public void Identify()
	{
		var reply = Command("version");
		if (!reply.Contains("DC-S9") || !reply.Contains(profile.Version.ServiceBuild)) throw new CameraError("The USB console is not an S9 on firmware " + profile.Version.RawValue);
	}
	ushort Selector()
	{
		var found = Regex.Match(Command("read_ow 9340"), @"9340:\s*([0-9a-fA-F]{4})");
		return found.Success ? Convert.ToUInt16(found.Groups[1].Value, 16) : throw new CameraError("Unexpected reply to read_ow 9340");
	}
	/// <summary>Sets the selector word back to 0, so the next replug brings back factory USB, and reads it back.</summary>
	public void RestoreSelector()
	{
		Selector(); Command("write_ow 9340 0");
		if (Selector() != 0) throw new CameraError("The USB selector could not be put back");
	}
	/// <summary>Reads in pieces of at most 2048 bytes; each reply must hold exactly the bytes asked for, in address order.</summary>
	public byte[] Read(ulong address, int count)
	{
		var output = new List<byte>(count);
		while (output.Count < count)
		{
			int size = Math.Min(ConsolePolicy.MaxRead, count - output.Count); ulong from = address + (ulong)output.Count, next = from;
			foreach (Match line in Line.Matches(Command($"rd 0x{from:x} {size}")))
			{
				if (Convert.ToUInt64(line.Groups[1].Value, 16) != next) throw new CameraError("Unexpected camera memory reply");
				var data = Bytes.FromHex(Regex.Replace(line.Groups[2].Value, @"\s", "")); output.AddRange(data); next += (ulong)data.Length;
			}
			if (next != from + (ulong)size) throw new CameraError("Incomplete camera memory reply");
		}
		return output.ToArray();
	}
	public void Write(ulong address, byte[] data)
	{
		for (int offset = 0; offset < data.Length; offset += ConsolePolicy.MaxWrite)
			Command($"wr 0x{address + (ulong)offset:x} {Bytes.Sub(data, offset, Math.Min(ConsolePolicy.MaxWrite, data.Length - offset)).Hex()}");
	}
	/// <summary>Points the diagnostic callback, which Call runs, at target.</summary>
	public void Point(ulong target) => Write(profile.Addresses.Pointer, Bytes.Word(target));
	/// <summary>Runs the data and instruction barriers through the callback, which is left on InstructionSync.</summary>
	public void Sync()
	{
		Point(profile.Addresses.DataSync); Call();
		Point(profile.Addresses.InstructionSync); Call();
	}
	/// <summary>Calls the routine the callback points at with two arguments (0 when null) and returns its result.</summary>
	public long Call(long? argument = null, int? index = null)
	{
		var found = Result.Match(Command($"call {argument ?? 0} {index ?? 0}", 120));
		return found.Success ? long.Parse(found.Groups[1].Value, CultureInfo.InvariantCulture) : throw new CameraError("Unexpected reply to a camera call");
	}
	/// <summary>
	/// Reads S9TEST.BIN and S9AUTO.BIN from the card; each must be the bundled program followed
	/// only by transfer padding.
	/// </summary>
	public void CheckCard()
	{
		progress("Reading the start-up files on the SD card");
		foreach (var (test, expected) in new[] { (true, profile.TestProgram), (false, profile.StartupProgram) })
		{
			var read = console.StartupFile(test);
			if (read.Length < expected.Length || !Bytes.Same(read.Prefix(expected.Length), expected) || read.SuffixFrom(expected.Length).Any(b => b is not (0 or 0x1a)))
				throw new CameraError((test ? "S9TEST.BIN" : "S9AUTO.BIN") + " on the SD card is not the one of this app. Prepare the SD card in this app first");
		}
	}
	/// <summary>
	/// The Super safe installation, in RAM only: a battery pull undoes it. With runTest the loader
	/// runs S9TEST.BIN from the card once and must leave its witness.
	/// </summary>
	public void Activate(bool runTest)
	{
		var a = profile.Addresses;
		Identify(); RestoreSelector();
		progress("Checking the live " + profile.Version.RawValue + " firmware");
		foreach (var item in profile.Definition.RamChecks)
			if (!Bytes.Same(Read(item.Address, item.Bytes.Length), item.Bytes))
				throw new CameraError(item.Label + " differs from the verified S9 " + profile.Version.RawValue + " firmware. Start the camera after the battery was out for 30 seconds");
		CheckCard();
		byte[] original = Read(a.LoaderAddress, ConsolePolicy.Region);
		if (!Bytes.Same(Read(a.LoaderAddress, ConsolePolicy.Region), original)) throw new CameraError("Camera RAM changed during backup");
		save("ram-activation-original-RAM.bin", original);
		byte[] region = new byte[ConsolePolicy.Region];
		Bytes.Replace(region, 0, profile.Loader); Bytes.Replace(region, (int)(a.WrapperAddress - a.LoaderAddress), profile.Wrapper);
		progress("Placing the Magic Lumix loader in camera memory");
		Point(a.Return64); Write(a.LoaderAddress, region); Sync();
		if (!Bytes.Same(Read(a.LoaderAddress, region.Length), region)) throw new CameraError("Loader RAM readback failed");
		Write(a.Hook, a.Branch);
		if (!Bytes.Same(Read(a.Hook, 4), a.Branch)) throw new CameraError("Start-up call readback failed");
		if (runTest)
		{
			progress("Running the SD card test program");
			Point(a.LoaderAddress); long result = Call(null, 1); Sync();
			byte[] witness = Read(a.Witness, 8), state = Read(a.State, 16);
			if (result != TestWitness || witness.U32(0) != TestWitness || witness.U32(4) != profile.Version.TestProgramBytes
				|| state.U32(0) != Started || state.U32(4) != StartedMark || state.U32(8) != StartedEnd || state.U32(12) != profile.Version.Tag)
				throw new CameraError("The camera did not run the test program from the SD card. Check that the card was prepared in this app and is in the camera");
			Write(a.Witness, new byte[8]);
		}
		Point(a.Entry);
		progress("Magic Lumix loader active in camera memory until the battery is taken out");
	}
}
