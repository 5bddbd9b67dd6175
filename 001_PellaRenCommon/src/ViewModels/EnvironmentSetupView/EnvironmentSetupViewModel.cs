/*
 * Backs the environment setup view. Eight numeric inputs (position, speed, pitch, yaw and the two
 * ranges) live in a single EnvironmentSetupCalculation, which is rebuilt whenever any input is
 * assigned. getCalculations runs that calculation's CreateValidList on a worker thread and
 * publishes its modelList as EnvList. It sets Loading around the work and sets NotEmpty from the
 * result count. A row picked from the list becomes SelectedItem, and selecting the report tab
 * builds an EnvironmentReport from that item together with Title and Comment.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using PellaRen.Common.Reports;
using PellaRen.Common.Services;
using DevExpress.Xpf.Core.FilteringUI;
using DevExpress.XtraReports.UI;
using DevExpress.Xpf.Core;
using System.Windows;
using PellaRen.Common.Managers;

namespace PellaRen.Common.ViewModels.EnvironmentSetupView
{
    public class EnvironmentSetupViewModel : BindableBase
    {
        #region FIELDS
        /// <summary>
        /// The input setters and the constructor replace this; getCalculations reads whichever
        /// instance is current when its worker runs.
        /// </summary>
        public EnvironmentSetupCalculation EnvironmentSetupCalculationJason 
        { get => environmentSetupCalculationJason;
          private set { if (SetValue(ref environmentSetupCalculationJason, value)) OnPropertyChanged("EnvironmentSetupCalculationJason"); } 
        }

        public ObservableCollection<EnvironmentModel> EnvList
        {
            get { return envList; }
            // The extra notification fires only when SetValue reports that the collection
            // reference changed.
            set { if (SetValue(ref envList, value)) OnPropertyChanged(); }
        }

        public FilteringUIContext FilteringContext { get => filteringContext; set => SetValue(ref filteringContext, value); }

        //physical environment model
        public double X
        {
            get => x;
            // Every assignment, even of an unchanged value, rebuilds the calculation from all
            // eight current inputs in the order X, Y, Z, Speed, Pitch, Yaw, PitchRange, YawRange.
            // The backing field has to be written first so the new value goes into the rebuild;
            // the other input setters follow the same pattern.
            set
            {
                x = value;
                Console.WriteLine("X: {0}", X);
                EnvironmentSetupCalculationJason = new EnvironmentSetupCalculation(X, Y, Z, Speed, Pitch, Yaw, PitchRange, YawRange);
                OnPropertyChanged();
            }
        }
        public double Y
        {
            get => y;
            set
            {
                y = value;
                EnvironmentSetupCalculationJason = new EnvironmentSetupCalculation(X, Y, Z, Speed, Pitch, Yaw, PitchRange, YawRange);
                OnPropertyChanged();
            }
        }
        public double Z
        {
            get => z;
            set
            {
                z = value;
                EnvironmentSetupCalculationJason = new EnvironmentSetupCalculation(X, Y, Z, Speed, Pitch, Yaw, PitchRange, YawRange);
                OnPropertyChanged();
            }
        }
        public double Pitch
        {
            get => pitch;
            set
            {
                pitch = value;
                EnvironmentSetupCalculationJason = new EnvironmentSetupCalculation(X, Y, Z, Speed, Pitch, Yaw, PitchRange, YawRange);
                OnPropertyChanged();
            }
        }
        public double Yaw
        {
            get => yaw;
            set
            {
                yaw = value;
                EnvironmentSetupCalculationJason = new EnvironmentSetupCalculation(X, Y, Z, Speed, Pitch, Yaw, PitchRange, YawRange);
                OnPropertyChanged();
            }
        }
        public double PitchRange
        {
            get => pitchRange;
            set
            {
                pitchRange = value;
                EnvironmentSetupCalculationJason = new EnvironmentSetupCalculation(X, Y, Z, Speed, Pitch, Yaw, PitchRange, YawRange);
                OnPropertyChanged();
            }
        }
        public double YawRange
        {
            get => yawRange;
            set
            {
                yawRange = value;
                EnvironmentSetupCalculationJason = new EnvironmentSetupCalculation(X, Y, Z, Speed, Pitch, Yaw, PitchRange, YawRange);
                OnPropertyChanged();
            }
        }
        public double Speed
        {
            get => speed;
            set
            {
                speed = value;
                EnvironmentSetupCalculationJason = new EnvironmentSetupCalculation(X, Y, Z, Speed, Pitch, Yaw, PitchRange, YawRange);
                OnPropertyChanged();
            }
        }

        //report
        public string Title { get => title; set { title = value; OnPropertyChanged(); } }
        public string Comment { get => comment; set { comment = value; OnPropertyChanged(); } }

        public bool NotEmpty { get => notEmpty; set { notEmpty = value; OnPropertyChanged(); } }
        public bool Loading { get => loading; set { loading = value; OnPropertyChanged(); } }

        /// <summary>
        /// Defaults are a unit position (1,1,1) with zero speed, angles and ranges; the constructor
        /// builds the first calculation from these.
        /// </summary>
        private double x = 1;
        private double y = 1;
        private double z = 1;
        private double speed = 0;
        private double pitch = 0;
        private double yaw = 0;
        private double pitchRange = 0;
        private double yawRange = 0;
        private string title = "";
        private string comment = "";

        private bool notEmpty = false;
        private bool loading = false;

        public EnvironmentModel SelectedItem
        {
            get { return selectedItem; }
            set
            {
                // HasSelectedItem is updated only when the selection actually changes, and it
                // tracks whether the new value is null.
                if (SetValue(ref selectedItem, value))
                {
                    if(value != null)
                    {
                        HasSelectedItem = true;
                        Console.WriteLine("SELECTED ITEM: " + value);
                    }
                    else
                    {
                        HasSelectedItem = false;
                        Console.WriteLine("SELECTED ITEM: NULL");
                    }
                    
                    OnPropertyChanged();
                }
                
            }
        }

        public bool HasSelectedItem { get => hasSelectedItem; set { hasSelectedItem = value; OnPropertyChanged(); } }

        public bool SelectedReportTab 
        {
            get => selectedReportTab;
            set 
            {
                selectedReportTab = value;

                // The report is built only when switching to the tab, from the SelectedItem, Title
                // and Comment current at that moment. Later edits to Title or Comment do not reach
                // Report until the tab is selected again, and leaving the tab keeps the last
                // report.
                if (value)
                {
                    Report = new EnvironmentReport(SelectedItem, Title, Comment);
                    
                }
                
                OnPropertyChanged(); 
            }
        }
        public XtraReport Report 
        { 
            get => report; 
            set 
            {
                report = value; 
                OnPropertyChanged(); 
            } 
        }

        private bool hasSelectedItem = false;
        private bool selectedReportTab = false;


        private EnvironmentSetupCalculation environmentSetupCalculationJason;

        private FilteringUIContext filteringContext;

        private ObservableCollection<EnvironmentModel> envList;
        private EnvironmentModel selectedItem;

        private XtraReport report;

        #endregion FIELDS

        #region CONSTRUCTOR
        public EnvironmentSetupViewModel()
        {
            EnvironmentSetupCalculationJason = new EnvironmentSetupCalculation(X, Y, Z, Speed, Pitch, Yaw, PitchRange, YawRange);
        }


        #endregion CONSTRUCTOR
        #region METHODS
        /// <summary>
        /// Task.Run puts the body on a thread-pool thread, so Loading, EnvList and NotEmpty are
        /// set, and OnPropertyChanged is called, off the calling thread. Awaiting the returned task
        /// tells callers when EnvList has been filled.
        /// </summary>
        public async Task getCalculations()
        {
            await Task.Run(() =>
            {
                Loading = true;
                EnvironmentSetupCalculationJason.CreateValidList();
                Console.WriteLine(EnvironmentSetupCalculationJason.modelList.Count);
                // EnvList takes the calculation's own modelList instance rather than a copy.
                EnvList = EnvironmentSetupCalculationJason.modelList;

                // An empty result sets NotEmpty to false, so a stale true from an earlier run does
                // not survive.
                if (EnvList.Count != 0) { NotEmpty = true; }
                else { NotEmpty = false; }

                Loading = false;
                OnPropertyChanged("EnvList", true);
            });

        }

        #endregion METHODS

    }

}
