/*
 * One question of an assessment, with its number and weight.
 */
namespace GradeManagerWpf.Models;

public class AssessmentQuestionItem
{
    public long Id { get; set; }

    public int QuestionNumber { get; set; }

    public decimal QuestionWeight { get; set; }
}
