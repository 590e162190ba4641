using System;
using System.Globalization;

namespace PelneVio.basic
{
    public enum BooleanFormat { BOOL_True }

    /// <summary>
    /// Conversions between numbers and the texts of files and G-code, always in the invariant
    /// culture, so '.' is the decimal separator whatever the user's locale is.
    /// </summary>
    public static class NumberConversion
    {
        public static double ToDouble(string text)
        {
            return double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static float ToFloat(string text)
        {
            return float.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static int ToInteger(string text)
        {
            return int.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "1" and "true" in any case are true, everything else is false.
        /// </summary>
        public static bool ToBool(string text)
        {
            text = text.Trim();
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public static string ToString(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        public static string ToString(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        public static string ToString(bool value, BooleanFormat format)
        {
            return value ? "True" : "False";
        }
    }
}
