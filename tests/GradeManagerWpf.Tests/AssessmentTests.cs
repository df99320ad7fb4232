/*
 * Assessment > Add, Edit and Delete, through AssessmentService as MainWindow calls it.
 */
using GradeManagerWpf.Services;
using Microsoft.Data.Sqlite;

namespace GradeManagerWpf.Tests;

/// <summary>
/// Checks assessment handling on offerings built by Portal.ImportNewOffering. It covers adding
/// assessments and reading them back in order, editing one in place, refusing a duplicate name, and
/// a delete that also removes the assessment's questions, scores and outcome links. Each test
/// imports its own offering, so counts and sort orders start from empty.
/// </summary>
public class AssessmentTests
{
    private readonly AssessmentService _assessments = new();

    [Fact]
    public void AddedAssessmentsComeBackInSortOrderAndAnEditKeepsIt()
    {
        long offeringId = Portal.ImportNewOffering(ownerUserId: 201);

        _assessments.AddAssessment(offeringId, "Midterm", 40, "assessment");
        _assessments.AddAssessment(offeringId, "Final", 50, "question");
        _assessments.AddAssessment(offeringId, "Quiz", 12.5m, "assessment");

        var added = _assessments.GetAssessments(offeringId);
        Assert.Equal(new[] { "Midterm", "Final", "Quiz" }, added.Select(a => a.AssessmentName));
        // Sort order follows the order of adding, counted from 0.
        Assert.Equal(new[] { 0, 1, 2 }, added.Select(a => a.SortOrder));
        // MainWindow's column header text.
        Assert.Equal("Midterm (40%)", $"{added[0].AssessmentName} ({added[0].AssessmentWeight}%)");
        // A fractional weight comes back as the exact decimal 12.5.
        Assert.Equal(12.5m, added[2].AssessmentWeight);

        _assessments.UpdateAssessment(added[0].Id, "Homework", 30, "question");

        var edited = _assessments.GetAssessments(offeringId);
        Assert.Equal(new[] { "Homework", "Final", "Quiz" }, edited.Select(a => a.AssessmentName));
        // The edit changes the name, weight and scoring type but keeps the row at sort order 0, so
        // the list order stays the same.
        Assert.Equal((30m, "question", 0), (edited[0].AssessmentWeight, edited[0].ScoringType, edited[0].SortOrder));
    }

    [Fact]
    public void ASecondMidtermInTheSameOfferingFailsWithError19()
    {
        long offeringId = Portal.ImportNewOffering(ownerUserId: 201);
        _assessments.AddAssessment(offeringId, "Midterm", 40, "assessment");

        var error = Assert.Throws<SqliteException>(
            () => _assessments.AddAssessment(offeringId, "Midterm", 20, "assessment"));

        // 19 is SQLite's constraint-violation result code; a second assessment with the same name
        // in one offering trips it.
        Assert.Equal(19, error.SqliteErrorCode);
        // The refused insert leaves only the first Midterm.
        Assert.Single(_assessments.GetAssessments(offeringId));
    }

    [Fact]
    public void ADeleteRemovesTheQuestionsScoresAndCloLinks()
    {
        long offeringId = Portal.ImportNewOffering(ownerUserId: 201);
        _assessments.AddAssessment(offeringId, "Final", 60, "question");
        long assessmentId = _assessments.GetAssessments(offeringId)[0].Id;

        long questionId = new AssessmentQuestionService().AddQuestion(assessmentId, 100);
        var scoreService = new AssessmentQuestionScoreService();
        // Score rows come back for the offering's students. Setting the first row's score for the
        // new question and saving it gives the delete a stored score to remove.
        var rows = scoreService.GetQuestionScores(assessmentId);
        rows[0].Scores[questionId] = 75;
        scoreService.SaveQuestionScores(rows);

        var outcomes = new CourseLearningOutcomeService();
        outcomes.SyncLearningOutcomes(offeringId, [new() { CloNumber = 1, OutcomeText = "Outcome" }]);
        // Links the question to outcome 1, using the id GetCloId returns for this offering.
        new AssessmentQuestionCloService().SaveMappings(questionId, [outcomes.GetCloId(offeringId, 1)]);

        _assessments.DeleteAssessment(assessmentId);

        Assert.Null(_assessments.GetAssessment(assessmentId));
        Assert.Empty(new AssessmentQuestionService().GetQuestions(assessmentId));
        // Counted with raw SQL on the score table by question id, so any score row left behind
        // would show up.
        Assert.Equal(0, TestDatabase.Count(
            "SELECT COUNT(*) FROM assessment_question_scores WHERE assessment_question_id = $id", questionId));
        Assert.Empty(new AssessmentQuestionCloService().GetMappedCloIds(questionId));
        // The outcome itself belongs to the offering and stays.
        Assert.Single(outcomes.GetLearningOutcomes(offeringId));
    }
}
