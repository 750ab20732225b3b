namespace GarleVik.Configuration.RuntimeConfiguration;

public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error
}

public enum WorkingMode
{
    Normal,
    Browser,
    Dead,
    Excluded,
    LOCAL,
    PROD,
    RDP
}

/// <summary>
/// Which static network file a program reads: the machine-wide one or the signed-in user's.
/// </summary>
public enum AppSpace
{
    Admin,
    User
}
