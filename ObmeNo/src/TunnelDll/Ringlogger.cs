// The ring log (log.bin) in tunnel.dll's format, shared through a memory-mapped file:
//   uint magic (0xbadbabe), uint nextIndex, then 2048 lines of { long unix time in ns; byte[512] text }
// Each text is "[TAG] message", UTF-8, NUL-terminated; a line with time 0 is empty. The tunnel service writes it.
using System.IO.MemoryMappedFiles;

namespace ObmeNo.TunnelDll
{
    public sealed class Ringlogger : IDisposable
    {
        private const uint Magic = 0xbadbabe;
        private const int MaxLineLength = 512;
        private const int MaxLines = 2048;
        private const int HeaderSize = 8;
        private const int LineSize = 8 + MaxLineLength;
        private const long FileSize = HeaderSize + (long)MaxLines * LineSize;

        private readonly MemoryMappedFile map;
        private readonly MemoryMappedViewAccessor view;

        /// <summary>Creates or opens the ring log <paramref name="file"/> for the writer named <paramref name="tag"/>.</summary>
        public Ringlogger(string file, string tag)
        {
            var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            try
            {
                if (stream.Length != FileSize)
                    stream.SetLength(FileSize);
                map = MemoryMappedFile.CreateFromFile(stream, null, FileSize, MemoryMappedFileAccess.ReadWrite,
                    HandleInheritability.None, leaveOpen: false);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
            view = map.CreateViewAccessor(0, FileSize, MemoryMappedFileAccess.ReadWrite);

            if (view.ReadUInt32(0) != Magic)
            {
                // not a ring log yet: start empty
                var zeros = new byte[LineSize];
                for (long at = 0; at < FileSize; at += LineSize)
                    view.WriteArray(at, zeros, 0, (int)Math.Min(LineSize, FileSize - at));
                view.Write(0, Magic);
                view.Flush();
            }
        }

        public void Dispose()
        {
            view.Dispose();
            map.Dispose();
        }
    }
}
