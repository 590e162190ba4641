using PelneVio.basic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelneVio.geom
{
    /// <summary>
    /// Reading and writing STL, OBJ and 3DS files. Each import first clears the model, so a model
    /// can be loaded again when its file changes. A file that cannot be read leaves the model empty,
    /// is logged with the reason and makes the import return false. Coordinates are multiplied by
    /// the scale given. Numbers are read and written in the invariant culture.
    /// </summary>
    public partial class TopoModel
    {
        private static readonly char[] blanks = { ' ', '\t' };

        private bool import(string file, string format, Action read)
        {
            Clear();
            try
            {
                read();
                return true;
            }
            catch (Exception ex)
            {
                Clear();
                RLog.error("Cannot read " + format + " file " + file + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Binary when the file is exactly 84 + 50 * (count at byte 80) bytes long, whatever its
        /// header says; otherwise ASCII, which must start with "solid".
        /// </summary>
        public bool importSTL(string file, double scale)
        {
            return import(file, "STL", () =>
            {
                using (Stream s = new BufferedStream(new FileStream(file, FileMode.Open, FileAccess.Read), 1 << 16))
                {
                    BinaryReader r = new BinaryReader(s);
                    long count = -1;
                    if (s.Length >= 84)
                    {
                        s.Seek(80, SeekOrigin.Begin);
                        count = r.ReadUInt32();
                    }
                    if (count >= 0 && s.Length == 84 + 50 * count)
                        readBinarySTL(r, count, scale);
                    else
                    {
                        s.Seek(0, SeekOrigin.Begin);
                        readAsciiSTL(new StreamReader(s), scale);
                    }
                }
            });
        }

        private void readBinarySTL(BinaryReader r, long count, double scale)
        {
            RHVector3[] p = new RHVector3[3];
            for (long i = 0; i < count; i++)
            {
                r.ReadBytes(12); // the stored normal is recomputed instead
                for (int j = 0; j < 3; j++)
                    p[j] = new RHVector3(r.ReadSingle() * scale, r.ReadSingle() * scale, r.ReadSingle() * scale);
                r.ReadUInt16();
                addFace(p[0], p[1], p[2]);
            }
        }

        /// <summary>
        /// Takes the "vertex x y z" lines in threes; the other lines only structure the file.
        /// </summary>
        private void readAsciiSTL(StreamReader r, double scale)
        {
            List<RHVector3> p = new List<RHVector3>(3);
            string line;
            bool first = true;
            while ((line = r.ReadLine()) != null)
            {
                string[] t = line.Split(blanks, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0) continue;
                if (first && !t[0].Equals("solid", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("neither a binary STL file (size does not match) nor an ASCII one");
                first = false;
                if (!t[0].Equals("vertex", StringComparison.OrdinalIgnoreCase)) continue;
                if (t.Length < 4) throw new InvalidDataException("vertex without three coordinates");
                p.Add(new RHVector3(NumberConversion.ToDouble(t[1]) * scale, NumberConversion.ToDouble(t[2]) * scale,
                                    NumberConversion.ToDouble(t[3]) * scale));
                if (p.Count == 3)
                {
                    addFace(p[0], p[1], p[2]);
                    p.Clear();
                }
            }
            if (first) throw new InvalidDataException("empty file");
            if (p.Count > 0) throw new InvalidDataException("incomplete facet at the end");
        }

        /// <summary>
        /// Reads "v x y z" and "f" lines; face corners may be written a, a/b, a/b/c or a//c, with
        /// 1-based or negative (counted back from the last vertex read) indices. Polygons become
        /// fans of triangles around their first corner. Other lines are ignored.
        /// </summary>
        public bool importObj(string file, double scale)
        {
            return import(file, "OBJ", () =>
            {
                List<RHVector3> v = new List<RHVector3>();
                using (StreamReader r = new StreamReader(file))
                {
                    string line;
                    int lineNo = 0;
                    while ((line = r.ReadLine()) != null)
                    {
                        lineNo++;
                        string[] t = line.Split(blanks, StringSplitOptions.RemoveEmptyEntries);
                        if (t.Length == 0) continue;
                        if (t[0] == "v")
                        {
                            if (t.Length < 4) throw new InvalidDataException("line " + lineNo + ": vertex without three coordinates");
                            v.Add(new RHVector3(NumberConversion.ToDouble(t[1]) * scale, NumberConversion.ToDouble(t[2]) * scale,
                                                NumberConversion.ToDouble(t[3]) * scale));
                        }
                        else if (t[0] == "f")
                        {
                            RHVector3[] c = new RHVector3[t.Length - 1];
                            for (int i = 1; i < t.Length; i++)
                            {
                                int n = NumberConversion.ToInteger(t[i].Split('/')[0]);
                                n = n < 0 ? v.Count + n : n - 1;
                                if (n < 0 || n >= v.Count) throw new InvalidDataException("line " + lineNo + ": vertex index out of range");
                                c[i - 1] = v[n];
                            }
                            for (int i = 2; i < c.Length; i++)
                                addFace(c[0], c[i - 1], c[i]);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Reads the meshes of all named objects of a 3DS file into this model. Only the main,
        /// editor, object and mesh chunks are entered and only vertex and face lists are read; all
        /// other chunks are skipped.
        /// </summary>
        public bool import3Ds(string file, double scale)
        {
            return import(file, "3DS", () =>
            {
                byte[] data = File.ReadAllBytes(file);
                if (data.Length < 6 || BitConverter.ToUInt16(data, 0) != 0x4D4D)
                    throw new InvalidDataException("no 3DS main chunk");
                List<RHVector3> v = new List<RHVector3>();
                using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
                    read3dsChunks(r, data.Length, scale, ref v);
            });
        }

        /// <summary>
        /// Chunks run up to end: ushort id, uint length including the 6 header bytes, content.
        /// v is the vertex list of the mesh being read, which the face list refers to.
        /// </summary>
        private void read3dsChunks(BinaryReader r, long end, double scale, ref List<RHVector3> v)
        {
            Stream s = r.BaseStream;
            while (s.Position + 6 <= end)
            {
                long start = s.Position;
                ushort id = r.ReadUInt16();
                long next = start + r.ReadUInt32();
                if (next < start + 6 || next > end) throw new InvalidDataException("bad chunk length at byte " + start);
                switch (id)
                {
                    case 0x4D4D: // main
                    case 0x3D3D: // editor
                        read3dsChunks(r, next, scale, ref v);
                        break;
                    case 0x4000: // named object: name, then its subchunks
                        while (s.Position < next && r.ReadByte() != 0) { }
                        read3dsChunks(r, next, scale, ref v);
                        break;
                    case 0x4100: // triangle mesh
                        v = new List<RHVector3>();
                        read3dsChunks(r, next, scale, ref v);
                        break;
                    case 0x4110: // vertex list
                        v = new List<RHVector3>();
                        for (int n = r.ReadUInt16(); n > 0; n--)
                            v.Add(new RHVector3(r.ReadSingle() * scale, r.ReadSingle() * scale, r.ReadSingle() * scale));
                        break;
                    case 0x4120: // face list: a, b, c, flags; subchunks after it are skipped
                        for (int n = r.ReadUInt16(); n > 0; n--)
                        {
                            int a = r.ReadUInt16(), b = r.ReadUInt16(), c = r.ReadUInt16();
                            r.ReadUInt16();
                            if (a >= v.Count || b >= v.Count || c >= v.Count)
                                throw new InvalidDataException("face index out of range");
                            addFace(v[a], v[b], v[c]);
                        }
                        break;
                }
                if (s.Position > next) throw new InvalidDataException("chunk content longer than its length at byte " + start);
                s.Position = next;
            }
        }

        /// <summary>
        /// Binary: 80-byte header, triangle count, then normal, corners (as floats) and a zero
        /// attribute word per triangle. ASCII: solid/facet/outer loop/vertex text. Write errors are
        /// thrown to the caller.
        /// </summary>
        public void exportSTL(string file, bool binary)
        {
            using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                if (binary)
                {
                    BinaryWriter w = new BinaryWriter(new BufferedStream(fs, 1 << 16));
                    byte[] header = new byte[80];
                    Encoding.ASCII.GetBytes("Binary STL written by PelneVio").CopyTo(header, 0);
                    w.Write(header);
                    w.Write((uint)triangleList.Count);
                    foreach (TopoTriangle t in triangleList)
                    {
                        writeFloats(w, t.normal);
                        foreach (TopoVertex v in t.vertices)
                            writeFloats(w, v.pos);
                        w.Write((ushort)0);
                    }
                    w.Flush();
                }
                else
                {
                    StreamWriter w = new StreamWriter(fs, new UTF8Encoding(false));
                    w.WriteLine("solid PelneVio");
                    foreach (TopoTriangle t in triangleList)
                    {
                        w.WriteLine("  facet normal " + numbers(t.normal));
                        w.WriteLine("    outer loop");
                        foreach (TopoVertex v in t.vertices)
                            w.WriteLine("      vertex " + numbers(v.pos));
                        w.WriteLine("    endloop");
                        w.WriteLine("  endfacet");
                    }
                    w.WriteLine("endsolid PelneVio");
                    w.Flush();
                }
            }
        }

        private static void writeFloats(BinaryWriter w, RHVector3 p)
        {
            w.Write((float)p.x);
            w.Write((float)p.y);
            w.Write((float)p.z);
        }

        private static string numbers(RHVector3 p)
        {
            return NumberConversion.ToString(p.x) + " " + NumberConversion.ToString(p.y) + " " + NumberConversion.ToString(p.z);
        }

        /// <summary>
        /// One "v" line per vertex and one "f" line per triangle; withNormals adds one "vn" line
        /// per triangle and writes the corners as vertex//normal. Write errors are thrown to the
        /// caller.
        /// </summary>
        public void exportObj(string file, bool withNormals)
        {
            using (StreamWriter w = new StreamWriter(file, false, new UTF8Encoding(false)))
            {
                Dictionary<TopoVertex, int> index = new Dictionary<TopoVertex, int>();
                foreach (TopoVertex v in vertexMap.Values)
                {
                    index[v] = index.Count + 1;
                    w.WriteLine("v " + numbers(v.pos));
                }
                int n = 0;
                foreach (TopoTriangle t in triangleList)
                {
                    if (withNormals)
                    {
                        n++;
                        w.WriteLine("vn " + numbers(t.normal));
                        w.WriteLine("f " + index[t.vertices[0]] + "//" + n + " " + index[t.vertices[1]] + "//" + n + " "
                                    + index[t.vertices[2]] + "//" + n);
                    }
                    else
                        w.WriteLine("f " + index[t.vertices[0]] + " " + index[t.vertices[1]] + " " + index[t.vertices[2]]);
                }
            }
        }
    }
}
