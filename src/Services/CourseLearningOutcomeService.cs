/*
 * Reads and replaces the numbered learning outcomes of a course offering, and looks up an
 * outcome's row id by its number. Outcomes are identified by offering and outcome number rather
 * than by row id. SyncLearningOutcomes therefore upserts on that pair and then deletes numbers
 * absent from the new list, all in one transaction.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

using GradeManagerWpf.Database;
using GradeManagerWpf.Models;

namespace GradeManagerWpf.Services;

public class CourseLearningOutcomeService
{
    /// <summary>
    /// Returns the offering's outcomes ordered by number. The row id is not loaded here; GetCloId
    /// supplies it when needed.
    /// </summary>
    public List<LearningOutcomeItem> GetLearningOutcomes(long offeringId)
    {
        using SqliteConnection connection = DatabaseManager.GetConnection();
        using SqliteCommand command = connection.CreateCommand();

        command.CommandText =
@"SELECT clo_number, outcome_text
FROM course_learning_outcomes
WHERE offering_id = $offeringId
ORDER BY clo_number;";

        command.Parameters.AddWithValue("$offeringId", offeringId);

        using SqliteDataReader reader = command.ExecuteReader();

        List<LearningOutcomeItem> outcomes = new List<LearningOutcomeItem>();

        while (reader.Read())
        {
            outcomes.Add(
                new LearningOutcomeItem
                {
                    CloNumber = reader.GetInt32(0),
                    OutcomeText = reader.GetString(1)
                });
        }

        return outcomes;
    }

    /// <summary>
    /// Makes the stored outcomes match the given list. Example: stored numbers 1, 2 and 3, and a
    /// list with 1, 3 and 4. The texts of 1 and 3 are updated, 4 is inserted and then 2 is deleted.
    /// An empty list deletes all of the offering's outcomes. If a number appears twice in the list,
    /// the later text is the one kept.
    /// </summary>
    public void SyncLearningOutcomes(
        long offeringId,
        List<LearningOutcomeItem> latestOutcomes)
    {
        using SqliteConnection connection = DatabaseManager.GetConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();

        try
        {
            foreach (LearningOutcomeItem outcome in latestOutcomes)
            {
                using SqliteCommand saveCommand = connection.CreateCommand();

                saveCommand.Transaction = transaction;

                // Upserting on offering and number keeps the existing row, and so its id, when a
                // number is reused; only its text changes.
                saveCommand.CommandText =
@"INSERT INTO course_learning_outcomes
    (offering_id, clo_number, outcome_text)
VALUES
    ($offeringId, $cloNumber, $outcomeText)
ON CONFLICT(offering_id, clo_number)
DO UPDATE SET
    outcome_text = excluded.outcome_text;";

                saveCommand.Parameters.AddWithValue(
                    "$offeringId",
                    offeringId);

                saveCommand.Parameters.AddWithValue(
                    "$cloNumber",
                    outcome.CloNumber);

                saveCommand.Parameters.AddWithValue(
                    "$outcomeText",
                    outcome.OutcomeText);

                saveCommand.ExecuteNonQuery();
            }

            HashSet<int> latestCloNumbers
                = latestOutcomes
                    .Select(o => o.CloNumber)
                    .ToHashSet();

            // This read happens after the upserts, so it also returns the rows just inserted.
            // Those numbers are all in latestCloNumbers, so they are never deleted.
            List<LearningOutcomeItem> existingOutcomes
                = GetLearningOutcomesInTransaction(
                    connection,
                    transaction,
                    offeringId);

            foreach (
                LearningOutcomeItem existingOutcome
                in existingOutcomes)
            {
                if (!latestCloNumbers.Contains(
                    existingOutcome.CloNumber))
                {
                    using SqliteCommand deleteCommand
                        = connection.CreateCommand();

                    deleteCommand.Transaction = transaction;

                    deleteCommand.CommandText =
@"DELETE FROM course_learning_outcomes
WHERE offering_id = $offeringId
  AND clo_number = $cloNumber;";

                    deleteCommand.Parameters.AddWithValue(
                        "$offeringId",
                        offeringId);

                    deleteCommand.Parameters.AddWithValue(
                        "$cloNumber",
                        existingOutcome.CloNumber);

                    deleteCommand.ExecuteNonQuery();
                }
            }

            transaction.Commit();
        }
        catch
        {
            // Any failing statement undoes all upserts and deletes of this call before the
            // exception is rethrown.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// The command is bound to the open transaction because Microsoft.Data.Sqlite requires a
    /// command on a connection with a pending transaction to carry that transaction. This also lets
    /// the read see the uncommitted upserts.
    /// </summary>
    private List<LearningOutcomeItem> GetLearningOutcomesInTransaction(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long offeringId)
    {
        using SqliteCommand command = connection.CreateCommand();

        command.Transaction = transaction;

        command.CommandText =
@"SELECT clo_number, outcome_text
FROM course_learning_outcomes
WHERE offering_id = $offeringId;";

        command.Parameters.AddWithValue("$offeringId", offeringId);

        using SqliteDataReader reader = command.ExecuteReader();

        List<LearningOutcomeItem> outcomes = new List<LearningOutcomeItem>();

        while (reader.Read())
        {
            outcomes.Add(
                new LearningOutcomeItem
                {
                    CloNumber = reader.GetInt32(0),
                    OutcomeText = reader.GetString(1)
                });
        }

        return outcomes;
    }

    /// <summary>
    /// Returns the row id for the outcome number in the offering. ExecuteScalar gives null when
    /// there is no such row, which fails the long pattern and raises InvalidOperationException.
    /// </summary>
    public long GetCloId(long offeringId, int cloNumber)
    {
        using SqliteConnection connection = DatabaseManager.GetConnection();
        using SqliteCommand command = connection.CreateCommand();

        command.CommandText =
@"SELECT id
FROM course_learning_outcomes
WHERE offering_id = $offeringId
AND clo_number = $cloNumber;";

        command.Parameters.AddWithValue("$offeringId", offeringId);
        command.Parameters.AddWithValue("$cloNumber", cloNumber);

        object? result = command.ExecuteScalar();

        if (result is long cloId)
        {
            return cloId;
        }

        throw new System.InvalidOperationException(
            $"CLO{cloNumber} was not found.");
    }
}
