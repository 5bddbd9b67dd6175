using EZMetrology.MVVM;
using PellaRen.Common.Models;
using GalaSoft.MvvmLight.Command;
using System;
using System.Runtime.CompilerServices;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// A ViewModel of a string used to contain a procedures and measurements name as pairs in a collection.
    /// </summary>
    public class MeasurementNameItem : BindableBase
    {
        private string _procedureName;
        private string _name;

        /// <summary>
        ///     Stores the name of a procedure that contains this measurement
        /// </summary>
        public string ProcedureName { get => _procedureName; set => SetValue(ref _procedureName, value); }

        /// <summary>
        /// A string that contains the name of a measurement.
        /// </summary>
        public string Name
        {
            get => _name; 
            // Null becomes an empty string and whitespace is trimmed; the constructor skips this
            // and stores the name unchanged.
            set {
                string name = "";
                if (value != null)
                    name = value.Trim();
                SetValue(ref _name, name);
            }
        }

        /// <summary>
        /// Default constructor and EMPTY constructor. 
        /// </summary>
        public MeasurementNameItem() { }

        /// <summary>
        /// Constructs a measurement name item with the provided values.
        /// </summary>
        /// <param name="name">The name of the measurement.</param>
        /// <param name="procedureName">The name of the procedure.</param>
        public MeasurementNameItem(string name, string procedureName)
        {
            _name = name;
            _procedureName = procedureName;
        }


    }

    
}
