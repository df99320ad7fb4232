/*
 * Loads and saves per-student question scores for one assessment. Results are pivoted into one
 * AssessmentQuestionScoreRow per enrollment, whose Scores dictionary maps a question id to its
 * score or to null. GetQuestionScores joins the offering's enrollments with every question of the
 * assessment, so each enrolled student appears even when there are no questions or no scores yet.
 * SaveQuestionScores writes every dictionary entry back as an upsert in one transaction. Scores
 * are stored as SQLite REAL and converted between double and decimal at both ends.
 */
using System.Collections.Generic;
using GradeManagerWpf.Database;
using GradeManagerWpf.Models;

namespace GradeManagerWpf.Services;

public class AssessmentQuestionScoreService
{
    /// <summary>
    /// Rows are ordered by full name, then by question number. An unknown assessment id gives an
    /// empty list because assessments is inner-joined.
    /// </summary>
    public List<AssessmentQuestionScoreRow> GetQuestionScores(
        long assessmentId)
    {
        var rows =
            new List<AssessmentQuestionScoreRow>();

        using var connection =
            DatabaseManager.GetConnection();

        using var command =
            connection.CreateCommand();

        command.CommandText =
            @"SELECT
    e.id,
    s.student_number,
    s.full_name,
    aq.id,
    aqs.score
FROM assessments a
INNER JOIN enrollments e
    ON e.offering_id = a.offering_id
INNER JOIN students s
    ON s.student_number = e.student_number
LEFT JOIN assessment_questions aq
    ON aq.assessment_id = a.id
LEFT JOIN assessment_question_scores aqs
    ON aqs.assessment_question_id = aq.id
    AND aqs.enrollment_id = e.id
WHERE a.id = $assessmentId
ORDER BY s.full_name, aq.question_number;";

        command.Parameters.AddWithValue(
            "$assessmentId",
            assessmentId);

        using var reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            long enrollmentId =
                reader.GetInt64(0);

            // Find scans the whole list, so one row per enrollment is kept even when that
            // enrollment's lines are not adjacent, for example when two students share a full
            // name.
            var row =
                rows.Find(
                    r => r.EnrollmentId == enrollmentId);

            if (row == null)
            {
                row = new AssessmentQuestionScoreRow
                {
                    EnrollmentId = enrollmentId,
                    StudentNumber = reader.GetString(1),
                    FullName = reader.GetString(2)
                };

                rows.Add(row);
            }

            // A null question id only comes from the LEFT JOIN when the assessment has no
            // questions. The student is still listed, with an empty Scores dictionary.
            if (!reader.IsDBNull(3))
            {
                long questionId =
                    reader.GetInt64(3);

                // A question with no stored score becomes a null entry. A later save therefore
                // writes a row with a NULL score for it.
                row.Scores[questionId] =
                    reader.IsDBNull(4)
                    ? null
                    : (decimal)reader.GetDouble(4);
            }
        }

        return rows;
    }

    /// <summary>
    /// The upsert is keyed on question and enrollment. A null value overwrites any stored score
    /// with NULL, and pairs missing from a dictionary are left untouched.
    /// </summary>
    public void SaveQuestionScores(
        List<AssessmentQuestionScoreRow> rows)
    {
        using var connection =
            DatabaseManager.GetConnection();

        using var transaction =
            connection.BeginTransaction();

        using var command =
            connection.CreateCommand();

        command.Transaction =
            transaction;

        command.CommandText =
            @"INSERT INTO assessment_question_scores
    (assessment_question_id, enrollment_id, score)
VALUES
    ($questionId, $enrollmentId, $score)
ON CONFLICT(assessment_question_id, enrollment_id)
DO UPDATE SET score = excluded.score;";

        // The three parameters are created once and reused for every entry by changing only their
        // Value.
        var questionIdParameter =
            command.Parameters.Add(
                "$questionId",
                Microsoft.Data.Sqlite.SqliteType.Integer);

        var enrollmentIdParameter =
            command.Parameters.Add(
                "$enrollmentId",
                Microsoft.Data.Sqlite.SqliteType.Integer);

        var scoreParameter =
            command.Parameters.Add(
                "$score",
                Microsoft.Data.Sqlite.SqliteType.Real);

        foreach (var row in rows)
        {
            foreach (var item in row.Scores)
            {
                questionIdParameter.Value =
                    item.Key;

                enrollmentIdParameter.Value =
                    row.EnrollmentId;

                // The decimal is cast to double for the REAL column, so it may not come back with
                // exactly the same digits.
                scoreParameter.Value =
                    item.Value.HasValue
                    ? (double)item.Value.Value
                    : DBNull.Value;

                command.ExecuteNonQuery();
            }
        }

        // If any insert throws, Commit is never reached and the uncommitted transaction is
        // disposed. Microsoft.Data.Sqlite rolls back on disposal, so no part of the batch is kept.
        transaction.Commit();
    }
}
