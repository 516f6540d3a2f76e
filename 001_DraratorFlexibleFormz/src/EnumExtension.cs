/*
 * Turns enum values into display text: a [Description] text or the member name for one value, and
 * number/name pairs for a whole enum type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.UI.WebControls;

namespace Drarator.FlexibleFormz
{
    public static class EnumExtension
    {
        public static string ToDescription(this Enum value)
        {
            // Finds the field named by value.ToString() and falls back to that name when no
            // [Description] is present.
            DescriptionAttribute[] attributes = (DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }
    }

    public class EnumList
    {
        //returns the values of the enum (0,1,2...n) as well as the names
        public static IEnumerable<KeyValuePair<int, string>> Of<T>()
        {
            // Convert.ToInt32 throws OverflowException for values outside the int range.
            return Enum.GetValues(typeof(T))
                       .Cast<T>()
                       .Select(p => new KeyValuePair<int, string>(Convert.ToInt32(p), p.ToString()))
                       .ToList();
        }
    }
}
