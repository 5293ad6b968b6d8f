/*
 * Stand-in for the camera's service-mode USB interface (IServiceUsb). Control request 0 opens a
 * short command and request 1 asks for its answer; a 16-byte short command is answered by a
 * 16-byte reply, and a 31-byte "USBC" wrapper by its data and then a 13-byte "USBS" status. Every
 * answer is computed from the packet and from what the simulated camera holds.
 */
using MagicLumix.Core;

namespace SimulatedS9;

internal sealed class ServiceLink : IServiceUsb
{
	readonly Camera camera;
	readonly Queue<byte[]> answers = new();
	byte[]? command;
	bool open = true;
	public ServiceLink(Camera camera) { this.camera = camera; }

	public int Control(ushort index)
	{
		if (!open || camera.Attached != Attachment.Service) return -1;
		// Request 0 starts a command, request 1 has the camera answer the command it was sent.
		if (index == 0) { command = null; answers.Clear(); return 0; }
		if (index == 1 && command != null) { answers.Enqueue(Reply(command)); command = null; }
		return index <= 1 ? 0 : -1;
	}

	public int Out(byte[] data)
	{
		if (!open || camera.Attached != Attachment.Service) return -1;
		if (data.Length == 16) { command = (byte[])data.Clone(); return data.Length; }
		if (data.Length != 31 || !data.AsSpan(0, 4).SequenceEqual("USBC"u8)) return -1;
		var (payload, ok) = Transfer(data);
		answers.Enqueue(payload);
		var status = new byte[13];
		"USBS"u8.CopyTo(status); data.AsSpan(4, 4).CopyTo(status.AsSpan(4));
		status.Put(ok ? 0u : data.U32(8), 8); status[12] = (byte)(ok ? 0 : 1);
		answers.Enqueue(status);
		return data.Length;
	}

	public int In(byte[] buffer)
	{
		if (!open || camera.Attached != Attachment.Service) return -1;
		if (answers.Count == 0) return 0;
		var next = answers.Dequeue();
		var n = Math.Min(next.Length, buffer.Length);
		next.AsSpan(0, n).CopyTo(buffer);
		return n;
	}

	public void Dispose() { if (!open) return; open = false; camera.LinkClosed(); }

	static byte Sum(byte[] p) { byte s = 0; for (int i = 1; i < 14; i++) s += p[i]; return s; }

	/// <summary>
	/// A short reply echoes the header, carries the answer code and ten payload bytes; a command
	/// with a wrong header or sum, or one the camera does not know, gets code 0xff.
	/// </summary>
	byte[] Reply(byte[] p)
	{
		byte code = 0xff; var payload = new byte[10];
		if (p[0] == 8 && p[2] == 0xff && p[14] == Sum(p))
			switch (p[3])
			{
				case 2: code = 3; payload = camera.Identity(); break;
				case 115: code = 116; payload = camera.ServiceInfo(); break;
				// Writes one 16-bit RAM word: address at 4, value at 6, width 16 at 8.
				case 0x34 when p[8] == 16 && camera.WriteWord(p.U16(4), p.U16(6)): code = 1; break;
			}
		var r = new byte[16];
		r[0] = 8; r[2] = 0xff; r[3] = code; payload.CopyTo(r, 4); r[14] = Sum(r);
		return r;
	}

	/// <summary>
	/// Vendor wrappers (opcode 0xe5): 0xa3 storage geometry, 0x3e configuration words from a bank
	/// (live RAM or a saved copy) and 0xa4 storage pages. The data is always the declared length;
	/// a request the camera refuses comes back as zeros with a failed status.
	/// </summary>
	(byte[] data, bool ok) Transfer(byte[] w)
	{
		var length = (int)w.U32(8);
		if (w[12] != 0x80 || w[14] != 12 || w[15] != 0xe5 || length > 65536) return ([], false);
		byte[]? data = w[17] switch
		{
			0xa3 => camera.Geometry(),
			0x3e => camera.ConfigWords(w[18], w[23] == 2, w.U16(19), w.U16(21)),
			0xa4 when w[18] == 1 => camera.StoragePages(w.U32(19), (int)w.U32(23)),
			_ => null,
		};
		return data != null && data.Length == length ? (data, true) : (new byte[length], false);
	}
}
