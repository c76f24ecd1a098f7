/*
 * Turns the shared-memory map into telemetry readings for the session timer. Read is polled by the
 * caller and opens the map lazily, at most once per reconnect interval. It then checks the
 * connected flag and whether the tick is still advancing, re-parses the session types when the
 * session-info counter changes, and copies the newest data buffer. IRacingFrame looks variables up
 * by name over that copy and converts them for a TelemetrySnapshot. A closed, stalled or failing
 * map gives a Disconnected reading and a delay before the next open.
 */
using System.Buffers.Binary;
using SessionTimer.Core;

namespace SessionTimer.Telemetry;

/// <summary>
/// A ref struct, so a frame cannot outlive the method holding the span over _buffer; each read
/// builds a new one.
/// </summary>
internal readonly ref struct IRacingFrame
{
    private readonly IReadOnlyDictionary<string, IRacingVar> _vars;
    private readonly ReadOnlySpan<byte> _data;

    public IRacingFrame(ReadOnlySpan<byte> data, IReadOnlyDictionary<string, IRacingVar> vars)
    {
        _vars = vars;
        _data = data;
    }

    /// <summary>
    /// Used for the required-variable check; the getters below fall back on their own when a name
    /// is absent.
    /// </summary>
    public bool Has(string name) => _vars.ContainsKey(name);

    public double GetDouble(string name, double fallback = double.NaN)
    {
        if (!_vars.TryGetValue(name, out var v))
        {
            return fallback;
        }

        return ReadAsDouble(v);
    }

    public int GetInt(string name, int fallback = 0)
    {
        if (!_vars.TryGetValue(name, out var v))
        {
            return fallback;
        }

        // The value passes through double, so Float values are truncated toward zero: 2.9 becomes
        // 2.
        return (int)ReadAsDouble(v);
    }

    public bool GetBool(string name, bool fallback = false)
    {
        if (!_vars.TryGetValue(name, out var v))
        {
            return fallback;
        }

        return ReadAsDouble(v) != 0;
    }

    private double ReadAsDouble(IRacingVar v)
    {
        // Width follows the type: one byte for Char and Bool, eight for Double, four for the rest.
        // This keeps the bounds check in step with the read below.
        var size = v.Type switch
        {
            IRacingVarType.Char or IRacingVarType.Bool => 1,
            IRacingVarType.Double => 8,
            _ => 4,
        };
        // An offset outside the copied buffer returns NaN instead of throwing, e.g. offset 100 for
        // a 4-byte Int in a 102-byte buffer.
        if (v.Offset < 0 || v.Offset + size > _data.Length)
        {
            return double.NaN;
        }

        var slice = _data.Slice(v.Offset, size);
        return v.Type switch
        {
            IRacingVarType.Char or IRacingVarType.Bool => slice[0],
            IRacingVarType.Int => BinaryPrimitives.ReadInt32LittleEndian(slice),
            IRacingVarType.BitField => BinaryPrimitives.ReadUInt32LittleEndian(slice),
            IRacingVarType.Float => BinaryPrimitives.ReadSingleLittleEndian(slice),
            IRacingVarType.Double => BinaryPrimitives.ReadDoubleLittleEndian(slice),
            _ => double.NaN,
        };
    }
}

public sealed class IRacingTelemetrySource : ITelemetrySource
{
    private readonly string _mapName;
    private readonly long _reconnectIntervalMs;
    private readonly long _staleAfterMs;

    /// <summary>
    /// By default the map is opened at most once per second, and a tick frozen for more than two
    /// seconds counts as disconnected.
    /// </summary>
    public IRacingTelemetrySource()
        : this(
            IRacingMemory.DefaultMapName,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2))
    {
    }

    internal IRacingTelemetrySource(string mapName, TimeSpan reconnectInterval, TimeSpan staleAfter)
    {
        _mapName = mapName;
        // Stored in milliseconds so they can be compared directly with Environment.TickCount64.
        _reconnectIntervalMs = (long)reconnectInterval.TotalMilliseconds;
        _staleAfterMs = (long)staleAfter.TotalMilliseconds;
    }

    private IRacingMemory _memory;
    private bool _running;
    private long _nextOpenAttempt;

    private int _lastTick;
    private long _lastTickChange;
    /// <summary>
    /// Set to false at each open and stays false until the tick first changes. A map whose tick
    /// never moves after opening therefore keeps reporting Disconnected.
    /// </summary>
    private bool _ticking;

    private int _sessionInfoUpdate;
    private IReadOnlyDictionary<int, string> _sessionTypes = new Dictionary<int, string>();
    private byte[] _buffer = Array.Empty<byte>();

    /// <summary>
    /// Only arms polling; the map is opened on the next Read.
    /// </summary>
    public void Start() => _running = true;

    public void Stop()
    {
        _running = false;
        Close();
    }

    public TelemetryReading Read()
    {
        if (!_running)
        {
            return TelemetryReading.Disconnected;
        }

        var now = Environment.TickCount64;
        if (_memory is null && !TryOpen(now))
        {
            return TelemetryReading.Disconnected;
        }

        try
        {
            return ReadConnected(now);
        }
        catch (Exception exception) when (
            exception is IOException or ObjectDisposedException or UnauthorizedAccessException)
        {
            // Close(now) pushes the next open attempt out by the reconnect interval, so a failing
            // map is not reopened on every poll.
            Close(now);
            return TelemetryReading.Disconnected;
        }
    }

    private TelemetryReading ReadConnected(long now)
    {
        var memory = _memory;
        if (!memory.IsConnected)
        {
            Close(now);
            return TelemetryReading.Disconnected;
        }

        // Any change counts, including a decrease, and restarts the staleness clock.
        var tick = memory.LatestTick;
        if (tick != _lastTick)
        {
            _lastTick = tick;
            _lastTickChange = now;
            _ticking = true;
        }
        else if (now - _lastTickChange > _staleAfterMs)
        {
            // Connected but the tick has not moved for too long: treat it as gone.
            Close(now);
            return TelemetryReading.Disconnected;
        }

        if (!_ticking)
        {
            return TelemetryReading.Disconnected;
        }

        var sessionInfoUpdate = memory.SessionInfoUpdate;
        if (sessionInfoUpdate != _sessionInfoUpdate)
        {
            _sessionInfoUpdate = sessionInfoUpdate;
            // TryOpen sets the counter to -1, which forces a parse on the first ticking read after
            // each open.
            _sessionTypes = SessionInfoParser.ParseSessionTypes(memory.ReadSessionInfo());
        }

        var vars = memory.Vars;
        // A failed or torn copy still reports connected, just without a snapshot.
        if (!memory.TryReadLatestBuffer(ref _buffer, out var _))
        {
            return new TelemetryReading(true, null);
        }

        var frame = new IRacingFrame(_buffer, vars);
        if (!frame.Has("SessionTimeRemain") || !frame.Has("SessionNum"))
        {
            return new TelemetryReading(true, null);
        }

        var sessionNum = frame.GetInt("SessionNum");
        // sessionType stays null when the session number has no entry, and it is passed on
        // unchanged.
        _sessionTypes.TryGetValue(sessionNum, out var sessionType);

        // LapCompleted falls back to -1 when absent. A missing SessionTime gives NaN, a missing
        // SessionState gives 0 and a missing IsOnTrack gives false.
        var snapshot = new TelemetrySnapshot(
            frame.GetDouble("SessionTime"),
            frame.GetDouble("SessionTimeRemain"),
            frame.GetInt("LapCompleted", -1),
            sessionNum,
            (IRacingSessionState)frame.GetInt("SessionState"),
            frame.GetBool("IsOnTrack"),
            SessionKindParser.Parse(sessionType),
            sessionType);
        return new TelemetryReading(true, snapshot);
    }

    private bool TryOpen(long now)
    {
        if (now < _nextOpenAttempt)
        {
            return false;
        }

        // The next attempt time is set before trying, so failed and successful opens are throttled
        // alike. With now at 5000 and a 1000 ms interval, the next try is at 6000.
        _nextOpenAttempt = now + _reconnectIntervalMs;
        _memory = IRacingMemory.TryOpen(_mapName);
        if (_memory is null)
        {
            return false;
        }

        // The tick at open becomes the baseline, so data is reported only after the tick changes
        // from it.
        _lastTick = _memory.LatestTick;
        _lastTickChange = now;
        _ticking = false;
        _sessionInfoUpdate = -1;
        _sessionTypes = new Dictionary<int, string>();
        return true;
    }

    private void Close(long now)
    {
        Close();
        _nextOpenAttempt = now + _reconnectIntervalMs;
    }

    private void Close()
    {
        // This form leaves _nextOpenAttempt untouched; Stop uses it.
        _memory?.Dispose();
        _memory = null;
        _ticking = false;
    }

    /// <summary>
    /// Disposing only stops polling and releases the map, so a later Start lets Read open it again.
    /// </summary>
    public void Dispose() => Stop();
}
