/*
 * Edits the attendance settings of one course offering. On construction it loads the offering's
 * row by id into the text boxes and radio buttons. The radio buttons choose between a limit on
 * missed classes and a minimum attendance, and they enable the matching text box. Saving checks
 * all fields, including the disabled one. It then writes all five values back to the same row,
 * with the mode stored as 1 or 0.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using GradeManagerWpf.Database;

namespace GradeManagerWpf;

/// <summary>
/// Interaction logic for AttendanceSettingsWindow.xaml
/// </summary>
public partial class AttendanceSettingsWindow : Window
{
    private readonly long _offeringId;

    public AttendanceSettingsWindow(long offeringId)
    {
        InitializeComponent();
        _offeringId = offeringId;
        LoadSettings();
    }

    private void LoadSettings()
    {
        using SqliteConnection connection = DatabaseManager.GetConnection();
        using SqliteCommand command = connection.CreateCommand();

        command.CommandText =
        @"
SELECT
    total_classes,
    attendance_weight,
    is_missed_mode,
    max_missed,
    min_attendance
FROM course_offerings
WHERE id = $offeringId;
";

        command.Parameters.AddWithValue("$offeringId", _offeringId);

        using SqliteDataReader reader = command.ExecuteReader();

        // With no row for this id, the window shows a message and closes once it has loaded
        // instead of filling the fields; closing in the constructor would make ShowDialog throw.
        if (!reader.Read())
        {
            MessageBox.Show("Course offering not found.");
            Loaded += (_, _) => Close();
            return;
        }

        TotalClassesTextBox.Text = reader.GetInt32(0).ToString();
        // Formatted in the current culture, which matches the culture-default decimal.TryParse in
        // Save_Click.
        AttendanceWeightTextBox.Text = reader.GetDouble(1).ToString();

        // Only a stored 1 selects missed-class mode; any other value selects minimum attendance.
        bool isMissedMode = reader.GetInt32(2) == 1;

        MissedClassesRadio.IsChecked = isMissedMode;
        MinimumAttendanceRadio.IsChecked = !isMissedMode;

        MaxMissedTextBox.Text = reader.GetInt32(3).ToString();
        MinAttendanceTextBox.Text = reader.GetDouble(4).ToString();

        UpdateNgModeFields();
    }

    private void NgMode_Checked(object sender, RoutedEventArgs e)
    {
        UpdateNgModeFields();
    }

    private void UpdateNgModeFields()
    {
        // Checked handlers wired in XAML can run before the named text boxes are assigned, so the
        // method does nothing until both exist.
        if (MaxMissedTextBox == null || MinAttendanceTextBox == null)
        {
           return;
        }
        // The text box of the unselected mode is disabled but keeps its value.
        MaxMissedTextBox.IsEnabled = MissedClassesRadio.IsChecked == true;
        MinAttendanceTextBox.IsEnabled = MinimumAttendanceRadio.IsChecked == true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // For example, "0" or "-3" is rejected, so at least one class is required.
        if (!int.TryParse(TotalClassesTextBox.Text, out int totalClasses) ||
            totalClasses <= 0)
        {
            MessageBox.Show("Total classes must be a positive whole number.");
            return;
        }

        if (!decimal.TryParse(AttendanceWeightTextBox.Text, out decimal attendanceWeight) ||
            attendanceWeight < 0 ||
            attendanceWeight > 100)
        {
            MessageBox.Show("Attendance weight must be between 0 and 100.");
            return;
        }

        // Both limits are checked whatever the mode, so bad text in a disabled box still blocks
        // saving.
        if (!int.TryParse(MaxMissedTextBox.Text, out int maxMissed) ||
            maxMissed < 0)
        {
            MessageBox.Show("Maximum missed classes must be zero or greater.");
            return;
        }

        if (!decimal.TryParse(MinAttendanceTextBox.Text, out decimal minimumAttendance) ||
            minimumAttendance < 0 ||
            minimumAttendance > 100)
        {
            MessageBox.Show("Minimum attendance must be between 0 and 100.");
            return;
        }

        // If neither radio button is checked, this is false and minimum-attendance mode is saved.
        bool isMissedMode = MissedClassesRadio.IsChecked == true;

        using SqliteConnection connection = DatabaseManager.GetConnection();
        using SqliteCommand command = connection.CreateCommand();

        command.CommandText =
        @"
UPDATE course_offerings
SET
    total_classes = $totalClasses,
    attendance_weight = $attendanceWeight,
    is_missed_mode = $isMissedMode,
    max_missed = $maxMissed,
    min_attendance = $minAttendance
WHERE id = $offeringId;
";

        command.Parameters.AddWithValue("$totalClasses", totalClasses);
        // Decimals are converted to double here, matching the GetDouble reads in LoadSettings.
        command.Parameters.AddWithValue("$attendanceWeight", (double)attendanceWeight);
        command.Parameters.AddWithValue("$isMissedMode", isMissedMode ? 1 : 0);
        command.Parameters.AddWithValue("$maxMissed", maxMissed);
        command.Parameters.AddWithValue("$minAttendance", (double)minimumAttendance);
        command.Parameters.AddWithValue("$offeringId", _offeringId);

        command.ExecuteNonQuery();

        // Tells the caller that the row was updated.
        DialogResult = true;
        Close();
    }
}
