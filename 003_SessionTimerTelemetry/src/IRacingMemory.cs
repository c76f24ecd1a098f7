/*
 * Opens a named shared-memory map read-only and reads it as a fixed 112-byte header of ints that
 * points at three kinds of region: a session-info text block, a table of variable descriptors, and
 * up to four rotating data buffers, each tagged with a tick. Callers open it with TryOpen, poll
 * IsConnected and LatestTick, and copy the newest buffer with TryReadLatestBuffer. Vars maps each
 * variable name to a byte offset inside that copied buffer. Offsets read from the header are
 * checked against the view capacity before any copy, and bad values give empty results.
 */
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace SessionTimer.Telemetry;

/// <summary>
/// One variable as read from a 144-byte descriptor: its element type, its byte offset inside a data
/// buffer and its element count.
/// </summary>
internal readonly record struct IRacingVar(
    string Name,
    IRacingVarType Type,
    int Offset,
    int Count);

/// <summary>
/// A read-only view of the iRacing telemetry memory map. It publishes only while iRacing
/// itself is running, so opening it doubles as presence detection.
/// </summary>
internal sealed class IRacingMemory : IDisposable
{
    public const string DefaultMapName = "Local\\IRSDKMemMapFileName";

    internal const int StatusConnected = 1;
    internal const int HeaderSize = 112;
    /// <summary>
    /// Buffer records start at header byte 48 and sit 16 bytes apart. Each record begins with its
    /// tick, followed by the data offset.
    /// </summary>
    internal const int VarBufOffset = 48;
    internal const int VarBufSize = 16;
    internal const int MaxBuffers = 4;
    internal const int VarHeaderSize = 144;
    internal const int VarNameLength = 32;

    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;

    /// <summary>
    /// Cached result of ReadVarHeaders. _varsNum and _varsHeaderOffset remember the count and
    /// location it was built from, and start at -1 so the first Vars access always reads the table.
    /// </summary>
    private Dictionary<string, IRacingVar> _vars = new(StringComparer.Ordinal);
    private int _varsNum = -1;
    private int _varsHeaderOffset = -1;

    private IRacingMemory(MemoryMappedFile file, MemoryMappedViewAccessor view)
    {
        _file = file;
        _view = view;
    }

    /// <summary>Returns null when iRacing is not running and so not publishing.</summary>
    public static IRacingMemory TryOpen(string mapName)
    {
        MemoryMappedFile file = null;
        try
        {
            // Read is the most we ever need.
            file = MemoryMappedFile.OpenExisting(mapName, MemoryMappedFileRights.Read);
            // Offset 0 and size 0 map the whole object, so Capacity reflects the full published
            // size. Anything shorter than the header cannot be read.
            var view = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            if (view.Capacity < HeaderSize)
            {
                view.Dispose();
                file.Dispose();
                return null;
            }

            return new IRacingMemory(file, view);
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or IOException or UnauthorizedAccessException)
        {
            // file is still null if OpenExisting itself threw, hence the conditional dispose.
            file?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Bit 0 of the int at header byte 4 is the connected flag; the other bits are ignored.
    /// </summary>
    public bool IsConnected => (ReadInt(4) & StatusConnected) != 0;

    /// <summary>Changes whenever the session info YAML is rewritten.</summary>
    public int SessionInfoUpdate => ReadInt(12);

    public int LatestTick => ReadInt(VarBufOffset + (LatestBufferIndex() * VarBufSize));

    public string ReadSessionInfo()
    {
        var length = ReadInt(16);
        var offset = ReadInt(20);
        // The long cast stops offset + length from wrapping past the int range before it is
        // compared with the capacity.
        if (length <= 0 || offset <= 0 || (long)offset + length > _view.Capacity)
        {
            return string.Empty;
        }

        var bytes = new byte[length];
        _view.ReadArray(offset, bytes, 0, length);

        // NUL-padded on the tail only, so an embedded NUL would cut the YAML short.
        var nul = Array.IndexOf(bytes, (byte)0);
        return Encoding.Latin1.GetString(bytes, 0, nul < 0 ? length : nul);
    }

    /// <summary>Variable headers, re-read whenever their count or location changes.</summary>
    public IReadOnlyDictionary<string, IRacingVar> Vars
    {
        get
        {
            var num = ReadInt(24);
            var headerOffset = ReadInt(28);
            // Only the count at byte 24 and the table offset at byte 28 are compared.
            if (num != _varsNum || headerOffset != _varsHeaderOffset)
            {
                _vars = ReadVarHeaders(num, headerOffset);
                _varsNum = num;
                _varsHeaderOffset = headerOffset;
            }

            return _vars;
        }
    }

    /// <summary>
    /// Reads the newest data buffer. Retries up to three times when the buffer is
    /// rewritten while it is being copied.
    /// </summary>
    public bool TryReadLatestBuffer(ref byte[] buffer, out int tick)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var index = LatestBufferIndex();
            var record = VarBufOffset + (index * VarBufSize);
            // Tick and data offset come from the chosen record, but the buffer length at header
            // byte 36 is shared by every buffer.
            tick = ReadInt(record);
            var offset = ReadInt(record + 4);
            var length = ReadInt(36);
            if (length <= 0 || offset <= 0 || (long)offset + length > _view.Capacity)
            {
                return false;
            }

            // The caller's array is reused and only ever grows, so it may be longer than length.
            // Bytes past length keep older contents.
            if (buffer.Length < length)
            {
                buffer = new byte[length];
            }

            _view.ReadArray(offset, buffer, 0, length);

            // If the tick moved underneath us this copy is torn; take the next buffer.
            if (ReadInt(record) == tick)
            {
                return true;
            }
        }

        // All three attempts saw the tick change during the copy.
        tick = 0;
        return false;
    }

    private int LatestBufferIndex()
    {
        // The buffer count at byte 32 is clamped to 1..4, so a zero count still reads record 0.
        // With ticks 100, 102 and 101 in three records, index 1 wins and its record is at 48 + 16
        // = 64. On equal ticks the lower index is kept because the comparison is strict.
        var count = Math.Clamp(ReadInt(32), 1, MaxBuffers);
        var best = 0;
        var bestTick = int.MinValue;
        for (var i = 0; i < count; i++)
        {
            var tick = ReadInt(VarBufOffset + (i * VarBufSize));
            if (tick > bestTick)
            {
                bestTick = tick;
                best = i;
            }
        }

        return best;
    }

    private Dictionary<string, IRacingVar> ReadVarHeaders(int num, int headerOffset)
    {
        var vars = new Dictionary<string, IRacingVar>(StringComparer.Ordinal);
        // An empty dictionary is returned when the table is absent or would run past the map. The
        // long arithmetic keeps num * 144 from overflowing int.
        if (num <= 0 || headerOffset <= 0 ||
            (long)headerOffset + ((long)num * VarHeaderSize) > _view.Capacity)
        {
            return vars;
        }

        var bytes = new byte[num * VarHeaderSize];
        _view.ReadArray(headerOffset, bytes, 0, bytes.Length);

        for (var i = 0; i < num; i++)
        {
            var header = bytes.AsSpan(i * VarHeaderSize, VarHeaderSize);
            // Each 144-byte descriptor holds the type at byte 0, the offset at byte 4, the count
            // at byte 8, and a zero-terminated 32-byte ASCII name starting at byte 16.
            var nameBytes = header.Slice(VarBufSize, VarNameLength);
            var nul = nameBytes.IndexOf((byte)0);
            var name = Encoding.ASCII.GetString(nul < 0 ? nameBytes : nameBytes[..nul]);
            // The indexer overwrites, so when two descriptors share a name the later one wins.
            vars[name] = new IRacingVar(
                name,
                (IRacingVarType)BinaryPrimitives.ReadInt32LittleEndian(header),
                BinaryPrimitives.ReadInt32LittleEndian(header.Slice(4)),
                BinaryPrimitives.ReadInt32LittleEndian(header.Slice(8)));
        }

        return vars;
    }

    private int ReadInt(long position) => _view.ReadInt32(position);

    public void Dispose()
    {
        // The view is released before the file that backs it.
        _view.Dispose();
        _file.Dispose();
    }
}

/// <summary>
/// These numbers are the type codes stored in the first int of each descriptor. ReadAsDouble uses
/// them to choose a 1, 4 or 8 byte width.
/// </summary>
internal enum IRacingVarType
{
    Char = 0,
    Bool = 1,
    Int = 2,
    BitField = 3,
    Float = 4,
    Double = 5,
}
