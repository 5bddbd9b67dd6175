/*
 * Wraps a tracker group reference type with two flags, identity and empty, that decide its
 * validity and the label shown to users. The flags are set only through SetIsIdentity and
 * SetIsEmpty, and both IsValid and TypeText are computed from Type and the flags on each read.
 */
using EZMetrology.MVVM;

namespace PellaRen.Common.Models
{
    public class ReferenceTypeHolder: BindableBase
    {
        private bool _isValid;
        private string _typeText;
        public TrackerGroupReferenceType Type { get; set; }
        public bool IsValid
        {
            get
            {
                // A static reference is always valid; dynamic, differential and any other type are
                // valid only while not marked empty.
                if (Type == TrackerGroupReferenceType.Static)
                    return true;
                else
                {
                    if (IsEmpty)
                        return false;
                    else
                        return true;
                }

            }
            set
            {
                SetValue(ref _isValid, value);
            }
        }
        private bool IsIdentity { get; set; }
        private bool IsEmpty { get; set; }
        public string TypeText
        {
            get
            {
                return GetUserText();
            }

            set => SetValue(ref _typeText, value);
        }

        public ReferenceTypeHolder(TrackerGroupReferenceType type)
        {
            Type = type;
        }

        public string GetUserText()
        {
            // Static consults only the identity flag, Dynamic and Differential only the empty
            // flag; e.g. a Dynamic holder marked empty reads "Dynamic (Not Defined)".
            switch (Type)
            {
                case TrackerGroupReferenceType.Static:
                    if(IsIdentity)
                        return "Static (Not Defined)";
                    else
                        return "Static";
                case TrackerGroupReferenceType.Dynamic:
                    if (IsEmpty)
                        return "Dynamic (Not Defined)";
                    else
                        return "Dynamic";
                case TrackerGroupReferenceType.Differential:
                    if (IsEmpty)
                        return "Differential (Not Defined)";
                    else
                        return "Differential";

                default:
                    return "Not Defined";
            }
        }

        public void SetIsIdentity(bool value)
        {
            this.IsIdentity = value;
        }
        public void SetIsEmpty(bool value)
        {
            this.IsEmpty = value;
        }
    }
}
