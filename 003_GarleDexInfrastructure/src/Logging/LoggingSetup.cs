using System.Globalization;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using GarleDex.Core.Configuration;

namespace GarleDex.Infrastructure.Logging;

/// <summary>
/// Builds the shared logging pipeline: a process-wide level switch feeding a per-day rolling file
/// (size-capped) under the data directory, surfaced as an Microsoft.Extensions.Logging.ILoggerFactory for DI.
/// The level switch is live, so a settings change takes effect immediately without a restart.
/// </summary>
public static class LoggingSetup
{
    /// <summary>
    /// 5 MiB per file; with the retention clamp below, at most 90 files, about 450 MiB, are kept
    /// per prefix.
    /// </summary>
    public const long FileSizeLimitBytes = 5 * 1024 * 1024;

    /// <summary>The process-wide minimum-level switch (initialised to Info).</summary>
    public static LoggingLevelSwitch LevelSwitch { get; } = new(Serilog.Events.LogEventLevel.Information);

    public static ILoggerFactory CreateLoggerFactory(
        IAppPaths paths,
        string fileNamePrefix,
        LogLevelSetting level,
        int retainedFiles)
    {
        Directory.CreateDirectory(paths.LogsDirectory);

        // The switch is static, so a second call rebinds Log.Logger and both factories share one
        // level.
        LevelSwitch.MinimumLevel = ToSerilog(level);

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LevelSwitch)
            .Enrich.WithProperty("Pid", Environment.ProcessId)
            .WriteTo.File(
                path: Path.Combine(paths.LogsDirectory, fileNamePrefix + "-.log"),
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                fileSizeLimitBytes: FileSizeLimitBytes,
                retainedFileCountLimit: Math.Clamp(retainedFiles, 1, 90),
                formatProvider: CultureInfo.InvariantCulture,
                buffered: true,
                flushToDiskInterval: TimeSpan.FromSeconds(5),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // The Microsoft filter is opened to Trace so that only the level switch decides what is
        // written; dispose false leaves flushing to Shutdown.
        return LoggerFactory.Create(builder => builder.AddSerilog(Log.Logger, dispose: false).SetMinimumLevel(LogLevel.Trace));
    }

    /// <summary>Raises or lowers the pipeline's verbosity at runtime.</summary>
    public static void SetLevel(LogLevelSetting level) => LevelSwitch.MinimumLevel = ToSerilog(level);

    public static Serilog.Events.LogEventLevel ToSerilog(LogLevelSetting level) => level switch
    {
        LogLevelSetting.Debug => Serilog.Events.LogEventLevel.Debug,
        LogLevelSetting.Warning => Serilog.Events.LogEventLevel.Warning,
        LogLevelSetting.Error => Serilog.Events.LogEventLevel.Error,
        _ => Serilog.Events.LogEventLevel.Information,
    };

    /// <summary>Flushes buffered log entries — call once on process exit.</summary>
    public static void Shutdown() => Log.CloseAndFlush();
}
