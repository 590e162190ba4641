namespace PelneVio.interfaces
{
    /// <summary>
    /// Options of the object editor; the main window keeps them in its registry folder.
    /// </summary>
    public class ObjectEditorSettings
    {
        public bool AutoPosition;
    }
}
