namespace Oblatix.CyveTor.Shared.Profiling;

using System.Diagnostics;
using System.Runtime.CompilerServices;

/// <summary>
/// Times a piece of work as an activity of the "Oblatix.CyveTor" source; null when nothing listens.
/// </summary>
public static class Profiler
{
  private static readonly ActivitySource Source = new("Oblatix.CyveTor");

  public static IDisposable? Task([CallerMemberName] string name = "", string? details = null)
  {
    var activity = Source.StartActivity(name);
    activity?.SetTag("details", details);
    return activity;
  }
}
