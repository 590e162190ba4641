/*
 * Draws a user control as a stretched image, picked from up to five images by its enabled,
 * checked, hover and left-mouse-button state. It exposes a Checked flag that raises
 * PropertyChanged. Mouse enter and leave toggle the hover flag, while mouse down and up only
 * request a repaint, because the paint handler reads the live mouse button state itself. Each
 * setter invalidates the control when its value changes, so the next paint recomputes the choice.
 * If no image fits the current state, nothing is drawn and the white background shows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace PelneVio.utils
{
    public class RHImageButton : System.Windows.Forms.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public RHImageButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raises PropertyChanged through CUtil.InvokeIfRequired with the host window, which is
        /// null when Trans.host is null. Without subscribers nothing is called. The property name
        /// defaults to an empty string.
        /// </summary>
        public void NotifyPropertyChanged(String propertyName = "")
        {
            if (null != PropertyChanged)
            {
                CUtil.InvokeIfRequired(Trans.host?.HostWindow, delegate
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

                });

            }
        }

        /// <summary>
        /// Drawn only while Enabled is false. Null leaves a disabled button blank.
        /// </summary>
        private Image disabledImage = null;
        [
        System.ComponentModel.Category("Button"),
        System.ComponentModel.Description("Default image"),
        DisplayName("NormalImage"),
        DefaultValue(null),
        Browsable(true)
        ]
        public Image NormalImage
        {
            get
            {
                return this.normalImage;
            }
            set
            {
                // Images are compared by reference, so assigning the same instance skips the
                // repaint. None of the image setters raise PropertyChanged.
                if (value == this.normalImage)
                {
                    return;
                }
                this.normalImage = value;
                Invalidate();
            }
        }

        private Image normalImage = null;

        [
        System.ComponentModel.Category("Button"),
        System.ComponentModel.Description("Hover image"),
        DisplayName("HoverImage"),
        DefaultValue(null),
        Browsable(true)
        ]
        public Image HoverImage
        {
            get
            {
                return this.hoverImage;
            }
            set
            {
                if (value == this.hoverImage)
                {
                    return;
                }
                this.hoverImage = value;
                Invalidate();
            }
        }

        /// <summary>
        /// The whole hover branch depends on this image. While it is null, a hovered button shows
        /// the checked or normal image, and CheckedHoverImage is never drawn.
        /// </summary>
        private Image hoverImage = null;

        [
        System.ComponentModel.Category("Button"),
        System.ComponentModel.Description("Checked image"),
        DisplayName("CheckedImage"),
        DefaultValue(null),
        Browsable(true)
        ]
        public Image CheckedImage
        {
            get
            {
                return this.checkedImage;
            }
            set
            {
                if (value == this.checkedImage)
                {
                    return;
                }
                this.checkedImage = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Used when checked outside the hover case. If it is null, drawing falls back to
        /// NormalImage.
        /// </summary>
        private Image checkedImage = null;

        [
        System.ComponentModel.Category("Button"),
        System.ComponentModel.Description("Checked hover image"),
        DisplayName("CheckedHoverImage"),
        DefaultValue(null),
        Browsable(true)
        ]
        public Image CheckedHoverImage
        {
            get
            {
                return this.checkedHoverImage;
            }
            set
            {
                if (value == this.checkedHoverImage)
                {
                    return;
                }
                this.checkedHoverImage = value;
                Invalidate();
            }
        }

        private Image checkedHoverImage = null;

        [
        System.ComponentModel.Category("Button"),
        System.ComponentModel.Description("Disabled image"),
        DisplayName("DisabledImage"),
        DefaultValue(null),
        Browsable(true)
        ]
        public Image DisabledImage
        {
            get
            {
                return this.disabledImage;
            }
            set
            {
                if (value == this.disabledImage)
                {
                    return;
                }
                this.disabledImage = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Set by MouseEnter and cleared by MouseLeave. Only the paint handler reads it.
        /// </summary>
        private bool hoverState = false;
        private bool isChecked = false;

        [
        System.ComponentModel.Category("Button"),
        System.ComponentModel.Description("Checked state"),
        DisplayName("Checked"),
        DefaultValue(false),
        Browsable(true)
        ]
        public Boolean Checked
        {
            get
            {
                return this.isChecked;
            }
            set
            {
                if (value == this.isChecked)
                {
                    return;
                }
                this.isChecked = value;
                Invalidate();
                // Notified only on an actual change, after the repaint request.
                NotifyPropertyChanged("Checked");
            }
        }

        private void RHImageButton_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            if (Enabled)
            {
                // All three conditions must hold: left button not held, pointer inside, hover
                // image set. Example: hovering and checked with CheckedHoverImage set but
                // HoverImage null falls to the else branch and draws CheckedImage.
                if (MouseButtons != MouseButtons.Left && this.hoverState && this.hoverImage != null)
                {
                    if (Checked && checkedHoverImage != null)
                    {
                        g.DrawImage(checkedHoverImage, 0, 0, Width, Height);
                        return;
                    }

                    g.DrawImage(hoverImage, 0, 0, Width, Height);
                    return;
                }
                else
                {
                    // This branch is also reached while the left button is held over the control,
                    // so the pressed look is the checked or normal image.
                    if (isChecked && checkedImage != null)
                    {
                        g.DrawImage(checkedImage, 0, 0, Width, Height);
                        return;
                    }

                    if (normalImage != null)
                    {
                        g.DrawImage(normalImage, 0, 0, Width, Height);
                        return;
                    }
                }
            }
            else
            {
                if (this.disabledImage != null)
                {
                    g.DrawImage(this.disabledImage, 0, 0, Width, Height);
                }
            }
        }

        private void RHImageButton_MouseEnter(object sender, EventArgs e)
        {
            hoverState = true;
            Invalidate();
        }

        private void RHImageButton_MouseLeave(object sender, EventArgs e)
        {
            hoverState = false;
            Invalidate();
        }

        /// <summary>
        /// Pressing and releasing the left button switches between the hover and the pressed image.
        /// </summary>
        private void RHImageButton_MouseButton(object sender, MouseEventArgs e)
        {
            // Paint reads the static Control.MouseButtons when it runs, so this handler stores
            // nothing. The repaint alone reflects the press or release.
            Invalidate();
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Double buffering keeps the frequent repaints from flickering. MouseDown and MouseUp
        /// share one handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // RHImageButton
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.DoubleBuffered = true;
            this.Name = "RHImageButton";
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.RHImageButton_Paint);
            this.MouseEnter += new System.EventHandler(this.RHImageButton_MouseEnter);
            this.MouseLeave += new System.EventHandler(this.RHImageButton_MouseLeave);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.RHImageButton_MouseButton);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.RHImageButton_MouseButton);
            this.ResumeLayout(false);
        }
    }
}
