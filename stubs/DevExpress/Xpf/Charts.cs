// Stand-in for DevExpress WPF charts (outside library, not available): the chart, its 2D diagram,
// axes, constant lines and series hold what the XAML and code set (points, brushes, title and
// label fonts); a series bound to a data source takes its points from the source's items; no chart
// is drawn.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/charts", "DevExpress.Xpf.Charts")]

namespace DevExpress.Xpf.Charts
{
    [ContentProperty("Diagram")]
    public class ChartControl : Control
    {
        private XYDiagram2D diagram;

        // The diagram's series (the XAML fills the diagram before it sets it) are the chart's
        // logical children, so their bindings read the chart's DataContext.
        public XYDiagram2D Diagram
        {
            get => diagram;
            set
            {
                diagram = value;
                foreach (Series series in value.Series) AddLogicalChild(series);
            }
        }

        protected override IEnumerator LogicalChildren => diagram?.Series.GetEnumerator();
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

    public abstract class Series : FrameworkContentElement
    {
        public static readonly DependencyProperty DataSourceProperty = DependencyProperty.Register(nameof(DataSource), typeof(object), typeof(Series),
            new PropertyMetadata(null, (d, e) => ((Series)d).OnDataSourceChanged(e.OldValue, e.NewValue)));

        private IEnumerable source;

        public Collection<SeriesPoint> Points { get; } = new Collection<SeriesPoint>();
        public Brush Brush { get; set; }

        // The properties of the source's items that give each point its argument and its value.
        public string ArgumentDataMember { get; set; }
        public string ValueDataMember { get; set; }

        public object DataSource
        {
            get => GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        private void OnDataSourceChanged(object oldSource, object newSource)
        {
            if (oldSource is INotifyCollectionChanged o) o.CollectionChanged -= OnSourceChanged;
            if (newSource is INotifyCollectionChanged n) n.CollectionChanged += OnSourceChanged;
            source = newSource as IEnumerable;
            OnSourceChanged(null, null);
        }

        // The points follow the source (it may be cleared and refilled): one point for each item.
        private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Points.Clear();
            foreach (object item in source ?? new object[0])
            {
                Points.Add(new SeriesPoint(Member(item, ArgumentDataMember), Member(item, ValueDataMember)));
            }
        }

        private static double Member(object item, string name) => Convert.ToDouble(item.GetType().GetProperty(name).GetValue(item));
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
