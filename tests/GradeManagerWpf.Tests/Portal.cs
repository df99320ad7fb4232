/*
 * Builds courses the way WelnevikBrowserWindow receives them: a message shaped like the one the
 * Get Courses script posts, read into WelnevikCourseItem objects with the window's own reading.
 * Each call hands out fresh course codes and student numbers, so tests never share rows.
 */
using System.Text.Json;
using GradeManagerWpf.Services;

namespace GradeManagerWpf.Tests;

internal static class Portal
{
    private static int _lastStudentNumber = 200000000;
    private static int _lastCourse;

    public static string NewStudentNumber() =>
        Interlocked.Increment(ref _lastStudentNumber).ToString();

    public static string NewCourseCode() =>
        "tst" + Interlocked.Increment(ref _lastCourse);

    /// <summary>
    /// One course with the given roster, as the script posts it, read back the way the window
    /// reads the message's courses.
    /// </summary>
    public static WelnevikCourseItem Course(
        string courseCode,
        string section,
        params (string Number, string Name)[] students)
    {
        string message = JsonSerializer.Serialize(new
        {
            academic_year = "2026-2027",
            semester = "Güz",
            courses = new[]
            {
                new
                {
                    course_code = courseCode,
                    course_name = "Test Course " + courseCode,
                    offering_id = 1,
                    section,
                    lecturer = "Dr. Lecturer",
                    students = students.Select(s => new
                    {
                        student_number = s.Number,
                        student_name = s.Name,
                        department = "Computer Engineering"
                    }),
                    student_count = students.Length,
                    student_error = (string?)null
                }
            }
        });

        using var document = JsonDocument.Parse(message);

        return JsonSerializer.Deserialize<List<WelnevikCourseItem>>(
            document.RootElement.GetProperty("courses").GetRawText())![0];
    }

    /// <summary>
    /// Imports a new course with two students, "Student A" and "Student B", for the owner and
    /// returns the offering id.
    /// </summary>
    public static long ImportNewOffering(long ownerUserId) =>
        WelnevikImporter.ImportOffering(
            Course(NewCourseCode(), "1", (NewStudentNumber(), "Student A"), (NewStudentNumber(), "Student B")),
            "2026-2027",
            "Güz",
            ownerUserId).OfferingId;
}
