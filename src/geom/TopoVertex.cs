namespace PelneVio.geom
{
    /// <summary>
    /// A mesh corner. A model keeps one vertex per position (TopoModel.addVertex), so triangles
    /// sharing a corner share the vertex object. pos must not change while the vertex belongs to a
    /// model, because the model finds its vertices by position.
    /// </summary>
    public class TopoVertex
    {
        /// <summary>
        /// Unique within its model; used as a key for edges and triangles.
        /// </summary>
        public readonly int id;
        public readonly RHVector3 pos;

        public TopoVertex(int id, RHVector3 pos)
        {
            this.id = id;
            this.pos = pos;
        }
    }
}
