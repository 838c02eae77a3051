/*
 * Feeds telemetry straight into the first processor of a configured server and captures what
 * reaches the channel. This shows which items the sampling settings keep at 0 percent.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace CyveTor.Server.Tests;

public class AppInsightsTests
{
  private class CapturingChannel : ITelemetryChannel
  {
    public List<ITelemetry> Sent { get; } = [];
    public bool? DeveloperMode { get; set; }
    public string? EndpointAddress { get; set; }
    public void Send(ITelemetry item) => Sent.Add(item);
    public void Flush() { }
    public void Dispose() { }
  }

  private static List<ITelemetry> Process(ServerFactory server, params ITelemetry[] items)
  {
    var configuration = server.Get<TelemetryConfiguration>();
    var channel = new CapturingChannel();
    // The channel is swapped before processing, so items that get through land in this list
    // instead of being sent out.
    configuration.DefaultTelemetrySink.TelemetryChannel = channel;
    foreach (var item in items)
      configuration.TelemetryProcessors[0].Process(item);
    return channel.Sent;
  }

  [Fact]
  public void SamplingKeepsExcludedCategoriesAndSeverities()
  {
    // At 0 percent only excluded items survive. The category oblatix.CyveTor.Server matches the
    // setting Oblatix although case and length differ. Error passes the Warning threshold;
    // Information does not.
    using var server = new ServerFactory { Settings = { ["AppInsights:Sampling:Percentage"] = "0", ["AppInsights:Sampling:ExcludedCategories:0"] = "Oblatix", ["AppInsights:Sampling:ExcludedMinSeverityLevel"] = "Warning" } };
    var category = new EventTelemetry("kept");
    category.Properties["CategoryName"] = "oblatix.CyveTor.Server";
    var otherCategory = new EventTelemetry("sampled");
    otherCategory.Properties["CategoryName"] = "Microsoft";

    var sent = Process(server, category, otherCategory, new TraceTelemetry("error", SeverityLevel.Error), new TraceTelemetry("information", SeverityLevel.Information));

    // Expects exactly the category event and the error trace, in that order.
    Assert.Equal([category, sent[1]], sent);
    Assert.Equal("error", ((TraceTelemetry)sent[1]).Message);
  }

  [Fact]
  public void SamplingLeavesOutEveryExcludedType()
  {
    using var server = new ServerFactory { Settings = { ["AppInsights:Sampling:Percentage"] = "0", ["AppInsights:Sampling:ExcludedTypes:0"] = "Request", ["AppInsights:Sampling:ExcludedTypes:1"] = "Trace" } };

    // Trace and request are excluded types, so both pass at 0 percent while the event is dropped.
    var sent = Process(server, new TraceTelemetry("trace"), new RequestTelemetry(), new EventTelemetry("event"));

    Assert.Equal(2, sent.Count);
    Assert.DoesNotContain(sent, t => t is EventTelemetry);
  }
}
