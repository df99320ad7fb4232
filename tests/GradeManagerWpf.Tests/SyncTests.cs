/*
 * File > Sync Course: SyncService uploads an offering built through the app's services to the API
 * stand-in, which keeps it as synced/<user id>/<offering id>.json.
 */
using System.Text.Json.Nodes;
using GradeManagerWpf.Models;
using GradeManagerWpf.Services;

namespace GradeManagerWpf.Tests;

[Collection("API stand-in")]
public class SyncTests(ApiStandIn api)
{
    private static async Task<string> SignIn() =>
        (await new LoginService().LoginAsync("lecturer", "lecturer123")).Token!;

    [Fact]
    public async Task AnOfferingSyncsWithItsStudentsScoresOutcomesAttendanceAndCurve()
    {
        // The owner is 7, the id the lecturer account gets at sign-in, so the upload is filed
        // under synced/7.
        long offeringId = Portal.ImportNewOffering(ownerUserId: 7);

        var assessments = new AssessmentService();
        assessments.AddAssessment(offeringId, "Midterm", 40, "assessment");
        assessments.AddAssessment(offeringId, "Final", 60, "question");
        long midtermId = assessments.GetAssessments(offeringId)[0].Id;
        long finalId = assessments.GetAssessments(offeringId)[1].Id;

        var scoreService = new AssessmentScoreService();
        var midtermScores = scoreService.GetAssessmentScores(midtermId);
        midtermScores[0].Score = 85.5m;
        // Only the first student gets a midterm score.
        scoreService.SaveAssessmentScores(midtermScores, midtermId);

        var questions = new AssessmentQuestionService();
        long q1 = questions.AddQuestion(finalId, 40);
        questions.AddQuestion(finalId, 60);

        var outcomes = new CourseLearningOutcomeService();
        outcomes.SyncLearningOutcomes(offeringId, new List<LearningOutcomeItem>
        {
            new() { CloNumber = 1, OutcomeText = "First outcome" },
            new() { CloNumber = 2, OutcomeText = "Second outcome" }
        });
        // Only the first question is linked to both outcomes, so every row of question_clos
        // belongs to it.
        new AssessmentQuestionCloService().SaveMappings(
            q1, [outcomes.GetCloId(offeringId, 1), outcomes.GetCloId(offeringId, 2)]);

        var questionScores = new AssessmentQuestionScoreService();
        var finalScores = questionScores.GetQuestionScores(finalId);
        finalScores[0].Scores[q1] = 70;
        // Only one question score is set, which the Single check on the upload relies on.
        questionScores.SaveQuestionScores(finalScores);

        var attendance = new AttendanceService();
        var entries = attendance.GetAttendanceEntries(offeringId);
        entries[0].AttendedClasses = 12;
        attendance.SaveAttendanceEntries(offeringId, entries);

        // Curving A..C with an offset of 2 puts C, the end grade, at 60 + 2.
        new GradeCurveService().SaveSettings(
            offeringId,
            new GradeCurveSettings { Offset = 2, DistributionEndGrade = "C" });

        Assert.True(await new SyncService().SyncOfferingAsync(offeringId, await SignIn()));

        var upload = JsonNode.Parse(File.ReadAllText(
            Path.Combine(api.WorkingFolder, "synced", "7", $"{offeringId}.json")))!;

        // The uploaded students must be listed in ascending order of student number.
        Assert.Equal(
            entries.Select(e => e.StudentNumber).Order(),
            upload["students"]!.AsArray().Select(s => (string)s!["student_number"]!));

        var midterm = upload["assessments"]![0]!;
        Assert.Equal("Midterm", (string)midterm["assessment_name"]!);
        Assert.Equal(85.5, (double)midterm["assessment_scores"]![0]!["score"]!);

        var final = upload["assessments"]![1]!;
        Assert.Equal(2, final["questions"]!.AsArray().Count);
        // Entries without a score, whether the field holds null or is missing, read as null and
        // are skipped, leaving exactly the 70.
        Assert.Equal(70, (double)final["question_scores"]!.AsArray()
            .Single(s => (double?)s!["score"] is not null)!["score"]!);
        // The CLO links are sent by outcome number, not by local id, and their order is not
        // checked.
        Assert.Equal(
            new[] { 1, 2 },
            final["question_clos"]!.AsArray().Select(m => (int)m!["clo_number"]!).Order());

        Assert.Contains(
            upload["attendance"]!.AsArray(),
            a => (int?)a!["attended_classes"] == 12);
        Assert.Equal(62, (decimal)upload["grade_curve"]!["distribution_end_threshold"]!);
    }

    [Fact]
    public async Task AnUnknownOfferingThrowsBeforeAnythingIsSent()
    {
        string token = await SignIn();

        // Offering 987654 is assumed not to exist in the test database, so the lookup fails before
        // any request is made.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new SyncService().SyncOfferingAsync(987654, token));

        Assert.False(File.Exists(
            Path.Combine(api.WorkingFolder, "synced", "7", "987654.json")));
    }

    [Fact]
    public async Task ATokenThatLoginDidNotIssueIsRefused()
    {
        long offeringId = Portal.ImportNewOffering(ownerUserId: 7);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new SyncService().SyncOfferingAsync(offeringId, "not-a-token"));

        Assert.Contains("401", error.Message);
    }
}
