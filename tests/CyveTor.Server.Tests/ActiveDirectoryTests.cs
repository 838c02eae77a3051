/*
 * Checks that the directory API resolves from the server's container on Windows and is absent
 * everywhere else.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.ActiveDirectory;

namespace CyveTor.Server.Tests;

public class ActiveDirectoryTests
{
  [Fact]
  public void TheDirectoryApiIsRegisteredOnWindowsOnly()
  {
    using var server = new ServerFactory();
    Assert.Equal(OperatingSystem.IsWindows(), server.Services.GetService<IActiveDirectoryApi>() != null);
  }
}
