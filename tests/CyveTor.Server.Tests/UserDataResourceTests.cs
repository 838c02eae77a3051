/*
 * Checks that the Create factories of the screenshot documents and shared report resources copy
 * each given field unchanged, and that the tag combinations array is passed on as the same
 * instance and not as a copy.
 */
using Oblatix.CyveTor.Server.SharedReports;
using Oblatix.CyveTor.Server.UserDataMoving.Target;

namespace CyveTor.Server.Tests;

public class UserDataResourceTests
{
  [Fact]
  public void CreateCopiesFields()
  {
    var t = DateTimeOffset.UnixEpoch;
    var d = ScreenshotDocumentsResource.Create("u", "e", t, 7);
    Assert.Equal(("u", "e", t, 7L), (d.OpenIdConnectUserId, d.EnvironmentId, d.ScreenshotTime, d.Sequence));
    var tags = new string?[] { "a", null };
    var r = SharedReportResource.Create(new SharedReport { Id = 1, Hash = "h", Name = "n", TagCombinations = tags, BillableFilterType = 2 });
    Assert.Equal((1, "h", "n", 2), (r.Id, r.Hash, r.Name, r.BillableFilterType));
    Assert.Same(tags, r.TagCombinations);
  }
}
