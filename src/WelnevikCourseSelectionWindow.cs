/*
 * Shows the retrieved courses in a grid with a tick box per row and returns the ticked ones. The
 * grid is bound to the caller's own list, so ticking a box writes IsSelected on those objects.
 * Import Selected gathers them into SelectedCourses and closes with a true result only if at least
 * one is ticked.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace GradeManagerWpf
{
    public partial class WelnevikCourseSelectionWindow : Window
    {
        public List<WelnevikCourseItem> SelectedCourses { get; private set; }
            = new List<WelnevikCourseItem>();

        public WelnevikCourseSelectionWindow(string academicYear,
                                         string semester,
                                         List<WelnevikCourseItem> courses)
        {
            InitializeComponent();

            SemesterText.Text = academicYear + " - " + semester;
            CoursesGrid.ItemsSource = courses;
        }

        private void ImportSelected_Click(object sender, RoutedEventArgs e)
        {
            var courses = CoursesGrid.ItemsSource as List<WelnevikCourseItem>;

            if (courses == null)
                return;

            SelectedCourses = courses
                .Where(c => c.IsSelected)
                .ToList();

            // Returning without setting DialogResult keeps the dialog open so the user can tick a
            // course.
            if (SelectedCourses.Count == 0)
            {
                MessageBox.Show(
                    "Please select at least one course.",
                    "No Courses Selected"
                );
                return;
            }

            DialogResult = true;
        }
    }
}
