/*
 * The simulated S9's firmware side: its stock storage and RAM as firmware 2.1 holds them (the
 * bytes the app's FirmwareProfile and PersistentProfile name, erased flash 0xff elsewhere), its
 * service answers, and the console commands: version, read_ow/write_ow, echo, rd/wr of RAM, call,
 * planesw and mtx_colbar. call runs the routine the diagnostic pointer holds: a few plain ARM64
 * instructions are stepped, and an "MLPH" program placed in the loader region does what its kind
 * says (SD test, block verifier or storage step) on this camera's card, storage and RAM.
 */
using System.Globalization;
using System.Text;
using MagicLumix.Core;

namespace SimulatedS9;

internal sealed partial class Camera
{
	static readonly FirmwareProfile Profile = new();
	static readonly FirmwareAddresses A = Profile.Addresses;
	/// <summary>RAM in 4 KiB pages; a page never written reads as zeros.</summary>
	readonly Dictionary<ulong, byte[]> ram = [];
	ushort lcdPlanes = 0xff;

	public byte[] Identity() => Bytes.Concat(Bytes.Utf8("DSCD641"), new byte[3]);
	public byte[] ServiceInfo() { var info = new byte[10]; Bytes.Utf8(Profile.Version.ServiceBuild).CopyTo(info, 0); info.Put(Profile.Version.PackageTag, 4); return info; }

	/// <summary>Erased flash, with firmware 2.1's code and tables at the sites the app checks.</summary>
	static byte[] StockPage(uint page)
	{
		var data = new byte[PageSize]; Array.Fill(data, (byte)0xff);
		ulong start = (ulong)page * PageSize, end = start + PageSize;
		foreach (var check in Profile.Definition.StorageChecks)
			for (int i = 0; i < check.Bytes.Length; i++)
				if (check.Address + (ulong)i >= start && check.Address + (ulong)i < end) data[(int)(check.Address + (ulong)i - start)] = check.Bytes[i];
		return data;
	}

	/// <summary>RAM after a battery-out start: the firmware's code and tables, nothing loaded.</summary>
	void PowerOn()
	{
		ram.Clear(); lcdPlanes = 0xff;
		foreach (var check in Profile.Definition.RamChecks.Concat(new PersistentProfile().Definition.RamChecks)) Write(check.Address, check.Bytes);
		Write(0x11f60ba00, Geometry());
		Write(ConsoleTester.ColourBarHandler, ConsoleTester.ColourBarHandlerCode);
		Write(ConsoleTester.ColourBarDisplay, ConsoleTester.ColourBarDisplayCode);
		Write(ConsoleTester.PlaneSwitchHandler, ConsoleTester.PlaneSwitchHandlerCode);
		Write(ConsoleTester.PlaneApply, ConsoleTester.PlaneApplyCode);
		Write(ConsoleTester.LcdVisibility + 10, [(byte)lcdPlanes]);
	}

	public byte[] Read(ulong address, int length)
	{
		var data = new byte[length];
		for (int i = 0; i < length; i++) data[i] = ram.TryGetValue((address + (ulong)i) >> 12, out var p) ? p[(int)((address + (ulong)i) & 4095)] : (byte)0;
		return data;
	}

	public void Write(ulong address, byte[] data)
	{
		for (int i = 0; i < data.Length; i++)
		{
			var at = address + (ulong)i;
			if (!ram.TryGetValue(at >> 12, out var p)) ram[at >> 12] = p = new byte[4096];
			p[(int)(at & 4095)] = data[i];
		}
	}

	static ulong Number(string text) => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
		? ulong.Parse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture) : (ulong)long.Parse(text, CultureInfo.InvariantCulture);

	/// <summary>Runs one console line and returns what the camera prints before its prompt.</summary>
	public string Execute(string line)
	{
		var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		lock (gate)
			try
			{
				switch (a[0])
				{
					case "version": return $"DC-S9 Ver.{Profile.Version.RawValue} FW{Profile.Version.ServiceBuild}";
					case "echo": return line.Length > 5 ? line[5..] : "";
					case "read_ow" when a.Length == 2:
						var word = ushort.Parse(a[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
						return $"{word:x4}: {ReadWord(word):x4}";
					case "write_ow" when a.Length == 3:
						return WriteWord(ushort.Parse(a[1], NumberStyles.HexNumber), ushort.Parse(a[2], NumberStyles.HexNumber)) ? "" : "write_ow: bad address";
					case "rd" when a.Length == 3:
						ulong from = Number(a[1]); int count = (int)Number(a[2]); var dump = new StringBuilder();
						for (int i = 0; i < count; i += 16) dump.Append($"0x{from + (ulong)i:x}: ").AppendJoin(' ', Read(from + (ulong)i, Math.Min(16, count - i)).Select(b => b.ToString("x2"))).Append("\r\n");
						return dump.ToString();
					case "wr" when a.Length >= 3:
						Write(Number(a[1]), Bytes.FromHex(string.Concat(a[2..]))); return "";
					case "call" when a.Length == 3:
						return Call((long)Number(a[1]), (long)Number(a[2]));
					case "planesw" when a.Length == 4 && a[1] == "0" && int.Parse(a[2]) is >= 0 and < 8 and var plane && a[3] is "0" or "1":
						lcdPlanes = (ushort)(a[3] == "1" ? lcdPlanes | (1 << plane) : lcdPlanes & ~(1 << plane));
						Write(ConsoleTester.LcdVisibility + 10, [(byte)lcdPlanes]); return "";
					case "mtx_colbar" when a.Length == 2 && int.TryParse(a[1], out var pattern):
						byte on = (byte)(pattern >= 0 ? 1 : 0); Write(ConsoleTester.ColourBarState, [on, (byte)Math.Max(pattern, 0), on]); return "";
					case "planesw": return "Usage: planesw <lcd> <plane> <0|1>";
					case "mtx_colbar": return "Usage: mtx_colbar <pattern|-1>";
				}
				return a[0] + ": command not found";
			}
			catch (Exception e) when (e is FormatException or OverflowException or CameraError) { return a[0] + ": bad argument"; }
	}

	/// <summary>
	/// Calls the routine at the diagnostic pointer with x0 and x1. Plain code is stepped until ret
	/// (mov, movz, barriers, nop and frame stores/loads only); a program at the loader address runs.
	/// </summary>
	string Call(long x0, long x1)
	{
		ulong pc = Read(A.Pointer, 8).U64(0);
		if (Read(pc, 4).Same("MLPH"u8.ToArray())) return $"result = {RunProgram(pc, x0, x1)}";
		var x = new long[31]; x[0] = x0; x[1] = x1;
		for (int steps = 0; steps < 64; steps++, pc += 4)
		{
			uint op = Read(pc, 4).U32(0);
			if (op == 0xd65f03c0) return $"result = {x[0]}";
			if ((op & 0xffe0ffe0) == 0xaa0003e0) x[op & 31] = x[(op >> 16) & 31];
			else if ((op & 0xffe00000) == 0xd2800000) x[op & 31] = (op >> 5) & 0xffff;
			else if (op is 0xd5033f9f or 0xd5033fdf or 0xd503201f or 0xa9bf7bfd or 0xa8c17bfd or 0x910003fd) { }
			else return $"Undefined instruction 0x{op:x8} at 0x{pc:x}";
		}
		return "Watchdog: routine did not return";
	}

	static uint Fnv(byte[] data) { uint h = 0x811c9dc5; foreach (var b in data) h = (h ^ b) * 16777619; return h; }
	uint BlockFnv(int index) => Fnv(ReadStorage(PersistentProfile.Blocks[index], BlockSize));

	void Record(params uint[] words) { var r = new byte[64]; for (int i = 0; i < words.Length; i++) r.Put(words[i], i * 4); Write(A.State, r); }

	/// <summary>Runs the program at address by its kind: 1 loader (x1 = 1: SD test), 3 block verifier (x1 = block), 4 storage step.</summary>
	long RunProgram(ulong at, long x0, long x1)
	{
		var head = Read(at, 28); uint kind = head.U32(4);
		switch (kind)
		{
			case 1 when x1 == 1:
				Record(0x53394250, 0xffffff99, 0x53394251, Profile.Version.Tag);
				var test = CardFile("S9TEST.BIN");
				if (test == null || test.Length < 8 || !test.Prefix(4).Same("MLPH"u8.ToArray()) || test.U32(4) != 6) return -2;
				var witness = new byte[8]; witness.Put(0x53395431u, 0); witness.Put((uint)test.Length, 4); Write(A.Witness, witness);
				return 0x53395431;
			case 3 when x1 is >= 0 and < 3:
				uint fnv = BlockFnv((int)x1);
				Record(0x53394256, (uint)x1, BlockSize, fnv, 0, 0x53394245);
				return fnv == head.U32(16 + (int)x1 * 4) ? 0x53394210 : -93;
			case 4:
				uint address = head.U32(16), n = head.U32(20); var data = Read(at + 24, (int)n);
				var block = Array.FindIndex(PersistentProfile.Blocks, b => address >= b && address + n <= b + BlockSize);
				if (block < 0) return -22;
				Flash(address, data);
				Record(0x53394E57, head.U32(8), 4, 0, head.U32(12), BlockFnv(0), BlockFnv(1), BlockFnv(2), address, n, Fnv(data), 0, 0, 0x53394E45);
				return 0x53394E50;
		}
		return -38;
	}
}
