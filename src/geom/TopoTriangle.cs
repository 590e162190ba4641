using System;

namespace PelneVio.geom
{
    public class TopoTriangle
    {
        public TopoVertex[] vertices = new TopoVertex[3];
        public RHVector3 normal = new RHVector3(0, 0, 0);

        /// <summary>
        /// The vertices must come from model.addVertex; the triangle joins the model only through
        /// model.AddTriangle. The normal stays (0,0,0) until RecomputeNormal.
        /// </summary>
        public TopoTriangle(TopoModel model, TopoVertex a, TopoVertex b, TopoVertex c)
        {
            vertices[0] = a;
            vertices[1] = b;
            vertices[2] = c;
        }

        /// <summary>
        /// (b - a) x (c - a): points to the side from which a, b, c run counter-clockwise. Its
        /// length is twice the area.
        /// </summary>
        private void cross(out double nx, out double ny, out double nz)
        {
            RHVector3 a = vertices[0].pos, b = vertices[1].pos, c = vertices[2].pos;
            double ux = b.x - a.x, uy = b.y - a.y, uz = b.z - a.z;
            double vx = c.x - a.x, vy = c.y - a.y, vz = c.z - a.z;
            nx = uy * vz - uz * vy;
            ny = uz * vx - ux * vz;
            nz = ux * vy - uy * vx;
        }

        /// <summary>
        /// Unit normal by the right-hand rule; (0,0,0) for a degenerate triangle.
        /// </summary>
        public void RecomputeNormal()
        {
            double nx, ny, nz;
            cross(out nx, out ny, out nz);
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len > 0)
                normal = new RHVector3(nx / len, ny / len, nz / len);
            else
                normal = new RHVector3(0, 0, 0);
        }

        /// <summary>
        /// True when two corners are the same vertex or the area is zero up to rounding: the
        /// sine of the angle at the first corner is below 1e-10.
        /// </summary>
        public bool IsDegenerate()
        {
            TopoVertex a = vertices[0], b = vertices[1], c = vertices[2];
            if (a == b || b == c || a == c) return true;
            double nx, ny, nz;
            cross(out nx, out ny, out nz);
            double u2 = sq(b.pos.x - a.pos.x) + sq(b.pos.y - a.pos.y) + sq(b.pos.z - a.pos.z);
            double v2 = sq(c.pos.x - a.pos.x) + sq(c.pos.y - a.pos.y) + sq(c.pos.z - a.pos.z);
            return nx * nx + ny * ny + nz * nz <= 1e-20 * u2 * v2;
        }

        private static double sq(double d)
        {
            return d * d;
        }
    }
}
