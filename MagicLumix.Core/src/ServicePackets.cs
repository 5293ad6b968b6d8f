/*
 * Builds and checks the packets of a USB service link and moves them over USB. Short commands are
 * 16 bytes, with byte 14 an 8-bit sum of bytes 1 to 13. Reads use 31-byte USB mass-storage-style
 * wrappers ("USBC" plus a tag) carrying a little-endian transfer length, and each is answered by a
 * 13-byte "USBS" status. Every read address is checked against fixed firmware regions before any
 * packet is built. UsbTransport places each short command between control requests 0 and 1 and
 * decodes the reply; for reads it receives exactly the declared length and then validates the
 * status.
 */
using System.Buffers.Binary;

namespace MagicLumix.Core;


internal static class ServicePackets
{
  /// <summary>
  /// 32 pages × 2,048 bytes = 64 KiB, which matches the largest receive UsbTransport allows.
  /// </summary>
  public const int PersistentPagesPerRead = 32;
  public static byte[] Short(byte command)
  {
    var p = new byte[16];
    p[0] = 8; p[2] = 0xff; p[3] = command;
    p[14] = Sum(p, 1, 14); return p;
  }
  private static byte Sum(byte[] p, int from, int to) { byte s = 0; for (int i = from; i < to; i++) s += p[i]; return s; }
  public static byte[] Selector(ushort value)
  {
    if (value > 1) throw new CameraError("Invalid console selector");
    var p = Short(0x34);
    // The fields are written after Short computed its sum, so byte 14 has to be recomputed.
    p.Put((ushort)0x9340, 4); p.Put(value, 6); p[8] = 16; p[14] = Sum(p, 1, 14); return p;
  }
  public static byte[] Cbw(uint length)
  {
    var p = new byte[31];
    // Signature and tag come first, the expected length goes at offset 8, and 0x80 marks a
    // device-to-host transfer.
    Bytes.Replace(p, 0, "USBC\0\x01\x02\x03"u8.ToArray()); p.Put(length, 8); p[12] = 0x80;
    p[14] = 12; p[15] = 0xe5;
    return p;
  }
  public static byte[] Geometry() { var p = Cbw(24u); p[17] = 0xa3; return p; }
  public static byte[] Config(bool live, byte bank = 0x10)
  {
    // Bank 0x10 is always allowed; bank 0x11 only when live is false.
    if (bank != 0x10 && (live || bank != 0x11)) throw new CameraError("Unsupported configuration read");
    var p = Cbw(8192u); p[17] = 0x3e; p[18] = bank;
    p.Put((ushort)0x9000, 19); p.Put((ushort)0x2000, 21); p[23] = (byte)(live ? 2 : 0); return p;
  }
  public static byte[] StoragePage(ulong address)
  {
    // Exactly four page addresses are allowed, each read as a single page.
    if (!new[] { 0x02cc_0000UL, 0x0308_d800UL, 0x03ab_b000UL, 0x03ab_b800UL }.Contains(address))
      throw new CameraError("Storage read outside the fixed firmware checks");
    return Page(address);
  }
  public static byte[] PersistentPage(ulong address) => PersistentPages(address, 1);
  public static byte[] PersistentPages(ulong address, int count)
  {
    // Requires 1 to 32 pages, 2,048-byte alignment, and the whole span inside one 128 KiB block.
    // For example, 16 pages from 0x0309_8000 end exactly at 0x030A_0000 and pass, while 17 pages
    // fail.
    if (count is < 1 or > PersistentPagesPerRead ||
        address % 2048UL != 0 ||
        !PersistentProfile.Blocks.Any(b =>
            address >= b && address < b + PersistentProfile.BlockBytes &&
            address + (ulong)(count * 2048) <= b + PersistentProfile.BlockBytes))
      throw new CameraError("Storage read outside the three persistent-loader blocks");
    return Page(address, count);
  }
  private static byte[] Page(ulong address, int count = 1)
  {
    var p = Cbw((uint)(count * 2048)); p[17] = 0xa4; p[18] = 1;
    // The address becomes a 2,048-byte page index; 0x02cc_0000 becomes page 0x5980.
    p.Put((uint)(address / 2048UL), 19); p.Put((uint)count, 23); return p;
  }
  public static byte[] DecodeShort(byte[] data, byte command)
  {
    // The reply must echo the request header and command byte, have byte 15 zero and a valid sum.
    // It returns the 10 payload bytes at offsets 4 to 13.
    if (data.Length != 16 || data[0] != 8 || data[1] != 0 || data[2] != 0xff ||
        data[3] != command || data[15] != 0 || data[14] != Sum(data, 1, 14))
      throw new CameraError("Camera service response failed validation");
    return Bytes.Sub(data, 4, 10);
  }
  public static void ValidateStatus(byte[] data, int received, int expected)
  {
    if (data.Length != 13 || !data.Prefix(8).Same("USBS\0\x01\x02\x03"u8.ToArray()) ||
        data[12] != 0 || received != expected)
      throw new CameraError("Incomplete or failed camera transfer");
    // A residue of zero, or one equal to the expected length, is accepted; any other value fails.
    var residue = data.U32(8);
    if (residue is not 0 && (int)residue != expected)
      throw new CameraError("Unexpected camera transfer residue");
  }
}

internal sealed class UsbTransport : IDisposable
{
  private readonly IServiceUsb usb;
  public UsbTransport(IServiceUsb usb) { this.usb = usb; }
  public void Dispose() => usb.Dispose();
  private void Control(ushort index)
  {
    // Only indexes 0 and 1 are sent, and any nonzero result is fatal.
    if (index > 1 || usb.Control(index) != 0) throw new CameraError("USB control request failed; no automatic retry");
  }
  private void Send(byte[] data)
  {
    // Only whole short commands (16 bytes) or wrappers (31 bytes) are sent; a short write is
    // fatal.
    if (data.Length != 16 && data.Length != 31) throw new CameraError("USB send failed (-2); no automatic retry");
    var w = usb.Out(data);
    if (w != data.Length) throw new CameraError($"USB send failed ({w}); no automatic retry");
  }
  private byte[] Receive(int count = 1024)
  {
    // 13 is the size of a status reply, so smaller buffers are refused.
    if (count < 13 || count > 65_536) throw new CameraError("USB receive failed (-2); no automatic retry");
    var b = new byte[count]; var n = usb.In(b);
    if (n < 0) throw new CameraError($"USB receive failed ({n}); no automatic retry");
    return b.Prefix(n);
  }
  public byte[] Exchange(byte[] packet, byte response)
  {
    Control(0); Send(packet); Thread.Sleep(100); Control(1);
    var d = Receive();
    // A lone byte 8 counts as an incomplete reply, so one more control request and receive are
    // made before decoding.
    if (d.Length == 1 && d[0] == 8) { Control(1); d = Receive(); }
    return ServicePackets.DecodeShort(d, response);
  }
  public byte[] Read(byte[] packet)
  {
    // The expected length comes from the wrapper's own length field.
    var expected = (int)packet.U32(8);
    Send(packet); Thread.Sleep(100);
    var data = Receive(Math.Max(1024, expected));
    if (data.Length != expected) throw new CameraError("Incomplete camera read");
    var status = Receive();
    // One empty receive before the status is tolerated.
    if (status.Length == 0) status = Receive();
    ServicePackets.ValidateStatus(status, data.Length, expected);
    return data;
  }
}
