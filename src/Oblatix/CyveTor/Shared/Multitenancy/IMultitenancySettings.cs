/*
 * Exposes whether multitenancy is on; the implementation rereads Multitenancy:Enabled on each
 * access, and a missing key reads as false.
 */
namespace Oblatix.CyveTor.Shared.Multitenancy;

using Microsoft.Extensions.Configuration;
using Oblatix.CyveTor.Shared.AppSettings;

public interface IMultitenancySettings
{
  bool Enabled { get; }
}

/// <summary>
/// Multitenancy:Enabled from configuration.
/// </summary>
public class MultitenancySettings(IConfiguration configuration) : IMultitenancySettings
{
  public bool Enabled => configuration.MultitenancyEnabled();
}
