/*
 * Enum converter whose string conversion uses a member's Description attribute text and falls back
 * to the member name when there is none; other target types go to the base EnumConverter.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace PellaRen.Common.Extensions
{
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type) : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value != null)
                {
                    // Get the Description attribute value for the enum value
                    FieldInfo fi = value.GetType().GetField(value.ToString());

                    // A value with no matching field, such as a flags combination or an undefined
                    // number, gives an empty string.
                    if (fi != null)
                    {
                        DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

                        return ((attributes.Length > 0) && (!string.IsNullOrEmpty(attributes[0].Description))) ? attributes[0].Description : value.ToString();
                    }
                }

                // A null value also converts to an empty string.
                return string.Empty;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

}
