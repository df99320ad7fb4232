/*
 * Stand-in for OxyPlot.Wpf's PlotView, which the package registry here does not serve. It holds
 * only what GradeCurveSettingsWindow uses, the Model property, and draws nothing: it stands in for
 * a renderer. On Windows the OxyPlot.Wpf 2.2.0 package takes its place.
 */
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf;

public class PlotView : Control
{
    /// <summary>
    /// The plot to show; kept as given, since this stand-in renders nothing.
    /// </summary>
    public PlotModel? Model { get; set; }
}
