namespace SessionTimer.App;

/// <summary>The states the connection indicator distinguishes.</summary>
public enum ConnectionState
{
    /// <summary>
    /// Listed in order of increasing activity.
    /// </summary>
    Waiting,
    Connected,
    Active,
}
