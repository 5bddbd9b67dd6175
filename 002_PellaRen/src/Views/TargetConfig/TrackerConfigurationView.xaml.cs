using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PellaRen.Common.ViewModels;
using PellaRen.Common.ViewModels.WheelSetup;
using Models = PellaRen.Common.Models;

namespace PellaRen.Views.TargetConfig
{
    public partial class TrackerConfigurationView : UserControl
    {
        public TrackerConfigurationView()
        {
            InitializeComponent();
        }

        // Opens the wheel alignment dialog on the column's wheel group; its loop corrects the imbalance until Accept or close.
        private void CorrectImbalance_Click(object sender, RoutedEventArgs e)
        {
            TGDefinitionViewModel tgDefVM = ((TGVerifyColumnViewModel)((FrameworkElement)sender).DataContext).TrackerGroupDefinition;
            Guid tgId = tgDefVM.TrackerGroupDefinition.TrackerGroupId;
            WheelAlignmentDialogViewModel dialogVM = new(tgDefVM, Models.App.TrackerGroups.First(tg => tg.Id == tgId),
                Models.App.ActiveSession.LocDefinitions.First(ld => ld.TrackerGroupIds.Contains(tgId)));
            _ = dialogVM.CorrectImbalance();
            new WheelAlignmentDialog(dialogVM) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
    }
}
