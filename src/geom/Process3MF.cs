using System;
using System.Collections.Generic;
using System.IO;
using OpenTK;
using PelneVio.basic;
using PelneVio.utils;
using System.Xml;
using Ionic.Zip;
using System.IO.Compression;
using System.Linq;

namespace PelneVio.geom
{
    class Process3MF
    {
        /// <summary>
        /// Returns how many millimeters one unit of the model's unit attribute equals. The match is
        /// exact and case sensitive, and any other or missing value falls through to 1. For
        /// example, "inch" gives 25.4, so a vertex x="2" is stored as 50.8.
        /// </summary>
        private static double UnitFromString(string u)
        {
            if(u == "centimeter")
            {
                return 10;
            }
            else if (u == "meter")
            {
                return 1000;
            }
            else if (u == "inch")
            {
                return 25.4;
            }
            else if (u == "foot")
            {
                return 304.8;
            }
            else if (u == "micron")
            {
                return 0.001;
            }
            // default is millimeter
            return 1;
        }

        /// <summary>
        /// Parses the 12 space-separated numbers into a row-vector affine matrix. The first nine
        /// fill the 3x3 part row by row, and the last three become the translation row M41..M43.
        /// Only the translation is multiplied by scale, so it ends up in millimeters while rotation
        /// and scale factors stay unitless. For example, "1 0 0 0 1 0 0 0 1 1 2 3" with scale 10
        /// gives the translation (10, 20, 30). Any token count other than 12 yields the identity.
        /// </summary>
        private static Matrix4d TransformFromString(string t,double scale)
        {
            // Starts all zero, but the 12-value branch sets every element, so no entry keeps that
            // zero by accident.
            Matrix4d m = new Matrix4d();
            // A transformation of an object is defined by a 12 value string of the form
            // “m00 m01 m02 m10 m11 m12 m20 m21 m22 m30 m31 m32”
            string[] s = t.Split(' ');
            if(s.Length == 12)
            {
                m.M11 = NumberConversion.ToDouble(s[0]);
                m.M12 = NumberConversion.ToDouble(s[1]);
                m.M13 = NumberConversion.ToDouble(s[2]);

                m.M21 = NumberConversion.ToDouble(s[3]);
                m.M22 = NumberConversion.ToDouble(s[4]);
                m.M23 = NumberConversion.ToDouble(s[5]);

                m.M31 = NumberConversion.ToDouble(s[6]);
                m.M32 = NumberConversion.ToDouble(s[7]);
                m.M33 = NumberConversion.ToDouble(s[8]);

                m.M41 = NumberConversion.ToDouble(s[9])*scale;
                m.M42 = NumberConversion.ToDouble(s[10])*scale;
                m.M43 = NumberConversion.ToDouble(s[11])*scale;

                // The fourth column is fixed to 0,0,0,1 so the result stays affine.
                m.M24 = m.M34 = m.M14 = 0;
                m.M44 = 1;
            }
            else
            {
                m = Matrix4d.Identity;
            }
            return m;
        }

        /// <summary>
        /// Builds a text key from the twelve affine elements using the default ToString. It is used
        /// only to group items with identical transforms during one import and is never written to
        /// a file. A difference in any single element produces a different key and therefore a
        /// separate group.
        /// </summary>
        private static string MatrixAsString(Matrix4d t)
        {
            return
                t.M11.ToString() + " " + t.M12.ToString() + " " + t.M13.ToString() + " " +
                t.M21.ToString() + " " + t.M22.ToString() + " " + t.M23.ToString() + " " +
                t.M31.ToString() + " " + t.M32.ToString() + " " + t.M33.ToString() + " " +
                t.M41.ToString() + " " + t.M42.ToString() + " " + t.M43.ToString();
        }


        /// <summary>
        /// Shares several pieces of state across elements in a single pass: unit, the current
        /// model, the vertex list v of the current object, the models dictionary by id, and
        /// transToGroup. Order in the stream matters. An object must start before its vertices and
        /// triangles, components can only refer to objects parsed earlier, and items are resolved
        /// against whatever objects exist when they are read. When forceGroup is given, every item
        /// goes into it and no scene events are fired here.
        /// </summary>
        private static void ImportFromStream(TopoScene scene,Stream stream, TopoGroup forceGroup = null)
        {
            double unit = 1;
            TopoModel model = null;
            XmlTextReader reader = null;
            // Stacks of open element names and their text, pushed on every start tag and popped on
            // the matching end tag.
            LinkedList<string> path = new LinkedList<string>();
            LinkedList<string> values = new LinkedList<string>();
            List<RHVector3> v = new List<RHVector3>();
            Dictionary<string, TopoModel> models = new Dictionary<string, TopoModel>();
            Dictionary<string, TopoGroup> transToGroup = new Dictionary<string, TopoGroup>();

            // Change propagation is off during the bulk load and is restored after the try/catch,
            // even if parsing fails.
            scene.PropagateChanges = false;
            try
            {
                reader = new XmlTextReader(stream);
                // DTDs are ignored and there is no resolver, so no external documents are fetched
                // while reading.
                reader.DtdProcessing = DtdProcessing.Ignore;
                reader.XmlResolver = null;

                while (reader.Read())
                {
                    // Read before the attribute loops, because MoveToNextAttribute moves the
                    // reader onto attribute nodes, where IsEmptyElement no longer describes the
                    // element.
                    bool empty = reader.IsEmptyElement;
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            path.AddLast(reader.Name);
                            values.AddLast("");
                            if (reader.Name == "model")
                            {
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "unit")
                                        unit = UnitFromString(reader.Value);
                                }
                            }
                            else if (reader.Name == "vertex")
                            {
                                // Missing coordinates stay 0. Multiplying by unit stores positions
                                // in millimeters, using the unit read from the root model element.
                                double x = 0, y = 0, z = 0;
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "x")
                                        x = unit * NumberConversion.ToDouble(reader.Value);
                                    else if (reader.Name == "y")
                                        y = unit * NumberConversion.ToDouble(reader.Value);
                                    else if (reader.Name == "z")
                                        z = unit * NumberConversion.ToDouble(reader.Value);
                                }
                                // The position in v equals the vertex's index within its object,
                                // which is what triangle v1..v3 refer to.
                                RHVector3 vert = new RHVector3(x, y, z);
                                v.Add(vert);
                            }
                            else if (reader.Name == "triangle")
                            {
                                // Indices point into v for the current object. An index out of
                                // range throws, which the outer catch turns into a message and
                                // ends the parse.
                                int v1 = 0, v2 = 0, v3 = 0;
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "v1")
                                        v1 = NumberConversion.ToInteger(reader.Value);
                                    else if (reader.Name == "v2")
                                        v2 = NumberConversion.ToInteger(reader.Value);
                                    else if (reader.Name == "v3")
                                        v3 = NumberConversion.ToInteger(reader.Value);
                                }
                                TopoVertex V1 = model.addVertex(v[v1]);
                                TopoVertex V2 = model.addVertex(v[v2]);
                                TopoVertex V3 = model.addVertex(v[v3]);
                                TopoTriangle trg = new TopoTriangle(model, V1, V2, V3);
                                // The normal is computed from the vertex order, not read from the
                                // file.
                                trg.RecomputeNormal();
                                model.AddTriangle(trg);
                            }
                            else if (reader.Name == "object")
                            {
                                // Vertex indices are local to each object, so the list restarts
                                // here.
                                v.Clear();
                                // A missing id becomes the empty key, and a repeated id replaces
                                // the earlier entry in models.
                                string id = "";
                                string name = "Unknown";
                                model = new TopoModel();
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "id")
                                        id = reader.Value;
                                    if (reader.Name == "name")
                                        name = reader.Value;
                                }
                                model.Name = name;
                                // Registered before its mesh is read; the same instance is filled
                                // as its vertices and triangles follow.
                                models[id] = model;

                            }
                            else if (reader.Name == "component")
                            {
                                // Merges an already parsed object into the current model with the
                                // component's transform. An empty or unknown objectid is skipped
                                // without notice.
                                string modelId = "";
                                Matrix4d trans = Matrix4d.Identity;
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "objectid")
                                        modelId = reader.Value;
                                    if (reader.Name == "transform")
                                        trans = TransformFromString(reader.Value, unit);
                                }
                                if (modelId.Length > 0 && models.ContainsKey(modelId))
                                {
                                    model.Merge(models[modelId], trans);
                                }
                            }
                            else if (reader.Name == "item")
                            {
                                // A build item places one object into the scene, optionally with a
                                // transform.
                                string modelId = "";
                                Matrix4d trans = Matrix4d.Identity;
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "objectid")
                                        modelId = reader.Value;
                                    if (reader.Name == "transform")
                                        trans = TransformFromString(reader.Value, unit);
                                }
                                // Items whose transform strings are equal share one group, looked
                                // up by this key.
                                string transStr = MatrixAsString(trans);

                                // Items that reference an unknown object id are ignored.
                                if (models.ContainsKey(modelId))
                                {
                                    TopoGroup group = forceGroup;
                                    bool newGroup = false;
                                    if (group == null)
                                    {
                                        // The first item with a given transform creates the group,
                                        // and later items with the same key are added to it.
                                        if (transToGroup.ContainsKey(transStr))
                                            group = transToGroup[transStr];
                                        else
                                        {
                                            newGroup = true;
                                            group = scene.NewGroup();
                                            // The group takes the translation and scale of the
                                            // transform. The full matrix, rotation included, is
                                            // passed to Merge below.
                                            Vector3d tt = trans.ExtractTranslation();
                                            group.Position = new RHVector3(tt.X, tt.Y, tt.Z);
                                            Vector3d te = trans.ExtractScale();
                                            group.Scale = new RHVector3(te.X, te.Y, te.Z);
                                            transToGroup[transStr] = group;
                                        }
                                    }
                                    // Apply transformations
                                    model = new TopoModel();
                                    model.Name = models[modelId].Name;
                                    model.Merge(models[modelId], trans);
                                    // Repair, statistics and analysis run on the placed copy,
                                    // after the transform has been applied.
                                    model.RepairUnobtrusive();
                                    model.statistics();
                                    model.AnalyseFast();
                                    // The group stays locked while its model list, name, origin,
                                    // bounding box and selection change together.
                                    lock (group)
                                    {
                                        group.AddModel(model);
                                        if (newGroup)
                                        {
                                            // A newly created group is named after its first
                                            // model.
                                            group.Name = model.Name;
                                        }
                                        group.UpdateOrigin();
                                        group.UpdateBoundingBox();
                                        group.Selected = true;
                                    }
                                }
                            }
                            else if (reader.Name == "metadata")
                            {
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "type")
                                        reader.Value.ToLower();
                                }
                            }
                            else if (reader.Name == "resources")
                            {
                                // Clears the current model at the start of the resources section.
                                model = null;
                            }
                            // Self-closing elements get no EndElement, so their stack entries are
                            // popped right away to keep path and values balanced.
                            if (empty)
                            {
                                path.RemoveLast();
                                values.RemoveLast();
                            }
                            break;
                        // Text is accumulated only while the innermost open element is metadata.
                        case XmlNodeType.Text:
                            if (path.Last.Value == "metadata")
                            {
                                string combined = values.Last() + reader.Value;
                                values.RemoveLast();
                                values.AddLast(combined);
                            }
                            break;
                        case XmlNodeType.EndElement:
                            path.RemoveLast();
                            values.RemoveLast();
                            break;
                    }
                }
                // Runs only after a complete parse. The source objects are cleared once every item
                // has made its own copy.
                foreach (TopoModel m2 in models.Values)
                    m2.Clear();
                models.Clear();
                // Forces a full collection of all generations to release the memory of the source
                // meshes.
                GC.Collect(2, GCCollectionMode.Forced);
            }
            catch (Exception ex)
            {
                // Shown through InvokeIfRequired on the host window. Models and groups added
                // before the failure remain in the scene.
                CUtil.InvokeIfRequired(Trans.host.HostWindow, (c) =>
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message, Trans.T("L_ERROR"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                });
            }
            scene.PropagateChanges = true;
            // With a forced group, firing the scene events is left to the caller.
            if (forceGroup == null)
            {
                scene.FireSceneChanged();
                scene.FireMeshChanged();
            }
        }

        /// <summary>
        /// Parses every entry under "3D/" ending in ".model", matched case sensitively and without
        /// a leading slash. Each entry is parsed in its own call with fresh state, so ids in one
        /// part cannot refer to objects in another.
        /// </summary>
        public static void ImportScene(TopoScene scene, string filename, TopoGroup forceGroup = null)
        {
            try
            {
                using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(filename))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // look for dir 3D
                        if (entry.FullName.StartsWith("3D/") && entry.FullName.EndsWith(".model"))
                        {
                            using (Stream s = entry.Open())
                            {
                                // The entry is copied into memory so the parser reads a seekable
                                // stream. The rewind is needed because CopyTo leaves the position
                                // at the end, and without it the parser would read nothing.
                                var tmpStream = new MemoryStream();
                                s.CopyTo(tmpStream);
                                tmpStream.Seek(0, SeekOrigin.Begin);
                                RLog.info("import 3mf file");
                                ImportFromStream(scene, tmpStream, forceGroup);
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                CUtil.InvokeIfRequired(Trans.host.HostWindow, (c) =>
                {
                    System.Windows.Forms.MessageBox.Show(err.Message, Trans.T("L_ERROR"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                });
            }
        }


        /// <summary>
        /// Does the same as ImportScene but reads the archive with Ionic.Zip, using the same entry
        /// filter and per-part parsing.
        /// </summary>
        public static void ImportSceneZipDotNet(TopoScene scene, string filename, TopoGroup forceGroup = null)
        {
            try
            {
                using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(filename))
                {
                    foreach (Ionic.Zip.ZipEntry e in zip)
                    {
                        // look for dir 3D
                        if (e.FileName.StartsWith("3D/") && e.FileName.EndsWith(".model"))
                        {
                            var tmpStream = new MemoryStream();
                            // Extract writes the decompressed entry into the memory stream, which
                            // is then rewound before parsing.
                            e.Extract(tmpStream);
                            tmpStream.Seek(0, SeekOrigin.Begin);
                            RLog.info("import 3mf file");
                            ImportFromStream(scene, tmpStream, forceGroup);
                        }
                    }
                }
            }
            catch (Exception err)
            {
                CUtil.InvokeIfRequired(Trans.host.HostWindow, (c) =>
                {
                    System.Windows.Forms.MessageBox.Show(err.Message, Trans.T("L_ERROR"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                });
            }
        }

        /// <summary>
        /// Writes the content types part, a relationship pointing to /3D/3dmodel.model, and that
        /// model part. Each mesh is written in model-local coordinates, and placement goes into the
        /// build item transforms. With keepTransformations false, every item gets the identity.
        /// </summary>
        public static void ExportScene(TopoScene scene, string filename, bool keepTransformations = true)
        {
            try
            {
                MemoryStream stream = null;
                Ionic.Zip.ZipFile zipPackage = null;
                XmlTextWriter writer = null;


                zipPackage = new Ionic.Zip.ZipFile();
                zipPackage.AddEntry("[Content_Types].xml", @"<?xml version=""1.0"" encoding=""UTF-8""?><Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types""><Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml"" /><Default Extension=""model"" ContentType=""application/vnd.ms-package.3dmanufacturing-3dmodel+xml"" /></Types>");
                zipPackage.AddEntry("_rels/.rels", @"<?xml version=""1.0"" encoding=""UTF-8""?><Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships""><Relationship Target=""/3D/3dmodel.model"" Id=""rel0"" Type=""http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel"" /></Relationships>");
                // The stream is added to the zip only at the end, after the whole document is
                // written and rewound.
                stream = new MemoryStream();
                writer = new XmlTextWriter(stream, System.Text.Encoding.UTF8);
                writer.Formatting = Formatting.None;

                writer.WriteStartDocument();
                writer.WriteStartElement("model");
                // Millimeters are declared, so coordinates are written unscaled and import reads
                // them with factor 1.
                writer.WriteAttributeString("unit", "millimeter");
                writer.WriteAttributeString("xml:lang", "en-US");
                writer.WriteAttributeString("xmlns:m", "http://schemas.microsoft.com/3dmanufacturing/material/2015/02");
                writer.WriteAttributeString("xmlns", "http://schemas.microsoft.com/3dmanufacturing/core/2015/02");



                writer.WriteStartElement("metadata");
                writer.WriteAttributeString("name", "CreationDate");
                // Uses the current culture's short date format.
                writer.WriteString(DateTime.Now.ToShortDateString());
                writer.WriteEndElement();

                writer.WriteStartElement("metadata");
                writer.WriteAttributeString("name", "Description");
                writer.WriteString("Created by Garrotro-Host");
                writer.WriteEndElement();

                writer.WriteStartElement("resources");

                // Ids start at 1 and count up across all groups in iteration order. The build pass
                // relies on the same order.
                int objectId = 1;
                foreach (TopoGroup g in scene.Groups)
                {
                    foreach (TopoModel model in g.Models)
                    {
                        // Runs once per model of the group; the build loop later reads each
                        // model's Group.trans.
                        g.UpdateMatrix();

                        writer.WriteStartElement("object");
                        writer.WriteAttributeString("id", objectId.ToString());
                        writer.WriteAttributeString("name", model.Name);
                        writer.WriteAttributeString("type", "model");
                        writer.WriteStartElement("mesh");
                        writer.WriteStartElement("vertices");
                        // Maps each vertex object to its zero-based position in this object's
                        // vertex list. For example, the third vertex written gets 2, and triangles
                        // use that number.
                        Dictionary<TopoVertex, int> vertexIndex = new Dictionary<TopoVertex, int>();
                        int j = 0;
                        foreach (TopoVertex v in model.vertices)
                        {
                            RHVector3 p = v.pos;
                            writer.WriteStartElement("vertex");
                            writer.WriteAttributeString("x", NumberConversion.ToString(p.x));
                            writer.WriteAttributeString("y", NumberConversion.ToString(p.y));
                            writer.WriteAttributeString("z", NumberConversion.ToString(p.z));
                            writer.WriteEndElement();
                            vertexIndex[v] = j++;
                        }
                        writer.WriteEndElement();
                        writer.WriteStartElement("triangles");
                        foreach (TopoTriangle trg in model.triangles)
                        {
                            writer.WriteStartElement("triangle");
                            // A triangle vertex that is not in model.vertices throws here, and the
                            // catch below reports it.
                            writer.WriteAttributeString("v1", vertexIndex[trg.vertices[0]].ToString());
                            writer.WriteAttributeString("v2", vertexIndex[trg.vertices[1]].ToString());
                            writer.WriteAttributeString("v3", vertexIndex[trg.vertices[2]].ToString());
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        // Indices are per object, so the map is emptied before the next model.
                        vertexIndex.Clear();
                        objectId++;
                    }
                }
                writer.WriteEndElement();

                writer.WriteStartElement("build");
                // Resets to 1 so each item's objectid matches the object written for the same
                // model in the first pass.
                objectId = 1;
                foreach (TopoGroup g in scene.Groups)
                {
                    foreach (TopoModel model in g.Models)
                    {
                        Matrix4d mat = model.Group.trans;
                        // Uses the same 12-value row order that TransformFromString reads, with
                        // the translation taken from M41..M43 and no unit scaling.
                        string t = NumberConversion.ToString(mat.M11) + " " + NumberConversion.ToString(mat.M12) + " " + NumberConversion.ToString(mat.M13) + " " +
                          NumberConversion.ToString(mat.M21) + " " + NumberConversion.ToString(mat.M22) + " " + NumberConversion.ToString(mat.M23) + " " +
                          NumberConversion.ToString(mat.M31) + " " + NumberConversion.ToString(mat.M32) + " " + NumberConversion.ToString(mat.M33) + " " +
                          NumberConversion.ToString(mat.M41) + " " + NumberConversion.ToString(mat.M42) + " " + NumberConversion.ToString(mat.M43);
                        if (!keepTransformations)
                            t = "1 0 0 0 1 0 0 0 1 0 0 0"; // Identity
                        writer.WriteStartElement("item");
                        writer.WriteAttributeString("objectid", objectId.ToString());
                        writer.WriteAttributeString("transform", t);
                        writer.WriteEndElement();
                        objectId++;
                    }
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
                // Flush pushes the buffered XML into the memory stream before it is rewound and
                // handed to the zip.
                writer.Flush();
                stream.Seek(0, SeekOrigin.Begin);
                zipPackage.AddEntry("3D/3dmodel.model", stream);
                // The archive is written only here; an exception anywhere above goes to the
                // message box before Save is reached.
                zipPackage.Save(filename);
            }
            catch (Exception e)
            {
                CUtil.InvokeIfRequired(Trans.host.HostWindow, (c) =>
                {
                    System.Windows.Forms.MessageBox.Show(e.Message, Trans.T("L_ERROR"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                });
            }
        }
    }
}
