/*
 * Attendance entry, the grade curve and manual grades, through AttendanceService, StudentService,
 * GradeCurveService and LetterGradeService as MainWindow and its dialogs call them.
 */
using GradeManagerWpf.Models;
using GradeManagerWpf.Services;

namespace GradeManagerWpf.Tests;

/// <summary>
/// Checks attendance, curve settings, curved thresholds and manual grades on offerings made by
/// Portal.ImportNewOffering, whose two students are read in import order. Saved values are read
/// back through fresh service calls. The threshold tests compare against LetterGradeService's
/// stored minimums.
/// </summary>
public class AttendanceAndGradeTests
{
    private readonly GradeCurveService _curves = new();

    [Fact]
    public void AttendanceSavesReadsBackAndShowsAsAPercentageOfTheClasses()
    {
        long offeringId = Portal.ImportNewOffering(ownerUserId: 401);
        var attendance = new AttendanceService();

        var entries = attendance.GetAttendanceEntries(offeringId);
        entries[0].AttendedClasses = 12;
        attendance.SaveAttendanceEntries(offeringId, entries);

        // A fresh offering counts 14 classes, which is the denominator of the percentage below.
        Assert.Equal(14, attendance.GetTotalClasses(offeringId));
        // The second student was never given a count and stays null rather than 0.
        Assert.Equal(
            new int?[] { 12, null },
            attendance.GetAttendanceEntries(offeringId).Select(e => e.AttendedClasses));

        var students = new StudentService().GetStudents(offeringId);
        // 12 / 14 = 0.857142..., stored as 85.71 and shown to one decimal as 85.7%.
        Assert.Equal((85.71m, "12/14 (85.7%)"), (students[0].Attendance, students[0].AttendanceDisplay));
        // With no count there is no percentage, and the display is empty.
        Assert.Equal(((decimal?)null, ""), (students[1].Attendance, students[1].AttendanceDisplay));
    }

    [Fact]
    public void CurveSettingsSaveAndReadBackAndAnOfferingWithoutOneGetsTheDefaults()
    {
        long offeringId = Portal.ImportNewOffering(ownerUserId: 401);

        var defaults = _curves.GetSettings(offeringId);
        // An offering that never saved settings gets these defaults, with a zero offset for each
        // of the ten grades from A to D; F has no entry.
        Assert.Equal((1.0m, 1.0m, 0, "D"), (defaults.N1, defaults.N2, defaults.Offset, defaults.DistributionEndGrade));
        Assert.Equal(
            new[] { "A", "A-", "B+", "B", "B-", "C+", "C", "C-", "D+", "D" },
            defaults.GradeOffsets.Keys);
        Assert.All(defaults.GradeOffsets.Values, offset => Assert.Equal(0, offset));

        _curves.SaveSettings(offeringId, new GradeCurveSettings
        {
            N1 = 1.5m,
            N2 = 2,
            Offset = -1,
            DistributionEndGrade = "C",
            GradeOffsets = new() { ["A"] = 2, ["B+"] = -1 }
        });

        var saved = _curves.GetSettings(offeringId);
        Assert.Equal((1.5m, 2m, -1, "C"), (saved.N1, saved.N2, saved.Offset, saved.DistributionEndGrade));
        // The saved offsets come back exactly as given, two keys, without the zero entries the
        // defaults carry.
        Assert.Equal(new Dictionary<string, int> { ["A"] = 2, ["B+"] = -1 }, saved.GradeOffsets);
    }

    [Fact]
    public void AStraightCurveEndingAtDKeepsTheStoredMinimums()
    {
        var thresholds = _curves.GetAdjustedThresholds(new GradeCurveSettings());
        var letterGrades = new LetterGradeService();

        // Both sides become (grade, score) tuples, so the comparison checks order as well as
        // values: every stored grade except F, in the order LetterGradeService lists them.
        Assert.Equal(
            letterGrades.GetAllLetterGrades()
                .Where(g => g.LetterGrade != "F")
                .Select(g => ((string, decimal))(g.LetterGrade, g.MinimumScore)),
            thresholds.Select(t => (t.Key, t.Value)));
        // A total on a grade's minimum gets that grade, as RefreshCourseGrid asks for it.
        Assert.Equal(
            new[] { "A-", "B+", "B-" },
            new[] { 85m, 80m, 70m }.Select(total => letterGrades.GetLetterGrade(total, thresholds)));
    }

    [Fact]
    public void AnotherEndGradeSpreadsTheTopGradesAndPinsTheLowerOnesToIt()
    {
        // A..C run from 90 down to 60 in steps of 5, each lifted by the offset and its own
        // offset; C-, D+ and D take C's threshold plus their own offset.
        var thresholds = _curves.GetAdjustedThresholds(new GradeCurveSettings
        {
            Offset = 2,
            DistributionEndGrade = "C",
            GradeOffsets = new() { ["A"] = 1, ["B"] = -1, ["D"] = -5 }
        });

        // For example, B is 75 + 2 - 1 = 76, and D is C's 62 plus its own -5, giving 57.
        Assert.Equal(
            new Dictionary<string, decimal>
            {
                ["A"] = 93, ["A-"] = 87, ["B+"] = 82, ["B"] = 76, ["B-"] = 72, ["C+"] = 67,
                ["C"] = 62, ["C-"] = 62, ["D+"] = 62, ["D"] = 57
            },
            thresholds);

        var letterGrades = new LetterGradeService();
        Assert.Equal("A-", letterGrades.GetLetterGrade(86.2m, thresholds));
        Assert.Equal("C", letterGrades.GetLetterGrade(62m, thresholds));
        // F has no curved threshold, so its stored minimum of 0 applies.
        Assert.Equal("F", letterGrades.GetLetterGrade(56m, thresholds));
        // A total below F's minimum of 0 matches no grade and gives null.
        Assert.Null(letterGrades.GetLetterGrade(-1m, thresholds));
    }

    [Fact]
    public void AManualGradeIsKeptUntilItIsReset()
    {
        long offeringId = Portal.ImportNewOffering(ownerUserId: 401);
        var students = new StudentService();
        string studentNumber = students.GetStudents(offeringId)[0].StudentNumber;

        students.SaveManualGrade(offeringId, studentNumber, "W");
        var marked = students.GetStudents(offeringId)[0];
        // The manual grade replaces the shown letter and flags the row as manual.
        Assert.Equal(("W", true), (marked.LetterGrade, marked.IsManualGrade));

        students.ResetManualGrade(offeringId, studentNumber);
        var reset = students.GetStudents(offeringId)[0];
        // After the reset the letter comes back empty and the manual flag clears.
        Assert.Equal(("", false), (reset.LetterGrade, reset.IsManualGrade));
    }
}
