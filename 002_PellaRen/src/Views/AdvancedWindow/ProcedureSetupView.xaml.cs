/*
 * Code-behind for the procedure setup page. It forwards measurement renames and up or down moves
 * to the ProcedureSetupViewModel held in DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PellaRen.Common.ViewModels;

namespace PellaRen.Views.AdvancedWindow
{
    public partial class ProcedureSetupView : UserControl
    {
        /// <summary>
        /// Casts on every use, so an InvalidCastException is thrown if DataContext holds any other
        /// type.
        /// </summary>
        private ProcedureSetupViewModel ViewModel => (ProcedureSetupViewModel)DataContext;

        public ProcedureSetupView()
        {
            InitializeComponent();
        }

        // Tag holds the measurement's name from before the edit.
        private void MeasurementName_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            var box = (TextBox)sender;
            ViewModel.RenameMeasurement_VM(box.Text, (string)box.Tag);
            // Resets the tag to the name the view model now reports as selected, so the next edit
            // passes that name as the old one.
            box.Tag = ViewModel.SelectedMeasurementName.Name;
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.MoveMeasurement_VM(ProcedureViewModel.MoveMeasurementDirection.Up);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.MoveMeasurement_VM(ProcedureViewModel.MoveMeasurementDirection.Down);
        }
    }
}

