/*
 * Backs one labelled tolerance input: a caption, a unit and a numeric value. Each is bindable
 * through DevExpress's BindableBase and is set once by the constructor.
 */
using DevExpress.Mvvm;

namespace PellaRen.Common.ViewModels.UISettingsViewModels {
    public class ToleranceSettingViewVM : BindableBase {

        /// <summary>
        /// Named _title but backs LabelText, which the constructor fills from its title parameter.
        /// </summary>
        private string _title;
        public string LabelText
        {
            get => _title;
            set => SetValue(ref _title, value);
        }

        private string _unit;
        public string UnitText
        {
            get => _unit;
            set => SetValue(ref _unit, value);
        }

        private double _value;
        public double ToleranceValue
        {
            get => _value;
            set => SetValue(ref _value, value);
        }
        public ToleranceSettingViewVM(string title, string unit, double value)
        {
            LabelText = title;
            UnitText = unit;
            ToleranceValue = value;
        }
    }
}
