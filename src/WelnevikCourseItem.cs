/*
 * One course offering as the Get Courses script of WelnevikBrowserWindow posts it, read by
 * WelnevikImporter. It holds no WebView2 code, so the non-UI code compiles without WPF.
 */
#nullable disable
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

        [System.Text.Json.Serialization.JsonPropertyName(
            "course_code"
        )]
        public string CourseCode { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName(
            "course_name"
        )]
        public string CourseName { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName(
            "section"
        )]
        public string Section { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName(
            "lecturer"
        )]
        public string Lecturer { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName(
            "student_count"
        )]
        public int StudentCount { get; set; }

        /// <summary>
        /// Null when the student request succeeded; otherwise the script's error text, which shows
        /// in the grid's Error column and blocks import of the course.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName(
            "student_error"
        )]
        public string StudentError { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName(
            "students"
        )]
        public System.Collections.Generic.List<
            GradeManagerWpf.Models.WelnevikStudentItem
        > Students { get; set; } = new();

        /// <summary>
        /// The portal record's Id, the same value the script sent as OgretimYiliDersId when it
        /// fetched the students.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName(
            "offering_id"
        )]
        public int OfferingId { get; set; }
    }
}
