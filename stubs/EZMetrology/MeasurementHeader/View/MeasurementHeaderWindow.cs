// Stand-in for the EZMetrology framework's MeasurementHeaderWindow (outside library, not available):
// a plain WPF dialog with one text box per header field; OK writes the fields back to the header stream.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using EZMetrology.MeasurementHeader.Model;
using HeaderTemplate = EZMetrology.MeasurementHeader.Model.Template;

namespace EZMetrology.MeasurementHeader.View
{
    public class MeasurementHeaderWindow : Window
    {
        private MeasurementHeaderWindow(HeaderTemplate header)
        {
            Title = "Measurement Header";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var grid = new Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            foreach (HeaderField field in header.Fields)
            {
                grid.RowDefinitions.Add(new RowDefinition());
                var label = new TextBlock { Text = field.Name, Margin = new Thickness(0, 4, 8, 4) };
                var box = new TextBox { Text = field.Value, Margin = new Thickness(0, 2, 0, 2) };
                box.TextChanged += (s, e) => field.Value = box.Text;
                Grid.SetRow(label, grid.RowDefinitions.Count - 1);
                Grid.SetRow(box, grid.RowDefinitions.Count - 1);
                Grid.SetColumn(box, 1);
                grid.Children.Add(label);
                grid.Children.Add(box);
            }
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            var ok = new Button { Content = "OK", IsDefault = true, Width = 75, Margin = new Thickness(0, 0, 8, 0) };
            ok.Click += (s, e) => DialogResult = true;
            buttons.Children.Add(ok);
            buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, Width = 75 });
            grid.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(buttons, grid.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(buttons, 2);
            grid.Children.Add(buttons);
            Content = grid;
        }

        // Shows the template's fields filled from the header; on OK the header stream is replaced
        // by the edited fields, on Cancel it is left as it was.
        public static void ShowDialog(Stream template, Stream headerInfo)
        {
            HeaderTemplate header = HeaderTemplate.Merge(HeaderTemplate.Read(template), HeaderTemplate.Read(headerInfo));
            if (new MeasurementHeaderWindow(header).ShowDialog() == true) header.Write(headerInfo);
        }
    }
}
