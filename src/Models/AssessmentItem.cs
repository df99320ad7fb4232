/*
 * One assessment of an offering, with a decimal weight, its scoring type and its display order.
 */
namespace GradeManagerWpf.Models;

public class AssessmentItem
{
    public long Id { get; set; }
    public string AssessmentName { get; set; } = "";
    public decimal AssessmentWeight { get; set; }
    public string ScoringType { get; set; } = "";
    public int SortOrder { get; set; }
}
