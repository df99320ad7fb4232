/*
 * Loads and saves one assessment's scores for every student enrolled in the assessment's offering.
 * Reading joins the assessment to its offering's enrollments, so each enrolled student appears
 * even without a score. Saving upserts one row per enrollment in a single transaction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

using GradeManagerWpf.Database;
using GradeManagerWpf.Models;

namespace GradeManagerWpf.Services;

public class AssessmentScoreService
{
    /// <summary>
    /// Rows come sorted by full name. Score is null when no assessment_scores row exists or the
    /// stored score is NULL, and an unknown assessment id gives an empty list.
    /// </summary>
    public List<AssessmentScoreRow>
        GetAssessmentScores(
            long assessmentId)
    {
        List<AssessmentScoreRow> rows
            = new List<AssessmentScoreRow>();

        using SqliteConnection connection
            = DatabaseManager.GetConnection();

        using SqliteCommand command
            = connection.CreateCommand();

        command.CommandText =
@"SELECT
    e.id,
    s.student_number,
    s.full_name,
    ass.score
FROM assessments a
INNER JOIN enrollments e
    ON e.offering_id = a.offering_id
INNER JOIN students s
    ON s.student_number = e.student_number
LEFT JOIN assessment_scores ass
    ON ass.assessment_id = a.id
    AND ass.enrollment_id = e.id
WHERE a.id = $assessmentId
ORDER BY s.full_name;";

        command.Parameters.AddWithValue(
            "$assessmentId",
            assessmentId);

        using SqliteDataReader reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            // The stored score is read as a double and converted to decimal.
            rows.Add(
                new AssessmentScoreRow
                {
                    EnrollmentId =
                        reader.GetInt64(0),

                    StudentNumber =
                        reader.GetString(1),

                    FullName =
                        reader.GetString(2),

                    Score =
                        reader.IsDBNull(3)
                            ? null
                            : (decimal)reader.GetDouble(3)
                });
        }

        return rows;
    }

    /// <summary>
    /// Writes every row, including unchanged ones, as an insert-or-update keyed on assessment and
    /// enrollment. A null Score stores NULL rather than deleting the row, so that student reads
    /// back with no score. An empty list commits an empty transaction.
    /// </summary>
    public void SaveAssessmentScores(
        List<AssessmentScoreRow> rows,
        long assessmentId)
    {
        using SqliteConnection connection =
            DatabaseManager.GetConnection();

        using SqliteTransaction transaction =
            connection.BeginTransaction();

        using SqliteCommand command =
            connection.CreateCommand();

        command.Transaction = transaction;

        command.CommandText =
@"INSERT INTO assessment_scores
    (assessment_id, enrollment_id, score)
VALUES
    ($assessmentId, $enrollmentId, $score)
ON CONFLICT(assessment_id, enrollment_id)
DO UPDATE SET score = excluded.score;";

        // The three parameters are created once and only their values change per row, so one
        // command serves the whole loop.
        SqliteParameter pAssessment =
            command.Parameters.Add(
                "$assessmentId",
                SqliteType.Integer);

        SqliteParameter pEnroll =
            command.Parameters.Add(
                "$enrollmentId",
                SqliteType.Integer);

        SqliteParameter pScore =
            command.Parameters.Add(
                "$score",
                SqliteType.Real);

        foreach (AssessmentScoreRow row in rows)
        {
            pAssessment.Value = assessmentId;
            pEnroll.Value = row.EnrollmentId;

            pScore.Value =
                row.Score.HasValue
                    ? (double)row.Score.Value
                    : DBNull.Value;

            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }
}
