namespace GarleDex.Core.Configuration;

public enum AppOperationMode
{
    Auto,
    Balanced,
    Gaming,
    Security,
    HighSpeed
}

public enum MonitoringMode
{
    Silent,
    Balanced,
    Debug
}

public enum StatusPulseStyle
{
    Off,
    Breathing,
    Comet,
    Heartbeat,
    Shimmer,
    NeonRings
}

public enum AnimationLevel
{
    None,
    Reduced,
    Normal
}

public enum AppTheme
{
    System,
    Light,
    Dark,
    Custom
}

public enum TextSize
{
    Compact,
    Normal,
    Large,
    ExtraLarge
}

public enum CardDensity
{
    Compact,
    Normal,
    Comfortable
}

public enum BackgroundStyle
{
    None,
    Subtle
}

public enum WindowCornerStyle
{
    Default,
    Rounded,
    Square
}

public enum BackdropPreference
{
    Auto,
    Mica,
    Acrylic,
    Blur,
    None
}

public enum CloseBehavior
{
    AlwaysAsk,
    MinimizeToTray,
    ExitApplication
}

public enum LogLevelSetting
{
    Information,
    Debug,
    Warning,
    Error
}

public enum SettingsLoadOutcome
{
    LoadedClean,
    NotFound,
    MigratedInMemory,
    RestoredFromBackup,
    Defaulted,
    RefusedNewerDocument
}
