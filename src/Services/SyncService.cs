/*
 * Uploads one course offering, with its students, outcomes, assessments, scores, attendance and
 * grade curve, as a single JSON document to a remote sync endpoint. SyncOfferingAsync opens a
 * local SQLite connection and passes it to BuildPayload. BuildPayload calls a chain of static
 * readers; each runs one parameterized query and returns rows as string-keyed dictionaries, so the
 * JSON keys are exactly those dictionary keys. The grade curve part goes through GradeCurveService
 * instead of a direct query. The payload is posted with a bearer token, and any non-success status
 * becomes an exception carrying the status code and response body.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using GradeManagerWpf.Database;
using Microsoft.Data.Sqlite;

namespace GradeManagerWpf.Services;

public class SyncService
{
    /// <summary>
    /// One client is shared by every instance and every call, so repeated syncs reuse it instead of
    /// creating a new client per request.
    /// </summary>
    private static readonly HttpClient _httpClient = new();

    private static string SyncUrl =>
        (Environment.GetEnvironmentVariable("GRADE_MANAGER_API_URL")
         ?? "https://grades.example/GradeManagerAPI") + "/sync_offering.php";

    /// <summary>
    /// Supplies the stored curve settings and adjusted thresholds that GetGradeCurve reads, and is
    /// created once per SyncService instance.
    /// </summary>
    private readonly GradeCurveService _gradeCurveService = new();

    /// <summary>
    /// The whole payload is built before any network work, so a missing offering or an unusable
    /// curve endpoint throws before anything is sent. The method returns true only on a success
    /// status; every other status throws, so callers see a failure as an exception and never as
    /// false. The token is sent exactly as given.
    /// </summary>
    public async Task<bool> SyncOfferingAsync(long offeringId, string authToken)
    {
        using var connection = DatabaseManager.GetConnection();

        var payload = BuildPayload(connection, offeringId);
        // Dictionary keys become JSON property names and null values are written as JSON null, so
        // optional fields keep their key in the output.
        var json = JsonSerializer.Serialize(payload);

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            SyncUrl);

        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", authToken);

        request.Content = new StringContent(
            json,
            Encoding.UTF8,
            "application/json");

        // The local connection stays open across this await, because it is disposed only when the
        // method ends.
        using var response = await _httpClient.SendAsync(request);

        // The body is read before the status check so that its text can go into the failure
        // message; on success it is not used.
        var responseText = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Sync failed ({(int)response.StatusCode}): {responseText}");
        }

        return true;
    }

    /// <summary>
    /// Builds the top-level keys of the uploaded JSON. Offering columns are copied from GetOffering
    /// under the same names, except id, which is sent as local_offering_id. The nested lists come
    /// from the readers below, all filtered by the same offering id. grade_curve is null when the
    /// offering has no curve settings row.
    /// </summary>
    private Dictionary<string, object?> BuildPayload(
        SqliteConnection connection,
        long offeringId)
    {
        var offering = GetOffering(connection, offeringId);

        return new Dictionary<string, object?>
        {
            ["local_offering_id"] = offering["id"],
            ["course_code"] = offering["course_code"],
            ["course_name"] = offering["course_name"],
            ["course_group"] = offering["course_group"],
            ["semester"] = offering["semester"],
            ["academic_year"] = offering["academic_year"],
            ["total_classes"] = offering["total_classes"],
            ["attendance_weight"] = offering["attendance_weight"],
            ["is_missed_mode"] = offering["is_missed_mode"],
            ["max_missed"] = offering["max_missed"],
            ["min_attendance"] = offering["min_attendance"],

            ["students"] = GetStudents(connection, offeringId),
            ["clos"] = GetClos(connection, offeringId),
            ["assessments"] = GetAssessments(connection, offeringId),
            ["attendance"] = GetAttendance(connection, offeringId),
            ["grade_curve"] = GetGradeCurve(offeringId)
        };
    }

    /// <summary>
    /// Reads the single offering row joined to its course to get course_name, and uses only the
    /// first row. It throws when no row matches, which also happens when the offering's course_code
    /// has no row in courses, because the join is inner.
    /// </summary>
    private static Dictionary<string, object?> GetOffering(
        SqliteConnection connection,
        long offeringId)
    {
        using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT
                o.id,
                o.course_code,
                c.course_name,
                o.course_group,
                o.semester,
                o.academic_year,
                o.total_classes,
                o.attendance_weight,
                o.is_missed_mode,
                o.max_missed,
                o.min_attendance
            FROM course_offerings o
            INNER JOIN courses c
                ON c.course_code = o.course_code
            WHERE o.id = $offeringId;
            """;

        command.Parameters.AddWithValue("$offeringId", offeringId);

        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            throw new InvalidOperationException(
                "The selected course offering was not found.");
        }

        // is_missed_mode is sent as the stored integer and is not converted to a boolean.
        return new Dictionary<string, object?>
        {
            ["id"] = reader.GetInt64(0),
            ["course_code"] = reader.GetString(1),
            ["course_name"] = reader.GetString(2),
            ["course_group"] = reader.GetInt32(3),
            ["semester"] = reader.GetString(4),
            ["academic_year"] = reader.GetString(5),
            ["total_classes"] = reader.GetInt32(6),
            ["attendance_weight"] = reader.GetDouble(7),
            ["is_missed_mode"] = reader.GetInt32(8),
            ["max_missed"] = reader.GetInt32(9),
            ["min_attendance"] = reader.GetDouble(10)
        };
    }

    /// <summary>
    /// Returns one entry per enrollment in the offering, ordered by student number; students with
    /// no enrollment in this offering are left out. department and letter_grade may be null, and
    /// is_manual_grade stays an integer.
    /// </summary>
    private static List<Dictionary<string, object?>> GetStudents(
        SqliteConnection connection,
        long offeringId)
    {
        var students = new List<Dictionary<string, object?>>();

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT
                s.student_number,
                s.full_name,
                s.department,
                e.letter_grade,
                e.is_manual_grade
            FROM enrollments e
            INNER JOIN students s
                ON s.student_number = e.student_number
            WHERE e.offering_id = $offeringId
            ORDER BY s.student_number;
            """;

        command.Parameters.AddWithValue("$offeringId", offeringId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            students.Add(new Dictionary<string, object?>
            {
                ["student_number"] = reader.GetString(0),
                ["full_name"] = reader.GetString(1),
                ["department"] = reader.IsDBNull(2)
                    ? null
                    : reader.GetString(2),
                ["letter_grade"] = reader.IsDBNull(3)
                    ? null
                    : reader.GetString(3),
                ["is_manual_grade"] = reader.GetInt32(4)
            });
        }

        return students;
    }

    /// <summary>
    /// Lists the offering's learning outcomes in clo_number order. The assessment mappings refer to
    /// outcomes by clo_number instead of by local id, so this list is what gives those numbers
    /// their text.
    /// </summary>
    private static List<Dictionary<string, object?>> GetClos(
        SqliteConnection connection,
        long offeringId)
    {
        var clos = new List<Dictionary<string, object?>>();

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT clo_number, outcome_text
            FROM course_learning_outcomes
            WHERE offering_id = $offeringId
            ORDER BY clo_number;
            """;

        command.Parameters.AddWithValue("$offeringId", offeringId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            clos.Add(new Dictionary<string, object?>
            {
                ["clo_number"] = reader.GetInt32(0),
                ["outcome_text"] = reader.GetString(1)
            });
        }

        return clos;
    }

    /// <summary>
    /// Reads every assessment row into a list and closes the reader, then runs up to three further
    /// queries per assessment on the same connection. This order means no reader from this query is
    /// still open while the nested queries run.
    /// </summary>
    private static List<Dictionary<string, object?>> GetAssessments(
        SqliteConnection connection,
        long offeringId)
    {
        var assessments = new List<Dictionary<string, object?>>();

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT
                id,
                assessment_name,
                assessment_weight,
                scoring_type,
                sort_order
            FROM assessments
            WHERE offering_id = $offeringId
            ORDER BY sort_order, id;
            """;

        command.Parameters.AddWithValue("$offeringId", offeringId);

        using var reader = command.ExecuteReader();

        var rows = new List<(
            long Id,
            string Name,
            double Weight,
            string Type,
            int SortOrder)>();

        while (reader.Read())
        {
            rows.Add((
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetDouble(2),
                reader.GetString(3),
                reader.GetInt32(4)));
        }

        // Ends the assessment query before the per-assessment queries below start.
        reader.Close();

        foreach (var row in rows)
        {
            // Only the exact value "question" selects per-question data; every other scoring type,
            // including a different letter case, is treated as a whole-assessment score. Each
            // entry always carries all five lists, with the branch not taken left empty, so the
            // receiver sees the same shape for both kinds. For example, "question" fills
            // questions, question_scores and question_clos, and leaves assessment_scores and
            // assessment_clos empty.
            var isQuestion = row.Type == "question";

            assessments.Add(new Dictionary<string, object?>
            {
                ["local_assessment_id"] = row.Id,
                ["assessment_name"] = row.Name,
                ["assessment_weight"] = row.Weight,
                ["scoring_type"] = row.Type,
                ["sort_order"] = row.SortOrder,

                ["questions"] = isQuestion
                    ? GetQuestions(connection, row.Id)
                    : new List<Dictionary<string, object?>>(),

                ["question_scores"] = isQuestion
                    ? GetQuestionScores(connection, row.Id)
                    : new List<Dictionary<string, object?>>(),

                ["assessment_scores"] = isQuestion
                    ? new List<Dictionary<string, object?>>()
                    : GetAssessmentScores(connection, row.Id),

                ["question_clos"] = isQuestion
                    ? GetQuestionClos(connection, row.Id)
                    : new List<Dictionary<string, object?>>(),

                ["assessment_clos"] = isQuestion
                    ? new List<Dictionary<string, object?>>()
                    : GetAssessmentClos(connection, row.Id)
            });
        }

        return assessments;
    }

    /// <summary>
    /// Returns the assessment's questions in question_number order, with the local question id that
    /// question_scores and question_clos use to refer back to them.
    /// </summary>
    private static List<Dictionary<string, object?>> GetQuestions(
        SqliteConnection connection,
        long assessmentId)
    {
        var questions = new List<Dictionary<string, object?>>();

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT id, question_number, question_weight
            FROM assessment_questions
            WHERE assessment_id = $assessmentId
            ORDER BY question_number;
            """;

        command.Parameters.AddWithValue("$assessmentId", assessmentId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            questions.Add(new Dictionary<string, object?>
            {
                ["local_question_id"] = reader.GetInt64(0),
                ["question_number"] = reader.GetInt32(1),
                ["question_weight"] = reader.GetDouble(2)
            });
        }

        return questions;
    }

    /// <summary>
    /// Returns one entry per stored question score in the assessment, keyed by student number and
    /// local question id, in no set order. A stored null score is sent as null; a student with no
    /// row for a question simply has no entry.
    /// </summary>
    private static List<Dictionary<string, object?>> GetQuestionScores(
        SqliteConnection connection,
        long assessmentId)
    {
        var scores = new List<Dictionary<string, object?>>();

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT
                s.student_number,
                q.id,
                qs.score
            FROM assessment_question_scores qs
            INNER JOIN assessment_questions q
                ON q.id = qs.assessment_question_id
            INNER JOIN enrollments e
                ON e.id = qs.enrollment_id
            INNER JOIN students s
                ON s.student_number = e.student_number
            WHERE q.assessment_id = $assessmentId;
            """;

        command.Parameters.AddWithValue("$assessmentId", assessmentId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            scores.Add(new Dictionary<string, object?>
            {
                ["student_number"] = reader.GetString(0),
                ["local_question_id"] = reader.GetInt64(1),
                ["score"] = reader.IsDBNull(2)
                    ? null
                    : reader.GetDouble(2)
            });
        }

        return scores;
    }

    /// <summary>
    /// Returns one entry per stored whole-assessment score, keyed by student number; a stored null
    /// score is sent as null, and students without a row are left out.
    /// </summary>
    private static List<Dictionary<string, object?>> GetAssessmentScores(
        SqliteConnection connection,
        long assessmentId)
    {
        var scores = new List<Dictionary<string, object?>>();

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT
                s.student_number,
                a.score
            FROM assessment_scores a
            INNER JOIN enrollments e
                ON e.id = a.enrollment_id
            INNER JOIN students s
                ON s.student_number = e.student_number
            WHERE a.assessment_id = $assessmentId;
            """;

        command.Parameters.AddWithValue("$assessmentId", assessmentId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            scores.Add(new Dictionary<string, object?>
            {
                ["student_number"] = reader.GetString(0),
                ["score"] = reader.IsDBNull(1)
                    ? null
                    : reader.GetDouble(1)
            });
        }

        return scores;
    }

    /// <summary>
    /// Pairs each question of the assessment with the clo_number of every outcome mapped to it. A
    /// question with several outcomes gives several entries, and an unmapped question gives none.
    /// </summary>
    private static List<Dictionary<string, object?>> GetQuestionClos(
        SqliteConnection connection,
        long assessmentId)
    {
        var mappings = new List<Dictionary<string, object?>>();

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT
                q.id,
                clo.clo_number
            FROM assessment_question_clo mapping
            INNER JOIN assessment_questions q
                ON q.id = mapping.assessment_question_id
            INNER JOIN course_learning_outcomes clo
                ON clo.id = mapping.clo_id
            WHERE q.assessment_id = $assessmentId;
            """;

        command.Parameters.AddWithValue("$assessmentId", assessmentId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            mappings.Add(new Dictionary<string, object?>
            {
                ["local_question_id"] = reader.GetInt64(0),
                ["clo_number"] = reader.GetInt32(1)
            });
        }

        return mappings;
    }

    /// <summary>
    /// Lists the clo_number of each outcome mapped directly to a whole assessment, one entry per
    /// mapping.
    /// </summary>
    private static List<Dictionary<string, object?>> GetAssessmentClos(
        SqliteConnection connection,
        long assessmentId)
    {
        var mappings = new List<Dictionary<string, object?>>();

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT clo.clo_number
            FROM assessment_clo mapping
            INNER JOIN course_learning_outcomes clo
                ON clo.id = mapping.clo_id
            WHERE mapping.assessment_id = $assessmentId;
            """;

        command.Parameters.AddWithValue("$assessmentId", assessmentId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            mappings.Add(new Dictionary<string, object?>
            {
                ["clo_number"] = reader.GetInt32(0)
            });
        }

        return mappings;
    }

    /// <summary>
    /// The left join from enrollments makes every enrolled student appear. When no attendance row
    /// matches both the enrollment and this offering, attended_classes is null. If several
    /// attendance rows match one enrollment, that student appears once per row.
    /// </summary>
    private static List<Dictionary<string, object?>> GetAttendance(
        SqliteConnection connection,
        long offeringId)
    {
        var records = new List<Dictionary<string, object?>>();

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT
                s.student_number,
                a.attended_classes
            FROM enrollments e
            INNER JOIN students s
                ON s.student_number = e.student_number
            LEFT JOIN attendance a
                ON a.enrollment_id = e.id
               AND a.offering_id = e.offering_id
            WHERE e.offering_id = $offeringId;
            """;

        command.Parameters.AddWithValue("$offeringId", offeringId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            records.Add(new Dictionary<string, object?>
            {
                ["student_number"] = reader.GetString(0),
                ["attended_classes"] = reader.IsDBNull(1)
                    ? null
                    : reader.GetInt32(1)
            });
        }

        return records;
    }

    /// <summary>
    /// Returns null when the offering has no grade_curve_settings row, so the JSON holds null
    /// rather than default settings. Otherwise it adds the adjusted threshold of the chosen end
    /// grade to the stored settings. For example, with DistributionEndGrade "D" and thresholds
    /// holding D at 52.5, distribution_end_threshold is 52.5. If the thresholds lack that grade,
    /// the whole sync throws.
    /// </summary>
    private object? GetGradeCurve(long offeringId)
    {
        using var connection = DatabaseManager.GetConnection();

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT COUNT(*)
            FROM grade_curve_settings
            WHERE offering_id = $offeringId;
            """;

        command.Parameters.AddWithValue("$offeringId", offeringId);

        // COUNT(*) never returns NULL, so any non-zero count means at least one settings row
        // exists.
        var exists = Convert.ToInt32(command.ExecuteScalar()) != 0;

        if (!exists)
        {
            return null;
        }

        var settings = _gradeCurveService.GetSettings(offeringId);

        var thresholds = _gradeCurveService.GetAdjustedThresholds(offeringId);

        if (!thresholds.TryGetValue(
                settings.DistributionEndGrade,
                out var endThreshold))
        {
            throw new InvalidOperationException(
                "Could not calculate the selected grade-curve endpoint.");
        }

        // grade_offsets is serialized to a JSON string first, so it travels as a string value
        // inside the payload rather than as a nested object; a map of A to 2 is sent as the text
        // {"A":2}.
        return new Dictionary<string, object?>
        {
            ["n1"] = settings.N1,
            ["n2"] = settings.N2,
            ["offset"] = settings.Offset,
            ["distribution_end_grade"] = settings.DistributionEndGrade,
            ["distribution_end_threshold"] = endThreshold,

            ["grade_offsets"] = JsonSerializer.Serialize(
                settings.GradeOffsets)
        };
    }
}
