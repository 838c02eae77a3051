/*
 * Options for Application Insights sampling; a null Percentage turns the setup off, and every
 * exclusion is optional.
 */
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.CyveTor.Server.AppInsights;

public class AppInsightsSamplingSettings
{
    public double? Percentage { get; set; }

    public string[]? ExcludedTypes { get; set; }

    public string[]? ExcludedCategories { get; set; }

    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}
