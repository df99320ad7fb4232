/*
 * A student record read from JSON; the JsonPropertyName attributes map the snake_case keys onto
 * these properties.
 */
using System.Text.Json.Serialization;

namespace GradeManagerWpf.Models;

public class WelnevikStudentItem
{
    [JsonPropertyName("student_number")]
    public string StudentNumber { get; set; }

    [JsonPropertyName("student_name")]
    public string StudentName { get; set; }

    [JsonPropertyName("department")]
    public string Department { get; set; }
}
