/*
 * Read-only printer geometry: bed corner, print area size, a border for automatic placement and a
 * separate dump area, with a type that takes one of two values.
 */
namespace PelneVio.interfaces
{
    public enum Printertyp { _DEFAULT_, _K8200_ }

    /// <summary>
    /// Geometry of the active printer, in millimetres.
    /// </summary>
    public interface IPrinter
    {
        float BedLeft { get; }
        float BedFront { get; }
        float PrintAreaWidth { get; }
        float PrintAreaDepth { get; }
        int AutopositionBorder { get; }
        Printertyp PrinterType { get; }
        float DumpAreaLeft { get; }
        float DumpAreaFront { get; }
        float DumpAreaWidth { get; }
        float DumpAreaDepth { get; }
    }
}
