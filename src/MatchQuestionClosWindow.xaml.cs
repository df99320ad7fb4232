/*
 * Dialog that links one question to the offering's learning outcomes. When the window loads, it
 * fetches the latest outcomes from the syllabus service with the auth token and syncs them into
 * the local store for the offering. It then builds the grid from the local copy, ticking the
 * outcomes already linked. The order is: remote fetch, sync, local read, link read. Save collects
 * the ticked ids and replaces the question's links through AssessmentQuestionCloService.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GradeManagerWpf.Models;
using GradeManagerWpf.Services;

namespace GradeManagerWpf;

public partial class MatchQuestionClosWindow : Window
{
    private readonly long _questionId;

    private readonly OfferingItem _offering;

    private readonly string _authToken;

    private readonly CourseSyllabusService
        _syllabusService =
            new CourseSyllabusService();

    private readonly CourseLearningOutcomeService
        _cloService =
            new CourseLearningOutcomeService();

    private readonly AssessmentQuestionCloService
        _mappingService =
            new AssessmentQuestionCloService();

    private readonly ObservableCollection<QuestionCloItem>
        _clos =
            new ObservableCollection<QuestionCloItem>();

    public MatchQuestionClosWindow(
        long questionId,
        int questionNumber,
        OfferingItem offering,
        string authToken)
    {
        InitializeComponent();

        _questionId = questionId;

        _offering = offering;

        _authToken = authToken;

        QuestionTitle.Text =
            $"Question {questionNumber} — " +
            $"Select Learning Outcomes";

        CloGrid.ItemsSource = _clos;

        // Loading is deferred to the Loaded event because the fetch is awaited and a constructor
        // cannot await.
        Loaded += MatchQuestionClosWindow_Loaded;
    }

    /// <summary>
    /// Any exception from the fetch, the sync or the local read is caught here, shown to the user,
    /// and the window is closed. An async void handler has no caller to pass it to.
    /// </summary>
    private async void MatchQuestionClosWindow_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            var clos =
                await _syllabusService
                    .GetLatestLearningOutcomes(
                        _authToken,
                        _offering.CourseCode,
                        _offering.AcademicYear,
                        _offering.Semester);

            // A null result skips the sync. The grid is then filled from whatever outcomes were
            // stored locally before.
            if (clos != null)
            {
                _cloService.SyncLearningOutcomes(
                    _offering.Id,
                    clos);
            }

            LoadLocalCLOs();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "CLO Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            Close();
        }
    }

    private void LoadLocalCLOs()
    {
        var clos =
            _cloService.GetLearningOutcomes(
                _offering.Id);

            // A HashSet gives a constant-time check for each outcome when setting its tick box.
            var mappedCloIds =
            _mappingService
                .GetMappedCloIds(_questionId)
                .ToHashSet();

        _clos.Clear();

        foreach (var clo in clos)
        {
            // The local id is looked up separately for each outcome by offering and outcome
            // number, so the ticks match the ids that the links store.
            long cloId =
                GetCloId(clo.CloNumber);

            _clos.Add(
                new QuestionCloItem
                {
                    Id = cloId,
                    CloNumber = clo.CloNumber,
                    OutcomeText = clo.OutcomeText,
                    IsSelected =
                        mappedCloIds.Contains(cloId)
                });
        }
    }

    private long GetCloId(int cloNumber)
    {
        return _cloService.GetCloId(
            _offering.Id,
            cloNumber);
    }

    private void Save_Click(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            // Commits a pending cell edit so that the last tick box clicked is reflected in
            // IsSelected before the ids are collected.
            CloGrid.CommitEdit(
                DataGridEditingUnit.Cell,
                true);

            // Unticked outcomes are left out. Because SaveMappings replaces the whole set, their
            // existing links are removed.
            var selectedCloIds =
                _clos
                    .Where(clo => clo.IsSelected)
                    .Select(clo => clo.Id)
                    .ToList();

            _mappingService.SaveMappings(
                _questionId,
                selectedCloIds);

            // Setting DialogResult closes the modal window. If saving fails, the window stays open
            // after the error message.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Save Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
