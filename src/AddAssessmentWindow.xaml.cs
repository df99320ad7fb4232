/*
 * A dialog that collects an assessment's name, weight and scoring type. It opens either blank or
 * filled from an existing AssessmentItem. The add button checks the name, then the weight, then
 * the scoring type. The first failure shows a message and leaves the dialog open. Only when all
 * three pass are the public properties set and DialogResult set to true, so callers should read
 * the properties only after ShowDialog returns true.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GradeManagerWpf.Models;
using Microsoft.Data.Sqlite;

namespace GradeManagerWpf;

/// <summary>
/// Interaction logic for AddAssessmentWindow.xaml
/// </summary>
public partial class AddAssessmentWindow : Window
{
    public string AssessmentName { get; private set; } = "";
    public decimal AssessmentWeight { get; private set; }

    public string ScoringType { get; private set; } = "";

    public AddAssessmentWindow()
    {
        InitializeComponent();
    }

    public AddAssessmentWindow(AssessmentItem assessment)
    {
        InitializeComponent();

        // Matches on the displayed Content; if no item matches, FirstOrDefault gives null and
        // nothing is selected.
        AssessmentNameComboBox.SelectedItem = AssessmentNameComboBox.Items
            .Cast<ComboBoxItem>()
            .FirstOrDefault(item => item.Content?.ToString() == assessment.AssessmentName);

        // Written in the current culture so it parses back the same way in AddButton_Click.
        AssessmentWeightInput.Text = assessment.AssessmentWeight.ToString(CultureInfo.CurrentCulture);

        foreach (ComboBoxItem scoringItem in ScoringTypeComboBox.Items)
        {
            if (scoringItem.Tag?.ToString() == assessment.ScoringType)
            {
                ScoringTypeComboBox.SelectedItem = scoringItem;
                break;
            }
        }
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        string assessmentName = (AssessmentNameComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

        if (string.IsNullOrWhiteSpace(assessmentName))
        {
            MessageBox.Show("Enter an assessment name.");
            AssessmentNameComboBox.Focus();
            return;
        }

        // For example, "12.5" under en-US parses to 12.5; both 0 and 100 are accepted.
        if (!decimal.TryParse(
                AssessmentWeightInput.Text,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out decimal assessmentWeight) ||
            assessmentWeight < 0 ||
            assessmentWeight > 100)
        {
            MessageBox.Show("Enter a valid weight between 0 and 100.");
            AssessmentWeightInput.Focus();
            return;
        }

        if (ScoringTypeComboBox.SelectedItem is not ComboBoxItem scoringItem)
        {
            MessageBox.Show("Select a scoring mode.");
            return;
        }

        AssessmentName = assessmentName;
        AssessmentWeight = assessmentWeight;
        // Stores the item's Tag rather than its displayed text, which is what the edit constructor
        // matches on.
        ScoringType = scoringItem.Tag?.ToString() ?? "";
        DialogResult = true;
    }
}
