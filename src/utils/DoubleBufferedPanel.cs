using System.Windows.Forms;

namespace PelneVio.utils
{
    /// <summary>
    /// A Panel that paints through a back buffer, so owner-drawn controls do not flicker.
    /// </summary>
    public class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }
    }

    public delegate void MotionClicked(MovePanel.Action action, double value);
}
