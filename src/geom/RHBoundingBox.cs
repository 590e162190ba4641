namespace PelneVio.geom
{
    /// <summary>
    /// Axis-aligned box, empty until the first point is added. An empty box has all limits 0, so
    /// its Center is (0,0,0) and its extents are 0; adding an empty box changes nothing.
    /// </summary>
    public class RHBoundingBox
    {
        public double xMin, xMax, yMin, yMax, zMin, zMax;
        private bool empty = true;

        public bool IsEmpty
        {
            get { return empty; }
        }

        public RHVector3 Center
        {
            get { return new RHVector3((xMin + xMax) / 2, (yMin + yMax) / 2, (zMin + zMax) / 2); }
        }

        public void Add(RHVector3 p)
        {
            Add(p.x, p.y, p.z);
        }

        public void Add(RHBoundingBox box)
        {
            if (box.empty) return;
            Add(box.xMin, box.yMin, box.zMin);
            Add(box.xMax, box.yMax, box.zMax);
        }

        private void Add(double x, double y, double z)
        {
            if (empty)
            {
                xMin = xMax = x;
                yMin = yMax = y;
                zMin = zMax = z;
                empty = false;
                return;
            }
            if (x < xMin) xMin = x;
            if (x > xMax) xMax = x;
            if (y < yMin) yMin = y;
            if (y > yMax) yMax = y;
            if (z < zMin) zMin = z;
            if (z > zMax) zMax = z;
        }

        /// <summary>
        /// Shifts the box; an empty box stays as it is.
        /// </summary>
        public void Move(double dx, double dy, double dz)
        {
            if (empty) return;
            xMin += dx;
            xMax += dx;
            yMin += dy;
            yMax += dy;
            zMin += dz;
            zMax += dz;
        }
    }
}
