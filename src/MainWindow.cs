/*
 * Builds the main form, wires the scene, object list, printer link and settings together, and
 * serves as the host that other parts reach through IHost. The constructor creates the scene and
 * reads the stored auto-position flag before InitializeComponent, because the layout reads both.
 * Only then are scene and connection events hooked up, so list refreshes and printer answers flow
 * into ObjectsView and the log. Printer actions go through PrinterConnection.injectManualCommand,
 * and answers come back on the reading thread and are marshalled to the UI thread. A two-second
 * timer polls for model files that changed on disk.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PelneVio.basic;
using PelneVio.geom;
using PelneVio.interfaces;
using PelneVio.utils;

namespace PelneVio
{
    /// <summary>
    /// The main window and host of all parts: the object list with its file and arrange actions,
    /// and the printer controls with the log.
    /// </summary>
    public class MainWindow : Form, IHost
    {
        /// <summary>
        /// Built as a field initializer, so printer.ini is read before the constructor body and
        /// before InitializeComponent reads the jog and homing options from its section.
        /// </summary>
        public PrinterSettings printer = new PrinterSettings();
        private PrinterConnection connection = new PrinterConnection();
        private TopoScene scene;
        private ObjectsView objectsView = new ObjectsView();
        private ObjectEditorSettings editorSettings = new ObjectEditorSettings();
        private IRegMemoryFolder reg;
        private int scaleMode;
        private SizeF scaleFactor;

        public event Action languageChanged;

        public Button buttonOpen = new Button(), buttonSave = new Button(), buttonAutoPosition = new Button(),
            buttonRemove = new Button(), buttonClear = new Button(), buttonRepair = new Button(), buttonMove = new Button(),
            buttonNewGroup = new Button(), buttonToGroup = new Button(), buttonSend = new Button();
        public CheckBox checkAutoPosition = new CheckBox(), checkPerExtruder = new CheckBox();
        public ComboBox comboSlicerHint = new ComboBox();
        public NumericUpDown numericX = new NumericUpDown(), numericY = new NumericUpDown();
        public RHImageButton buttonConnect = new RHImageButton();
        public Label labelConnection = new Label();
        public MovePanel movePanel = new MovePanel();
        public RHSlider sliderTemperature = new RHSlider();
        public TextBox textCommand = new TextBox(), textLog = new TextBox();
        public Timer timerChangedFiles = new Timer();

        public MainWindow()
        {
            scene = new TopoScene();
            reg = GetRegistryFolder("");
            editorSettings.AutoPosition = reg.GetBool("autoposition", false);
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // The screen device context (handle zero) gives the system DPI. Example: at 144
                // DPI scaleMode is 1 and scaleFactor is 1.5 x 1.5; at 96 DPI they are 0 and 1 x 1;
                // at 168 DPI or more scaleMode is 2.
                scaleMode = g.DpiX < 120 ? 0 : (g.DpiX < 168 ? 1 : 2);
                scaleFactor = new SizeF(g.DpiX / 96f, g.DpiY / 96f);
            }
            // The temp working folder must exist before anything writes into it; CreateDirectory
            // does nothing when it already exists.
            Directory.CreateDirectory(WorkingDirectory);
            // Must follow scene creation and the AutoPosition read, because the layout reads
            // scene.SupportRepair and editorSettings.AutoPosition.
            InitializeComponent();
            scene.SceneChanged += s => objectsView.RefreshList();
            scene.MeshChanged += s => objectsView.RefreshList();
            scene.SelectionChanged += s => objectsView.ShowSelection();
            // LineReceived and ConnectionChanged fire on the connection's reading thread, hence
            // the InvokeIfRequired marshalling here and in ShowAnswer.
            connection.LineReceived += ShowAnswer;
            connection.ConnectionChanged += c => this.InvokeIfRequired(o => buttonConnect.Checked = c);
            languageChanged += Translate;
            // Called once by hand to set the initial texts; later runs come through
            // FireLanguageChanged.
            Translate();
            // Each slider change sends the extruder target temperature, e.g. 210 gives "M104
            // S210"; without a link the command is dropped.
            sliderTemperature.SliderValueChanged += v => connection.injectManualCommand("M104 S" + v);
        }

        private void InitializeComponent()
        {
            Text = "PelneVio";
            ClientSize = new Size(1000, 640);
            FlowLayoutPanel tools = new FlowLayoutPanel() { Dock = DockStyle.Top, AutoSize = true };
            foreach (Control c in new Control[] { buttonOpen, buttonSave, comboSlicerHint, checkPerExtruder, buttonAutoPosition, checkAutoPosition,
                buttonRemove, buttonClear, buttonRepair, numericX, numericY, buttonMove, buttonNewGroup, buttonToGroup })
            {
                c.AutoSize = !(c is NumericUpDown || c is ComboBox);
                tools.Controls.Add(c);
            }
            comboSlicerHint.DropDownStyle = ComboBoxStyle.DropDownList;
            comboSlicerHint.Width = 160;
            numericX.Width = numericY.Width = 60;
            numericX.Minimum = numericY.Minimum = -500;
            numericX.Maximum = numericY.Maximum = 500;
            numericX.Value = 10;
            checkAutoPosition.Checked = editorSettings.AutoPosition;
            buttonRepair.Enabled = scene.SupportRepair;

            FlowLayoutPanel printerPanel = new FlowLayoutPanel() { Dock = DockStyle.Right, Width = 340, FlowDirection = FlowDirection.TopDown };
            buttonConnect.Size = new Size(40, 40);
            buttonConnect.NormalImage = Properties.Resources.Power_off;
            buttonConnect.HoverImage = Properties.Resources.Power_hover;
            buttonConnect.CheckedImage = Properties.Resources.Power_on;
            buttonConnect.DisabledImage = Properties.Resources.Power_dis;
            buttonConnect.PropertyChanged += (s, e) => labelConnection.Text = Trans.T(buttonConnect.Checked ? "L_CONNECTED" : "L_DISCONNECTED");
            labelConnection.AutoSize = true;
            movePanel.PossibleValues = printer.section.StringValue("jog_steps", "0.1;1;10;50");
            movePanel.InvertXDirection = printer.section.BoolValue("invert_x");
            movePanel.InvertYDirection = printer.section.BoolValue("invert_y");
            movePanel.FlipXY = printer.section.BoolValue("flip_xy");
            movePanel.ShowHomeX = printer.section.BoolValue("home_x", true);
            movePanel.ShowHomeY = printer.section.BoolValue("home_y", true);
            movePanel.ShowHomeZ = printer.section.BoolValue("home_z", true);
            sliderTemperature.AutoSize = false;
            sliderTemperature.Size = new Size(320, 28);
            sliderTemperature.MaxValue = 300;
            sliderTemperature.SetValue = 0;
            textCommand.Width = 240;
            printerPanel.Controls.AddRange(new Control[] { buttonConnect, labelConnection, movePanel, sliderTemperature, textCommand, buttonSend });

            textLog.Multiline = true;
            textLog.ReadOnly = true;
            textLog.ScrollBars = ScrollBars.Vertical;
            textLog.Dock = DockStyle.Bottom;
            textLog.Height = 160;
            objectsView.Dock = DockStyle.Fill;
            Controls.AddRange(new Control[] { objectsView, printerPanel, textLog, tools });

            buttonOpen.Click += Open_Click;
            buttonSave.Click += Save_Click;
            buttonAutoPosition.Click += (s, e) => scene.Autoposition();
            checkAutoPosition.CheckedChanged += (s, e) =>
            {
                editorSettings.AutoPosition = checkAutoPosition.Checked;
                reg.SetBool("autoposition", checkAutoPosition.Checked);
            };
            buttonRemove.Click += Remove_Click;
            buttonClear.Click += (s, e) => scene.Clear();
            buttonRepair.Click += (s, e) =>
            {
                if (objectsView.SelectedModel != null)
                {
                    scene.RepairWindows(objectsView.SelectedModel);
                }
            };
            buttonMove.Click += (s, e) => scene.MoveSelectedGroups((double)numericX.Value, (double)numericY.Value);
            buttonNewGroup.Click += (s, e) => MoveModelTo(null);
            buttonToGroup.Click += (s, e) => MoveModelTo(scene.FirstSelectedGroup);
            buttonConnect.Click += Connect_Click;
            movePanel.OnMotionClicked += Motion_Clicked;
            buttonSend.Click += (s, e) => SendCommand();
            textCommand.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    SendCommand();
                }
            };
            timerChangedFiles.Interval = 2000;
            timerChangedFiles.Tick += ChangedFiles_Tick;
            timerChangedFiles.Start();
            FormClosed += (s, e) => connection.Disconnect();
        }

        private void Translate()
        {
            buttonOpen.Text = Trans.T("L_OPEN");
            buttonSave.Text = Trans.T("L_SAVE");
            checkPerExtruder.Text = Trans.T("L_ONE_FILE_PER_EXTRUDER");
            // Clearing the items resets the selection, so the index is saved first. Max maps the
            // -1 of the still-empty combo on the first call to 0, so the combo always ends with
            // one of its three entries selected.
            int hint = Math.Max(0, comboSlicerHint.SelectedIndex);
            comboSlicerHint.Items.Clear();
            comboSlicerHint.Items.AddRange(new object[] { Trans.T("L_AMF_ZIPPED"), Trans.T("L_AMF_MERGED"), Trans.T("L_AMF_UNCOMPRESSED") });
            comboSlicerHint.SelectedIndex = hint;
            buttonAutoPosition.Text = Trans.T("L_AUTO_POSITION");
            checkAutoPosition.Text = Trans.T("L_AUTO_POSITION_ON_LOAD");
            buttonRemove.Text = Trans.T("L_REMOVE");
            buttonClear.Text = Trans.T("L_CLEAR");
            buttonRepair.Text = Trans.T("L_REPAIR");
            buttonMove.Text = Trans.T("L_MOVE");
            buttonNewGroup.Text = Trans.T("L_TO_NEW_GROUP");
            buttonToGroup.Text = Trans.T("L_TO_SELECTED_GROUP");
            labelConnection.Text = Trans.T(buttonConnect.Checked ? "L_CONNECTED" : "L_DISCONNECTED");
            sliderTemperature.Text = Trans.T("L_EXTRUDER");
            buttonSend.Text = Trans.T("L_SEND");
        }

        private void Open_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Multiselect = true;
                dialog.Filter = Trans.T("L_MODEL_FILES") + "|*.stl;*.STL;*.obj;*.OBJ;*.3ds;*.3DS;*.amf;*.AMF;*.3mf;*.3MF";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    LoadFiles(dialog.FileNames);
                }
            }
        }

        public void LoadFiles(string[] filenames)
        {
            // Loading runs asynchronously; models are scaled by the printer's import_scale, and
            // the list refreshes when the callback fires.
            scene.LoadAsync(filenames, ImportScaleFactor, null, p => objectsView.RefreshList());
        }

        private void Save_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "AMF|*.amf|3MF|*.3mf|STL|*.stl|OBJ|*.obj";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SaveFile(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// One file, or for STL and OBJ with "one file per extruder" name_1.stl, name_2.stl, ...
        /// </summary>
        public void SaveFile(string filename)
        {
            string[] filenames = { filename };
            string ext = Path.GetExtension(filename);
            // The extension test is case-sensitive, so only lowercase .stl and .obj are split.
            // Example with two extruders: part.stl becomes part_1.stl and part_2.stl in the same
            // folder.
            if (checkPerExtruder.Checked && (ext == ".stl" || ext == ".obj"))
            {
                filenames = new string[MaxExtruderCount];
                for (int i = 0; i < MaxExtruderCount; i++)
                {
                    filenames[i] = filename.Substring(0, filename.Length - ext.Length) + "_" + (i + 1) + ext;
                }
            }
            // The combo index 0..2 (zipped, merged or uncompressed AMF) is passed on as the slicer
            // hint.
            scene.SaveScene(filenames, comboSlicerHint.SelectedIndex);
        }

        private void Remove_Click(object sender, EventArgs e)
        {
            TopoGroup g;
            // Repeats until no group is selected, then refreshes the list once instead of after
            // each removal.
            while ((g = scene.FirstSelectedGroup) != null)
            {
                scene.RemoveGroup(g);
            }
            objectsView.RefreshList();
        }

        /// <summary>
        /// Moves the model of the selected line into group g, or with null into a new group at the
        /// same place.
        /// </summary>
        private void MoveModelTo(TopoGroup g)
        {
            TopoModel model = objectsView.SelectedModel;
            // Nothing happens without a model or when it already belongs to g; with g null the
            // model's current group is passed as the third argument.
            if (model != null && model.Group != g)
            {
                scene.AssignModelToGroup(g, model, g == null ? model.Group : null);
            }
        }

        /// <summary>
        /// Offers to reload models whose files changed on disk; no keeps them and stops asking
        /// about that change.
        /// </summary>
        private void ChangedFiles_Tick(object sender, EventArgs e)
        {
            if (!scene.HaveFilesChangedOnDisk())
            {
                return;
            }
            // The timer stays stopped while the question is open, so further ticks cannot open a
            // second box.
            timerChangedFiles.Stop();
            if (MessageBox.Show(this, Trans.T("L_FILES_CHANGED"), Trans.T("L_QUESTION"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                scene.UpdateChangedFiles();
            }
            // Runs after either answer, so the same change is not reported again.
            scene.ResetChangedFileDate();
            timerChangedFiles.Start();
        }

        private void Connect_Click(object sender, EventArgs e)
        {
            // The button toggles: a second click closes the link, and ConnectionChanged(false)
            // from the reading thread then unchecks it.
            if (connection.Connected)
            {
                connection.Disconnect();
                return;
            }
            try
            {
                connection.Connect(printer.Address, printer.Port);
            }
            catch (Exception ex)
            {
                LogError(Trans.T1("L_CONNECT_FAILED", printer.Address + ":" + printer.Port) + " " + ex.Message);
            }
        }

        private void Motion_Clicked(MovePanel.Action action, double value)
        {
            if (action == MovePanel.Action.MOVE_X || action == MovePanel.Action.MOVE_Y)
            {
                // Jogs switch to relative positioning, move by value along one axis, then switch
                // back to absolute so later commands keep absolute coordinates. Example: MOVE_X
                // with 10 sends G91, G1 X10, G90.
                connection.injectManualCommand("G91");
                connection.injectManualCommand("G1 " + (action == MovePanel.Action.MOVE_X ? "X" : "Y") + NumberConversion.ToString(value));
                connection.injectManualCommand("G90");
                return;
            }
            string[] home = { "G28", "G28 X0", "G28 Y0", "G28 Z0" };
            // The index is action minus HOME_ALL, so the home actions must follow HOME_ALL in the
            // order all, X, Y, Z; e.g. the second one sends "G28 X0".
            connection.injectManualCommand(home[action - MovePanel.Action.HOME_ALL]);
        }

        private void SendCommand()
        {
            // Blank input is ignored and left in the box; otherwise the trimmed command is sent.
            if (textCommand.Text.Trim().Length > 0)
            {
                connection.injectManualCommand(textCommand.Text.Trim());
                textCommand.Clear();
            }
        }

        /// <summary>
        /// A reported temperature goes to the slider; every other answer into the log.
        /// </summary>
        private void ShowAnswer(string line)
        {
            // Any line holding "T:" followed by a number counts as a temperature report and is not
            // logged, e.g. "ok T:205.3 /210.0" sets the slider to 205.3.
            Match m = Regex.Match(line, @"T:\s*(-?[0-9.]+)");
            this.InvokeIfRequired(o =>
            {
                if (m.Success)
                {
                    sliderTemperature.CurrentValue = NumberConversion.ToDouble(m.Groups[1].Value);
                }
                else
                {
                    AddLog("< " + line);
                }
            });
        }

        private void AddLog(string text)
        {
            this.InvokeIfRequired(o => textLog.AppendText(text + Environment.NewLine));
        }

        public PrinterConnection Connection { get { return connection; } }
        public Form HostWindow { get { return this; } }
        public bool IsMono { get { return Type.GetType("Mono.Runtime") != null; } }
        public Icon AppIcon { get { return Icon; } }
        public int ScaleMode { get { return scaleMode; } }
        public SizeF WindowScaleFactor { get { return scaleFactor; } }
        /// <summary>
        /// Also sets how many files SaveFile writes in per-extruder mode.
        /// </summary>
        public int MaxExtruderCount { get { return printer.ExtruderCount; } }
        public IPrinter ActivePrinter { get { return printer; } }
        public TopoScene Scene { get { return scene; } }
        public ObjectsView ObjectsView { get { return objectsView; } }
        public double ImportScaleFactor { get { return printer.ImportScale; } }
        public ObjectEditorSettings ObjectEditorSettings { get { return editorSettings; } }
        /// <summary>
        /// Recomputed on each access from the user's temp path.
        /// </summary>
        public string WorkingDirectory { get { return Path.Combine(Path.GetTempPath(), "PelneVio"); } }

        public IRegMemoryFolder GetRegistryFolder(string folder)
        {
            return new RegMemoryFolder(folder);
        }

        public void FireLanguageChanged()
        {
            // Does nothing when there are no subscribers; the constructor subscribes Translate.
            languageChanged?.Invoke();
        }

        public void LogError(string text)
        {
            AddLog(Trans.T("L_ERROR") + ": " + text);
        }

        public void LogExternal(string text)
        {
            AddLog(text);
        }
    }
}
