/*
 * One course offering as the Get Courses script of WelnevikBrowserWindow posts it, read by
 * WelnevikImporter. It holds no WebView2 code, so the non-UI code compiles without WPF.
 */
#nullable disable
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GradeManagerWpf.Models;

namespace GradeManagerWpf
{
    /// <summary>
    /// One course offering as posted by the script, with properties mapped to its snake_case keys.
    /// IsSelected has no JSON name and is used only by the selection grid.
    /// </summary>
    public class WelnevikCourseItem
    {
        /// <summary>
        /// Starts true, so every retrieved course is ticked when the selection grid opens.
        /// </summary>
        public bool IsSelected { get; set; } = true;

        [JsonPropertyName("course_code")]
        public string CourseCode { get; set; } = "";

        [JsonPropertyName("course_name")]
        public string CourseName { get; set; } = "";

        [JsonPropertyName("section")]
        public string Section { get; set; } = "";

        [JsonPropertyName("lecturer")]
        public string Lecturer { get; set; } = "";

        [JsonPropertyName("student_count")]
        public int StudentCount { get; set; }

        /// <summary>
        /// Null when the student request succeeded; otherwise the script's error text, which shows
        /// in the grid's Error column and blocks import of the course.
        /// </summary>
        [JsonPropertyName("student_error")]
        public string StudentError { get; set; }

        [JsonPropertyName("students")]
        public List<WelnevikStudentItem> Students { get; set; } = new();

        /// <summary>
        /// The portal record's Id, the same value the script sent as OgretimYiliDersId when it
        /// fetched the students.
        /// </summary>
        [JsonPropertyName("offering_id")]
        public int OfferingId { get; set; }
    }
}
