/*
 * Presents the application's common tracked object names as an editable list with a current
 * selection. CommonTrackedObjectNamesViewModel holds one name and a claimed flag.
 * CommonTrackedObjectsViewModel copies App.CommonTrackedObjects.TrackedObjectsNames into an
 * observable collection of those rows. Adding and deleting change the shared model first and then
 * the local rows, and the selection moves after each change. Renaming passes the cleaned name to
 * the model only and leaves the local rows unchanged; UpdateTrackedObjects rebuilds the rows from
 * the model.
 */
using DevExpress.Xpf.Core;
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using GalaSoft.MvvmLight.Command;
using System.Collections.ObjectModel;
using System.Linq;

namespace PellaRen.Common.ViewModels.IdentifyView
{
    /// <summary>
    /// One row in the list; the name constructor starts IsClaimed at false.
    /// </summary>
    public class CommonTrackedObjectNamesViewModel:BindableBase
    {
        private string _name;
        public string Name
        {
            get
            {
                return _name; 
            }
            set
            {
                SetValue(ref _name,value);
            }
        }
        private bool _isClaimed;
        public bool IsClaimed
        {
            get
            {
                return _isClaimed;
            }
            set
            {
                SetValue(ref _isClaimed, value);
            }
        }

        public CommonTrackedObjectNamesViewModel(string name)
        {
            Name = name;
            IsClaimed= false;
        }

        /// <summary>
        /// Leaves Name null and IsClaimed false.
        /// </summary>
        public CommonTrackedObjectNamesViewModel()
        {

        }
    }

    public class CommonTrackedObjectsViewModel:BindableBase
    {
        ObservableCollection<CommonTrackedObjectNamesViewModel> _trackedObjects;

        CommonTrackedObjectNamesViewModel _selectedTrackedObject;

        /// <summary>
        /// Not a stored reference: each get reads App.CommonTrackedObjects again, so it follows
        /// whatever instance App holds at that moment.
        /// </summary>
        public CommonTrackedObjects CommonTrackedObjects
        {
            get
            {
                return App.CommonTrackedObjects;
            }
        }

        public ObservableCollection<CommonTrackedObjectNamesViewModel> TrackedObjects
        {
            get
            {
                return _trackedObjects;
            }
            set
            {
                SetValue(ref _trackedObjects, value);
            }
        }

        public CommonTrackedObjectNamesViewModel SelectedTrackedObject
        {
            get
            {
                return _selectedTrackedObject;
            }
            set
            {
                SetValue(ref _selectedTrackedObject, value);
            }
        }

        /// <summary>
        /// Each get builds a new RelayCommand, so two reads never return the same instance.
        /// </summary>
        public RelayCommand AddTrackedObjectCommand
        {
            get
            {
                return new RelayCommand(AddTrackedObject);
            }
        }

        public RelayCommand DeleteTrackedObjectCommand
        {
            get
            {
                return new RelayCommand(DeleteTrackedObject);
            }
        }


        public CommonTrackedObjectsViewModel()
        {
            UpdateTrackedObjects();

        }

        /// <summary>
        /// Assigns a new collection instead of clearing the old one, so SetValue notifies and bound
        /// views switch to it. The selection resets to the first name, or to null when the model
        /// has no names.
        /// </summary>
        public void UpdateTrackedObjects()
        {
            // Populate tracked objects
            TrackedObjects = new ObservableCollection<CommonTrackedObjectNamesViewModel>();
            foreach (string trackedObjName in App.CommonTrackedObjects.TrackedObjectsNames)
            {
                CommonTrackedObjectNamesViewModel part = new CommonTrackedObjectNamesViewModel(trackedObjName);
                TrackedObjects.Add(part);
            }
            SelectedTrackedObject = TrackedObjects.FirstOrDefault();
        }

        public void AddTrackedObject()
        {
            // Asks NameUtilities for a name based on "New Part" that differs from the names
            // already listed. The row is added and selected only if the model accepts the name, so
            // a rejected add leaves the list and the selection unchanged.
            string name = NameUtilities.GetUniqueName("New Part", TrackedObjects.Select(t=>t.Name).ToList(), true);
            if(CommonTrackedObjects.AddTrackedObject(name))
            {
                SelectedTrackedObject = new CommonTrackedObjectNamesViewModel(name);
                TrackedObjects.Add(SelectedTrackedObject);
            }
        }

        public void DeleteTrackedObject()
        {
            // With nothing selected this does nothing. Otherwise the row is removed locally
            // whatever the model call did, and the selection moves to the last remaining row, or
            // to null once the list is empty.
            if (SelectedTrackedObject != null)
            {
                CommonTrackedObjects.DeleteTrackedObject(SelectedTrackedObject.Name);
                TrackedObjects.Remove(SelectedTrackedObject);
                SelectedTrackedObject = TrackedObjects.LastOrDefault();
            }
        }
        
        /// <summary>
        /// Renames a common tracked object
        /// </summary>
        /// <param name="newName">the new name</param>
        /// <param name="oldName">the current name</param>
        public void RenameTrackedObjects(string newName, string oldName)
        {
            // The comparison uses the cleaned name, so an input that CleanName reduces to the old
            // name counts as unchanged. A null result from cleaning falls to the final branch.
            newName = NameUtilities.CleanName(newName);
            if (newName == oldName)
            {
                //do nothing if the names are the same
            }
            else if (newName != null)
            {            
                if(!CommonTrackedObjects.RenameTrackedObject(newName, oldName))
                {
                    // The screen is blurred only for as long as the modal box is open; UnBlurr
                    // runs after the user closes it.
                    WindowsBlurringEffects.Blurr();
                    DXMessageBox.Show("Cannot Rename now. Please try again.", "Error");
                    WindowsBlurringEffects.UnBlurr();
                }
            }
            else 
            {
                WindowsBlurringEffects.Blurr();
                DXMessageBox.Show("New Name Can Not Be Null", "Not Allowed");
                WindowsBlurringEffects.UnBlurr();
            }
        }
    }
}
