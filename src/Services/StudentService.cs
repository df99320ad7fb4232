/*
 * Loads the students of one course section with their attendance, letter grades and per-assessment
 * scores, and writes or clears a hand-set letter grade on an enrollment row. Every read starts
 * from the enrollments of the given offering id, and each method opens and disposes its own
 * connection. SaveManualGrade sets is_manual_grade to 1, and ResetManualGrade sets it back to 0
 * with a NULL grade. GetStudents reports that flag as IsManualGrade, which lets a caller tell
 * hand-set grades from the others.
 */
using Microsoft.Data.Sqlite;
using GradeManagerWpf.Database;
using GradeManagerWpf.Models;

namespace GradeManagerWpf.Services;

public class StudentService
{
    public List<StudentItem> GetStudents(long offeringId)
    {
        var students = new List<StudentItem>();

        using var conn = DatabaseManager.GetConnection();
        using var cmd = conn.CreateCommand();

        // The LEFT JOIN keeps enrolled students who have no attendance row. For them the
        // attended_classes column comes back NULL.
        cmd.CommandText = @"
SELECT
    s.student_number,
    s.full_name,
    s.department,
    a.attended_classes,
    co.total_classes,
    e.letter_grade,
    e.is_manual_grade
FROM enrollments e
INNER JOIN students s
    ON s.student_number = e.student_number
INNER JOIN course_offerings co
    ON co.id = e.offering_id
LEFT JOIN attendance a
    ON a.offering_id = e.offering_id
    AND a.enrollment_id = e.id
WHERE e.offering_id = $offeringId
ORDER BY s.full_name;
";

        cmd.Parameters.AddWithValue(
            "$offeringId",
            offeringId
        );

        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            int? attended =
                reader.IsDBNull(3)
                    ? null
                    : reader.GetInt32(3);

            int totalClasses =
                reader.GetInt32(4);

            // The percentage is attended times 100 divided by total_classes, rounded to two
            // places: 17 of 30 gives 56.666…, which becomes 56.67. total_classes must be nonzero
            // whenever an attendance row exists, because decimal division by zero throws.
            decimal? percentage =
                attended == null
                    ? null
                    : Math.Round(
                        ((decimal)attended.Value * 100m)
                        / totalClasses,
                        2
                      );

            // AttendanceDisplay uses the 0.# format, so 17 of 30 shows as "17/30 (56.7%)" while
            // Attendance keeps 56.67. With no attendance row, Attendance is null and the display
            // is empty. A NULL letter grade becomes an empty string. is_manual_grade must be
            // non-null, and only the value 1 counts as manual.
            students.Add(new StudentItem
            {
                StudentNumber = reader.GetString(0),
                FullName = reader.GetString(1),

                Department =
                    reader.IsDBNull(2)
                        ? null
                        : reader.GetString(2),

                Attendance = percentage,

                AttendanceDisplay =
                    attended == null
                        ? ""
                        : $"{attended}/{totalClasses} ({percentage:0.#}%)",

                LetterGrade =
                    reader.IsDBNull(5)
                        ? ""
                        : reader.GetString(5),

                IsManualGrade =
                    reader.GetInt32(6) == 1
            });
        }

        return students;
    }

    /// <summary>
    /// Maps each enrolled student's number to a score string, or to null when the student has no
    /// score. A scoringType of "question" sums weighted per-question scores. Any other value reads
    /// one score per enrollment from assessment_scores.
    /// </summary>
    public Dictionary<string, string?> GetAssessmentScores(
        long offeringId,
        long assessmentId,
        string scoringType)
    {
        var scores = new Dictionary<string, string?>();

        using var conn = DatabaseManager.GetConnection();
        using var cmd = conn.CreateCommand();

        if (scoringType == "question")
        {
            // Every enrollment is joined to all questions of the assessment, and each score is
            // scaled by its question_weight over 100. For example, scores 80 and 90 with weights
            // 60 and 40 give (4800 + 3600) / 100 = 84. Unscored questions add nothing to SUM, and
            // a student with no scores at all gets NULL instead of 0.
            cmd.CommandText = @"
        SELECT
            s.student_number,

            CASE
                WHEN COUNT(aqs.score) = 0 THEN NULL
                ELSE SUM(aqs.score * aq.question_weight) / 100.0
            END AS total

        FROM enrollments e

        INNER JOIN students s
            ON s.student_number = e.student_number

        LEFT JOIN assessment_questions aq
            ON aq.assessment_id = $assessmentId

        LEFT JOIN assessment_question_scores aqs
            ON aqs.assessment_question_id = aq.id
            AND aqs.enrollment_id = e.id

        WHERE e.offering_id = $offeringId

        GROUP BY
            e.id,
            s.student_number;
        ";
        }
        else
        {
            cmd.CommandText = @"
        SELECT
            s.student_number,
            aqs.score

        FROM enrollments e

        INNER JOIN students s
            ON s.student_number = e.student_number

        LEFT JOIN assessment_scores aqs
            ON aqs.assessment_id = $assessmentId
            AND aqs.enrollment_id = e.id

        WHERE e.offering_id = $offeringId;
        ";
        }

        cmd.Parameters.AddWithValue(
            "$offeringId",
            offeringId
        );

        cmd.Parameters.AddWithValue(
            "$assessmentId",
            assessmentId
        );

        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            string studentNumber =
                reader.GetString(0);

            // The value is read as a double and printed with at most two decimals and no trailing
            // zeros, so 84.0 becomes "84" and 83.456 becomes "83.46".
            string? score =
                reader.IsDBNull(1)
                    ? null
                    : Convert.ToDecimal(
                          reader.GetDouble(1)
                      ).ToString("0.##");

            // The indexer overwrites instead of throwing, so when a student number comes back more
            // than once, the last row wins.
            scores[studentNumber] = score;
        }

        return scores;
    }

    /// <summary>
    /// Returns the section's attendance_weight, or 0 when no offering has this id or the column is
    /// NULL.
    /// </summary>
    public decimal GetAttendanceWeight(
        long offeringId)
    {
        using var conn =
            DatabaseManager.GetConnection();

        using var cmd =
            conn.CreateCommand();

        cmd.CommandText =
            @"
        SELECT attendance_weight
        FROM course_offerings
        WHERE id = $offeringId;
        ";

        cmd.Parameters.AddWithValue(
            "$offeringId",
            offeringId
        );

        object? result =
            cmd.ExecuteScalar();

        return result == null ||
               result == DBNull.Value
                   ? 0
                   : Convert.ToDecimal(result);
    }

    /// <summary>
    /// Matches the enrollment by offering and student number and marks its grade as hand-set. When
    /// nothing matches, no row changes and no error is raised.
    /// </summary>
    public void SaveManualGrade(
        long offeringId,
        string studentNumber,
        string grade)
    {
        using var conn =
            DatabaseManager.GetConnection();

        using var cmd =
            conn.CreateCommand();

        cmd.CommandText =
            @"
        UPDATE enrollments
        SET
            letter_grade = $grade,
            is_manual_grade = 1
        WHERE offering_id = $offeringId
        AND student_number = $studentNumber;
        ";

        cmd.Parameters.AddWithValue(
            "$grade",
            grade
        );

        cmd.Parameters.AddWithValue(
            "$offeringId",
            offeringId
        );

        cmd.Parameters.AddWithValue(
            "$studentNumber",
            studentNumber
        );

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Clears the grade and the manual flag together, so GetStudents then shows an empty grade with
    /// IsManualGrade false.
    /// </summary>
    public void ResetManualGrade(
        long offeringId,
        string studentNumber)
    {
        using var conn =
            DatabaseManager.GetConnection();

        using var cmd =
            conn.CreateCommand();

        cmd.CommandText =
            @"
        UPDATE enrollments
        SET
            letter_grade = NULL,
            is_manual_grade = 0
        WHERE offering_id = $offeringId
        AND student_number = $studentNumber;
        ";

        cmd.Parameters.AddWithValue(
            "$offeringId",
            offeringId
        );

        cmd.Parameters.AddWithValue(
            "$studentNumber",
            studentNumber
        );

        cmd.ExecuteNonQuery();
    }
}
