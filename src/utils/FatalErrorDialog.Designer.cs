namespace PelneVio.utils
{
    partial class FatalErrorDialog
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FatalErrorDialog));
            this.labelInfo = new System.Windows.Forms.Label();
            this.labelMessage = new System.Windows.Forms.Label();
            this.buttonFixed = new System.Windows.Forms.Button();
            this.tableMain = new System.Windows.Forms.TableLayoutPanel();
            this.tableMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelInfo
            // 
            this.labelInfo.AutoSize = true;
            this.labelInfo.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelInfo.ForeColor = System.Drawing.Color.White;
            this.labelInfo.Location = new System.Drawing.Point(13, 10);
            this.labelInfo.Margin = new System.Windows.Forms.Padding(3, 0, 3, 10);
            this.labelInfo.MaximumSize = new System.Drawing.Size(318, 0);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Padding = new System.Windows.Forms.Padding(10);
            this.labelInfo.Size = new System.Drawing.Size(318, 68);
            this.labelInfo.TabIndex = 0;
            this.labelInfo.Text = "A fatal error on the printer size made stopped the firmware until the error is fixed.  Firmware message:";
            // 
            // labelMessage
            // 
            this.labelMessage.AutoSize = true;
            this.labelMessage.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelMessage.ForeColor = System.Drawing.Color.White;
            this.labelMessage.Location = new System.Drawing.Point(13, 88);
            this.labelMessage.MaximumSize = new System.Drawing.Size(318, 0);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Padding = new System.Windows.Forms.Padding(10);
            this.labelMessage.Size = new System.Drawing.Size(318, 37);
            this.labelMessage.TabIndex = 1;
            this.labelMessage.Text = "Here comes the printer message";
            // 
            // buttonFixed
            // 
            this.buttonFixed.Dock = System.Windows.Forms.DockStyle.Top;
            this.buttonFixed.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonFixed.Location = new System.Drawing.Point(13, 135);
            this.buttonFixed.Margin = new System.Windows.Forms.Padding(3, 10, 3, 0);
            this.buttonFixed.MinimumSize = new System.Drawing.Size(300, 34);
            this.buttonFixed.Name = "buttonFixed";
            this.buttonFixed.Size = new System.Drawing.Size(318, 34);
            this.buttonFixed.TabIndex = 2;
            this.buttonFixed.Text = "Problem fixed, continue";
            this.buttonFixed.UseVisualStyleBackColor = true;
            this.buttonFixed.Click += new System.EventHandler(this.buttonFixed_Click);
            // 
            // tableMain
            // 
            this.tableMain.AutoSize = true;
            this.tableMain.BackColor = System.Drawing.Color.Transparent;
            this.tableMain.ColumnCount = 1;
            this.tableMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableMain.Controls.Add(this.labelInfo, 0, 0);
            this.tableMain.Controls.Add(this.buttonFixed, 0, 2);
            this.tableMain.Controls.Add(this.labelMessage, 0, 1);
            this.tableMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableMain.Location = new System.Drawing.Point(0, 0);
            this.tableMain.Name = "tableMain";
            this.tableMain.Padding = new System.Windows.Forms.Padding(10);
            this.tableMain.RowCount = 3;
            this.tableMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableMain.Size = new System.Drawing.Size(344, 184);
            this.tableMain.TabIndex = 3;
            // 
            // FatalErrorDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.BackColor = System.Drawing.Color.DarkRed;
            this.ClientSize = new System.Drawing.Size(344, 184);
            this.ControlBox = false;
            this.Controls.Add(this.tableMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(360, 1000);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(360, 39);
            this.Name = "FatalErrorDialog";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Fatal Error";
            this.TopMost = true;
            this.tableMain.ResumeLayout(false);
            this.tableMain.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label labelInfo;
        private System.Windows.Forms.Label labelMessage;
        private System.Windows.Forms.Button buttonFixed;
        private System.Windows.Forms.TableLayoutPanel tableMain;
    }
}
