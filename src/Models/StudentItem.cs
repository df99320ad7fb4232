/*
 * One student's row in an offering view. Scores keyed by long id are held as text, while Total and
 * Attendance are numbers. Attendance also has a display text, and a flag marks a manual grade.
 */
namespace GradeManagerWpf.Models;

public class StudentItem
{
    public string StudentNumber { get; set; } = "";
    public string FullName { get; set; } = "";
    public string? Department { get; set; }
    public Dictionary<long, string> Scores { get; set; } = new();
    public decimal? Total { get; set; }
    public decimal? Attendance { get; set; }
    public string LetterGrade { get; set; } = "";
    public string AttendanceDisplay { get; set; } = "";
    public bool IsManualGrade { get; set; }
}
