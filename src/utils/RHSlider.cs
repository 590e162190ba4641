/*
 * Draws a horizontal slider on a 314-unit track that starts 9 units from the left, all scaled by
 * the host window scale factor. A left click or drag picks a set value within MinValue..MaxValue.
 * Temperature sliders also show a current-value marker and a label with the current value in °C.
 * Range sliders show only the grip and an optional label. Bitmaps are chosen per host ScaleMode in
 * the constructor and again in SliderForm. Value setters repaint and raise PropertyChanged, and
 * SetValue also reports the new value as an int through SliderValueChanged.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace PelneVio.utils
{
    /// <summary>
    /// Receives the set value truncated to int.
    /// </summary>
    public delegate void SliderValueChangedHandler(int value);

    public class RHSlider : DoubleBufferedPanel, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The field defaults are the unscaled Temperature images. They stay in place when
        /// ScaleMode falls outside 0..2.
        /// </summary>
        private Image sliderImage = Properties.Resources.temperaturgb;

        private Image slideImageDisabled = Properties.Resources.temperaturgb_dis;
        private Image gripImage = Properties.Resources.Slider_Temperatur_Soll;
        private Image currentImage = Properties.Resources.Slider_Temperatur_ist;
        private SliderType sliderType = SliderType.Temperature;
        /// <summary>
        /// Left offset of the track in unscaled pixels. Paint and both mouse handlers depend on
        /// this value and on the track width 314, so they must change together.
        /// </summary>
        private const int gap = 9;

        private double minValue = 0;
        private double maxValue = 100;
        private double currentValue = 10;
        /// <summary>
        /// Grip position. The mouse handlers keep it within min..max and whole-numbered, but
        /// assignments through SetValue are stored unclamped.
        /// </summary>
        private double setValue = 50;
        public enum SliderType
        {
            Temperature,
            Range
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event SliderValueChangedHandler SliderValueChanged;


        /// <summary>
        /// Bitmaps are picked before InitializeComponent, so the first paint already uses the set
        /// matching the scale. The disabled track image is the same at every scale.
        /// </summary>
        public RHSlider() : base() 
        {
            if (Trans.host != null)
            {
                switch (Trans.host.ScaleMode)
                {
                    case 0:
                        sliderImage = Properties.Resources.temperaturgb;
                        slideImageDisabled = Properties.Resources.temperaturgb_dis;
                        gripImage = Properties.Resources.Slider_Temperatur_Soll;
                        currentImage = Properties.Resources.Slider_Temperatur_ist;
                        break;

                   case 1:
                        sliderImage = Properties.Resources.temperaturgb_1_5x;
                        slideImageDisabled = Properties.Resources.temperaturgb_dis;
                        gripImage = Properties.Resources.Slider_Temperatur_Soll_1_5x;
                        currentImage = Properties.Resources.Slider_Temperatur_ist_1_5x;
                        break;

                    case 2:
                        sliderImage = Properties.Resources.temperaturgb_2x;
                        slideImageDisabled = Properties.Resources.temperaturgb_dis;
                        gripImage = Properties.Resources.Slider_Temperatur_Soll_2x;
                        currentImage = Properties.Resources.Slider_Temperatur_ist_2x;
                        break;
                }
            }
            else
            {
                sliderImage = Properties.Resources.temperaturgb;
                slideImageDisabled = Properties.Resources.temperaturgb_dis;
                gripImage = Properties.Resources.Slider_Temperatur_Soll;
                currentImage = Properties.Resources.Slider_Temperatur_ist;
            }
               
            InitializeComponent();

            textBrush = new SolidBrush(Color.FromArgb(40, 42, 50));
                   
        }
        /// <summary>
        /// Raises PropertyChanged through CUtil.InvokeIfRequired with the host window, which is
        /// null without a host. With no subscribers nothing is called.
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

        double ValueToPos(double val)
        {
            // Maps a value linearly onto 0..314 track units, returning 0 for an empty range
            // instead of dividing by zero. Example: with min 0 and max 100, a value of 50 gives
            // 157. Values are not clamped, so 120 gives 376.8, past the track end.
            if (this.maxValue == this.minValue) return 0;
            return (314 * (val - this.minValue)) / (this.maxValue - this.minValue);
        }

        /// <summary>
        /// Scale factor last read in paint. The mouse handlers reuse it, so they work at 1x1 until
        /// the first paint with a host.
        /// </summary>
        SizeF csf = new SizeF(1.0f, 1.0f);
        private Brush textBrush;

        private void RHSlider_Paint(object sender, PaintEventArgs e)
        {
            if (Trans.host != null) csf = Trans.host.WindowScaleFactor;
            try
            {
                Graphics g = e.Graphics;
                // The label alignment follows the grip's side of the range. With 0..100 and a set
                // value of 30, below the midpoint 50, the text is right aligned; at 60 it is left
                // aligned.
                bool alignRight = this.setValue < (this.minValue + this.maxValue) / 2;

                if (!this.Enabled)
                {
                    // The disabled track comes straight from the resources, chosen by SliderForm,
                    // unscaled and stretched to the same rectangle as the enabled track.
                    g.DrawImage((SliderForm == SliderType.Temperature ? PelneVio.Properties.Resources.temperaturgb_dis : PelneVio.Properties.Resources.sliderbg_dis), gap* csf.Width, 12 * csf.Height, 314 * csf.Width, 4* csf.Height);
                   
                }

                else if (sliderImage != null)
                {
                    g.DrawImage(sliderImage, gap * csf.Width, 12 * csf.Height, 314 * csf.Width, 4 * csf.Height);
                }


                // if normal show cur temp
                if (this.sliderType == SliderType.Temperature)
                {
                    // The font grows a quarter as fast as the scale factor: 8 points at 1x, 9 at
                    // 1.5x, 10 at 2x.
                    Font font = new System.Drawing.Font("Arial", 8*(1.0f + (csf.Height-1.0f) * 0.25f), FontStyle.Bold);
                    StringFormat stringFormat = new StringFormat();
                    stringFormat.LineAlignment = StringAlignment.Near;
                    stringFormat.Alignment = alignRight ? StringAlignment.Far : StringAlignment.Near;

                    float add = 20 * csf.Width;
                    // When the current value exceeds 0.8 times (min + max), the text rectangle
                    // narrows by a further Width/2 minus 30 scaled units, with Width halved as an
                    // integer. Example at scale 1, Width 320, range 0..100, current 85: add = 20 +
                    // 160 - 30 = 150, leaving 170 pixels for the text.
                    if (this.currentValue > (0.8 * (this.minValue + this.maxValue)))
                    {
                        add += Width / 2 - 30 * csf.Width;
                    }
                    // The label text is followed by the current value with two decimals in the
                    // current culture, so 21.5 shows as 21.50°C.
                    g.DrawString(this.text + " - " + this.currentValue.ToString("0.00")+ "°C", font, this.textBrush, new RectangleF(10 * csf.Width, 0, this.Width - add, this.Height), stringFormat);

                    font.Dispose();
                    stringFormat.Dispose();
                }
                else if (this.text.Length > 0)
                {
                    Font font = new System.Drawing.Font("Arial", 8 * (1.0f + (csf.Height - 1.0f) * 0.25f), FontStyle.Bold);
                    StringFormat stringFormat = new StringFormat();
                    stringFormat.LineAlignment = StringAlignment.Near;
                    stringFormat.Alignment = alignRight ? StringAlignment.Far : StringAlignment.Near;
                    g.DrawString(this.text, font, this.textBrush, new RectangleF(10 * csf.Width, 0, this.Width - 20 * csf.Width, this.Height), stringFormat);

                    font.Dispose();
                    stringFormat.Dispose();
                }



                // A disabled slider shows only the track and the label, with no markers.
                if (Enabled == false)
                {
                    return;
                }
                // draw current pos icon
                if (this.currentImage != null)
                {

                    // The 12-unit current marker starts 3 units right of the grip position. Its
                    // centre (pos + 9) therefore lines up with the grip's centre (pos + 9.5) and
                    // with the track point gap + pos.
                    float x = ((float)(3.0d + ValueToPos(this.currentValue))) * csf.Width;

                    g.DrawImage(this.currentImage, x, 8 * csf.Height, 12* csf.Width, 12 * csf.Height);
                }

                // draw set icon
                if (this.gripImage != null)
                {
                    float x = ((float)ValueToPos(this.setValue)) * csf.Width;

                    g.DrawImage(this.gripImage, x, 5 * csf.Height, 19 * csf.Width, 19 * csf.Height);
                }
            }
            catch (System.Exception ex)
            {
                // Any drawing error is logged and swallowed so the paint event does not throw. The
                // rest of that paint is skipped.
                PelneVio.basic.RLog.error("RHSlider_Paint" + ex.ToString());
            }
        }

        [
        System.ComponentModel.Category("Slider"),
        System.ComponentModel.Description("Shape of slider"),
        DisplayName("SliderType"),
        DefaultValue(SliderType.Temperature),
        Browsable(true)
        ]
        public SliderType SliderForm
        {
            get
            {
                return this.sliderType;
            }
            set
            {
                // There is no equality check, so every assignment reloads the images for the
                // current ScaleMode and repaints. A ScaleMode outside 0..2 keeps the previous
                // images but still changes the type.
                this.sliderType = value;
                switch (this.sliderType)
                {
                    case SliderType.Temperature:
                        {
                            switch (Trans.host != null ? Trans.host.ScaleMode : 0)
                            {
                                case 0:
                                    this.sliderImage = Properties.Resources.temperaturgb;
                                    this.gripImage = Properties.Resources.Slider_Temperatur_Soll;
                                    this.currentImage = Properties.Resources.Slider_Temperatur_ist;
                                    this.slideImageDisabled = Properties.Resources.temperaturgb_dis;
                                    break;
                                case 1:
                                    this.sliderImage = Properties.Resources.temperaturgb_1_5x;
                                    this.gripImage = Properties.Resources.Slider_Temperatur_Soll_1_5x;
                                    this.currentImage = Properties.Resources.Slider_Temperatur_ist_1_5x;
                                    this.slideImageDisabled = Properties.Resources.temperaturgb_dis;
                                    break;
                                case 2:
                                    this.sliderImage = Properties.Resources.temperaturgb_2x;
                                    this.gripImage = Properties.Resources.Slider_Temperatur_Soll_2x;
                                    this.currentImage = Properties.Resources.Slider_Temperatur_ist_2x;
                                    this.slideImageDisabled = Properties.Resources.temperaturgb_dis;
                                    break;
                            }

                        }
                        break; 
                    case SliderType.Range:
                        {
                            switch (Trans.host != null ? Trans.host.ScaleMode : 0)
                            {
                                case 0:
                                    this.sliderImage = Properties.Resources.sliderbg;
                                    this.gripImage = Properties.Resources.Slider;
                                    this.slideImageDisabled = Properties.Resources.sliderbg_dis;
                                    break;
                                case 1:
                                    this.sliderImage = Properties.Resources.sliderbg_1_5x;
                                    this.gripImage = Properties.Resources.slider_1_5x;
                                    this.slideImageDisabled = Properties.Resources.sliderbg_dis_1_5x;
                                    break;
                                case 2:
                                    this.sliderImage = Properties.Resources.sliderbg_2x;
                                    this.gripImage = Properties.Resources.slider_2x;
                                    this.slideImageDisabled = Properties.Resources.sliderbg_dis_2x;
                                    break;
                            }
                            // Range has no current-value marker, and the null makes paint skip it.
                            // Switching back to Temperature restores the marker only for ScaleMode
                            // 0..2.
                            this.currentImage = null;
                        }
                        break;
                }

                Invalidate();
            
            }
        }

        [
        System.ComponentModel.Category("Slider"),
        System.ComponentModel.Description("Minimum Value"),
        DisplayName("MinValue"),
        DefaultValue(0),
        Browsable(true)
        ]
        public double MinValue
        {
            get
            {
                return this.minValue;
            }
            set
            {
                if (value == this.minValue)
                {
                    return;
                }
                // Changing the minimum does not move the set value, even if it now lies below the
                // new minimum.
                this.minValue = value;
                Invalidate();
                NotifyPropertyChanged("MinValue");
            }
        }

        [
        System.ComponentModel.Category("Slider"),
        System.ComponentModel.Description("Maximum Value"),
        DisplayName("MaxValue"),
        DefaultValue(100),
        Browsable(true)
        ]
        public double MaxValue
        {
            get
            {
                return this.maxValue;
            }
            set
            {
                if (value == this.maxValue)
                {
                    return;
                }
                this.maxValue = value;
                // Pulls the set value down to a lowered maximum by writing the field directly.
                // Neither SetValue's PropertyChanged nor SliderValueChanged fires for that change.
                this.setValue = Math.Min(setValue, maxValue);
                Invalidate();
                NotifyPropertyChanged("MaxValue");
            }
        }

        [
        System.ComponentModel.Category("Slider"),
        System.ComponentModel.Description("Current Value"),
        DisplayName("CurrentValue"),
        DefaultValue(20),
        Browsable(true)
        ]
        public double CurrentValue
        {
            get
            {
                return this.currentValue;
            }
            set
            {
                if (value == this.currentValue)
                {
                    return;
                }
                // The current value only moves the marker and the label text. It raises no
                // SliderValueChanged.
                this.currentValue = value;
                Invalidate();
                NotifyPropertyChanged("CurrentValue");
                
            }
        }

        [
        System.ComponentModel.Category("Slider"),
        System.ComponentModel.Description("Set Value"),
        DisplayName("SetValue"),
        DefaultValue(80),
        Browsable(true)
        ]
        public double SetValue
        {
            get
            {
                return this.setValue;
            }
            set
            {
                if (value == this.setValue)
                {
                    return;
                }
                // Stored as given, without clamping. Handlers receive it truncated toward zero, so
                // 49.7 arrives as 49.
                this.setValue = value;
                Invalidate();
                NotifyPropertyChanged("SetValue");
                if (SliderValueChanged != null) SliderValueChanged((int)this.setValue);
            }
        }

        string text = "";

        [
        System.ComponentModel.Category("Slider"),
        System.ComponentModel.Description("Set description text"),
        DisplayName("Text"),
        DefaultValue(""),
        Browsable(true)
        ]
        public String Text
        {
            get
            {
                return this.text;
            }
            set
            {
                if (value == this.text)
                {
                    return;
                }
                this.text = value;
                Invalidate();
                NotifyPropertyChanged("Text");
                // A text change also reports the unchanged set value through SliderValueChanged.
                if (SliderValueChanged != null) SliderValueChanged((int)this.setValue);
            }
        } 

        private void RHSlider_MouseDown(object sender, MouseEventArgs e)
        {
            if (Enabled == false) return;
            // Inverse of ValueToPos in screen pixels. Example at scale 1 with range 0..100: a
            // click at X = 166 gives (166 - 9) * 100 / 314 = 50. Clicks left of the track clamp to
            // the minimum, clicks right of it to the maximum.
            double clickpos = (e.X - gap * csf.Width) * (this.maxValue - this.minValue) /
                        (314d * csf.Width) + this.minValue;
            if (clickpos < this.minValue)
            {
                clickpos = this.minValue;
            }
            if (clickpos > this.maxValue)
            {
                clickpos = this.maxValue;
            }
            // Math.Round rounds halves to even, so 12.5 becomes 12 and 13.5 becomes 14. SetValue
            // ignores a result equal to the stored value, so small moves raise nothing.
            this.SetValue = Math.Round(clickpos);
        }

        private void RHSlider_MouseMove(object sender, MouseEventArgs e)
        {
            if (Enabled == false) return;
            // Only a drag with the left button held changes the value. Plain hovering is ignored.
            if (e.Button == MouseButtons.Left)
            {

                double clickpos = (e.X - gap * csf.Width) * (this.maxValue - this.minValue) /
                        (314d * csf.Width) + this.minValue;
                if (clickpos < this.minValue)
                {
                    clickpos = this.minValue;
                }
                if (clickpos > this.maxValue)
                {
                    clickpos = this.maxValue;
                }
                this.SetValue = Math.Round(clickpos);
            }
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ImageList imageListActors;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The paint, mouse-down and mouse-move handlers wired here are the control's only drawing
        /// and input paths. The base size is 320 by 20 with AutoSize on.
        /// </summary>
        private void InitializeComponent()
        {
            this.imageListActors = new System.Windows.Forms.ImageList();
            this.SuspendLayout();
            // 
            // imageListActors
            // 
            this.imageListActors.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageListActors.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListActors.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // RHSlider
            // 
            this.AutoSize = true;
            this.Size = new System.Drawing.Size(320, 20);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.RHSlider_Paint);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.RHSlider_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.RHSlider_MouseMove);
            this.ResumeLayout(false);
        }
    }
}
