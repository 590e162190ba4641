namespace PelneVio.interfaces
{
    /// <summary>
    /// Where a running import reports to; LoadAsync hands it back to its callback when done.
    /// </summary>
    public interface IInfoProgressPanel
    {
    }
}
