using System.Globalization;

namespace PelneVio.basic
{
    public static class GCode
    {
        /// <summary>
        /// Number format of G-code and of step lists: '.' as decimal separator.
        /// </summary>
        public static readonly NumberFormatInfo format = CultureInfo.InvariantCulture.NumberFormat;
    }
}
