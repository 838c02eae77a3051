/*
 * Adds processors to the Application Insights default telemetry sink when the sampling percentage
 * is set between 0 and 100. The optional ExtendedSamplingTelemetryProcessor is added before the
 * standard sampling processor, so its change to an item's SamplingPercentage is already made when
 * sampling runs. The chain is then built and the active settings are logged.
 */
using Oblatix.CyveTor.Shared;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.AppInsights;

/// <summary>
/// See: https://learn.microsoft.com/en-us/azure/azure-monitor/app/api-filtering-sampling#telemetry-processor-preview-with-api-for-accessing-logs-preview
/// </summary>
public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;
        // A null Percentage does not match this pattern, so nothing is configured; values such as
        // 150 or -1 are skipped too.
        if (settings.Percentage is >= 0 and <= 100)
        {
            TelemetryProcessorChainBuilder chainBuilder = app.ApplicationServices.GetService<TelemetryConfiguration>()!
                                                             .DefaultTelemetrySink.TelemetryProcessorChainBuilder;

            if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel != null)
            {
                chainBuilder.Use(a => new ExtendedSamplingTelemetryProcessor(a, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
            }

            // For example, ["Request","Dependency"] becomes "Request;Dependency".
            string? excludedTypes = settings.ExcludedTypes == null ? null : string.Join(";", settings.ExcludedTypes);
            chainBuilder.UseSampling(settings.Percentage!.Value,
                                     excludedTypes: excludedTypes);

            // Build must come after all Use calls so that the added processors take effect.
            chainBuilder.Build();

            var logger = app.ApplicationServices.GetService<ILoggerFactory>()!
                            .CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
            // Settings are logged as single-line JSON.
            logger.LogInformation("Sampling enabled: " + settings.ToJson(Formatting.None, null));
        }

        return app;
    }
}
