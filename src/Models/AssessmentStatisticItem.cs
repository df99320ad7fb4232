/*
 * Summary figures for one assessment; Average, Highest and Lowest can be null, and Entered is
 * preformatted text.
 */
namespace GradeManagerWpf.Models;

public class AssessmentStatisticItem
{
    public string AssessmentName { get; set; } = "";

    public decimal? Average { get; set; }

    public decimal? Highest { get; set; }

    public decimal? Lowest { get; set; }

    public string Entered { get; set; } = "";
}
