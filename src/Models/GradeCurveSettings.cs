/*
 * Curve parameters for an offering. The defaults are N1 and N2 of 1.0, an offset of zero, end
 * grade D and no per-grade offsets.
 */
namespace GradeManagerWpf.Models;

public class GradeCurveSettings
{
    public decimal N1 { get; set; } = 1.0m;

    public decimal N2 { get; set; } = 1.0m;

    public int Offset { get; set; }

    public string DistributionEndGrade { get; set; } = "D";

    public Dictionary<string, int> GradeOffsets { get; set; } = new();
}
