/// <summary>
/// Holds one letter grade, its score band and its coefficient.
/// </summary>
public class LetterGradeItem
{
    public string LetterGrade { get; set; } = "";
    public int MinimumScore { get; set; }
    public int MaximumScore { get; set; }
    public decimal Coefficient { get; set; }
}
