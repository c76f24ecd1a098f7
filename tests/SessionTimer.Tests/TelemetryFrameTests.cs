using System.Buffers.Binary;
using SessionTimer.Telemetry;

namespace SessionTimer.Tests;

/// <summary>
/// Builds a 32-byte little-endian buffer with one variable of each type at a fixed offset and
/// checks how the frame reads each of them back.
/// </summary>
public class TelemetryFrameTests
{
    [Fact]
    public void Frame_DecodesEachType_FallbackForMissing_NaNOutsideData()
    {
        // Layout: bool at 0, char at 1, int at 4, bitfield at 8, float at 12 and double at 16,
        // with bytes 2 and 3 left zero.
        var data = new byte[32];
        data[0] = 1;
        data[1] = 65;
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), -7);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(8), 0x80000000);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(12), 2.5f);
        BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(16), 1234.75);
        var vars = new Dictionary<string, IRacingVar>
        {
            ["IsOnTrack"] = new("IsOnTrack", IRacingVarType.Bool, 0, 1),
            ["Char"] = new("Char", IRacingVarType.Char, 1, 1),
            ["LapCompleted"] = new("LapCompleted", IRacingVarType.Int, 4, 1),
            ["Flags"] = new("Flags", IRacingVarType.BitField, 8, 1),
            ["Float"] = new("Float", IRacingVarType.Float, 12, 1),
            ["SessionTime"] = new("SessionTime", IRacingVarType.Double, 16, 1),
            ["Outside"] = new("Outside", IRacingVarType.Double, 28, 1),
        };

        var frame = new IRacingFrame(data, vars);

        Assert.True(frame.GetBool("IsOnTrack"));
        Assert.Equal(65, frame.GetInt("Char"));
        Assert.Equal(-7, frame.GetInt("LapCompleted"));
        // A bitfield with only the top bit set reads as the unsigned 2147483648, not as a negative
        // int.
        Assert.Equal(2147483648d, frame.GetDouble("Flags"));
        Assert.Equal(2.5, frame.GetDouble("Float"));
        // Reading a float as an int truncates 2.5 to 2.
        Assert.Equal(2, frame.GetInt("Float"));
        Assert.Equal(1234.75, frame.GetDouble("SessionTime"));
        Assert.Equal(-1, frame.GetInt("Missing", -1));
        Assert.Equal(42d, frame.GetDouble("Missing", 42d));
        Assert.False(frame.Has("Missing"));
        // A double at offset 28 would need bytes up to 35 of a 32-byte buffer, so it reads as NaN
        // rather than the fallback that an unknown name gets.
        Assert.True(double.IsNaN(frame.GetDouble("Outside", 42d)));
    }
}
