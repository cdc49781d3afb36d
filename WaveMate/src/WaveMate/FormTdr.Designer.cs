using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using WaveMate.Controls;

namespace WaveMate
{
    partial class FormTdr : WeifenLuo.WinFormsUI.Docking.DockContent
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormTdr));
            this.splitContainer1 = new InteractiveSplitContainer();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.richTextBoxReport = new RichTextBox5();
            this.radioBtnFeet = new System.Windows.Forms.RadioButton();
            this.radioBtnMeter = new System.Windows.Forms.RadioButton();
            this.tlpReturnLoss = new System.Windows.Forms.TableLayoutPanel();
            this.lblRlCursor1 = new System.Windows.Forms.Label();
            this.lblRlCursor2 = new System.Windows.Forms.Label();
            this.numUpDownThreshold = new System.Windows.Forms.NumericUpDown();
            this.numUpDownVop = new System.Windows.Forms.NumericUpDown();
            this.btnSearch = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tdrFileInfo1 = new WaveMate.Controls.TdrFileInfo();
            this.lblDistCursor2 = new System.Windows.Forms.Label();
            this.lblCursor2 = new System.Windows.Forms.Label();
            this.lblCursor1 = new System.Windows.Forms.Label();
            this.lblDistCursor1 = new System.Windows.Forms.Label();
            this.lblTitleThreshold = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.lblTitleReturnLoss = new System.Windows.Forms.Label();
            this.lblTimeSpan = new System.Windows.Forms.Label();
            this.lblDistance = new System.Windows.Forms.Label();

            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.tlpReturnLoss.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numUpDownThreshold)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numUpDownVop)).BeginInit();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.MinimumSize = new System.Drawing.Size(545, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.pictureBox1);
            this.splitContainer1.Panel1MinSize = 150;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.richTextBoxReport);
            this.splitContainer1.Panel2.Controls.Add(this.radioBtnFeet);
            this.splitContainer1.Panel2.Controls.Add(this.radioBtnMeter);
            this.splitContainer1.Panel2.Controls.Add(this.tlpReturnLoss);
            this.splitContainer1.Panel2.Controls.Add(this.numUpDownThreshold);
            this.splitContainer1.Panel2.Controls.Add(this.numUpDownVop);
            this.splitContainer1.Panel2.Controls.Add(this.btnSearch);
            this.splitContainer1.Panel2.Controls.Add(this.tabControl1);
            this.splitContainer1.Panel2.Controls.Add(this.lblDistCursor2);
            this.splitContainer1.Panel2.Controls.Add(this.lblCursor2);
            this.splitContainer1.Panel2.Controls.Add(this.lblCursor1);
            this.splitContainer1.Panel2.Controls.Add(this.lblDistCursor1);
            this.splitContainer1.Panel2.Controls.Add(this.lblTitleThreshold);
            this.splitContainer1.Panel2.Controls.Add(this.label12);
            this.splitContainer1.Panel2.Controls.Add(this.label14);
            this.splitContainer1.Panel2.Controls.Add(this.lblTitleReturnLoss);
            this.splitContainer1.Panel2.Controls.Add(this.lblTimeSpan);
            this.splitContainer1.Panel2.Controls.Add(this.lblDistance);
            this.splitContainer1.Size = new System.Drawing.Size(548, 502);
            this.splitContainer1.SplitterDistance = 194;
            this.splitContainer1.SplitterWidth = 5;
            this.splitContainer1.TabIndex = 0;
            this.splitContainer1.TabStop = false;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBox1.Enabled = false;
            this.pictureBox1.Location = new System.Drawing.Point(3, 3);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(542, 192);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Visible = false;
            // 
            // richTextBoxReport
            // 
            this.richTextBoxReport.Location = new System.Drawing.Point(495, 45);
            this.richTextBoxReport.Name = "richTextBoxReport";
            this.richTextBoxReport.Size = new System.Drawing.Size(41, 22);
            this.richTextBoxReport.TabIndex = 9;
            this.richTextBoxReport.Text = "";
            this.richTextBoxReport.Visible = false;
            // 
            // radioBtnFeet
            // 
            this.radioBtnFeet.AutoSize = true;
            this.radioBtnFeet.Location = new System.Drawing.Point(15, 26);
            this.radioBtnFeet.Name = "radioBtnFeet";
            this.radioBtnFeet.Size = new System.Drawing.Size(47, 19);
            this.radioBtnFeet.TabIndex = 8;
            this.radioBtnFeet.Text = "Feet";
            this.radioBtnFeet.UseVisualStyleBackColor = true;
            // 
            // radioBtnMeter
            // 
            this.radioBtnMeter.AutoSize = true;
            this.radioBtnMeter.Location = new System.Drawing.Point(15, 8);
            this.radioBtnMeter.Name = "radioBtnMeter";
            this.radioBtnMeter.Size = new System.Drawing.Size(56, 19);
            this.radioBtnMeter.TabIndex = 8;
            this.radioBtnMeter.Text = "Meter";
            this.radioBtnMeter.UseVisualStyleBackColor = true;
            // 
            // tlpReturnLoss
            // 
            this.tlpReturnLoss.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Single;
            this.tlpReturnLoss.ColumnCount = 1;
            this.tlpReturnLoss.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 61F));
            this.tlpReturnLoss.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tlpReturnLoss.Controls.Add(this.lblRlCursor1, 0, 0);
            this.tlpReturnLoss.Controls.Add(this.lblRlCursor2, 0, 1);
            this.tlpReturnLoss.Location = new System.Drawing.Point(86, 70);
            this.tlpReturnLoss.Name = "tlpReturnLoss";
            this.tlpReturnLoss.RowCount = 2;
            this.tlpReturnLoss.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tlpReturnLoss.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tlpReturnLoss.Size = new System.Drawing.Size(63, 47);
            this.tlpReturnLoss.TabIndex = 7;
            // 
            // lblRlCursor1
            // 
            this.lblRlCursor1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblRlCursor1.Location = new System.Drawing.Point(4, 1);
            this.lblRlCursor1.Name = "lblRlCursor1";
            this.lblRlCursor1.Size = new System.Drawing.Size(55, 22);
            this.lblRlCursor1.TabIndex = 0;
            this.lblRlCursor1.Text = "Cursor 1";
            this.lblRlCursor1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblRlCursor2
            // 
            this.lblRlCursor2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblRlCursor2.Location = new System.Drawing.Point(4, 24);
            this.lblRlCursor2.Name = "lblRlCursor2";
            this.lblRlCursor2.Size = new System.Drawing.Size(55, 22);
            this.lblRlCursor2.TabIndex = 0;
            this.lblRlCursor2.Text = "Cursor 2";
            this.lblRlCursor2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // numUpDownThreshold
            // 
            this.numUpDownThreshold.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.numUpDownThreshold.DecimalPlaces = 1;
            this.numUpDownThreshold.Increment = new decimal(new int[] {
            1,
            0,
            0,
            65536});
            this.numUpDownThreshold.Location = new System.Drawing.Point(407, 94);
            this.numUpDownThreshold.Name = "numUpDownThreshold";
            this.numUpDownThreshold.Size = new System.Drawing.Size(59, 23);
            this.numUpDownThreshold.TabIndex = 4;
            this.numUpDownThreshold.Visible = false;
            this.numUpDownThreshold.ValueChanged += new System.EventHandler(this.numUpDownThreshold_ValueChanged);
            // 
            // numUpDownVop
            // 
            this.numUpDownVop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.numUpDownVop.DecimalPlaces = 2;
            this.numUpDownVop.Increment = new decimal(new int[] {
            1,
            0,
            0,
            65536});
            this.numUpDownVop.Location = new System.Drawing.Point(477, 70);
            this.numUpDownVop.Name = "numUpDownVop";
            this.numUpDownVop.Size = new System.Drawing.Size(59, 23);
            this.numUpDownVop.TabIndex = 3;
            this.numUpDownVop.ValueChanged += new System.EventHandler(this.numUpDownVop_ValueChanged);
            // 
            // btnSearch
            // 
            this.btnSearch.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSearch.Location = new System.Drawing.Point(472, 70);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new System.Drawing.Size(64, 47);
            this.btnSearch.TabIndex = 5;
            this.btnSearch.Text = "Search";
            this.btnSearch.UseVisualStyleBackColor = true;
            this.btnSearch.Visible = false;
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
            this.tabControl1.Location = new System.Drawing.Point(12, 130);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(524, 155);
            this.tabControl1.TabIndex = 1;
            this.tabControl1.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.tabControl1_DrawItem);
            // 
            // tabPage1
            // 
            this.tabPage1.BackColor = System.Drawing.Color.Transparent;
            this.tabPage1.Controls.Add(this.tdrFileInfo1);
            this.tabPage1.Location = new System.Drawing.Point(4, 24);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(5);
            this.tabPage1.Size = new System.Drawing.Size(516, 127);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "tabPage1";
            // 
            // tdrFileInfo1
            // 
            this.tdrFileInfo1.BackColor = System.Drawing.Color.Transparent;
            this.tdrFileInfo1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tdrFileInfo1.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.tdrFileInfo1.Location = new System.Drawing.Point(5, 5);
            this.tdrFileInfo1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.tdrFileInfo1.Name = "tdrFileInfo1";
            this.tdrFileInfo1.Size = new System.Drawing.Size(506, 117);
            this.tdrFileInfo1.TabIndex = 0;
            // 
            // lblDistCursor2
            // 
            this.lblDistCursor2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblDistCursor2.ForeColor = System.Drawing.Color.Blue;
            this.lblDistCursor2.Location = new System.Drawing.Point(405, 25);
            this.lblDistCursor2.Name = "lblDistCursor2";
            this.lblDistCursor2.Size = new System.Drawing.Size(57, 15);
            this.lblDistCursor2.TabIndex = 0;
            this.lblDistCursor2.Text = "Cursor 2 :";
            this.lblDistCursor2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lblCursor2
            // 
            this.lblCursor2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblCursor2.ForeColor = System.Drawing.Color.Blue;
            this.lblCursor2.Location = new System.Drawing.Point(466, 25);
            this.lblCursor2.Name = "lblCursor2";
            this.lblCursor2.Size = new System.Drawing.Size(70, 15);
            this.lblCursor2.TabIndex = 0;
            this.lblCursor2.Text = "20000.000m";
            this.lblCursor2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lblCursor1
            // 
            this.lblCursor1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblCursor1.ForeColor = System.Drawing.Color.Red;
            this.lblCursor1.Location = new System.Drawing.Point(466, 10);
            this.lblCursor1.Name = "lblCursor1";
            this.lblCursor1.Size = new System.Drawing.Size(70, 15);
            this.lblCursor1.TabIndex = 0;
            this.lblCursor1.Text = "20000.000m";
            this.lblCursor1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lblDistCursor1
            // 
            this.lblDistCursor1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblDistCursor1.ForeColor = System.Drawing.Color.Red;
            this.lblDistCursor1.Location = new System.Drawing.Point(405, 10);
            this.lblDistCursor1.Name = "lblDistCursor1";
            this.lblDistCursor1.Size = new System.Drawing.Size(57, 15);
            this.lblDistCursor1.TabIndex = 0;
            this.lblDistCursor1.Text = "Cursor 1 :";
            this.lblDistCursor1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lblTitleThreshold
            // 
            this.lblTitleThreshold.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblTitleThreshold.AutoSize = true;
            this.lblTitleThreshold.Location = new System.Drawing.Point(320, 97);
            this.lblTitleThreshold.Name = "lblTitleThreshold";
            this.lblTitleThreshold.Size = new System.Drawing.Size(81, 15);
            this.lblTitleThreshold.TabIndex = 0;
            this.lblTitleThreshold.Text = "Threshold (%)";
            this.lblTitleThreshold.Visible = false;
            // 
            // label12
            // 
            this.label12.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(420, 74);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(51, 15);
            this.label12.TabIndex = 0;
            this.label12.Text = "VOP (%)";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(12, 90);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(42, 15);
            this.label14.TabIndex = 0;
            this.label14.Text = "(dBRL)";
            // 
            // lblTitleReturnLoss
            // 
            this.lblTitleReturnLoss.AutoSize = true;
            this.lblTitleReturnLoss.Location = new System.Drawing.Point(12, 75);
            this.lblTitleReturnLoss.Name = "lblTitleReturnLoss";
            this.lblTitleReturnLoss.Size = new System.Drawing.Size(68, 15);
            this.lblTitleReturnLoss.TabIndex = 0;
            this.lblTitleReturnLoss.Text = "Return Loss";
            // 
            // lblTimeSpan
            // 
            this.lblTimeSpan.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTimeSpan.Location = new System.Drawing.Point(0, 45);
            this.lblTimeSpan.Name = "lblTimeSpan";
            this.lblTimeSpan.Size = new System.Drawing.Size(548, 15);
            this.lblTimeSpan.TabIndex = 0;
            this.lblTimeSpan.Text = "Δt: 0.00000us";
            this.lblTimeSpan.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // lblDistance
            // 
            this.lblDistance.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblDistance.Font = new System.Drawing.Font("Segoe UI Semibold", 24F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDistance.Location = new System.Drawing.Point(0, 0);
            this.lblDistance.MinimumSize = new System.Drawing.Size(225, 45);
            this.lblDistance.Name = "lblDistance";
            this.lblDistance.Size = new System.Drawing.Size(548, 45);
            this.lblDistance.TabIndex = 0;
            this.lblDistance.Text = "20000.000 ft";
            this.lblDistance.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // FormTdr
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(548, 502);
            this.Controls.Add(this.splitContainer1);
            this.DockAreas = WeifenLuo.WinFormsUI.Docking.DockAreas.Document;
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormTdr";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.TabText = "FormTdr";
            this.Text = "FormTdr";
            this.Activated += new System.EventHandler(this.FormTdr_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormTdr_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormTdr_FormClosed);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.tlpReturnLoss.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numUpDownThreshold)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numUpDownVop)).EndInit();
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private InteractiveSplitContainer splitContainer1;
        private System.Windows.Forms.Label lblDistance;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.Label lblDistCursor2;
        private Label lblCursor2;
        private Label lblCursor1;
        private Label lblDistCursor1;
        private Label lblTitleReturnLoss;
        private Label lblTimeSpan;
        private NumericUpDown numUpDownThreshold;
        private NumericUpDown numUpDownVop;
        private Button btnSearch;
        private Label lblTitleThreshold;
        private Label label12;
        private Label label14;
        private TableLayoutPanel tlpReturnLoss;
        private Label lblRlCursor1;
        private Label lblRlCursor2;
        private PictureBox pictureBox1;
        private TdrFileInfo tdrFileInfo1; 
        private RadioButton radioBtnFeet;
        private RadioButton radioBtnMeter;
        private RichTextBox5 richTextBoxReport;
    }
}
