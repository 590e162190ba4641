using System.IO;
using System.Linq;
using PelneVio.geom;
using Xunit;

namespace PelneVio.Tests
{
    public class SceneTests
    {
        private static TopoScene NewScene()
        {
            MainWindow w = Host.Window;
            w.Scene.Clear();
            return w.Scene;
        }

        private static void Load(params string[] files)
        {
            int before = Host.Window.Scene.Groups.Count;
            bool done = false;
            Host.Window.Scene.LoadAsync(files, 1, null, p => done = true);
            Host.WaitFor(() => done);
        }

        [Fact]
        public void StlCubesLoadCentredAsGroupsOf12Triangles()
        {
            TopoScene scene = NewScene();
            Host.Window.LoadFiles(new[] { Host.WriteStl("ascii.stl", Host.Cube(20), false) });
            Host.WaitFor(() => scene.Groups.Count == 1 && Host.Window.ObjectsView.Nodes.Count == 1);
            Load(Host.WriteStl("binary.stl", Host.Cube(20, 50, 50), true));
            Assert.Equal(2, scene.Groups.Count);
            foreach (TopoGroup g in scene.Groups)
            {
                Assert.Equal(12, g.Models.Single().triangles.Count());
                Assert.True(g.Selected);
                Assert.Equal(100, g.BoundingBox.Center.x, 3);
                Assert.Equal(100, g.BoundingBox.Center.y, 3);
                Assert.Equal(20, g.BoundingBox.xMax - g.BoundingBox.xMin, 3);
            }
            Assert.Equal("ascii", scene.Groups[0].Models[0].Name);
        }
    }
}
