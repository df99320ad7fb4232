/*
 * One learning outcome with its number and text, using the same JSON key names as the clos entries
 * of the sync payload.
 */
using System.Text.Json.Serialization;

namespace GradeManagerWpf.Models;

public class LearningOutcomeItem
{
    [JsonPropertyName("clo_number")]
    public int CloNumber { get; set; }

    [JsonPropertyName("outcome_text")]
    public string OutcomeText { get; set; } = "";
}
