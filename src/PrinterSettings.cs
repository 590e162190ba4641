/*
 * Loads one INI section and exposes the printer's connection, bed, placement and type settings as
 * read-only properties through IPrinter. The parameterless constructor reads data/printer.ini
 * under the program's startup folder. Each property queries the section again on every access and
 * supplies its own default.
 */
using System.IO;
using System.Windows.Forms;
using PelneVio.interfaces;
using PelneVio.utils;

namespace PelneVio
{
    /// <summary>
    /// The active printer, read from the [printer] section of data/printer.ini beside the program.
    /// A missing key takes its default.
    /// </summary>
    public class PrinterSettings : IPrinter
    {
        public IniSection section;

        /// <summary>
        /// Reads the INI file at any path; the section is then taken from it through AssertSection.
        /// </summary>
        public PrinterSettings(string path)
        {
            IniFile ini = new IniFile();
            ini.Read(path);
            section = ini.AssertSection("printer");
        }

        public PrinterSettings() : this(Path.Combine(Application.StartupPath, "data", "printer.ini"))
        {
        }

        public string Address { get { return section.StringValue("address", "127.0.0.1"); } }
        public int Port { get { return section.IntValue("port", 8500); } }
        public int ExtruderCount { get { return section.IntValue("extruder_count", 1); } }
        public double ImportScale { get { return section.DoubleValue("import_scale", 1); } }
        public float BedLeft { get { return section.FloatValue("bed_left", 0); } }
        public float BedFront { get { return section.FloatValue("bed_front", 0); } }
        public float PrintAreaWidth { get { return section.FloatValue("print_area_width", 200); } }
        public float PrintAreaDepth { get { return section.FloatValue("print_area_depth", 200); } }
        public int AutopositionBorder { get { return section.IntValue("autoposition_border", 3); } }
        public float DumpAreaLeft { get { return section.FloatValue("dump_area_left", 0); } }
        public float DumpAreaFront { get { return section.FloatValue("dump_area_front", 0); } }
        /// <summary>
        /// The dump area defaults to a zero size at the origin.
        /// </summary>
        public float DumpAreaWidth { get { return section.FloatValue("dump_area_width", 0); } }
        public float DumpAreaDepth { get { return section.FloatValue("dump_area_depth", 0); } }

        public Printertyp PrinterType
        {
            // Only the exact, case-sensitive text K8200 selects the K8200 type; anything else,
            // including a missing key, gives the default type.
            get { return section.StringValue("printer_type", "default") == "K8200" ? Printertyp._K8200_ : Printertyp._DEFAULT_; }
        }
    }
}
