/*
 * Tests how ExportSettings writes and reads its XML. A private export round-trips every field and
 * the full key. A public export leaves out the user name and the private key. Unknown elements are
 * refused, and changing the user name or port rebuilds the public key values.
 */
namespace CyveTor.Server.Tests;

public class ConnectionInfoTests
{
  static ExportSettings Make() => new() { ServerAddress = "srv", UserName = "bob@x", ServerPort = 8443, EnforceValidation = true, UseEncryptedCommunication = false, AuthenticationType = EntryKind.Windows };

  [Fact]
  public void PrivateExportReadsBack()
  {
    var a = Make();
    var b = new ExportSettings();
    b.FromXml(a.ToXml(true));
    Assert.Equal((a.ServerAddress, a.UserName, a.ServerPort, a.EnforceValidation, a.UseEncryptedCommunication, a.AuthenticationType), (b.ServerAddress, b.UserName, b.ServerPort, b.EnforceValidation, b.UseEncryptedCommunication, b.AuthenticationType));
    Assert.Equal(a.SigningProvider.ToXmlString(true), b.SigningProvider.ToXmlString(true));
    Assert.Equal(a.Modulus, b.Modulus);
    Assert.Equal(a.Exponent, b.Exponent);
  }

  [Fact]
  public void PublicExportHasNoUserNameOrPrivateKey()
  {
    var a = Make();
    var xml = a.ToXml(false);
    Assert.DoesNotContain("bob@x", xml);
    Assert.DoesNotContain("PrivateKey", xml);
    // An escaped <D> element would be the private RSA exponent inside the embedded key XML.
    Assert.DoesNotContain("&lt;D&gt;", xml);
    var b = new ExportSettings();
    b.FromXml(xml);
    Assert.Equal((a.ServerAddress, a.ServerPort, a.AuthenticationType), (b.ServerAddress, b.ServerPort, b.AuthenticationType));
    Assert.Equal(a.Modulus, b.Modulus);
    Assert.Equal(a.Exponent, b.Exponent);
    Assert.Null(b.UserName);
  }

  [Fact]
  public void UnknownElementIsRefused() =>
    Assert.Throws<InvalidOperationException>(() => new ExportSettings().FromXml("<ConnectionInfo><Foo>1</Foo></ConnectionInfo>"));

  [Fact]
  public void UserNameAndServerPortRebuildModulusAndExponent()
  {
    var s = new ExportSettings();
    var old = s.Modulus;
    s.UserName = "x";
    Assert.NotEqual(old, s.Modulus);
    // Both values are blanked first, to show that setting the port alone fills them again from the
    // signing key.
    s.Modulus = s.Exponent = [];
    s.ServerPort = 1;
    var p = s.SigningProvider.ExportParameters(false);
    Assert.Equal(p.Modulus, s.Modulus);
    Assert.Equal(p.Exponent, s.Exponent);
    // Port 1 is accepted, while -1 and 65536 throw.
    Assert.Throws<ArgumentOutOfRangeException>(() => s.ServerPort = -1);
    Assert.Throws<ArgumentOutOfRangeException>(() => s.ServerPort = 65536);
  }
}
