/*
 * Modal dialog for picking one of five letter grades. The choice is returned through SelectedGrade
 * together with a true DialogResult.
 */
using System.Windows;

namespace GradeManagerWpf;

public partial class ManualGradeWindow : Window
{
    /// <summary>
    /// Stays empty unless Save runs with a selection.
    /// </summary>
    public string SelectedGrade { get; private set; } = "";

    public ManualGradeWindow(string? currentGrade = null)
    {
        InitializeComponent();

        // Set available grade options
        GradeComboBox.ItemsSource = new[] { "S", "U", "W", "I", "D" };

        // Set current grade if provided, otherwise default to "S"
        GradeComboBox.SelectedItem = 
            currentGrade == "S" || currentGrade == "U" || currentGrade == "W" || 
            currentGrade == "I" || currentGrade == "D" 
            ? currentGrade : "S";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // If no string item is selected, nothing happens and the window stays open.
        if (GradeComboBox.SelectedItem is string selectedGrade)
        {
            SelectedGrade = selectedGrade;
            DialogResult = true;
            Close();
        }
    }
}
