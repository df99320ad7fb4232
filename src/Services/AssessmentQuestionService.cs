/*
 * Reads and edits the weighted questions of one assessment in the assessment_questions table. The
 * single-row methods each get their own connection and run one statement. SaveQuestions instead
 * makes the stored set match an edited list in one transaction: it deletes rows missing from the
 * list, updates rows that carry an id, inserts the rest and writes the new row ids back onto the
 * list items. Question numbers are stored as the caller gives them, except in AddQuestion, which
 * picks the next number itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Data.Sqlite;

using GradeManagerWpf.Database;
using GradeManagerWpf.Models;

namespace GradeManagerWpf.Services;

public class AssessmentQuestionService
{
    /// <summary>
    /// Returns the assessment's questions ordered by question number; an assessment with no
    /// questions, or an unknown id, gives an empty list.
    /// </summary>
    public List<AssessmentQuestionItem> GetQuestions(long assessmentId)
    {
        List<AssessmentQuestionItem> questions
            = new List<AssessmentQuestionItem>();

        using SqliteConnection connection
            = DatabaseManager.GetConnection();

        using SqliteCommand command
            = connection.CreateCommand();

        command.CommandText =
@"SELECT
    id,
    question_number,
    question_weight
FROM assessment_questions
WHERE assessment_id = $assessmentId
ORDER BY question_number;";

        command.Parameters.AddWithValue(
            "$assessmentId",
            assessmentId);

        using SqliteDataReader reader
            = command.ExecuteReader();

        while (reader.Read())
        {
            questions.Add(
                new AssessmentQuestionItem
                {
                    Id = reader.GetInt64(0),

                    QuestionNumber
                        = reader.GetInt32(1),

                    QuestionWeight
                        = reader.GetDecimal(2)
                });
        }

        return questions;
    }

    /// <summary>
    /// Inserts one question and returns its new row id. The number is computed inside the INSERT as
    /// one more than the assessment's highest number, or 1 when it has none, so existing numbers 1,
    /// 2 and 5 give 6 rather than filling the gap.
    /// </summary>
    public long AddQuestion(
        long assessmentId,
        decimal weight)
    {
        using SqliteConnection connection
            = DatabaseManager.GetConnection();

        using (
            SqliteCommand insertCommand
            = connection.CreateCommand())
        {
            insertCommand.CommandText =
@"INSERT INTO assessment_questions (
    assessment_id,
    question_number,
    question_weight
)
VALUES (
    $assessmentId,
    COALESCE(
        (SELECT MAX(question_number) + 1
        FROM assessment_questions
        WHERE assessment_id = $assessmentId),
        1
    ),
    $weight
);";

            insertCommand.Parameters.AddWithValue(
                "$assessmentId",
                assessmentId);

            // The decimal weight is passed as a double, and GetQuestions reads it back with
            // GetDecimal.
            insertCommand.Parameters.AddWithValue(
                "$weight",
                (double)weight);

            insertCommand.ExecuteNonQuery();
        }

        using (
            SqliteCommand getIdCommand
            = connection.CreateCommand())
        {
            // last_insert_rowid is tracked per connection, so this must run on the same connection
            // as the insert above to return that row's id.
            getIdCommand.CommandText =
@"SELECT last_insert_rowid();";

            return Convert.ToInt64(
                getIdCommand.ExecuteScalar());
        }
    }

    /// <summary>
    /// Changes only the weight and leaves the question number as it is; an unknown id updates
    /// nothing and raises no error.
    /// </summary>
    public void UpdateQuestion(
        long questionId,
        decimal weight)
    {
        using SqliteConnection connection
            = DatabaseManager.GetConnection();

        using SqliteCommand command
            = connection.CreateCommand();

        command.CommandText =
@"UPDATE assessment_questions
SET question_weight = $weight
WHERE id = $questionId;";

        command.Parameters.AddWithValue(
            "$questionId",
            questionId);

        command.Parameters.AddWithValue(
            "$weight",
            (double)weight);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes by row id alone; the remaining questions keep their numbers, so a gap can appear.
    /// </summary>
    public void DeleteQuestion(long questionId)
    {
        using SqliteConnection connection
            = DatabaseManager.GetConnection();

        using SqliteCommand command
            = connection.CreateCommand();

        command.CommandText =
@"DELETE FROM assessment_questions
WHERE id = $questionId;";

        command.Parameters.AddWithValue(
            "$questionId",
            questionId);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Replaces the stored questions of one assessment with the given list. Example: stored ids 10,
    /// 11 and 12, and a list holding ids 10 and 12 plus a new item with id 0. This deletes 11,
    /// updates 10 and 12, inserts the new item and sets its Id to the new rowid. An empty list
    /// deletes every question of the assessment.
    /// </summary>
    public void SaveQuestions(
        long assessmentId,
        List<AssessmentQuestionItem> questions)
    {
        using SqliteConnection connection
            = DatabaseManager.GetConnection();

        using SqliteTransaction transaction
            = connection.BeginTransaction();

        try
        {
            // These ids are read inside the transaction. They are used both to find rows to delete
            // and to check that every positive id in the list belongs to this assessment.
            HashSet<long> existingQuestionIds
                = new HashSet<long>();

            using (
                SqliteCommand selectCommand
                = connection.CreateCommand())
            {
                selectCommand.Transaction
                    = transaction;

                selectCommand.CommandText =
@"SELECT id
FROM assessment_questions
WHERE assessment_id = $assessmentId;";

                selectCommand.Parameters.AddWithValue(
                    "$assessmentId",
                    assessmentId);

                using SqliteDataReader reader
                    = selectCommand.ExecuteReader();

                while (reader.Read())
                {
                    existingQuestionIds.Add(
                        reader.GetInt64(0));
                }
            }

            // Items with an id of zero or less count as new, so they never protect a stored row
            // from deletion.
            HashSet<long> keepQuestionIds
                = questions
                    .Where(q => q.Id > 0)
                    .Select(q => q.Id)
                    .ToHashSet();

            foreach (long questionId
                in existingQuestionIds.Except(
                    keepQuestionIds))
            {
                using (
                    SqliteCommand deleteCommand
                    = connection.CreateCommand())
                {
                    deleteCommand.Transaction
                        = transaction;

                    deleteCommand.CommandText =
@"DELETE FROM assessment_questions
WHERE id = $id
AND assessment_id = $assessmentId;";

                    deleteCommand.Parameters.AddWithValue(
                        "$id",
                        questionId);

                    deleteCommand.Parameters.AddWithValue(
                        "$assessmentId",
                        assessmentId);

                    deleteCommand.ExecuteNonQuery();
                }
            }

            foreach (
                AssessmentQuestionItem question
                in questions)
            {
                using (
                    SqliteCommand saveCommand
                    = connection.CreateCommand())
                {
                    saveCommand.Transaction
                        = transaction;

                    if (question.Id > 0)
                    {
                        // An id that is not among this assessment's rows, such as one from another
                        // assessment, aborts the whole save; the catch below rolls back the
                        // deletes already made.
                        if (!existingQuestionIds.Contains(
                            question.Id))
                        {
                            throw new InvalidOperationException(
                                "An existing question could not be found.");
                        }

                        saveCommand.CommandText =
@"UPDATE assessment_questions
SET question_number = $number,
    question_weight = $weight
WHERE id = $id
AND assessment_id = $assessmentId;";

                        saveCommand.Parameters.AddWithValue(
                            "$id",
                            question.Id);
                    }
                    else
                    {
                        saveCommand.CommandText =
@"INSERT INTO assessment_questions (
    assessment_id,
    question_number,
    question_weight
)
VALUES (
    $assessmentId,
    $number,
    $weight
);";
                    }

                    // $number, $assessmentId and $weight are used by both the UPDATE and the
                    // INSERT, so they are added after the branch.
                    saveCommand.Parameters.AddWithValue(
                        "$number",
                        question.QuestionNumber);

                    saveCommand.Parameters.AddWithValue(
                        "$assessmentId",
                        assessmentId);

                    saveCommand.Parameters.AddWithValue(
                        "$weight",
                        (double)question.QuestionWeight);

                    saveCommand.ExecuteNonQuery();

                    // Only an id of exactly zero is replaced, so the caller's list ends up holding
                    // the new rowids; an item with a negative id is inserted but keeps its id.
                    if (question.Id == 0)
                    {
                        using SqliteCommand getIdCommand
                            = connection.CreateCommand();

                        getIdCommand.Transaction
                            = transaction;

                        getIdCommand.CommandText =
@"SELECT last_insert_rowid();";

                        question.Id =
                            Convert.ToInt64(
                                getIdCommand.ExecuteScalar());
                    }
                }
            }

            transaction.Commit();
        }
        catch
        {
            // Any failure undoes every delete, update and insert of this call before the exception
            // is rethrown. Ids already written onto earlier new items stay on those objects.
            transaction.Rollback();
            throw;
        }
    }
}
