/*
 * Manages a scene of model groups: it loads STL, OBJ, 3DS, AMF and 3MF files into groups, moves,
 * packs and centers them on the active printer's bed, and writes the scene out as AMF, 3MF, or
 * merged STL/OBJ files. The groups list is bindable, and the Scene, Mesh and Selection events tell
 * views what changed. Events and property notifications go through CUtil.InvokeIfRequired on the
 * host window, so worker threads such as LoadAsyncThread and the repair process's exit handler can
 * raise them. Repair is a two-step exchange with an external tool: RepairWindows exports the model
 * to a 3MF file and starts the tool, and RepairExited imports the result; procRepair and
 * repairGroup carry the state between those two steps and allow only one repair at a time. When
 * this instance is Trans.host.Scene, group creation and removal are mirrored into the objects
 * view's model list under a lock on that list.
 */
using PelneVio.utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PelneVio.geom
{
    public class TopoScene : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so every TopoScene draws from one counter, including the temporary scenes built
        /// for repair. Group names therefore keep rising and are not reused after RemoveGroup or
        /// Clear.
        /// </summary>
        private static int groupCounter = 0;

        private System.ComponentModel.BindingList<TopoGroup> groups = new System.ComponentModel.BindingList<TopoGroup>();
        private bool cutFaces = false;
        private bool updateCuts = false;
        private int cutPosition = 500;
        private int cutInclination = 0;
        private int cutAzimuth = 0;
        private bool supportRepair = false;
        /// <summary>
        /// Non-null while a repair tool process is running. RepairWindows refuses to start a second
        /// repair until RepairExited or the start-failure path sets it back to null.
        /// </summary>
        private Process procRepair = null;
        /// <summary>
        /// The group the model under repair came from. RepairExited imports the repaired or
        /// original file with this group as the target group argument, then clears it.
        /// </summary>
        private TopoGroup repairGroup = null;
        /// <summary>
        /// Only NotifyPropertyChanged and the group-selection handler check this flag;
        /// FireSceneChanged and FireMeshChanged raise their events regardless of it.
        /// </summary>
        private bool propagateChanges = true;
        /// <summary>
        /// Set when packing finds no room. While it is true, Autoposition skips packing for two or
        /// more groups. Only RemoveGroup resets it, so removing a group is what lets packing be
        /// tried again.
        /// </summary>
        public bool AutosizeFailed = false;

        public TopoScene()
        {
            // Whether repair is available is decided once, when the scene is constructed, by
            // checking that RepairTool.exe exists under the application's startup directory. A
            // tool installed later is not seen by an existing instance.
            FileInfo fi = new FileInfo(Application.StartupPath + Path.DirectorySeparatorChar + "RepairTool"
                                       + Path.DirectorySeparatorChar + "RepairTool.exe");
            supportRepair = fi.Exists;
        }

        public bool SupportRepair
        {
            get { return supportRepair; }
        }

        public bool PropagateChanges
        {
            get { return propagateChanges; }
            set { propagateChanges = value; }
        }

        public event SceneChangedEvent SceneChanged;
        public event SceneChangedEvent SelectionChanged;
        public event SceneChangedEvent MeshChanged;

        public System.ComponentModel.BindingList<TopoGroup> Groups
        {
            get { return groups; }
        }

        #region PropertyChanged
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName = "")
        {
            // The event is raised only when a handler is attached and propagation is on, so a
            // scene with propagateChanges set to false, such as the temporary repair scene, raises
            // no property notifications.
            if (PropertyChanged != null && propagateChanges)
                CUtil.InvokeIfRequired(Trans.host.HostWindow, (obj) =>
                {
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
                });
        }
        #endregion

        #region Public Properties
        public bool CutFaces
        {
            get { return cutFaces; }
            set
            {
                // Each cut setter returns early on an unchanged value, so assigning the same value
                // again raises no notification and no mesh rebuild.
                if (cutFaces == value) return;
                cutFaces = value;
                NotifyPropertyChanged("CutFaces");
                // A change to the cut geometry also fires MeshChanged so that views rebuild the
                // cut mesh.
                FireMeshChanged();
            }
        }

        public bool UpdateCuts
        {
            get { return updateCuts; }
            set
            {
                if (updateCuts == value) return;
                updateCuts = value;
                // Unlike the other cut setters, this one only notifies bindings and raises no
                // MeshChanged.
                NotifyPropertyChanged("UpdateCuts");
            }
        }
        
        public int CutPosition
        {
            get { return cutPosition; }
            set
            {
                if (cutPosition == value) return;
                cutPosition = value;
                NotifyPropertyChanged("CutPosition");
                FireMeshChanged();
            }
        }

        public int CutInclination
        {
            get { return cutInclination; }
            set
            {
                if (cutInclination == value) return;
                cutInclination = value;
                NotifyPropertyChanged("CutInclination");
                FireMeshChanged();
            }
        }

        public int CutAzimuth
        {
            get { return cutAzimuth; }
            set
            {
                if (cutAzimuth == value) return;
                cutAzimuth = value;
                NotifyPropertyChanged("CutAzimuth");
                FireMeshChanged();
            }
        }
        #endregion

        public void FireSceneChanged()
        {
            if (SceneChanged != null)
                CUtil.InvokeIfRequired(Trans.host.HostWindow, (obj) =>
                {
                    SceneChanged(this);
                });
        }
        public void FireMeshChanged()
        {
            if (MeshChanged != null)
                CUtil.InvokeIfRequired(Trans.host.HostWindow, (obj) =>
                {
                    MeshChanged(this);
                });
        }

        private void GroupPropertyChangedEventHandler(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Of all group property changes, only "Selected" is turned into a scene-level
            // SelectionChanged, and only while propagateChanges is on.
            if (e.PropertyName == "Selected" && SelectionChanged != null  && propagateChanges)
                CUtil.InvokeIfRequired(Trans.host.HostWindow, (obj) =>
                {
                    SelectionChanged(this);
                });
        }

        public void AddGroup(TopoGroup g)
        {
            // Names the group from the shared counter and subscribes to its property changes so
            // that selection changes reach SelectionChanged. This method does not insert g into
            // groups itself.
            groupCounter++;
            g.Name = Trans.T1("L_OBJECT_GROUP_%", groupCounter.ToString());
            g.PropertyChanged += GroupPropertyChangedEventHandler;
            // If this is the main scene, we need to add models to the view list
            // otherwise we leave them alone until merge.
            if (this == Trans.host.Scene)
                lock (Trans.host.ObjectsView.models)
                {
                    Trans.host.ObjectsView.models.AddLast(g);
                }
        }

        public TopoGroup NewGroup()
        {
            // The group is constructed with this scene as its owner. It is then named, subscribed
            // and mirrored exactly as in AddGroup.
            TopoGroup g = new TopoGroup(this);

            groupCounter++;
            g.Name = Trans.T1("L_OBJECT_GROUP_%", groupCounter.ToString());
            g.PropertyChanged += GroupPropertyChangedEventHandler;
            // If this is the main scene, we need to add models to the view list
            // otherwise we leave them alone until merge.
            if (this == Trans.host.Scene)
                lock (Trans.host.ObjectsView.models)
                {
                    Trans.host.ObjectsView.models.AddLast(g);
                }
            return g;
        }

        public void RemoveGroup(TopoGroup group)
        {
            // The lock on groups makes removal, unsubscribing and disposal one step with respect
            // to other code that locks the list.
            lock (groups)
            {
                groups.Remove(group);
                // Unsubscribing before disposal keeps a disposed group from raising
                // SelectionChanged on this scene.
                group.PropertyChanged -= GroupPropertyChangedEventHandler;
                // If this is the main scene, we need to remove the model from the view list
                // otherwise we leave the untouched until merge.
                if (this == Trans.host.Scene)
                    lock (Trans.host.ObjectsView.models)
                    {
                        Trans.host.ObjectsView.models.Remove(group);
                    }
                AutosizeFailed = false;
                // Disposal comes last, after every list has released the group, so callers must
                // not use the group after this returns.
                group.Dispose();
            }
        }

        public void Clear()
        {
            // RemoveGroup shrinks the list, so the loop always takes index 0 until the list is
            // empty. Both events are raised once, after the loop, not once per group.
            while (groups.Count > 0)
                RemoveGroup(groups[0]);
            FireSceneChanged();
            FireMeshChanged();
        }

        public void AssignModelToGroup(TopoGroup g, TopoModel model, TopoGroup copyPosFrom = null)
        {
            // A null g means the model gets a new group of its own. If copyPosFrom is given, the
            // new group takes that group's position, scale, rotation and origin as new RHVector3
            // instances, so the two groups do not share vector objects.
            if (g == null)
            {
                g = NewGroup();
                if (copyPosFrom != null)
                {
                    g.Position = new RHVector3(copyPosFrom.Position);
                    g.Scale = new RHVector3(copyPosFrom.Scale);
                    g.Rotation = new RHVector3(copyPosFrom.Rotation);
                    g.Origin = new RHVector3(copyPosFrom.Origin);
                    // The transform matrix is rebuilt from the copied values before the model is
                    // added.
                    g.UpdateMatrix();
                }
                FireSceneChanged();
            }

            // The old group is kept in a local before AddModel, so it is still known afterwards
            // even if AddModel reassigns model.Group.
            var oldGroup = model.Group;
            g.AddModel(model);
            FireSceneChanged();
            if (oldGroup != null)
            {
                oldGroup.Models.Remove(model);
                oldGroup.ForceRefresh = true;
                // An old group left empty is removed and disposed. Otherwise its box and origin
                // are recomputed for the remaining models and it is dropped back onto the bed with
                // Land(false).
                if (oldGroup.Models.Count == 0)
                {
                    RemoveGroup(oldGroup);
                }
                else
                {
                    oldGroup.UpdateBoundingBox();
                    oldGroup.UpdateOrigin();
                    oldGroup.Land(false);
                }
            }
            // The receiving group is refreshed, gets a new origin and is landed in the same way.
            // The final events then report both the structural change and the mesh change.
            g.ForceRefresh = true;
            g.UpdateOrigin();
            g.Land(false);
            FireSceneChanged();
            FireMeshChanged();
        }

        public void MoveSelectedGroups(double dx, double dy)
        {
            foreach (TopoGroup tg in groups)
                if (tg.Selected)
                {
                    // Only x and y change, so selected groups slide across the bed and keep their
                    // height. The bounding box is shifted by the same delta instead of being
                    // recomputed from the meshes.
                    tg.Position.x += dx;
                    tg.Position.y += dy;
                    tg.MoveBoundingBox(dx, dy, 0);
                    tg.NotifyPropertyChanged("Position");
                }
            FireMeshChanged();
        }

        public int SelectedGroupsCount
        {
            get
            {
                int n = 0;
                foreach (TopoGroup tg in groups)
                    if (tg.Selected)
                        n++;
                return n;
            }
        }

        public TopoGroup FirstSelectedGroup
        {
            get
            {
                foreach (TopoGroup tg in groups)
                    if (tg.Selected)
                        return tg;
                return null;
            }
        }

        /// <summary>
        /// Built from each group's ExtendedBoundingBox, not its plain BoundingBox. With no groups,
        /// the freshly constructed box is returned unchanged.
        /// </summary>
        public RHBoundingBox TotalBoundingBox()
        {
            RHBoundingBox box = new RHBoundingBox();
            foreach (TopoGroup tg in groups)
            {
                box.Add(tg.ExtendedBoundingBox);
            }
            return box;
        }

        public bool[] UsedExtruders()
        {
            // There is one slot per extruder the host supports. Models whose ExtruderId falls
            // outside 0 to MaxExtruderCount-1 are skipped. For example, with MaxExtruderCount 2
            // and models on extruders 0 and 5, the result is [true, false].
            bool[] found = new bool[Trans.host.MaxExtruderCount];
            for (int i = 0; i < Trans.host.MaxExtruderCount; i++)
                found[i] = false;
            foreach (TopoGroup tg in groups)
            {
                foreach (TopoModel tm in tg.Models)
                {
                    if (tm.ExtruderId < 0 || tm.ExtruderId >= Trans.host.MaxExtruderCount)
                        continue;
                    found[tm.ExtruderId] = true;
                }
            }
            return found;
        }

        private string wrapQuotes(string text)
        {
            // Text that already starts and ends with a quote is returned as is. Otherwise inner
            // quotes are backslash-escaped and the whole text is wrapped, so C:\a b\x.3mf becomes
            // "C:\a b\x.3mf".
            if (text.StartsWith("\"") && text.EndsWith("\"")) return text;
            return "\"" + text.Replace("\"", "\\\"") + "\"";
        }

        // Does repair by use of external Windows RepairTool
        public void RepairWindows(TopoModel m)
        {
            // While a previous repair is still running, the call only shows a warning and leaves
            // the model where it is.
            if (procRepair != null)
            {
                CUtil.InvokeIfRequired(Trans.host.HostWindow, (obj) =>
                {
                    MessageBox.Show(Trans.host.HostWindow, Trans.T("L_REPAIR_IN_PROGRESS"), Trans.T("L_WARNING"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
                return;
            }
            repairGroup = m.Group;
            // Create a temporary scene with the single model
            TopoScene tempScene = new TopoScene();
            tempScene.propagateChanges = false; // no events
            // The temporary scene gets an empty copy of the source group, which is then given the
            // model. The exported file therefore holds only this model, with its group settings.
            TopoGroup tempGroup = repairGroup.CopyAsEmptyGroup(tempScene);
            // The model leaves its group and stays outside the scene until RepairExited imports a
            // result, or until the tool fails to start.
            repairGroup.UnbindModel(m, false);
            // The group's outside flag is carried over to the copy, so the export reflects the
            // same state as the source group.
            tempGroup.outside = repairGroup.outside;
            tempGroup.AddModel(m);
            // Both file names are fixed within the working directory, so each repair overwrites
            // the previous files. RepairExited rebuilds these same paths, and the two places must
            // stay in step.
            string inFile = Trans.host.WorkingDirectory + Path.DirectorySeparatorChar + "unrepaired.3mf",
                outFile = Trans.host.WorkingDirectory + Path.DirectorySeparatorChar + "repaired.3mf",
                exePath = Application.StartupPath + Path.DirectorySeparatorChar + "RepairTool"
                + Path.DirectorySeparatorChar + "RepairTool.exe";
            // Now export into a file
            Process3MF.ExportScene(tempScene, inFile, false);
            // The process object is stored before the try block, so any later call sees a repair
            // in progress from this point on.
            procRepair = new Process();
            // Attempt to repair by calling tool
            try
            {
                // Without EnableRaisingEvents the Exited event is never raised, and RepairExited
                // would not run.
                procRepair.EnableRaisingEvents = true;
                procRepair.Exited += RepairExited;
                // The executable path is quoted except under Mono. The input and output files are
                // always passed quoted, in the order input first, then output.
                procRepair.StartInfo.FileName = Trans.host.IsMono ? exePath : wrapQuotes(exePath);
                StringBuilder args = new StringBuilder();
                args.Append(wrapQuotes(inFile));
                args.Append(" ");
                args.Append(wrapQuotes(outFile));
                procRepair.StartInfo.Arguments = args.ToString();
                // Redirecting stdout and stderr requires UseShellExecute to be false. Both streams
                // go to the same handler, which forwards them to the external log.
                procRepair.StartInfo.UseShellExecute = false;
                procRepair.StartInfo.CreateNoWindow = true;
                procRepair.StartInfo.WorkingDirectory = Trans.host.WorkingDirectory;
                procRepair.StartInfo.RedirectStandardOutput = true;
                procRepair.OutputDataReceived += new DataReceivedEventHandler(RepairOutputDataHandler);
                procRepair.StartInfo.RedirectStandardError = true;
                procRepair.ErrorDataReceived += new DataReceivedEventHandler(RepairOutputDataHandler);
                procRepair.Start();
                // Asynchronous line reading can only begin after Start; from then on,
                // OutputDataReceived and ErrorDataReceived deliver lines as they arrive.
                procRepair.BeginOutputReadLine();
                procRepair.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                // Start failed, invalid input for example
                Trans.host.LogError(ex.ToString());
                // The model goes back into its group.
                repairGroup.AddModel(m);
                // On a failed start, the model returns to its original group, the group's bounding
                // box is recomputed, and the temporary scene is abandoned.
                repairGroup.UpdateBoundingBox();
                // Clearing both fields lets a later call start a new repair instead of hitting the
                // in-progress warning.
                procRepair = null;
                repairGroup = null;
            }
        }

        private void RepairOutputDataHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Empty lines are dropped, and so is the null Data that marks the end of a stream.
            if (!string.IsNullOrEmpty(outLine.Data))
            {
                Trans.host.LogExternal("<Repair> " + outLine.Data);
            }
        }

        private void RepairExited(object sender, EventArgs e)
        {
            // ExitCode is read before Close, because Close releases the process resources and the
            // exit code can no longer be read after it.
            int exitCode = procRepair.ExitCode;
            procRepair.Close();
            // A non-zero exit code means the tool failed. The unrepaired export is imported back
            // into repairGroup, so the model that left its group in RepairWindows returns
            // unchanged.
            if (exitCode != 0)
            { // had error
                string inFile = Trans.host.WorkingDirectory + Path.DirectorySeparatorChar + "unrepaired.3mf";
                // Need to reload old file!
                Process3MF.ImportScene(this, inFile, repairGroup);
                repairGroup.Land(true);
                repairGroup = null;
                procRepair = null;
                FireSceneChanged();
                FireMeshChanged();
                CUtil.InvokeIfRequired(Trans.host.HostWindow, (obj) =>
                {
                    MessageBox.Show(Trans.host.HostWindow, Trans.T("L_REPAIR_FAILED"), Trans.T("L_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
                return;
            }
            string outFile = Trans.host.WorkingDirectory + Path.DirectorySeparatorChar + "repaired.3mf";
            // On success, the repaired model is imported into the same group and landed. The state
            // is cleared before the events fire, so a handler can start another repair right away.
            Process3MF.ImportScene(this, outFile, repairGroup);
            repairGroup.Land(true);
            repairGroup = null;
            procRepair = null;
            FireSceneChanged();
            FireMeshChanged();
        }

        public void SaveScene(string[] filenames, int slicerHint = 0, int infillExtruder = -1)
        {
            bool[] usedExtruders = UsedExtruders();

            int extruderId = -1;
            // A single .amf or .3mf target gets the whole scene in that format. These suffix
            // checks are case-sensitive, so a name ending in ".AMF" falls through to the mesh
            // export below.
            bool singleFile = filenames.Length == 1;
            if (singleFile && filenames[0].EndsWith(".amf")) // multi hint file
            {
                // slicerHint 1 writes uncompressed, pretty-printed AMF with groups merged; hint 2
                // does the same without merging. Both pass infillExtruder on. Any other hint uses
                // the format's default options and -1.
                if (slicerHint == 1)
                    AMFProcessor.ExportScene(this, filenames[0], AMFProcessor.OPTION_DONT_COMPRESS | AMFProcessor.OPTION_PRETTY_PRINT | AMFProcessor.OPTION_MERGE_GROUPS, infillExtruder);
                else if (slicerHint == 2)
                    AMFProcessor.ExportScene(this, filenames[0], AMFProcessor.OPTION_DONT_COMPRESS | AMFProcessor.OPTION_PRETTY_PRINT, infillExtruder);
                else
                    AMFProcessor.ExportScene(this, filenames[0], 0, -1);
                return;
            }
            if (singleFile && filenames[0].EndsWith(".3mf"))
            {
                Process3MF.ExportScene(this, filenames[0], true);
                return;
            }
            // With several file names, the position in the array is the extruder id. For example,
            // for [a.stl, b.stl] with extruder 1 unused, a.stl gets the models on extruder 0 and
            // b.stl is skipped and not written. A single file merges every model, whatever its
            // extruder.
            foreach (string filename in filenames)
            {
                extruderId++;
                TopoModel total = new TopoModel();
                if (!singleFile && !usedExtruders[extruderId])
                    continue;
                foreach (TopoGroup tg in groups)
                {
                    // The matrix is rebuilt before tg.trans is used, so each model is merged in
                    // its current placed position.
                    tg.UpdateMatrix();
                    foreach (TopoModel m in tg.Models)
                        if (singleFile || m.ExtruderId == extruderId)
                            total.Merge(m, tg.trans);
                }

                // The .obj suffix is checked in two cases only; every other name is written as
                // STL.
                if (filename.EndsWith(".obj") || filename.EndsWith(".OBJ")) 
                    total.exportObj(filename, true);
                else 
                    total.exportSTL(filename, true);
            }
        }

        [System.Obsolete("Load is deprecated, please use LoadAsync instead.")]
        public bool Load(string[] filenames, double scale = 1.0, interfaces.IInfoProgressPanel progressPanel = null)
        {
            // This local list shadows the field with the same name. It collects only the groups
            // created here, while this.groups in the AMF branch refers to the scene's own list.
            List<TopoGroup> groups = new List<TopoGroup>();
            TopoGroup activeGroup = null;
            foreach (string filename in filenames)
            {
                // Reset for every file, so each imported mesh file ends up in a group of its own.
                activeGroup = null;
                string low = filename.ToLower();
                FileInfo fi = new FileInfo(filename);
                if (!fi.Exists)
                    continue;
                if (low.EndsWith(".stl") || low.EndsWith(".ast"))
                {
                    // Create STL object
                    TopoModel ttg = new TopoModel();
                    ttg.ipp = progressPanel;
                    // If the import fails, the model is dropped and no group is created; the
                    // progress panel is detached either way.
                    if (ttg.importSTL(filename, Trans.host.ImportScaleFactor))
                    {
                        ttg.watcher = new FileChangedWatcher(filename);
                        ttg.RepairUnobtrusive();
                        ttg.statistics();
                        ttg.AnalyseFast();
                        if (activeGroup == null)
                        {
                            activeGroup = NewGroup();
                            groups.Add(activeGroup);
                        }
                        activeGroup.AddModel(ttg);
                        // The name is the file name minus its last four characters, so "part.stl"
                        // gives "part".
                        ttg.Name = fi.Name.Substring(0, fi.Name.Length - 4);
                    }
                    ttg.ipp = null;
                }
                else if (low.EndsWith(".amf"))
                {
                    AMFProcessor.ImportScene(this, filename);
                    // AMF import adds to the scene itself. The first scene group becomes
                    // activeGroup, but it is not added to the local list, so the centering and
                    // selection below do not touch it.
                    if (this.groups.Count > 0) activeGroup = this.groups.First();
                }
                else if (low.EndsWith(".obj"))
                {
                    TopoModel tobj = new TopoModel();
                    tobj.ipp = progressPanel;
                    if (tobj.importObj(filename, Trans.host.ImportScaleFactor))
                    {
                        tobj.watcher = new FileChangedWatcher(filename);
                        tobj.RepairUnobtrusive();
                        tobj.statistics();
                        tobj.AnalyseFast();
                        if (activeGroup == null)
                        {
                            activeGroup = NewGroup();
                            groups.Add(activeGroup);
                        }
                        activeGroup.AddModel(tobj);
                        tobj.Name = fi.Name.Substring(0, fi.Name.Length - 4);
                    }
                    tobj.ipp = null;
                }
                else if (low.EndsWith(".3ds"))
                {
                    TopoModel ttg = new TopoModel();
                    ttg.ipp = progressPanel;
                    if (ttg.import3Ds(filename, Trans.host.ImportScaleFactor))
                    {
                        ttg.watcher = new FileChangedWatcher(filename);
                        ttg.RepairUnobtrusive();
                        ttg.statistics();
                        ttg.AnalyseFast();
                        if (activeGroup == null)
                        {
                            activeGroup = NewGroup();
                            groups.Add(activeGroup);
                        }
                        activeGroup.AddModel(ttg);
                        ttg.Name = fi.Name.Substring(0, fi.Name.Length - 4);
                    }
                    ttg.ipp = null;
                }         
            }            
            foreach (TopoGroup tg in groups)
            {
                interfaces.IPrinter p = Trans.host.ActivePrinter;
                tg.UpdateOrigin();
                tg.UpdateBoundingBox();
                // Each new group is centered on the printable area, for example BedLeft 0 and
                // PrintAreaWidth 200 give x = 100, and is then selected.
                tg.Center(p.BedLeft + p.PrintAreaWidth / 2f, p.BedFront + p.PrintAreaDepth / 2f);
                tg.Selected = true;
            }
            // Autoposition may then repack all scene groups, including groups that were there
            // before, on top of this centering.
            if(Trans.host.ObjectEditorSettings.AutoPosition)
                Autoposition();
            FireSceneChanged();
            return true;
        }

        public void LoadAsync(string[] filenames, double scale, interfaces.IInfoProgressPanel progressPanel, LoadFinishedCallback callback)
        {
            // Returns at once. The work runs on a new thread, and the callback reports when it is
            // done.
            var thread = new System.Threading.Thread(() => { this.LoadAsyncThread(filenames, scale, progressPanel, callback); });
            thread.Start();
        }

        private void LoadAsyncThread(string[] filenames, double scale, interfaces.IInfoProgressPanel progressPanel, LoadFinishedCallback callback)
        {
            // Locking on the scene makes concurrent LoadAsync calls run one after another. It also
            // makes their group bookkeeping serial.
            lock (this)
            {
                List<TopoGroup> groups = new List<TopoGroup>();
                TopoGroup activeGroup = null;
                foreach (string filename in filenames)
                {
                    activeGroup = null;
                    string low = filename.ToLower();
                    FileInfo fi = new FileInfo(filename);
                    if (!fi.Exists)
                        continue;
                    // A forced full collection runs before each file, with further collections
                    // after import and analysis, to free memory from the previous large mesh.
                    GC.Collect(2, GCCollectionMode.Forced);
                    if (low.EndsWith(".stl") || low.EndsWith(".ast"))
                    {
                        // Create STL object
                        TopoModel ttg = new TopoModel();
                        ttg.ipp = progressPanel;
                        if (ttg.importSTL(filename, Trans.host.ImportScaleFactor))
                        {
                            ttg.watcher = new FileChangedWatcher(filename);
                            GC.Collect(2, GCCollectionMode.Forced);
                            ttg.RepairUnobtrusive();
                            ttg.statistics();
                            ttg.AnalyseFast();
                            GC.Collect(1, GCCollectionMode.Forced);
                            if (activeGroup == null)
                            {
                                activeGroup = NewGroup();
                                groups.Add(activeGroup);
                            }
                            activeGroup.AddModel(ttg);
                            ttg.Name = fi.Name.Substring(0, fi.Name.Length - 4);
                        }
                        ttg.ipp = null;
                    }
                    else if (low.EndsWith(".amf"))
                    {
                        AMFProcessor.ImportScene(this, filename);
                        if (this.groups.Count > 0) activeGroup = this.groups.First();
                    }
                    else if (low.EndsWith(".3mf"))
                    {
                        // Only the asynchronous loader accepts 3MF. As with AMF, the first scene
                        // group becomes activeGroup, but it is not centered or selected below.
                        Process3MF.ImportScene(this, filename, null);
                        if (this.groups.Count > 0) activeGroup = this.groups.First();
                    }
                    else if (low.EndsWith(".obj"))
                    {
                        TopoModel tobj = new TopoModel();
                        tobj.ipp = progressPanel;
                        if (tobj.importObj(filename, Trans.host.ImportScaleFactor))
                        {
                            GC.Collect(2, GCCollectionMode.Forced);
                            tobj.watcher = new FileChangedWatcher(filename);
                            tobj.RepairUnobtrusive();
                            tobj.statistics();
                            tobj.AnalyseFast();
                            if (activeGroup == null)
                            {
                                activeGroup = NewGroup();
                                groups.Add(activeGroup);
                            }
                            activeGroup.AddModel(tobj);
                            tobj.Name = fi.Name.Substring(0, fi.Name.Length - 4);
                        }
                        tobj.ipp = null;
                    }
                    else if (low.EndsWith(".3ds"))
                    {
                        TopoModel ttg = new TopoModel();
                        ttg.ipp = progressPanel;
                        if (ttg.import3Ds(filename, Trans.host.ImportScaleFactor))
                        {
                            GC.Collect(2, GCCollectionMode.Forced);
                            ttg.watcher = new FileChangedWatcher(filename);
                            ttg.RepairUnobtrusive();
                            ttg.statistics();
                            ttg.AnalyseFast();
                            if (activeGroup == null)
                            {
                                activeGroup = NewGroup();
                                groups.Add(activeGroup);
                            }
                            activeGroup.AddModel(ttg);
                            ttg.Name = fi.Name.Substring(0, fi.Name.Length - 4);
                        }
                        ttg.ipp = null;
                    }
                }
                foreach (TopoGroup tg in groups)
                {
                    interfaces.IPrinter p = Trans.host.ActivePrinter;
                    tg.UpdateOrigin();
                    tg.UpdateBoundingBox();
                    tg.Center(p.BedLeft + p.PrintAreaWidth / 2f, p.BedFront + p.PrintAreaDepth / 2f);
                    tg.Selected = true;
                }
                if (Trans.host.ObjectEditorSettings.AutoPosition)
                    Autoposition();

                // SceneChanged is raised first and the callback second, both through
                // InvokeIfRequired on the host window. A callback therefore runs after the
                // scene-change handlers.
                CUtil.InvokeIfRequired(Trans.host.HostWindow, (obj) =>
                {
                    FireSceneChanged();
                });

                CUtil.InvokeIfRequired(Trans.host.HostWindow, (obj) =>
                {
                    callback(progressPanel);
                });
            }
        }

        public bool HaveFilesChangedOnDisk()
        {
            foreach (TopoGroup tg in groups)
            {
                foreach (TopoModel tm in tg.Models)
                {
                    // Stops at the first model whose source file has changed on disk. Models
                    // without a watcher, such as models created in code, are never counted.
                    if (tm.watcher != null && tm.watcher.ChangedOnDisk()) return true;
                }
            }
            return false;
        }

        public void ResetChangedFileDate()
        {
            foreach (TopoGroup tg in groups)
            {
                foreach (TopoModel tm in tg.Models)
                {
                    // Resets every watched model, so a later HaveFilesChangedOnDisk compares
                    // against the current file dates.
                    if (tm.watcher != null)
                        tm.watcher.ResetModifiedDate();
                }
            }
        }

        public void UpdateChangedFiles(interfaces.IInfoProgressPanel progressPanel=null)
        {
            // A set, so a group with several changed models is refreshed and landed only once.
            HashSet<TopoGroup> updated = new HashSet<TopoGroup>();
            foreach (TopoGroup tg in groups)
            {
                foreach (TopoModel tm in tg.Models)
                {
                    if (tm.watcher != null && tm.watcher.ChangedOnDisk())
                    {
                        // Each changed file is re-imported into the same TopoModel, which keeps
                        // its group and its place in the scene. Only .stl, .obj and .3ds are
                        // reloaded; for any other suffix the model stays as it was, but its group
                        // is still refreshed below.
                        string low = tm.watcher.Filename.ToLower();
                        if (low.EndsWith(".stl"))
                        {
                            tm.ipp = progressPanel;
                            if (tm.importSTL(tm.watcher.Filename, Trans.host.ImportScaleFactor))
                            {
                                tm.RepairUnobtrusive();
                                tm.statistics();
                                tm.AnalyseFast();
                            }
                        }
                        else if (low.EndsWith(".obj"))
                        {
                            tm.ipp = progressPanel;
                            if (tm.importObj(tm.watcher.Filename, Trans.host.ImportScaleFactor))
                            {
                                tm.RepairUnobtrusive();
                                tm.statistics();
                                tm.AnalyseFast();
                            }
                        }
                        else if (low.EndsWith(".3ds"))
                        {
                            tm.ipp = progressPanel;
                            if (tm.import3Ds(tm.watcher.Filename, Trans.host.ImportScaleFactor))
                            {
                                tm.RepairUnobtrusive();
                                tm.statistics();
                                tm.AnalyseFast();
                            }
                        }
                        tm.ipp = null;
                        updated.Add(tm.Group);
                    }
                }
            }
            foreach (TopoGroup tg in updated)
            {
                tg.ForceRefresh = true;
                tg.UpdateOrigin();
                // Land(true) is used here, as after repair, instead of the Land(false) used when
                // models move between groups.
                tg.Land(true);
            }
            FireSceneChanged();
        }

        /// <summary>
        /// A single group is just centered, even after a failed packing. Two or more groups are
        /// packed with a border into the usable area, and then the whole arrangement is centered on
        /// that area.
        /// </summary>
        public void Autoposition()
        {
            interfaces.IPrinter printer = Trans.host.ActivePrinter;

            if (groups.Count == 1)
            {
                groups[0].Center(printer.BedLeft + printer.PrintAreaWidth / 2f, printer.BedFront + printer.PrintAreaDepth / 2f);
                FireMeshChanged();
                return;
            }
            // The flag persists across calls; until a group is removed, two or more groups are
            // left where they are and no message repeats.
            if (AutosizeFailed) return;
            // The packer starts at 1 by 1 and grows on demand, up to the width and depth passed
            // with each rectangle.
            RectPacker rp = new RectPacker(1, 1);
            int border = Trans.host.ActivePrinter.AutopositionBorder;
            float width = printer.PrintAreaWidth;
            float depth = printer.PrintAreaDepth;
            float offx = printer.BedLeft;
            float offy = printer.BedFront;
            // On this printer type, packing is limited to one side of the dump area. The cases are
            // checked in the order front, back, left, right, and the first match wins.
            if (printer.PrinterType == interfaces.Printertyp._K8200_)
            {
                // Restrict packing to region in front of dump area
                if (printer.DumpAreaFront <= 0)
                {
                    // Dump area front is at bed front -> use back
                    offy = printer.BedFront + printer.DumpAreaDepth - printer.DumpAreaFront;
                    // For example, with BedFront 0, DumpAreaFront 0 and DumpAreaDepth 30, offy
                    // becomes 30 and depth shrinks by 30.
                    depth -= offy;
                }
                else if (printer.DumpAreaDepth + printer.DumpAreaFront >= depth)
                {
                    // Dump area back is at bed back -> use front
                    depth = printer.DumpAreaFront;
                }
                else if (printer.DumpAreaLeft <= 0)
                {
                    // Dump area is at left side -> use right side
                    offx = printer.BedLeft + printer.DumpAreaWidth - printer.DumpAreaLeft;
                    // The same pattern applies along x: the region starts right of the dump area
                    // and the width is reduced by that offset.
                    width -= offx;
                }
                else if (printer.DumpAreaWidth + printer.DumpAreaLeft >= width)
                {
                    // Dump area is at right side -> use left side
                    width = printer.DumpAreaLeft;
                }
            }
            foreach (TopoGroup tg in groups)
            {
                // Each rectangle is the group's extended footprint rounded up, plus a border on
                // both sides. For example, border 5 and a 40.2 mm extent give 41 + 10 = 51.
                int w = border * 2 + (int)Math.Ceiling(tg.ExtendedBoundingBox.xMax - tg.ExtendedBoundingBox.xMin);
                int h = border * 2 + (int)Math.Ceiling(tg.ExtendedBoundingBox.yMax - tg.ExtendedBoundingBox.yMin);
                // A failure only sets the flag. The remaining groups are still tried, and the
                // check after the loop decides the outcome.
                if (!rp.addAtEmptySpotAutoGrow(new PackerRect(0, 0, w, h, tg), (int)width, (int)depth))
                    AutosizeFailed = true;
            }
            if (AutosizeFailed)
            {
                CUtil.InvokeIfRequired(Trans.host.HostWindow, (obj) =>
                {
                    MessageBox.Show("Too many objects on printer bed for automatic packing.\r\nPacking disabled until elements are removed.",
                                    "Printer bed full", MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
                return;
            }
            // This centers the packed area within the usable region. For example, width 200 and a
            // packed width of 120 give dx = 40.
            float dx = (width - rp.w) / 2;
            float dy = (depth - rp.h) / 2;
            foreach (PackerRect pr in rp.vRects)
            {
                TopoGroup tg = (TopoGroup)pr.obj;
                float offsetx = offx + dx + pr.x + border;
                float offsety = offy + dy + pr.y + border;
                // Shifting by the difference to ExtendedBoundingBox.xMin puts the group's extended
                // box at its packed slot, inside its border.
                tg.Position.x += (offsetx - tg.ExtendedBoundingBox.xMin);
                tg.Position.y += (offsety - tg.ExtendedBoundingBox.yMin);
                tg.UpdateBoundingBox();
            }
            // Center on platform by offsetting ll corner of all boundingboxes
            RHBoundingBox box = new RHBoundingBox();
            foreach (TopoGroup tg in groups)
                box.Add(tg.BoundingBox);
            // This centers on the usable region from the plain bounding boxes, so a K8200 keeps
            // the packed groups clear of its dump area.
            double dx2 = offx + width * 0.5 - box.Center.x;
            double dy2 = offy + depth * 0.5 - box.Center.y;
            foreach (TopoGroup tg in groups)
            {
                tg.Position.x += dx2; tg.Position.y += dy2;
                tg.UpdateBoundingBox();
            }
            FireMeshChanged();
        }

        public void ForceRegenerateMesh()
        {
            foreach (TopoGroup tg in groups)
                tg.ForceViewRegeneration();
        }
        public static void RegisterMeta(IModelMetadata m)
        {
            // Entries are keyed by m.Key; registering a second entry with the same key replaces
            // the first.
            MetaRegistry[m.Key] = m;
        }
        /// <summary>
        /// Static and public, so the registry is shared by every scene and any code can read or
        /// change it.
        /// </summary>
        public static Dictionary<string, IModelMetadata> MetaRegistry = new Dictionary<string, IModelMetadata>();
    }
}
