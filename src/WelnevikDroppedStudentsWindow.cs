/*
 * Lists dropped students as "number - name" lines and reports two choices to the caller. Only the
 * Remove Students button sets RemoveDroppedStudents and closes with a true result; closing the
 * window any other way leaves it false. ApplyToRemaining reads the checkbox directly, and it can
 * still be read after the dialog has closed.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace GradeManagerWpf
{
    public partial class WelnevikDroppedStudentsWindow : Window
    {
        public bool RemoveDroppedStudents { get; private set; }

        public bool ApplyToRemaining =>
            ApplyToRemainingCheckBox.IsChecked == true;

        public WelnevikDroppedStudentsWindow(
            List<(string StudentNumber, string StudentName)> students)
        {
            InitializeComponent();

            DroppedStudentsList.ItemsSource =
                students
                    .Select(s =>
                        s.StudentNumber + " - " + s.StudentName)
                    .ToList();
        }

        private void RemoveStudents_Click(
            object sender,
            RoutedEventArgs e)
        {
            RemoveDroppedStudents = true;
            DialogResult = true;
        }
    }
}
