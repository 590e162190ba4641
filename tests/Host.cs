using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PelneVio;
using PelneVio.utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelneVio.Tests
{
    /// <summary>
    /// The real main window as Trans.host, shared by all tests, and helpers to wait for the
    /// program and to answer its dialogs.
    /// </summary>
    public static class Host
    {
        private static MainWindow window;

        public static MainWindow Window
        {
            get
            {
                if (window == null || window.IsDisposed)
                {
                    window = new MainWindow();
                    // With a handle, other threads reach the window through Invoke as in the
                    // program; WaitFor lets the window's thread answer.
                    // Shown as in the program: PerformClick clicks only buttons that can be
                    // selected.
                    window.Show();
                }
                Trans.host = window;
                return window;
            }
        }

        public static string Temp(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "PelneVioTests");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// Lets the window's thread work until the condition holds.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs action; every window that opens meanwhile is handed to answer (which may click
        /// or fill it in), its title is noted, and then it is closed and disposed: Mono leaves an
        /// owned message box to the finalizer, whose layout of the main window fails when the
        /// test domain unloads and loses the run's result.
        /// </summary>
        public static List<string> AnswerDialogs(Action action, Action<Form> answer = null)
        {
            List<string> titles = new List<string>();
            HashSet<Form> seen = new HashSet<Form>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (f != window && f.Visible && seen.Add(f))
                    {
                        titles.Add(f.Text);
                        f.FormClosed += (o, a) => window?.BeginInvoke((Action)f.Dispose);
                        answer?.Invoke(f);
                        // Closed later, as a dialog that it opens in turn must be answered too.
                        f.BeginInvoke((Action)f.Close);
                    }
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Dispose();
            }
            if (window != null)
            {
                WaitFor(() => seen.All(f => f.IsDisposed));
            }
            return titles;
        }

        /// <summary>
        /// The 12 triangles of a cube of edge size with its corner at (x, y, 0).
        /// </summary>
        public static double[][] Cube(double size, double x = 0, double y = 0)
        {
            double[][] c = new double[8][];
            for (int i = 0; i < 8; i++)
            {
                c[i] = new double[] { x + (i & 1) * size, y + ((i >> 1) & 1) * size, ((i >> 2) & 1) * size };
            }
            int[] f = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            double[][] t = new double[12][];
            for (int i = 0; i < 12; i++)
            {
                t[i] = new double[9];
                for (int k = 0; k < 3; k++)
                {
                    Array.Copy(c[f[i * 3 + k]], 0, t[i], k * 3, 3);
                }
            }
            return t;
        }

        public static string WriteStl(string name, double[][] triangles, bool binary)
        {
            string path = Temp(name);
            if (binary)
            {
                using (BinaryWriter w = new BinaryWriter(File.Create(path)))
                {
                    w.Write(new byte[80]);
                    w.Write((uint)triangles.Length);
                    foreach (double[] t in triangles)
                    {
                        w.Write(new byte[12]);
                        foreach (double d in t)
                        {
                            w.Write((float)d);
                        }
                        w.Write((ushort)0);
                    }
                }
                return path;
            }
            StringWriter s = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            s.WriteLine("solid cube");
            foreach (double[] t in triangles)
            {
                s.WriteLine("facet normal 0 0 0\nouter loop");
                for (int k = 0; k < 9; k += 3)
                {
                    s.WriteLine("vertex {0} {1} {2}", t[k], t[k + 1], t[k + 2]);
                }
                s.WriteLine("endloop\nendfacet");
            }
            s.WriteLine("endsolid cube");
            File.WriteAllText(path, s.ToString());
            return path;
        }
    }
}
