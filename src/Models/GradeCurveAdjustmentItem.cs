/*
 * One letter grade's curve adjustment, together with its original minimum and the resulting
 * adjusted threshold.
 */
namespace GradeManagerWpf.Models;

public class GradeCurveAdjustmentItem
{
    public string LetterGrade { get; set; } = "";

    public int Adjustment { get; set; }

    public int OriginalMinimum { get; set; }

    public decimal AdjustedThreshold { get; set; }
}
