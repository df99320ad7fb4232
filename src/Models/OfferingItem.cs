/*
 * The identifying fields of one course offering, matching the offering columns that sync reads but
 * without the attendance settings.
 */
namespace GradeManagerWpf.Models;

public class OfferingItem
{
    public long Id { get; set; }
    public string CourseCode { get; set; } = "";
    public string CourseName { get; set; } = "";
    public int CourseGroup { get; set; }
    public string Semester { get; set; } = "";
    public string AcademicYear { get; set; } = "";
}
