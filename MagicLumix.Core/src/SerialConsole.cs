/*
 * Runs a text console over a serial stream. Each command is checked by ConsolePolicy, sent with a
 * carriage return, and read back until the output, with escape codes stripped, ends in a '>'
 * prompt followed by a short quiet gap. StartupFile uses the same stream to fetch a fixed-name
 * file from the card through an XMODEM-style exchange of 131-byte checksummed packets. Surplus
 * bytes from that exchange are kept in the shared pending list. Command refuses to run while
 * pending holds anything, so StartupFile empties it on both success and failure.
 */
using System.Text.RegularExpressions;

namespace MagicLumix.Core;

internal sealed class SerialConsole : IConsoleIO
{
    private readonly IConsoleStream port;
    private readonly FirmwareAddresses addresses;
    private readonly InstallationMode mode;
    private readonly Action<string> trace;
    /// <summary>
    /// Bytes received during a file transfer but not yet consumed; Take appends to it and removes
    /// from its front.
    /// </summary>
    private readonly List<byte> pending = [];
    /// <summary>
    /// Matches ANSI CSI sequences (ESC, '[', digits or semicolons, one letter) so that colour or
    /// cursor codes cannot hide the trailing prompt.
    /// </summary>
    private static readonly Regex Escape = new("\u001b\\[[0-9;]*[A-Za-z]");
    public SerialConsole(IConsoleStream port, FirmwareProfile profile, InstallationMode mode,
        Action<string> trace)
    {
        this.port = port;
        addresses = profile.Addresses;
        this.mode = mode;
        this.trace = trace;
    }
    public static SerialConsole Open(string portName, FirmwareProfile profile,
        InstallationMode mode, Action<string> trace)
    {
        if (!OperatingSystem.IsWindows())
            throw new CameraError("Unexpected USB serial port");
        return new SerialConsole(Windows.WindowsSerialPort.Open(portName), profile, mode, trace);
    }
    public void Dispose() => port.Dispose();
    private void Send(byte[] data) => port.Send(data);
    private byte[] Receive(double timeout) => port.Receive(timeout);
    public string Command(string text, double timeout = 6.0)
    {
        ConsolePolicy.Validate(text, addresses, mode);
        // Leftover transfer bytes would be mistaken for this command's reply, so the command is
        // refused instead.
        if (pending.Count > 0)
            throw new CameraError("Unconsumed console input; reconnect before continuing");
        Send(Bytes.Utf8(text + "\r"));
        var response = new List<byte>();
        var deadline = DateTime.UtcNow.AddSeconds(timeout);
        while (DateTime.UtcNow < deadline)
        {
            // Each wait lasts at most 0.2 s and at least 1 ms. With 0.05 s left before the
            // deadline, the read waits 0.05 s, and the wait never reaches zero or goes negative.
            response.AddRange(Receive(Math.Min(0.2, Math.Max(0.001, (deadline - DateTime.UtcNow).TotalSeconds))));
            // Caps the buffered reply at 256 KiB.
            if (response.Count > 262144)
                throw new CameraError("Console response exceeded its limit");
            // The whole buffer is decoded again on every pass, so a prompt split across two reads
            // is still recognised.
            var output = Escape.Replace(Bytes.Text([.. response]), "");
            if (!output.Trim().EndsWith('>'))
                continue;
            // A '>' followed by more data within 0.15 s was part of the output, not the prompt, so
            // those bytes are kept and reading continues.
            var extra = Receive(0.15);
            if (extra.Length == 0)
            {
                trace("› " + text + "\n" + output);
                return output;
            }
            response.AddRange(extra);
        }
        trace("› " + text + "\n" + Bytes.Text([.. response]));
        // An empty command, which sends a bare carriage return, is reported as "connection".
        var suffix = text.Length == 0 ? "connection" : text;
        throw new CameraError("Camera did not return a console prompt after " + suffix);
    }
    /// <summary>
    /// Blocks until count bytes are buffered, then returns the oldest count bytes; anything beyond
    /// them stays in pending for the next call.
    /// </summary>
    private byte[] Take(int count, DateTime deadline)
    {
        while (pending.Count < count)
        {
            if (DateTime.UtcNow >= deadline)
                throw new CameraError("SD read timed out");
            pending.AddRange(Receive(Math.Min(0.2, Math.Max(0.001, (deadline - DateTime.UtcNow).TotalSeconds))));
        }
        var result = pending.GetRange(0, count).ToArray();
        pending.RemoveRange(0, count);
        return result;
    }
    private byte Until(byte[] choices, DateTime deadline)
    {
        // Skips up to 65,536 unwanted bytes before giving up, so a noisy line cannot loop forever.
        for (var i = 0; i < 65_536; i++)
        {
            var b = Take(1, deadline)[0];
            if (choices.Contains(b))
                return b;
        }
        throw new CameraError("Unexpected SD transfer framing");
    }
    public byte[] StartupFile(bool test)
    {
        var name = test ? "S9TEST.BIN" : "S9AUTO.BIN";
        var command = "sx A:\\" + name;
        ConsolePolicy.Validate(command, addresses, mode);
        Send(Bytes.Utf8(command + "\r"));
        // After a 200 ms pause, the 0x15 byte asks the sender to start the checksum-mode transfer.
        Thread.Sleep(200);
        Send([0x15]);
        var data = new List<byte>();
        try
        {
            // At most 16 data packets are accepted (16 × 128 = 2,048 bytes); the 17th pass may
            // only see the end marker.
            for (var seq = 1; seq <= 17; seq++)
            {
                var deadline = DateTime.UtcNow.AddSeconds(8);
                // Waits for start-of-packet (1), end (4), cancel (24) or a '>' prompt (62).
                var marker = Until([1, 4, 24, 62], deadline);
                if (marker == 4)
                {
                    Send([6]);
                    // After acknowledging the end, reads through to the prompt; whatever remains
                    // buffered must be whitespace only.
                    Until([62], deadline);
                    if (!pending.All(b => b is 9 or 10 or 13 or 32))
                        throw new CameraError("Unexpected data after SD transfer");
                    pending.Clear();
                    var padded = data.ToArray();
                    trace($"Read {name}: {padded.Length} padded bytes, SHA-256 {Bytes.Sha256(padded)}");
                    return padded;
                }
                // A cancel byte, a prompt or a 17th packet means the file is absent or longer than
                // 2,048 bytes.
                if (marker != 1 || seq > 16)
                    throw new CameraError(name + " is missing or too large. Prepare the SD card in this app first");
                // Layout: sequence number, its complement, 128 data bytes, then an 8-bit sum of
                // the data.
                var packet = Take(131, deadline);
                byte sum = 0;
                for (var i = 2; i < 130; i++)
                    sum += packet[i];
                // For packet 3, byte 1 must be 252 and byte 130 the wrapped sum of bytes 2 to 129.
                if (packet[0] != seq || packet[1] != 255 - seq || packet[130] != sum)
                    throw new CameraError("SD transfer checksum or sequence failed");
                // The last packet's padding is kept, which is why the result is reported as
                // padded.
                data.AddRange(packet.AsSpan(2, 128).ToArray());
                Send([6]);
            }
            throw new CameraError("SD transfer did not finish");
        }
        catch
        {
            // Two cancel bytes abort the sender. Send errors are swallowed so that the original
            // exception is the one rethrown.
            try { Send([0x18, 0x18]); } catch { }
            pending.Clear();
            // Late bytes from the aborted transfer are drained for 0.5 s and discarded.
            try { Receive(0.5); } catch { }
            throw;
        }
    }
}
