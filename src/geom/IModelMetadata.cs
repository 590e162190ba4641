using PelneVio.interfaces;

namespace PelneVio.geom
{
    /// <summary>
    /// Metadata attached to a group or model under its Key. One instance per key is registered in
    /// TopoScene.MetaRegistry and serves as the factory for the values read from files.
    /// </summary>
    public interface IModelMetadata
    {
        string Key { get; }

        /// <summary>
        /// A new value of the same kind, read from the text ConvertToString writes.
        /// </summary>
        IModelMetadata CreateFromString(string value);

        string ConvertToString();
    }

    public delegate void SceneChangedEvent(TopoScene scene);

    public delegate void LoadFinishedCallback(IInfoProgressPanel panel);
}
