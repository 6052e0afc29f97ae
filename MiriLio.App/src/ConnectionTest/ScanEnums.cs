namespace MiriLio.App.ConnectionTest;

/// <summary>
/// Where a scan stands. Idle is the default value, so a scanner that never ran shows the intro.
/// </summary>
public enum ScanPhase
{
    Idle,
    Preparing,
    Checking,
    SpeedTesting,
    Done,
    Failed,
}

/// <summary>
/// Speed step of one row. None is the default value: no speed test started for the row.
/// </summary>
public enum SpeedState
{
    None,
    Testing,
    Done,
    Failed,
}

/// <summary>Outcome of one TCP (+TLS) probe; see ConnectionProber for how each is decided.</summary>
public enum ProbeStatus
{
    Ok,
    Blocked,
    Refused,
    Dns,
    Timeout,
    NotMatching,
    DpiBlocked,
}

/// <summary>Colour band of a ping time (ScanRanking.Band).</summary>
public enum PingBand
{
    Good,
    Medium,
    Bad,
}
