/*
 * Mutable 3D point or vector of doubles; the copy constructor makes a separate instance, and
 * SubtractInternal changes this instance in place.
 */
namespace PelneVio.geom
{
    public class RHVector3
    {
        public double x, y, z;

        public RHVector3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public RHVector3(RHVector3 v) : this(v.x, v.y, v.z)
        {
        }

        /// <summary>
        /// this -= v
        /// </summary>
        public void SubtractInternal(RHVector3 v)
        {
            x -= v.x;
            y -= v.y;
            z -= v.z;
        }
    }
}
