/*
 * Shows a list of students, built by the caller, in a grid under a title from the caller. No
 * filtering is done here.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using GradeManagerWpf.Models;

namespace GradeManagerWpf;

/// <summary>
/// Interaction logic for ExamEligibilityWindow.xaml
/// </summary>
public partial class ExamEligibilityWindow : Window
{
    public ExamEligibilityWindow(
        string title,
        List<StudentItem> students)
    {
        InitializeComponent();

        Title = title;
        // The list is bound as given. A List does not raise change notifications, so later edits
        // to it will not refresh the grid.
        EligibilityStudentsGrid.ItemsSource = students;
    }
}
