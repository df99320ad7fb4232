/*
 * Window for editing the questions and weights of one assessment. Questions are loaded into an
 * observable collection bound to the grid. Adding a question writes it to the database at once.
 * Deleting only removes the item from the collection. Save validates the weights and hands the
 * whole collection to SaveQuestions, then closes the window. Matching CLOs opens a modal dialog
 * for the selected question and passes on the offering and the auth token.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GradeManagerWpf.Models;
using GradeManagerWpf.Services;

namespace GradeManagerWpf;

public partial class ManageQuestionsWindow : Window
{
    private readonly long _assessmentId;

    private readonly AssessmentQuestionService _questionService =
        new AssessmentQuestionService();

    /// <summary>
    /// The single list the grid shows and the one Save sends to the service, so grid edits and
    /// add/delete all act on it.
    /// </summary>
    private readonly ObservableCollection<AssessmentQuestionItem> _questions =
        new ObservableCollection<AssessmentQuestionItem>();
    /// <summary>
    /// The offering and the auth token are only forwarded to the CLO matching dialog.
    /// </summary>
    private readonly OfferingItem _offering;
    private readonly string _authToken;

    public ManageQuestionsWindow(
        long assessmentId,
        OfferingItem offering,
        string authToken)
    {
        InitializeComponent();

        _assessmentId = assessmentId;
        _offering = offering;
        _authToken = authToken;

        LoadQuestions();
    }

    private void LoadQuestions()
    {
        var questions =
            _questionService.GetQuestions(
                _assessmentId);

        _questions.Clear();

        foreach (var question in questions)
        {
            _questions.Add(question);
        }

        // The grid is rebound to the same collection object, so reloading keeps later Add and
        // Remove calls visible in the grid.
        QuestionsGrid.ItemsSource =
            _questions;
    }

    private void AddQuestion_Click(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            // The question is stored right away, before any Save. It is then re-read by its new id
            // so the grid holds the stored item; First throws if the id is not found, and that is
            // reported below.
            long newId =
                _questionService.AddQuestion(
                    _assessmentId,
                    0);

            var newQuestion =
                _questionService
                    .GetQuestions(_assessmentId)
                    .First(q => q.Id == newId);

            // The new item is appended at the end of the collection and then selected and scrolled
            // into view.
            _questions.Add(newQuestion);

            QuestionsGrid.SelectedItem =
                newQuestion;

            QuestionsGrid.ScrollIntoView(
                newQuestion);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Add Question Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void DeleteQuestion_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (QuestionsGrid.SelectedItem
            is not AssessmentQuestionItem question)
        {
            MessageBox.Show(
                "Select a question first.",
                "Warning",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        var result =
            MessageBox.Show(
                $"Delete Question {question.QuestionNumber}?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // No database call is made here. The removal only reaches storage through the list that
        // Save passes on.
        _questions.Remove(question);
    }

    private void Save_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Committing the cell and then the row pushes a pending grid edit into the item before
        // validation. Without this, a weight still being typed would be left out of the sum.
        QuestionsGrid.CommitEdit(
            DataGridEditingUnit.Cell,
            true);

        QuestionsGrid.CommitEdit(
            DataGridEditingUnit.Row,
            true);

        if (_questions.Count == 0)
        {
            MessageBox.Show(
                "Please add at least one question.",
                "Warning",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Each weight must lie in 0–100 before the total is checked.
        if (_questions.Any(
            q => q.QuestionWeight < 0 ||
                 q.QuestionWeight > 100))
        {
            MessageBox.Show(
                "Each question weight must be between 0 and 100.",
                "Warning",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // The decimal sum is exact. For example, 33.33 + 33.33 + 33.34 equals 100 and passes,
        // while three weights of 33.33 total 99.99 and are rejected.
        decimal totalWeight =
            _questions.Sum(
                q => q.QuestionWeight);

        if (totalWeight != 100)
        {
            MessageBox.Show(
                $"Question weights must total exactly 100%.\n\nCurrent total: {totalWeight}%",
                "Warning",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        try
        {
            _questionService.SaveQuestions(
                _assessmentId,
                _questions.ToList());

            // The window closes only after a successful save. On failure it stays open with the
            // edits still in place.
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Save Questions Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void MatchCLOs_Click(
    object sender,
    RoutedEventArgs e)
    {
        if (QuestionsGrid.SelectedItem
            is not AssessmentQuestionItem question)
        {
            MessageBox.Show(
                "Please select a question first.",
                "Warning",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // A non-positive Id is treated as not yet stored. The dialog needs a stored id to key the
        // links.
        if (question.Id <= 0)
        {
            MessageBox.Show(
                "Please save the questions before matching CLOs.",
                "Warning",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        var dialog =
            new MatchQuestionClosWindow(
                question.Id,
                question.QuestionNumber,
                _offering,
                _authToken);

        dialog.Owner = this;

        // The dialog is modal with this window as owner, so the grid cannot change while links are
        // being edited.
        dialog.ShowDialog();
    }


    private void Close_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Closing discards unsaved grid edits, but questions added through AddQuestion already
        // exist in the database.
        Close();
    }
}
