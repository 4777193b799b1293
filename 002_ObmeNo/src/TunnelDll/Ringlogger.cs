// The ring log (log.bin) in tunnel.dll's format, shared through a memory-mapped file:
//   uint magic (0xbadbabe), uint nextIndex, then 2048 lines of { long unix time in ns; byte[512] text }
// Each text is "[TAG] message", UTF-8, NUL-terminated; a line with time 0 is empty.
using System.IO.MemoryMappedFiles;
using System.Text;

namespace ObmeNo.TunnelDll
{
    public sealed class Ringlogger : IDisposable
    {
        /// <summary>Cursor meaning "every line still in the ring, oldest first".</summary>
        public const uint CursorAll = uint.MaxValue;

        private const uint Magic = 0xbadbabe;
        private const int MaxLineLength = 512;
        private const int MaxTagLength = 5;
        private const int MaxLines = 2048;
        private const int HeaderSize = 8;
        private const int LineSize = 8 + MaxLineLength;
        private const long FileSize = HeaderSize + (long)MaxLines * LineSize;
        private static readonly long MaxUnixTicks = (DateTime.MaxValue - DateTime.UnixEpoch).Ticks;

        private readonly byte[] tag;
        private readonly object writeLock = new();
        private readonly MemoryMappedFile map;
        private readonly MemoryMappedViewAccessor view;

        /// <summary>Creates or opens the ring log <paramref name="file"/>; <paramref name="tag"/> (at most 5 characters) prefixes this writer's lines.</summary>
        public Ringlogger(string file, string tag)
        {
            ArgumentNullException.ThrowIfNull(tag);
            this.tag = Encoding.UTF8.GetBytes(tag);
            if (this.tag.Length > MaxTagLength)
                throw new ArgumentException($"tag longer than {MaxTagLength} bytes", nameof(tag));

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

        /// <summary>Appends "[tag] text" (trimmed, cut to fit a line).</summary>
        public void Write(string text)
        {
            byte[] message = Encoding.UTF8.GetBytes((text ?? string.Empty).Trim());
            if (message.Length == 0)
                return;

            int textLength = Math.Min(message.Length, MaxLineLength - 1 - 3 - tag.Length);
            var line = new byte[MaxLineLength];   // zero-filled: the text stays NUL-terminated
            line[0] = (byte)'[';
            tag.CopyTo(line, 1);
            line[1 + tag.Length] = (byte)']';
            line[2 + tag.Length] = (byte)' ';
            Array.Copy(message, 0, line, 3 + tag.Length, textLength);
            long timeNs = (DateTime.UtcNow - DateTime.UnixEpoch).Ticks * 100;

            lock (writeLock)
            {
                uint index = view.ReadUInt32(4);
                view.Write(4, index + 1);
                long at = HeaderSize + (long)(index % MaxLines) * LineSize;
                // readers skip a line whose time is 0 or whose text starts with NUL: publish text, then time
                view.Write(at, 0L);
                view.Write(at + 8, (byte)0);
                view.WriteArray(at + 9, line, 1, MaxLineLength - 1);
                view.Write(at + 8, line[0]);
                view.Write(at, timeNs);
            }
        }

        /// <summary>
        /// Lines written since <paramref name="cursor"/> ("yyyy-MM-dd HH:mm:ss.ffffff: [TAG] text", local time),
        /// and moves the cursor past them. Start with <see cref="CursorAll"/>.
        /// </summary>
        public List<string> FollowFromCursor(ref uint cursor)
        {
            var lines = new List<string>();
            uint next = view.ReadUInt32(4);
            uint i = cursor == CursorAll ? next : cursor;
            uint newCursor = cursor;
            var text = new byte[MaxLineLength];

            for (int n = 0; n < MaxLines; n++, i++)
            {
                if (cursor != CursorAll && i % MaxLines == next % MaxLines)
                    break;
                long at = HeaderSize + (long)(i % MaxLines) * LineSize;
                long timeNs = view.ReadInt64(at);
                if (timeNs == 0)
                {
                    if (cursor == CursorAll)
                        continue;   // the ring is not full yet
                    break;
                }
                view.ReadArray(at + 8, text, 0, MaxLineLength);
                int length = Array.IndexOf(text, (byte)0);
                if (length < 0)
                    length = MaxLineLength;
                if (length > 0)
                {
                    string stamp = timeNs > 0 && timeNs / 100 < MaxUnixTicks
                        ? DateTime.UnixEpoch.AddTicks(timeNs / 100).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.ffffff")
                        : "?";
                    lines.Add($"{stamp}: {Encoding.UTF8.GetString(text, 0, length)}");
                }
                newCursor = (i + 1) % MaxLines;
            }

            cursor = newCursor;
            return lines;
        }

        public void Dispose()
        {
            view.Dispose();
            map.Dispose();
        }
    }
}
