// Stand-in for outside code (Mythetech.Platform.Sdk telemetry): usage telemetry through the real OpenTelemetry SDK;
// finished spans go to the local outbox (<outbox>/telemetry/<date>.jsonl), never over the network.
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Mythetech.Platform.Sdk.Diagnostics;
using OpenTelemetry;
using OpenTelemetry.Trace;

namespace Mythetech.Platform.Sdk.Telemetry.Extensions;

public static class TelemetryServiceCollectionExtensions
{
    /// <summary>
    /// Registers the options object (the telemetry switch flips its <c>Enabled</c>) and traces the product's own
    /// activity sources (<c>&lt;ServiceName&gt;.*</c>) into the outbox while enabled.
    /// </summary>
    public static IServiceCollection ConfigurePlatformTelemetry(this IServiceCollection services, PlatformTelemetryOptions options)
    {
        services.AddSingleton(options);
        services.AddOpenTelemetry().WithTracing(tracing => tracing
            .AddSource(options.ServiceName + ".*")
            .AddProcessor(new OutboxSpanProcessor(options)));
        return services;
    }

    private sealed class OutboxSpanProcessor(PlatformTelemetryOptions options) : BaseProcessor<Activity>
    {
        public override void OnEnd(Activity activity)
        {
            if (!options.Enabled)
            {
                return;
            }

            try
            {
                PlatformOutbox.AppendLine("telemetry", new
                {
                    Service = options.ServiceName, Version = options.ServiceVersion, Source = activity.Source.Name,
                    activity.DisplayName, Start = activity.StartTimeUtc, DurationMs = activity.Duration.TotalMilliseconds,
                    Status = activity.Status.ToString(), Tags = activity.TagObjects.DistinctBy(t => t.Key).ToDictionary(t => t.Key, t => t.Value?.ToString()),
                });
            }
            catch (Exception)
            {
                // A span that can't be written is dropped.
            }
        }
    }
}
