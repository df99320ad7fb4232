/*
 * One enrolled student's count of attended classes, which is null when no count is held.
 */
namespace GradeManagerWpf.Models;

public class AttendanceEntryRow
{
    public long EnrollmentId { get; set; }

    public string StudentNumber { get; set; } = "";

    public string FullName { get; set; } = "";

    public int? AttendedClasses { get; set; }
}
