/*
 * Opens one binary reflection capture, or a zip workspace holding up to four, and shows each as a
 * voltage-versus-distance curve with two movable cursors, per-file info tabs and a return-loss
 * table. The constructor calls LoadFile, which runs LoadCaldelixFile once per capture. Each call
 * checks the CRCs, decodes the header, appends to four parallel lists, adds a tab and a table
 * column, and plots a scatter. Unit and VOP changes go through UpdateDistanceThings, and cursor
 * moves refresh the labels and UpdateReturnLoss. Saving writes contents.xml into a temp zip and
 * copies that zip out, and two report builders print the same state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using WaveMate.Controls;
using WaveMate.Language;
using WaveMate.Properties;
using WeifenLuo.WinFormsUI.Docking;
using ScottPlot.Plottables;
using ScottPlot;
using ScottPlot.Style;
using System.Drawing.Text;

namespace WaveMate
{
    public partial class FormTdr : DockContent
    {
        /// <summary>
        /// The plot control built by DefaultPlot. Its plotObjects list holds one Scatter per loaded
        /// file in load order. The two cursor AxLines are added right after the first file's
        /// Scatter. UpdateReturnLoss and UpdateDistanceThings count only Scatters, so the k-th
        /// Scatter lines up with Fileheaders[k - 1].
        /// </summary>
        ScottPlotDev2.ScottPlotUC SignalPlot;

        /// <summary>
        /// These four lists grow together, one entry per accepted file. LoadCaldelixFile appends to
        /// Filenames and Fileheaders and then AddTab appends to FileInfos and Filetabs. Index i in
        /// each list, the i-th Scatter, PlotColors[i] and column i + 1 of tlpReturnLoss therefore
        /// all describe the same file.
        /// </summary>
        List<string> Filenames;
        List<CaldelixFileHeader> Fileheaders;
        List<TabPage> Filetabs;
        List<TdrFileInfo> FileInfos;

        /// <summary>
        /// The working zip in FileRootDirectory, named by FileHash. Loading builds it or copies it,
        /// SaveFile rewrites its contents.xml and copies it to the target, and the closing handler
        /// deletes it.
        /// </summary>
        string TempFilename = string.Empty;
        string BtrxFilename = string.Empty;
        /// <summary>
        /// Both share the hash name. CreatePrintDocument records the plot metafile into
        /// CaptureFilename, and the closing handler deletes all three files when they exist.
        /// </summary>
        string ReportFilename = string.Empty;
        string CaptureFilename = string.Empty;
        /// <summary>
        /// The djb2 value of the opened path written as decimal digits. The same path always maps
        /// to the same set of temp names in the shared folder.
        /// </summary>
        public string FileHash = string.Empty;
        /// <summary>
        /// Set only through ManageSaveControls. It becomes true after a plot change or an info
        /// edit, and a successful SaveFile clears it. SaveFile called with no name returns at once
        /// while it is false.
        /// </summary>
        public bool FileNeedToSave;
        /// <summary>
        /// Starts as the system temp folder. The constructor appends a braced GUID subfolder and
        /// creates that folder if it is missing.
        /// </summary>
        string FileRootDirectory = Path.GetTempPath();
        /// <summary>
        /// Chooses the loader in LoadFile and the save route in ReadyForSaveFile. SaveFile sets it
        /// to the target's extension, so after the first save of a .caldelix source it reads .btrx.
        /// </summary>
        public string FileExtension = string.Empty;
        /// <summary>
        /// Stays false while the constructor loads files. ManageSaveControls ignores the change
        /// notifications raised by loading itself, so the form opens unmodified.
        /// </summary>
        bool FileLoadedFirstTime;

        public RichTextBoxDocument printDocument;
        /// <summary>
        /// Built by CreatePrintDocument2 and drawn by PrintDocument2_PrintPage, which pages through
        /// the files using PageIndex and LastFileInfoIndex.
        /// </summary>
        public PrintDocument printDocument2;

        /// <summary>
        /// Family codes returned by VerifyModelType. They choose the sample step, the voltage
        /// factor, the VOP scale, the pulse table and how many leading samples are dropped.
        /// </summary>
        readonly int ModelType5 = 5;
        readonly int ModelType7 = 7;
        /// <summary>
        /// Cursor positions in the current distance unit: index 0 for the red C1 line and 1 for the
        /// blue C2 line. They are kept equal to the AxLine positions and scaled with them on unit
        /// or VOP changes.
        /// </summary>
        double[] Cursors = new double[2];
        readonly string[] CursorTags = new string[2] { "C1", "C2" };
        /// <summary>
        /// Meters per second. Scaled by the VOP percentage, it gives the propagation velocity used
        /// to turn sample time into distance and back.
        /// </summary>
        readonly int SPEED_OF_LIGHT = 299792458;    // m/s
        /// <summary>
        /// Base keyboard step in screen pixels. SignalPlot_ArrowKeyDown doubles it for quick
        /// repeats and maps it through the current axis scale, so its size in distance depends on
        /// zoom.
        /// </summary>
        readonly int CURSOR_MOVE_PX = 2; // Pixel
        /// <summary>
        /// The decoded header covers bytes 0 to 54. The byte right after it holds the header CRC,
        /// and the sample words start one byte later.
        /// </summary>
        readonly int CALDELIX_HEADER_LENGTH = 55;    // Byte
        /// <summary>
        /// Values of the header's unit byte. Only UNIT_FEET loads in feet; every other value loads
        /// in meters.
        /// </summary>
        readonly int UNIT_FEET = 0;
        readonly int UNIT_METER = 1;
        /// <summary>
        /// Clamp ranges for the decoded VOP and threshold. The constructor also uses them as the
        /// limits of the two numeric controls.
        /// </summary>
        readonly float VOP_MAX = 99.99f;
        readonly float VOP_MIN = 10.0f;
        readonly float THRES_MAX = 50.0f;
        readonly float THRES_MIN = 1.0f;
        /// <summary>
        /// Pulse widths indexed by a 16-bit header field. The 5-series table is used as is and the
        /// 7-series table is divided by 1000, so Pulse ends up in nanoseconds as LoadFileInfo reads
        /// it: 250 becomes 0.25 and prints as 250ps. An index past the end falls back to entry 0.
        /// </summary>
        readonly int[] PULSE_WIDTH5 = { 3, 6, 12, 25, 50, 100, 200, 500, 1000, 2000, 5000, 10000 };
        readonly int[] PULSE_WIDTH7 = { 250, 500, 1000, 2000, 3000, 4000, 5000, 10000 };
        /// <summary>
        /// Output impedance in ohms by header index: 0 gives 50, 1 gives 75, and any other index
        /// gives 50.
        /// </summary>
        readonly int[] OUT_IMPEDANCE = { 50, 75 };
        /// <summary>
        /// Horizontal zoom factor by header index. Together with DIGITAL_ZOOM_X it sets how many
        /// samples the first file's default view spans.
        /// </summary>
        readonly int[] ZOOM_X = { 1, 2, 4, 8, 12, 16, 20, 24, 32, 40, 48, 64, 80, 100, 120, 160, 200, 240, 320, 400, 480, 640, 800, 1200, 1600, 2400, 3200, 4000, 4800, 6000 };
        /// <summary>
        /// Full scale of a 14-bit sample. ForwardSmartZoom uses half of it, 8191.5, as the level
        /// where its shaping factor equals 1.
        /// </summary>
        readonly int EXT_ADC_MAX = 0x3FFF; // 14bit

        /// <summary>
        /// The point fields in the header (zero, peak, offset, cursors) are divided by this before
        /// fine_zero is subtracted, to turn them into indexes into the decoded sample array.
        /// </summary>
        readonly int DIGITAL_ZOOM_X = 4;

        /// <summary>
        /// Pixel size and vertical offset of the recorded view. They are used only to rebuild the
        /// first file's default axes.
        /// </summary>
        readonly int WAVE_GRAPH_WIDTH = 630;
        readonly int WAVE_GRAPH_HEIGHT = 447;
        readonly int WAVE_VISUAL_OFFSET = 10;

        /// <summary>
        /// Equal to the four entries of PlotColors. LoadCaldelixFile refuses a fifth file, so every
        /// curve and tab color index stays in range.
        /// </summary>
        readonly int MAX_LOAD_COUNT = 4; // Only 4 sets
        readonly Color[] PlotColors = { Color.SteelBlue, Color.Magenta, Color.LightSeaGreen, Color.Orange };

        /// <summary>
        /// Times the gap between arrow-key presses. It restarts only once more than 200 ms have
        /// passed since its last restart.
        /// </summary>
        Stopwatch keywatch;
        /// <summary>
        /// The VOP that the current distances were computed with. numUpDownVop_ValueChanged divides
        /// the new value by it to get the rescale ratio and then replaces it.
        /// </summary>
        double wasVop;

        /// <summary>
        /// Builds the form for one file path, and the path's extension picks the loader. The temp
        /// names, the plot and the empty lists must exist before LoadFile runs. Control limits,
        /// localization and the splitter handler are set only after a successful load. For a
        /// missing or unreadable file it closes itself, shows an error and returns, leaving the
        /// later setup undone.
        /// </summary>
        public FormTdr(string filename = "")
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
            {
                Close();
                MessageBox.Show(UIStrings.GetString("FrmTdr_MsgFileIncorrect", "File name is not correct.") + Environment.NewLine + filename, UIStrings.GetString("MsgBox_Error", "Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            InitializeComponent();

            // Name keeps the full source path. ReadyForSaveFile builds its dialog from it, and
            // SaveFile replaces it with the saved path.
            Text = TabText = Path.GetFileName(filename);
            Name = filename;

            // Must run before the temp paths below, because they embed FileHash.
            MakeFileHash(filename);
            FileExtension = Path.GetExtension(filename);
            FileRootDirectory += "{" + Assembly.GetExecutingAssembly().GetType().GUID.ToString() + @"}\";

            if (!Directory.Exists(FileRootDirectory))
            {
                Directory.CreateDirectory(FileRootDirectory);
            }

            // A .btrx source is also the default save target. For a .caldelix source BtrxFilename
            // stays empty until the first save picks a path.
            if (FileExtension == ".btrx")
                BtrxFilename = filename;

            // Both source kinds use a .btrx temp name, because the working copy is always a zip.
            TempFilename = Path.Combine(FileRootDirectory, FileHash + ".btrx");

            ReportFilename = Path.Combine(FileRootDirectory, FileHash + ".rpt");
            CaptureFilename = Path.Combine(FileRootDirectory, FileHash + ".plt");

            // The plot is created in code and added next to the designer's hidden pictureBox1.
            // Arrow keys on it move the cursors, and any plot change marks the workspace modified.
            SignalPlot = DefaultPlot();
            SignalPlot.ArrowKeyDown += new System.EventHandler(this.SignalPlot_ArrowKeyDown);
            SignalPlot.PlotChanged += new System.EventHandler(this.SignalPlot_PlotChanged);
            splitContainer1.Panel1.Controls.Add(SignalPlot);

            // The designer's sample tab and its info control are removed, because AddTab builds
            // one tab per loaded file.
            tabControl1.TabPages.Clear();
            tdrFileInfo1.Dispose();

            Filenames = new List<string>();
            Fileheaders = new List<CaldelixFileHeader>();
            Filetabs = new List<TabPage>();
            FileInfos = new List<TdrFileInfo>();

            // The lists must exist before LoadFile, because LoadCaldelixFile appends to them. A
            // file that makes loading throw (an archive that is no zip, a date out of range) is
            // corrupted as well.
            bool loaded;
            try
            {
                loaded = LoadFile(filename);
            }
            catch
            {
                loaded = false;
            }
            if (!loaded)
            {
            	Close();
                MessageBox.Show(UIStrings.GetString("FrmTdr_MsgFileCorrupted", "Data file is corrupted.") + Environment.NewLine + filename, UIStrings.GetString("MsgBox_Error", "Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            	return;
            }

            // From here on, plot and info changes mark the form modified.
            FileLoadedFirstTime = true;

            // The limits are set after loading. LoadCaldelixFile already clamped the header VOP
            // and threshold to these same ranges, so the values it put into the controls lie
            // inside them.
            this.numUpDownVop.Maximum = (decimal)VOP_MAX;
            this.numUpDownVop.Minimum = (decimal)VOP_MIN;
            this.numUpDownThreshold.Maximum = (decimal)THRES_MAX;
            this.numUpDownThreshold.Minimum = (decimal)THRES_MIN;

            // Redraws the plot when the splitter moves, so it fills the resized top panel.
            splitContainer1.InteractiveSplitterMoved += new EventHandler(SplitContainer1_InteractiveSplitterMoved);
            ChangeLocalizationControls();

            // These styles work together with the composited extended style added in CreateParams.
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.DoubleBuffer, true);


        }

        private void FormTdr_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancel keeps the form open, and so does Yes when the save fails or its dialog is
            // cancelled.
            if(FileNeedToSave)
            {
                Focus();
                DialogResult dr = MessageBox.Show(UIStrings.GetString("FrmTdr_MsgSaveChange", "Do you want to save changes?") + Environment.NewLine + Text, UIStrings.GetString("MsgBox_Warning", "Warning"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if(dr == DialogResult.Yes)
                {
                    // ReadyForSaveFile signals success only by clearing FileNeedToSave, which
                    // SaveFile does through ManageSaveControls(false). A failed or cancelled save
                    // leaves the flag true, and the close is cancelled.
                    ReadyForSaveFile();
                    if (FileNeedToSave)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
                else if(dr == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Temp files are removed only once the close goes ahead. Each file is checked before
            // deletion, and any delete failure is swallowed so cleanup cannot stop the form from
            // closing.
            try
            {
                if (File.Exists(TempFilename))
                    File.Delete(TempFilename);
                if (File.Exists(ReportFilename))
                    File.Delete(ReportFilename);
                if (File.Exists(CaptureFilename))
                    File.Delete(CaptureFilename);
            }
            catch
            {
            }
        }

        public void ReadyForSaveFile()
        {
            // A plain .caldelix source is never overwritten. The first save always asks for a new .btrx
            // path.
            if(FileExtension == ".caldelix")
            {
                Focus();
                var sfd = new SaveFileDialog();
                sfd.Filter = "Caldelix Data Files(*.btrx)|*.btrx";
                // The dialog starts in the source folder with the source name and a .btrx
                // extension, so run1.caldelix proposes run1.btrx.
                sfd.InitialDirectory = Path.GetDirectoryName(this.Name);
                sfd.FileName = Path.ChangeExtension(Path.GetFileName(this.Name), ".btrx");
                sfd.RestoreDirectory = true;

                // Cancelling the dialog returns with FileNeedToSave still set and shows no
                // message.
                if(sfd.ShowDialog() == DialogResult.OK)
                {
                    if (!SaveFile(sfd.FileName))
                    {
                        MessageBox.Show(UIStrings.GetString("FrmTdr_MsgSaveFailed", "File save failed.") + Environment.NewLine + sfd.FileName, UIStrings.GetString("MsgBox_Error", "Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
            }
            else
            {
                // For an opened .btrx, or a .caldelix already saved once, SaveFile with no name
                // writes back to BtrxFilename. It returns true without writing when nothing has
                // changed.
                if (!SaveFile())
                {
                    MessageBox.Show(UIStrings.GetString("FrmTdr_MsgSaveFailed", "File save failed.") + Environment.NewLine + this.Name, UIStrings.GetString("MsgBox_Error", "Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Computes hash = hash * 33 + c over the path's characters. Default unchecked arithmetic
        /// makes the 64-bit value wrap on long paths instead of throwing. For the one-character
        /// path "a": 5381 * 33 + 97 = 177670, so FileHash is "177670".
        /// </summary>
        private void MakeFileHash(string path)
        {
            // Use djb2 hash
            UInt64 hash = 5381;
            foreach (char c in path)
                hash = ((hash << 5) + hash) + c; // hash * 33 + c

            FileHash = hash.ToString();
            if (FileHash.Length > 200)
                FileHash = FileHash.Substring(0, 200);
        }

        /// <summary>
        /// Marks or clears the unsaved state. It sets FileNeedToSave, adds or strips " *" on the
        /// tab text, and passes the state to the main window reached by casting MdiParent to
        /// FormMain. Calls made before the first load completes do nothing.
        /// </summary>
        void ManageSaveControls(bool save)
        {
            if (!FileLoadedFirstTime)
                return; // Do not save

            FileNeedToSave = save;
            if(save)
            {
                TabText = Text + " *";
            }
            else
            {
                TabText = Text;
            }
            (MdiParent as FormMain).ManageSaveControls(save);
        }

        /// <summary>
        /// Raised by the plot control, and marks the workspace modified once loading is over.
        /// </summary>
        private void SignalPlot_PlotChanged(object sender, EventArgs e)
        {
            ManageSaveControls(true);
        }

        /// <summary>
        /// Turns on the protected DoubleBuffered property of a control through reflection. It is
        /// skipped in a remote desktop session, where double buffering makes painting cost more.
        /// </summary>
        static void SetDoubleBuffered(Control c)
        {
            // Taxes: Remote Desktop Connection and painting
            if (SystemInformation.TerminalServerSession)
                return;

            PropertyInfo pi = typeof(Control).GetProperty(
                "DoubleBuffered",
                BindingFlags.Instance | BindingFlags.NonPublic);
            pi.SetValue(c, true, null);
        }

        /// <summary>
        /// Adding WS_EX_COMPOSITED makes Windows paint the form and its children double-buffered in
        /// bottom-to-top order, which reduces flicker while the plot and labels repaint.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x02000000;   // WS_EX_COMPOSITED       
                return cp;
            }
        }

        #region Form Event

        private void SplitContainer1_InteractiveSplitterMoved(object sender, EventArgs e)
        {
            SignalPlot.Render(false);
        }

        #endregion

        #region Programmatic Methods

        /// <summary>
        /// Mouse and keyboard help shown as the plot's tooltip. Each line is localized with the
        /// English text as fallback, and ChangeLocalization rebuilds the whole tip.
        /// </summary>
        private string MakePlotTip()
        {
            return string.Empty
            + UIStrings.GetString("FrmTdr_PlotInfo1", "[Waveform] - Mouse") + Environment.NewLine
            + UIStrings.GetString("FrmTdr_PlotInfo2", "Move: Left Button Drag") + Environment.NewLine
            + UIStrings.GetString("FrmTdr_PlotInfo3", "Zoom(Any): Right Button Drag / Wheel Scroll") + Environment.NewLine
            + UIStrings.GetString("FrmTdr_PlotInfo4", "Zoom(Default): Wheel Click" ) + Environment.NewLine
            + UIStrings.GetString("FrmTdr_PlotInfo5", "Zoom(Full): Left Button Double Click") + Environment.NewLine + Environment.NewLine
            + UIStrings.GetString("FrmTdr_PlotInfo6", "[Cursor] - Keyboard") + Environment.NewLine
            + UIStrings.GetString("FrmTdr_PlotInfo7", "Cursor1: Left, Right") + Environment.NewLine
            + UIStrings.GetString("FrmTdr_PlotInfo8", "Cursor2: Ctrl + Left, Right");
        }

        /// <summary>
        /// Creates the plot with an empty title and axis labels, trimmed padding, no anti-aliasing
        /// and the control background color. The Y label is fixed here, and the X label is set once
        /// the first file's unit is known.
        /// </summary>
        private ScottPlotDev2.ScottPlotUC DefaultPlot()
        {
            var p = new ScottPlotDev2.ScottPlotUC()
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Location = new System.Drawing.Point(3, 3),
                Size = new System.Drawing.Size(542, 187),
                plt = { 
                    settings = {
                        title = string.Empty,
                        fontTitle = new Font("Segoe UI Symbol", 10F, FontStyle.Bold),
                        axisLabelX = string.Empty,
                        axisLabelY = string.Empty,
                     }
                }
            };

            p.plt.settings.dataPadTop -= 20;
            p.plt.settings.dataPadBottom -= 20;
            p.plt.settings.dataPadLeft -= 20;
            p.plt.settings.dataPadRight -= 10;

            p.plt.settings.figureBgColor = SystemColors.Control;
            p.TabStop = false;

            p.plt.settings.figureAntiAliasLines = false;
            p.plt.settings.dataAntiAliasLines = false;
            p.plt.settings.benchmarkShow = false;

            p.plt.settings.InsideLabelY = "Y[Volts]";

            p.SetToolTip(MakePlotTip());

            return p;
        }

        /// <summary>
        /// Adds one return-loss column for a new file. Column 0 holds the cursor captions and
        /// column k holds file k's values, with row 0 for cursor 1 and row 1 for cursor 2. Each
        /// file widens the table by 41 pixels: 40 for the column and 1 for its border. The loop
        /// sets every style after column 0 to 40, including the extra one left by the designer, so
        /// after the first file column 1 is 40 wide.
        /// </summary>
        private void AddReturnLoss()
        {
            tlpReturnLoss.ColumnCount++;

            tlpReturnLoss.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));
            tlpReturnLoss.Width += 41;
            for(int i = 1; i < tlpReturnLoss.ColumnCount; i++)
            {
                tlpReturnLoss.ColumnStyles[i].Width = 40; // Reset widths
            }

            for (int i = 0; i < tlpReturnLoss.RowCount; i++)
            {
                var label = new Label();
                label.Dock = DockStyle.Fill;
                label.TextAlign = ContentAlignment.MiddleCenter;
                label.Text = "0";

                // Each cell starts at "0" until UpdateReturnLoss computes it. The return-loss and
                // report code find these labels by column and row.
                tlpReturnLoss.Controls.Add(label, tlpReturnLoss.ColumnCount - 1, i);
            }
        }

        /// <summary>
        /// Creates the info control and tab for a file, both named by the file name without
        /// extension. LoadFileInfo and the .btrx loader find the control by that name, so when base
        /// names repeat only the first matching control is found.
        /// </summary>
        private void AddTab(string filename)
        {
            var baseName = Path.GetFileNameWithoutExtension(filename);
            var tdrfileinfo = new TdrFileInfo();
            tdrfileinfo.BackColor = Color.Transparent;
            tdrfileinfo.Dock = DockStyle.Fill;
            tdrfileinfo.Location = new Point(5, 5);
            tdrfileinfo.Name = baseName;
            // Edits to the operator, location, tag or note text mark the workspace modified.
            tdrfileinfo.TextEdited += Info_TextEdited;
            FileInfos.Add(tdrfileinfo);


            var tabpage = new TabPage();
            tabpage.Controls.Add(tdrfileinfo);
            tabpage.Location = new System.Drawing.Point(4, 24);
            tabpage.Padding = new Padding(5);
            tabpage.Size = new System.Drawing.Size(513, 149);
            tabpage.UseVisualStyleBackColor = true;
            tabpage.TabIndex = 99;
            tabpage.Name = baseName;
            // The spaces widen the owner-drawn header that tabControl1_DrawItem paints in the
            // curve's color.
            tabpage.Text = "  " + baseName + "  ";
            Filetabs.Add(tabpage);
            tabControl1.Controls.Add(tabpage);

            AddReturnLoss();
        }

        private void Info_TextEdited(object sender, EventArgs e)
        {
            ManageSaveControls(true);
        }

        private void RemoveTab(string filename)
        {
            // Practically, it can't be used.
        }

        /// <summary>
        /// Bitwise MSB-first CRC-8 with polynomial 0x131 and start value 0. It covers the bytes at
        /// index, index + step, and so on, below index + nbrOfBytes, so nbrOfBytes is a span rather
        /// than a count. XOR with 0x131 also clears bit 8 pushed out by the shift, keeping crc
        /// within 8 bits. Example: the single byte 0x01 shifts up to 0x80 in seven rounds, and the
        /// eighth gives 0x100 ^ 0x131 = 0x31.
        /// </summary>
        private byte CalculateCrc(byte[] data, int index, int step, int nbrOfBytes)
        {
            int crc = 0x00;
            for (int i = index; i < index + nbrOfBytes; i += step)
            {
                crc = crc ^ data[i];
                for (int j = 8; j > 0; j--)
                {
                    if ((crc & 0x80) > 0)
                        crc = (crc << 1) ^ 0x131;
                    else
                        crc = (crc << 1);
                }
            }

            return (byte)crc;
        }

        private double FourthRoot(double x)
        {
            return Math.Pow(x, 0.25);
        }

        /// <summary>
        /// Maps a sample index to distance. (point - offset) samples times step nanoseconds is the
        /// elapsed time, and halving the propagation speed turns that round trip into one-way
        /// distance. The result is in feet when the Feet button is checked. Example: 1000 samples
        /// at 0.02 ns and VOP 66 give 2e-8 s * 98,931,511 m/s = 1.979 m, or 6.492 ft.
        /// </summary>
        private double ConvertPointToDistance(int point, int offset, double step, double vop)
        {
            double dist = (point - offset) * (step / 1e9) * ((vop / 100.0 * SPEED_OF_LIGHT) / 2.0);
            if (radioBtnFeet.Checked)
                return dist * 3.28084;

            return dist;
        }

        /// <summary>
        /// Turns a distance back into a time label. Feet are converted to meters first, then
        /// divided by the full propagation speed with no halving, and scaled to microseconds; below
        /// 1 us the label switches to nanoseconds. Example: 1.97863 m at VOP 66 is 1.97863 /
        /// 197,863,022 * 1e6, about 0.01 us, shown as "Δt: 10.000ns".
        /// </summary>
        private string DistanceToTimeString(double distance, double vop)
        {
            if (radioBtnFeet.Checked)
                distance /= 3.28084;

            double t = distance / (SPEED_OF_LIGHT * vop / 100.0) * 1e6;
            if (t < 1.0)
                return string.Format("Δt: {0:F3}ns", t * 1000.0);
            
            return string.Format("Δt: {0:F5}us", t);
        }

        /// <summary>
        /// Builds the x values for length samples in the current unit. Samples before offset get
        /// negative distances, so the zero point sits at 0.
        /// </summary>
        private double[] GetDistanceAxis(int offset, int length, double step, double vop)
        {
            double[] distAxis = new double[length];
            for (int i = 0; i < distAxis.Length; i++)
            {
                distAxis[i] = ConvertPointToDistance(i, offset, step, vop);
            }

            return distAxis;
        }

        /// <summary>
        /// Formats a header into the read-only info text of the file's tab. Date and time come from
        /// one invariant string split at its space. Pulse, held in nanoseconds, prints as us from
        /// 1000 up, as ns from 1 up and as ps below 1: 5000 gives "5us" and 0.25 gives "250ps". The
        /// control is found by comparing its name with the header's file name without extension,
        /// and ChangeLocalization calls this again to relabel.
        /// </summary>
        private void LoadFileInfo(CaldelixFileHeader header)
        {
            string desc;
            string filename = Path.GetFileName(header.Filename);
            string filedesc = string.Empty;

            desc = header.Filetime.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            string[] tokens = desc.Split(' ');
            // The UID is shown as eight uppercase hex digits.
            desc = header.Uid.ToString("X8");
            filedesc += UIStrings.GetString("FrmTdr_LblModel", "Model") + ": " + header.Modelname + Environment.NewLine;
            filedesc += UIStrings.GetString("FrmTdr_LblUID", "UID") + ": " + desc + Environment.NewLine;
            filedesc += UIStrings.GetString("FrmTdr_LblDate", "Date") + ": " + tokens[0] + Environment.NewLine;
            filedesc += UIStrings.GetString("FrmTdr_LblTime", "Time") + ": " + tokens[1] + Environment.NewLine;

            filedesc += UIStrings.GetString("FrmTdr_LblPulseWidth", "Pulse Width");
            if (header.Pulse >= 1000)
            {
                filedesc += string.Format(": {0:F0}us", header.Pulse / 1000) + Environment.NewLine;
            }
            else if(header.Pulse >= 1)
            {
                filedesc += string.Format(": {0:F0}ns", header.Pulse) + Environment.NewLine;
            }
            else
            {
                filedesc += string.Format(": {0:F0}ps", header.Pulse * 1000) + Environment.NewLine;
            }

            desc = string.Format("{0:F2}%", header.Vop);
            filedesc += "VOP: " + desc + Environment.NewLine;
            desc = string.Format("{0}ohm", header.Zo);
            filedesc += UIStrings.GetString("FrmTdr_LblOutZ", "Out Z") + ": " + desc + Environment.NewLine;
            desc = string.Format("{0:F1}%", header.Thres);
            filedesc += UIStrings.GetString("FrmTdr_LblThreshold", "Threshold") + ": " + desc + Environment.NewLine;

            foreach (var info in FileInfos)
            {
                if (info.Name.Equals(Path.GetFileNameWithoutExtension(filename)))
                {
                    info.TxtFileInfo.Text = filedesc;
                    break;
                }
            }
        }

        /// <summary>
        /// Overwrites filename with the first plot object's samples: "index, value" lines for a
        /// Signal or "index, x, y" lines for a Scatter, with three decimals in current-culture
        /// format. plotObjects[0] is the first file's Scatter, since it is added before the cursor
        /// lines. Any failure returns false.
        /// </summary>
        private bool SaveRawData(string filename)
        {
            try
            {
                using (var sw = new StreamWriter(filename, false, Encoding.UTF8, 65536))
                {
                    var obj = SignalPlot.plt.data.plotObjects[0];
                    if (obj is Signal)
                    {
                        var ysg = (obj as Signal).ys;
                        for (int i = 0; i < ysg.Length; i++)
                        {
                            sw.WriteLine(string.Format("{0}, {1:F3}", i, ysg[i]));
                        }
                    }
                    else
                    {
                        var xsc = (obj as Scatter).xs;
                        var ysc = (obj as Scatter).ys;
                        for (int i = 0; i < ysc.Length; i++)
                        {
                            sw.WriteLine(string.Format("{0}, {1:F3}, {2:F3}", i, xsc[i], ysc[i]));
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        // 5, 7 - Modulus : 2.0, 3.2134873 : 1.0404624
        private double ConvertDataToVoltage(int modelType, double value)
        {
            if(modelType == ModelType7)
                return (value / 0x4000) * 2.0 * 1.0404624;
            else
                return (value / 0x4000) * 2.0 * 3.2134873;
        }

        private double ConvertVoltageToData(int modelType, double value)
        {
            if(modelType == ModelType7)
                return value * 0x4000 / 2.0 / 1.0404624;
            else
                return value * 0x4000 / 2.0 / 3.2134873;
        }
        #endregion

        #region Save

        /// <summary>
        /// Writes the workspace as FileInfo holding Version, Data with one File per loaded file,
        /// and Plot. Each File carries the bare name as an attribute, then the original path and
        /// the four info texts, in exactly the order LoadFile reads them back.
        /// ReadElementContentAsString expects each named element next, so reordering or inserting
        /// elements here breaks loading.
        /// </summary>
        private void SaveWorkspaceToXml(XmlWriter wr)
        {
            wr.WriteStartDocument();
            wr.WriteStartElement("FileInfo");
            wr.WriteElementString("Version", Application.ProductVersion);

            wr.WriteStartElement("Data");
            for (int i = 0; i < Filenames.Count; i++)
            {
                wr.WriteStartElement("File");
                wr.WriteAttributeString("Name", Path.GetFileName(Filenames[i]));
                wr.WriteElementString("Path", Filenames[i]);
                wr.WriteElementString("Operator", FileInfos[i].TxtOperator.Text);
                wr.WriteElementString("Location", FileInfos[i].TxtLocation.Text);
                wr.WriteElementString("Tag", FileInfos[i].TxtTag.Text);
                wr.WriteElementString("Note", FileInfos[i].TxtNote.Text);
                wr.WriteEndElement();
            }
            wr.WriteEndElement();

            // The axis ranges describe the current view, in the same unit and at the same VOP as
            // the cursor values.
            wr.WriteStartElement("Plot");
            // Numbers are written in invariant form, the form XmlReader reads back in LoadFile.
            wr.WriteElementString("X1", SignalPlot.plt.settings.axisX.x1.ToString(CultureInfo.InvariantCulture));
            wr.WriteElementString("X2", SignalPlot.plt.settings.axisX.x2.ToString(CultureInfo.InvariantCulture));
            wr.WriteElementString("Y1", SignalPlot.plt.settings.axisY.x1.ToString(CultureInfo.InvariantCulture));
            wr.WriteElementString("Y2", SignalPlot.plt.settings.axisY.x2.ToString(CultureInfo.InvariantCulture));
            wr.WriteElementString("Cursor1", Cursors[0].ToString(CultureInfo.InvariantCulture));
            wr.WriteElementString("Cursor2", Cursors[1].ToString(CultureInfo.InvariantCulture));
            wr.WriteElementString("VOP", numUpDownVop.Value.ToString(CultureInfo.InvariantCulture));
            // The unit the axes and cursors above are in.
            wr.WriteElementString("Unit", radioBtnFeet.Checked ? "Feet" : "Meter");
            wr.WriteEndElement();

            wr.WriteEndElement();
            wr.WriteEndDocument();
        }

        /// <summary>
        /// Stores the workspace and copies it to filename, or to BtrxFilename when no name is
        /// given. With no name and nothing changed it returns true at once. Otherwise it replaces
        /// contents.xml in the temp zip and copies the zip over the target. Only after both steps
        /// succeed do the path, extension, title and modified flag switch to the target; a failure
        /// at either step returns false and changes none of them.
        /// </summary>
        public bool SaveFile(string filename = "")
        {
            if (string.IsNullOrEmpty(filename) && !FileNeedToSave)
                return true;

            string targetpath;
            if (string.IsNullOrEmpty(filename))
                targetpath = BtrxFilename;
            else
                targetpath = filename;

            try
            {
                using (var zf = new FileStream(TempFilename, FileMode.Open))
                using (var zip = new ZipArchive(zf, ZipArchiveMode.Update))
                {
                    try
                    {
                        // First throws when no contents.xml exists yet. That happens on the first
                        // save of a .caldelix, and the exception is ignored.
                        zip.Entries.First(e => e.Name.Equals("contents.xml")).Delete();
                    }
                    catch
                    {
                    }

                    using (var sw = new StreamWriter(zip.CreateEntry("contents.xml").Open()))
                    using (var wr = XmlWriter.Create(sw))
                    {
                        SaveWorkspaceToXml(wr);
                        Application.DoEvents();
                    }
                }
            }
            catch
            {
                return false;
            }

            try
            {
                // Overwrites any existing target. The temp zip stays the working copy for later
                // saves.
                File.Copy(TempFilename, targetpath, true);
            }
            catch
            {
                return false;
            }

            BtrxFilename = targetpath;

            FileExtension = Path.GetExtension(BtrxFilename);
            Text = TabText = Path.GetFileName(BtrxFilename);
            this.Name = BtrxFilename;

            ManageSaveControls(false);

            return true;
        }

        #endregion

        #region Load

        /// <summary>
        /// Fills the form according to FileExtension, which the constructor set. A .caldelix is
        /// decoded first and only then packed into a fresh temp zip under data\, so a refused file
        /// leaves no temp zip. A .btrx is copied to the temp path and read from there: each File
        /// element loads its data entry and restores the four info texts, and Plot restores VOP,
        /// unit, axes and cursors. Any other extension or failed step returns false.
        /// </summary>
        private bool LoadFile(string filename)
        {
            if (FileExtension == ".caldelix")
            {
                byte[] file = File.ReadAllBytes(filename);
                if (LoadCaldelixFile(filename, file))
                {
                    if (File.Exists(TempFilename))
                    {
                        try
                        {
                            File.Delete(TempFilename);
                        }
                        catch
                        {
                            return false;
                        }
                    }

                    try
                    {
                        // A .caldelix opens as a new archive holding the raw file under data\. SaveFile
                        // later adds contents.xml to it.
                        using (var fs = new FileStream(TempFilename, FileMode.Create))
                        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
                        {
                            zip.CreateEntryFromFile(filename, "data\\" + Path.GetFileName(filename));
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else if (FileExtension == ".btrx")
            {
                BtrxFilename = filename;
                try
                {
                    File.Copy(filename, TempFilename, true);
                }
                catch
                {
                    return false;
                }

                using (var zf = new FileStream(TempFilename, FileMode.Open))
                using (var zip = new ZipArchive(zf, ZipArchiveMode.Read))
                {
                    // Only a root-level contents.xml counts, and without it the file is refused.
                    var entry = zip.GetEntry("contents.xml");
                    if (entry == null)
                        return false;

                    using (var sr = new StreamReader(entry.Open()))
                    using (var rd = XmlReader.Create(sr))
                    {
                        try
                        {
                            while (rd.Read())
                            {
                                // Only start tags are handled. Whitespace, end tags and elements
                                // other than FileInfo, File and Plot fall through, while the
                                // nested reads below move the reader themselves.
                                if (!rd.IsStartElement())
                                    continue;

                                if (rd.Name == "FileInfo")
                                {
                                    // Read steps from FileInfo to Version and
                                    // ReadElementContentAsString consumes it. The version is read
                                    // but not compared.
                                    rd.Read();
                                    rd.ReadElementContentAsString("Version", "");
                                    continue;
                                }

                                if (rd.Name == "File")
                                {
                                    // fname names the archive entry to load, and fpath is the
                                    // recorded original path, which becomes header.Filename and so
                                    // the tab name. An entry's Name is its last path segment, so
                                    // data\run1.caldelix matches the attribute run1.caldelix. A
                                    // missing entry makes First throw, and the catch below turns
                                    // that into false.
                                    string fname = rd["Name"];
                                    rd.Read();
                                    string fpath = rd.ReadElementContentAsString("Path", "");

                                    var _entry = zip.Entries.First(e => e.Name.Equals(fname));
                                    if (_entry == null)
                                    {
                                        return false;
                                    }

                                    using (var stream = _entry.Open())
                                    {
                                        // Read the document to a buffer (byte array)
                                        int iMax = 2000000;
                                        byte[] docBuffer = new byte[iMax];
                                        // A compressed entry can return its data over several reads.
                                        int iBytesRead = 0, iRead;
                                        while ((iRead = stream.Read(docBuffer, iBytesRead, iMax - iBytesRead)) > 0)
                                            iBytesRead += iRead;
                                        // Shrinks the buffer to the bytes actually read, because
                                        // LoadCaldelixFile finds the data CRC and model byte at
                                        // the end of the array. The loop reads at most the
                                        // 2,000,000-byte buffer size.
                                        Array.Resize(ref docBuffer, iBytesRead);

                                        if (LoadCaldelixFile(fpath, docBuffer))
                                        {
                                            foreach (var info in FileInfos)
                                            {
                                                // The element is matched by the file name with .caldelix
                                                // appended, which assumes the source had that
                                                // extension.
                                                if (fname.Equals(info.Name + ".caldelix"))
                                                {
                                                    // The reader sits just after Path, so these four
                                                    // reads take the next elements in the order
                                                    // SaveWorkspaceToXml wrote them. XML parsing turns
                                                    // line breaks into \n, so the note's breaks are
                                                    // changed back to Environment.NewLine for the
                                                    // multi-line box.
                                                    info.TxtOperator.Text = rd.ReadElementContentAsString("Operator", "");
                                                    info.TxtLocation.Text = rd.ReadElementContentAsString("Location", "");
                                                    info.TxtTag.Text = rd.ReadElementContentAsString("Tag", "");
                                                    info.TxtNote.Text = rd.ReadElementContentAsString("Note", "").Replace("\n", Environment.NewLine);

                                                    break;
                                                }

                                            }
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                    }

                                    continue;
                                }

                                if (rd.Name == "Plot")
                                {
                                    rd.Read();
                                    // These reads must follow the written order X1, X2, Y1, Y2,
                                    // Cursor1, Cursor2, VOP. A missing or reordered element
                                    // throws, and the load fails.
                                    double x1 = rd.ReadElementContentAsDouble("X1", "");
                                    double x2 = rd.ReadElementContentAsDouble("X2", "");
                                    double y1 = rd.ReadElementContentAsDouble("Y1", "");
                                    double y2 = rd.ReadElementContentAsDouble("Y2", "");

                                    double c1 = rd.ReadElementContentAsDouble("Cursor1", "");
                                    double c2 = rd.ReadElementContentAsDouble("Cursor2", "");
                                    decimal vop = rd.ReadElementContentAsDecimal("VOP", "");
                                    // The plot settings run after the File elements, because the
                                    // cursors need the AxLine objects created by the first
                                    // LoadCaldelixFile.
                                    // Setting the value raises numUpDownVop_ValueChanged, which
                                    // rescales distances by the ratio to wasVop, so it comes before
                                    // the saved axes and cursors, which are already at this VOP.
                                    numUpDownVop.Value = vop;
                                    // The saved unit is set the same way, before the axes and
                                    // cursors in that unit. A file without it keeps the first
                                    // file's unit.
                                    if (rd.IsStartElement("Unit"))
                                    {
                                        if (rd.ReadElementContentAsString() == "Feet")
                                            radioBtnFeet.Checked = true;
                                        else
                                            radioBtnMeter.Checked = true;
                                    }
                                    // Makes the saved axes the default view. This replaces the
                                    // first file's defaults and any rescale done by the VOP and
                                    // unit changes above.
                                    SignalPlot.plt.settings.AxesDefaultSet(x1, x2, y1, y2);
                                    // Moves both cursor lines and refreshes the distance labels
                                    // and return loss.
                                    SetCursor(c1, c2);

                                    continue;
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                            return false;
                        }
                    }

                }
            }
            else
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Takes the low nibble of the model byte: 0xE means the 7-series family and anything else
        /// the 5-series. So 0xFE, 0xEE and 0xDE give ModelType7, and 0xFF or 0xAF give ModelType5,
        /// while the model name in LoadCaldelixFile is chosen by the whole byte.
        /// </summary>
        private int VerifyModelType(byte model)
        {
            model = (byte)(model & 0xF);
            if (model == 0xE) // CALDELIX7000 series
                return ModelType7;
            
            return ModelType5; // Default case - CALDELIX5000 series
        }

        /// <summary>
        /// Multiplies a ground-corrected count by the fourth root of its size relative to 8191.5,
        /// keeps the sign, and converts to volts. 8191.5 stays 8191.5, while 512 becomes 512 * 0.5
        /// = 256, so small levels shrink more than large ones. In counts this is sign(v) * |v|^1.25
        /// / 8191.5^0.25.
        /// </summary>
        private double ForwardSmartZoom(int modelType, double value)
        {
            return ConvertDataToVoltage(modelType, (FourthRoot(Math.Abs(value) / (EXT_ADC_MAX / 2.0))) * value);
        }

        /// <summary>
        /// Inverse of ForwardSmartZoom on magnitudes. It converts volts back to counts, multiplies
        /// by 8191.5^0.25 and raises the result to 0.8 = 1 / 1.25, so the voltage of 256 shaped
        /// counts gives back 512. The sign is dropped, so the result is never negative.
        /// </summary>
        private double ReverseSmartZoom(int modelType, double value)
        {
            return Math.Pow((ConvertVoltageToData(modelType, Math.Abs(value)) * FourthRoot(EXT_ADC_MAX / 2.0)), 0.8);
        }

        /// <summary>
        /// Checks one capture, decodes it and adds it to the form. The bytes are a 55-byte header,
        /// a header CRC, 16-bit samples, a data CRC and a model byte at the very end. A failed
        /// size, count, CRC, layout or range check returns false before anything is added, and an
        /// invalid date throws instead. On success the lists, tab, info text, return-loss column
        /// and plot each gain an entry, and the first file also sets the cursors, default axes,
        /// unit and VOP.
        /// </summary>
        private bool LoadCaldelixFile(string filename, byte[] file)
        {
            CaldelixFileHeader header = new CaldelixFileHeader();
            int _pos = 0;

            // The smallest file accepted here is 58 bytes: header, header CRC, data CRC and model
            // byte with no samples. The sample count check further down needs more than that.
            if (file == null || file.Length < CALDELIX_HEADER_LENGTH + 3)
            {
                return false;
            }

            // The fifth and later captures are refused, because PlotColors and the tab colors have
            // four entries.
            if (Fileheaders.Count >= MAX_LOAD_COUNT)
            {
                return false;
            }

            // Calculate Header CRC
            if (CalculateCrc(file, 0, 1, CALDELIX_HEADER_LENGTH) != file[CALDELIX_HEADER_LENGTH])
            {
                return false;
            }

            // Calculate Data CRC
            int _len = file.Length - CALDELIX_HEADER_LENGTH - 3; // LEN = FILE_LENGTH - HEADER - CRC - CONTROL
            // The data CRC starts at byte 56 and steps by 2, covering bytes 56, 58 and on to just
            // before the data CRC, which is compared with the second-to-last byte. On a
            // little-endian machine these are the low bytes of the sample words. Example: a
            // 1058-byte file has _len 1000, and the CRC covers the 500 bytes from 56 to 1054.
            if (CalculateCrc(file, CALDELIX_HEADER_LENGTH + 1, 2, _len) != file[file.Length - 2])
            {
                return false;
            }

            // For a .btrx entry this is the recorded original path, not the entry name.
            header.Filename = filename;

            // Verify model type (Modulus, Pulse)
            if(file[file.Length - 1] == 0xFF)
            {
                header.Modelname = "CALDELIX5000";
            }
            else if (file[file.Length - 1] == 0xEF)
            {
                header.Modelname = "CTR505";
            }
            else if (file[file.Length - 1] == 0xDF)
            {
                header.Modelname = "LGUARD500";
            }
            else if (file[file.Length - 1] == 0xCF)
            {
                header.Modelname = "1205CXB";
            }
            else if (file[file.Length - 1] == 0xBF)
            {
                header.Modelname = "CALDELIX5000S";
            }
            else if (file[file.Length - 1] == 0xAF)
            {
                header.Modelname = "CALDELIX5000M";
            }
            else if (file[file.Length - 1] == 0xFE)
            {
                header.Modelname = "CALDELIX7000";
            }
            else if (file[file.Length - 1] == 0xEE)
            {
                header.Modelname = "CALDELIX7000S";
            }
            else if (file[file.Length - 1] == 0xDE)
            {
                header.Modelname = "CALDELIX7000M";
            }
            else
            {
                header.Modelname = "BTRSERIES";
            }


            // The names above follow the whole last byte, while the decoding family follows only
            // its low nibble. The family sets the sample step in nanoseconds: 0.02 for the
            // 7-series and 0.25 otherwise.
            header.Modeltype = VerifyModelType(file[file.Length - 1]);
            if (header.Modeltype == ModelType7)
                header.Step = 0.02f;
            else
                header.Step = 0.25f;

            // Header layout from byte 0, with multi-byte fields in machine byte order: 0-3
            // version, 4-9 year offset, month, day, hour, minute and second, 10-13 UID, 14 unit,
            // 15-16 pulse index, 17-18 VOP, 19 impedance index, 20-21 threshold, 22 zoom X index,
            // 23-24 zoom Y, 25-28 offset X, 29-32 offset Y, 33-36 cursor 1, 37-40 cursor 2, 41-44
            // zero point, 45-48 peak point, 49-50 peak value, and 51-54 ground as a float.
            header.Version[0] = file[_pos++];
            header.Version[1] = file[_pos++];
            header.Version[2] = file[_pos++];
            header.Version[3] = file[_pos++];

            // The year is stored as an offset from 2000. Out-of-range month, day or time bytes
            // make the DateTime constructor throw, and the file is refused as corrupted.
            header.Filetime = new DateTime(2000 + file[_pos++],
                                        file[_pos++],
                                        file[_pos++],
                                        file[_pos++],
                                        file[_pos++],
                                        file[_pos++]);

            header.Uid = BitConverter.ToUInt32(file, _pos);
            _pos += 4;

            // Compared later with UNIT_FEET, and any other value means meters.
            header.Unit = file[_pos++];

            // An out-of-range index falls back to the first table entry instead of failing.
            // Example: index 2 gives 1000 / 1000.0 = 1.0 ns in the 7-series and 12 ns in the
            // 5-series.
            int pulseIndex = BitConverter.ToUInt16(file, _pos);
            // Need to verify model type; CALDELIX5000, CALDELIX7000
            if (header.Modeltype == ModelType7) {
                if (pulseIndex < PULSE_WIDTH7.Length)
                    header.Pulse = (float)(PULSE_WIDTH7[pulseIndex] / 1000.0);
                else
                    header.Pulse = PULSE_WIDTH7[0] / 1000.0f;
            }
            else
            {
                if (pulseIndex < PULSE_WIDTH5.Length)
                    header.Pulse = PULSE_WIDTH5[pulseIndex];
                else
                    header.Pulse = PULSE_WIDTH5[0];
            }
            _pos += 2;

            // Need to verify model type; CALDELIX5000, CALDELIX7000
            if (header.Modeltype == ModelType7)
                header.Vop = BitConverter.ToUInt16(file, _pos) / 100.0f;
            else
                header.Vop = BitConverter.ToUInt16(file, _pos) / 10.0f;

            // VOP is stored in hundredths for the 7-series and in tenths otherwise, so 6600 and
            // 660 both mean 66 percent. Values outside 10 to 99.99 are clamped, so a raw 0 becomes
            // 10.
            if (header.Vop > VOP_MAX)
                header.Vop = VOP_MAX;
            else if (header.Vop < VOP_MIN)
                header.Vop = VOP_MIN;

            _pos += 2;

            // Holds the impedance index first and is then overwritten with the ohm value from
            // OUT_IMPEDANCE.
            header.Zo = file[_pos++];
            if (header.Zo < OUT_IMPEDANCE.Length)
                header.Zo = OUT_IMPEDANCE[header.Zo];
            else
                header.Zo = OUT_IMPEDANCE[0];

            // Threshold in tenths of a percent, clamped to 1 to 50: raw 125 is 12.5, and raw 0
            // becomes 1.0.
            header.Thres = BitConverter.ToUInt16(file, _pos) / 10.0f;
            if (header.Thres > THRES_MAX)
                header.Thres = THRES_MAX;
            else if (header.Thres < THRES_MIN)
                header.Thres = THRES_MIN;
            _pos += 2;

            // Replaced by its factor from ZOOM_X: index 3 gives 8, and an out-of-range index gives
            // 1.
            header.ZoomX = file[_pos++];
            if (header.ZoomX < ZOOM_X.Length)
                header.ZoomX = ZOOM_X[header.ZoomX];
            else
                header.ZoomX = ZOOM_X[0];

            header.ZoomY = BitConverter.ToUInt16(file, _pos);
            _pos += 2;

            header.OffsetX = BitConverter.ToInt32(file, _pos);
            _pos += 4;

            header.OffsetY = BitConverter.ToInt32(file, _pos);
            _pos += 4;

            header.Cursor1 = BitConverter.ToInt32(file, _pos);
            _pos += 4;

            header.Cursor2 = BitConverter.ToInt32(file, _pos);
            _pos += 4;

            header.ZeroPoint = BitConverter.ToInt32(file, _pos);
            _pos += 4;

            header.MaxPoint = BitConverter.ToInt32(file, _pos);
            _pos += 4;

            header.MaxVal = BitConverter.ToUInt16(file, _pos);
            _pos += 2;

            // A float count subtracted from every raw sample before ForwardSmartZoom, and floored
            // for the return-loss levels.
            header.Ground = BitConverter.ToSingle(file, _pos);
            _pos += 4;

            // Decoding must consume exactly CALDELIX_HEADER_LENGTH bytes. A failure here means a field
            // read above was added, removed or resized without adjusting the layout, so the file
            // is rejected rather than decoded at shifted offsets.
            if (_pos != CALDELIX_HEADER_LENGTH)
            {
                return false;
            }

            // The number of leading samples dropped before the waveform: 150 for the 7-series and
            // 100 otherwise. Every point field is mapped to the kept samples by dividing by
            // DIGITAL_ZOOM_X and subtracting this number.
            int fine_zero;
            if (header.Modeltype == ModelType7)
                fine_zero = 150;
            else
                fine_zero = 100;

            // sampleCount is the number of words left after the dropped ones. At least three must
            // remain, and the peak needs one sample on each side for the three-sample mean in
            // UpdateReturnLoss. Example, 5-series: _len 4000 gives 2000 - 100 = 1900 samples, and
            // MaxPoint 2000 gives 2000 / 4 - 100 = 400, which passes.
            int sampleCount = _len / 2 - fine_zero;
            int peakPoint = header.MaxPoint / DIGITAL_ZOOM_X - fine_zero;
            if (sampleCount < 3 || peakPoint < 1 || peakPoint > sampleCount - 2)
            {
                return false;
            }

            // The lists grow only now, after every check has passed, so a refused file leaves all
            // form state as it was.
            Filenames.Add(filename);
            Fileheaders.Add(header);

            // AddTab runs before LoadFileInfo, which looks up the new tab's info control by name.
            AddTab(filename);
            LoadFileInfo(header);

            // This steps over the byte at CALDELIX_HEADER_LENGTH, the header CRC already checked above,
            // so _pos lands on the first data word.
            _pos++; // Control Bit
            // Skips the dropped samples: 100 words is 200 bytes, so a 5-series waveform starts at
            // byte 256.
            _pos += fine_zero * 2;
            header.RawData = new ushort[sampleCount];
            double[] voltages = new double[sampleCount];
            double rawSample;
            // RawData keeps the uncorrected counts for return loss. The voltages have ground
            // removed and the fourth-root shaping applied.
            for (int i = 0; i < sampleCount * 2; i += 2)
            {
                rawSample = BitConverter.ToUInt16(file, _pos + i);
                header.RawData[i / 2] = (ushort)rawSample;
                rawSample -= header.Ground; // - GND

                voltages[i / 2] = ForwardSmartZoom(header.Modeltype, rawSample);
            }

            // Integer division truncates, so a zero point of 1003 in a 5-series file becomes 1003
            // / 4 - 100 = 150.
            header.ZeroPoint = header.ZeroPoint / DIGITAL_ZOOM_X - fine_zero;
            header.MaxPoint = header.MaxPoint / DIGITAL_ZOOM_X - fine_zero;
            // Magnitude of the shaped voltage at the peak sample.
            header.MaxValF = Math.Abs(voltages[header.MaxPoint]);
            header.OffsetX = header.OffsetX / DIGITAL_ZOOM_X - fine_zero;

            header.Cursor1 = header.Cursor1 / DIGITAL_ZOOM_X - fine_zero;
            header.Cursor2 = header.Cursor2 / DIGITAL_ZOOM_X - fine_zero;

            // The first file's unit is chosen before any distance is computed, so the axis, the
            // cursors and the default axes come out in that unit.
            if (Fileheaders.Count == 1)
                radioBtnFeet.Checked = header.Unit == UNIT_FEET;
            // The x values use the current unit and this file's own VOP.
            double[] xs = GetDistanceAxis(header.ZeroPoint, voltages.Length, header.Step, header.Vop);
            // The curve color follows the load position, the same index tabControl1_DrawItem uses
            // to color the file's tab.
            SignalPlot.plt.data.AddScatter(xs, voltages, 0, null, MarkerShape.none, 1.0f, PlotColors[Fileheaders.Count - 1], LineStyle.Solid);

            // Only the first file places the cursors and sets the default view, and later files
            // are drawn into that view.
            if (Fileheaders.Count == 1)
            {
                Cursors[0] = ConvertPointToDistance(header.Cursor1, header.ZeroPoint, header.Step, header.Vop);
                Cursors[1] = ConvertPointToDistance(header.Cursor2, header.ZeroPoint, header.Step, header.Vop);


                // The tags C1 and C2 are how SetCursor, the arrow-key handler and
                // UpdateDistanceThings tell the two lines apart.
                SignalPlot.plt.data.AddVertLine(Cursors[0], 1.0, Color.Red, LineStyle.Solid, CursorTags[0]);
                SignalPlot.plt.data.AddVertLine(Cursors[1], 1.0, Color.Blue, LineStyle.Solid, CursorTags[1]);

                double axisMinX = ConvertPointToDistance(header.OffsetX, header.ZeroPoint, header.Step, header.Vop);
                // The recorded view is 630 pixels wide, so it spans 630 * ZoomX / 4 kept samples
                // from OffsetX. ZoomX 8 with OffsetX 0 covers samples 0 to 1260.
                double axisMaxX = ConvertPointToDistance(header.OffsetX + WAVE_GRAPH_WIDTH * header.ZoomX / DIGITAL_ZOOM_X, header.ZeroPoint, header.Step, header.Vop);

                // The count span is the 447-pixel height divided by ZoomY / 64, turned into linear
                // volts without the fourth-root shaping. Example, 5-series with ZoomY 64: 447
                // counts is 0.1753 V, so the range runs 0.0877 V either side of minus the offset
                // voltage.
                double halfSpanY = ConvertDataToVoltage(header.Modeltype, WAVE_GRAPH_HEIGHT / (header.ZoomY / 64.0)) / 2.0; // Ext ADC: 0x3FFF
                double offsetVoltsY = ConvertDataToVoltage(header.Modeltype, (header.OffsetY + WAVE_VISUAL_OFFSET) / (header.ZoomY / 64.0));
                SignalPlot.plt.settings.AxesDefaultSet(axisMinX, axisMaxX, -halfSpanY - offsetVoltsY, halfSpanY - offsetVoltsY);
            }

            // Refreshes every column, including the one just added for this file.
            UpdateReturnLoss();

            // Initialise the ScottPlot
            SignalPlot.Render(false);

            // First file only: sets the X label and unit buttons, then VOP and threshold. wasVop
            // is set before the control value, so the ValueChanged that may follow divides by the
            // same VOP, gets 1 and leaves distances where they are.
            if (FileInfos.Count == 1)
            {
                if(header.Unit == UNIT_FEET)
                {
                    SignalPlot.plt.settings.InsideLabelX = "X[Feets]";
                    radioBtnFeet.Checked = true;
                }
                else
                {
                    SignalPlot.plt.settings.InsideLabelX = "X[Meters]";
                    radioBtnMeter.Checked = true;
                }
                wasVop = header.Vop;
                numUpDownVop.Value = (decimal)header.Vop;
                numUpDownThreshold.Value = (decimal)header.Thres;

                // Attached after the code has set the unit, and only once because this block runs
                // only for the first file. A radio button raises CheckedChanged both when it is
                // checked and when it is unchecked, so this one handler covers switching either
                // way.
                radioBtnMeter.CheckedChanged += new EventHandler(RadioBtnMeter_CheckedChanged);
            }
            // Any 7-series file switches the VOP step to 0.01. Flags 131072 put a scale of 2 on
            // the value 1, giving 1 / 100, where the designer's flags 65536 give 0.1.
            foreach (var fh in Fileheaders)
            {
                if(fh.Modeltype == ModelType7)
                {
                    numUpDownVop.Increment = new Decimal(new int[] {
                                                        1,
                                                        0,
                                                        0,
                                                        131072});

                    break;
                }
            }

            return true;
        }

        private void ReadyTempFile(string filename)
        {
        }

        #endregion

        #region Plot Event

        /// <summary>
        /// Converts every distance when the unit flips: to meters by 0.3048 and to feet by 3.28084,
        /// so a cursor at 100 ft moves to 30.48 m. UpdateDistanceThings rebuilds the curves' x
        /// values from samples and scales the cursors and visible range by this factor.
        /// </summary>
        private void RadioBtnMeter_CheckedChanged(object sender, EventArgs e)
        {
            double coeff = 0;
            if(radioBtnMeter.Checked)
            {
                SignalPlot.plt.settings.InsideLabelX = "X[Meters]";
                coeff = 0.304799990246400300;
            }
            else
            {
                SignalPlot.plt.settings.InsideLabelX = "X[Feets]";
                coeff = 3.28084;
            }

            UpdateDistanceThings(coeff);
        }

        /// <summary>
        /// Places the cursor lines at c1 and c2, then refreshes the labels, time span and return
        /// loss. Every AxLine whose tag is not C1 receives c2, which works because the cursors are
        /// the only AxLines.
        /// </summary>
        private void SetCursor(double c1, double c2)
        {
            foreach (var obj in SignalPlot.plt.data.plotObjects)
            {
                if (obj is AxLine)
                {
                    if (((string)obj.style.tag).Equals(CursorTags[0]))
                        Cursors[0] = (obj as AxLine).position = c1;
                    else
                        Cursors[1] = (obj as AxLine).position = c2;
                }
            }
            SignalPlot.Render(false);

            lblCursor1.Text = DistanceToString(Cursors[0]);
            lblCursor2.Text = DistanceToString(Cursors[1]);
            lblDistance.Text = DistanceToString(Math.Abs(Cursors[1] - Cursors[0]));

            lblTimeSpan.Text = DistanceToTimeString(Math.Abs(Cursors[1] - Cursors[0]), (double)numUpDownVop.Value);

            UpdateReturnLoss();
        }

        /// <summary>
        /// Handles keys forwarded by the plot as PreviewKeyDownEventArgs. Ctrl picks cursor 2,
        /// otherwise cursor 1. Enter moves that cursor to distance 0, Left and Right step it by
        /// pixels, and any other key only refreshes the labels and return loss.
        /// </summary>
        private void SignalPlot_ArrowKeyDown(object sender, EventArgs e)
        {
            var arg = e as PreviewKeyDownEventArgs;
            string tag = arg.Control ? CursorTags[1] : CursorTags[0];

            foreach (var obj in SignalPlot.plt.data.plotObjects)
            {
                if (obj is AxLine && ((string)obj.style.tag).Equals(tag))
                {
                    int delta = CURSOR_MOVE_PX;

                    if (arg.KeyCode == Keys.Return)
                    {
                        (obj as AxLine).position = 0;
                        SignalPlot.Render(false);
                        delta = 0;
                    }
                    else if (arg.KeyCode == Keys.Left || arg.KeyCode == Keys.Right)
                    {
                        if (arg.KeyCode == Keys.Left)
                            delta *= -1;

                        // A key within 200 ms of the watch's last restart moves twice as far.
                        // Because the watch restarts only after 200 ms, a held key moves 2 px,
                        // then 4 px per repeat until 200 ms pass, then 2 px again, and so on.
                        if (keywatch == null)
                        {
                            keywatch = Stopwatch.StartNew();
                        }
                        else if (keywatch.Elapsed.TotalMilliseconds > 200)
                        {
                            keywatch = Stopwatch.StartNew();
                        }
                        else
                        {
                            delta *= 2;
                        }
                    }
                    else
                    {
                        delta = 0;
                    }


                    if (delta != 0)
                    {
                        // Limit the cursor not to escape axis
                        double pos = (obj as AxLine).position;
                        // A cursor outside the visible range snaps to the nearer edge instead of
                        // stepping. Inside, the step goes through pixel space, so with 0 to 100 m
                        // across 500 pixels, 2 pixels is 0.4 m.
                        if (pos < SignalPlot.plt.settings.axisX.x1)
                        {
                            (obj as AxLine).position = SignalPlot.plt.settings.axisX.x1;
                        }
                        else if (pos > SignalPlot.plt.settings.axisX.x2)
                        {
                            (obj as AxLine).position = SignalPlot.plt.settings.axisX.x2;
                        }
                        else
                        {
                            (obj as AxLine).position = SignalPlot.plt.settings.axisX.PixelToUnit(SignalPlot.plt.settings.axisX.UnitToPixel(pos) + delta);
                        }

                        SignalPlot.Render(false);
                    }

                    // Only the chosen cursor's stored position and label follow its line, but the
                    // distance and time span always use both.
                    if (arg.Control)
                    {
                        Cursors[1] = (obj as AxLine).position;
                        lblCursor2.Text = DistanceToString(Cursors[1]);
                    }
                    else
                    {
                        Cursors[0] = (obj as AxLine).position;
                        lblCursor1.Text = DistanceToString(Cursors[0]);
                    }
                    lblDistance.Text = DistanceToString(Math.Abs(Cursors[1] - Cursors[0]));
                    lblTimeSpan.Text = DistanceToTimeString(Math.Abs(Cursors[1] - Cursors[0]), (double)numUpDownVop.Value);
                    break;
                }
            }

            UpdateReturnLoss();
        }

        /// <summary>
        /// Three decimals with an m or ft suffix, following the Meter button.
        /// </summary>
        private string DistanceToString(double distance)
        {
            if (radioBtnMeter.Checked)
                return string.Format("{0:F3}m", distance);
            else
                return string.Format("{0:F3}ft", distance);
        }

        /// <summary>
        /// Recomputes the return-loss table for every curve at both cursors. Scatters are visited
        /// in plot order, so the k-th one uses Fileheaders[k - 1] and column k. Each level is a
        /// floored mean of raw counts minus the floored ground, and the loss is 20 * log10(|peak /
        /// cursor level|), clamped to 0 to 99.9. Example: a peak 4000 counts above ground and a
        /// cursor level of 400 give 20.0 dB, and equal levels give 0.0.
        /// </summary>
        private void UpdateReturnLoss()
        {
            int column = 1; // First column for cursor's description

            foreach (var obj in SignalPlot.plt.data.plotObjects)
            {
                if (obj is Scatter)
                {
                    // The peak level is the mean of three raw samples around MaxPoint, floored,
                    // minus the floored ground. The range check in LoadCaldelixFile keeps these indexes
                    // valid.
                    double peakValue = Fileheaders[column - 1].RawData[Fileheaders[column - 1].MaxPoint - 1]
                                        + Fileheaders[column - 1].RawData[Fileheaders[column - 1].MaxPoint]
                                        + Fileheaders[column - 1].RawData[Fileheaders[column - 1].MaxPoint + 1];
                    peakValue /= 3.0;
                    peakValue = Math.Floor(peakValue) - Math.Floor(Fileheaders[column - 1].Ground);

                    for (int i = 0; i < 2; i++)
                    {
                        // The cursor sample is the first one whose distance is at or past the
                        // cursor. A cursor beyond the last sample finds none, and that cell keeps
                        // its previous text.
                        int idx = Array.FindIndex((obj as Scatter).xs, x => x >= Cursors[i]);
                        if (idx > -1)
                        {
                            double cursorValue = 1.0;
                            // The first and last samples lack a neighbor, so they use the single
                            // raw value instead of the three-sample mean.
                            if (idx == 0 || idx == (obj as Scatter).ys.Length - 1)
                            {
                                cursorValue = Fileheaders[column - 1].RawData[idx];
                            }
                            else
                            {
                                cursorValue = Fileheaders[column - 1].RawData[idx-1]
                                                + Fileheaders[column - 1].RawData[idx]
                                                + Fileheaders[column - 1].RawData[idx+1];
                                cursorValue /= 3.0;
                            }
                            cursorValue = Math.Floor(cursorValue) - Math.Floor(Fileheaders[column - 1].Ground);
                            // A zero level becomes 1 so the ratio stays finite.
                            if (cursorValue == 0)
                                cursorValue = 1.0;

                            double coeff = 20.0 * Math.Log10(Math.Abs(peakValue / cursorValue));
                            if (coeff < 0.0)
                                coeff = 0.0;
                            else if (coeff >= 99.9)
                                coeff = 99.9;

                            (tlpReturnLoss.GetControlFromPosition(column, i) as Label).Text = Math.Round(coeff, 1).ToString("F1");
                        }
                    }

                    column++;
                }
            }
        }

        /// <summary>
        /// Brings all distances into line after a VOP or unit change. Each Scatter's x values are
        /// recomputed from its samples with the current VOP and unit. The cursor lines and the
        /// visible X range are multiplied by coeff, which keeps them on the same samples because
        /// distance is proportional to both VOP and the unit factor. Example: VOP 66 to 33 gives
        /// coeff 0.5, and a cursor at 100 m moves to 50 m.
        /// </summary>
        private void UpdateDistanceThings(double coeff)
        {
            int index = 0;
            foreach (var obj in SignalPlot.plt.data.plotObjects)
            {
                if (obj is Scatter)
                {
                    var ys = (obj as Scatter).ys;

                    (obj as Scatter).xs = GetDistanceAxis(Fileheaders[index].ZeroPoint, ys.Length, Fileheaders[index].Step, (double)numUpDownVop.Value);

                    index++;
                }
                else if (obj is AxLine)
                {
                    (obj as AxLine).position *= coeff;

                    if (((string)obj.style.tag).Equals(CursorTags[0]))
                    {
                        Cursors[0] = (obj as AxLine).position;
                        lblCursor1.Text = DistanceToString(Cursors[0]);
                    }
                    else
                    {
                        Cursors[1] = (obj as AxLine).position;
                        lblCursor2.Text = DistanceToString(Cursors[1]);
                    }
                }
            }

            {
                lblDistance.Text = DistanceToString(Math.Abs(Cursors[1] - Cursors[0]));
                lblTimeSpan.Text = DistanceToTimeString(Math.Abs(Cursors[1] - Cursors[0]), (double)numUpDownVop.Value);
            }

            // Adjust Axis
            SignalPlot.plt.settings.axisX.Set(SignalPlot.plt.settings.axisX.x1 * coeff, SignalPlot.plt.settings.axisX.x2 * coeff);
            // And re-render
            SignalPlot.Render(false);
        }

        #endregion

        #region Control Event

        /// <summary>
        /// Rescales by the ratio of the new VOP to the previous one, so 66 to 66.1 gives 1.0015.
        /// Update and DoEvents repaint the control with its new value before the slower redraw
        /// runs.
        /// </summary>
        private void numUpDownVop_ValueChanged(object sender, EventArgs e)
        {
            (sender as NumericUpDown).Update();
            Application.DoEvents();
            double coeff = (decimal.ToDouble(numUpDownVop.Value) / wasVop);
            wasVop = decimal.ToDouble(numUpDownVop.Value);

            UpdateDistanceThings(coeff);
        }

        private void numUpDownThreshold_ValueChanged(object sender, EventArgs e)
        {
        }

        #endregion

        #region Clipboard

        [DllImport("user32.dll")]
        private static extern bool OpenClipboard(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool EmptyClipboard();
        [DllImport("user32.dll")]
        private static extern IntPtr SetClipboardData(int uFormat, IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool CloseClipboard();
        [DllImport("gdi32.dll", EntryPoint = "CopyEnhMetaFileA")]
        private static extern IntPtr CopyEnhMetaFile(IntPtr hemfSrc, IntPtr hNULL);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteEnhMetaFile(IntPtr hemfSrc);

        /// <summary>
        /// Puts a copy of the metafile on the clipboard as an enhanced metafile. GetHenhmetafile
        /// hands out the handle and leaves mf unusable. The copy goes to the clipboard, which owns
        /// it once SetClipboardData succeeds, and the original handle is deleted here. Returns true
        /// only when SetClipboardData returns the copy's handle.
        /// </summary>
        private bool PutEnhMetafileOnClipboard(IntPtr hWnd, Metafile mf)
        {
            bool bResult = false;
            IntPtr hEMF, hEMF2;
            hEMF = mf.GetHenhmetafile(); // invalidates mf
            if (!hEMF.Equals(new IntPtr(0)))
            {
                hEMF2 = CopyEnhMetaFile(hEMF, new IntPtr(0));
                if (!hEMF2.Equals(new IntPtr(0)))
                {
                    if (OpenClipboard(hWnd))
                    {
                        if (EmptyClipboard())
                        {
                            IntPtr hRes = SetClipboardData(14 /*CF_ENHMETAFILE*/, hEMF2);
                            bResult = hRes.Equals(hEMF2);
                            CloseClipboard();
                        }
                    }
                }
                DeleteEnhMetaFile(hEMF);
            }
            return bResult;
        }

        /// <summary>
        /// Stretches the image to exactly the given size, ignoring its aspect ratio.
        /// </summary>
        private Image ResizeImage(Image image, int new_width, int new_height)
        {
            Bitmap new_image = new Bitmap(new_width, new_height);
            Graphics g = Graphics.FromImage(new_image);
            g.InterpolationMode = InterpolationMode.High;
            g.DrawImage(image, 0, 0, new_width, new_height);
            return new_image;
        }

        /// <summary>
        /// Fits the whole source into the bounds on a white background, keeping its aspect ratio
        /// and centering it. A source at least as wide as it is tall is scaled to the width: 800 x
        /// 400 into 400 x 400 scales by 0.5 to 400 x 200, drawn at y = 100. A taller source is
        /// scaled to the height and centered horizontally.
        /// </summary>
        public Image ResizeImage2(Image source, RectangleF destinationBounds)
        {
            var sourceBounds = new RectangleF(0, 0, source.Width, source.Height);
            var scaledImage = new Bitmap((int)destinationBounds.Width, (int)destinationBounds.Height);

            using (var gr = Graphics.FromImage(scaledImage))
            {
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gr.FillRectangle(new SolidBrush(Color.White), destinationBounds);
                float xRatio = (float)source.Width / (float)source.Height;
                if (xRatio >= 1) // Wide rectangle
                {
                    float scale = destinationBounds.Width / sourceBounds.Width;

                    float src_height = sourceBounds.Height * scale;
                    float want = destinationBounds.Height - src_height;

                    gr.DrawImage(source, 0, (want) / 2f, destinationBounds.Width, src_height);
                    return scaledImage;
                }
                else
                {
                    float scale = destinationBounds.Height / sourceBounds.Height;

                    float src_width = sourceBounds.Width * scale;
                    float want = destinationBounds.Width - src_width;

                    gr.DrawImage(source, (want) / 2f, 0, src_width, destinationBounds.Height);
                    return scaledImage;
                }
            }
        }

        /// <summary>
        /// The placeholder marker searched for in the report templates, so "Plot" becomes
        /// &lt;#$Plot$#&gt;.
        /// </summary>
        private string FormatRtfKeyword(string key)
        {
            return "<#$" + key + "$#>";
        }

        /// <summary>
        /// Builds an RTF report in a hidden rich text box for printDocument. The body template from
        /// Report\Tpl_Body.tpl, relative to the working folder, gets the file name and time. The
        /// plot is pasted over its marker as an enhanced metafile, followed by the colored legend,
        /// VOP, unit, cursor distances and losses, and then one filled detail template per file is
        /// appended. The clipboard carries the metafile, the user texts and each detail block, so
        /// its contents are replaced while this runs.
        /// </summary>
        public void CreatePrintDocument()
        {
            // Ready for clipboard
            try
            {
                // A single space replaces the clipboard's contents. A failure, for example while
                // another program holds the clipboard, is ignored.
                Clipboard.SetText(" ");
            }
            catch
            {
            }

            RichTextBox5 rb = new RichTextBox5();

            rb.LoadFile("Report\\Tpl_Body.tpl");

            // A .btrx report names the workspace file, and a .caldelix report names the first
            // loaded file.
            string targetFilename = FileExtension == ".btrx" ? BtrxFilename : Filenames[0];

            var fi = new FileInfo(targetFilename);
            rb.Rtf = rb.Rtf.Replace(FormatRtfKeyword("Filename"), Path.GetFileName(targetFilename))
                           .Replace(FormatRtfKeyword("FileTime"), fi.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture));


            int width = FormMain.PrintDocumentSize.Width
                        - FormMain.PrintDocumentMargin.Left
                        - FormMain.PrintDocumentMargin.Right
                        - 20; // pt
            int height = 300; // pt
            Graphics g = this.CreateGraphics();
            float dpiX = g.DpiX;
            float dpiY = g.DpiY;
            IntPtr hdc = g.GetHdc();
            // This first metafile is made only to compare its resolution with the screen's. The
            // ratios scale the second metafile and the plot size: a 96 dpi screen with a 192 dpi
            // metafile reference gives 2, doubling both.
            Metafile mf1 = new Metafile(CaptureFilename, hdc, new Rectangle(0, 0, width, height), MetafileFrameUnit.Pixel);
            MetafileHeader mfHdr = mf1.GetMetafileHeader();
            dpiX = mfHdr.DpiX / dpiX;
            dpiY = mfHdr.DpiY / dpiY;
            mf1.Dispose();
            mf1 = null;

            Application.DoEvents(); // ThreadSleep

            Metafile mf = new Metafile(CaptureFilename, hdc, new Rectangle(0, 0, (int)(width * dpiX), (int)(height * dpiY)), MetafileFrameUnit.Pixel);
            Graphics m = Graphics.FromImage(mf);

            // The plot is rendered at the metafile size for the capture, and Render(true) below
            // restores it for the screen.
            SignalPlot.plt.settings.Resize((int)(width * dpiX), (int)(height * dpiY));

            Bitmap b = SignalPlot.plt.figure.GetBitmap(true);
            m.DrawImage(b, 0, 0);
            m.Dispose();
            b = null;

            PutEnhMetafileOnClipboard(this.Handle, mf);

            // The search starts at the caret, and the pasted metafile replaces the marker. Any
            // marker left over is removed by the Replace that follows.
            rb.Select(rb.Text.IndexOf(FormatRtfKeyword("Plot"), rb.SelectionStart), FormatRtfKeyword("Plot").Length);
            rb.Paste();

            rb.Rtf = rb.Rtf.Replace(FormatRtfKeyword("Plot"), "");

            SignalPlot.Render(true);

            g.ReleaseHdc(hdc);
            g.Dispose();

            try
            {
                Clipboard.SetText(" ");
                Thread.Sleep(1);
            }
            catch
            {
            }

            var desc = string.Empty;
            // One legend line per file, joined with RTF paragraph breaks. Each line is then found
            // in order from the caret and colored like its curve.
            for (int i = 0; i < FileInfos.Count; i++)
            {
                if (i > 0)
                {
                    desc += @"\par" + Environment.NewLine;
                }

                desc += "--- " + FileInfos[i].Name;
            }

            rb.Rtf = rb.Rtf.Replace(FormatRtfKeyword("Legend"), desc)
                            .Replace(FormatRtfKeyword("MasterVop"), numUpDownVop.Value.ToString("F2"))
                            .Replace(FormatRtfKeyword("DistUnit"), radioBtnMeter.Checked ? "m" : "ft")
                            .Replace(FormatRtfKeyword("C1Dist"), Cursors[0].ToString("F3"))
                            .Replace(FormatRtfKeyword("C2Dist"), Cursors[1].ToString("F3"));

            for (int i = 0; i < FileInfos.Count; i++)
            {
                string loc_text = "--- " + FileInfos[i].Name;
                rb.Select(rb.Text.IndexOf(loc_text, rb.SelectionStart), loc_text.Length);
                rb.SelectionColor = PlotColors[i];
            }

            var locCursor1 = string.Empty;
            var locCursor2 = string.Empty;
            for (int i = 0; i < FileInfos.Count; i++)
            {
                if (i > 0)
                {
                    locCursor1 += " ";
                    locCursor2 += " ";
                }

                // The return-loss cells of all files are joined with spaces, row 0 for cursor 1
                // and row 1 for cursor 2.
                locCursor1 += (tlpReturnLoss.GetControlFromPosition(i + 1, 0) as Label).Text;
                locCursor2 += (tlpReturnLoss.GetControlFromPosition(i + 1, 1) as Label).Text;
            }

            rb.Rtf = rb.Rtf.Replace(FormatRtfKeyword("C1Loss"), locCursor1)
                            .Replace(FormatRtfKeyword("C2Loss"), locCursor2)
                            .Replace(FormatRtfKeyword("Distance"), lblDistance.Text)
                            .Replace(FormatRtfKeyword("DeltaT"), lblTimeSpan.Text.Split(' ')[1]);

            // One detail block per file, filled in a temporary box and appended through the
            // clipboard as RTF. Model, UID, date, time, pulse, VOP and impedance are replaced
            // directly in the RTF string, with invariant date formats.
            for (int i = 0; i < FileInfos.Count; i++)
            {
                // Create new temporary textbox for Image Clipboard
                RichTextBox5 rbDetail = new RichTextBox5();
                rbDetail.LoadFile("Report\\Tpl_Detail.tpl");

                rbDetail.Select(rbDetail.Text.IndexOf(FormatRtfKeyword("WaveName"), rbDetail.SelectionStart), FormatRtfKeyword("WaveName").Length);
                rbDetail.SelectionColor = PlotColors[i];

                rbDetail.Rtf = rbDetail.Rtf.Replace(FormatRtfKeyword("WaveName"), FileInfos[i].Name)
                                .Replace(FormatRtfKeyword("Model"), Fileheaders[i].Modelname)
                                .Replace(FormatRtfKeyword("UID"), Fileheaders[i].Uid.ToString("X8"))
                                .Replace(FormatRtfKeyword("Date"), Fileheaders[i].Filetime.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture))  // Use Invariant to make sure to wite ASCii.
                                .Replace(FormatRtfKeyword("Time"), Fileheaders[i].Filetime.ToString("HH:mm:ss", CultureInfo.InvariantCulture))
                                .Replace(FormatRtfKeyword("Pulse"), (Fileheaders[i].Pulse >= 1000) ? string.Format("{0:F0}us", Fileheaders[i].Pulse / 1000) 
                                                                    : (Fileheaders[i].Pulse >= 1) ? string.Format("{0:F0}ns", Fileheaders[i].Pulse)
                                                                    : string.Format("{0:F0}ps", Fileheaders[i].Pulse * 1000))
                                .Replace(FormatRtfKeyword("Vop"), Fileheaders[i].Vop.ToString("F1"))
                                .Replace(FormatRtfKeyword("OutZ"), Fileheaders[i].Zo.ToString());

                // The four user texts are pasted as Unicode text over their markers instead of
                // being spliced into the RTF string, so braces or backslashes in them come out as
                // typed. Clipboard.SetText rejects an empty string, so an empty text is replaced
                // by one space.
                Clipboard.SetText(FileInfos[i].TxtOperator.Text.Length > 0 ? FileInfos[i].TxtOperator.Text : " ");
                rbDetail.Select(rbDetail.Text.IndexOf(FormatRtfKeyword("Operator"), rbDetail.SelectionStart), FormatRtfKeyword("Operator").Length);
                rbDetail.Paste(DataFormats.GetFormat(DataFormats.UnicodeText));
                
                Clipboard.SetText(FileInfos[i].TxtLocation.Text.Length > 0 ? FileInfos[i].TxtLocation.Text : " ");
                rbDetail.Select(rbDetail.Text.IndexOf(FormatRtfKeyword("Location"), rbDetail.SelectionStart), FormatRtfKeyword("Location").Length);
                rbDetail.Paste(DataFormats.GetFormat(DataFormats.UnicodeText));

                Clipboard.SetText(FileInfos[i].TxtTag.Text.Length > 0 ? FileInfos[i].TxtTag.Text : " ");
                rbDetail.Select(rbDetail.Text.IndexOf(FormatRtfKeyword("Tag"), rbDetail.SelectionStart), FormatRtfKeyword("Tag").Length);
                rbDetail.Paste(DataFormats.GetFormat(DataFormats.UnicodeText));

                Clipboard.SetText(FileInfos[i].TxtNote.Text.Length > 0 ? FileInfos[i].TxtNote.Text : " ");
                rbDetail.Select(rbDetail.Text.IndexOf(FormatRtfKeyword("Note"), rbDetail.SelectionStart), FormatRtfKeyword("Note").Length);
                rbDetail.Paste(DataFormats.GetFormat(DataFormats.UnicodeText));

                rbDetail.SelectAll();
                rbDetail.Copy();

                // A caret position past the end of the text moves to the end, so each block is
                // pasted after the previous one.
                rb.SelectionStart = rb.Rtf.Length; // Paste on the last
                rb.Paste(DataFormats.GetFormat(DataFormats.Rtf));

                rbDetail.Dispose();

                // refresh images
                Application.DoEvents(); // Issue
                try
                {
                    Clipboard.SetText(" ");
                    Thread.Sleep(1);
                }
                catch
                {
                }
            }

            printDocument = new RichTextBoxDocument(rb);

            Application.DoEvents(); // Issue
            try
            {
                Thread.Sleep(1);
            }
            catch
            {
            }

            printDocument.Header = "WaveMate Report\t\tBRIVOFEN Inc. (http://www.brivofen.example)";
            printDocument.Footer = string.Format("{0}\t{1}\tPage [page] of [pages]", DateTime.Today.ToShortDateString(), DateTime.Now.ToShortTimeString());
        }

        /// <summary>
        /// Prepares the GDI+ report: a new PrintDocument drawn by PrintDocument2_PrintPage, with
        /// paging reset so the next print starts on page 0 with the first file.
        /// </summary>
        public void CreatePrintDocument2()
        {
            printDocument2 = new PrintDocument();
            printDocument2.PrintPage += new PrintPageEventHandler(PrintDocument2_PrintPage);
            PageIndex = 0;
            LastFileInfoIndex = 0;
        }

        /// <summary>
        /// Paging state kept between PrintPage calls: the page being drawn and the first file that
        /// has not been printed yet.
        /// </summary>
        int PageIndex = 0;
        int LastFileInfoIndex = 0;
        /// <summary>
        /// Draws one report page. Every page gets a header and footer, and page 0 also gets the
        /// source box, plot, legend and cursor table. File blocks follow from LastFileInfoIndex.
        /// When the next block would cross the bottom margin less 10, the index and page are stored
        /// and HasMorePages requests another call. A block that still does not fit at the top of a
        /// continuation page is cut to the space left.
        /// </summary>
        private void PrintDocument2_PrintPage(object sender, PrintPageEventArgs e)
        {
            // posRight holds a width, not an x coordinate: rectangles use it as their width
            // starting from posLeft.
            int posLeft = e.MarginBounds.Left + 1;
            int posRight = e.MarginBounds.Width - 2;

            int posX = 0;
            int posY = 0;
            int posSizeW = 0;
            int posSizeH = 0;

            Pen lpnBorder = new Pen(Color.FromArgb(191, 191, 191), 2);
            Pen lpnLegend = new Pen(Color.Black, 0.5f);
            SolidBrush spbFill = new SolidBrush(Color.FromArgb(242, 242, 242));
            Font fntDefault = new Font("Segoe UI", 10, FontStyle.Regular);
            Font fntBold = new Font("Segoe UI", 10, FontStyle.Bold);
            e.Graphics.TextRenderingHint = TextRenderingHint.AntiAlias;

            int defSpacingR = 40;
            Font fntSmallRpt = new Font("Segoe UI", 9, FontStyle.Bold);

            var asmb = new AssyInfo();
            string headerText = Assembly.GetExecutingAssembly().GetName().Name + " " + UIStrings.GetString("FrmTdr_LblReport", "Report") + "\t\t" + asmb.Company + " (" + asmb.Website + ")";
            // Tabs split each text into left, center and right parts for RenderHeaderFooter. Dates
            // use the configured localization culture.
            string footerText = string.Format("{0}\t{1}\t{2} {3}", 
                    DateTime.Today.ToString("d", new CultureInfo(Settings.Default.Localization)),
                    DateTime.Now.ToString("t", new CultureInfo(Settings.Default.Localization)),
                    UIStrings.GetString("FrmTdr_RptPage", "Page"), PageIndex + 1);

            // The header band runs from the page top to the top margin with a rule under it, and
            // its text area reaches 40 units lower. The footer band runs from the bottom margin to
            // the page bottom with a rule above it, and its text area is 40 units shorter.
            var rec = e.MarginBounds; // Page Header
            rec.Y = 0;
            rec.Height = e.MarginBounds.Top;
            e.Graphics.DrawLine(Pens.Black, rec.Left, rec.Bottom, rec.Right, rec.Bottom);
            rec.Height += defSpacingR;
            RenderHeaderFooter(e, headerText, fntSmallRpt, rec);
            rec = e.MarginBounds; // Top of Page Footer
            rec.Y = rec.Bottom;
            rec.Height = e.PageBounds.Bottom - rec.Y;
            e.Graphics.DrawLine(Pens.Black, rec.Left, rec.Top, rec.Right, rec.Top);
            rec.Height -= defSpacingR;
            RenderHeaderFooter(e, footerText, fntSmallRpt, rec);

            if (PageIndex == 0)
            {
                // SignalPlot
                var recFill = e.MarginBounds;
                Rectangle mrecFill = new Rectangle(posLeft, recFill.Top + 1, posRight, 56); // Name, Date
                e.Graphics.DrawRectangle(lpnBorder, mrecFill);
                e.Graphics.FillRectangle(spbFill, mrecFill);
                rec = e.MarginBounds;
                rec.Y = 0;
                rec.Height = e.MarginBounds.Top;
                e.Graphics.DrawLine(Pens.Black, rec.Left, rec.Bottom, rec.Right, rec.Bottom); //top line

                string sourcefilename = FileExtension == ".btrx" ? BtrxFilename : Filenames[0];

                var fi = new FileInfo(sourcefilename);
                rec = e.MarginBounds;
                rec.Y = e.MarginBounds.Top + 8;
                rec.X += 6;
                string extractedFileString = UIStrings.GetString("FrmTdr_RptExtractedFile", "Extracted File") + ": " + Path.GetFileName(sourcefilename);
                string fileTimeString = UIStrings.GetString("FrmTdr_RptDateTime", "File Date/Time") + ": " + fi.LastWriteTime.ToString("G", new CultureInfo(Settings.Default.Localization));
                e.Graphics.DrawString(extractedFileString, fntDefault, Brushes.Black, rec.X, rec.Y);
                rec.Y += defSpacingR - 19;
                e.Graphics.DrawString(fileTimeString, fntDefault, Brushes.Black, rec.X, rec.Y);

                // The plot is rendered at the printed rectangle's size for the page, and
                // Render(true) afterwards restores the on-screen version.
                posY = e.MarginBounds.Top + 90;
                posSizeW = 308;

                rec = new Rectangle(posLeft, posY, posRight, posSizeW);

                e.Graphics.DrawRectangle(lpnBorder, rec);
                SignalPlot.plt.settings.Resize(rec.Width, rec.Height);
                Bitmap b = SignalPlot.plt.figure.GetBitmap(true);
                e.Graphics.DrawImage(b, rec.X, rec.Y, rec.Width, rec.Height);
                posLeft -= 1;
                posRight += 2;

                SignalPlot.Render(true); // original
                posY += posSizeW + 31;

                // Common Legend
                posSizeW = 30;
                rec = new Rectangle(posLeft, posY, posRight, posSizeW);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                e.Graphics.DrawString(UIStrings.GetString("FrmTdr_RptLegend", "Waveform Legend"), fntBold, Brushes.Black, posLeft + 6, posY + 5);
                posY += posSizeW;

                // Legend box height is 34 for one file plus 19 per extra file, so three files give
                // 72.
                posSizeW = 34 + ((FileInfos.Count > 0) ? (FileInfos.Count - 1) * 19 : 0);
                rec = new Rectangle(posLeft, posY, posRight, posSizeW);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                for (int i = 0; i < FileInfos.Count; i++)
                {
                    e.Graphics.DrawString("--- " + FileInfos[i].Name, fntDefault, new SolidBrush(PlotColors[i]), posLeft + 6, posY + 8 + i * 19);
                }
                posY += posSizeW + 16;

                // grp 1
                posSizeW = 30;
                rec = new Rectangle(posLeft, posY, posRight, posSizeW);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                var grp1Rec = new Rectangle(posLeft + 6, posY + 5, posRight - 12, posSizeW - 10);
                RenderPart(e, UIStrings.GetString("FrmTdr_RptCursorInfo", "Cursor Information"), fntBold, Brushes.Black, grp1Rec, StringAlignment.Near);
                RenderPart(e, "[VOP: " + numUpDownVop.Value.ToString("F2") + "%]", fntBold, Brushes.Black, grp1Rec, StringAlignment.Far);
                posX = posLeft;
                posY += posSizeW;
                posSizeW = 78;

                posSizeH = 58;
                rec = new Rectangle(posX, posY, posSizeW, posSizeH);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                RenderPart(e, UIStrings.GetString("FrmTdr_Cursor", "Cursor") + " 1", fntBold, Brushes.Red, rec, StringAlignment.Center);
                rec = new Rectangle(posX, posY + posSizeH, posSizeW, posSizeH);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                RenderPart(e, UIStrings.GetString("FrmTdr_Cursor", "Cursor") + " 2", fntBold, Brushes.Blue, rec, StringAlignment.Center);


                // grp 3
                string strReturnLossC1 = string.Empty;
                string strReturnLossC2 = string.Empty;
                for (int i = 0; i < FileInfos.Count; i++)
                {
                    if (i > 0)
                    {
                        strReturnLossC1 += " ";
                        strReturnLossC2 += " ";
                    }

                    strReturnLossC1 += (tlpReturnLoss.GetControlFromPosition(i + 1, 0) as Label).Text;
                    strReturnLossC2 += (tlpReturnLoss.GetControlFromPosition(i + 1, 1) as Label).Text;
                }
                posX += posSizeW;

                posSizeW = 140;
                posSizeH = 29;
                rec = new Rectangle(posX, posY, posSizeW, posSizeH);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                RenderPart(e, UIStrings.GetString("FrmTdr_LblDistance", "Distance") + " [" + (radioBtnMeter.Checked ? "m" : "ft") + "]", fntDefault, Brushes.Black, rec, StringAlignment.Center);
                rec = new Rectangle(posX, posY + posSizeH, posSizeW, posSizeH);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                RenderPart(e, Cursors[0].ToString("F3"), fntDefault, Brushes.Black, rec, StringAlignment.Center);
                rec = new Rectangle(posX + posSizeW, posY, posSizeW, posSizeH);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                RenderPart(e, UIStrings.GetString("FrmTdr_LblReturnLoss", "Return Loss") + " [dBRL]", fntDefault, Brushes.Black, rec, StringAlignment.Center);
                rec = new Rectangle(posX + posSizeW, posY + posSizeH, posSizeW, posSizeH);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                RenderPart(e, strReturnLossC1, fntDefault, Brushes.Black, rec, StringAlignment.Center);

                posY += posSizeH * 2;
                rec = new Rectangle(posX, posY, posSizeW, posSizeH);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                RenderPart(e, UIStrings.GetString("FrmTdr_LblDistance", "Distance") + " [" + (radioBtnMeter.Checked ? "m" : "ft") + "]", fntDefault, Brushes.Black, rec, StringAlignment.Center);
                rec = new Rectangle(posX, posY + posSizeH, posSizeW, posSizeH);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                RenderPart(e, Cursors[1].ToString("F3"), fntDefault, Brushes.Black, rec, StringAlignment.Center);
                rec = new Rectangle(posX + posSizeW, posY, posSizeW, posSizeH);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                RenderPart(e, UIStrings.GetString("FrmTdr_LblReturnLoss", "Return Loss") + " [dBRL]", fntDefault, Brushes.Black, rec, StringAlignment.Center);
                rec = new Rectangle(posX + posSizeW, posY + posSizeH, posSizeW, posSizeH);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                RenderPart(e, strReturnLossC2, fntDefault, Brushes.Black, rec, StringAlignment.Center);

                // grp2
                posX += posSizeW * 2;
                posY -= posSizeH * 2;
                rec = new Rectangle(posX, posY, posLeft + posRight - posX, posSizeH * 4);
                e.Graphics.DrawRectangle(lpnLegend, rec);
                var rect = new Rectangle(posX, posY + 7, posLeft + posRight - posX, 80);
                RenderPart(e, lblDistance.Text, new Font("Segoe UI", 25f, FontStyle.Bold), Brushes.Black, rect, StringAlignment.Center);
                rect = new Rectangle(posX, posY + 54, posLeft + posRight - posX, 50);
                RenderPart(e, lblTimeSpan.Text, new Font("Segoe UI", 11, FontStyle.Regular), Brushes.Black, rect, StringAlignment.Center);
            }

            // ========================================================================================
            //     Report - Waveform Information
            // ========================================================================================

            if (PageIndex == 0)
                posY += posSizeH * 4 + 31;
            else
                posY = e.MarginBounds.Top + 31;
            // On page 0 the file blocks start below the cursor tables, and on later pages 31 below
            // the top margin. Each block is a 30-high title bar over a 160-wide fixed column and a
            // measured right column.
            posSizeH = 30;
            posSizeW = 160;

            var fmt = new StringFormat();
            fmt.Alignment = StringAlignment.Near;
            fmt.LineAlignment = StringAlignment.Near;
            string str = "";
            int interval = 13;
            int gapSpacing = 10;
            int blockHeight = 0;
            // Height of the left column: seven lines of font height plus 13 each, and 11 of
            // padding. With an 18-unit font that is 7 * 31 + 11 = 228. The block takes the taller
            // of this and the measured right column.
            int backHeight = (fntDefault.Height + interval) * 7 + 11;
            int size_h = 0;
            int overflow_pixel = 0;
            for (int i = LastFileInfoIndex; i < FileInfos.Count; i++)
            {

                size_h = (int)GetHeightOfFileInfo(e, FileInfos[i], fntDefault, fmt, posRight - posSizeW - 12) + 20 + 4;
                blockHeight = (backHeight > size_h) ? backHeight : size_h;

                // Positive when the block's bottom would pass the bottom margin less 10.
                overflow_pixel = ((posY + posSizeH) + blockHeight) - ((e.MarginBounds.Top + e.MarginBounds.Height) - 10);
                if (overflow_pixel > 0) // NOT_ENOUGH_1
                {
                    // A block that already starts a continuation page cannot move further, so it
                    // is cut to the space left. Any other block moves to the next page, and this
                    // call ends.
                    if (PageIndex > 0 && i == LastFileInfoIndex) // overflow first page
                    {
                        blockHeight = ((e.MarginBounds.Top + e.MarginBounds.Height) - 10) - (posY + posSizeH);
                    }
                    else
                    {
                        LastFileInfoIndex = i; // FileInfos[i] derived
                        PageIndex++;
                        e.HasMorePages = true;
                        return;
                    }
                }

                rec = new Rectangle(posLeft, posY, posRight, posSizeH);
                e.Graphics.DrawRectangle(lpnBorder, rec);
                e.Graphics.FillRectangle(spbFill, rec);
                e.Graphics.DrawString(FileInfos[i].Name, fntBold, new SolidBrush(PlotColors[i]), posLeft + 6, posY + 5);

                rec = new Rectangle(posLeft, posY + posSizeH, posSizeW, blockHeight); // FileInfos[i] is derived
                e.Graphics.DrawRectangle(lpnBorder, rec);
                e.Graphics.FillRectangle(new SolidBrush(Color.White), rec);
                str = UIStrings.GetString("FrmTdr_LblModel", "Model") + ": " + Fileheaders[i].Modelname;
                var frec = new Rectangle(posLeft + 6, posY + posSizeH + 11, posSizeW - 12, fntDefault.Height); // varies with fonts
                e.Graphics.DrawString(str, fntDefault, Brushes.Black, frec, fmt);

                frec.Y += frec.Height + interval;
                str = UIStrings.GetString("FrmTdr_LblUID", "UID") + ": " + Fileheaders[i].Uid.ToString("X8");
                e.Graphics.DrawString(str, fntDefault, Brushes.Black, frec, fmt);

                frec.Y += frec.Height + interval;
                str = UIStrings.GetString("FrmTdr_LblDate", "Date") + ": " + Fileheaders[i].Filetime.ToString("d", new CultureInfo(Settings.Default.Localization));
                e.Graphics.DrawString(str, fntDefault, Brushes.Black, frec, fmt);

                frec.Y += frec.Height + interval;
                str = UIStrings.GetString("FrmTdr_LblTime", "Time") + ": " + Fileheaders[i].Filetime.ToString("T", new CultureInfo(Settings.Default.Localization));
                e.Graphics.DrawString(str, fntDefault, Brushes.Black, frec, fmt);

                frec.Y += frec.Height + interval;
                str = UIStrings.GetString("FrmTdr_LblPulseWidth", "Pulse") + ": " + 
                        ((Fileheaders[i].Pulse >= 1000) ? string.Format("{0:F0}us", Fileheaders[i].Pulse / 1000) 
                                                        : (Fileheaders[i].Pulse >= 1) ? string.Format("{0:F0}ns", Fileheaders[i].Pulse) 
                                                        : string.Format("{0:F0}ps", Fileheaders[i].Pulse * 1000));
                e.Graphics.DrawString(str, fntDefault, Brushes.Black, frec, fmt);

                frec.Y += frec.Height + interval;
                str = "VOP: " + Fileheaders[i].Vop.ToString("F2") + "%";
                e.Graphics.DrawString(str, fntDefault, Brushes.Black, frec, fmt);

                frec.Y += frec.Height + interval;
                str = UIStrings.GetString("FrmTdr_LblOutZ", "Out Z") + ": " + Fileheaders[i].Zo.ToString() + "Ohm";
                e.Graphics.DrawString(str, fntDefault, Brushes.Black, frec, fmt);

                rec = new Rectangle(posLeft + posSizeW, posY + posSizeH, posRight - posSizeW, blockHeight);
                e.Graphics.DrawRectangle(lpnBorder, rec);
                e.Graphics.FillRectangle(new SolidBrush(Color.White), rec);
                str = UIStrings.GetString("FrmTdr_LblOperator", "Operator") + ": " + FileInfos[i].TxtOperator.Text;
                var size = e.Graphics.MeasureString(str, fntDefault, posRight - posSizeW - 12, fmt);
                frec = new Rectangle(posLeft + posSizeW + 6, posY + posSizeH + 10, posRight - posSizeW - 12, (int)size.Height + 1);
                e.Graphics.DrawString(str, fntDefault, Brushes.Black, frec, fmt);

                frec.Y += frec.Height + gapSpacing;
                str = UIStrings.GetString("FrmTdr_LblLocation", "Location") + ": " + FileInfos[i].TxtLocation.Text;
                size = e.Graphics.MeasureString(str, fntDefault, posRight - posSizeW - 12, fmt);
                frec.Height = (int)size.Height + 1;
                e.Graphics.DrawString(str, fntDefault, Brushes.Black, frec, fmt);

                frec.Y += frec.Height + gapSpacing;
                str = UIStrings.GetString("FrmTdr_LblTag", "Tag") + ": " + FileInfos[i].TxtTag.Text;
                size = e.Graphics.MeasureString(str, fntDefault, posRight - posSizeW - 12, fmt);
                frec.Height = (int)size.Height + 1;
                e.Graphics.DrawString(str, fntDefault, Brushes.Black, frec, fmt);

                frec.Y += frec.Height + gapSpacing;
                str = UIStrings.GetString("FrmTdr_LblNote", "Note") + ": " + FileInfos[i].TxtNote.Text;
                size = e.Graphics.MeasureString(str, fntDefault, posRight - posSizeW - 12, fmt);
                // When the block was cut, the note's drawing height shrinks by the overflow so the
                // note stays inside the block.
                if (overflow_pixel > 0 && size.Height >= overflow_pixel)
                {
                    size.Height -= overflow_pixel;
                }
                frec.Height = (int)size.Height + 1;
                e.Graphics.DrawString(str, fntDefault, Brushes.Black, frec, fmt);

                posY += posSizeH + blockHeight + 31;
            }

            e.HasMorePages = false;
        }

        /// <summary>
        /// Sums the measured heights of the Operator, Location, Tag and Note lines at the right
        /// column's width, plus 10 after each of the first three. These are the same lines the page
        /// draws in that column.
        /// </summary>
        private float GetHeightOfFileInfo(PrintPageEventArgs e, TdrFileInfo info, Font font, StringFormat fmt, int width)
        {
            float height = 0.0f; // Margin 10
            height += e.Graphics.MeasureString(UIStrings.GetString("FrmTdr_LblOperator", "Operator") + ": " + info.TxtOperator.Text, font, width, fmt).Height + 10.0f;
            height += e.Graphics.MeasureString(UIStrings.GetString("FrmTdr_LblLocation", "Location") + ": " + info.TxtLocation.Text, font, width, fmt).Height + 10.0f;
            height += e.Graphics.MeasureString(UIStrings.GetString("FrmTdr_LblTag", "Tag") + ": " + info.TxtTag.Text, font, width, fmt).Height + 10.0f;
            height += e.Graphics.MeasureString(UIStrings.GetString("FrmTdr_LblNote", "Note") + ": " + info.TxtNote.Text, font, width, fmt).Height;

            return height;
        }

        /// <summary>
        /// Splits text at tabs and draws up to three parts in the same rectangle, aligned left,
        /// centered and right. Any further parts are ignored.
        /// </summary>
        private void RenderHeaderFooter(PrintPageEventArgs e, string text, Font font, Rectangle rc)
        {
            string[] parts = text.Split('\t');
            if (parts.Length > 0)
                RenderPart(e, parts[0], font, Brushes.Black, rc, StringAlignment.Near);

            if (parts.Length > 1)
                RenderPart(e, parts[1], font, Brushes.Black, rc, StringAlignment.Center);

            if (parts.Length > 2)
                RenderPart(e, parts[2], font, Brushes.Black, rc, StringAlignment.Far);
        }

        /// <summary>
        /// Draws text in rc with the given horizontal alignment, centered vertically.
        /// </summary>
        private void RenderPart(PrintPageEventArgs e, string text, Font font, Brush brush, Rectangle rc, StringAlignment align)
        {
            StringFormat sf = new StringFormat();
            sf.Alignment = align;
            sf.LineAlignment = StringAlignment.Center;
            e.Graphics.DrawString(text, font, brush, rc, sf);
        }

        #endregion

        /// <summary>
        /// Owner-draws each tab header filled with its curve's color, which works because tab i
        /// holds file i. The text is drawn in white offset by one pixel, then a border, and a focus
        /// rectangle when the tab is selected.
        /// </summary>
        private void tabControl1_DrawItem(Object sender, DrawItemEventArgs e)
        {
            TabControl tc = (TabControl)sender;
            TabPage tb = tc.TabPages[e.Index];

            using (Brush fill_brush = new SolidBrush(PlotColors[e.Index]))
            {
                Rectangle Item_Rect = e.Bounds;

                // Fill the background in the plot color
                e.Graphics.FillRectangle(fill_brush, e.Bounds);

                // Now rerender the tab header text to fix the RightToLeft issue
                Item_Rect.Offset(1, 1);
                TextRenderer.DrawText(e.Graphics, tb.Text, tb.Font, Item_Rect, Color.White);

                // Now draw the borders around each tab header
                Item_Rect = e.Bounds;
                Item_Rect.Offset(0, 1);
                Item_Rect.Inflate(0, -1);

                using (Pen border_pen = new Pen(SystemColors.ControlDark))
                {
                    e.Graphics.DrawRectangle(border_pen, Item_Rect);
                }

                // Draw a focus rectangle when the user selects a control
                if (e.State == DrawItemState.Selected)
                    e.DrawFocusRectangle();
            }
        }

        /// <summary>
        /// Focuses the plot so arrow keys reach it, and resends this form's modified state so the
        /// main window's save controls match the active document.
        /// </summary>
        private void FormTdr_Activated(object sender, EventArgs e)
        {
            SignalPlot.FocusPlot();
            ManageSaveControls(FileNeedToSave);
        }

        #region Constructor/Destructor

        /// <summary>
        /// Releases the plot and clears the lists after the form has closed. The temp files were
        /// already removed in FormTdr_FormClosing.
        /// </summary>
        private void FormTdr_FormClosed(object sender, FormClosedEventArgs e)
        {
            SignalPlot.Dispose();
            Filenames.Clear();
            Fileheaders.Clear();
            Filetabs.Clear();
            FileInfos.Clear();

            Dispose();
            Application.DoEvents();
        }

        #endregion

        #region Localization

        /// <summary>
        /// Relabels the designer controls from the string table, with English fallbacks.
        /// </summary>
        private void ChangeLocalizationControls()
        {
            radioBtnMeter.Text = UIStrings.GetString("FrmTdr_Meter", "Meter");
            radioBtnFeet.Text = UIStrings.GetString("FrmTdr_Feet", "Feet");

            lblDistCursor1.Text = UIStrings.GetString("FrmTdr_Cursor", "Cursor") + " 1 :";
            lblDistCursor2.Text = UIStrings.GetString("FrmTdr_Cursor", "Cursor") + " 2 :";

            lblRlCursor1.Text = UIStrings.GetString("FrmTdr_Cursor", "Cursor") + " 1";
            lblRlCursor2.Text = UIStrings.GetString("FrmTdr_Cursor", "Cursor") + " 2";

            lblTitleReturnLoss.Text = UIStrings.GetString("FrmTdr_LblReturnLoss", "Return Loss");
            lblTitleThreshold.Text = UIStrings.GetString("FrmTdr_LblThreshold", "Threshold") + " (%)";
            btnSearch.Text = UIStrings.GetString("FrmTdr_BtnSearch", "Search");
        }

        /// <summary>
        /// Relabels everything after a language change: each info control, each info text rebuilt
        /// from its header, the designer labels and the plot tooltip. The null checks cover a form
        /// whose constructor returned before the lists were created.
        /// </summary>
        public void ChangeLocalization()
        {
            if (FileInfos != null)
            {
                foreach (var info in FileInfos)
                {
                    info.ChangeLocalization();
                }
            }

            if (Fileheaders != null)
            {
                foreach (var header in Fileheaders)
                {
                    LoadFileInfo(header);
                }
            }

            ChangeLocalizationControls();
            SignalPlot.SetToolTip(MakePlotTip());
        }

        #endregion
    }
}
