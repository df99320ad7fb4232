/*
 * Keeps the assessments of a course offering, each with a name, weight, scoring type and sort
 * order. New assessments go to the end of the offering's order. Edits change the name, weight and
 * scoring type but never the order, and reads return the offering's assessments in that order.
 */
using System.Collections.Generic;

using Microsoft.Data.Sqlite;

using GradeManagerWpf.Database;
using GradeManagerWpf.Models;

namespace GradeManagerWpf.Services;

public class AssessmentService
{
    /// <summary>
    /// Sorting by sort_order and then by id gives assessments with equal sort order a fixed order,
    /// lower id first.
    /// </summary>
    public List<AssessmentItem>
        GetAssessments(
            long offeringId)
    {
        List<AssessmentItem> assessments
            = new List<AssessmentItem>();

        using SqliteConnection connection
            = DatabaseManager.GetConnection();

        using SqliteCommand command
            = connection.CreateCommand();

        command.CommandText =
@"SELECT
    id,
    assessment_name,
    assessment_weight,
    scoring_type,
    sort_order
FROM assessments
WHERE offering_id = $offeringId
ORDER BY sort_order, id;";

        command.Parameters.AddWithValue(
            "$offeringId",
            offeringId);

        using SqliteDataReader reader
            = command.ExecuteReader();

        while (reader.Read())
        {
            assessments.Add(
                new AssessmentItem
                {
                    Id =
                        reader.GetInt64(0),

                    AssessmentName =
                        reader.GetString(1),

                    AssessmentWeight =
                        reader.GetDecimal(2),

                    ScoringType =
                        reader.GetString(3),

                    SortOrder =
                        reader.GetInt32(4)
                });
        }

        return assessments;
    }

    /// <summary>
    /// The sort order is computed inside the INSERT as one past the offering's current highest, or
    /// 0 for its first assessment; existing orders 0, 1 and 3 give the new one 4. Unlike
    /// AddQuestion, the new id is not returned.
    /// </summary>
    public void AddAssessment(
        long offeringId,
        string name,
        decimal weight,
        string scoringType)
    {
        using SqliteConnection connection
            = DatabaseManager.GetConnection();

        using SqliteCommand command
            = connection.CreateCommand();

        command.CommandText =
@"INSERT INTO assessments (
    offering_id,
    assessment_name,
    assessment_weight,
    scoring_type,
    sort_order
)
VALUES (
    $offeringId,
    $name,
    $weight,
    $scoringType,
    COALESCE(
        (SELECT MAX(sort_order) + 1
         FROM assessments
         WHERE offering_id = $offeringId),
        0
    )
);";

        command.Parameters.AddWithValue(
            "$offeringId",
            offeringId);

        command.Parameters.AddWithValue(
            "$name",
            name);

        // The decimal weight is passed as a double; reads convert it back with GetDecimal.
        command.Parameters.AddWithValue(
            "$weight",
            (double)weight);

        command.Parameters.AddWithValue(
            "$scoringType",
            scoringType);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when no assessment has this id; otherwise it returns the same fields that
    /// GetAssessments loads.
    /// </summary>
    public AssessmentItem? GetAssessment(
        long assessmentId)
    {
        using SqliteConnection connection
            = DatabaseManager.GetConnection();

        using SqliteCommand command
            = connection.CreateCommand();

        command.CommandText =
@"SELECT
    id,
    assessment_name,
    assessment_weight,
    scoring_type,
    sort_order
FROM assessments
WHERE id = $assessmentId;";

        command.Parameters.AddWithValue(
            "$assessmentId",
            assessmentId);

        using SqliteDataReader reader
            = command.ExecuteReader();

        if (!reader.Read())
            return null;

        return new AssessmentItem
        {
            Id =
                reader.GetInt64(0),

            AssessmentName =
                reader.GetString(1),

            AssessmentWeight =
                reader.GetDecimal(2),

            ScoringType =
                reader.GetString(3),

            SortOrder =
                reader.GetInt32(4)
        };
    }

    /// <summary>
    /// Deletes the assessment row by id. The remaining assessments keep their sort orders, so a gap
    /// may appear, and an unknown id deletes nothing without error.
    /// </summary>
    public void DeleteAssessment(
        long assessmentId)
    {
        using SqliteConnection connection
            = DatabaseManager.GetConnection();

        using SqliteCommand command
            = connection.CreateCommand();

        command.CommandText =
@"DELETE FROM assessments
WHERE id = $assessmentId;";

        command.Parameters.AddWithValue(
            "$assessmentId",
            assessmentId);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Leaves sort_order untouched; an unknown id updates nothing and does not raise an error.
    /// </summary>
    public void UpdateAssessment(
        long assessmentId,
        string name,
        decimal weight,
        string scoringType)
    {
        using SqliteConnection connection
            = DatabaseManager.GetConnection();

        using SqliteCommand command
            = connection.CreateCommand();

        command.CommandText =
@"UPDATE assessments
SET
    assessment_name = $name,
    assessment_weight = $weight,
    scoring_type = $scoringType
WHERE id = $assessmentId;";

        command.Parameters.AddWithValue(
            "$assessmentId",
            assessmentId);

        command.Parameters.AddWithValue(
            "$name",
            name);

        command.Parameters.AddWithValue(
            "$weight",
            (double)weight);

        command.Parameters.AddWithValue(
            "$scoringType",
            scoringType);

        command.ExecuteNonQuery();
    }
}
