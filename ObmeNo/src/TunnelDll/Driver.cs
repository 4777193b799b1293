// Reads the live state of a WireGuard tunnel adapter through wireguard.dll (wireguard-nt).
// Layouts follow wireguard-nt's api/wireguard.h: WIREGUARD_INTERFACE, then for each peer a
// WIREGUARD_PEER directly followed by its WIREGUARD_ALLOWED_IP entries. Every struct is ALIGNED(8).

// ConfigView writes "Driver.Adapter" with "using ObmeNo.TunnelDll;". A using directive imports types,
// not nested namespaces, so this project-wide alias is what makes "Driver" name this namespace there.
global using Driver = ObmeNo.TunnelDll.Driver;

using System.Buffers.Binary;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace ObmeNo.TunnelDll.Driver
{
    public class AllowedIP
    {
        public IPAddress Address { get; init; }
        public byte Cidr { get; init; }

        public override string ToString() => $"{Address}/{Cidr}";
    }

    public class Peer
    {
        public ulong TxBytes { get; init; }
        public ulong RxBytes { get; init; }
        public AllowedIP[] AllowedIPs { get; init; }
    }

    /// <summary>The adapter's configuration: its peers.</summary>
    public class Interface
    {
        // sizes and field offsets of the structs in wireguard.h (x86 and x64 alike)
        internal const int InterfaceSize = 80;   // Flags 0, ListenPort 4, PrivateKey 6, PublicKey 38, PeersCount 72
        internal const int PeerSize = 136;       // Flags 0, Reserved 4, PublicKey 8, PresharedKey 40, PersistentKeepalive 72,
                                                 // Endpoint 76 (SOCKADDR_INET, 28 bytes), TxBytes 104, RxBytes 112,
                                                 // LastHandshake 120, AllowedIPsCount 128
        internal const int AllowedIPSize = 24;   // Address 0 (16 bytes), AddressFamily 16, Cidr 18
        private const ushort AfInet6 = 23;   // Windows' AF_INET6

        public Peer[] Peers { get; init; }

        /// <summary>Parses the buffer filled by WireGuardGetConfiguration.</summary>
        /// <exception cref="InvalidDataException">the buffer ends before the structs it announces</exception>
        public static Interface FromBuffer(byte[] buffer)
        {
            ArgumentNullException.ThrowIfNull(buffer);
            ReadOnlySpan<byte> data = buffer;
            int offset = 0;

            ReadOnlySpan<byte> iface = Take(data, ref offset, InterfaceSize);
            uint peersCount = BinaryPrimitives.ReadUInt32LittleEndian(iface.Slice(72));
            // every peer needs at least PeerSize bytes: refuse absurd counts before allocating
            if (peersCount > (uint)(data.Length - offset) / PeerSize)
                throw new InvalidDataException($"WireGuard configuration announces {peersCount} peers, buffer too short");

            var peers = new Peer[peersCount];
            for (int p = 0; p < peers.Length; p++)
            {
                ReadOnlySpan<byte> peer = Take(data, ref offset, PeerSize);
                uint ipCount = BinaryPrimitives.ReadUInt32LittleEndian(peer.Slice(128));
                if (ipCount > (uint)(data.Length - offset) / AllowedIPSize)
                    throw new InvalidDataException($"WireGuard peer {p} announces {ipCount} allowed IPs, buffer too short");

                var allowedIPs = new AllowedIP[ipCount];
                for (int i = 0; i < allowedIPs.Length; i++)
                {
                    ReadOnlySpan<byte> ip = Take(data, ref offset, AllowedIPSize);
                    ushort family = BinaryPrimitives.ReadUInt16LittleEndian(ip.Slice(16));
                    allowedIPs[i] = new AllowedIP
                    {
                        Address = new IPAddress(family == AfInet6 ? ip.Slice(0, 16) : ip.Slice(0, 4)),
                        Cidr = ip[18],
                    };
                }

                peers[p] = new Peer
                {
                    TxBytes = BinaryPrimitives.ReadUInt64LittleEndian(peer.Slice(104)),
                    RxBytes = BinaryPrimitives.ReadUInt64LittleEndian(peer.Slice(112)),
                    AllowedIPs = allowedIPs,
                };
            }

            return new Interface { Peers = peers };
        }

        private static ReadOnlySpan<byte> Take(ReadOnlySpan<byte> data, ref int offset, int size)
        {
            if (data.Length - offset < size)
                throw new InvalidDataException("WireGuard configuration buffer is truncated");
            ReadOnlySpan<byte> part = data.Slice(offset, size);
            offset += size;
            return part;
        }
    }

    /// <summary>An open handle on a WireGuard adapter; closed by Dispose or, failing that, the finalizer.</summary>
    public sealed class Adapter : IDisposable
    {
        private const int ErrorMoreData = 234;

        [DllImport("wireguard.dll", EntryPoint = "WireGuardOpenAdapter", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr WireGuardOpenAdapter(string name);

        [DllImport("wireguard.dll", EntryPoint = "WireGuardCloseAdapter")]
        private static extern void WireGuardCloseAdapter(IntPtr adapter);

        [DllImport("wireguard.dll", EntryPoint = "WireGuardGetConfiguration", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WireGuardGetConfiguration(IntPtr adapter, IntPtr config, ref uint bytes);

        private IntPtr handle;
        private uint lastSize = 512;

        /// <summary>Opens the existing adapter called <paramref name="name"/>.</summary>
        /// <exception cref="Win32Exception">no such adapter, or no access</exception>
        /// <exception cref="DllNotFoundException">wireguard.dll is not there (always so off Windows)</exception>
        public Adapter(string name)
        {
            handle = WireGuardOpenAdapter(name);
            if (handle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot open WireGuard adapter '{name}'");
        }

        ~Adapter() => Close();

        public Interface GetConfiguration()
        {
            if (handle == IntPtr.Zero)
                throw new ObjectDisposedException(nameof(Adapter));

            uint bytes = lastSize;
            while (true)
            {
                // unmanaged memory: 8-byte aligned as the driver's structs want, on x86 too
                IntPtr memory = Marshal.AllocHGlobal((int)bytes);
                try
                {
                    uint size = bytes;
                    if (WireGuardGetConfiguration(handle, memory, ref size))
                    {
                        lastSize = Math.Max(lastSize, size);
                        var buffer = new byte[size];
                        Marshal.Copy(memory, buffer, 0, (int)size);
                        return Interface.FromBuffer(buffer);
                    }
                    int error = Marshal.GetLastWin32Error();
                    if (error != ErrorMoreData || size <= bytes)
                        throw new Win32Exception(error, "Cannot read the WireGuard adapter's configuration");
                    bytes = size;   // the driver told us how much it needs: try again with that
                }
                finally
                {
                    Marshal.FreeHGlobal(memory);
                }
            }
        }

        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        private void Close()
        {
            IntPtr old = Interlocked.Exchange(ref handle, IntPtr.Zero);
            if (old != IntPtr.Zero)
                WireGuardCloseAdapter(old);
        }
    }
}
