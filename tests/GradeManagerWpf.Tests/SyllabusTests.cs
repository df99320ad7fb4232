/*
 * Manage Questions > Match CLOs: the outcomes come from the API stand-in's syllabi.json through
 * CourseSyllabusService and are kept for the offering by CourseLearningOutcomeService, as
 * MatchQuestionClosWindow does.
 */
using GradeManagerWpf.Services;

namespace GradeManagerWpf.Tests;

[Collection("API stand-in")]
public class SyllabusTests
{
    /// <summary>
    /// Signs in with the assistant account and returns only the token. A failed sign-in would make
    /// Token null, and the later API calls would then fail.
    /// </summary>
    private static async Task<string> SignIn() =>
        (await new LoginService().LoginAsync("assistant", "assistant123")).Token!;

    [Fact]
    public async Task ACoursesOutcomesComeBackAndAreKeptForTheOffering()
    {
        var result = WelnevikImporter.ImportOffering(
            Portal.Course("ceng101", "1", (Portal.NewStudentNumber(), "Ali Veli")),
            "2026-2027",
            "Güz",
            ownerUserId: 8);
        // The offering is read back so that the syllabus lookup uses the stored code, year and
        // semester, not the values given at import.
        var offering = new OfferingService().GetOffering(result.OfferingId)!;

        var latest = await new CourseSyllabusService().GetLatestLearningOutcomes(
            await SignIn(), offering.CourseCode, offering.AcademicYear, offering.Semester);

        Assert.Equal(new[] { 1, 2, 3 }, latest!.Select(o => o.CloNumber));
        Assert.Equal("Explain how a program is compiled and run.", latest[0].OutcomeText);

        var outcomes = new CourseLearningOutcomeService();
        outcomes.SyncLearningOutcomes(offering.Id, latest);
        Assert.Equal(
            latest.Select(o => (o.CloNumber, o.OutcomeText)),
            outcomes.GetLearningOutcomes(offering.Id).Select(o => (o.CloNumber, o.OutcomeText)));

        // A question linked to CLO 3 loses that link when a later list drops the outcome.
        new AssessmentService().AddAssessment(offering.Id, "Final", 60, "question");
        long assessmentId = new AssessmentService().GetAssessments(offering.Id)[0].Id;
        long questionId = new AssessmentQuestionService().AddQuestion(assessmentId, 100);
        var links = new AssessmentQuestionCloService();
        // The question is linked to the local ids of CLO 1 and CLO 3, which GetCloId looks up by
        // offering and number.
        links.SaveMappings(questionId, [outcomes.GetCloId(offering.Id, 1), outcomes.GetCloId(offering.Id, 3)]);

        // Syncing a shorter list removes any stored outcome that is not in it, here CLO 3.
        outcomes.SyncLearningOutcomes(offering.Id, latest.Take(2).ToList());

        Assert.Equal(new[] { 1, 2 }, outcomes.GetLearningOutcomes(offering.Id).Select(o => o.CloNumber));
        // Only the link to CLO 1 remains, so removing an outcome also removes its question links.
        Assert.Equal([outcomes.GetCloId(offering.Id, 1)], links.GetMappedCloIds(questionId));
    }

    [Fact]
    public async Task ACourseNotInTheSyllabiGivesNull()
    {
        // An unknown course gives null, not an empty list or an exception.
        Assert.Null(await new CourseSyllabusService().GetLatestLearningOutcomes(
            await SignIn(), "NOPE999", "2026-2027", "Fall"));
    }
}
