/*
 * Drives the real main window through a virtual printer stub so the tests can check which G-code
 * commands reach the printer. Each Printer starts the stub process on its own port and connects
 * the shared Host.Window to it. It captures every command the stub echoes, and disposing it
 * disconnects the window again. Reflection helpers invoke protected Control handlers to fake
 * clicks, mouse moves, keys and painting. ProgramStart reruns Program.Main in a separate
 * application domain so that each start is a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using PelneVio.utils;
using Xunit;

namespace PelneVio.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// The virtual printer of stubs/ on a free loopback port, with the main window connected
        /// to it; Received holds the commands it got, polls (M105) left out.
        /// </summary>
        private class Printer : IDisposable
        {
            /// <summary>
            /// The stub process. Dispose kills it after the window has disconnected.
            /// </summary>
            private Process process;
            /// <summary>
            /// Written from the output-reader thread and read by the test thread, so every access
            /// locks the list itself.
            /// </summary>
            public List<string> Received = new List<string>();

            public Printer()
            {
                // Binding to port 0 makes the OS choose a free port. The listener is stopped at
                // once so the stub can bind that port, which leaves a short window in which
                // another process could take it.
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "VirtualPrinter", "bin", "Debug", "net48", "VirtualPrinter.exe");
                process = new Process();
                process.StartInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true };
                process.OutputDataReceived += (s, e) =>
                {
                    // Only lines the stub prefixes with "< " count, with the prefix cut off: "<
                    // G28" is stored as "G28". Temperature polls would interleave unpredictably
                    // with the commands under test, so they are dropped.
                    if (e.Data != null && e.Data.StartsWith("< ") && e.Data != "< M105")
                    {
                        lock (Received)
                        {
                            Received.Add(e.Data.Substring(2));
                        }
                    }
                };
                process.Start();
                process.BeginOutputReadLine();
                // The port must be written into the printer settings before Connect is clicked,
                // because the click uses those settings.
                Host.Window.printer.section.SetIntValue("port", port);
                // Connect is clicked again on each retry until the connection reports itself
                // connected, since the stub may not be listening yet on the first try.
                Host.WaitFor(() =>
                {
                    Click(Host.Window.buttonConnect);
                    return Host.Window.Connection.Connected;
                });
                Host.WaitFor(() => Host.Window.buttonConnect.Checked);
            }

            /// <summary>
            /// Waits until at least as many commands as expected have arrived, then requires an
            /// exact, in-order match. Extra or reordered commands fail the test. Clearing
            /// afterwards lets the next WaitFor start counting from zero.
            /// </summary>
            public void WaitFor(params string[] commands)
            {
                Host.WaitFor(() =>
                {
                    lock (Received)
                    {
                        return Received.Count >= commands.Length;
                    }
                });
                Assert.Equal(commands, Received);
                Received.Clear();
            }

            public void Dispose()
            {
                // Disconnecting before the kill lets the window drop the connection itself, and
                // waiting for the unchecked button means the next test starts disconnected.
                Host.Window.Connection.Disconnect();
                Host.WaitFor(() => !Host.Window.buttonConnect.Checked);
                process.Kill();
            }
        }

        private static void Call(Control c, string method, EventArgs e)
        {
            // Looks up the protected On* handler on Control by name and invokes it, so the control
            // reacts as if Windows had delivered the event. Overrides in subclasses are still
            // reached, because the call dispatches virtually.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        private static void Click(Control c)
        {
            Call(c, "OnClick", EventArgs.Empty);
        }

        private static void ClickAt(Control c, int x, int y)
        {
            // Moves the pointer to the point first, so a control that tracks the last mouse
            // position in OnMouseMove knows where the following click lands.
            Call(c, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
            Click(c);
        }

        private static T Find<T>(Form f, string name) where T : Control
        {
            // Searches all nested child controls. Single throws if the name matches no control or
            // more than one.
            return (T)f.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Runs Program.Main in an application domain of its own, a fresh start of the program,
        /// ticking the privacy policy's acceptance or not; returns the titles of the windows
        /// shown.
        /// </summary>
        public class ProgramStart : MarshalByRefObject
        {
            /// <summary>
            /// Runs inside the new domain via the proxy. For every dialog shown during start-up,
            /// the callback sets the policy checkbox when that dialog is the privacy policy.
            /// </summary>
            public string[] Run(bool accept)
            {
                return Host.AnswerDialogs(() => typeof(MainWindow).Assembly.EntryPoint.Invoke(null, null), f =>
                {
                    if (f is PrivacyPolicy)
                    {
                        Find<CheckBox>(f, "checkAccept").Checked = accept;
                    }
                }).ToArray();
            }

            public static string[] Start(bool accept)
            {
                // Copying the current setup lets the new domain resolve the same assemblies from
                // the same base directory.
                AppDomain domain = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
                // Deriving from MarshalByRefObject makes this a proxy, so Run executes in the new
                // domain and only the string array crosses back.
                return ((ProgramStart)domain.CreateInstanceAndUnwrap(typeof(ProgramStart).Assembly.FullName, typeof(ProgramStart).FullName)).Run(accept);
            }
        }

        [Fact]
        public void FirstStartShowsPrivacyPolicyAndRemembersAcceptance()
        {
            // Resets the stored acceptance so the first start behaves like a first run.
            Host.Window.GetRegistryFolder("").SetBool("privacy_policy_accepted", false);
            // Declining shows an Information dialog instead of the main window. Accepting then
            // opens the main window, and a third start skips the policy because acceptance was
            // stored, so the false argument has no form to act on.
            Assert.Equal(new[] { "Privacy Policy", "Information" }, ProgramStart.Start(false));
            Assert.False(PrivacyPolicy.Accepted);
            Assert.Equal(new[] { "Privacy Policy", "PelneVio" }, ProgramStart.Start(true));
            Assert.Equal(new[] { "PelneVio" }, ProgramStart.Start(false));
        }

        [Fact]
        public void PrivacyPolicyListsLanguagesAndSwitchesTheProgramsLanguage()
        {
            MainWindow w = Host.Window;
            w.GetRegistryFolder("").SetBool("privacy_policy_accepted", true);
            string english = null, german = null, policy = null, window = null;
            // Everything is read inside the callback while German is active, and English is
            // selected again before the dialog closes. This is why the later asserts can check
            // that the switch also reverted the whole program.
            Host.AnswerDialogs(PrivacyPolicy.ShowPrivacyPolicy, f =>
            {
                ComboBox languages = Find<ComboBox>(f, "comboLanguage");
                // Sorted before comparing, so the combo box's own ordering does not matter.
                Assert.Equal(new[] { "Deutsch", "English" }, languages.Items.Cast<object>().Select(o => o.ToString()).OrderBy(t => t));
                english = languages.SelectedItem.ToString() + ": " + f.Text;
                languages.SelectedIndex = languages.FindStringExact("Deutsch");
                german = f.Text + "/" + Find<Label>(f, "labelLanguage").Text;
                policy = Find<TextBox>(f, "textPolicy").Text;
                // The main window's button is read too, showing the language switch reaches beyond
                // the dialog.
                window = w.buttonOpen.Text;
                languages.SelectedIndex = languages.FindStringExact("English");
            });
            Assert.Equal("English: Privacy Policy", english);
            Assert.Equal("Datenschutzerklärung/Sprache", german);
            Assert.StartsWith("Datenschutzerklärung", policy);
            Assert.Equal("Öffnen", window);
            Assert.Equal("en", Trans.trans.active.code);
            Assert.Equal("Open", w.buttonOpen.Text);
        }

        [Fact]
        public void MovePanelSendsHomeAndRelativeMoves()
        {
            MovePanel m = Host.Window.movePanel;
            using (Printer p = new Printer())
            {
                try
                {
                    // Each point lands on a different button of the panel. Relative moves are
                    // wrapped in G91 ... G90, so the printer returns to absolute positioning after
                    // each one.
                    ClickAt(m, 20, 170);
                    ClickAt(m, 221, 91);
                    ClickAt(m, 151, 146);
                    p.WaitFor("G28", "G91", "G1 X10", "G90", "G91", "G1 Y-1", "G90");
                    m.InvertXDirection = true;
                    // With X inverted this point gives X-0.1. After FlipXY, the same point that
                    // gave X10 before gives Y10.
                    ClickAt(m, 191, 91);
                    m.FlipXY = true;
                    ClickAt(m, 221, 91);
                    m.ShowHomeX = false;
                    // With home X hidden, these last two clicks together add only G28 Z0.
                    ClickAt(m, 20, 10);
                    ClickAt(m, 20, 115);
                    p.WaitFor("G91", "G1 X-0.1", "G90", "G91", "G1 Y10", "G90", "G28 Z0");
                }
                finally
                {
                    // The panel belongs to the window shared by all tests, so its settings are put
                    // back even if an assert fails.
                    m.InvertXDirection = m.FlipXY = false;
                    m.ShowHomeX = true;
                }
            }
        }

        [Fact]
        public void TemperatureSliderSetsTargetAndShowsReportedTemperature()
        {
            RHSlider s = Host.Window.sliderTemperature;
            using (Printer p = new Printer())
            {
                // A press at x=166 sets the target to 150, sent as M104 S150.
                Call(s, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 166, 10, 0));
                p.WaitFor("M104 S150");
                // The stub reports a rising temperature, and the slider's current value must
                // follow it.
                Host.WaitFor(() => s.CurrentValue >= 30);
                // A drag far past the right edge is expected to give S300. The following move has
                // no button pressed and must send nothing, since only two commands are expected
                // before the press at x=0 gives S0.
                Call(s, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 1000, 10, 0));
                Call(s, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 100, 10, 0));
                Call(s, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 10, 0));
                p.WaitFor("M104 S300", "M104 S0");
                Assert.Equal(0, s.SetValue);
            }
        }

        [Fact]
        public void ConnectButtonDrawsItsStateAndFollowsTheConnection()
        {
            RHImageButton b = Host.Window.buttonConnect;
            Image[] art = { b.NormalImage, b.HoverImage, b.CheckedImage, b.DisabledImage };
            Color[] colors = { Color.Red, Color.Green, Color.Blue, Color.Gray };
            // Solid 4x4 images make the centre pixel of a paint show which of the four states was
            // drawn.
            Image[] solid = colors.Select(c =>
            {
                Bitmap bmp = new Bitmap(4, 4);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(c);
                }
                return (Image)bmp;
            }).ToArray();
            Func<Color> paint = () =>
            {
                using (Bitmap bmp = new Bitmap(b.Width, b.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // Paints into an offscreen bitmap through the protected handler, so no
                        // visible window is needed.
                        Call(b, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, b.Width, b.Height)));
                    }
                    return bmp.GetPixel(b.Width / 2, b.Height / 2);
                }
            };
            try
            {
                b.NormalImage = solid[0];
                b.HoverImage = solid[1];
                b.CheckedImage = solid[2];
                b.DisabledImage = solid[3];
                // ToArgb is compared because a pixel read back never equals a named Color such as
                // Color.Red.
                Assert.Equal(Color.Red.ToArgb(), paint().ToArgb());
                Call(b, "OnMouseEnter", EventArgs.Empty);
                Assert.Equal(Color.Green.ToArgb(), paint().ToArgb());
                Call(b, "OnMouseLeave", EventArgs.Empty);
                // Connecting checks the button, which shows blue. Disabling it overrides that with
                // gray. Disposing disconnects, so it must end unchecked and red.
                using (new Printer())
                {
                    Assert.Equal(Color.Blue.ToArgb(), paint().ToArgb());
                    b.Enabled = false;
                    Assert.Equal(Color.Gray.ToArgb(), paint().ToArgb());
                    b.Enabled = true;
                }
                Assert.False(b.Checked);
                Assert.Equal(Color.Red.ToArgb(), paint().ToArgb());
            }
            finally
            {
                // Restores the real artwork on the shared window whatever happened.
                b.NormalImage = art[0];
                b.HoverImage = art[1];
                b.CheckedImage = art[2];
                b.DisabledImage = art[3];
            }
        }

        [Fact]
        public void FatalMessageOpensOneDialogAndContinueSendsM999ThenM110()
        {
            using (Printer p = new Printer())
            {
                // Three rounds show the dialog opens again after each Continue.
                for (int round = 0; round < 3; round++)
                {
                    Host.Window.Connection.injectManualCommand("M112");
                    Host.WaitFor(() => Application.OpenForms.OfType<FatalErrorDialog>().Any(f => f.Visible));
                    FatalErrorDialog dialog = Application.OpenForms.OfType<FatalErrorDialog>().Single();
                    Assert.Equal("Emergency stop (M112)", Find<Label>(dialog, "labelMessage").Text);
                    // A second request while the dialog is open must not create another one.
                    FatalErrorDialog.ShowFatalError();
                    Assert.Single(Application.OpenForms.OfType<FatalErrorDialog>());
                    Stopwatch watch = Stopwatch.StartNew();
                    Find<Button>(dialog, "buttonFixed").PerformClick();
                    // M112 shows the injected stop reached the printer before the button sent
                    // M999.
                    p.WaitFor("M112", "M999");
                    Host.WaitFor(() => !dialog.Visible);
                    // At least 900 ms must pass between the click and the dialog disappearing,
                    // before M110 N1 arrives.
                    Assert.True(watch.ElapsedMilliseconds >= 900);
                    p.WaitFor("M110 N1");
                    // Mono crashes finalizing a form that still has an owner when the test
                    // domain unloads.
                    dialog.Owner = null;
                }
            }
        }

        [Fact]
        public void TypedCommandGoesToThePrinterAndTheAnswerToTheLog()
        {
            MainWindow w = Host.Window;
            using (Printer p = new Printer())
            {
                // Cleared so StartsWith can check that this command's echo comes first.
                w.textLog.Clear();
                w.textCommand.Text = "G28 X0";
                // Enter in the command box sends the text and empties the box. The log then shows
                // the command with "> " and later the printer's reply with "< ".
                Call(w.textCommand, "OnKeyDown", new KeyEventArgs(Keys.Enter));
                p.WaitFor("G28 X0");
                Host.WaitFor(() => w.textLog.Text.Contains("< ok"));
                Assert.StartsWith("> G28 X0", w.textLog.Text);
                Assert.Equal("", w.textCommand.Text);
            }
        }
    }
}
