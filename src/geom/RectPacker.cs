using System.Collections.Generic;

namespace PelneVio.geom
{
    public class PackerRect
    {
        public int x, y, w, h;
        public object obj;

        public PackerRect(int x, int y, int w, int h, object obj)
        {
            this.x = x;
            this.y = y;
            this.w = w;
            this.h = h;
            this.obj = obj;
        }
    }

    /// <summary>
    /// Places rectangles without overlap in an area starting at (0,0) whose used size w x h grows
    /// as needed.
    /// </summary>
    public class RectPacker
    {
        public int w, h;
        public List<PackerRect> vRects = new List<PackerRect>();

        public RectPacker(int w, int h)
        {
            this.w = w;
            this.h = h;
        }

        /// <summary>
        /// Places r at a free spot, growing w and/or h up to maxW x maxH if needed, and returns
        /// false when it does not fit. Candidate spots have x at 0 or a right edge and y at 0 or a
        /// top edge of placed rects; every free spot can be slid down and left onto one of them,
        /// so none is missed. Among the free candidates the one leaving the smallest area wins
        /// (a spot inside the current size keeps it unchanged), then the squarer size, then the
        /// lowest and leftmost spot.
        /// </summary>
        public bool addAtEmptySpotAutoGrow(PackerRect r, int maxW, int maxH)
        {
            List<int> xs = new List<int> { 0 }, ys = new List<int> { 0 };
            foreach (PackerRect p in vRects)
            {
                xs.Add(p.x + p.w);
                ys.Add(p.y + p.h);
            }
            bool found = false;
            int bestX = 0, bestY = 0, bestW = 0, bestH = 0;
            foreach (int y in ys)
                foreach (int x in xs)
                {
                    if (x + r.w > maxW || y + r.h > maxH || overlaps(x, y, r)) continue;
                    int nw = System.Math.Max(w, x + r.w), nh = System.Math.Max(h, y + r.h);
                    if (found && !better(nw, nh, y, x, bestW, bestH, bestY, bestX)) continue;
                    found = true;
                    bestX = x;
                    bestY = y;
                    bestW = nw;
                    bestH = nh;
                }
            if (!found) return false;
            r.x = bestX;
            r.y = bestY;
            w = bestW;
            h = bestH;
            vRects.Add(r);
            return true;
        }

        private bool overlaps(int x, int y, PackerRect r)
        {
            foreach (PackerRect p in vRects)
                if (x < p.x + p.w && p.x < x + r.w && y < p.y + p.h && p.y < y + r.h)
                    return true;
            return false;
        }

        private static bool better(int w1, int h1, int y1, int x1, int w2, int h2, int y2, int x2)
        {
            long a1 = (long)w1 * h1, a2 = (long)w2 * h2;
            if (a1 != a2) return a1 < a2;
            int s1 = System.Math.Abs(w1 - h1), s2 = System.Math.Abs(w2 - h2);
            if (s1 != s2) return s1 < s2;
            return y1 != y2 ? y1 < y2 : x1 < x2;
        }
    }
}
