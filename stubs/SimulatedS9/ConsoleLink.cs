/*
 * Stand-in for the camera's USB serial console (IConsoleStream). Bytes the app sends are taken as
 * typed lines: each carriage return runs the line on the camera and is answered with the echo, the
 * command's output and a "> " prompt. "sx A:\NAME" sends that file from the camera's card folder
 * by XMODEM (checksum mode, 128-byte packets padded with 0x1a) once the app asks with NAK, and
 * ends with EOT and a new prompt; two CAN bytes abort it.
 */
using System.Text;
using MagicLumix.Core;

namespace SimulatedS9;

internal sealed class ConsoleLink : IConsoleStream
{
	const byte Soh = 1, Eot = 4, Ack = 6, Nak = 0x15, Can = 0x18;
	readonly Camera camera;
	readonly object gate = new();
	readonly List<byte> output = [];
	readonly StringBuilder line = new();
	/// <summary>The file being sent, the packet last sent (1-based) and whether EOT is out.</summary>
	byte[]? sending;
	int packet;
	bool ended, open = true;
	public ConsoleLink(Camera camera) { this.camera = camera; }

	public void Send(byte[] data)
	{
		if (!open || camera.Attached != Attachment.Console) throw new CameraError("Console write failed; connection may have been lost", false);
		lock (gate) foreach (var b in data) { if (sending != null) Transfer(b); else Typed(b); }
	}

	public byte[] Receive(double timeout)
	{
		if (!open || camera.Attached != Attachment.Console) throw new CameraError("Camera USB connection was lost", false);
		var deadline = DateTime.UtcNow.AddSeconds(Math.Max(0.001, timeout));
		lock (gate)
		{
			while (output.Count == 0) { var left = deadline - DateTime.UtcNow; if (left <= TimeSpan.Zero || !Monitor.Wait(gate, left)) break; }
			var data = output.ToArray(); output.Clear(); return data;
		}
	}

	public void Dispose() { if (!open) return; open = false; camera.LinkClosed(); }

	void Write(string text) { output.AddRange(Encoding.UTF8.GetBytes(text)); Monitor.PulseAll(gate); }
	void Write(params byte[] data) { output.AddRange(data); Monitor.PulseAll(gate); }

	void Typed(byte b)
	{
		if (b == '\n') return;
		if (b != '\r') { line.Append((char)b); return; }
		var text = line.ToString().Trim(); line.Clear();
		Write(text + "\r\n");
		if (text.StartsWith("sx ")) { Start(text[3..].Trim()); return; }
		var answer = text.Length == 0 ? "" : camera.Execute(text);
		Write(answer + (answer.Length == 0 || answer.EndsWith('\n') ? "" : "\r\n") + "> ");
	}

	/// <summary>Only the card drive A: is known; a missing file answers with an error and the prompt.</summary>
	void Start(string path)
	{
		var file = path.StartsWith(@"A:\", StringComparison.OrdinalIgnoreCase) ? camera.CardFile(path[3..]) : null;
		if (file == null) { Write("sx: cannot open " + path + "\r\n> "); return; }
		sending = file; packet = 0; ended = false;
	}

	/// <summary>NAK asks for the current packet (again), ACK for the next one, two CANs stop.</summary>
	void Transfer(byte b)
	{
		if (b == Can) { sending = null; Write("\r\nsx: cancelled\r\n> "); return; }
		if (b == Ack && ended) { sending = null; Write("\r\n> "); return; }
		if (b == Ack || (b == Nak && packet == 0)) packet++;
		else if (b != Nak) return;
		var count = (sending.Length + 127) / 128;
		if (packet > count) { ended = true; Write(Eot); return; }
		var data = new byte[128]; Array.Fill(data, (byte)0x1a);
		sending.AsSpan((packet - 1) * 128, Math.Min(128, sending.Length - (packet - 1) * 128)).CopyTo(data);
		byte sum = 0; foreach (var d in data) sum += d;
		Write([Soh, (byte)packet, (byte)(255 - packet), .. data, sum]);
	}
}
