using OpenTK;
using PelneVio.basic;
using PelneVio.interfaces;
using PelneVio.utils;
using System.Collections.Generic;
using System.Linq;

namespace PelneVio.geom
{
    /// <summary>
    /// A triangle mesh in model coordinates. Its group places it in the scene. File import and
    /// export are in TopoModelFiles.cs.
    /// </summary>
    public partial class TopoModel
    {
        private Dictionary<(double, double, double), TopoVertex> vertexMap = new Dictionary<(double, double, double), TopoVertex>();
        private List<TopoTriangle> triangleList = new List<TopoTriangle>();
        private int nextVertexId = 0;

        public string Name { get; set; } = "Unknown";
        public int ExtruderId { get; set; } = 0;
        /// <summary>
        /// The group holding this model; set by TopoGroup.AddModel.
        /// </summary>
        public TopoGroup Group { get; set; }
        public Dictionary<string, IModelMetadata> meta = new Dictionary<string, IModelMetadata>();
        /// <summary>
        /// Where a running import reports to; only set while importing.
        /// </summary>
        public IInfoProgressPanel ipp = null;
        /// <summary>
        /// The file the model was loaded from, for reloading when it changes.
        /// </summary>
        public FileChangedWatcher watcher = null;

        /// <summary>
        /// Filled by statistics(). Open edges belong to one triangle, non-manifold edges to more
        /// than two.
        /// </summary>
        public int vertexCount, triangleCount, edgeCount, openEdgeCount, nonManifoldEdgeCount;
        /// <summary>
        /// Set by AnalyseFast(): the mesh has triangles and every edge is shared by exactly two.
        /// </summary>
        public bool closed = false;

        public IReadOnlyCollection<TopoVertex> vertices
        {
            get { return vertexMap.Values; }
        }

        public IReadOnlyList<TopoTriangle> triangles
        {
            get { return triangleList; }
        }

        /// <summary>
        /// The vertex at exactly this position, created (with a copy of p) if there is none yet.
        /// </summary>
        public TopoVertex addVertex(RHVector3 p)
        {
            var key = (p.x, p.y, p.z);
            TopoVertex v;
            if (!vertexMap.TryGetValue(key, out v))
            {
                v = new TopoVertex(nextVertexId++, new RHVector3(p));
                vertexMap.Add(key, v);
            }
            return v;
        }

        public void AddTriangle(TopoTriangle t)
        {
            triangleList.Add(t);
        }

        /// <summary>
        /// Adds a triangle with corners at these positions and its normal computed.
        /// </summary>
        private void addFace(RHVector3 a, RHVector3 b, RHVector3 c)
        {
            TopoTriangle t = new TopoTriangle(this, addVertex(a), addVertex(b), addVertex(c));
            t.RecomputeNormal();
            triangleList.Add(t);
        }

        /// <summary>
        /// Adds copies of other's triangles with their corners transformed by trans (row vectors:
        /// p' = p * trans, translation in M41..M43).
        /// </summary>
        public void Merge(TopoModel other, Matrix4d trans)
        {
            foreach (TopoTriangle t in other.triangleList)
                addFace(transform(t.vertices[0].pos, trans), transform(t.vertices[1].pos, trans),
                        transform(t.vertices[2].pos, trans));
        }

        private static RHVector3 transform(RHVector3 p, Matrix4d m)
        {
            Vector3d v = Vector3d.TransformPosition(new Vector3d(p.x, p.y, p.z), m);
            return new RHVector3(v.X, v.Y, v.Z);
        }

        public void Clear()
        {
            vertexMap.Clear();
            triangleList.Clear();
            nextVertexId = 0;
        }

        /// <summary>
        /// Drops degenerate triangles (see TopoTriangle.IsDegenerate) and all but the first of
        /// triangles with the same three vertices in any order, then the vertices no triangle
        /// uses any more.
        /// </summary>
        public void RepairUnobtrusive()
        {
            HashSet<(int, int, int)> seen = new HashSet<(int, int, int)>();
            int removed = triangleList.RemoveAll(t => t.IsDegenerate() || !seen.Add(sortedIds(t)));
            HashSet<TopoVertex> used = new HashSet<TopoVertex>(triangleList.SelectMany(t => t.vertices));
            if (used.Count < vertexMap.Count)
                vertexMap = vertexMap.Where(kv => used.Contains(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value);
            if (removed > 0)
                RLog.info("Repair of " + Name + " removed " + removed + " degenerate or doubled triangles");
        }

        private static (int, int, int) sortedIds(TopoTriangle t)
        {
            int a = t.vertices[0].id, b = t.vertices[1].id, c = t.vertices[2].id;
            int lo = System.Math.Min(a, System.Math.Min(b, c)), hi = System.Math.Max(a, System.Math.Max(b, c));
            return (lo, a + b + c - lo - hi, hi);
        }

        /// <summary>
        /// Number of triangles at each edge, keyed by its two vertex ids (lower id first).
        /// </summary>
        private Dictionary<long, int> edgeUse()
        {
            Dictionary<long, int> edges = new Dictionary<long, int>();
            foreach (TopoTriangle t in triangleList)
                for (int i = 0; i < 3; i++)
                {
                    int a = t.vertices[i].id, b = t.vertices[(i + 1) % 3].id;
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    int n;
                    edges.TryGetValue(key, out n);
                    edges[key] = n + 1;
                }
            return edges;
        }

        public void statistics()
        {
            Dictionary<long, int> edges = edgeUse();
            vertexCount = vertexMap.Count;
            triangleCount = triangleList.Count;
            edgeCount = edges.Count;
            openEdgeCount = edges.Values.Count(n => n == 1);
            nonManifoldEdgeCount = edges.Values.Count(n => n > 2);
        }

        public void AnalyseFast()
        {
            closed = triangleList.Count > 0 && edgeUse().Values.All(n => n == 2);
        }
    }
}
