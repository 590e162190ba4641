/*
 * Shows a modal, top-most dialog that lists the privacy-policy text files under the application's
 * data/privacypolicy folder, displays the one picked in a combo box, and stores the acceptance
 * check box under the privacy_policy_accepted key of the host registry folder. Construction scans
 * the files and preselects the one matching the active translation, and that selection loads its
 * text through the combo handler. On closing, the check box value is written first. The closed
 * handler then reads it back through Accepted and exits the application if it is false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PelneVio.basic;

namespace PelneVio.utils
{
    public class PrivacyPolicy : Form
    {
        /// <summary>
        /// Single shared instance, created on the first call. A form shown with ShowDialog is
        /// hidden rather than disposed when it closes, so later calls show the same instance again.
        /// </summary>
        private static PrivacyPolicy form = null;
        private class Data
        {
            public string path;
            public string language;
            public bool def;
            public string code;
            public override string ToString()
            {
                return language;
            }
        }
        private List<Data> list;
        public static interfaces.IRegMemoryFolder reg;
        public static void ShowPrivacyPolicy()
        {
            if (form == null)
                form = new PrivacyPolicy();
            form.ShowDialog();
        }

        public static bool Accepted
        {
            get
            {
                // Reads the flag fresh on every access, defaulting to false, and replaces the
                // static reg as a side effect.
                reg = Trans.host.GetRegistryFolder("");
                return reg.GetBool("privacy_policy_accepted", false);
            }
        }
        public PrivacyPolicy()
        {
            // InitializeComponent has to run before ScanLanguages, because the scan fills
            // comboLanguage and selects an item. Selecting fires
            // comboLanguage_SelectedIndexChanged.
            InitializeComponent();
            if (!Trans.host.IsMono)
            {
                this.Icon = Trans.host.AppIcon;
            }
            ScanLanguages();
            reg = Trans.host.GetRegistryFolder("");
            this.checkAccept.Checked = reg.GetBool("privacy_policy_accepted", false);
            Translate();
            // Keeps the captions current when the host language changes later.
            Trans.host.languageChanged += Translate;
        }

        private void Translate()
        {
            this.Text = Trans.T("L_PRIVACY_POLICY");
            this.labelLanguage.Text = Trans.T("M_LANGUAGE");
            this.checkAccept.Text = Trans.T("L_ACCEPT_PRIVACY");
            this.buttonClose.Text = Trans.T("B_OK");
        }

        private void ScanLanguages()
        {
            try
            {
                // If the folder is missing, the catch logs the error and list stays null, which
                // leaves the combo empty.
                string[] files = Directory.GetFiles(Path.Combine(Application.StartupPath, "data", "privacypolicy"), "*.txt");
                list = new List<Data>();
                foreach (string path in files)
                {
                    Data d = new Data();
                    d.path = path;
                    var name = new FileInfo(path).Name;
                    // Expects names like "English.en.txt". The language is the text before the
                    // first dot ("English"). The code is the two characters starting at Length-6:
                    // index 8 of 14, giving "en". A name shorter than six characters throws, which
                    // stops the scan for the remaining files.
                    d.language = name.Substring(0, name.IndexOf('.'));
                    d.code = name.Substring(name.Length - 6, 2);
                    // Marks the file whose code equals the active translation. Selecting it loads
                    // its text straight away.
                    d.def = Trans.trans.active.code == d.code; 
                    list.Add(d);
                    comboLanguage.Items.Add(d);
                    if (d.def)
                        comboLanguage.SelectedItem = d;
                }
            }
            catch (Exception ex)
            {
                RLog.error("Error parsing privacy policies:" + ex.ToString());
            }
        }

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // Returning true marks Escape as handled so it goes no further. Close still runs both
            // closing handlers.
            if (keyData ==Keys.Escape) // Esc=Cancel button
            {
                this.Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void comboLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            Data d = (Data)comboLanguage.SelectedItem;
            string text = File.ReadAllText(d.path);
            textPolicy.Text = text;
            // Picking a policy language also switches the application translation to the same
            // code.
            Trans.SelectByCode(d.code);
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void PrivacyPolicy_FormClosed(object sender, FormClosedEventArgs e)
        {
            // FormClosing has already stored the check box, so this reads the user's final choice.
            // If it is not accepted, the application exits.
            if (!Accepted) {
                MessageBox.Show("You need to accept the privacy policy to use the software. Closing it now.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Application.Exit();
            }
        }

        private void PrivacyPolicy_FormClosing(object sender, FormClosingEventArgs e)
        {
            reg.SetBool("privacy_policy_accepted", this.checkAccept.Checked);
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.CheckBox checkAccept;
        private System.Windows.Forms.Label labelLanguage;
        private System.Windows.Forms.ComboBox comboLanguage;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.TextBox textPolicy;
        private System.Windows.Forms.TableLayoutPanel tableMain;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PrivacyPolicy));
            this.checkAccept = new System.Windows.Forms.CheckBox();
            this.labelLanguage = new System.Windows.Forms.Label();
            this.comboLanguage = new System.Windows.Forms.ComboBox();
            this.buttonClose = new System.Windows.Forms.Button();
            this.textPolicy = new System.Windows.Forms.TextBox();
            this.tableMain = new System.Windows.Forms.TableLayoutPanel();
            this.tableMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // checkAccept
            // 
            this.checkAccept.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.checkAccept.AutoSize = true;
            this.tableMain.SetColumnSpan(this.checkAccept, 2);
            this.checkAccept.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkAccept.Location = new System.Drawing.Point(13, 606);
            this.checkAccept.Name = "checkAccept";
            this.checkAccept.Size = new System.Drawing.Size(301, 21);
            this.checkAccept.TabIndex = 0;
            this.checkAccept.Text = "I have read and accepted the privacy policy";
            this.checkAccept.UseVisualStyleBackColor = true;
            // 
            // labelLanguage
            // 
            this.labelLanguage.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelLanguage.AutoSize = true;
            this.labelLanguage.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelLanguage.Location = new System.Drawing.Point(13, 15);
            this.labelLanguage.Name = "labelLanguage";
            this.labelLanguage.Size = new System.Drawing.Size(72, 17);
            this.labelLanguage.TabIndex = 1;
            this.labelLanguage.Text = "Language";
            // 
            // comboLanguage
            // 
            this.comboLanguage.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tableMain.SetColumnSpan(this.comboLanguage, 2);
            this.comboLanguage.FormattingEnabled = true;
            this.comboLanguage.Location = new System.Drawing.Point(91, 13);
            this.comboLanguage.Name = "comboLanguage";
            this.comboLanguage.Size = new System.Drawing.Size(230, 21);
            this.comboLanguage.TabIndex = 2;
            this.comboLanguage.SelectedIndexChanged += new System.EventHandler(this.comboLanguage_SelectedIndexChanged);
            // 
            // buttonClose
            // 
            this.buttonClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonClose.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(164)))), ((int)(((byte)(207)))));
            this.buttonClose.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(159)))), ((int)(((byte)(228)))), ((int)(((byte)(246)))));
            this.buttonClose.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(236)))), ((int)(((byte)(246)))), ((int)(((byte)(248)))));
            this.buttonClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonClose.Location = new System.Drawing.Point(756, 596);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(228, 42);
            this.buttonClose.TabIndex = 4;
            this.buttonClose.Text = "Close";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // textPolicy
            // 
            this.textPolicy.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textPolicy.BackColor = System.Drawing.Color.White;
            this.tableMain.SetColumnSpan(this.textPolicy, 3);
            this.textPolicy.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(40)))), ((int)(((byte)(42)))), ((int)(((byte)(50)))));
            this.textPolicy.Location = new System.Drawing.Point(13, 40);
            this.textPolicy.Margin = new System.Windows.Forms.Padding(3, 3, 3, 14);
            this.textPolicy.MaxLength = 327670;
            this.textPolicy.Multiline = true;
            this.textPolicy.Name = "textPolicy";
            this.textPolicy.ReadOnly = true;
            this.textPolicy.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textPolicy.Size = new System.Drawing.Size(971, 539);
            this.textPolicy.TabIndex = 5;
            // 
            // tableMain
            // 
            this.tableMain.ColumnCount = 3;
            this.tableMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableMain.Controls.Add(this.labelLanguage, 0, 0);
            this.tableMain.Controls.Add(this.textPolicy, 0, 1);
            this.tableMain.Controls.Add(this.comboLanguage, 1, 0);
            this.tableMain.Controls.Add(this.checkAccept, 0, 2);
            this.tableMain.Controls.Add(this.buttonClose, 2, 2);
            this.tableMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableMain.Location = new System.Drawing.Point(0, 0);
            this.tableMain.Name = "tableMain";
            this.tableMain.Padding = new System.Windows.Forms.Padding(10);
            this.tableMain.RowCount = 3;
            this.tableMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableMain.Size = new System.Drawing.Size(997, 651);
            this.tableMain.TabIndex = 6;
            // 
            // PrivacyPolicy
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(997, 651);
            this.Controls.Add(this.tableMain);
            this.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(40)))), ((int)(((byte)(42)))), ((int)(((byte)(50)))));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(700, 400);
            this.Name = "PrivacyPolicy";
            this.ShowInTaskbar = false;
            this.Text = "Privacy Policy";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PrivacyPolicy_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.PrivacyPolicy_FormClosed);
            this.tableMain.ResumeLayout(false);
            this.tableMain.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
