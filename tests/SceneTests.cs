/*
 * Drives the shared main window and its scene as a user would: cubes are written to the temp
 * folder as STL, OBJ, 3DS, AMF and 3MF, loaded, then moved, grouped, packed, repaired, saved and
 * reloaded. Scene and printer section belong to the one window all tests share, so each test
 * starts with NewScene and printer keys go back through WithPrinter. Results are checked through
 * rounded bounding boxes, sorted world-space triangles, tree nodes found by tag and the titles of
 * dialogs answered by Host.AnswerDialogs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PelneVio.geom;
using PelneVio.utils;
using Xunit;

namespace PelneVio.Tests
{
    public class SceneTests
    {
        /// <summary>
        /// All tests share one window and scene, so each starts by emptying it.
        /// </summary>
        private static TopoScene NewScene()
        {
            Host.Window.Scene.Clear();
            return Host.Window.Scene;
        }

        private static void Load(params string[] files)
        {
            bool done = false;
            // The callback is the only sign the load finished; WaitFor keeps the window's thread
            // pumping until it runs.
            Host.Window.Scene.LoadAsync(files, 1, null, p => done = true);
            Host.WaitFor(() => done);
        }

        private static string Stl(string name, double size, double x = 0)
        {
            // A binary STL cube of the given edge with its corner at (x, 0, 0).
            return Host.WriteStl(name + ".stl", Host.Cube(size, x), true);
        }

        // Runs body with the printer keys set ("key=value key=value"), then restores the section.
        private static void WithPrinter(string settings, Action body)
        {
            IniSection s = Host.Window.printer.section;
            // The entries are copied and the finally puts the whole copy back, so keys the body
            // added vanish and changed ones revert. settings splits at spaces, then at =.
            Dictionary<string, string> saved = new Dictionary<string, string>(s.entries);
            try
            {
                foreach (string[] kv in settings.Split(' ').Select(t => t.Split('=')))
                {
                    s.SetStringValue(kv[0], kv[1]);
                }
                body();
            }
            finally
            {
                s.entries = saved;
            }
        }

        private static double Size(TopoGroup g)
        {
            // The x extent rounded to 3 places; for the cubes used here that is the edge length.
            return Math.Round(g.BoundingBox.xMax - g.BoundingBox.xMin, 3);
        }

        private static string Centre(TopoGroup g)
        {
            // Rounding lets a centre of (109.9999, 95) compare as "110 95".
            return Math.Round(g.BoundingBox.Center.x, 3) + " " + Math.Round(g.BoundingBox.Center.y, 3);
        }

        private static bool Overlap(RHBoundingBox a, double xMin, double xMax, double yMin, double yMax)
        {
            // Strict comparisons: boxes that only touch along an edge do not overlap.
            return a.xMax > xMin && a.xMin < xMax && a.yMax > yMin && a.yMin < yMax;
        }

        private static void AssertPacked(TopoScene scene)
        {
            foreach (TopoGroup a in scene.Groups)
            {
                RHBoundingBox b = a.BoundingBox;
                // A group counts as packed when it is not flagged outside and its box overlaps no
                // other group's box in x and y.
                Assert.False(a.outside || scene.Groups.Any(o => o != a && Overlap(o.BoundingBox, b.xMin, b.xMax, b.yMin, b.yMax)));
            }
        }

        // The scene's triangles in world coordinates, sorted.
        private static List<string> World(TopoScene scene)
        {
            // One point is reused for every vertex; each is formatted before the next transform
            // overwrites it. Sorting the per-triangle strings makes the list independent of group,
            // model and triangle order, so two scenes compare equal when their triangles sit in
            // the same world places.
            RHVector3 p = new RHVector3(0, 0, 0);
            return scene.Groups.SelectMany(g => g.Models.SelectMany(m => m.triangles).Select(t => string.Concat(t.vertices.Select(v =>
            {
                g.UpdateMatrix();
                g.TransformPoint(v.pos, p);
                return string.Format(CultureInfo.InvariantCulture, "{0:F2} {1:F2} {2:F2} ", p.x, p.y, p.z);
            })))).OrderBy(s => s, StringComparer.Ordinal).ToList();
        }

        private static TreeNode Node(object tag)
        {
            // Looks one level deep, at top-level nodes and their direct children, comparing Tag by
            // reference; null when none matches.
            return Host.Window.ObjectsView.Nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(n.Nodes.Cast<TreeNode>()))
                .FirstOrDefault(n => n.Tag == tag);
        }

        private static string WriteObj(string name, double[][] tris)
        {
            // Three new vertices per triangle, and the face names them by negative indexes counted
            // back from the last vertex, once each in the plain, v/vt and v//vn forms.
            File.WriteAllText(Host.Temp(name), string.Concat(tris.Select(t => string.Format(CultureInfo.InvariantCulture,
                "v {0} {1} {2}\nv {3} {4} {5}\nv {6} {7} {8}\nf -3 -2/1 -1//1\n", t.Cast<object>().ToArray()))));
            return Host.Temp(name);
        }

        private static string Write3ds(string name, double[][] tris)
        {
            // A chunk is a 2-byte id, a 4-byte length that counts its own 6-byte header, then its
            // content.
            Func<ushort, IEnumerable<byte>, byte[]> chunk = (id, content) =>
                BitConverter.GetBytes(id).Concat(BitConverter.GetBytes(6 + content.Count())).Concat(content).ToArray();
            IEnumerable<byte> verts = BitConverter.GetBytes((ushort)(tris.Length * 3))
                .Concat(tris.SelectMany(t => t).SelectMany(d => BitConverter.GetBytes((float)d)));
            // Each face is four ushorts: three vertex indexes and a 0 word. Example: i = 5 is face
            // 1, corner 1, giving index 1 * 3 + 1 = 4.
            IEnumerable<byte> faces = BitConverter.GetBytes((ushort)tris.Length)
                .Concat(Enumerable.Range(0, tris.Length * 4).SelectMany(i => BitConverter.GetBytes((ushort)(i % 4 == 3 ? 0 : i / 4 * 3 + i % 4))));
            byte[] mesh = chunk(0x4100, chunk(0x4110, verts).Concat(chunk(0x4120, faces)));
            File.WriteAllBytes(Host.Temp(name), chunk(0x4D4D, chunk(0x3D3D, chunk(0x4000, Encoding.ASCII.GetBytes("cube\0").Concat(mesh)))));
            return Host.Temp(name);
        }

        // An AMF in inches with two objects: "big" (a 1 inch cube) and "small" (0.5 inch).
        private static string WriteAmf(string name, bool zipped)
        {
            // Each triangle gets its own three vertices, so triangle i uses vertices 3i to 3i+2;
            // "xyz"[i % 3] names the coordinate tag.
            string xml = "<?xml version=\"1.0\"?><amf unit=\"inch\">" + string.Concat(new[] { "big", "small" }.Select(o =>
                "<object id=\"" + o + "\"><mesh><vertices>" + string.Concat(Host.Cube(o == "big" ? 1 : 0.5).SelectMany(t => t).Select((d, i) =>
                    (i % 3 == 0 ? "<vertex><coordinates>" : "") + "<" + "xyz"[i % 3] + ">"
                    + d.ToString(CultureInfo.InvariantCulture) + "</" + "xyz"[i % 3] + ">" + (i % 3 == 2 ? "</coordinates></vertex>" : "")))
                + "</vertices><volume><metadata type=\"name\">" + o + "</metadata>"
                + string.Concat(Enumerable.Range(0, 12).Select(i => $"<triangle><v1>{3 * i}</v1><v2>{3 * i + 1}</v2><v3>{3 * i + 2}</v3></triangle>"))
                + "</volume></mesh></object>")) + "</amf>";
            File.WriteAllText(Host.Temp(name), xml);
            // The zipped form overwrites the plain file just written with an archive whose only
            // entry is model.amf.
            if (zipped)
            {
                using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
                {
                    zip.AddEntry("model.amf", xml);
                    zip.Save(Host.Temp(name));
                }
            }
            return Host.Temp(name);
        }

        [Fact]
        public void StlCubesLoadCentredAsGroupsOf12Triangles()
        {
            TopoScene scene = NewScene();
            // This file goes through the window's LoadFiles, which gives no callback, so the test
            // waits for both the group and its tree node.
            Host.Window.LoadFiles(new[] { Host.WriteStl("ascii.stl", Host.Cube(20), false) });
            Host.WaitFor(() => scene.Groups.Count == 1 && Host.Window.ObjectsView.Nodes.Count == 1);
            Load(Host.WriteStl("binary.stl", Host.Cube(20, 50, 50), true));
            Assert.Equal(2, scene.Groups.Count);
            foreach (TopoGroup g in scene.Groups)
            {
                Assert.Equal(12, g.Models.Single().triangles.Count());
                Assert.True(g.Selected);
                // Both cubes are expected at centre (100, 100), although the binary one was
                // written with its corner at (50, 50).
                Assert.Equal(100, g.BoundingBox.Center.x, 3);
                Assert.Equal(100, g.BoundingBox.Center.y, 3);
                Assert.Equal(20, g.BoundingBox.xMax - g.BoundingBox.xMin, 3);
            }
            Assert.Equal("ascii", scene.Groups[0].Models[0].Name);
        }

        [Fact]
        public void ObjAnd3dsAndInchAmfZippedAndPlainLoadCentred()
        {
            TopoScene scene = NewScene();
            Load(WriteObj("objcube.obj", Host.Cube(10, 5, 5)), Write3ds("cube3ds.3ds", Host.Cube(10)), WriteAmf("inch-zip.amf", true),
                 WriteAmf("inch-plain.amf", false));
            // Each AMF object becomes its own group named from its metadata, and the inch unit
            // scales the cubes to 25.4 and 12.7.
            Assert.Equal(new[] { "objcube", "cube3ds", "big", "small", "big", "small" }, scene.Groups.Select(g => g.Models.Single().Name));
            Assert.Equal(new[] { 10, 10, 25.4, 12.7, 25.4, 12.7 }, scene.Groups.Select(Size));
            Assert.All(scene.Groups, g => Assert.True(g.Models[0].closed && g.Models[0].triangles.Count == 12
                && Centre(g) == "100 100" && g.Selected));
        }

        [Fact]
        public void BrokenFilesShowAnErrorAndTheOthersStillLoad()
        {
            TopoScene scene = NewScene();
            string[] files = { "broken.stl", "broken.obj", "broken.3ds", "broken.amf", "broken.3mf" };
            Array.ForEach(files, f => File.WriteAllText(Host.Temp(f), "f 1 2 3\n"));
            int logged = Host.Window.textLog.TextLength;
            // logged marks where the log ended, so only text from this load is searched. Expected:
            // two error dialogs for the five broken files, the first three names in the log, and
            // the good cube still loaded.
            List<string> titles = Host.AnswerDialogs(() => Load(files.Select(Host.Temp).Concat(new[] { Stl("good", 20) }).ToArray()));
            Assert.Equal(new[] { Trans.T("L_ERROR"), Trans.T("L_ERROR") }, titles);
            Assert.All(files.Take(3), f => Assert.Contains(f, Host.Window.textLog.Text.Substring(logged)));
            Assert.Equal("good", scene.Groups.Single().Models.Single().Name);
        }

        [Fact]
        public void TwoCubesSavedAs3mfLoadBackInTheSamePlace()
        {
            TopoScene scene = NewScene();
            Load(Stl("3mf20", 20), Stl("3mf10", 10));
            Host.Window.buttonAutoPosition.PerformClick();
            // World coordinates after packing, compared with those after the 3MF round trip, so
            // the file must keep each group's placement.
            List<string> before = World(scene);
            Host.Window.SaveFile(Host.Temp("two.3mf"));
            scene.Clear();
            Load(Host.Temp("two.3mf"));
            Assert.Equal(2, scene.Groups.Count);
            Assert.Equal(before, World(scene));
        }

        [Fact]
        public void AmfHintsAndStlPerExtruderAndSingleObjSaveAndLoadBack()
        {
            TopoScene scene = NewScene();
            MainWindow w = Host.Window;
            string[] files = { "hint0.amf", "hint1.amf", "hint2.amf", "ext_1.stl", "ext_2.stl", "ext_3.stl", "all.obj" };
            // Files left from an earlier run are deleted, so the File.Exists check below tests
            // this run.
            Array.ForEach(files, f => File.Delete(Host.Temp(f)));
            WithPrinter("extruder_count=3", () =>
            {
                scene.NewGroup(); // empty, as while a repair runs
                Load(Stl("save20", 20), Stl("save10", 10));
                scene.Groups[1].Models[0].ExtruderId = 1; // extruder 0 unused
                scene.Groups[2].Models[0].ExtruderId = 2;
                Assert.Empty(Host.AnswerDialogs(() =>
                {
                    for (int hint = 2; hint >= 0; hint--)
                    {
                        w.comboSlicerHint.SelectedIndex = hint;
                        w.SaveFile(Host.Temp(files[hint]));
                    }
                }));
                w.SaveFile(Host.Temp("all.obj"));
                w.checkPerExtruder.Checked = true;
                try
                {
                    w.SaveFile(Host.Temp("ext.stl"));
                }
                finally
                {
                    w.checkPerExtruder.Checked = false;
                }
            });
            // hint0 is expected to be a zip (PK) and hints 1 and 2 plain XML.
            Assert.Equal(new[] { "PK", "<?", "<?" }, files.Take(3).Select(f => File.ReadAllText(Host.Temp(f)).Substring(0, 2)));
            // No file is expected for extruder 0, which no model uses; ext_2 and ext_3 hold
            // extruders 1 and 2.
            Assert.False(File.Exists(Host.Temp("ext_1.stl")));
            scene.Clear();
            Load(files.Select(Host.Temp).ToArray());
            // Traced per file: hint0 and hint2 give one group per model (12 and 12), hint1 one
            // group with both (24), ext_2 the 20 cube, ext_3 the 10 cube, and all.obj both in one
            // group. The 24-triangle groups measure 20 because the 10 cube lies within the 20
            // cube's x extent.
            Assert.Equal(new[] { 12, 12, 24, 12, 12, 12, 12, 24 }, scene.Groups.Select(g => g.Models.Sum(m => m.triangles.Count)));
            Assert.Equal(new[] { 20.0, 10, 20, 20, 10, 20, 10, 20 }, scene.Groups.Select(Size));
        }

        [Fact]
        public void AutoPositionPacksOnRequestAndOnLoadWhenSwitchedOn()
        {
            TopoScene scene = NewScene();
            Load(Stl("pack1", 20), Stl("pack2", 30));
            Host.Window.buttonAutoPosition.PerformClick();
            AssertPacked(scene);
            // With the switch on, loading alone is expected to pack; it is turned off again so
            // other tests load centred.
            Host.Window.checkAutoPosition.Checked = true;
            try
            {
                Load(Stl("pack3", 20));
            }
            finally
            {
                Host.Window.checkAutoPosition.Checked = false;
            }
            Assert.Equal(3, scene.Groups.Count);
            AssertPacked(scene);
        }

        [Fact]
        public void FullBedStopsPackingUntilAGroupIsRemoved()
        {
            TopoScene scene = NewScene();
            Button pack = Host.Window.buttonAutoPosition;
            WithPrinter("print_area_width=50 print_area_depth=50", () =>
            {
                Load(Stl("full1", 20), Stl("full2", 20));
                // The first click on the 50 by 50 bed reports a full bed and sets AutosizeFailed;
                // a second click shows nothing more.
                Assert.Equal(new[] { "Printer bed full" }, Host.AnswerDialogs(pack.PerformClick));
                Assert.True(scene.AutosizeFailed);
                Assert.Empty(Host.AnswerDialogs(pack.PerformClick));
                // Unchecking group 1 leaves group 0 as the only selected group, so Remove takes
                // that one, and removing clears AutosizeFailed.
                Node(scene.Groups[1]).Checked = false;
                Host.Window.buttonRemove.PerformClick();
                Assert.False(scene.AutosizeFailed);
                Load(Stl("full3", 10));
                Assert.Empty(Host.AnswerDialogs(pack.PerformClick));
                AssertPacked(scene);
            });
        }

        [Fact]
        public void K8200PacksClearOfItsDumpArea()
        {
            // Four dump-area layouts on a bed 80 wide or 80 deep; the layout string is also the
            // assertion message, naming the one that failed.
            foreach (string dump in new[] { "print_area_width=80 dump_area_width=80 dump_area_depth=50",
                "print_area_width=80 dump_area_width=80 dump_area_front=150 dump_area_depth=50",
                "print_area_depth=80 dump_area_front=10 dump_area_width=50 dump_area_depth=60",
                "print_area_depth=80 dump_area_left=150 dump_area_front=10 dump_area_width=50 dump_area_depth=60" })
            {
                TopoScene scene = NewScene();
                WithPrinter("printer_type=K8200 " + dump, () =>
                {
                    PrinterSettings p = Host.Window.printer;
                    Load(Stl("k8200-1", 40), Stl("k8200-2", 40), Stl("k8200-3", 40));
                    Host.Window.buttonAutoPosition.PerformClick();
                    Assert.All(scene.Groups, g => Assert.False(g.outside || Overlap(g.BoundingBox, p.DumpAreaLeft, p.DumpAreaLeft + p.DumpAreaWidth,
                        p.DumpAreaFront, p.DumpAreaFront + p.DumpAreaDepth), dump));
                });
            }
        }

        [Fact]
        public void ArrangeMovesRegroupsRemovesAndClearsWithTheList()
        {
            TopoScene scene = NewScene();
            MainWindow w = Host.Window;
            Load(Stl("arr-a", 20), Stl("arr-b", 10), Stl("arr-c", 10, 30));
            TopoGroup a = scene.Groups[0], b = scene.Groups[1], c = scene.Groups[2];
            TopoModel mc = c.Models[0];
            Node(c).Checked = false;
            // c is unchecked, so the move applies to a and b only; their expected centres become
            // 110 95 while c stays at 100 100.
            w.numericY.Value = -5;
            w.buttonMove.PerformClick();
            w.numericY.Value = 0;
            Assert.Equal(new[] { "110 95", "110 95", "100 100" }, scene.Groups.Select(Centre));

            // the model of a to a new group at the same place; a goes
            w.ObjectsView.SelectedNode = Node(a.Models[0]);
            // Moving a's only model to a new group removes the emptied a; the new group keeps the
            // model's place.
            w.buttonNewGroup.PerformClick();
            TopoGroup n = scene.Groups.Last();
            Assert.True(Node(a) == null && Size(n) == 20 && Centre(n) == "110 95");

            // the model of c to the selected group b; c goes
            n.Selected = false;
            // n was deselected, so b is the only selected group and receives mc; c, left empty, is
            // removed.
            w.ObjectsView.SelectedNode = Node(mc);
            w.buttonToGroup.PerformClick();
            Assert.Equal(new[] { b, n }, scene.Groups);
            Assert.True(Node(b).Nodes.Count == 2 && Node(c) == null && Size(b) == 40);
            w.ObjectsView.SelectedNode = Node(mc);
            w.buttonNewGroup.PerformClick();
            Assert.Equal(10, Size(b)); // b keeps its own model and shrinks to it

            // b is still selected, so Remove takes b, and Clear empties both the scene and the
            // tree.
            w.buttonRemove.PerformClick();
            Assert.True(scene.Groups.Count == 2 && Node(b) == null);
            w.buttonClear.PerformClick();
            Assert.Empty(scene.Groups);
            Assert.Empty(w.ObjectsView.Nodes);
        }

        [Fact]
        public void RepairBringsTheResultIntoTheSameGroupWarnsWhileRunningAndTheOriginalBackOnFailure()
        {
            TopoScene scene = NewScene();
            Assert.True(scene.SupportRepair);
            Load(Stl("repair1", 20), Stl("repair2", 10));
            TopoGroup g = scene.Groups[0];
            // The first click starts a repair; the second, while it runs, is expected to show a
            // warning. The wait ends when g again holds one model with a tree node, the repaired
            // one.
            Host.Window.buttonRepair.PerformClick();
            Assert.Equal(new[] { Trans.T("L_WARNING") }, Host.AnswerDialogs(() =>
            {
                Host.Window.buttonRepair.PerformClick();
                Host.WaitFor(() => g.Models.Count == 1 && Node(g.Models[0]) != null);
            }));
            // The result comes back into g with the same size and centre, resting on z = 0.
            Assert.True(scene.Groups[0] == g && g.Models[0].triangles.Count == 12 && Size(g) == 20 && Centre(g) == "100 100"
                && g.BoundingBox.zMin == 0);

            // The tool fails when it cannot write its result: repaired.3mf and the copy's name in it are directories.
            string result = Path.Combine(Host.Window.WorkingDirectory, "repaired.3mf");
            File.Delete(result);
            Directory.CreateDirectory(Path.Combine(result, "unrepaired.3mf"));
            try
            {
                bool shown = false;
                // The repair finishes in its own time, so the answer callback flags the error
                // dialog and WaitFor holds until it has opened; the model is then expected back
                // unchanged in g.
                Assert.Equal(new[] { Trans.T("L_ERROR") }, Host.AnswerDialogs(() =>
                {
                    Host.Window.buttonRepair.PerformClick();
                    Host.WaitFor(() => shown);
                }, f => shown = true));
                Assert.True(g.Models.Single().triangles.Count == 12 && Size(g) == 20 && Node(g.Models[0]) != null);
            }
            finally
            {
                Directory.Delete(result, true);
            }

            // A tool that cannot start leaves the model in its group.
            string tool = Path.Combine(Application.StartupPath, "RepairTool");
            // Renaming the tool's folder keeps its process from starting; finally restores the
            // folder for later tests.
            Directory.Move(tool, tool + ".off");
            try
            {
                Host.Window.buttonRepair.PerformClick();
                Assert.True(g.Models.Single().triangles.Count == 12 && Size(g) == 20);
            }
            finally
            {
                Directory.Move(tool + ".off", tool);
            }
        }

        [Fact]
        public void ChangedFilesReloadOnYesAndStopAskingOnNo()
        {
            TopoScene scene = NewScene();
            Func<int, string[]> write = size => new[]
            {
                Stl("watch", size), WriteObj("watch.obj", Host.Cube(size)), Write3ds("watch.3ds", Host.Cube(size))
            };
            Action<int, DialogResult> change = (size, answer) =>
            {
                // Write times are pushed ahead by size minutes so they differ from the remembered
                // ones: the 30 rewrite is stamped now + 30 min, the later 10 rewrite now + 10 min,
                // still unlike the stamp remembered after the reload.
                Array.ForEach(write(size), f => File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddMinutes(size)));
                Assert.True(scene.HaveFilesChangedOnDisk());
                bool asked = false;
                // The question opens without a call from the test, so it waits until the dialog
                // has been answered with the given result.
                Assert.Equal(new[] { Trans.T("L_QUESTION") }, Host.AnswerDialogs(() => Host.WaitFor(() => asked), f =>
                {
                    asked = true;
                    f.DialogResult = answer;
                }));
                Assert.False(scene.HaveFilesChangedOnDisk());
            };
            Load(write(20));
            change(30, DialogResult.Yes);
            Assert.All(scene.Groups, g => Assert.True(Size(g) == 30 && g.BoundingBox.zMin == 0));
            change(10, DialogResult.No);
            // After No the groups keep size 30, though the files now hold 10 cubes.
            Assert.All(scene.Groups, g => Assert.Equal(30, Size(g)));
        }
    }
}
