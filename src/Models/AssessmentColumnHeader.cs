/*
 * A column header for one assessment, pairing its id with display text that ToString returns.
 */
namespace GradeManagerWpf.Models;

public class AssessmentColumnHeader
{
    public long AssessmentId { get; set; }

    public string Text { get; set; } = "";

    public override string ToString()
    {
        return Text;
    }
}
