/*
 * Turns mouse movement over a 239×183 reference layout into a hovered button, paints the matching
 * image set, and on click reports a motion request. MouseMove divides the mouse position by the
 * scale factor csf and uses distance and angle from the point (151, 91) to pick a ring arrow, or a
 * band in the left strip to pick a home button. It stores the result in hoverPart, together with a
 * signed stepValue and the showStep flag. Paint reads those three fields to choose images and the
 * step text. Click reads the same fields, so a click sends whatever the last MouseMove left
 * behind. The public properties change layout or sign rules and repaint through Invalidate.
 */
using PelneVio.basic;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PelneVio.utils
{
    /// <summary>
    /// This is a control/panel showing arrows for the movement of the x and y axis. It also has home buttons.
    /// </summary>
    public class MovePanel : DoubleBufferedPanel, INotifyPropertyChanged
    {
        /// <summary>
        /// Defines, which button was hovered by the mouse.
        /// 
        /// HOME_ALL -> "HOME ALL" button
        /// HOME_X -> "HOME X" button
        /// HOME_Y -> "HOME Y" button
        /// HOME_Z -> "HOME Z" button
        /// XP_1 .. XP_4 -> "+x" arrows from the innermost to the outermost ring
        /// XM_1 .. XM_4 -> "-x" arrows from the innermost to the outermost ring
        /// YP_1 .. YP_4 -> "+y" arrows from the innermost to the outermost ring
        /// YM_1 .. YM_4 -> "-y" arrows from the innermost to the outermost ring
        /// 
        /// NONE -> none of the above
        /// </summary>
        public enum Part { NONE, HOME_ALL, HOME_X, HOME_Y, HOME_Z, XP_1, XP_2, XP_3, XP_4, XM_1, XM_2, XM_3, XM_4, YP_1, YP_2, YP_3, YP_4, YM_1, YM_2, YM_3, YM_4 };
        /// <summary>
        /// Starts at 1, so no Action has the value 0. MovePanel_Click sends the four HOME values
        /// with an amount of 0, and MOVE_X or MOVE_Y with the signed stepValue.
        /// </summary>
        public enum Action { HOME_ALL = 1, HOME_X, HOME_Y, HOME_Z, MOVE_X, MOVE_Y };

        /// <summary>
        /// Raised by NotifyPropertyChanged from the ShowHomeX/Y/Z and PossibleValues setters; the
        /// invert and flip setters do not raise it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called by MovePanel_Click with an Action and an amount. Nothing is sent when no handler
        /// is attached.
        /// </summary>
        public event MotionClicked OnMotionClicked;

        /// <summary>
        /// When true, MovePanel_Click sends horizontal arrows as MOVE_Y and vertical arrows as
        /// MOVE_X. MouseMove also swaps which invert flag applies to which arrow pair.
        /// </summary>
        private bool flipXY;

        /// <summary>
        /// defines what button is currently hovered by the mouse
        /// </summary>
        private Part hoverPart = Part.NONE;

        /// <summary>
        /// Signed step chosen by MouseMove from the hovered ring and direction. It is shown by
        /// Paint and sent by Click, and it keeps its last value after the mouse leaves a ring.
        /// </summary>
        private double stepValue;
        /// <summary>
        /// Set only when MouseMove lands on a ring arrow, and cleared on every MouseMove and in
        /// MouseLeave; Paint draws the step text only while it is true.
        /// </summary>
        private bool showStep;
        /// <summary>
        /// Negates the step of whichever arrow pair ends up moving X: the horizontal arrows
        /// normally, or the vertical ones when flipXY is set.
        /// </summary>
        private bool invertXDirection = false;
        private bool invertYDirection = false;

        /// <summary>
        /// Only ever released in Dispose; it is never assigned in the shown code.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// The three home flags both hide the button images in Paint and disable hit testing for
        /// those bands in MouseMove.
        /// </summary>
        private bool showHomeX = true;
        private bool showHomeY = true;
        private bool showHomeZ = true;

        /// <summary>
        /// Semicolon-separated step sizes, one per ring from the inside out, parsed with
        /// GCode.format. The ring number picks the entry, and rings past the end of the list reuse
        /// the last entry.
        /// </summary>
        private string possibleValues = "0.1;1;10;50";

        /// <summary>
        /// Current size divided by the 239×183 reference size, so every hard-coded coordinate can
        /// be mapped to pixels. For example, a panel 478 wide gives a Width of 2. It is recomputed
        /// only inside Paint when Trans.host is set; otherwise it stays at 1×1.
        /// </summary>
        private System.Drawing.SizeF csf = new System.Drawing.SizeF(1f, 1f);

        /// <summary>
        /// Hooks up the event handlers and fixes the default size before adjusting the click
        /// styles.
        /// </summary>
        public MovePanel()
        {
            InitializeComponent();
            // StandardClick makes the control raise Click, which drives MovePanel_Click;
            // DoubleClick handling is switched off on the next line.
            SetStyle(ControlStyles.StandardClick, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
        }

        /// <summary>
        /// Raises PropertyChanged through CUtil.InvokeIfRequired, passing the host window from
        /// Trans.host, which may be null. The empty default name is passed on unchanged.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                CUtil.InvokeIfRequired(Trans.host?.HostWindow, c =>
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                });
            }
        }

        /// <summary>
        /// Turns the part hovered at the moment of the click into an OnMotionClicked call. It
        /// relies on MouseMove having run first, because hoverPart and stepValue are never computed
        /// here.
        /// </summary>
        private void MovePanel_Click(object sender, EventArgs e)
        {
            // Returns when nobody listens or the mouse is off every button, for example after
            // MouseLeave or while the control is disabled.
            if (OnMotionClicked == null || hoverPart == Part.NONE)
            {
                return;
            }

            switch (hoverPart)
            {
                case (Part.HOME_ALL):
                    OnMotionClicked(Action.HOME_ALL, 0);
                    break;
                case (Part.HOME_X):
                    OnMotionClicked(Action.HOME_X, 0);
                    break;
                case (Part.HOME_Y):
                    OnMotionClicked(Action.HOME_Y, 0);
                    break;
                case (Part.HOME_Z):
                    OnMotionClicked(Action.HOME_Z, 0);
                    break;
                // All eight horizontal arrows share one call. The ring and sign are already folded
                // into stepValue, so the Part only chooses the axis here.
                case (Part.XP_1):
                case (Part.XP_2):
                case (Part.XP_3):
                case (Part.XP_4):
                case (Part.XM_1):
                case (Part.XM_2):
                case (Part.XM_3):
                case (Part.XM_4):
                    // With flipXY set, the horizontal arrows drive Y. MouseMove has already
                    // applied invertYDirection to these arrows in that case, so the sign matches
                    // the axis that is sent.
                    if (flipXY)
                    {
                        OnMotionClicked(Action.MOVE_Y, stepValue);
                    }
                    else
                    {
                        OnMotionClicked(Action.MOVE_X, stepValue);
                    }
                    break;
                // The vertical arrows mirror the horizontal case: they normally send MOVE_Y and
                // send MOVE_X when flipXY is set.
                case (Part.YP_1):
                case (Part.YP_2):
                case (Part.YP_3):
                case (Part.YP_4):
                case (Part.YM_1):
                case (Part.YM_2):
                case (Part.YM_3):
                case (Part.YM_4):
                    if (flipXY)
                    {
                        OnMotionClicked(Action.MOVE_X, stepValue);
                    }
                    else
                    {
                        OnMotionClicked(Action.MOVE_Y, stepValue);
                    }
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Draws the full panel by stacking images over the whole client rectangle r. The image set
        /// is picked by scaleMode: 0 for the base set, 1 for the 1_5x set and 2 for the 2x set.
        /// scaleMode defaults to 1 when Trans.host is null.
        /// </summary>
        private void MovePanel_Paint(object sender, PaintEventArgs e)
        {
            int scaleMode = 1;
            if (Trans.host != null)
            {
                scaleMode = Trans.host.ScaleMode;
                // Updating csf here is what lets MouseMove map mouse pixels back to reference
                // units. For example, a 358×274 panel gives about 1.5×1.5.
                csf.Width = Width / 239.0f;
                csf.Height = Height / 183.0f;
            }
            Graphics g = e.Graphics;
            RectangleF r = new RectangleF(0, 0, Width, Height);

            // When disabled, only the disabled background and the visible home buttons are drawn.
            // No hover, arrow or step label appears, matching MouseMove forcing hoverPart to NONE.
            if (!Enabled)
            {
                switch (scaleMode)
                {
                    case 0:
                        g.DrawImage(Properties.Resources.xy_dis, r);

                        if (showHomeX)
                        {
                            g.DrawImage(Properties.Resources.xy_home_x_dis, r);
                        }
                        if (showHomeY)
                        {
                            g.DrawImage(Properties.Resources.xy_home_y_dis, r);
                        }
                        if (showHomeZ)
                        {
                            g.DrawImage(Properties.Resources.xy_home_z_dis, r);
                        }
                        break;
                    case 1:
                        g.DrawImage(Properties.Resources.xy_dis_1_5x, r);

                        if (showHomeX)
                        {
                            g.DrawImage(Properties.Resources.xy_home_x_dis_1_5x, r);
                        }
                        if (showHomeY)
                        {
                            g.DrawImage(Properties.Resources.xy_home_y_dis_1_5x, r);
                        }
                        if (showHomeZ)
                        {
                            g.DrawImage(Properties.Resources.xy_home_z_dis_1_5x, r);
                        }
                        break;
                    case 2:
                        g.DrawImage(Properties.Resources.xy_dis_2x, r);

                        if (showHomeX)
                        {
                            g.DrawImage(Properties.Resources.xy_home_x_dis_2x, r);
                        }
                        if (showHomeY)
                        {
                            g.DrawImage(Properties.Resources.xy_home_y_dis_2x, r);
                        }
                        if (showHomeZ)
                        {
                            g.DrawImage(Properties.Resources.xy_home_z_dis_2x, r);
                        }
                        break;
                }
            }
            else
            {
                // Holds the full background image for the current hover state, which is drawn
                // stretched to r after the switch.
                Image arrow = null;

                switch (scaleMode)
                {
                    case 0:
                        switch (hoverPart)
                        {
                            // With no hover, the plain background is used. For HOME_ALL and the
                            // ring arrows, a single image already shows the highlighted state.
                            case (Part.NONE):
                                arrow = Properties.Resources.xy;
                                break;
                            case (Part.HOME_ALL):
                                arrow = Properties.Resources.xy_hover_all;
                                break;
                            // The hovered single-axis home buttons first draw the plain background
                            // and then their highlighted image on top. The later home overlay loop
                            // skips this button, so the highlight is not painted over.
                            case (Part.HOME_X):
                                arrow = Properties.Resources.xy_hover_x;
                                g.DrawImage(Properties.Resources.xy, r);
                                break;
                            case (Part.HOME_Y):
                                arrow = Properties.Resources.xy_hover_y;
                                g.DrawImage(Properties.Resources.xy, r);
                                break;
                            case (Part.HOME_Z):
                                arrow = Properties.Resources.xy_hover_z;
                                g.DrawImage(Properties.Resources.xy, r);
                                break;
                            #region XY_ARROWS
                            // The suffixes 25, 50, 75 and 100 line up with rings 1 to 4, the same
                            // order MouseMove uses to compute the Part.
                            case (Part.XP_1):
                                arrow = Properties.Resources.xy_hover_rechts_25;
                                break;
                            case (Part.XP_2):
                                arrow = Properties.Resources.xy_hover_rechts_50;
                                break;
                            case (Part.XP_3):
                                arrow = Properties.Resources.xy_hover_rechts_75;
                                break;
                            case (Part.XP_4):
                                arrow = Properties.Resources.xy_hover_rechts_100;
                                break;
                            case (Part.XM_1):
                                arrow = Properties.Resources.xy_hover_links_25;
                                break;
                            case (Part.XM_2):
                                arrow = Properties.Resources.xy_hover_links_50;
                                break;
                            case (Part.XM_3):
                                arrow = Properties.Resources.xy_hover_links_75;
                                break;
                            case (Part.XM_4):
                                arrow = Properties.Resources.xy_hover_links_100;
                                break;
                            case (Part.YP_1):
                                arrow = Properties.Resources.xy_hover_oben_25;
                                break;
                            case (Part.YP_2):
                                arrow = Properties.Resources.xy_hover_oben_50;
                                break;
                            case (Part.YP_3):
                                arrow = Properties.Resources.xy_hover_oben_75;
                                break;
                            case (Part.YP_4):
                                arrow = Properties.Resources.xy_hover_oben_100;
                                break;
                            case (Part.YM_1):
                                arrow = Properties.Resources.xy_hover_unten_25;
                                break;
                            case (Part.YM_2):
                                arrow = Properties.Resources.xy_hover_unten_50;
                                break;
                            case (Part.YM_3):
                                arrow = Properties.Resources.xy_hover_unten_75;
                                break;
                            case (Part.YM_4):
                                arrow = Properties.Resources.xy_hover_unten_100;
                                break;
                        #endregion
                        }
                        break;
                    case 1:
                        switch (hoverPart)
                        {
                            case (Part.NONE):
                                arrow = Properties.Resources.xy_1_5x;
                                break;
                            case (Part.HOME_ALL):
                                arrow = Properties.Resources.xy_hover_all_1_5x;
                                break;
                            case (Part.HOME_X):
                                arrow = Properties.Resources.xy_hover_x_1_5x;
                                g.DrawImage(Properties.Resources.xy_1_5x, r);
                                break;
                            case (Part.HOME_Y):
                                arrow = Properties.Resources.xy_hover_y_1_5x;
                                g.DrawImage(Properties.Resources.xy_1_5x, r);
                                break;
                            case (Part.HOME_Z):
                                arrow = Properties.Resources.xy_hover_z_1_5x;
                                g.DrawImage(Properties.Resources.xy_1_5x, r);
                                break;
                            #region XY_ARROWS_1_5X
                            case (Part.XP_1):
                                arrow = Properties.Resources.xy_hover_rechts_25_1_5x;
                                break;
                            case (Part.XP_2):
                                arrow = Properties.Resources.xy_hover_rechts_50_1_5x;
                                break;
                            case (Part.XP_3):
                                arrow = Properties.Resources.xy_hover_rechts_75_1_5x;
                                break;
                            case (Part.XP_4):
                                arrow = Properties.Resources.xy_hover_rechts_100_1_5x;
                                break;
                            case (Part.XM_1):
                                arrow = Properties.Resources.xy_hover_links_25_1_5x;
                                break;
                            case (Part.XM_2):
                                arrow = Properties.Resources.xy_hover_links_50_1_5x;
                                break;
                            case (Part.XM_3):
                                arrow = Properties.Resources.xy_hover_links_75_1_5x;
                                break;
                            case (Part.XM_4):
                                arrow = Properties.Resources.xy_hover_links_100_1_5x;
                                break;
                            case (Part.YP_1):
                                arrow = Properties.Resources.xy_hover_oben_25_1_5x;
                                break;
                            case (Part.YP_2):
                                arrow = Properties.Resources.xy_hover_oben_50_1_5x;
                                break;
                            case (Part.YP_3):
                                arrow = Properties.Resources.xy_hover_oben_75_1_5x;
                                break;
                            case (Part.YP_4):
                                arrow = Properties.Resources.xy_hover_oben_100_1_5x;
                                break;
                            case (Part.YM_1):
                                arrow = Properties.Resources.xy_hover_unten_25_1_5x;
                                break;
                            case (Part.YM_2):
                                arrow = Properties.Resources.xy_hover_unten_50_1_5x;
                                break;
                            case (Part.YM_3):
                                arrow = Properties.Resources.xy_hover_unten_75_1_5x;
                                break;
                            case (Part.YM_4):
                                arrow = Properties.Resources.xy_hover_unten_100_1_5x;
                                break;
                        #endregion
                        }
                        break;
                    case 2:
                        switch (hoverPart)
                        {
                            case (Part.NONE):
                                arrow = Properties.Resources.xy_2x;
                                break;
                            case (Part.HOME_ALL):
                                arrow = Properties.Resources.xy_hover_all_2x;
                                break;
                            case (Part.HOME_X):
                                arrow = Properties.Resources.xy_hover_x_2x;
                                g.DrawImage(Properties.Resources.xy_2x, r);
                                break;
                            case (Part.HOME_Y):
                                arrow = Properties.Resources.xy_hover_y_2x;
                                g.DrawImage(Properties.Resources.xy_2x, r);
                                break;
                            case (Part.HOME_Z):
                                arrow = Properties.Resources.xy_hover_z_2x;
                                g.DrawImage(Properties.Resources.xy_2x, r);
                                break;
                            #region XY_ARROWS_2X
                            case (Part.XP_1):
                                arrow = Properties.Resources.xy_hover_rechts_25_2x;
                                break;
                            case (Part.XP_2):
                                arrow = Properties.Resources.xy_hover_rechts_50_2x;
                                break;
                            case (Part.XP_3):
                                arrow = Properties.Resources.xy_hover_rechts_75_2x;
                                break;
                            case (Part.XP_4):
                                arrow = Properties.Resources.xy_hover_rechts_100_2x;
                                break;
                            case (Part.XM_1):
                                arrow = Properties.Resources.xy_hover_links_25_2x;
                                break;
                            case (Part.XM_2):
                                arrow = Properties.Resources.xy_hover_links_50_2x;
                                break;
                            case (Part.XM_3):
                                arrow = Properties.Resources.xy_hover_links_75_2x;
                                break;
                            case (Part.XM_4):
                                arrow = Properties.Resources.xy_hover_links_100_2x;
                                break;
                            case (Part.YP_1):
                                arrow = Properties.Resources.xy_hover_oben_25_2x;
                                break;
                            case (Part.YP_2):
                                arrow = Properties.Resources.xy_hover_oben_50_2x;
                                break;
                            case (Part.YP_3):
                                arrow = Properties.Resources.xy_hover_oben_75_2x;
                                break;
                            case (Part.YP_4):
                                arrow = Properties.Resources.xy_hover_oben_100_2x;
                                break;
                            case (Part.YM_1):
                                arrow = Properties.Resources.xy_hover_unten_25_2x;
                                break;
                            case (Part.YM_2):
                                arrow = Properties.Resources.xy_hover_unten_50_2x;
                                break;
                            case (Part.YM_3):
                                arrow = Properties.Resources.xy_hover_unten_75_2x;
                                break;
                            case (Part.YM_4):
                                arrow = Properties.Resources.xy_hover_unten_100_2x;
                                break;
                        #endregion
                        }
                        break;
                }
                // Drawn after any plain background from the home-hover cases, so the hover image
                // lies on top of it.
                g.DrawImage(arrow, r);

                // Shows the step of the hovered ring as text in the middle; otherwise the static
                // xy_label image fills roughly the same central spot.
                if (showStep)
                {
                    StringFormat stringFormat = new StringFormat();
                    stringFormat.Alignment = StringAlignment.Center;
                    stringFormat.LineAlignment = StringAlignment.Center;

                    // The font grows at 60 percent of the vertical scale. For example, csf.Height
                    // 2 gives 19 × (1 + 1 × 0.6) = 30.4 points, while csf.Height 1 keeps 19.
                    Font font = new Font("Arial", 19 * (1 + (csf.Height - 1) * 0.6f), FontStyle.Bold);
                    Brush sbrush = new SolidBrush(Color.FromArgb(40, 42, 50));

                    // The text box is 100×32 reference units at (101, 75), scaled by csf and
                    // centred both ways. The format "0.##" prints -0.1 as "-0.1", 50 as "50" and
                    // 0.125 as "0.13".
                    g.DrawString(stepValue.ToString("0.##"), font, sbrush, new RectangleF(101 * csf.Width, 75 * csf.Height, 100 * csf.Width, 32 * csf.Height), stringFormat);

                    // Font, brush and format are created on each paint and disposed here.
                    font.Dispose();
                    sbrush.Dispose();
                    stringFormat.Dispose();
                }
                else
                {
                    switch (scaleMode)
                    {
                        case (0):
                            // Position and size are given in reference units times csf, so the
                            // label stays in place at any panel size.
                            g.DrawImage(Properties.Resources.xy_label, 128 * csf.Width, 80 * csf.Height, 45 * csf.Width, 21 * csf.Height);
                            break;
                        case (1):
                            g.DrawImage(Properties.Resources.xy_label_1_5x, 128 * csf.Width, 80 * csf.Height, 45 * csf.Width, 21 * csf.Height);
                            break;
                        case (2):
                            g.DrawImage(Properties.Resources.xy_label_2x, 128 * csf.Width, 80 * csf.Height, 45 * csf.Width, 21 * csf.Height);
                            break;
                    }
                }

                // Home buttons are drawn last, above the background, and the hovered one is left
                // out because its highlighted image was already drawn.
                switch (scaleMode)
                {
                    case (0):
                        if (showHomeX && hoverPart != Part.HOME_X)
                        {
                            g.DrawImage(Properties.Resources.xy_home_x, r);
                        }
                        if (showHomeY && hoverPart != Part.HOME_Y)
                        {
                            g.DrawImage(Properties.Resources.xy_home_y, r);
                        }
                        if (showHomeZ && hoverPart != Part.HOME_Z)
                        {
                            g.DrawImage(Properties.Resources.xy_home_z, r);
                        }
                        break;
                    case (1):
                        if (showHomeX && hoverPart != Part.HOME_X)
                        {
                            g.DrawImage(Properties.Resources.xy_home_x_1_5x, r);
                        }
                        if (showHomeY && hoverPart != Part.HOME_Y)
                        {
                            g.DrawImage(Properties.Resources.xy_home_y_1_5x, r);
                        }
                        if (showHomeZ && hoverPart != Part.HOME_Z)
                        {
                            g.DrawImage(Properties.Resources.xy_home_z_1_5x, r);
                        }
                        break;
                    case (2):
                        if (showHomeX && hoverPart != Part.HOME_X)
                        {
                            g.DrawImage(Properties.Resources.xy_home_x_2x, r);
                        }
                        if (showHomeY && hoverPart != Part.HOME_Y)
                        {
                            g.DrawImage(Properties.Resources.xy_home_y_2x, r);
                        }
                        if (showHomeZ && hoverPart != Part.HOME_Z)
                        {
                            g.DrawImage(Properties.Resources.xy_home_z_2x, r);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Straight-line distance between (mx, my) and (cx, cy), computed as the square root of the
        /// summed squared differences.
        /// </summary>
        private double Dist(double mx, double my, double cx, double cy)
        {
            double dx = cx - mx;
            double dy = cy - my;

            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Rebuilds hoverPart, stepValue and showStep from scratch on every move and repaints only
        /// when the part changes. A step value changes only together with its part, unless a
        /// property changed in between.
        /// </summary>
        private void MovePanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (!Enabled)
            {
                // A disabled control clears its hover state, so a later Click does nothing. The
                // fields are left as they are and the control is not repainted.
                hoverPart = Part.NONE;
                return;
            }
            // Converts pixels to reference units with the csf from the last Paint, so the fixed
            // centre (151, 91) and the radii keep working after resizing.
            double x = e.X / csf.Width;
            double y = e.Y / csf.Height;

            double dx = x - 151;
            // The screen y axis grows downward, so a positive dy means below the centre.
            double dy = y - 91;
            // diameter length
            double d = Math.Sqrt(dx * dx + dy * dy);
            // angle
            double a = Math.Atan2(dy, dx) + Math.PI / 4; // 45° rotation
            while (a < 0) a += Math.PI * 2;
            while (a > Math.PI * 2) a -= Math.PI * 2;

            // Kept so the control is repainted only when the hovered part actually changed.
            Part oldPart = hoverPart;

            // Reset first, so any position that matches no ring and no home band ends up as NONE.
            hoverPart = Part.NONE;

            // Cleared here and set again only at the end of a ring hit, so leaving the rings hides
            // the step text.
            showStep = false;

            // Points closer than 35 or farther than 94 units from the centre match no arrow. The
            // ring boundaries are exclusive at the lower end: a point at exactly 49 still counts
            // as ring 1.
            if (d >= 35 && d <= 94) // xy axis
            {
                // distance: 35 - ring1 - 49 - ring2 - 62 - ring3 - 75 - ring4 - 94
                int d2 = 1;
                if (d > 75)
                {
                    d2 = 4;
                }
                else if (d > 62)
                {
                    d2 = 3;
                }
                else if (d > 49)
                {
                    d2 = 2;
                }
                // Splits the rotated angle, which ends up in [0, 2π), into four 90° sectors: 0 for
                // right, 1 for down, 2 for left and 3 for up. For example, a point 60 units
                // straight right has a = π/4 and a2 = (int)0.5 = 0, so it is ring 2 and XP_2. A
                // point 80 units straight up has a = 7π/4 and a2 = 3, so it is ring 4 and YP_4.
                int a2 = (int)(a * 4.0 / 2.0 / Math.PI);
                if (a2 == 0)
                {
                    // x plus
                    hoverPart = (Part)((int)Part.XP_1 + d2 - 1);
                }
                else if (a2 == 1)
                {
                    // y minus
                    hoverPart = (Part)((int)Part.YM_1 + d2 - 1);
                }
                else if (a2 == 2)
                {
                    // x minus
                    hoverPart = (Part)((int)Part.XM_1 + d2 - 1);
                }
                else
                {
                    // y plus
                    hoverPart = (Part)((int)Part.YP_1 + d2 - 1);
                }

                // Re-read on every move, so a new PossibleValues string takes effect on the next
                // mouse move and not when it is set.
                string[] values = possibleValues.Split(';');
                // for each circle layer
                if (d2 > values.Length)
                {
                    d2 = values.Length;
                }
                if (d2 > 0 && d2 <= values.Length)
                {
                    // Throws if the chosen entry cannot be parsed with GCode.format, for example
                    // when a list entry is empty.
                    stepValue = Double.Parse(values[d2 - 1], GCode.format);
                }
                else
                {
                    stepValue = 1d;
                }
                // Down and left arrows get a negative step. For example, ring 2 pointing left with
                // the default list gives −1.
                if (a2 == 2 || a2 == 1) // x minus or y minus
                {
                    stepValue = -stepValue;
                }

                // If this is switch x to y (flipXY is true), change action accordingly
                if (flipXY)
                {
                    // With flipXY set, the horizontal arrows (a2 0 or 2) are sent as MOVE_Y, so
                    // the Y inversion applies to them and the X inversion applies to the vertical
                    // arrows. For example, flipXY with invertYDirection on XP_1 gives −0.1, which
                    // is sent as MOVE_Y.
                    if (invertYDirection)
                    {
                        if (a2 == 0 || a2 == 2)
                        {
                            stepValue = -stepValue;
                        }
                    }
                    if (invertXDirection)
                    {
                        if (a2 == 1 || a2 == 3)
                        {
                            stepValue = -stepValue;
                        }
                    }
                }
                else
                {
                    // Without flipping, each invert flag negates only its own axis. For example,
                    // invertXDirection on XM_3 turns −10 into +10, which is sent as MOVE_X.
                    if (invertXDirection)
                    {
                        if (a2 == 0 || a2 == 2)
                        {
                            stepValue = -stepValue;
                        }
                    }
                    if (invertYDirection)
                    {
                        if (a2 == 1 || a2 == 3)
                        {
                            stepValue = -stepValue;
                        }
                    }
                }

                showStep = true;
            }

            // The home strip lies at x < 44, which is more than 94 units left of the centre at
            // 151, so it never overlaps a ring. A home hit therefore never comes with showStep.
            // Hidden home buttons fall through to NONE.
            if (x < 44)
            {
                if (y > 156)
                {
                    // Unlike the other bands, HOME_ALL is not gated by a show flag.
                    hoverPart = Part.HOME_ALL;
                }
                if (y < 27 && showHomeX)
                {
                    hoverPart = Part.HOME_X;
                }
                if (y > 52 && y < 79 && showHomeY)
                {
                    hoverPart = Part.HOME_Y;
                }
                if (y > 103 && y < 131 && showHomeZ)
                {
                    hoverPart = Part.HOME_Z;
                }
            }

            // Repaints only on a real change, so moving inside one button causes no extra
            // painting.
            if (oldPart != hoverPart)
            {
                Invalidate();
            }
        }

        /// <summary>
        /// Each setter ignores a value equal to the current one, then repaints and raises
        /// PropertyChanged. Hiding a button also removes its click band in MouseMove.
        /// </summary>
        [Category("MovePanel")]
        [Description("Show home X")]
        [DisplayName("ShowHomeX")]
        [DefaultValue(true)]
        [Browsable(true)]
        public bool ShowHomeX
        {
            get
            {
                return showHomeX;
            }

            set
            {
                if (value == showHomeX)
                {
                    return;
                }
                showHomeX = value;

                Invalidate();

                NotifyPropertyChanged("ShowHomeX");
            }
        }

        [Category("MovePanel")]
        [Description("Show home Y")]
        [DisplayName("ShowHomeY")]
        [DefaultValue(true)]
        [Browsable(true)]
        public bool ShowHomeY
        {
            get
            {
                return showHomeY;
            }

            set
            {
                if (value == showHomeY)
                {
                    return;
                }
                showHomeY = value;

                Invalidate();

                NotifyPropertyChanged("ShowHomeY");
            }
        }

        [Category("MovePanel")]
        [Description("Show home Z")]
        [DisplayName("ShowHomeZ")]
        [DefaultValue(true)]
        [Browsable(true)]
        public bool ShowHomeZ
        {
            get
            {
                return showHomeZ;
            }

            set
            {
                if (value == showHomeZ)
                {
                    return;
                }

                showHomeZ = value;

                Invalidate();

                NotifyPropertyChanged("ShowHomeZ");
            }
        }

        /// <summary>
        /// Must stay a semicolon list of numbers that Double.Parse accepts with GCode.format.
        /// Changing it repaints, but stepValue is updated only by the next MouseMove.
        /// </summary>
        [Category("MovePanel")]
        [Description("Possible step sizes")]
        [DisplayName("PossibleValues")]
        [DefaultValue("0.1;1;10;50")]
        [Browsable(true)]
        public string PossibleValues
        {
            get
            {
                return possibleValues;
            }

            set
            {
                if (value == possibleValues)
                {
                    return;
                }

                possibleValues = value;

                Invalidate();

                NotifyPropertyChanged("PossibleValues");
            }
        }

        /// <summary>
        /// Changes the sign that MouseMove gives to the arrows moving X. It repaints but does not
        /// raise PropertyChanged, and the new sign applies from the next mouse move.
        /// </summary>
        [Category("MovePanel")]
        [Description("Invert X Direction")]
        [DisplayName("Invert X Direction")]
        [DefaultValue(false)]
        [Browsable(true)]
        public bool InvertXDirection
        {
            get
            {
                return invertXDirection;
            }

            set
            {
                if (value == invertXDirection)
                {
                    return;
                }

                invertXDirection = value;

                Invalidate();
            }
        }

        /// <summary>
        /// Same as InvertXDirection, applied to the arrows that move Y. It takes effect from the
        /// next MouseMove and raises no PropertyChanged.
        /// </summary>
        [Category("MovePanel")]
        [Description("Invert Y Direction")]
        [DisplayName("Invert Y Direction")]
        [DefaultValue(false)]
        [Browsable(true)]
        public bool InvertYDirection
        {
            get
            {
                return invertYDirection;
            }

            set
            {
                if (value == invertYDirection)
                {
                    return;
                }

                invertYDirection = value;

                Invalidate();
            }
        }

        /// <summary>
        /// Read both in MouseMove, which picks the invert flag, and in Click, which picks the axis,
        /// so the two must stay in step. It raises no PropertyChanged.
        /// </summary>
        [Category("MovePanel")]
        [Description("Flip X-Y axis")]
        [DisplayName("Flip X-Y axis")]
        [DefaultValue(false)]
        [Browsable(true)]
        public bool FlipXY
        {
            get
            {
                return flipXY;
            }

            set
            {
                if (value == flipXY)
                {
                    return;
                }

                flipXY = value;

                Invalidate();
            }
        }

        /// <summary>
        /// Clears the step text and the hover so the panel returns to its plain look, and repaints
        /// only if something was hovered. Because hoverPart becomes NONE, a Click after this sends
        /// nothing.
        /// </summary>
        private void MovePanel_MouseLeave(object sender, EventArgs e)
        {
            showStep = false;

            if(hoverPart == Part.NONE)
            {
                return;
            }

            hoverPart = Part.NONE;

            Invalidate();
        }

        /// <summary>
        /// Releases the components container only when called with disposing, then hands the rest
        /// to the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The default size equals the 239×183 reference that Paint divides by, so csf is 1×1 at
        /// the default size. It also attaches the handlers that drive hit testing, painting and
        /// clicks.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Size = new System.Drawing.Size(239, 183);
            Click += new EventHandler(MovePanel_Click);
            Paint += new PaintEventHandler(MovePanel_Paint);
            MouseLeave += new EventHandler(MovePanel_MouseLeave);
            MouseMove += new MouseEventHandler(MovePanel_MouseMove);
            ResumeLayout(false);
        }
    }
}
