using System.Collections.Generic;
using System.Windows.Forms;
using PelneVio.basic;
using PelneVio.geom;

namespace PelneVio
{
    /// <summary>
    /// Plain stand-in for the 3D view: lists the scene's groups (models) with their models. A
    /// group's check box is its selection (TopoGroup.Selected).
    /// </summary>
    public class ObjectsView : TreeView
    {
        public LinkedList<TopoGroup> models = new LinkedList<TopoGroup>();

        public ObjectsView()
        {
            CheckBoxes = true;
            HideSelection = false;
            AfterCheck += (s, e) =>
            {
                TopoGroup g = e.Node.Tag as TopoGroup;
                if (g != null)
                {
                    g.Selected = e.Node.Checked;
                }
            };
        }

        public void RefreshList()
        {
            BeginUpdate();
            Nodes.Clear();
            lock (models)
            {
                foreach (TopoGroup g in models)
                {
                    TreeNode node = Nodes.Add(g.Name + " (" + NumberConversion.ToString(System.Math.Round(g.Position.x, 1)) + ", "
                        + NumberConversion.ToString(System.Math.Round(g.Position.y, 1)) + ")");
                    node.Tag = g;
                    node.Checked = g.Selected;
                    foreach (TopoModel m in g.Models)
                    {
                        node.Nodes.Add(m.Name).Tag = m;
                    }
                    node.Expand();
                }
            }
            EndUpdate();
        }

        /// <summary>
        /// Sets the check boxes from the groups' selection.
        /// </summary>
        public void ShowSelection()
        {
            foreach (TreeNode node in Nodes)
            {
                bool selected = ((TopoGroup)node.Tag).Selected;
                if (node.Checked != selected)
                {
                    node.Checked = selected;
                }
            }
        }

        /// <summary>
        /// The model whose line is selected, else the first model of the first selected group.
        /// </summary>
        public TopoModel SelectedModel
        {
            get
            {
                if (SelectedNode != null && SelectedNode.Tag is TopoModel)
                {
                    return (TopoModel)SelectedNode.Tag;
                }
                foreach (TreeNode node in Nodes)
                {
                    if (node.Checked && node.Nodes.Count > 0)
                    {
                        return (TopoModel)node.Nodes[0].Tag;
                    }
                }
                return null;
            }
        }
    }
}
