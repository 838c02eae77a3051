/*
 * Flat transfer shape for a shared report; Create copies the report's id, hash, name, tag
 * combinations and billable filter type into a new instance.
 */
namespace Oblatix.CyveTor.Server.UserDataMoving.Target;

using Oblatix.CyveTor.Server.SharedReports;

public class SharedReportResource
{
  public int Id { get; set; }

  public string? Hash { get; set; }

  public string? Name { get; set; }

  public string?[]? TagCombinations { get; set; }

  public int BillableFilterType { get; set; }

  public static SharedReportResource Create(SharedReport sharedReport) => new()
  {
    Id = sharedReport.Id,
    Hash = sharedReport.Hash,
    Name = sharedReport.Name,
    TagCombinations = sharedReport.TagCombinations,
    BillableFilterType = sharedReport.BillableFilterType,
  };
}
