using System;
using System.Drawing;
using System.Windows.Forms;
using PelneVio.geom;

namespace PelneVio.interfaces
{
    /// <summary>
    /// What the program's parts ask of the main window through Trans.host.
    /// </summary>
    public interface IHost
    {
        PrinterConnection Connection { get; }
        Form HostWindow { get; }
        bool IsMono { get; }
        Icon AppIcon { get; }
        IRegMemoryFolder GetRegistryFolder(string folder);
        /// <summary>
        /// Raised after Trans switched the active language.
        /// </summary>
        event Action languageChanged;
        void FireLanguageChanged();
        /// <summary>
        /// 0, 1 or 2 pick the 1x, 1.5x or 2x images.
        /// </summary>
        int ScaleMode { get; }
        SizeF WindowScaleFactor { get; }
        int MaxExtruderCount { get; }
        IPrinter ActivePrinter { get; }
        TopoScene Scene { get; }
        ObjectsView ObjectsView { get; }
        double ImportScaleFactor { get; }
        ObjectEditorSettings ObjectEditorSettings { get; }
        string WorkingDirectory { get; }
        void LogError(string text);
        void LogExternal(string text);
    }
}
