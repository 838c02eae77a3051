namespace CyveTor.Server.Tests;

public class ConnectionInfoTests
{
  static ExportSettings Make() => new() { Name = "srv", Title = "bob@x", Level = 8443, IsEnabled = true, IsVisible = false, Kind = EntryKind.Windows };

  [Fact]
  public void PrivateExportReadsBack()
  {
    var a = Make();
    var b = new ExportSettings();
    b.FromXml(a.ToXml(true));
    Assert.Equal((a.Name, a.Title, a.Level, a.IsEnabled, a.IsVisible, a.Kind), (b.Name, b.Title, b.Level, b.IsEnabled, b.IsVisible, b.Kind));
    Assert.Equal(a.SigningProvider.ToXmlString(true), b.SigningProvider.ToXmlString(true));
    Assert.Equal(a.Secret, b.Secret);
    Assert.Equal(a.Token, b.Token);
  }

  [Fact]
  public void PublicExportHasNoUserNameOrPrivateKey()
  {
    var a = Make();
    var xml = a.ToXml(false);
    Assert.DoesNotContain("bob@x", xml);
    Assert.DoesNotContain("PrivateKey", xml);
    Assert.DoesNotContain("&lt;D&gt;", xml);
    var b = new ExportSettings();
    b.FromXml(xml);
    Assert.Equal((a.Name, a.Level, a.Kind), (b.Name, b.Level, b.Kind));
    Assert.Equal(a.Secret, b.Secret);
    Assert.Equal(a.Token, b.Token);
    Assert.Null(b.Title);
  }

  [Fact]
  public void UnknownElementIsRefused() =>
    Assert.Throws<InvalidOperationException>(() => new ExportSettings().FromXml("<ConnectionInfo><Foo>1</Foo></ConnectionInfo>"));

  [Fact]
  public void TitleAndLevelRebuildSecretAndToken()
  {
    var s = new ExportSettings();
    var old = s.Secret;
    s.Title = "x";
    Assert.NotEqual(old, s.Secret);
    s.Secret = s.Token = [];
    s.Level = 1;
    var p = s.SigningProvider.ExportParameters(false);
    Assert.Equal(p.Modulus, s.Secret);
    Assert.Equal(p.Exponent, s.Token);
    Assert.Throws<ArgumentOutOfRangeException>(() => s.Level = -1);
    Assert.Throws<ArgumentOutOfRangeException>(() => s.Level = 65536);
  }
}
