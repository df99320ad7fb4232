/*
 * File > Open Welnevik Browser > Get Courses: courses read from a message shaped like the script's
 * go through WelnevikImporter as WelnevikBrowserWindow calls it, probes first.
 */
using GradeManagerWpf.Models;
using GradeManagerWpf.Services;

namespace GradeManagerWpf.Tests;

/// <summary>
/// Checks WelnevikImporter against courses built by Portal.Course. It covers creating an offering
/// and repeating the import, the CheckExistingOffering and GetDroppedStudents probes, removing
/// dropped students, starting from scratch, another owner's offering, and bad input. Each test uses
/// its own owner id plus fresh course codes and student numbers, so one test's rows never change
/// another's counts. Failing imports are expected to throw and leave the database unchanged.
/// </summary>
public class PortalImportTests
{
    private const string Year = "2026-2027";

    /// <summary>
    /// Imports under the semester "Güz" of Year, with both options off unless a test turns one on.
    /// </summary>
    private static WelnevikImportResult Import(
        WelnevikCourseItem course,
        long owner,
        bool startFromScratch = false,
        bool removeDroppedStudents = false) =>
        WelnevikImporter.ImportOffering(course, Year, "Güz", owner, startFromScratch, removeDroppedStudents);

    private static (string Number, string Name) NewStudent(string name) =>
        (Portal.NewStudentNumber(), name);

    /// <summary>
    /// Returns the offering's student numbers in the order GetStudents gives them.
    /// </summary>
    private static List<string> Enrolled(long offeringId) =>
        new StudentService().GetStudents(offeringId).Select(s => s.StudentNumber).ToList();

    [Fact]
    public void ANewOfferingIsCreatedWithItsStudentsAndARepeatImportAddsNobody()
    {
        var course = Portal.Course(Portal.NewCourseCode(), "", NewStudent("zeynep kaya"), NewStudent("Can Demir"));

        var first = Import(course, owner: 501);

        Assert.Equal((2, 2), (first.StudentsAdded, first.EnrollmentsAdded));
        var students = new StudentService().GetStudents(first.OfferingId);
        // Names come back upper-cased, and the name posted second comes first.
        Assert.Equal(new[] { "CAN DEMIR", "ZEYNEP KAYA" }, students.Select(s => s.FullName));
        Assert.Equal("Computer Engineering", students[0].Department);
        // The course was posted with an empty section, yet the offering still gets course group 1.
        Assert.Equal(1, new OfferingService().GetOffering(first.OfferingId)!.CourseGroup);

        var repeat = Import(course, owner: 501);

        // The repeat finds the same offering for the same owner and adds neither students nor
        // enrollments.
        Assert.Equal((first.OfferingId, 0, 0), (repeat.OfferingId, repeat.StudentsAdded, repeat.EnrollmentsAdded));
    }

    [Fact]
    public void CheckExistingOfferingReportsRecordsOnceAnAssessmentOrAttendanceExists()
    {
        var withAssessment = Portal.Course(Portal.NewCourseCode(), "1", NewStudent("Ali"));
        var withAttendance = Portal.Course(Portal.NewCourseCode(), "1", NewStudent("Veli"));

        // The probe returns two flags: whether the offering exists and whether it holds records.
        // Before any import, both are false.
        Assert.Equal((false, false), WelnevikImporter.CheckExistingOffering(withAssessment, Year, "Güz", 502));

        long first = Import(withAssessment, owner: 502).OfferingId;
        long second = Import(withAttendance, owner: 502).OfferingId;
        // Probed as "Fall", the offering imported under "Güz" is still found, but an import on its
        // own holds no records.
        Assert.Equal((true, false), WelnevikImporter.CheckExistingOffering(withAssessment, Year, "Fall", 502));

        new AssessmentService().AddAssessment(first, "Midterm", 40, "assessment");
        var attendance = new AttendanceService();
        var entries = attendance.GetAttendanceEntries(second);
        entries[0].AttendedClasses = 10;
        attendance.SaveAttendanceEntries(second, entries);

        // An assessment on one offering and attendance on the other each set the second flag.
        Assert.Equal((true, true), WelnevikImporter.CheckExistingOffering(withAssessment, Year, "Güz", 502));
        Assert.Equal((true, true), WelnevikImporter.CheckExistingOffering(withAttendance, Year, "Güz", 502));
    }

    [Fact]
    public void ADroppedStudentIsListedAndRemovingDroppedStudentsTakesOnlyThatEnrollment()
    {
        string code = Portal.NewCourseCode();
        var staying = NewStudent("Ayla");
        var dropped = NewStudent("Burak");
        long offeringId = Import(Portal.Course(code, "1", staying, dropped), owner: 503).OfferingId;

        var attendance = new AttendanceService();
        var entries = attendance.GetAttendanceEntries(offeringId);
        // Both students get 9 classes, so the removal below has an attendance row to take away.
        entries.ForEach(e => e.AttendedClasses = 9);
        attendance.SaveAttendanceEntries(offeringId, entries);

        var roster = Portal.Course(code, "1", staying);

        // The shorter roster is compared with the stored enrollments; the student left out is
        // listed with his number and upper-cased name.
        Assert.Equal(
            new[] { (dropped.Number, "BURAK") },
            WelnevikImporter.GetDroppedStudents(roster, Year, "Güz", 503));

        Import(roster, owner: 503, removeDroppedStudents: true);

        Assert.Equal(new[] { staying.Number }, Enrolled(offeringId));
        Assert.Equal(new int?[] { 9 }, attendance.GetAttendanceEntries(offeringId).Select(e => e.AttendedClasses));
        // Only the remaining student's attendance row is left.
        Assert.Equal(1, TestDatabase.Count(
            "SELECT COUNT(*) FROM attendance WHERE offering_id = $id", offeringId));
        // The student stays in the directory.
        Assert.Equal(1, TestDatabase.Count(
            "SELECT COUNT(*) FROM students WHERE student_number = $id", long.Parse(dropped.Number)));
    }

    [Fact]
    public void StartingFromScratchClearsTheOfferingAndReEnrollsTheRoster()
    {
        string code = Portal.NewCourseCode();
        var kept = NewStudent("Deniz");
        long offeringId = Import(Portal.Course(code, "1", kept, NewStudent("Ece")), owner: 504).OfferingId;

        new AssessmentService().AddAssessment(offeringId, "Midterm", 40, "assessment");
        new CourseLearningOutcomeService().SyncLearningOutcomes(
            offeringId, [new() { CloNumber = 1, OutcomeText = "Outcome" }]);
        new GradeCurveService().SaveSettings(offeringId, new GradeCurveSettings { Offset = 3 });
        var attendance = new AttendanceService();
        var entries = attendance.GetAttendanceEntries(offeringId);
        entries[0].AttendedClasses = 5;
        attendance.SaveAttendanceEntries(offeringId, entries);
        var newcomer = NewStudent("Fatma");

        var result = Import(Portal.Course(code, "1", kept, newcomer), owner: 504, startFromScratch: true);

        // Starting from scratch keeps the offering's id rather than making a new offering.
        Assert.Equal(offeringId, result.OfferingId);
        // Both roster students count as added, including the one who was already enrolled, because
        // the offering's enrollments were cleared.
        Assert.Equal(2, result.EnrollmentsAdded);
        Assert.Equal(new[] { kept.Number, newcomer.Number }, Enrolled(offeringId));
        Assert.Empty(new AssessmentService().GetAssessments(offeringId));
        Assert.Empty(new CourseLearningOutcomeService().GetLearningOutcomes(offeringId));
        // The saved offset of 3 is gone, so the defaults apply again.
        Assert.Equal(0, new GradeCurveService().GetSettings(offeringId).Offset);
        Assert.All(attendance.GetAttendanceEntries(offeringId), e => Assert.Null(e.AttendedClasses));
    }

    [Fact]
    public void AnotherOwnersOfferingIsRefused()
    {
        var course = Portal.Course(Portal.NewCourseCode(), "1", NewStudent("Gül"));
        long offeringId = Import(course, owner: 505).OfferingId;

        // Probing another owner's course throws instead of reporting on it.
        Assert.Throws<InvalidOperationException>(
            () => WelnevikImporter.CheckExistingOffering(course, Year, "Güz", 506));
        Assert.Throws<InvalidOperationException>(
            () => Import(Portal.Course(course.CourseCode, "1", NewStudent("Hakan")), owner: 506));

        Assert.Single(Enrolled(offeringId));
        // Nothing was created for owner 506 either.
        Assert.Empty(new OfferingService().GetOfferings(506));
    }

    [Fact]
    public void BadRosterOrCourseDataThrowsAndLeavesTheDatabaseAsItWas()
    {
        string code = Portal.NewCourseCode();
        long offeringId = Import(Portal.Course(code, "1", NewStudent("Irmak")), owner: 507).OfferingId;
        var before = Enrolled(offeringId);
        var newcomer = NewStudent("Kemal");

        // A five-digit student number fails the import even though the valid newcomer comes first
        // in the roster.
        Assert.Throws<InvalidOperationException>(
            () => Import(Portal.Course(code, "1", newcomer, ("12345", "Short Number")), owner: 507));
        Assert.Throws<InvalidOperationException>(
            () => Import(Portal.Course(code, "1", newcomer, (Portal.NewStudentNumber(), "  ")), owner: 507));
        // The section "1A" and the semester "Winter" are refused with ArgumentException, while the
        // roster faults above throw InvalidOperationException.
        Assert.Throws<ArgumentException>(
            () => Import(Portal.Course(code, "1A", newcomer), owner: 507));
        Assert.Throws<ArgumentException>(
            () => WelnevikImporter.ImportOffering(
                Portal.Course(code, "1", newcomer), Year, "Winter", 507));

        var failed = Portal.Course(Portal.NewCourseCode(), "1", newcomer);
        failed.StudentError = "Error: HTTP 500";
        // A course whose student request failed, as StudentError marks it, is refused even though
        // it would be a new offering.
        Assert.Throws<InvalidOperationException>(() => Import(failed, owner: 507));

        // None of the refused imports left a trace: the roster is unchanged, owner 507 has no
        // second offering, and the newcomer, valid in every attempt, was never written to the
        // student table.
        Assert.Equal(before, Enrolled(offeringId));
        Assert.Single(new OfferingService().GetOfferings(507));
        Assert.Equal(0, TestDatabase.Count(
            "SELECT COUNT(*) FROM students WHERE student_number = $id", long.Parse(newcomer.Number)));
    }
}
