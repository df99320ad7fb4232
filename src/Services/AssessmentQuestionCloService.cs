/*
 * Reads and replaces the links between one assessment question and course learning outcome ids,
 * stored in the assessment_question_clo table. GetMappedCloIds returns the ids currently linked to
 * a question. SaveMappings overwrites that whole set: in one transaction it deletes every existing
 * link for the question, then inserts the given ids. Each method takes its own connection from
 * DatabaseManager, so the two calls share no state.
 */
using GradeManagerWpf.Database;

namespace GradeManagerWpf.Services;

public class AssessmentQuestionCloService
{
    /// <summary>
    /// Ids come back in the order the reader yields them. A question with no links gives an empty
    /// list.
    /// </summary>
    public List<long> GetMappedCloIds(long questionId)
    {
        using var connection =
            DatabaseManager.GetConnection();

        using var command =
            connection.CreateCommand();

        command.CommandText =
            @"SELECT clo_id
FROM assessment_question_clo
WHERE assessment_question_id = $questionId;";

        command.Parameters.AddWithValue(
            "$questionId",
            questionId);

        using var reader =
            command.ExecuteReader();

        var cloIds =
            new List<long>();

        while (reader.Read())
        {
            cloIds.Add(
                reader.GetInt64(0));
        }

        return cloIds;
    }

    /// <summary>
    /// Replaces the links rather than merging with them, so an empty list removes every link for
    /// the question.
    /// </summary>
    public void SaveMappings(
        long questionId,
        List<long> cloIds)
    {
        using var connection =
            DatabaseManager.GetConnection();

        using var transaction =
            connection.BeginTransaction();

        try
        {
            using (var deleteCommand =
                   connection.CreateCommand())
            {
                deleteCommand.Transaction =
                    transaction;

                deleteCommand.CommandText =
                    @"DELETE FROM assessment_question_clo
WHERE assessment_question_id = $questionId;";

                deleteCommand.Parameters.AddWithValue(
                    "$questionId",
                    questionId);

                deleteCommand.ExecuteNonQuery();
            }

            // Distinct drops repeated ids, so [3, 3, 5] inserts two rows instead of sending the
            // same pair twice.
            foreach (long cloId in cloIds.Distinct())
            {
                using var insertCommand =
                    connection.CreateCommand();

                insertCommand.Transaction =
                    transaction;

                insertCommand.CommandText =
                    @"INSERT INTO assessment_question_clo (
    assessment_question_id,
    clo_id
)
VALUES (
    $questionId,
    $cloId
);";

                insertCommand.Parameters.AddWithValue(
                    "$questionId",
                    questionId);

                insertCommand.Parameters.AddWithValue(
                    "$cloId",
                    cloId);

                insertCommand.ExecuteNonQuery();
            }

            transaction.Commit();
        }
        catch
        {
            // The rollback also undoes the delete, so a failed insert leaves the earlier links in
            // place before the exception is rethrown.
            transaction.Rollback();
            throw;
        }
    }
}
