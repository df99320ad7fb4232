/*
 * Drives the gradebook's main window. It loads the user's course offerings into a year and term
 * tree, and a double-click on a course fills the student grid, which gets one generated column per
 * assessment, computed weighted totals and letter grades, and per-assessment statistics. A
 * collapsible right panel serves two modes, per-assessment score entry and attendance entry,
 * tracked by _isAttendanceEntry and _selectedAssessmentId, and the single Save button branches on
 * that mode. Menu items and per-column context menus find their assessment id either in a MenuItem
 * Tag or in the current cell's binding path. They then call the services and end with
 * RefreshCourseGrid, so totals, grades and statistics are recomputed from stored data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Input;
using GradeManagerWpf.Models;
using GradeManagerWpf.Services;
using Microsoft.Data.Sqlite;

#nullable enable

namespace GradeManagerWpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Read-only view of the offering chosen by the last double-click in the tree; null until a
    /// course node is opened.
    /// </summary>
    public long? SelectedOfferingId => _selectedOfferingId;
    public LoginUser CurrentUser { get; }
    /// <summary>
    /// Passed unchanged to ManageQuestionsWindow and to SyncOfferingAsync.
    /// </summary>
    public string AuthToken { get; }
    public string TokenExpiresAt { get; }
    /// <summary>
    /// Set only by OfferingTree_MouseDoubleClick; every course-scoped command checks it first and
    /// refuses to run while it is null.
    /// </summary>
    private long? _selectedOfferingId;
    /// <summary>
    /// Id of the assessment open in the right panel; null when the panel is closed or showing
    /// attendance, which makes AssessmentScoresGrid_CellEditEnding ignore edits.
    /// </summary>
    private long? _selectedAssessmentId;
    /// <summary>
    /// Decides which branch SaveScores_Click takes; OpenAttendanceEntry_Click sets it, while
    /// OpenScoreEntry_Click and ResetRightPanel clear it.
    /// </summary>
    private bool _isAttendanceEntry;
    private readonly OfferingService _offeringService = new();
    /// <summary>
    /// Unfiltered offering list kept so the search box can filter in memory without querying the
    /// service again.
    /// </summary>
    private List<OfferingItem> _allOfferings = new();
    private readonly StudentService _studentService = new();
    private readonly AssessmentService _assessmentService = new();
    private readonly AssessmentScoreService _assessmentScoreService = new();
    private readonly AssessmentQuestionScoreService _assessmentQuestionScoreService = new();
    private readonly AttendanceService _attendanceService = new();
    private readonly LetterGradeService _letterGradeService = new();
    private readonly GradeCurveService _gradeCurveService = new();
    private readonly SyncService _syncService = new SyncService();
    /// <summary>
    /// Snapshot of the assessments shown by the last DisplayCourseGrid; EditAssessment_Click and
    /// OpenScoreEntry_Click look ids up here, so an id that is not in the loaded course makes them
    /// return without doing anything.
    /// </summary>
    private List<AssessmentItem> _currentAssessments = new();

    public MainWindow(LoginUser user, string token, string expiresAt)
    {
        InitializeComponent();
        // SetupManualGradeContextMenu indexes StudentsGrid.Columns[2], so it must run after
        // InitializeComponent has built the XAML columns.
        SetupManualGradeContextMenu();

        CurrentUser = user;
        AuthToken = token;
        TokenExpiresAt = expiresAt;

        // Runs last because it reads CurrentUser.Id, which is only assigned just above.
        LoadOfferings();
    }

    /// <summary>
    /// Reloads every offering for the current user and rebuilds the tree; if the service throws,
    /// the message is shown and _allOfferings keeps its previous contents.
    /// </summary>
    public void LoadOfferings()
    {
        try
        {
            _allOfferings = _offeringService.GetOfferings(CurrentUser.Id);
            DisplayOfferings(_allOfferings);
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                exception.Message,
                "Course Loading Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rebuilds the tree from scratch as year, term and course nodes. Years sort newest first, and
    /// only the first year and its first term start expanded, so every search or reload collapses
    /// the rest. Only course nodes carry a Tag, the offering id, which is how the double-click
    /// handler tells them apart from year and term nodes.
    /// </summary>
    private void DisplayOfferings(List<OfferingItem> offerings)
    {
        OfferingTree.Items.Clear();

        var yearGroups = offerings
            .GroupBy(o => o.AcademicYear)
            .OrderByDescending(g => g.Key);

        bool firstYear = true;

        foreach (var yearGroup in yearGroups)
        {
            var yearItem = new TreeViewItem
            {
                Header = yearGroup.Key,
                IsExpanded = firstYear
            };

            // Terms are ordered Fall, Summer, Spring, with any other name last; e.g. a year
            // holding Spring and Fall offerings lists Fall first.
            var semesterGroups = yearGroup
                .GroupBy(o => o.Semester)
                .OrderBy(g => g.Key switch
                {
                    "Fall" => 1,
                    "Summer" => 2,
                    "Spring" => 3,
                    _ => 4
                });

            bool firstSemester = true;

            foreach (var semesterGroup in semesterGroups)
            {
                var semesterItem = new TreeViewItem
                {
                    Header = semesterGroup.Key,
                    IsExpanded = firstYear && firstSemester
                };

                foreach (var offering in semesterGroup)
                {
                    var courseItem = new TreeViewItem
                    {
                        Header = $"{offering.CourseCode} - {offering.CourseName} ({offering.CourseGroup})",
                        Tag = offering.Id
                    };

                    semesterItem.Items.Add(courseItem);
                }

                yearItem.Items.Add(semesterItem);
                firstSemester = false;
            }

            OfferingTree.Items.Add(yearItem);
            firstYear = false;
        }
    }

    /// <summary>
    /// Matches the trimmed text case-insensitively against course code or course name, e.g. "mat"
    /// matches a code "MATH101"; blank text restores the full list. Each keystroke rebuilds the
    /// tree, so expansion resets to the default.
    /// </summary>
    private void CourseSearchBox_TextChanged(
        object sender,
        System.Windows.Controls.TextChangedEventArgs e)
    {
        string searchText = CourseSearchBox.Text.Trim();

        var filteredOfferings = string.IsNullOrWhiteSpace(searchText)
            ? _allOfferings
            : _allOfferings
                .Where(o =>
                    o.CourseCode.Contains(
                        searchText,
                        StringComparison.OrdinalIgnoreCase) ||
                    o.CourseName.Contains(
                        searchText,
                        StringComparison.OrdinalIgnoreCase))
                .ToList();

        DisplayOfferings(filteredOfferings);
    }

    private void OpenWelnevikBrowser(object sender, RoutedEventArgs e)
    {
        var window = new WelnevikBrowserWindow(CurrentUser.Id);
        window.Show();
    }

    private void ExitApplication(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Only a node whose Tag is a boxed long opens a course, so year and term nodes fall through.
    /// The right panel is closed before switching so score or attendance rows from the previous
    /// course never stay open against the new one.
    /// </summary>
    private void OfferingTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (OfferingTree.SelectedItem is not TreeViewItem item)
            return;

        if (item.Tag is not long offeringId)
            return;

        ResetRightPanel();

        _selectedOfferingId = offeringId;
        RefreshCourseGrid(offeringId);
    }

    /// <summary>
    /// Adds an assessment to the opened course through AddAssessmentWindow and then reloads the
    /// grid so the new column appears.
    /// </summary>
    private void AddAssessment_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedOfferingId is null)
        {
            System.Windows.MessageBox.Show(
                "Please select a course first.",
                "No Course Selected",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        var window = new AddAssessmentWindow
        {
            Owner = this
        };

        if (window.ShowDialog() != true)
            return;

        try
        {
            // AddAssessment returns nothing. The refresh below reloads the course the assessment
            // was added to, whatever node the tree has selected now.
            _assessmentService.AddAssessment(
                _selectedOfferingId.Value,
                window.AssessmentName,
                window.AssessmentWeight,
                window.ScoringType);

            // Refresh
            RefreshCourseGrid(_selectedOfferingId.Value);

            System.Windows.MessageBox.Show(
                "Assessment added successfully.",
                "Assessment",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (SqliteException exception)
            when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // A constraint violation is reported as a name clash within the course.
            System.Windows.MessageBox.Show(
                "An assessment with this name already exists for this course.",
                "Duplicate Assessment",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                exception.Message,
                "Error Adding Assessment",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shared by the main-menu and context-menu delete paths. It re-reads the assessment to show
    /// its name in the confirmation, and returns quietly if it no longer exists.
    /// </summary>
    private void DeleteAssessment(long assessmentId)
    {
        var assessment = _assessmentService.GetAssessment(assessmentId);

        if (assessment is null)
            return;

        var result = System.Windows.MessageBox.Show(
            "Are you sure you want to delete '" + assessment.AssessmentName + "'?" +
            "\n\nAll associated questions, scores, and CLO mappings will also be deleted.",
            "Delete Assessment",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            _assessmentService.DeleteAssessment(assessmentId);

            // The right panel holds rows for this assessment; resetting it clears
            // _selectedAssessmentId, so a later Save answers "Open an assessment first" instead of
            // writing scores for a deleted assessment.
            if (_selectedAssessmentId == assessmentId)
            {
                ResetRightPanel();
            }

            if (_selectedOfferingId is long offeringId)
                RefreshCourseGrid(offeringId);

            System.Windows.MessageBox.Show(
                "Assessment deleted successfully.",
                "Delete Assessment",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (System.Exception exception)
        {
            System.Windows.MessageBox.Show(
                exception.Message,
                "Delete Assessment Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Single reload entry point used after nearly every change: it fetches students, assessments,
    /// attendance weight and curve thresholds, then rebuilds the grid. Totals, automatic letter
    /// grades and statistics are not saved by this window; they are recalculated here every time.
    /// </summary>
    public void RefreshCourseGrid(long offeringId)
    {
        var students = _studentService.GetStudents(offeringId);
        var assessments = _assessmentService.GetAssessments(offeringId);
        var attendanceWeight = _studentService.GetAttendanceWeight(offeringId);
        var gradeCurveSettings = _gradeCurveService.GetAdjustedThresholds(offeringId);

        DisplayCourseGrid(offeringId, students, assessments, attendanceWeight, gradeCurveSettings);
    }

    /// <summary>
    /// Builds the student grid in three passes. First it copies each assessment's score texts into
    /// student.Scores and adds a bound column, then it computes each student's weighted total and
    /// letter grade, then it fills the statistics grid. It changes the StudentItem objects it is
    /// given.
    /// </summary>
    private void DisplayCourseGrid(
    long offeringId,
    List<StudentItem> students,
    List<AssessmentItem> assessments,
    decimal attendanceWeight,
    Dictionary<string, decimal> adjustedThresholds)
    {
        StudentsGrid.ItemsSource = students;
        _currentAssessments = assessments;

        // Remove previously generated assessment columns and keep
        // the five standard columns.
        while (StudentsGrid.Columns.Count > 5)
        {
            // Index 5 is the first generated column; removing at that index repeatedly clears all
            // generated columns while the five XAML columns stay.
            StudentsGrid.Columns.RemoveAt(5);
        }

        // Show the current attendance weight in the header.
        StudentsGrid.Columns[4].Header = $"Attendance ({attendanceWeight:0.##}%)";

         foreach (var assessment in assessments)
        {
            // Scores are fetched once per assessment as text keyed by student number; a student
            // with no entry still gets the key, with a null value.
            var scores = _studentService.GetAssessmentScores(
                offeringId,
                assessment.Id,
                assessment.ScoringType);

            foreach (var student in students)
            {
                student.Scores[assessment.Id] =
                    scores.TryGetValue(
                        student.StudentNumber,
                        out var scoreText)
                        ? scoreText
                        : null;
            }

            // The header object keeps the assessment id next to its label, e.g. "Midterm (40%)".
            // The binding path Scores[id] indexes the student's dictionary by key, and the delete,
            // edit, question and score-entry handlers parse that same path text back into the id,
            // so its format must stay exactly Scores[n].
            var column = new DataGridTextColumn
            {
                Header = new AssessmentColumnHeader
                {
                    AssessmentId = assessment.Id,
                    Text = $"{assessment.AssessmentName} ({assessment.AssessmentWeight}%)"
                },
                Binding = new System.Windows.Data.Binding(
                    $"Scores[{assessment.Id}]"),
                Width = 100
            };

            // Right-click support only for this assessment column.
            var assessmentColumnMenu = new ContextMenu();

            // Each item stores the assessment id in Tag, which every handler checks before it
            // falls back to the selected cell.
            var scoreEntryItem = new MenuItem
            {
                Header = "Open Score Entry",
                Tag = assessment.Id
            };

            scoreEntryItem.Click += OpenScoreEntry_Click;
            assessmentColumnMenu.Items.Add(scoreEntryItem);

            assessmentColumnMenu.Items.Add(new Separator());

            var editItem = new MenuItem
            {
                Header = "Edit Assessment",
                Tag = assessment.Id
            };

            editItem.Click += EditAssessment_Click;

            var deleteItem = new MenuItem
            {
                Header = "Delete Assessment",
                Tag = assessment.Id
            };

            deleteItem.Click += DeleteAssessment_Click;

            assessmentColumnMenu.Items.Add(editItem);
            assessmentColumnMenu.Items.Add(deleteItem);

            assessmentColumnMenu.Items.Add(new Separator());

            // Enabled only for the "question" scoring type; ManageQuestions_Click checks the same
            // rule again because its main-menu path has no such guard.
            var questionsItem = new MenuItem
            {
                Header = "Manage Questions",
                Tag = assessment.Id,
                IsEnabled = assessment.ScoringType == "question"
            };

            questionsItem.Click += ManageQuestions_Click;
            assessmentColumnMenu.Items.Add(questionsItem);

            // A new style per column is needed because each column's menu carries a different
            // assessment id; the header style is what gives a DataGrid column header its own
            // context menu.
            var headerStyle = new System.Windows.Style(
                typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));

            headerStyle.Setters.Add(
                new System.Windows.Setter(
                    System.Windows.Controls.ContextMenuService.ContextMenuProperty,
                    assessmentColumnMenu));

            headerStyle.Setters.Add(
                new System.Windows.EventSetter(
                    ButtonBase.ClickEvent,
                    new RoutedEventHandler(AssessmentHeader_Click)));

            column.HeaderStyle = headerStyle;

            StudentsGrid.Columns.Add(column);
        }

        // Total is attendance times its weight over 100, plus each numeric score times its weight
        // over 100. Example: attendance 90 at 10% adds 9 and a midterm of 70 at 40% adds 28, so
        // the total is 37 even while a 50% final is blank. Missing or non-numeric scores are
        // skipped rather than counted as zero, and a student with nothing graded gets a null total
        // and an empty letter grade.
        foreach (var student in students)
        {
            decimal weightedTotal = 0m;
            bool hasGradedItem = false;

            // Attendance contribution.
            if (student.Attendance is not null)
            {
                weightedTotal +=
                    student.Attendance.Value *
                    attendanceWeight / 100m;

                hasGradedItem = true;
            }

            // Assessment contributions.
            foreach (var assessment in assessments)
            {
                if (!student.Scores.TryGetValue(
                        assessment.Id,
                        out var scoreText))
                {
                    continue;
                }

                if (!decimal.TryParse(
                        scoreText,
                        out decimal score))
                {
                    continue;
                }

                weightedTotal +=
                    score * assessment.AssessmentWeight / 100m;

                hasGradedItem = true;
            }

            student.Total = hasGradedItem ? weightedTotal : null;
            // A manual grade is left as loaded; only automatic grades are recomputed against the
            // curved thresholds, and a null result from the grade service shows as an empty grade.
            if (!student.IsManualGrade)
            {
                student.LetterGrade =
                    hasGradedItem
                        ? _letterGradeService.GetLetterGrade(weightedTotal, adjustedThresholds) ?? ""
                        : "";
            }
        }
        RefreshAssessmentStatistics(students, assessments);
    }

    /// <summary>
    /// Main-grid statistics work on the score texts: only values that parse as decimal count, so
    /// blank or text entries lower the Entered figure, e.g. 18 numeric scores among 25 students
    /// shows "18/25". Average is rounded to two places, and all three figures stay null when
    /// nothing was entered.
    /// </summary>
    private void RefreshAssessmentStatistics(
        List<StudentItem> students,
        List<AssessmentItem> assessments)
    {
        var statistics = new
            List<AssessmentStatisticItem>();

        foreach (var assessment in assessments)
        {
            var scores = students
                .Where(s =>
                    s.Scores.TryGetValue(
                        assessment.Id,
                        out var value) &&
                    decimal.TryParse(value, out _))
                .Select(s =>
                    decimal.Parse(
                        s.Scores[assessment.Id]))
                .ToList();

            statistics.Add(
                new AssessmentStatisticItem
                {
                    AssessmentName =
                        assessment.AssessmentName,

                    Average =
                        scores.Count > 0
                            ? Math.Round(
                                scores.Average(), 2)
                            : null,

                    Highest =
                        scores.Count > 0
                            ? scores.Max()
                            : null,

                    Lowest =
                        scores.Count > 0
                            ? scores.Min()
                            : null,

                    Entered =
                        $"{scores.Count}/{students.Count}"
                });
        }

        AssessmentStatisticsGrid.ItemsSource =
            statistics;
    }

    /// <summary>
    /// Resolves the target assessment from a context-menu Tag first, otherwise from the binding
    /// path of the student grid's current cell.
    /// </summary>
    private void DeleteAssessment_Click(
        object sender,
        RoutedEventArgs e)
    {
        long assessmentId;

        // Preferred path: context menu opened from the assessment column
        if (sender is MenuItem menuItem &&
            menuItem.Tag is long id)
        {
            assessmentId = id;
        }
        // Fallback path: selected cell belongs to an assessment column
        else if (StudentsGrid.CurrentCell.Column is
                     DataGridTextColumn textColumn &&
                 textColumn.Binding is System.Windows.Data.Binding binding &&
                 binding.Path?.Path is string bindingPath)
        {
            // Strips the prefix and the trailing bracket, so a path of "Scores[12]" yields 12; the
            // five standard columns bind to other paths and are rejected here.
            const string prefix = "Scores[";

            if (!bindingPath.StartsWith(prefix) ||
                !long.TryParse(
                    bindingPath[prefix.Length..].TrimEnd(']'),
                    out assessmentId))
            {
                System.Windows.MessageBox.Show(
                    "The selected column is not an assessment.");

                return;
            }
        }
        else
        {
            System.Windows.MessageBox.Show(
                "Please select a cell in the assessment column first.",
                "No Assessment Selected",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return;
        }

        DeleteAssessment(assessmentId);
    }

    /// <summary>
    /// Uses the same id resolution as delete, then opens AddAssessmentWindow filled from the cached
    /// assessment and writes the edited name, weight and scoring type back.
    /// </summary>
    private void EditAssessment_Click(
        object sender,
        RoutedEventArgs e)
    {
        long assessmentId;

        // Preferred path: context menu opened from the assessment column
        if (sender is MenuItem menuItem &&
            menuItem.Tag is long id)
        {
            assessmentId = id;
        }
        // Fallback path: selected cell belongs to an assessment column
        else if (StudentsGrid.CurrentCell.Column is
                     DataGridTextColumn textColumn &&
                 textColumn.Binding is System.Windows.Data.Binding binding &&
                 binding.Path?.Path is string bindingPath)
        {
            const string prefix = "Scores[";

            if (!bindingPath.StartsWith(prefix) ||
                !long.TryParse(
                    bindingPath[prefix.Length..].TrimEnd(']'),
                    out assessmentId))
            {
                System.Windows.MessageBox.Show(
                    "The selected column is not an assessment.");

                return;
            }
        }
        else
        {
            System.Windows.MessageBox.Show(
                "Please select a cell in the assessment column first.",
                "No Assessment Selected",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return;
        }

        var existingAssessment = _currentAssessments.FirstOrDefault(
            a => a.Id == assessmentId);

        if (existingAssessment is null)
            return;

        var window = new AddAssessmentWindow(existingAssessment)
        {
            Owner = this,
            Title = "Edit Assessment"
        };

        if (window.ShowDialog() != true)
            return;

        try
        {
            _assessmentService.UpdateAssessment(
                assessmentId,
                window.AssessmentName,
                window.AssessmentWeight,
                window.ScoringType);

            // Reloading carries a changed weight into the column header and every student's total.
            if (_selectedOfferingId is long selectedOffering)
                RefreshCourseGrid(selectedOffering);

            System.Windows.MessageBox.Show(
                "Assessment updated successfully.");
        }
        catch (SqliteException exception)
            when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // As when adding, SQLite's constraint-violation code is reported as a name clash
            // within the course.
            System.Windows.MessageBox.Show(
                "An assessment with this name already exists for this course.",
                "Duplicate Assessment",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch (System.Exception exception)
        {
            System.Windows.MessageBox.Show(
                exception.Message,
                "Edit Assessment Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The lookup order differs from the other handlers: Tag, then the assessment open in the right
    /// panel, then the current cell. The range [7..^1] drops the seven characters of "Scores[" and
    /// the closing bracket.
    /// </summary>
    private void ManageQuestions_Click(object sender, RoutedEventArgs e)
    {
        long assessmentId;

        if (sender is MenuItem menuItem && menuItem.Tag is long tagAssessmentId)
        {
            assessmentId = tagAssessmentId;
        }
        else if (_selectedAssessmentId is long selectedAssessmentId)
        {
            assessmentId = selectedAssessmentId;
        }
        else if (StudentsGrid.CurrentCell.Column is DataGridTextColumn textColumn &&
            textColumn.Binding is System.Windows.Data.Binding binding &&
            binding.Path?.Path is string bindingPath &&
            bindingPath.StartsWith("Scores[") &&
            long.TryParse(bindingPath[7..^1], out assessmentId))
        {
            // assessmentId has been set successfully.
        }
        else
        {
            System.Windows.MessageBox.Show(
                "Please select an assessment cell first.",
                "No Assessment Selected",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return;
        }

        if (_selectedOfferingId is not long offeringId)
        {
            System.Windows.MessageBox.Show(
                "Please select a course first.",
                "No Course Selected",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return;
        }

        // Read from the service rather than the cached list, so the scoring-type check uses stored
        // data.
        var assessment = _assessmentService.GetAssessment(assessmentId);

        if (assessment is null || assessment.ScoringType != "question")
        {
            System.Windows.MessageBox.Show(
                "Questions can only be managed for question-based assessments.");

            return;
        }

        var offering = _offeringService.GetOffering(offeringId);

        if (offering is null)
        {
            System.Windows.MessageBox.Show(
                "Could not find the selected course.");

            return;
        }

        // The dialog gets the whole offering and the auth token and blocks until closed, after
        // which questions and weights are reloaded below.
        var window = new ManageQuestionsWindow(
            assessmentId,
            offering,
            AuthToken)
        {
            Owner = this
        };

        window.ShowDialog();

        // Refresh score columns and question-based assessment totals.
        RefreshCourseGrid(_selectedOfferingId.Value);

        // If this assessment is open in the right panel, refresh that panel.
        if (_selectedAssessmentId == assessmentId)
        {
            // A MenuItem built only to carry the id in Tag drives the first branch of
            // OpenScoreEntry_Click, which rebuilds the question columns, totals and statistics.
            OpenScoreEntry_Click(
                new MenuItem { Tag = assessmentId },
                new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Reads the AssessmentColumnHeader stored as the clicked column's header to pick an
    /// assessment. While the right panel shows score entry, it opens the clicked assessment's
    /// score entry there; otherwise it sets only the selected id and the title text.
    /// </summary>
    private void AssessmentHeader_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (sender is not DataGridColumnHeader header)
            return;

        if (header.Column.Header
            is not AssessmentColumnHeader assessmentHeader)
        {
            return;
        }

        long assessmentId = assessmentHeader.AssessmentId;

        var assessment =
            _assessmentService.GetAssessment(assessmentId);

        if (assessment is null)
            return;

        if (RightPanel.Visibility == Visibility.Visible && !_isAttendanceEntry)
        {
            // Reloads the panel with the clicked assessment's rows, so Save never writes the rows
            // of the one open before under this id.
            OpenScoreEntry_Click(
                new MenuItem { Tag = assessmentId },
                new RoutedEventArgs());

            return;
        }

        _selectedAssessmentId = assessmentId;

        SelectedAssessmentTitle.Text =
            assessment.AssessmentName;
    }

    /// <summary>
    /// Opens the right panel for one assessment in one of two layouts. The "assessment" scoring
    /// type gets a single editable Score column over rows from the score service; any other type is
    /// handled as question-based, with one editable column per question, a read-only Total and
    /// per-question statistics.
    /// </summary>
    private void OpenScoreEntry_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Cleared first so that Save writes scores even when the panel was last showing
        // attendance.
        _isAttendanceEntry = false;
        long assessmentId;

        // Preferred path: triggered from the assessment column context menu
        if (sender is MenuItem menuItem &&
            menuItem.Tag is long id)
        {
            assessmentId = id;
        }
        // Fallback path: use the currently selected assessment cell
        else if (
            StudentsGrid.CurrentCell.Column is
                DataGridTextColumn textColumn &&
            textColumn.Binding is
                System.Windows.Data.Binding binding &&
            binding.Path?.Path is string bindingPath &&
            bindingPath.StartsWith("Scores[") &&
            long.TryParse(
                bindingPath[7..^1],
                out assessmentId))
        {
            // assessmentId has been set successfully.
        }
        else
        {
            System.Windows.MessageBox.Show(
                "Please select an assessment cell first.",
                "No Assessment Selected",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return;
        }

        // Only assessments of the loaded course are found; any other id returns without opening
        // the panel.
        var assessment =
            _currentAssessments.FirstOrDefault(
                a => a.Id == assessmentId);

        if (assessment is null)
            return;

        _selectedAssessmentId = assessmentId;

        RightPanel.Visibility = Visibility.Visible;
        SelectedAssessmentTitle.Text =
            assessment.AssessmentName;

        SaveEntryButton.Content =
            "Save Scores";
        
        AssessmentScoresGrid.Columns.Clear();

        AssessmentScoresGrid.Columns.Add(
            new DataGridTextColumn
            {
                Header = "Student Number",
                Binding = new System.Windows.Data.Binding(
                    "StudentNumber"),
                IsReadOnly = true,
                Width = 110
            });

        AssessmentScoresGrid.Columns.Add(
            new DataGridTextColumn
            {
                Header = "Student Name",
                Binding = new System.Windows.Data.Binding(
                    "FullName"),
                IsReadOnly = true,
                Width = new DataGridLength(
                    1,
                    DataGridLengthUnitType.Star)
            });

        // Regular assessments use one editable score column.
        if (assessment.ScoringType == "assessment")
        {
            // Plain assessments have no per-question statistics, so any left from a question-based
            // assessment are cleared.
            RightAssessmentStatisticsGrid.ItemsSource = null;
            AssessmentScoresGrid.Columns.Add(
                new DataGridTextColumn
                {
                    Header = "Score",
                    Binding = new System.Windows.Data.Binding("Score"),
                    Width = 80
                });

            var scoreRows =
                _assessmentScoreService.GetAssessmentScores(assessmentId);

            AssessmentScoresGrid.ItemsSource =
                scoreRows;

            return;
        }

        var questionService = new AssessmentQuestionService();
        var questions = questionService.GetQuestions(assessmentId);

        // Question-based assessments use one editable column per question.
        foreach (var question in questions)
        {
            // Header like "Q2 (25%)"; the binding indexes the row's Scores by question id, which
            // is the "Scores[" prefix that CellEditEnding looks for.
            AssessmentScoresGrid.Columns.Add(
                new DataGridTextColumn
                {
                    Header =
                        $"Q{question.QuestionNumber} ({question.QuestionWeight}%)",
                    Binding =
                        new System.Windows.Data.Binding(
                            $"Scores[{question.Id}]"),
                    Width = 90
                });
        }

        AssessmentScoresGrid.Columns.Add(
            new DataGridTextColumn
            {
                Header = "Total",
                Binding = new System.Windows.Data.Binding("Total"),
                IsReadOnly = true,
                Width = 80
            });

        // Weights keyed by question id for CalculateTotal; ToDictionary throws if two questions
        // share an id.
        var questionWeights = questions.ToDictionary(
            q => q.Id,
            q => q.QuestionWeight);

        var questionScoreRows =
            _assessmentQuestionScoreService.GetQuestionScores(
                assessmentId);

        // Totals are computed in memory from the loaded question scores before the rows are shown.
        foreach (var row in questionScoreRows)
        {
            row.Total = row.CalculateTotal(
                questionWeights);
        }

        AssessmentScoresGrid.ItemsSource =
            questionScoreRows;

        var questionStatistics =
            new List<AssessmentStatisticItem>();

        foreach (var question in questions)
        {
            // Only non-null scores count, so Entered shows how many rows have an answer for that
            // question, e.g. "20/24".
            var scores = questionScoreRows
                .Where(student =>
                    student.Scores.TryGetValue(
                        question.Id,
                        out var value) &&
                    value is not null)
                .Select(student =>
                    student.Scores[question.Id]!.Value)
                .ToList();

            questionStatistics.Add(
                CreateStatistic(
                    $"Q{question.QuestionNumber}",
                    scores,
                    questionScoreRows.Count));
        }

        RightAssessmentStatisticsGrid.ItemsSource =
            questionStatistics;
    }

    /// <summary>
    /// Keeps the question-based panel current while typing: after a question cell is committed it
    /// recomputes that row's Total and rebuilds all per-question statistics. Attendance mode,
    /// cancelled edits, non-question rows and the fixed columns return early.
    /// </summary>
    private void AssessmentScoresGrid_CellEditEnding(
        object sender,
        DataGridCellEditEndingEventArgs e)
    {
        if (_selectedAssessmentId is null)
            return;

        if (e.EditAction != DataGridEditAction.Commit)
            return;

        // Plain assessment rows are AssessmentScoreRow objects and have no live total, so they
        // stop here.
        if (e.Row.Item is not AssessmentQuestionScoreRow student)
            return;

        if (e.Column is not DataGridTextColumn textColumn ||
            textColumn.Binding is not
                System.Windows.Data.Binding binding)
        {
            return;
        }

        string? bindingPath = binding.Path?.Path;

        if (bindingPath is null ||
            !bindingPath.StartsWith("Scores["))
        {
            return;
        }

        try
        {
            // Questions are reloaded on every edit so the weights used match what is stored.
            var questionService =
                new AssessmentQuestionService();

            var questions =
                questionService.GetQuestions(
                    _selectedAssessmentId.Value);

            var questionWeights =
                questions.ToDictionary(
                    q => q.Id,
                    q => q.QuestionWeight);

            // Commit the edited cell value into the row's Scores.
            if (e.EditingElement is System.Windows.Controls.TextBox editBox)
            {
                // CellEditEnding fires before the binding writes the typed text back to the row,
                // which is why the source is updated by hand here.
                editBox
                    .GetBindingExpression(
                        System.Windows.Controls.TextBox.TextProperty)
                    ?.UpdateSource();
            }

            // Run after WPF has applied the dictionary update.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // This code runs after the handler has returned, so its errors are caught inside
                // the callback; the outer catch cannot see them.
                try
                {
                    student.Total =
                        student.CalculateTotal(
                            questionWeights);

                    // Statistics are rebuilt from every row in the panel, not only the edited one.
                    var currentRows =
                        AssessmentScoresGrid.ItemsSource
                        .Cast<AssessmentQuestionScoreRow>()
                        .ToList();

                    var questionStatistics =
                        new List<AssessmentStatisticItem>();

                    foreach (var question in questions)
                    {
                        var scores = currentRows
                            .Where(row =>
                                row.Scores.TryGetValue(
                                    question.Id,
                                    out var score) &&
                                score is not null)
                            .Select(row =>
                                row.Scores[question.Id]!.Value)
                            .ToList();

                        questionStatistics.Add(
                            CreateStatistic(
                                $"Q{question.QuestionNumber}",
                                scores,
                                currentRows.Count));
                    }

                    RightAssessmentStatisticsGrid.ItemsSource =
                        questionStatistics;
                }
                catch (Exception exception)
                {
                    System.Windows.MessageBox.Show(
                        exception.ToString(),
                        "Score Calculation Error");
                }
            }));
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                exception.ToString(),
                "Score Entry Error");
        }
    }

    /// <summary>
    /// Save for both panel modes. Each branch first commits any cell and row edit still in
    /// progress, so the bound objects hold the typed values before they are read; if either commit
    /// fails, the save stops before anything is written.
    /// </summary>
    private void SaveScores_Click(object sender, RoutedEventArgs e)
    {
        if (_isAttendanceEntry)
        {
            try
            {
                bool committedCell =
                    AssessmentScoresGrid.CommitEdit(
                        DataGridEditingUnit.Cell,
                        true);
                bool committedRow =
                    AssessmentScoresGrid.CommitEdit(
                        DataGridEditingUnit.Row,
                        true);

                if (!committedCell || !committedRow)
                {
                    System.Windows.MessageBox.Show(
                        "Please correct the attendance value before saving.",
                        "Invalid Attendance",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var entries =
                    AssessmentScoresGrid.ItemsSource
                    .Cast<AttendanceEntryRow>()
                    .ToList();

                // Attendance mode can only be entered with a course selected, which the
                // null-forgiving operator relies on.
                int totalClasses =
                    _attendanceService.GetTotalClasses(
                        _selectedOfferingId!.Value);

                // Every entry is checked against the course's class count before any is saved, so
                // one bad value blocks the whole save; e.g. with 14 classes an entry of 15 is
                // rejected and nothing is written.
                foreach (var entry in entries)
                {
                    if (entry.AttendedClasses is < 0 ||
                        entry.AttendedClasses > totalClasses)
                    {
                        System.Windows.MessageBox.Show(
                            $"Invalid attendance for {entry.FullName}. " +
                            $"Enter a value between 0 and {totalClasses}.",
                            "Invalid Attendance",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                }

                _attendanceService.SaveAttendanceEntries(
                    _selectedOfferingId.Value,
                    entries);

                // Reloading carries the new attendance into totals and letter grades.
                RefreshCourseGrid(_selectedOfferingId.Value);

                System.Windows.MessageBox.Show(
                    "Attendance saved successfully.",
                    "Save Attendance",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                System.Windows.MessageBox.Show(
                    exception.Message,
                    "Save Attendance Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            return;
        }

        // Score mode needs an open assessment; this is null after ResetRightPanel.
        if (_selectedAssessmentId is null)
        {
            System.Windows.MessageBox.Show(
                "Open an assessment first.");

            return;
        }

        try
        {
            bool committedCell =
                AssessmentScoresGrid.CommitEdit(
                    DataGridEditingUnit.Cell,
                    true);

            bool committedRow =
                AssessmentScoresGrid.CommitEdit(
                    DataGridEditingUnit.Row,
                    true);

            if (!committedCell || !committedRow)
            {
                System.Windows.MessageBox.Show(
                    "Please correct the invalid score before saving.",
                    "Invalid Score",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The stored scoring type decides which row type the panel's ItemsSource is cast to,
            // matching the layout OpenScoreEntry_Click chose from the same field.
            var assessment =
                _assessmentService.GetAssessment(
                    _selectedAssessmentId.Value);

            if (assessment is null)
                return;

            if (assessment.ScoringType == "question")
            {
                var rows =
                    AssessmentScoresGrid.ItemsSource
                    .Cast<AssessmentQuestionScoreRow>()
                    .ToList();

                // Question rows are saved as they stand, while plain score rows are saved together
                // with the assessment id.
                _assessmentQuestionScoreService.SaveQuestionScores(rows);
            }
            else
            {
                var rows =
                    AssessmentScoresGrid.ItemsSource
                    .Cast<AssessmentScoreRow>()
                    .ToList();

                _assessmentScoreService.SaveAssessmentScores(
                    rows,
                    _selectedAssessmentId.Value);
            }

            // Reloading carries the saved scores into totals, grades and statistics.
            if (_selectedOfferingId is long offeringId)
            {
                RefreshCourseGrid(offeringId);
            }

            // Refresh calculated totals for question-based assessments
            if (assessment.ScoringType == "question")
            {
                // Reopening the panel reloads question scores from storage and recalculates their
                // totals and statistics.
                OpenScoreEntry_Click(
                    new MenuItem
                    {
                        Tag = _selectedAssessmentId.Value
                    },
                    new RoutedEventArgs());
            }

            System.Windows.MessageBox.Show(
                "Scores saved successfully.",
                "Save Scores",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (System.Exception exception)
        {
            System.Windows.MessageBox.Show(
                exception.Message,
                "Save Scores Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Switches the right panel to attendance mode: clearing _selectedAssessmentId makes
    /// CellEditEnding ignore edits, and the Save button label changes to match. One editable column
    /// holds the classes attended by each student.
    /// </summary>
    private void OpenAttendanceEntry_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_selectedOfferingId is null)
        {
            System.Windows.MessageBox.Show(
                "Please select a course first.",
                "No Course Selected",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        _isAttendanceEntry = true;

        RightPanel.Visibility = Visibility.Visible;
        _selectedAssessmentId = null;
        RightAssessmentStatisticsGrid.ItemsSource = null;

        var entries =
            _attendanceService.GetAttendanceEntries(
                _selectedOfferingId.Value);

        SelectedAssessmentTitle.Text = "Attendance Entry";
        SaveEntryButton.Content = "Save Attendance";

        AssessmentScoresGrid.Columns.Clear();

        AssessmentScoresGrid.Columns.Add(
            new DataGridTextColumn
            {
                Header = "Student Number",
                Binding = new System.Windows.Data.Binding("StudentNumber"),
                IsReadOnly = true,
                Width = 110
            });

        AssessmentScoresGrid.Columns.Add(
            new DataGridTextColumn
            {
                Header = "Student Name",
                Binding = new System.Windows.Data.Binding("FullName"),
                IsReadOnly = true,
                Width = new DataGridLength(
                    1,
                    DataGridLengthUnitType.Star)
            });

        AssessmentScoresGrid.Columns.Add(
            new DataGridTextColumn
            {
                Header = "Classes Attended",
                Binding = new System.Windows.Data.Binding(
                    "AttendedClasses"),
                Width = 100
            });

        // SaveScores_Click later casts this ItemsSource back to AttendanceEntryRow.
        AssessmentScoresGrid.ItemsSource = entries;
    }

    private void AttendanceSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedOfferingId is null)
        {
            System.Windows.MessageBox.Show(
                "Please select a course first.",
                "No Course Selected",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        var window = new AttendanceSettingsWindow(
            _selectedOfferingId.Value)
        {
            Owner = this
        };

        // Reloads only on a true dialog result, which brings any new attendance weight into the
        // column header and the totals.
        if (window.ShowDialog() == true)
        {
            RefreshCourseGrid(_selectedOfferingId.Value);
        }
    }

    /// <summary>
    /// Finds the student through the shared context menu: PlacementTarget is the Letter Grade cell
    /// that was right-clicked, and its DataContext is the student row. The current letter grade
    /// fills the dialog, and after the chosen grade is stored a reload shows it.
    /// </summary>
    private void ManualGrade_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem)
            return;

        if (menuItem.Parent is not ContextMenu contextMenu)
            return;

        if (contextMenu.PlacementTarget is not DataGridCell cell)
            return;

        if (cell.DataContext is not StudentItem student)
            return;

        if (_selectedOfferingId is null)
            return;

        var window =
            new ManualGradeWindow(student.LetterGrade)
            {
                Owner = this
            };

        if (window.ShowDialog() != true)
            return;

        _studentService.SaveManualGrade(
            _selectedOfferingId.Value,
            student.StudentNumber,
            window.SelectedGrade);

        RefreshCourseGrid(_selectedOfferingId.Value);
    }

    /// <summary>
    /// One context menu is shared by every cell of the Letter Grade column, index 2, through a cell
    /// style; its handlers use PlacementTarget to learn which row was clicked.
    /// </summary>
    private void SetupManualGradeContextMenu()
    {
        var contextMenu = new ContextMenu();

        var manualGradeItem =
            new MenuItem
            {
                Header = "Manual Grade"
            };

        manualGradeItem.Click += ManualGrade_Click;

        var resetGradeItem =
            new MenuItem
            {
                Header = "Reset to Automatic Grade"
            };

        resetGradeItem.Click += ResetManualGrade_Click;

        contextMenu.Items.Add(manualGradeItem);
        contextMenu.Items.Add(resetGradeItem);

        var cellStyle =
            new System.Windows.Style(typeof(DataGridCell));

        cellStyle.Setters.Add(
            new System.Windows.Setter(
                ContextMenuService.ContextMenuProperty,
                contextMenu));

        StudentsGrid.Columns[2].CellStyle = cellStyle;
    }

    /// <summary>
    /// Removes a stored manual grade so the next reload assigns the automatic, curve-based grade;
    /// for a student without one it shows a message and changes nothing.
    /// </summary>
    private void ResetManualGrade_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem)
            return;

        if (menuItem.Parent is not ContextMenu contextMenu)
            return;

        if (contextMenu.PlacementTarget
            is not DataGridCell cell)
        {
            return;
        }

        if (cell.DataContext is not StudentItem student)
            return;

        if (_selectedOfferingId is null)
            return;

        if (!student.IsManualGrade)
        {
            System.Windows.MessageBox.Show(
                "This student does not have a manual grade.");

            return;
        }

        _studentService.ResetManualGrade(
            _selectedOfferingId.Value,
            student.StudentNumber);

        RefreshCourseGrid(
            _selectedOfferingId.Value);
    }

    /// <summary>
    /// Returns the right panel to its closed, empty state and clears both mode fields, so Save has
    /// nothing to act on until a panel is opened again.
    /// </summary>
    public void ResetRightPanel()
    {
        _selectedAssessmentId = null;
        _isAttendanceEntry = false;
        SelectedAssessmentTitle.Text = "";
        SaveEntryButton.Content = "Save Scores";

        AssessmentScoresGrid.ItemsSource = null;
        AssessmentScoresGrid.Columns.Clear();

        RightAssessmentStatisticsGrid.ItemsSource = null;

        RightPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds a statistic for question scores: average rounded to two places, highest, lowest and
    /// an "entered/total" count. E.g. scores 6, 8 and 9 among 5 rows give 7.67, 9, 6 and "3/5". All
    /// three figures are null for an empty list.
    /// </summary>
    private AssessmentStatisticItem CreateStatistic(
        string name,
        List<decimal> scores,
        int totalStudents)
    {
        return new AssessmentStatisticItem
        {
            AssessmentName = name,
            Average = scores.Count > 0
                ? Math.Round(scores.Average(), 2)
                : null,
            Highest = scores.Count > 0
                ? scores.Max()
                : null,
            Lowest = scores.Count > 0
                ? scores.Min()
                : null,
            Entered = $"{scores.Count}/{totalStudents}"
        };
    }

    /// <summary>
    /// Lists students with no usable Midterm score as eligible for a makeup. The assessment is
    /// found by name alone, trimmed and case-insensitive, and the first match wins.
    /// </summary>
    private void MakeupList_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedOfferingId is not long offeringId)
        {
            System.Windows.MessageBox.Show(
                "Please select a course first.",
                "No Course Selected",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        var assessments =
            _assessmentService.GetAssessments(offeringId);

        var midterm = assessments.FirstOrDefault(a =>
            string.Equals(
                a.AssessmentName.Trim(),
                "Midterm",
                StringComparison.OrdinalIgnoreCase));

        if (midterm is null)
        {
            System.Windows.MessageBox.Show(
                "No Midterm assessment was found.",
                "Assessment Not Found",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // Reload so the check reads scores just fetched from storage rather than whatever the grid
        // last showed.
        RefreshCourseGrid(offeringId);

        // A missing key, null or whitespace counts as absent; any other text, numeric or not,
        // counts as taken.
        var absentees = StudentsGrid.ItemsSource
            .Cast<StudentItem>()
            .Where(student =>
                !student.Scores.TryGetValue(midterm.Id, out var score) ||
                string.IsNullOrWhiteSpace(score))
            .ToList();

        var dialog = new ExamEligibilityWindow(
            "Makeup Exam Eligible Students",
            absentees)
        {
            Owner = this
        };

        dialog.ShowDialog();
    }

    private void ResitList_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedOfferingId is not long offeringId)
        {
            System.Windows.MessageBox.Show(
                "Please select a course first.",
                "No Course Selected",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Reload first so letter grades, manual ones included, are current before filtering.
        RefreshCourseGrid(offeringId);

        // Keeps students whose grade trims to "F" in any case; a null or empty grade never
        // matches.
        var fGradeStudents = StudentsGrid.ItemsSource
            .Cast<StudentItem>()
            .Where(student =>
                string.Equals(
                    student.LetterGrade?.Trim(),
                    "F",
                    StringComparison.OrdinalIgnoreCase))
            .ToList();

        var dialog = new ExamEligibilityWindow(
            "Resit Exam Eligible Students",
            fGradeStudents)
        {
            Owner = this
        };

        dialog.ShowDialog();
    }

    private void GradeCurveSettings_Click(
    object sender,
    System.Windows.RoutedEventArgs e)
    {
        if (_selectedOfferingId is not long offeringId)
        {
            System.Windows.MessageBox.Show(
                "Please select a course first.",
                "Grade Curve Settings",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return;
        }

        var dialog = new GradeCurveSettingsWindow(offeringId)
        {
            Owner = this
        };

        // The grid is reloaded whether the dialog was saved or cancelled.
        dialog.ShowDialog();

        // Recalculate letter grades immediately
        RefreshCourseGrid(offeringId);
    }

    /// <summary>
    /// An async void click handler, so sync errors must be caught here because nothing awaits it.
    /// The clicked menu item is disabled while the sync runs, so it cannot be started twice, and
    /// the finally block enables it again even after a failure. A false result shows no message.
    /// </summary>
    private async void SyncOffering_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedOfferingId is not long offeringId)
        {
            System.Windows.MessageBox.Show(
                "Please select a course first.",
                "Sync",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        var menuItem = sender as MenuItem;

        try
        {
            if (menuItem is not null)
                menuItem.IsEnabled = false;

            var success =
                await _syncService.SyncOfferingAsync(offeringId, AuthToken);

            if (success)
            {
                System.Windows.MessageBox.Show(
                    "Course synchronized successfully.",
                    "Sync",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                exception.Message,
                "Sync Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            if (menuItem is not null)
                menuItem.IsEnabled = true;
        }
    }
}
