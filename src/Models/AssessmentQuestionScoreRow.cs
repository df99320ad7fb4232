/*
 * Holds one enrolled student's per-question scores, keyed by question id, and a Total that raises
 * a change notification whenever it is set to a new value, so a bound view updates. CalculateTotal
 * computes a value from the scores but does not store it; callers assign the result to Total.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GradeManagerWpf.Models;

public class AssessmentQuestionScoreRow : INotifyPropertyChanged
{
    public long EnrollmentId { get; set; }

    public string StudentNumber { get; set; } = "";

    public string FullName { get; set; } = "";

    public Dictionary<long, decimal?> Scores { get; set; } = new();

    private decimal? _total;

    public decimal? Total
    {
        get => _total;

        set
        {
            // An unchanged value returns early, so setting the same total raises no notification.
            if (_total == value)
            {
                return;
            }

            _total = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Adds score times weight for every non-null score whose question id has a weight, then
    /// divides the sum by 100. For example, 80 on weight 40 and 90 on weight 60 give (3200 + 5400)
    /// / 100 = 86. Returns null when no weighted score contributed, and also when all the matching
    /// weights are zero.
    /// </summary>
    public decimal? CalculateTotal(
        Dictionary<long, decimal> questionWeights)
    {
        decimal weightedScore = 0;
        decimal usedWeight = 0;

        foreach (var score in Scores)
        {
            if (score.Value is null)
                continue;

            if (!questionWeights.TryGetValue(score.Key, out var weight))
                continue;

            weightedScore += score.Value.Value * weight;
            usedWeight += weight;
        }

        if (usedWeight == 0)
            return null;

        return weightedScore / 100;
    }
}
