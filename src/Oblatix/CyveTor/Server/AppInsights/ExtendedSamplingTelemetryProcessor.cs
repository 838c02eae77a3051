/*
 * Telemetry processor that sets SamplingPercentage to 100 on sampling-capable items that match an
 * exclusion rule. An item matches if it is a trace at or above a severity threshold, or if its
 * CategoryName property starts with a listed prefix. Every item, changed or not, is then passed to
 * the next processor.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.CyveTor.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[]?           _excludedCategories;
    private readonly SeverityLevel?      _excludedMinSeverityLevel;

    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next,
                                              string[]?          excludedCategories,
                                              SeverityLevel?     excludedMinSeverityLevel)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));

        _excludedCategories       = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
        // Items that do not support sampling are passed on untouched.
        if (telemetry is ISupportSampling sampling)
        {
            // Either test is enough, and severity is checked first.
            if (IsExcludedSeverityLevel(telemetry) ||
                IsExcludedCategory(telemetry))
            {
                sampling.SamplingPercentage = 100;
            }
        }

        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        // Without a threshold, no item matches on severity.
        if (_excludedMinSeverityLevel.HasValue)
        {
            if (telemetry is TraceTelemetry trace)
            {
                // The comparison is inclusive: a Warning threshold matches Warning, Error and
                // Critical traces. Other telemetry types never match here.
                return trace.SeverityLevel >= _excludedMinSeverityLevel.Value;
            }
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        // A null or empty list turns the category test off.
        if (_excludedCategories?.Any() == true)
        {
            // Items with no CategoryName property, or only whitespace in it, do not match.
            if (telemetry is ISupportProperties props && props.Properties.TryGetValue("CategoryName", out var categoryName) &&
                !string.IsNullOrWhiteSpace(categoryName))
            {
                // Prefix match, ignoring case: the category "Oblatix" keeps
                // "Oblatix.CyveTor.Server" as well.
                return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
            }
        }

        return false;
    }
}
