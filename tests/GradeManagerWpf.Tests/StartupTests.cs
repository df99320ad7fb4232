/*
 * The first start and the course tree: the database is created with the letter-grade scale, and
 * an imported course is listed for its owner alone.
 */
using GradeManagerWpf.Services;

namespace GradeManagerWpf.Tests;

public class StartupTests
{
    [Fact]
    public void FirstStartCreatesTheDatabaseWithTheLetterGradeScaleHighestFirst()
    {
        Assert.True(File.Exists(
            Path.Combine(TestDatabase.DataFolder, "GradeManager", "grade_manager.db")));

        // The scale must already be there on first start, with no service call having added it.
        var grades = new LetterGradeService().GetAllLetterGrades();

        Assert.Equal(
            new[] { "A", "A-", "B+", "B", "B-", "C+", "C", "C-", "D+", "D", "F" },
            grades.Select(g => g.LetterGrade));
        // The top grade, A, spans 90 to 100 with coefficient 4.0, and the last grade, F, spans 0
        // to 44 with coefficient 0.
        Assert.Equal((90, 100, 4.0m), (grades[0].MinimumScore, grades[0].MaximumScore, grades[0].Coefficient));
        Assert.Equal((0, 44, 0.0m), (grades[^1].MinimumScore, grades[^1].MaximumScore, grades[^1].Coefficient));
    }

    [Fact]
    public void AnImportedCourseIsListedForItsOwnerOnly()
    {
        string code = Portal.NewCourseCode();

        // Owner 101 is used by no other test in the shared database, which Assert.Single below
        // depends on.
        var result = WelnevikImporter.ImportOffering(
            Portal.Course(code, "2", (Portal.NewStudentNumber(), "ayşe yılmaz")),
            "2026-2027",
            "Güz",
            ownerUserId: 101);

        var offering = Assert.Single(new OfferingService().GetOfferings(101));

        Assert.Equal(result.OfferingId, offering.Id);
        // The course code is stored in upper case, and the group "2" is stored as the number 2.
        Assert.Equal(code.ToUpperInvariant(), offering.CourseCode);
        Assert.Equal(2, offering.CourseGroup);
        // The semester "Güz" given at import is stored as "Fall".
        Assert.Equal("Fall", offering.Semester);
        // A different user sees none of 101's offerings.
        Assert.Empty(new OfferingService().GetOfferings(102));
    }
}
