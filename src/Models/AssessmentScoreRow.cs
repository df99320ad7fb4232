/*
 * One enrolled student's single score for a whole assessment; Score is null when none is held.
 */
namespace GradeManagerWpf.Models;

public class AssessmentScoreRow
{
    public long EnrollmentId { get; set; }

    public string StudentNumber { get; set; } = "";

    public string FullName { get; set; } = "";

    public decimal? Score { get; set; }
}
