// Stand-in for outside code (Mythetech.Platform.Sdk diagnostics): bug, crash and error reports, written to the local
// outbox (see PlatformOutbox) and the log instead of the platform server.
using Hermes;
using Hermes.Contracts.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Mythetech.Platform.Sdk.Diagnostics.Models;

namespace Mythetech.Platform.Sdk.Diagnostics;

public interface IBugReportingService
{
    Task ReportBugAsync(BugReport report);
}

public interface ICrashReportingService
{
    void ReportCrash(HermesCrashContext context);
}

public sealed class CrashReportingOptions
{
    public bool Enabled { get; set; } = true;
}

public sealed class ErrorReportingOptions
{
    public string? AnonymousSessionId { get; set; }
    public bool Enabled { get; set; }
}

/// <summary>Writes each report with its images to <c>&lt;outbox&gt;/bug-reports/&lt;timestamp&gt;/</c>.</summary>
public sealed class OutboxBugReportingService(ILogger<OutboxBugReportingService> logger) : IBugReportingService
{
    public async Task ReportBugAsync(BugReport report)
    {
        var folder = PlatformOutbox.NewFolder("bug-reports");
        var images = new List<string>();
        foreach (var image in report.Images ?? [])
        {
            var name = $"{images.Count + 1}-{Path.GetFileName(image.FileName)}";
            await using (var file = File.Create(Path.Combine(folder, name)))
            {
                await image.Content.CopyToAsync(file);
            }
            images.Add(name);
        }

        await File.WriteAllTextAsync(Path.Combine(folder, "report.json"), System.Text.Json.JsonSerializer.Serialize(new
        {
            Time = DateTime.UtcNow,
            Severity = report.Severity.ToString(),
            report.Description,
            Session = HermesSession.AnonymousSessionId,
            Images = images,
        }));
        logger.LogInformation("Bug report ({Severity}) written to {Folder}", report.Severity, folder);
    }
}

/// <summary>Writes each crash to <c>&lt;outbox&gt;/crashes/</c> while crash reporting is enabled.</summary>
public sealed class OutboxCrashReportingService(CrashReportingOptions options, ILogger<OutboxCrashReportingService> logger)
    : ICrashReportingService
{
    public void ReportCrash(HermesCrashContext context)
    {
        if (!options.Enabled)
        {
            return;
        }

        var path = PlatformOutbox.WriteJson("crashes", new
        {
            context.Time, context.ProductName, context.ProductVersion, context.Source, context.IsTerminating,
            Exception = context.Exception?.ToString(), Session = HermesSession.AnonymousSessionId,
        });
        logger.LogWarning("Crash report written to {Path}", path);
    }
}

/// <summary>
/// Logger provider for <see cref="PlatformDiagnosticsExtensions.AddCrashCapture"/>: Critical entries become crash
/// reports (while crash reporting is enabled), Error entries error reports (while error reporting is enabled).
/// </summary>
public sealed class CrashCaptureLoggerProvider(IServiceProvider services) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new CaptureLogger(categoryName, services);

    public void Dispose()
    {
    }

    private sealed class CaptureLogger(string category, IServiceProvider services) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            try
            {
                var kind = logLevel switch
                {
                    LogLevel.Critical when services.GetService<CrashReportingOptions>()?.Enabled == true => "crashes",
                    LogLevel.Error when services.GetService<ErrorReportingOptions>()?.Enabled == true => "errors",
                    _ => null,
                };
                if (kind is null)
                {
                    return;
                }

                PlatformOutbox.AppendLine(kind, new
                {
                    Time = DateTime.UtcNow, Level = logLevel.ToString(), Category = category, Message = formatter(state, exception),
                    Exception = exception?.ToString(), Session = HermesSession.AnonymousSessionId,
                });
            }
            catch (Exception)
            {
                // Capture never breaks logging; the entry stays in the other log outputs.
            }
        }
    }
}

public static class PlatformDiagnosticsExtensions
{
    /// <summary>Registers crash reporting (<see cref="CrashReportingOptions"/>, <see cref="ICrashReportingService"/>).</summary>
    public static IServiceCollection AddPlatformDiagnostics(this IServiceCollection services, Action<CrashReportingOptions>? configure = null)
    {
        var options = new CrashReportingOptions();
        configure?.Invoke(options);
        services.TryAddSingleton(options);
        services.TryAddSingleton<ICrashReportingService, OutboxCrashReportingService>();
        return services;
    }

    /// <summary>Registers error reporting (<see cref="ErrorReportingOptions"/>), read by the crash-capture logger.</summary>
    public static IServiceCollection AddPlatformErrorReporting(this IServiceCollection services, Action<ErrorReportingOptions>? configure = null)
    {
        var options = new ErrorReportingOptions();
        configure?.Invoke(options);
        services.TryAddSingleton(options);
        return services;
    }

    /// <summary>Adds the logger that turns Critical and Error entries into crash and error reports.</summary>
    public static ILoggingBuilder AddCrashCapture(this ILoggingBuilder builder)
    {
        builder.Services.AddSingleton<ILoggerProvider, CrashCaptureLoggerProvider>();
        return builder;
    }
}
