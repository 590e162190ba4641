/*
 * Reads and writes AMF mesh scenes for a TopoScene. Import first tries to open the file as a zip
 * archive and parse its first entry, and falls back to reading the file as plain XML. One forward
 * XmlTextReader pass then builds a TopoGroup per object and a TopoModel per volume, scales
 * coordinates to millimetres and attaches metadata through the scene's meta registry. Export
 * writes each non-empty group as an AMF object, optionally first merging every model into one
 * group with one model per extruder, and recentres vertices on the first model's bounding-box
 * centre, recording that shift in a constellation section. Errors in either direction are shown in
 * a message box on the host window and not rethrown.
 */
using Ionic.Zip;
using OpenTK;
using PelneVio.basic;
using PelneVio.interfaces;
using PelneVio.utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace PelneVio.geom
{
    /// <summary>
    /// Holds no fields; each import or export keeps its working state in locals and reads printer
    /// and extruder settings from Trans.host.
    /// </summary>
    public class AMFProcessor
    {
        /// <summary>
        /// Bit flags combined with | into the options argument of ExportScene; each is a distinct
        /// power of two, so they are tested independently with &amp;.
        /// </summary>
        public const int OPTION_DONT_COMPRESS = 1;
        public const int OPTION_PRETTY_PRINT = 2;
        public const int OPTION_MERGE_GROUPS = 4;

        /// <summary>
        /// Maps the amf element's unit attribute to a millimetre multiplier, e.g. "inch" gives
        /// 25.4, so a coordinate of 2 becomes 50.8. The comparison is case-sensitive, and any other
        /// string, "millimeter" included, falls through to 1, leaving values as read.
        /// </summary>
        private static double UnitFromString(string u)
        {
            if (u == "meter")
            {
                return 1000;
            }
            else if (u == "inch")
            {
                return 25.4;
            }
            else if (u == "feet")
            {
                return 304.8;
            }
            else if (u == "micron")
            {
                return 0.001;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// element and text work as parallel stacks: each start tag pushes its name and an empty
        /// text buffer, text nodes append to the top buffer, and each end tag pops both, so the
        /// inner switch sees the tag's whole text. Leaf values (x, y, z, v1, v2, v3) wait in the
        /// locals below until their parent vertex or triangle closes.
        /// </summary>
        private static void ImportFromStream(TopoScene scene, Stream stream)
        {
            // Stays 1 when the amf element carries no unit attribute, so coordinates are then used
            // unscaled.
            double unit = 1;
            double vx = 0, vy = 0, vz = 0;
            int v1 = 0, v2 = 0, v3 = 0;
            int material_id = 0;
            // Keeps the type attribute of the latest metadata start tag; a metadata element
            // without one reuses the previous value.
            string meta_type = "";

            // model is the volume being filled and group the object being filled; a volume before
            // any object calls AddModel on a null group, which throws and ends the import in the
            // catch block.
            TopoModel model = null;
            TopoGroup group = null;

            XmlTextReader reader = null;
            LinkedList<string> element = new LinkedList<string>();
            LinkedList<string> text = new LinkedList<string>();

            // Vertex positions of the current object in order of appearance; triangle indices
            // point into this list, and it is cleared at each new object because indices restart
            // per object.
            List<RHVector3> vertices = new List<RHVector3>();

            try
            {
                reader = new XmlTextReader(stream);
                // DTDs are ignored and no resolver is set, so DTD references and external entities
                // are not fetched while reading.
                reader.DtdProcessing = DtdProcessing.Ignore;
                reader.XmlResolver = null;

                while (reader.Read())
                {
                    // Read before any attribute navigation, because MoveToNextAttribute moves the
                    // reader off the element node and IsEmptyElement would no longer describe the
                    // element.
                    bool empty = reader.IsEmptyElement;
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            element.AddLast(reader.Name);
                            text.AddLast("");

                            if (reader.Name == "amf")   // Unit 
                            {
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "unit")
                                    {
                                        unit = UnitFromString(reader.Value);
                                    }
                                }
                            }
                            else if (reader.Name == "vertex")
                            {
                                // Nothing to do for vertex object
                            }
                            else if (reader.Name == "triangle")
                            {
                                // Nothing to do for triangle object
                            }
                            else if (reader.Name == "volume")
                            {
                                // Each volume becomes a new model in the current group;
                                // material_id is reset so a volume without a materialid attribute
                                // uses extruder 0.
                                model = new TopoModel();
                                group.AddModel(model);
                                material_id = 0;
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "materialid")
                                    {
                                        material_id = NumberConversion.ToInteger(reader.Value);
                                        // Wraps the id into the extruder range, e.g. materialid 5
                                        // with 4 extruders gives extruder 1.
                                        material_id = material_id % Trans.host.MaxExtruderCount;
                                    }
                                }
                                model.ExtruderId = material_id;
                            }
                            else if (reader.Name == "metadata")
                            {
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "type")
                                    {
                                        meta_type = reader.Value.ToLower();
                                    }
                                }
                            }
                            else if (reader.Name == "object")
                            {
                                // A new object starts a new group; model is cleared so metadata
                                // before the first volume goes to the group, and the vertex list
                                // is emptied for the new object's indices.
                                group = scene.NewGroup();
                                model = null;
                                vertices.Clear();
                            }

                            // Self-closing tags produce no EndElement node, so their entries are
                            // popped here to keep both stacks balanced.
                            if (empty)
                            {
                                element.RemoveLast();
                                text.RemoveLast();
                            }
                            break;

                        case XmlNodeType.Text:
                            // Appends instead of replacing because one tag's content can arrive as
                            // several text nodes.
                            string new_text = text.Last() + reader.Value;
                            text.RemoveLast();
                            text.AddLast(new_text);
                            break;

                        case XmlNodeType.EndElement:
                            string tag_name = element.Last();
                            element.RemoveLast();
                            string tag_value = text.Last();
                            text.RemoveLast();
                            switch (tag_name)
                            {
                                case "x":
                                    // Coordinates are scaled as they are read, e.g. an x of 0.02
                                    // with unit "meter" is stored as 20.
                                    vx = NumberConversion.ToDouble(tag_value) * unit;
                                    break;
                                case "y":
                                    vy = NumberConversion.ToDouble(tag_value) * unit;
                                    break;
                                case "z":
                                    vz = NumberConversion.ToDouble(tag_value) * unit;
                                    break;
                                case "v1":
                                    v1 = NumberConversion.ToInteger(tag_value);
                                    break;
                                case "v2":
                                    v2 = NumberConversion.ToInteger(tag_value);
                                    break;
                                case "v3":
                                    v3 = NumberConversion.ToInteger(tag_value);
                                    break;
                                // When an object closes, its origin and bounding box are
                                // recomputed and the group is centred on the middle of the active
                                // printer's bed, then selected; the lock serializes this with
                                // other code locking the same group.
                                case "object":
                                    IPrinter printer = Trans.host.ActivePrinter;
                                    lock (group)
                                    {
                                        group.UpdateOrigin();
                                        group.UpdateBoundingBox();
                                        // With BedLeft 0 and PrintAreaWidth 200 the x centre is 0
                                        // + 200 / 2 = 100; y is derived the same way from BedFront
                                        // and PrintAreaDepth.
                                        group.Center(printer.BedLeft + printer.PrintAreaWidth / 2f, printer.BedFront + printer.PrintAreaDepth / 2f);
                                        group.Selected = true;
                                    }
                                    break;
                                case "vertex":
                                    // Built from the latest x, y and z values, so a vertex
                                    // omitting one of them reuses the value from the previous
                                    // vertex.
                                    RHVector3 p = new RHVector3(vx, vy, vz);
                                    vertices.Add(p);
                                    break;
                                case "triangle":
                                    // v1, v2 and v3 index the current object's vertex list; an
                                    // index past its end throws and ends the import through the
                                    // catch block. The triangle references the vertices returned
                                    // by addVertex, not the list entries.
                                    TopoVertex a = model.addVertex(vertices[v1]);
                                    TopoVertex b = model.addVertex(vertices[v2]);
                                    TopoVertex c = model.addVertex(vertices[v3]);
                                    TopoTriangle tri = new TopoTriangle(model, a, b, c);
                                    // The normal follows from the order a, b, c as given in the
                                    // file.
                                    tri.RecomputeNormal();
                                    model.AddTriangle(tri);
                                    break;
                                case "volume":
                                    // After the volume's last triangle, a forced full garbage
                                    // collection runs, then the model is repaired, its statistics
                                    // gathered and a fast analysis done.
                                    GC.Collect(2, GCCollectionMode.Forced);
                                    model.RepairUnobtrusive();
                                    model.statistics();
                                    model.AnalyseFast();
                                    break;
                                case "metadata":
                                    // Name metadata sets the current model's Name directly; with
                                    // no volume started yet it goes to the group's meta, and only
                                    // when the registry has an entry for that type.
                                    if ((meta_type == "name") || (meta_type == "Name"))
                                    {
                                        if (model != null)
                                        {
                                            model.Name = tag_value.Trim();
                                        }
                                        else
                                        {
                                            if (TopoScene.MetaRegistry.ContainsKey(meta_type))
                                            {
                                                group.meta[meta_type] = TopoScene.MetaRegistry[meta_type].CreateFromString(tag_value.Trim());
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Other metadata is kept only for types found in the
                                        // registry, whose entry turns the trimmed text into a
                                        // value; it attaches to the current model, or to the group
                                        // before the first volume. Unregistered types are dropped.
                                        if (TopoScene.MetaRegistry.ContainsKey(meta_type))
                                        {
                                            if (model != null)
                                            {
                                                model.meta[meta_type] = TopoScene.MetaRegistry[meta_type].CreateFromString(tag_value.Trim());
                                            }
                                            else
                                            {
                                                group.meta[meta_type] = TopoScene.MetaRegistry[meta_type].CreateFromString(tag_value.Trim());
                                            }
                                        }
                                    }
                                    break;
                            }
                            break;

                        default:
                            break;

                    }
                }
            }
            catch (Exception e)
            {
                // Errors are shown on the UI thread and swallowed, so whatever was parsed before
                // the failure stays in the scene.
                Trans.host.HostWindow.InvokeIfRequired(delegate (ISynchronizeInvoke c)
                {
                    MessageBox.Show(e.Message, Trans.T("L_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            }
            // The change events fire after both success and failure, so views refresh with any
            // partial result.
            scene.FireSceneChanged();
            scene.FireMeshChanged();
        }

        /// <summary>
        /// Entrypoint for the import
        /// </summary>
        /// <param name="scene">The scene where the new objects should be put in.</param>
        /// <param name="filename">Filename of the .amf file</param>
        public static void ImportScene(TopoScene scene, string filename)
        {
            // A zip read is tried first; if opening or extracting fails for any reason, the file
            // is reopened as plain XML. Only the first entry of an archive is parsed.
            try
            {
                using (ZipFile zip = ZipFile.Read(filename))
                {
                    // The entry is extracted into memory and rewound, since the reader must start
                    // at the beginning of the stream.
                    MemoryStream astream = new MemoryStream();
                    zip.Entries.First().Extract(astream);
                    astream.Seek(0, SeekOrigin.Begin);
                    RLog.info("import zipped amf file");
                    ImportFromStream(scene, astream);
                }
            }
            catch
            {
                // A missing or unreadable file makes this open throw, and that exception is not
                // caught in this method.
                using (FileStream fs = new FileStream(filename, FileMode.Open))
                {
                    RLog.info("import unzipped amf file");
                    ImportFromStream(scene, fs);
                }
            }
        }

        /// <summary>
        /// Entrypoint for the export
        /// </summary>
        /// <param name="scene">The scene which should be exported</param>
        /// <param name="filename">Filename of the .amf file</param>
        /// <param name="options">a combination of OPTION_PRETTY_PRINT, OPTION_DONT_COMPRESS and OPTION_MERGE_GROUPS</param>
        public static void ExportScene(TopoScene scene, string filename, int options = 0, int infillExtruder = -1)
        {
            // Declared outside the try so the catch block can close a partly written file.
            FileStream fs = null;
            try
            {
                // Options 0 gives compressed, unindented, unmerged output; e.g. options 3 sets
                // OPTION_DONT_COMPRESS and OPTION_PRETTY_PRINT, giving an uncompressed, indented
                // file.
                bool do_compress = (OPTION_DONT_COMPRESS & options) == 0;
                bool do_merge = (OPTION_MERGE_GROUPS & options) == OPTION_MERGE_GROUPS;

                MemoryStream astream = null;
                ZipFile zip = null;
                XmlTextWriter writer = null;

                // Compressed output is built in memory and zipped at the end; uncompressed output
                // goes straight to the target file, which FileMode.Create creates or truncates.
                if (do_compress)
                {
                    zip = new ZipFile();
                    astream = new MemoryStream();
                    writer = new XmlTextWriter(astream, Encoding.UTF8);
                }
                else
                {
                    fs = new FileStream(filename, FileMode.Create);
                    writer = new XmlTextWriter(fs, Encoding.UTF8);
                }
                if ((options & OPTION_PRETTY_PRINT) != 0)
                {
                    writer.Formatting = Formatting.Indented;
                }

                writer.WriteStartDocument();
                // Main element
                writer.WriteStartElement("amf");
                // Main element attributes
                writer.WriteAttributeString("unit", "millimeter");
                // Metadata
                writer.WriteStartElement("metadata");
                writer.WriteAttributeString("type", "cad");
                writer.WriteString("Garrotro-Host");
                writer.WriteEndElement();

                // If merge groups, create a new scene first
                if (do_merge)
                {
                    // Merging builds a separate scene with one group holding at most one model per
                    // extruder id; each source model is merged with its group's transform, and
                    // scene is then replaced so the loops below write only this group.
                    TopoScene s2 = new TopoScene();
                    TopoGroup g2 = s2.NewGroup();

                    // Maxcount models needed
                    TopoModel[] models = new TopoModel[Trans.host.MaxExtruderCount];

                    foreach (TopoGroup group in scene.Groups)
                    {
                        // Refreshes group.trans before it is handed to Merge.
                        group.UpdateMatrix();
                        foreach (TopoModel m in group.Models)
                        {
                            // ExtruderId indexes the array directly, so it must lie in 0 to
                            // MaxExtruderCount - 1.
                            if (models[m.ExtruderId] == null)
                            {
                                models[m.ExtruderId] = new TopoModel();
                                models[m.ExtruderId].ExtruderId = m.ExtruderId;
                                g2.AddModel(models[m.ExtruderId]);
                            }
                            models[m.ExtruderId].Merge(m, group.trans);
                        }

                    }

                    scene = s2;
                }

                // objectCount numbers written objects only; origin_shift records each model's
                // bounding-box centre for its volume offsets and for the constellation deltas.
                int objectCount = 0;
                Dictionary<TopoModel, RHVector3> origin_shift = new Dictionary<TopoModel, RHVector3>();
                // Objects
                foreach (TopoGroup group in scene.Groups)
                {
                    // Empty groups are skipped without using an id, so object ids stay contiguous.
                    if (group.Models.Count == 0)
                    {
                        continue;
                    }

                    group.UpdateMatrix();
                    writer.WriteStartElement("object");
                    writer.WriteAttributeString("id", objectCount.ToString());
                    // Metadata
                    writer.WriteStartElement("metadata");
                    writer.WriteAttributeString("type", "slic3r.extruder");
                    // The object's extruder comes from its first model and is written 1-based,
                    // e.g. ExtruderId 0 becomes 1.
                    writer.WriteString((group.Models.First().ExtruderId + 1).ToString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("metadata");
                    writer.WriteAttributeString("type", "name");
                    writer.WriteString(group.Name);
                    writer.WriteEndElement();
                    foreach (string type in group.meta.Keys)
                    {
                        writer.WriteStartElement("metadata");
                        writer.WriteAttributeString("type", type);
                        writer.WriteString(group.meta[type].ConvertToString());
                        writer.WriteEndElement();
                    }

                    // Mesh
                    writer.WriteStartElement("mesh");

                    // Vertices are all vertices of all volumes
                    writer.WriteStartElement("vertices");
                    // All volumes of an object share one vertices element, so vertex_map gives
                    // each vertex its index across every model of the group for the triangle lists
                    // below.
                    Dictionary<TopoVertex, int> vertex_map = new Dictionary<TopoVertex, int>();
                    int vcount = 0;
                    RHVector3 bedcorr = null;
                    foreach (TopoModel m in group.Models)
                    {
                        // First pass: bounding box of the model's vertices after the group
                        // transform, whose centre becomes this model's entry in origin_shift.
                        RHBoundingBox bb = new RHBoundingBox();
                        foreach (TopoVertex v in m.vertices)
                        {
                            RHVector3 p = new RHVector3(0, 0, 0);
                            group.TransformPoint(v.pos, p);
                            bb.Add(p);
                        }
                        RHVector3 model_origin = new RHVector3(bb.Center);
                        origin_shift[m] = model_origin;
                        // bedcorr is set once per group, to the first model's centre; every vertex
                        // of the group is shifted by it. E.g. with centre (100, 100, 10), a vertex
                        // at (110, 95, 0) is written as (10, -5, -10).
                        if (bedcorr == null) { bedcorr = origin_shift[m]; }

                        foreach (TopoVertex v in m.vertices)
                        {
                            RHVector3 p = new RHVector3(0, 0, 0);
                            group.TransformPoint(v.pos, p);
                            p.SubtractInternal(bedcorr);
                            writer.WriteStartElement("vertex");
                            writer.WriteStartElement("coordinates");
                            writer.WriteStartElement("x");
                            writer.WriteString(NumberConversion.ToString(p.x));
                            writer.WriteEndElement();
                            writer.WriteStartElement("y");
                            writer.WriteString(NumberConversion.ToString(p.y));
                            writer.WriteEndElement();
                            writer.WriteStartElement("z");
                            writer.WriteString(NumberConversion.ToString(p.z));
                            writer.WriteEndElement();
                            writer.WriteEndElement();
                            writer.WriteEndElement();
                            // Indices follow write order, so they match vertex positions within
                            // the vertices element.
                            vertex_map[v] = vcount;
                            vcount++;
                        }
                    }
                    writer.WriteEndElement();   // End vertices

                    // Volumes
                    bedcorr = null;
                    foreach (TopoModel m in group.Models)
                    {
                        // Reset to null just above and set again to the first model's centre, the
                        // same shift the vertices received.
                        if (bedcorr == null) { bedcorr = origin_shift[m]; }

                        writer.WriteStartElement("volume");
                        writer.WriteAttributeString("materialid", m.ExtruderId.ToString());
                        writer.WriteStartElement("metadata");
                        writer.WriteAttributeString("type", "slic3r.extruder");
                        writer.WriteString((m.ExtruderId + 1).ToString());
                        writer.WriteEndElement();
                        writer.WriteStartElement("metadata");
                        writer.WriteAttributeString("type", "slic3r.volume_type");
                        writer.WriteString("ModelPart");
                        writer.WriteEndElement();
                        writer.WriteStartElement("metadata");
                        writer.WriteAttributeString("type", "slic3r.matrix");
                        writer.WriteString("1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1");    // Identity transformation matrix (4x4)
                        writer.WriteEndElement();
                        writer.WriteStartElement("metadata");
                        writer.WriteAttributeString("type", "slic3r.source_object_id");
                        writer.WriteString(objectCount.ToString());
                        writer.WriteEndElement();
                        // Each volume's source offset is the first model's centre minus its own,
                        // e.g. first centre x 100 and this centre x 120 give -20; for the first
                        // model all three offsets are 0.
                        RHVector3 o_shift = origin_shift[m];
                        writer.WriteStartElement("metadata");
                        writer.WriteAttributeString("type", "slic3r.source_offset_x");
                        writer.WriteString(NumberConversion.ToString(-o_shift.x + bedcorr.x));
                        writer.WriteEndElement();
                        writer.WriteStartElement("metadata");
                        writer.WriteAttributeString("type", "slic3r.source_offset_y");
                        writer.WriteString(NumberConversion.ToString(-o_shift.y + bedcorr.y));
                        writer.WriteEndElement();
                        writer.WriteStartElement("metadata");
                        writer.WriteAttributeString("type", "slic3r.source_offset_z");
                        writer.WriteString(NumberConversion.ToString(-o_shift.z + bedcorr.z));
                        writer.WriteEndElement();
                        // Written only when a non-negative infill extruder is passed, and made
                        // 1-based like the extruder values.
                        if (infillExtruder > -1)
                        {
                            writer.WriteStartElement("metadata");
                            writer.WriteAttributeString("type", "slic3r.infill_extruder");
                            writer.WriteString(NumberConversion.ToString(infillExtruder + 1));
                            writer.WriteEndElement();
                        }
                        writer.WriteStartElement("metadata");
                        writer.WriteAttributeString("type", "name");
                        writer.WriteString(m.Name);
                        writer.WriteEndElement();

                        foreach (TopoTriangle tri in m.triangles)
                        {
                            writer.WriteStartElement("triangle");
                            writer.WriteStartElement("v1");
                            // A triangle vertex that is not in its model's vertex list has no
                            // vertex_map entry, which throws and ends the export in the catch
                            // block.
                            writer.WriteString(vertex_map[tri.vertices[0]].ToString());
                            writer.WriteEndElement();
                            writer.WriteStartElement("v2");
                            writer.WriteString(vertex_map[tri.vertices[1]].ToString());
                            writer.WriteEndElement();
                            writer.WriteStartElement("v3");
                            writer.WriteString(vertex_map[tri.vertices[2]].ToString());
                            writer.WriteEndElement();
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }

                    // End mesh
                    writer.WriteEndElement();
                    // End object
                    writer.WriteEndElement();
                    objectCount++;
                }

                // Constellation section
                writer.WriteStartElement("constellation");
                // One instance is written for each exported object, placing it back where its
                // vertices were moved from.
                writer.WriteAttributeString("id", "1");
                for (int i = 0; i < objectCount; i++)
                {
                    // The i-th non-empty group is found with the same filter as the object loop,
                    // so instance i matches object id i; its delta is the first model's centre,
                    // the value subtracted from that object's vertices.
                    RHVector3 o_shift = origin_shift[scene.Groups.Where(g => g.Models.Count > 0).ElementAt(i).Models.First()];
                    writer.WriteStartElement("instance");
                    writer.WriteAttributeString("objectid", i.ToString());
                    writer.WriteStartElement("deltax");
                    writer.WriteString(NumberConversion.ToString(o_shift.x));
                    writer.WriteEndElement();
                    writer.WriteStartElement("deltay");
                    writer.WriteString(NumberConversion.ToString(o_shift.y));
                    writer.WriteEndElement();
                    writer.WriteStartElement("deltaz");
                    writer.WriteString(NumberConversion.ToString(o_shift.z));
                    writer.WriteEndElement();
                    writer.WriteStartElement("rx");
                    writer.WriteString("0");
                    writer.WriteEndElement();
                    writer.WriteStartElement("ry");
                    writer.WriteString("0");
                    writer.WriteEndElement();
                    writer.WriteStartElement("rz");
                    writer.WriteString("0");
                    writer.WriteEndElement();
                    writer.WriteStartElement("scalex");
                    writer.WriteString("1");
                    writer.WriteEndElement();
                    writer.WriteStartElement("scaley");
                    writer.WriteString("1");
                    writer.WriteEndElement();
                    writer.WriteStartElement("scalez");
                    writer.WriteString("1");
                    writer.WriteEndElement();
                    writer.WriteStartElement("mirrorx");
                    writer.WriteString("1");
                    writer.WriteEndElement();
                    writer.WriteStartElement("mirrory");
                    writer.WriteString("1");
                    writer.WriteEndElement();
                    writer.WriteStartElement("mirrorz");
                    writer.WriteString("1");
                    writer.WriteEndElement();
                    writer.WriteStartElement("printable");
                    writer.WriteString("1");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                writer.WriteEndElement();
                // Pushes buffered XML into the memory or file stream before it is zipped or
                // closed.
                writer.Flush();
                if (do_compress)
                {
                    // Rewound so the zip entry reads the XML from its start; the entry is named
                    // after the target file's name without its directory.
                    astream.Seek(0, SeekOrigin.Begin);
                    FileInfo fi = new FileInfo(filename);
                    zip.AddEntry(fi.Name, astream);
                    // Writes the archive to the target path, replacing the file.
                    zip.Save(filename);
                }
                else
                {
                    fs.Close();
                }

            }
            catch (Exception e)
            {
                // Closes a partly written uncompressed file; the error is then shown and not
                // rethrown, so the call returns normally.
                if (fs != null) fs.Close();
                Trans.host.HostWindow.InvokeIfRequired(delegate (ISynchronizeInvoke c)
                {
                    MessageBox.Show(e.Message, Trans.T("L_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            }
        }
    }
}
