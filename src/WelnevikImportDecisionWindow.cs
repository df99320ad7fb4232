/*
 * Asks whether an existing offering's data should be replaced. Only Start From Scratch sets
 * StartFromScratch to true; closing the window any other way keeps the data. ApplyToRemaining
 * reads the checkbox directly.
 */
#nullable disable
using System.Windows;

namespace GradeManagerWpf
{
    public partial class WelnevikImportDecisionWindow : Window
    {
        public bool StartFromScratch { get; private set; }

        public bool ApplyToRemaining =>
            ApplyToRemainingCheckBox.IsChecked == true;

        public WelnevikImportDecisionWindow(string courseDescription)
        {
            InitializeComponent();
            CourseTitle.Text = courseDescription;
        }

        private void StartFromScratch_Click(object sender, RoutedEventArgs e)
        {
            StartFromScratch = true;
            DialogResult = true;
        }
    }
}
