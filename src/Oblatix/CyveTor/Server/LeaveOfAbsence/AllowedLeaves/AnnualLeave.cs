/*
 * An immutable record pairing an annual leave id with an employee id.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

public record AnnualLeave(int Id, int EmployeeId);
