// Stand-in for DevExpress WPF charts (outside library, not available): the chart, its 2D diagram,
// axes, constant lines and series hold what the XAML and code set (points, brushes, title and
// label fonts); no chart is drawn.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/charts", "DevExpress.Xpf.Charts")]

namespace DevExpress.Xpf.Charts
{
    [ContentProperty("Diagram")]
    public class ChartControl : Control
    {
        public XYDiagram2D Diagram { get; set; }
    }

    public class XYDiagram2D
    {
        private AxisX2D defaultAxisX;
        private AxisY2D defaultAxisY;

        public AxisX2D AxisX { get; set; }
        public AxisY2D AxisY { get; set; }

        // The axes in use: the declared ones, else the diagram's default axes.
        public AxisX2D ActualAxisX => AxisX ?? (defaultAxisX ?? (defaultAxisX = new AxisX2D { Title = new AxisTitle() }));
        public AxisY2D ActualAxisY => AxisY ?? (defaultAxisY ?? (defaultAxisY = new AxisY2D { Title = new AxisTitle() }));

        public Collection<Series> Series { get; } = new Collection<Series>();
    }

    public abstract class Axis2D
    {
        public AxisTitle Title { get; set; }
        public AxisLabel ActualLabel { get; } = new AxisLabel();
        public Collection<ConstantLine> ConstantLinesInFront { get; } = new Collection<ConstantLine>();
    }

    public class AxisX2D : Axis2D
    {
    }

    public class AxisY2D : Axis2D
    {
    }

    public class AxisTitle : ContentControl
    {
    }

    public class AxisLabel : Control
    {
    }

    public class ConstantLine
    {
        public Brush Brush { get; set; }
    }

    public abstract class Series
    {
        public Collection<SeriesPoint> Points { get; } = new Collection<SeriesPoint>();
        public Brush Brush { get; set; }
    }

    public class PointSeries2D : Series
    {
        public int MarkerSize { get; set; } = 10;
    }

    public class LineSeries2D : Series
    {
    }

    public class LineScatterSeries2D : Series
    {
    }

    public class SeriesPoint
    {
        public SeriesPoint(double argument, double value)
        {
            Argument = argument;
            Value = value;
        }

        public double Argument { get; }
        public double Value { get; }
    }
}
