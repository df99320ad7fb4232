/*
 * Lets a user shape a curve of minimum scores for one course offering's letter grades, then save
 * it. LoadSettings fills the N1/N2 boxes, the end-grade combo and one adjustment row per non-F
 * grade from the stored settings, then computes once. Every input handler ends in
 * RecalculateThresholds, which writes AdjustedThreshold on the shared _adjustments rows and then
 * redraws the chart from those same rows. Save rebuilds a settings object from the boxes, _offset
 * and the rows and hands it to the service.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GradeManagerWpf.Models;
using GradeManagerWpf.Services;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace GradeManagerWpf;

public partial class GradeCurveSettingsWindow : Window
{
    private readonly GradeCurveService _gradeCurveService = new();
    private readonly LetterGradeService _letterGradeService = new();
    /// <summary>
    /// One row per non-F grade; later code finds rows with First by LetterGrade, so every grade the
    /// service returns must have a row here or First throws.
    /// </summary>
    private readonly ObservableCollection<GradeCurveAdjustmentItem> _adjustments = new();
    private readonly PlotModel _curvePlotModel = new();
    private readonly long _offeringId;
    /// <summary>
    /// Whole-curve shift in points, added to every curved threshold; it is loaded from settings and
    /// reset to 0 when the end grade changes.
    /// </summary>
    private int _offset;
    /// <summary>
    /// True while code sets controls, because those sets raise TextChanged and SelectionChanged;
    /// without it a recalculation would run on half-loaded values, such as a new N1 with the old
    /// N2.
    /// </summary>
    private bool _suspendRecalculation;

    public GradeCurveSettingsWindow(long offeringId)
    {
        InitializeComponent();
        _offeringId = offeringId;
        CurveChart.Model = _curvePlotModel;
        LoadSettings();
    }

    private void LoadSettings()
    {
        _suspendRecalculation = true;

        var settings = _gradeCurveService.GetSettings(_offeringId);
        _offset = settings.Offset;
        N1TextBox.Text = settings.N1.ToString(CultureInfo.InvariantCulture);
        N2TextBox.Text = settings.N2.ToString(CultureInfo.InvariantCulture);

        var distributedGrades = _letterGradeService.GetAllLetterGrades()
            .Where(g => g.LetterGrade != "F")
            .ToList();

        DistributionEndComboBox.ItemsSource = distributedGrades
            .Select(g => g.LetterGrade)
            .ToList();
        // A stored end grade missing from the list falls back to "D"; if "D" is missing too,
        // nothing is selected and RecalculateThresholds returns early.
        DistributionEndComboBox.SelectedItem = distributedGrades.Any(g => g.LetterGrade == settings.DistributionEndGrade)
            ? settings.DistributionEndGrade
            : "D";

        foreach (var grade in distributedGrades)
        {
            // Grades with no stored offset start with an adjustment of 0.
            _adjustments.Add(new GradeCurveAdjustmentItem
            {
                LetterGrade = grade.LetterGrade,
                OriginalMinimum = grade.MinimumScore,
                Adjustment = settings.GradeOffsets.TryGetValue(grade.LetterGrade, out var adjustment) ? adjustment : 0,
            });
        }

        AdjustmentsList.ItemsSource = _adjustments;
        _suspendRecalculation = false;
        RecalculateThresholds();
    }

    private void RecalculateThresholds()
    {
        if (_suspendRecalculation)
        {
            return;
        }

        // Unparsable text, such as an empty box, or no selection leaves the previous thresholds
        // and chart unchanged.
        if (!decimal.TryParse(N1TextBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var n1)
            || !decimal.TryParse(N2TextBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var n2)
            || DistributionEndComboBox.SelectedItem is not string endGrade)
        {
            return;
        }

        // Zero or negative exponents are rejected; an N1 of 0 would divide by zero in 1/n1.
        if (n1 <= 0m || n2 <= 0m)
        {
            return;
        }

        // The service curves the settings these controls describe, so the preview shows the same
        // thresholds that grading will use, rounded as it rounds them.
        var thresholds = _gradeCurveService.GetAdjustedThresholds(CreateSettings(n1, n2, endGrade));

        foreach (var adjustmentItem in _adjustments)
        {
            adjustmentItem.AdjustedThreshold = thresholds[adjustmentItem.LetterGrade];
        }

        // Regenerates the list rows so the new AdjustedThreshold values are shown.
        AdjustmentsList.Items.Refresh();
        UpdateCurveChart();
    }

    /// <summary>
    /// Plots every non-F grade, including those past the end grade, at its list position against
    /// its AdjustedThreshold, on a fixed 0 to 100 score axis.
    /// </summary>
    private void UpdateCurveChart()
    {
        var grades = _letterGradeService.GetAllLetterGrades()
            .Where(g => g.LetterGrade != "F")
            .ToList();

        var categoryAxis = new CategoryAxis
        {
            Position = AxisPosition.Bottom,
            Title = "Letter Grade",
            MajorGridlineStyle = LineStyle.None,
        };
        foreach (var grade in grades)
        {
            categoryAxis.Labels.Add(grade.LetterGrade);
        }

        var linearAxis = new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = "Minimum Score",
            Minimum = 0,
            Maximum = 100,
            MajorStep = 10,
            MajorGridlineStyle = LineStyle.Dash,
            MajorGridlineColor = OxyColors.LightGray,
            MinorGridlineStyle = LineStyle.None,
        };

        var lineSeries = new LineSeries
        {
            Title = "Minimum Score",
            Color = OxyColors.DodgerBlue,
            StrokeThickness = 2.0,
            MarkerType = MarkerType.Circle,
            MarkerSize = 4,
            MarkerFill = OxyColors.DodgerBlue,
            MarkerStroke = OxyColors.DodgerBlue,
            MarkerStrokeThickness = 1.0,
        };

        for (var index = 0; index < grades.Count; index++)
        {
            var adjustmentItem = _adjustments.First(a => a.LetterGrade == grades[index].LetterGrade);
            lineSeries.Points.Add(new DataPoint(index, (double)adjustmentItem.AdjustedThreshold));
        }

        // Axes and series are rebuilt on every call, so they are cleared first to avoid stacking;
        // InvalidatePlot(true) makes the view reread the points.
        _curvePlotModel.Series.Clear();
        _curvePlotModel.Axes.Clear();
        _curvePlotModel.Axes.Add(categoryAxis);
        _curvePlotModel.Axes.Add(linearAxis);
        _curvePlotModel.Series.Add(lineSeries);
        _curvePlotModel.InvalidatePlot(true);
    }

    private void CurveParameter_TextChanged(object sender, TextChangedEventArgs e)
    {
        RecalculateThresholds();
    }

    private void CurveParameter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suspendRecalculation)
        {
            return;
        }

        // Changing the end grade discards the overall shift but keeps the per-grade adjustments.
        _offset = 0;
        RecalculateThresholds();
    }

    private void GradeUp_Click(object sender, RoutedEventArgs e)
    {
        ChangeIndividualAdjustment(sender, 1);
    }

    private void GradeDown_Click(object sender, RoutedEventArgs e)
    {
        ChangeIndividualAdjustment(sender, -1);
    }

    private void ChangeIndividualAdjustment(object sender, int amount)
    {
        // In the row template each button's DataContext is that row's adjustment item.
        if (sender is not Button button || button.DataContext is not GradeCurveAdjustmentItem adjustmentItem)
        {
            return;
        }

        adjustmentItem.Adjustment += amount;
        RecalculateThresholds();
    }

    private void AllUp_Click(object sender, RoutedEventArgs e)
    {
        _offset++;
        RecalculateThresholds();
    }

    private void AllDown_Click(object sender, RoutedEventArgs e)
    {
        _offset--;
        RecalculateThresholds();
    }

    private void Default_Click(object sender, RoutedEventArgs e)
    {
        // Suspended so the three control changes below compute only once, at the end, with all the
        // defaults in place.
        _suspendRecalculation = true;
        N1TextBox.Text = "1";
        N2TextBox.Text = "1";
        _offset = 0;
        DistributionEndComboBox.SelectedItem = "D";

        foreach (var adjustmentItem in _adjustments)
        {
            adjustmentItem.Adjustment = 0;
        }

        _suspendRecalculation = false;
        RecalculateThresholds();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Checked again here because RecalculateThresholds skips bad input silently, while saving
        // should tell the user.
        if (!decimal.TryParse(N1TextBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var n1)
            || !decimal.TryParse(N2TextBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var n2))
        {
            MessageBox.Show("Please enter valid numeric values.", "Invalid Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (n1 <= 0m || n2 <= 0m)
        {
            MessageBox.Show("N1 and N2 must be greater than zero.", "Invalid Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (DistributionEndComboBox.SelectedItem is not string endGrade)
        {
            return;
        }

        _gradeCurveService.SaveSettings(_offeringId, CreateSettings(n1, n2, endGrade));
        // Only Save sets DialogResult; Cancel closes without setting it.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Builds the settings the controls describe; GradeOffsets holds every row's adjustment,
    /// including rows past the end grade.
    /// </summary>
    private GradeCurveSettings CreateSettings(decimal n1, decimal n2, string endGrade)
    {
        return new GradeCurveSettings
        {
            N1 = n1,
            N2 = n2,
            Offset = _offset,
            DistributionEndGrade = endGrade,
            GradeOffsets = _adjustments.ToDictionary(item => item.LetterGrade, item => item.Adjustment),
        };
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
