using System;

namespace Torvoza.Mobile.Application.EZCollector.Helpers
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The integer value of an enum member (the settings pages keep units as integers).
        /// </summary>
        public static int AsInt(this Enum value)
        {
            // Throws OverflowException when the enum's underlying value does not fit in an int.
            return Convert.ToInt32(value);
        }
    }
}
