using OpenTK;
using PelneVio.interfaces;
using PelneVio.utils;
using System.Collections.Generic;
using System.ComponentModel;

namespace PelneVio.geom
{
    /// <summary>
    /// Models placed together in a scene. A model point p lands in the world at
    /// p · T(-Origin) · S(Scale) · Rx · Ry · Rz · T(Position) (OpenTK row vectors, rotations in
    /// degrees), so Position is where the Origin ends up.
    /// </summary>
    public class TopoGroup : INotifyPropertyChanged
    {
        /// <summary>
        /// Rounding allowance in mm for the outside test, so a landed or centred group is inside.
        /// </summary>
        private const double eps = 1e-6;

        private TopoScene scene;
        private bool selected = false;
        private RHVector3 origin = new RHVector3(0, 0, 0);
        /// <summary>
        /// False until Origin is assigned or UpdateOrigin ran with models. Until then the group has
        /// no placement of its own to keep.
        /// </summary>
        private bool placed = false;

        public string Name { get; set; } = "";
        public Dictionary<string, IModelMetadata> meta = new Dictionary<string, IModelMetadata>();
        public List<TopoModel> Models { get; private set; } = new List<TopoModel>();
        public RHVector3 Position { get; set; } = new RHVector3(0, 0, 0);
        public RHVector3 Scale { get; set; } = new RHVector3(1, 1, 1);
        public RHVector3 Rotation { get; set; } = new RHVector3(0, 0, 0);
        public Matrix4d trans = Matrix4d.Identity;
        /// <summary>
        /// Box of all model vertices in world coordinates, as of the last UpdateBoundingBox and
        /// the moves since.
        /// </summary>
        public RHBoundingBox BoundingBox { get; private set; } = new RHBoundingBox();
        /// <summary>
        /// Same extent as BoundingBox; kept as a box of its own.
        /// </summary>
        public RHBoundingBox ExtendedBoundingBox { get; private set; } = new RHBoundingBox();
        /// <summary>
        /// The box leaves the print area of the active printer or reaches below z = 0.
        /// </summary>
        public bool outside = false;
        /// <summary>
        /// Tells the view to rebuild its display data of this group.
        /// </summary>
        public bool ForceRefresh = false;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The new group is added to scene.Groups, which every export walks.
        /// </summary>
        public TopoGroup(TopoScene scene)
        {
            this.scene = scene;
            lock (scene.Groups)
            {
                scene.Groups.Add(this);
            }
        }

        /// <summary>
        /// The point of the models (model coordinates) that Position places. Assigning it marks
        /// the placement as set (see UpdateOrigin).
        /// </summary>
        public RHVector3 Origin
        {
            get { return origin; }
            set
            {
                origin = value;
                placed = true;
            }
        }

        public bool Selected
        {
            get { return selected; }
            set
            {
                if (selected == value) return;
                selected = value;
                NotifyPropertyChanged("Selected");
            }
        }

        /// <summary>
        /// Handlers run on the host window's thread.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                CUtil.InvokeIfRequired(Trans.host.HostWindow, (obj) =>
                {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                });
        }

        private Matrix4d scaleRotation()
        {
            return Matrix4d.Scale(Scale.x, Scale.y, Scale.z)
                * Matrix4d.CreateRotationX(MathHelper.DegreesToRadians(Rotation.x))
                * Matrix4d.CreateRotationY(MathHelper.DegreesToRadians(Rotation.y))
                * Matrix4d.CreateRotationZ(MathHelper.DegreesToRadians(Rotation.z));
        }

        /// <summary>
        /// Rebuilds trans from Origin, Scale, Rotation and Position.
        /// </summary>
        public void UpdateMatrix()
        {
            trans = Matrix4d.CreateTranslation(-Origin.x, -Origin.y, -Origin.z) * scaleRotation()
                * Matrix4d.CreateTranslation(Position.x, Position.y, Position.z);
        }

        /// <summary>
        /// output = input transformed by trans as it is (not rebuilt here).
        /// </summary>
        public void TransformPoint(RHVector3 input, RHVector3 output)
        {
            Vector3d v = Vector3d.TransformPosition(new Vector3d(input.x, input.y, input.z), trans);
            output.x = v.X;
            output.y = v.Y;
            output.z = v.Z;
        }

        /// <summary>
        /// Moves Origin to the models' bottom centre in model coordinates (x and y centre and zMin
        /// of their box, so scaling keeps a landed group on the bed) and recomputes the boxes,
        /// since the models may have changed. Position moves by the origin shift taken through
        /// scale and rotation, so nothing moves in the world. A group that was never placed (see
        /// Origin) instead shows the models where their own coordinates put them: Origin =
        /// Position, scale 1 and no rotation. Without models only the boxes are recomputed.
        /// </summary>
        public void UpdateOrigin()
        {
            RHBoundingBox box = new RHBoundingBox();
            foreach (TopoModel m in Models)
                foreach (TopoVertex v in m.vertices)
                    box.Add(v.pos);
            if (!box.IsEmpty)
            {
                RHVector3 o = box.Center;
                o.z = box.zMin;
                if (placed)
                {
                    Vector3d d = Vector3d.TransformVector(new Vector3d(o.x - origin.x, o.y - origin.y, o.z - origin.z), scaleRotation());
                    Position.x += d.X;
                    Position.y += d.Y;
                    Position.z += d.Z;
                }
                else
                {
                    Position = new RHVector3(o);
                    Scale = new RHVector3(1, 1, 1);
                    Rotation = new RHVector3(0, 0, 0);
                }
                Origin = o;
            }
            UpdateBoundingBox();
        }

        /// <summary>
        /// Rebuilds trans and both boxes from the models, and updates outside.
        /// </summary>
        public void UpdateBoundingBox()
        {
            UpdateMatrix();
            RHBoundingBox box = new RHBoundingBox();
            RHVector3 p = new RHVector3(0, 0, 0);
            foreach (TopoModel m in Models)
                foreach (TopoVertex v in m.vertices)
                {
                    TransformPoint(v.pos, p);
                    box.Add(p);
                }
            BoundingBox = box;
            ExtendedBoundingBox = new RHBoundingBox();
            ExtendedBoundingBox.Add(box);
            checkOutside();
        }

        /// <summary>
        /// Without an active printer only the bed level is checked.
        /// </summary>
        private void checkOutside()
        {
            RHBoundingBox b = BoundingBox;
            IPrinter p = Trans.host?.ActivePrinter;
            outside = !b.IsEmpty && (b.zMin < -eps || p != null
                && (b.xMin < p.BedLeft - eps || b.xMax > p.BedLeft + p.PrintAreaWidth + eps
                    || b.yMin < p.BedFront - eps || b.yMax > p.BedFront + p.PrintAreaDepth + eps));
        }

        /// <summary>
        /// Shifts both boxes (after Position was moved by the same amount) and updates outside.
        /// </summary>
        public void MoveBoundingBox(double dx, double dy, double dz)
        {
            BoundingBox.Move(dx, dy, dz);
            ExtendedBoundingBox.Move(dx, dy, dz);
            checkOutside();
        }

        /// <summary>
        /// Moves the group so the centre of its current box is at x, y.
        /// </summary>
        public void Center(double x, double y)
        {
            if (BoundingBox.IsEmpty) return;
            RHVector3 c = BoundingBox.Center;
            double dx = x - c.x, dy = y - c.y;
            Position.x += dx;
            Position.y += dy;
            UpdateMatrix();
            MoveBoundingBox(dx, dy, 0);
        }

        /// <summary>
        /// Puts the group on the bed: moves it up or down until its box starts at z = 0.
        /// updateBox recomputes the box first; pass true when the models changed since the box
        /// was last computed (reloaded or repaired) and false when the box is known to be current.
        /// </summary>
        public void Land(bool updateBox)
        {
            if (updateBox) UpdateBoundingBox();
            if (BoundingBox.IsEmpty) return;
            double dz = -BoundingBox.zMin;
            Position.z += dz;
            UpdateMatrix();
            MoveBoundingBox(0, 0, dz);
        }

        public void AddModel(TopoModel model)
        {
            Models.Add(model);
            model.Group = this;
            ForceRefresh = true;
        }

        /// <summary>
        /// Takes the model out of the group without disposing it. An emptied group is removed
        /// from its scene when removeEmptyGroup is set; otherwise the boxes are recomputed.
        /// </summary>
        public void UnbindModel(TopoModel model, bool removeEmptyGroup)
        {
            Models.Remove(model);
            if (model.Group == this) model.Group = null;
            if (removeEmptyGroup && Models.Count == 0)
            {
                scene.RemoveGroup(this);
                return;
            }
            ForceRefresh = true;
            UpdateBoundingBox();
        }

        /// <summary>
        /// A new group of scene, registered there like any new group (scene.AddGroup), with this
        /// group's name and copies of its placement.
        /// </summary>
        public TopoGroup CopyAsEmptyGroup(TopoScene scene)
        {
            TopoGroup g = new TopoGroup(scene);
            scene.AddGroup(g);
            g.Name = Name;
            g.Position = new RHVector3(Position);
            g.Scale = new RHVector3(Scale);
            g.Rotation = new RHVector3(Rotation);
            g.Origin = new RHVector3(Origin);
            g.UpdateMatrix();
            return g;
        }

        public void ForceViewRegeneration()
        {
            ForceRefresh = true;
        }

        /// <summary>
        /// Drops the model list and the PropertyChanged handlers.
        /// </summary>
        public void Dispose()
        {
            Models.Clear();
            PropertyChanged = null;
        }
    }
}
