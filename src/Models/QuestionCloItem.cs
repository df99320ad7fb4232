/*
 * A learning outcome offered for a question, with a flag showing whether it is chosen.
 */
namespace GradeManagerWpf.Models;

public class QuestionCloItem
{
    public long Id { get; set; }

    public int CloNumber { get; set; }

    public string OutcomeText { get; set; } = "";

    public bool IsSelected { get; set; }
}
