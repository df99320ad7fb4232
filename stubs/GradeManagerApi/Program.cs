/*
 * Stands in for the course-management API. It serves under /GradeManagerAPI only the three calls
 * the app makes. login.php signs in a user from users.json and hands out a random token valid for
 * 8 hours, kept in memory. sync_offering.php and get_course_syllabus.php want that token as a
 * bearer token: the first keeps each upload as the user's latest copy of that offering in
 * synced/<user id>/<local_offering_id>.json under the working folder, and the second answers a
 * course's learning outcomes from syllabi.json. A plain stand-in: no hashing, no other accounts.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

var app = WebApplication.CreateBuilder(args).Build();

var users = ReadData<List<ApiUser>>("users.json");
var syllabi = ReadData<List<Syllabus>>("syllabi.json");

// Token -> the user it was issued to and when it stops being accepted.
var sessions = new ConcurrentDictionary<string, (long UserId, DateTime ExpiresAt)>();

var api = app.MapGroup("/GradeManagerAPI");

api.MapPost("/login.php", (LoginRequest request) =>
{
    var user = users.FirstOrDefault(u =>
        u.Username == request.Username && u.Password == request.Password);

    if (user is null)
    {
        return Results.Json(
            new { success = false, message = "Invalid username or password." },
            statusCode: StatusCodes.Status401Unauthorized);
    }

    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    DateTime expiresAt = DateTime.Now.AddHours(8);
    sessions[token] = (user.Id, expiresAt);

    return Results.Json(new
    {
        success = true,
        token,
        expires_at = expiresAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        user = new { id = user.Id }
    });
});

api.MapPost("/sync_offering.php", async (HttpRequest request) =>
{
    if (SignedInUser(request) is not long userId)
        return Refused();

    JsonNode? upload;

    try
    {
        upload = await JsonNode.ParseAsync(request.Body);
    }
    catch (JsonException)
    {
        return BadRequest("The body is not JSON.");
    }

    // The offering id names the stored file, so it must be a whole number.
    if (upload is not JsonObject offering ||
        offering["local_offering_id"] is not JsonValue idValue ||
        !idValue.TryGetValue(out long offeringId) ||
        offering["course_code"] is null ||
        offering["students"] is not JsonArray ||
        offering["assessments"] is not JsonArray)
    {
        return BadRequest(
            "The upload needs local_offering_id, course_code, students and assessments.");
    }

    string folder = Path.Combine("synced", userId.ToString(CultureInfo.InvariantCulture));
    Directory.CreateDirectory(folder);
    await File.WriteAllTextAsync(
        Path.Combine(folder, offeringId.ToString(CultureInfo.InvariantCulture) + ".json"),
        offering.ToJsonString());

    return Results.Json(new { success = true });
});

api.MapGet("/get_course_syllabus.php", (
    HttpRequest request,
    string? course_code,
    string? academic_year,
    string? semester) =>
{
    if (SignedInUser(request) is null)
        return Refused();

    var syllabus = syllabi.FirstOrDefault(s =>
        string.Equals(s.CourseCode, course_code, StringComparison.OrdinalIgnoreCase) &&
        s.AcademicYear == academic_year &&
        s.Semester == semester);

    return syllabus is null
        ? Results.Json(new { success = false }, statusCode: StatusCodes.Status404NotFound)
        : Results.Json(new { success = true, learning_outcomes = syllabus.LearningOutcomes });
});

app.Run();

/// <summary>
/// The user of a bearer token that login.php issued and that has not expired; null otherwise.
/// </summary>
long? SignedInUser(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();

    return header.StartsWith("Bearer ", StringComparison.Ordinal) &&
           sessions.TryGetValue(header["Bearer ".Length..], out var session) &&
           session.ExpiresAt > DateTime.Now
        ? session.UserId
        : null;
}

static IResult Refused() =>
    Results.Json(
        new { success = false, message = "Sign in again: the token is missing, unknown or expired." },
        statusCode: StatusCodes.Status401Unauthorized);

static IResult BadRequest(string message) =>
    Results.Json(new { success = false, message }, statusCode: StatusCodes.Status400BadRequest);

static T ReadData<T>(string fileName) =>
    JsonSerializer.Deserialize<T>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, fileName)))!;

record LoginRequest(
    [property: JsonPropertyName("username")] string? Username,
    [property: JsonPropertyName("password")] string? Password);

record ApiUser(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("password")] string Password);

record LearningOutcome(
    [property: JsonPropertyName("clo_number")] int CloNumber,
    [property: JsonPropertyName("outcome_text")] string OutcomeText);

record Syllabus(
    [property: JsonPropertyName("course_code")] string CourseCode,
    [property: JsonPropertyName("academic_year")] string AcademicYear,
    [property: JsonPropertyName("semester")] string Semester,
    [property: JsonPropertyName("learning_outcomes")] List<LearningOutcome> LearningOutcomes);
