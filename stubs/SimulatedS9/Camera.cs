/*
 * Stand-in for a LUMIX S9 on firmware 2.1; there is no camera here, so this one plays it. It holds
 * its own storage pages, the live configuration words and their two saved copies, its RAM and a
 * folder standing for its SD card. In service mode it answers ServiceLink, in console mode
 * ConsoleLink. The live word 0x9340 chooses the mode: once the app has closed its link, the next
 * scan finds the camera replugged in the mode that word asks for. Attach points a CameraService's
 * seams (Discover, OpenUsb, OpenConsole, SessionRoot) at this camera.
 */
using System.Security.Cryptography;
using MagicLumix.Core;

namespace SimulatedS9;

internal enum Attachment { Service, Console }

internal sealed partial class Camera
{
	public const string Port = "COM3";
	/// <summary>Storage geometry: blocks, page size, block size, sector size, page and block with spare bytes.</summary>
	public const int Blocks = 1916, PageSize = 2048, BlockSize = 0x20000, SpareBytes = 64;
	/// <summary>Configuration words 0x9000 to 0x9fff; word 0x9340 is the USB selector.</summary>
	public const ushort ConfigStart = 0x9000, ConfigLength = 0x1000, Selector = 0x9340;
	readonly object gate = new();
	/// <summary>Pages written since the factory; every other page reads as the stock image.</summary>
	readonly Dictionary<uint, byte[]> flash = [];
	readonly byte[] saved10, saved11;
	readonly byte[] live;
	int links;
	public string Serial { get; }
	public string CardFolder { get; set; }
	public Attachment Attached { get; private set; } = Attachment.Service;

	public Camera(string cardFolder, string serial = "XS9SIM0001")
	{
		Serial = serial; CardFolder = cardFolder;
		saved10 = Stock("config", ConfigLength * 2); saved10[(Selector - ConfigStart) * 2] = 0; saved10[(Selector - ConfigStart) * 2 + 1] = 0;
		saved11 = (byte[])saved10.Clone();
		live = (byte[])saved10.Clone();
		PowerOn();
	}

	/// <summary>Deterministic filler for factory content that nothing checks byte by byte.</summary>
	static byte[] Stock(string what, int length)
	{
		var data = new byte[length];
		for (int i = 0; i < length; i += 32)
			SHA256.HashData(Bytes.Utf8($"S9 2.1 {what} {i}")).AsSpan(0, Math.Min(32, length - i)).CopyTo(data.AsSpan(i));
		return data;
	}

	Attachment Wanted => live.U16((Selector - ConfigStart) * 2) == 1 ? Attachment.Console : Attachment.Service;

	public void LinkClosed() { lock (gate) links--; }

	/// <summary>With no link open, a camera whose selector asks for the other mode is found replugged in it.</summary>
	public List<CameraDevice> Scan()
	{
		lock (gate)
		{
			if (links == 0) Attached = Wanted;
			return Attached == Attachment.Service
				? [new CameraDevice(Serial, "DC-S9", [], true, false, false, USBLink.High, @"USB\VID_04DA&PID_2370\" + Serial)]
				: [new CameraDevice(Serial, "DC-S9", [Port], false, true, false, USBLink.High, @"USB\VID_04DA&PID_2382\" + Serial)];
		}
	}

	public IServiceUsb OpenUsb(string serial)
	{
		lock (gate)
		{
			if (Attached != Attachment.Service || serial != Serial) throw new CameraError("Connect exactly one S9 in temporary service mode", false);
			if (links > 0) throw new CameraError("S9 USB interface is busy. Close other camera utilities", false);
			links++; return new ServiceLink(this);
		}
	}

	public IConsoleIO OpenConsole(string port, InstallationMode mode, Action<string> trace)
	{
		lock (gate)
		{
			if (Attached != Attachment.Console || port != Port) throw new CameraError("Could not open the camera console", false);
			if (links > 0) throw new CameraError("Camera console is in use by another app", false);
			links++; return new SerialConsole(new ConsoleLink(this), new FirmwareProfile(), mode, trace);
		}
	}

	/// <summary>Points the service's seams at this camera; sessions go under root when one is given.</summary>
	public void Attach(CameraService service, string? root = null)
	{
		service.Discover = Scan; service.OpenUsb = OpenUsb; service.OpenConsole = OpenConsole;
		if (root != null) service.SessionRoot = root;
	}

	public byte[] Geometry()
	{
		var g = new byte[24];
		uint[] values = [Blocks, PageSize, BlockSize, PageSize, PageSize + SpareBytes, (PageSize + SpareBytes) * (BlockSize / PageSize)];
		for (int i = 0; i < values.Length; i++) g.Put(values[i], i * 4);
		return g;
	}

	/// <summary>Bank 0x10 live is RAM, banks 0x10 and 0x11 saved are the stored copies.</summary>
	public byte[]? ConfigWords(byte bank, bool fromRam, ushort start, ushort length)
	{
		lock (gate)
		{
			var source = (bank, fromRam) switch { (0x10, true) => live, (0x10, false) => saved10, (0x11, false) => saved11, _ => null };
			int offset = (start - ConfigStart) * 2;
			return source == null || start < ConfigStart || offset + length > source.Length ? null : source.Sub(offset, length);
		}
	}

	public bool WriteWord(ushort address, ushort value)
	{
		lock (gate)
		{
			if (address < ConfigStart || address >= ConfigStart + ConfigLength) return false;
			live.Put(value, (address - ConfigStart) * 2); return true;
		}
	}

	public ushort ReadWord(ushort address) { lock (gate) return live.U16((address - ConfigStart) * 2); }

	public byte[]? StoragePages(uint page, int count)
	{
		if (count < 1 || count > 32 || (ulong)page + (ulong)count > (ulong)Blocks * (BlockSize / PageSize)) return null;
		lock (gate) return Bytes.Concat(Enumerable.Range(0, count).Select(i => Page(page + (uint)i)).ToArray());
	}

	byte[] Page(uint page) => flash.TryGetValue(page, out var data) ? (byte[])data.Clone() : StockPage(page);

	/// <summary>Writes storage as the camera's own flash routine would, whole pages at a time.</summary>
	public void Flash(ulong address, byte[] data)
	{
		lock (gate)
			for (int done = 0; done < data.Length;)
			{
				var page = (uint)((address + (ulong)done) / PageSize); int at = (int)((address + (ulong)done) % PageSize), n = Math.Min(PageSize - at, data.Length - done);
				var content = Page(page); data.AsSpan(done, n).CopyTo(content.AsSpan(at)); flash[page] = content; done += n;
			}
	}

	public byte[] ReadStorage(ulong address, int length)
	{
		lock (gate)
		{
			var first = address / PageSize; var pages = (int)((address + (ulong)length + PageSize - 1) / PageSize - first);
			return Bytes.Concat(Enumerable.Range(0, pages).Select(i => Page((uint)first + (uint)i)).ToArray()).Sub((int)(address % PageSize), length);
		}
	}

	/// <summary>A file on the card, by its FAT name in any case; null when absent.</summary>
	public byte[]? CardFile(string name)
	{
		if (!Directory.Exists(CardFolder)) return null;
		var path = Directory.EnumerateFiles(CardFolder).FirstOrDefault(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
		return path == null ? null : File.ReadAllBytes(path);
	}
}
