using System.Buffers.Binary;
using ObmeNo.TunnelDll.Driver;
using Xunit;

namespace Security.Tests;

public class TunnelDriverTests
{
    // wireguard.h sizes: WIREGUARD_INTERFACE 80, WIREGUARD_PEER 136, WIREGUARD_ALLOWED_IP 24 (all ALIGNED(8))
    private static void WritePeer(byte[] buffer, int at, ulong tx, ulong rx, uint allowedIPs)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(at + 104), tx);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(at + 112), rx);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(at + 128), allowedIPs);
    }

    private static void WriteAllowedIPv4(byte[] buffer, int at, byte a, byte b, byte c, byte d, byte cidr)
    {
        buffer[at] = a; buffer[at + 1] = b; buffer[at + 2] = c; buffer[at + 3] = d;
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(at + 16), 2);   // AF_INET
        buffer[at + 18] = cidr;
    }

    private static byte[] TwoPeerBuffer()
    {
        // interface | peer 1 | 2 allowed IPs | peer 2 | 1 allowed IP
        var buffer = new byte[80 + 136 + 2 * 24 + 136 + 24];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(72), 2);   // PeersCount
        WritePeer(buffer, 80, tx: 1111, rx: 2222, allowedIPs: 2);
        WriteAllowedIPv4(buffer, 216, 10, 0, 0, 0, 8);
        WriteAllowedIPv4(buffer, 240, 192, 168, 1, 0, 24);
        WritePeer(buffer, 264, tx: 0x1_0000_0003, rx: 44, allowedIPs: 1);
        WriteAllowedIPv4(buffer, 400, 0, 0, 0, 0, 0);
        return buffer;
    }

    [Fact]
    public void Configuration_buffer_yields_each_peers_traffic()
    {
        Interface parsed = Interface.FromBuffer(TwoPeerBuffer());

        Assert.Equal(2, parsed.Peers.Length);
        Assert.Equal(1111UL, parsed.Peers[0].TxBytes);
        Assert.Equal(2222UL, parsed.Peers[0].RxBytes);
        Assert.Equal(new[] { "10.0.0.0/8", "192.168.1.0/24" }, parsed.Peers[0].AllowedIPs.Select(ip => ip.ToString()));
        Assert.Equal(0x1_0000_0003UL, parsed.Peers[1].TxBytes);
        Assert.Equal(44UL, parsed.Peers[1].RxBytes);
        Assert.Equal("0.0.0.0/0", Assert.Single(parsed.Peers[1].AllowedIPs).ToString());
    }

    [Fact]
    public void Truncated_configuration_buffer_is_rejected()
    {
        byte[] buffer = TwoPeerBuffer();
        Assert.Throws<InvalidDataException>(() => Interface.FromBuffer(buffer[..^24]));
    }
}
