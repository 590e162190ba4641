namespace PelneVio.interfaces
{
    /// <summary>
    /// Per-user values that last between starts.
    /// </summary>
    public interface IRegMemoryFolder
    {
        bool GetBool(string key, bool def);
        void SetBool(string key, bool value);
    }
}
