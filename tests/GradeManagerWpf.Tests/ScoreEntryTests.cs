/*
 * Open Score Entry and Save Scores: whole-assessment scores through AssessmentScoreService, and
 * question scores through AssessmentQuestionService and AssessmentQuestionScoreService, as the
 * main grid and the right panel read them.
 */
using GradeManagerWpf.Models;
using GradeManagerWpf.Services;

namespace GradeManagerWpf.Tests;

public class ScoreEntryTests
{
    private readonly AssessmentService _assessments = new();
    private readonly AssessmentQuestionService _questions = new();

    /// <summary>
    /// Adds an assessment named "Midterm" with weight 40 and the given scoring type, then returns
    /// its id by reading back the offering's first assessment. This is right only while the
    /// offering has no other assessment, and each caller passes a freshly imported offering.
    /// </summary>
    private long AddAssessment(long offeringId, string scoringType)
    {
        _assessments.AddAssessment(offeringId, "Midterm", 40, scoringType);
        return _assessments.GetAssessments(offeringId)[0].Id;
    }

    [Fact]
    public void WholeAssessmentScoresSaveReadBackAndShowInTheGrid()
    {
        long offeringId = Portal.ImportNewOffering(ownerUserId: 301);
        long assessmentId = AddAssessment(offeringId, "assessment");
        var scores = new AssessmentScoreService();

        // One row comes back per student of the offering, and the test indexes two of them, so the
        // imported offering must have at least two students.
        var rows = scores.GetAssessmentScores(assessmentId);
        rows[0].Score = 85.5m;
        rows[1].Score = 70;
        scores.SaveAssessmentScores(rows, assessmentId);

        // The second save must clear the stored 70 rather than skip the null, because the
        // read-back expects null for that student.
        rows[1].Score = null;
        scores.SaveAssessmentScores(rows, assessmentId);

        Assert.Equal(
            new decimal?[] { 85.5m, null },
            scores.GetAssessmentScores(assessmentId).Select(r => r.Score));

        // The grid is keyed by student number and holds text, so 85.5m must appear as "85.5" and a
        // cleared score as null, not as an empty string or zero.
        var grid = new StudentService().GetAssessmentScores(offeringId, assessmentId, "assessment");
        Assert.Equal("85.5", grid[rows[0].StudentNumber]);
        Assert.Null(grid[rows[1].StudentNumber]);
    }

    [Fact]
    public void AddQuestionNumbersTheQuestionsInTurn()
    {
        long assessmentId = AddAssessment(Portal.ImportNewOffering(ownerUserId: 301), "question");

        // Each question is added with weight 0, and the numbers are expected to follow the order
        // in which the questions were added.
        _questions.AddQuestion(assessmentId, 0);
        _questions.AddQuestion(assessmentId, 0);
        _questions.AddQuestion(assessmentId, 0);

        Assert.Equal(new[] { 1, 2, 3 }, _questions.GetQuestions(assessmentId).Select(q => q.QuestionNumber));
    }

    [Fact]
    public void SaveQuestionsDeletesUpdatesAndInserts()
    {
        long assessmentId = AddAssessment(Portal.ImportNewOffering(ownerUserId: 301), "question");
        long first = _questions.AddQuestion(assessmentId, 30);
        _questions.AddQuestion(assessmentId, 30);
        long third = _questions.AddQuestion(assessmentId, 40);

        // The second question is left out of the list, so it should be deleted. The first keeps
        // number 1 and gets weight 50, the third moves to number 2, and Id 0 marks a new question
        // that becomes number 3.
        var edited = new List<AssessmentQuestionItem>
        {
            new() { Id = first, QuestionNumber = 1, QuestionWeight = 50 },
            new() { Id = third, QuestionNumber = 2, QuestionWeight = 25 },
            new() { Id = 0, QuestionNumber = 3, QuestionWeight = 25 }
        };
        _questions.SaveQuestions(assessmentId, edited);

        // SaveQuestions must write the id of the inserted row back into the item, which the next
        // assertion relies on.
        Assert.NotEqual(0, edited[2].Id);
        // The read-back must hold exactly the three edited questions, in question-number order,
        // with the second original question gone.
        Assert.Equal(
            new[] { (first, 1, 50m), (third, 2, 25m), (edited[2].Id, 3, 25m) },
            _questions.GetQuestions(assessmentId).Select(q => (q.Id, q.QuestionNumber, q.QuestionWeight)));
    }

    [Fact]
    public void AQuestionIdFromAnotherAssessmentRollsTheWholeSaveBack()
    {
        long offeringId = Portal.ImportNewOffering(ownerUserId: 301);
        _assessments.AddAssessment(offeringId, "Final", 60, "question");
        _assessments.AddAssessment(offeringId, "Quiz", 10, "question");
        long finalId = _assessments.GetAssessments(offeringId)[0].Id;
        long quizId = _assessments.GetAssessments(offeringId)[1].Id;
        long kept = _questions.AddQuestion(finalId, 50);
        _questions.AddQuestion(finalId, 50);
        // This question belongs to the Quiz, so saving it as part of the Final refers to a
        // question of another assessment.
        long foreign = _questions.AddQuestion(quizId, 100);

        // The update of the kept question is listed before the foreign id, so the exception comes
        // after a change has already been attempted.
        Assert.Throws<InvalidOperationException>(() => _questions.SaveQuestions(finalId,
        [
            new() { Id = kept, QuestionNumber = 1, QuestionWeight = 100 },
            new() { Id = foreign, QuestionNumber = 2, QuestionWeight = 0 }
        ]));

        // The Final still has two questions weighted 50, so the weight change to 100 and the
        // deletion of its second question were both undone. The Quiz's question survives as well.
        Assert.Equal(new[] { 50m, 50m }, _questions.GetQuestions(finalId).Select(q => q.QuestionWeight));
        Assert.Single(_questions.GetQuestions(quizId));
    }

    [Fact]
    public void QuestionScoresSaveReadBackAndGiveTheSameTotalInGridAndPanel()
    {
        long offeringId = Portal.ImportNewOffering(ownerUserId: 301);
        long assessmentId = AddAssessment(offeringId, "question");
        long q1 = _questions.AddQuestion(assessmentId, 40);
        long q2 = _questions.AddQuestion(assessmentId, 60);
        var scores = new AssessmentQuestionScoreService();

        // Each row's Scores dictionary is keyed by question id and has an entry for every
        // question, empty ones included.
        var rows = scores.GetQuestionScores(assessmentId);
        rows[0].Scores[q1] = 80;
        rows[0].Scores[q2] = 90;
        scores.SaveQuestionScores(rows);

        var saved = scores.GetQuestionScores(assessmentId);
        Assert.Equal(80m, saved[0].Scores[q1]);
        Assert.Equal(90m, saved[0].Scores[q2]);
        // The second student was given no score, so the entry exists but holds null.
        Assert.Null(saved[1].Scores[q1]);

        var weights = _questions.GetQuestions(assessmentId).ToDictionary(q => q.Id, q => q.QuestionWeight);
        // The weights are 40 and 60 out of 100, so the total is 80 × 0.4 + 90 × 0.6 = 32 + 54 =
        // 86.
        Assert.Equal(86m, saved[0].CalculateTotal(weights));
        // A student with no question scores gets a null total, not 0.
        Assert.Null(saved[1].CalculateTotal(weights));

        var grid = new StudentService().GetAssessmentScores(offeringId, assessmentId, "question");
        // The grid must show the same 86 that CalculateTotal gives the panel, written as "86".
        Assert.Equal("86", grid[saved[0].StudentNumber]);
        Assert.Null(grid[saved[1].StudentNumber]);
    }
}
