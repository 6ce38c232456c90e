/*
 * Builds replay files byte by byte so tests can drive the decoder with known packets. Helper calls
 * append packets to a buffer in call order and return the same builder for chaining. Build then
 * writes the packet stream in zlib form with a hand-computed Adler-32, pads and encrypts it, and
 * prefixes two JSON header blocks. Public fields changed before the first helper call alter the
 * versions or corrupt the checksum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

/// <summary>
/// Builds a small replay of vehicles 1 (the player's own), 2 and 3 on map_a: the header blocks,
/// then the packet stream as zlib, encrypted in the chained form that ReplayTimeline undoes, under
/// its key. The recording starts at time 10, and entity 999 is the witness of combat packets.
/// </summary>
internal sealed class TestReplay
{
    /// <summary>
    /// Written into the header JSON as clientVersionFromExe.
    /// </summary>
    internal string ClientVersion = "2.4.2.0";
    /// <summary>
    /// Written into the leading version packet of the packet stream.
    /// </summary>
    internal string BodyVersion = "2.4.2.0";
    /// <summary>
    /// When set, Build flips the low bit of the Adler-32 sum it writes.
    /// </summary>
    internal bool DamagedChecksum;
    private readonly List<byte> packets = new List<byte>();

    /// <summary>
    /// Every replay starts with this type 0 packet at time 10, ahead of any helper packets.
    /// </summary>
    internal TestReplay() { Add(0, 10, 999u, (ushort)2); }

    /// <summary>
    /// Each packet is a uint payload length, a uint type, the time as a float, then the payload.
    /// For example, Hide(2, 11.25) gives a 4-byte payload and a 16-byte packet.
    /// </summary>
    internal TestReplay Add(uint type, double time, params object[] payload)
    {
        byte[] body = Bytes(payload);
        packets.AddRange(Bytes((uint)body.Length, type, (float)time, body));
        return this;
    }
    /// <summary>
    /// Only the vehicle, x and z vary; y is 0, and 25 zero bytes pad the payload.
    /// </summary>
    internal TestReplay Move(uint vehicle, double time, float x, float z) { return Add(0x0A, time, vehicle, 0u, x, 0f, z, new byte[25]); }
    internal TestReplay Appear(uint vehicle, double time, float x, float z) { return Add(5, time, vehicle, (ushort)0, 0u, new byte[8], x, 0f, z, new byte[17]); }
    internal TestReplay Hide(uint vehicle, double time) { return Add(4, time, vehicle); }
    /// <summary>
    /// Combat packets wrap their own length-prefixed payload. Terminal's int and three floats give
    /// a length of 16.
    /// </summary>
    internal TestReplay Combat(uint witness, uint subtype, double time, params object[] part)
    {
        byte[] body = Bytes(part);
        return Add(8, time, witness, subtype, (uint)body.Length, body);
    }
    internal TestReplay Tracer(uint shooter, double time, int shot, float x, float z)
    { return Combat(999, 37, time, shooter, shot, new byte[8], x, 0f, z, 1f, 0f, 0f, 0u, 500f, (byte)0, (byte)0); }
    internal TestReplay Terminal(double time, int shot, float x, float z) { return Combat(999, 28, time, shot, x, 0f, z); }
    internal TestReplay Impact(uint target, double time, uint shooter, int damage)
    { return Combat(target, 10, time, shooter, (byte)0, (ushort)0, damage, (byte)0, (byte)0, 0u, (byte)0); }
    internal TestReplay Health(uint target, double time, short current, short initial, uint inflictor)
    { return Combat(target, 4, time, current, initial, inflictor, (byte)0, (byte)0); }

    /// <summary>
    /// Values are written in the machine's byte order. Any type not listed is unboxed as float, so
    /// passing a double or a long throws InvalidCastException.
    /// </summary>
    internal static byte[] Bytes(params object[] values)
    {
        List<byte> bytes = new List<byte>();
        foreach (object value in values)
        {
            if (value is byte) bytes.Add((byte)value);
            else if (value is byte[]) bytes.AddRange((byte[])value);
            else if (value is short) bytes.AddRange(BitConverter.GetBytes((short)value));
            else if (value is ushort) bytes.AddRange(BitConverter.GetBytes((ushort)value));
            else if (value is int) bytes.AddRange(BitConverter.GetBytes((int)value));
            else if (value is uint) bytes.AddRange(BitConverter.GetBytes((uint)value));
            else bytes.AddRange(BitConverter.GetBytes((float)value));
        }
        return bytes.ToArray();
    }

    internal byte[] Build()
    {
        // The stream opens with a type 0x18 packet at time 10 holding the length-prefixed ASCII
        // body version, followed by all added packets.
        byte[] raw = Bytes((uint)(4 + BodyVersion.Length), 0x18u, 10f, (uint)BodyVersion.Length, Encoding.ASCII.GetBytes(BodyVersion), packets.ToArray());
        MemoryStream zlib = new MemoryStream();
        zlib.WriteByte(0x78); zlib.WriteByte(0x9C);
        // DeflateStream writes raw deflate, so the zlib header is written by hand above. leaveOpen
        // keeps the stream usable for the trailer.
        using (DeflateStream deflate = new DeflateStream(zlib, CompressionMode.Compress, true)) deflate.Write(raw, 0, raw.Length);
        uint a = 1, b = 0;
        foreach (byte x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
        if (DamagedChecksum) a ^= 1;
        // The trailer is Adler-32 in big-endian order, b before a.
        zlib.Write(new byte[] { (byte)(b >> 8), (byte)b, (byte)(a >> 8), (byte)a }, 0, 4);
        // Data is zero-padded to a multiple of 8 for the block cipher, so 37 compressed bytes
        // become 40.
        byte[] compressed = zlib.ToArray(), data = new byte[(compressed.Length + 7) / 8 * 8], chain = new byte[8], block = new byte[8];
        Array.Copy(compressed, data, compressed.Length);
        BlowfishEngine cipher = new BlowfishEngine();
        // The key is read through reflection from ReplayTimeline's private static Key field, so
        // the builder and the decoder always share it.
        cipher.Init(true, new KeyParameter((byte[])typeof(ReplayTimeline).GetField("Key", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)));
        // Each block is XORed with the previous plaintext block before it is encrypted.
        for (int p = 0; p < data.Length; p += 8)
        {
            // The chain starts as zeros, so the first block is encrypted unchanged.
            for (int i = 0; i < 8; i++) { block[i] = (byte)(data[p + i] ^ chain[i]); chain[i] = data[p + i]; }
            cipher.ProcessBlock(block, 0, data, p);
        }
        // The playerID 100 matches the accountDBID listed for vehicle 1 in the second block; the
        // tests expect vehicle 1 to be marked as the player's own.
        byte[] first = Encoding.UTF8.GetBytes("{\"playerID\":100,\"mapName\":\"map_a\",\"clientVersionFromExe\":\"" + ClientVersion +
            "\",\"vehicles\":{\"1\":{\"vehicleType\":\"usa-A1\",\"name\":\"One\",\"team\":1},\"2\":{\"vehicleType\":\"ussr-B2\",\"name\":\"Two\",\"team\":2},\"3\":{\"vehicleType\":\"ussr-C3\",\"name\":\"Three\",\"team\":2}}}");
        byte[] second = Encoding.UTF8.GetBytes("[{\"personal\":{},\"vehicles\":{\"1\":[{\"accountDBID\":100}]}}]");
        // The stored compressed length excludes the padding, which the decoder must ignore.
        return Bytes(0x11343212u, 2u, (uint)first.Length, first, (uint)second.Length, second, (uint)raw.Length, (uint)compressed.Length, data);
    }

    internal string Write(string path)
    {
        File.WriteAllBytes(path, Build());
        // Returning the path lets callers decode the file in the same expression.
        return path;
    }
}
