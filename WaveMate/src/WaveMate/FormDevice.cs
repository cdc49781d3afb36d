/*
 * Runs a one-second polling loop that finds the USB device, checks its driver, handshakes and
 * requests the device's file list, then downloads the rows the user checks into DownloadDirectory.
 * tmrLoop_Tick advances currentStep, and WndProc sets UsbDevChanged to trigger a rescan.
 * caldelixUsb raises progress and completion events, and their handlers update the UI through
 * BeginInvoke. The download queue is caldelixUsb.FileTransferLists: btnDownload_Click fills it and
 * starts the first acceptable file, and each completion removes the finished head and starts the
 * next, so transfers run one after another. On close, column widths are saved and DeviceInfoReady
 * carries the device identifiers to the owner.
 */
using TalvoZo;
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;


namespace WaveMate
{
    /// <summary>
    /// Identifies the device to TalvoZo: vendor and product IDs, device interface GUID and name
    /// prefix, all used for both search and driver checks.
    /// </summary>
    public class UsbInfo
    {
        public const string VID = "0B6A";
        public const string PID = "BEC0";
        public const string GUID = "{CAFE0425-F681-48DC-B93F-9744DFEF7F39}";

        public UsbInfo() { }
        public static string PREFIX = "CALDELIX";
    }

    public partial class FormDevice : Form
    {
        /// <summary>
        /// caldelixUsb receives the search, handshake, list and transfer calls and holds the
        /// FileLists and FileTransferLists collections this form reads and fills. caldelixDriver
        /// checks for the driver and installs it.
        /// </summary>
        private TalvoZo.CaldelixUsb caldelixUsb;
        private TormeFen.CaldelixDriver caldelixDriver;

        /// <summary>
        /// These are the values of currentStep. tmrLoop_Tick moves it from StepReady through
        /// StepPortSearch, StepPortHandshake and StepFileListAsync to StepFinish, and any step
        /// without its own branch ends the loop.
        /// </summary>
        private const byte StepReady = 0;
        private const byte StepPortSearch = 1;
        private const byte StepPortHandshake = 2;
        private const byte StepWebCheck = 3;
        private const byte StepDownload = 4;
        private const byte StepFinish = 5;

        private const byte StepFileList = 10;
        private const byte StepFileListAsync = 11;

        private const byte StepFileTransferAsync = 20;

        /// <summary>
        /// Both WndProc and tmrLoop_Tick read this value, and both run on the UI thread as a window
        /// procedure and a Windows Forms timer.
        /// </summary>
        private byte currentStep = StepReady;

        /// <summary>
        /// Starts true so the first tick searches without waiting for a device-change message.
        /// After that, only WndProc sets it, and tmrLoop_Tick clears it after each scan.
        /// </summary>
        private bool UsbDevChanged = true;
        /// <summary>
        /// Downloads are written to this folder and overwrite checks look here. When it is empty,
        /// Path.Combine returns the bare file name, which resolves against the current directory.
        /// </summary>
        private string DownloadDirectory = string.Empty;
        /// <summary>
        /// Once this is set, WndProc ignores device-change messages.
        /// </summary>
        private bool ProcessComplete = false;

        /// <summary>
        /// 디바이스 정보 준비가 완료된 이벤트
        /// </summary>
        public event System.EventHandler DeviceInfoReady;

        public FormDevice(string path = "")
        {
            InitializeComponent();

            DownloadDirectory = path;

            this.Text = WaveMate.Language.UIStrings.GetString("FrmDevice_SyncDevice", "Sync Device");

            // Column 0 is a narrow blank column for the row checkboxes. Name and Created sit at
            // indexes 1 and 2, which UpdateFileList, btnDownload_Click and the width settings rely
            // on.
            listViewFile.Columns.Add(" ", 25, HorizontalAlignment.Left);
            listViewFile.Columns.Add(WaveMate.Language.UIStrings.GetString("FrmDevice_ColName", "Name"), 100, HorizontalAlignment.Left);
            listViewFile.Columns.Add(WaveMate.Language.UIStrings.GetString("FrmDevice_ColCreated", "Created"), 100, HorizontalAlignment.Left);
            listViewFile.CheckBoxes = true;

            this.toolStripStatusLabel1.Text = WaveMate.Language.UIStrings.GetString("FrmDevice_NoDevice", "[No Device]");
            this.lblMessage.Text = WaveMate.Language.UIStrings.GetString("FrmDevice_MsgReady", "Ready");
            this.btnDownload.Text = WaveMate.Language.UIStrings.GetString("FrmDevice_BtnDownload", "Download");
            this.btnDriver.Text = WaveMate.Language.UIStrings.GetString("FrmDevice_BtnInstallDriver", "Install Driver");
            // The UsbInfo values are passed in the order prefix, VID, PID, GUID. The handlers are
            // attached before the timer can issue any list or transfer request.
            caldelixUsb = new TalvoZo.CaldelixUsb(UsbInfo.PREFIX, UsbInfo.VID, UsbInfo.PID, UsbInfo.GUID);
            caldelixUsb.FileListProgress += CaldelixUsb_FileListProgress;
            caldelixUsb.FileListCompleted += CaldelixUsb_FileListCompleted;
            caldelixUsb.FileTransferProgress += CaldelixUsb_FileTransferProgress;
            caldelixUsb.FileTransferCompleted += CaldelixUsb_FileTransferCompleted;

            caldelixDriver = new TormeFen.CaldelixDriver();

            // Must run after the columns are added, because it sets their widths by index.
            LoadSetting();
        }

        /// <summary>
        /// Raised by TalvoZo after each file; the head of FileTransferLists is the file just
        /// finished, so it is removed before the next one is chosen. Files the user declines to
        /// overwrite are dropped, and the chain ends when the list empties or a transfer is denied
        /// or fails. UI updates go through BeginInvoke.
        /// </summary>
        private void CaldelixUsb_FileTransferCompleted(object sender, EventArgs e)
        {
            // Any code other than DC_SUCCESS or DC_DENY counts as a failure. Every outcome
            // re-enables the list and the Download button, except when another transfer is
            // started.
            if ((((TalvoZo.CompleteEventArgs)e).Code) == caldelixUsb.DC_SUCCESS)
            {
                // Index 0 is the file that just finished: the same head that was checked before
                // FileTransferAsync was called.
                caldelixUsb.FileTransferLists.RemoveAt(0);
                if (caldelixUsb.FileTransferLists.Count > 0)
                {
                    // Walks the queue, highlighting each name and asking about overwrites, until a
                    // file may be downloaded; declined names are removed. Example: [a, b, c]
                    // becomes [b, c] after a finishes; if b exists and the user answers No, b is
                    // dropped and c is started.
                    while (caldelixUsb.FileTransferLists.Count > 0)
                    {
                        ListViewFileSelectItem(caldelixUsb.FileTransferLists[0]);
                        if (isFileOkToDownload(caldelixUsb.FileTransferLists[0]))
                        {
                            break;
                        }
                        else
                        {
                            caldelixUsb.FileTransferLists.RemoveAt(0);
                        }
                    }

                    // An empty queue here means every remaining file was declined, so the run ends
                    // the same way as a full download.
                    if (caldelixUsb.FileTransferLists.Count == 0)
                    {
                        SetMessage(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgDownloadComplete", "File download complete."));
                        ToolStripDisplayMessage();
                        EnableListViewFile(true);
                        EnableDownloadBtn(true);
                    }
                    else
                    {
                        caldelixUsb.FileTransferAsync();
                    }
                }
                else
                {
                    SetMessage(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgDownloadComplete", "File download complete."));
                    ToolStripDisplayMessage();
                    EnableListViewFile(true);
                    EnableDownloadBtn(true);
                }
            }
            else if ((((TalvoZo.CompleteEventArgs)e).Code) == caldelixUsb.DC_DENY)
            {
                SetMessage(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgTransferRejected", "File transer rejected.."));
                ToolStripDisplayMessage();
                EnableListViewFile(true);
                EnableDownloadBtn(true);
            }
            else
            {
                SetMessage(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgTransferFailed", "File transer failed.."));
                ToolStripDisplayMessage();
                EnableListViewFile(true);
                EnableDownloadBtn(true);
            }
        }

        /// <summary>
        /// Progress must fall within the progress bar's range, 0 to 100 by default, or the
        /// assignment in SetProgressBar throws.
        /// </summary>
        private void CaldelixUsb_FileTransferProgress(object sender, EventArgs e)
        {
            SetProgressBar(((TalvoZo.ProgressEventArgs)e).Progress);
        }

        private void CaldelixUsb_FileListCompleted(object sender, EventArgs e)
        {
            // Only success fills the list and enables Download; deny and failure only change the
            // message.
            if ((((TalvoZo.CompleteEventArgs)e).Code) == caldelixUsb.DC_SUCCESS)
            {
                UpdateFileList();
                SetMessage(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgListRetrieved", "File list retrieved."));
                ToolStripDisplayMessage();
                EnableDownloadBtn(true);
            }
            else if ((((TalvoZo.CompleteEventArgs)e).Code) == caldelixUsb.DC_DENY)
            {
                SetMessage(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgListRejected", "File list rejected.."));
            }
            else
            {
                SetMessage(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgListFailed", "File list failed.."));
            }

            // Stops the timer in every outcome, so no further ticks run and the device is not
            // searched or listed again by this loop.
            tmrLoop.Stop();
        }

        private void CaldelixUsb_FileListProgress(object sender, EventArgs e)
        {
            SetProgressBar(((TalvoZo.ProgressEventArgs)e).Progress);
        }

        /// <summary>
        /// Calls the base first so normal handling is kept, then treats message 0x219 with wParam
        /// 0x0007 as a change in the device set.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            if (m.Msg == 0x219)
            {
                if (m.WParam.ToInt32() == 0x0007)
                {
                    if (ProcessComplete) return;
                    // Only the steps before the handshake react, so a device change during or
                    // after the handshake does not restart the search.
                    if (currentStep == StepReady || currentStep == StepPortSearch)
                    {
                        UsbDevChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Uses BeginInvoke because it is called from TalvoZo event handlers. FindItemWithText
        /// matches from the start of any item text, and the returned item is used without a null
        /// check.
        /// </summary>
        private void ListViewFileSelectItem(string text)
        {
            this.BeginInvoke(new Action(() => {
                var item = listViewFile.FindItemWithText(text);
                item.Selected = true;
                item.EnsureVisible();
            }));
        }

        private void SetProgressBar(int progress)
        {
            // Replaces the status label with the progress bar; ToolStripDisplayMessage switches
            // them back.
            this.BeginInvoke(new Action(() => {
                toolStripStatusLabel1.Visible = false;
                toolStripProgressBar1.Visible = true;
                toolStripProgressBar1.Value = progress;
            }));
        }

        private void EnableListViewFile(bool enable)
        {
            this.BeginInvoke(new Action(() => {
                listViewFile.Enabled = enable;
            }));
        }

        private void EnableDownloadBtn(bool enable)
        {
            this.BeginInvoke(new Action(() => {
                btnDownload.Enabled = enable;
            }));
        }

        private void SetMessage(string msg)
        {
            this.BeginInvoke(new Action(() => {
                lblMessage.Text = msg;
            }));
        }

        private void SetProductInfo()
        {
            this.BeginInvoke(new Action(() => {
                // Shows the device as [MID(UID) FWV] in the status strip, right after a successful
                // handshake.
                toolStripStatusLabel1.Text = "[" + caldelixUsb.MID + "(" + caldelixUsb.UID + ") " + caldelixUsb.FWV + "]";
            }));
        }

        private void ToolStripDisplayMessage()
        {
            this.BeginInvoke(new Action(() => {
                toolStripStatusLabel1.Visible = true;
                toolStripProgressBar1.Visible = false;
            }));
        }

        /// <summary>
        /// Reads the timestamp from fixed positions: characters 0-3 are the year, 4-5 the month,
        /// 6-7 the day, 9-10 the hour, 11-12 the minute and 13-14 the second; character 8 is
        /// skipped. A name shorter than 15 characters, with non-numeric text in those places, or
        /// with out-of-range fields throws.
        /// </summary>
        private DateTime GetDatetimeFromFilename(string filename)
        {
            return new DateTime(
                Convert.ToInt32(filename.Substring(0, 4)),
                Convert.ToInt32(filename.Substring(4, 2)),
                Convert.ToInt32(filename.Substring(6, 2)),
                Convert.ToInt32(filename.Substring(9, 2)),
                Convert.ToInt32(filename.Substring(11, 2)),
                Convert.ToInt32(filename.Substring(13, 2)));
        }

        /// <summary>
        /// Rebuilds the list from caldelixUsb.FileLists with every file checked. The first column stays
        /// empty for the checkbox, and the name is in SubItems[1], which is where btnDownload_Click
        /// reads it.
        /// </summary>
        private void UpdateFileList()
        {
            // Runs on the UI thread through BeginInvoke and reads caldelixUsb.FileLists when the
            // delegate executes. Clearing first means a repeated call replaces the rows instead of
            // appending to them.
            this.BeginInvoke(new Action(() => {
                ListViewItem item = null;
                this.listViewFile.BeginUpdate();
                this.listViewFile.Items.Clear();
                foreach (var filename in caldelixUsb.FileLists)
                {
                    item = new ListViewItem("");
                    item.SubItems.Add(filename);
                    DateTime created = GetDatetimeFromFilename(filename);
                    // The created value uses the current culture's short date and time formats.
                    item.SubItems.Add(created.ToShortDateString() + " " + created.ToShortTimeString());
                    item.Checked = true;
                    this.listViewFile.Items.Add(item);
                }
                this.listViewFile.EndUpdate();
            }));
        }

        private void LoadSetting()
        {
            // A saved width of 0 or less is ignored, which keeps the constructor's widths of 25,
            // 100 and 100.
            if (Properties.Settings.Default.F_Device_Col0 > 0)
            {
                listViewFile.Columns[0].Width = Properties.Settings.Default.F_Device_Col0;
            }

            if (Properties.Settings.Default.F_Device_Col1 > 0)
            {
                listViewFile.Columns[1].Width = Properties.Settings.Default.F_Device_Col1;
            }

            if (Properties.Settings.Default.F_Device_Col2 > 0)
            {
                listViewFile.Columns[2].Width = Properties.Settings.Default.F_Device_Col2;
            }
        }

        /// <summary>
        /// Public, and also called on close. Writes all three widths and saves the settings store
        /// immediately.
        /// </summary>
        public void SaveSetting()
        {
            Properties.Settings.Default.F_Device_Col0 = listViewFile.Columns[0].Width;
            Properties.Settings.Default.F_Device_Col1 = listViewFile.Columns[1].Width;
            Properties.Settings.Default.F_Device_Col2 = listViewFile.Columns[2].Width;

            Properties.Settings.Default.Save();
        }

        protected virtual void OnDeviceInfoReady(DeviceInfoReadyEventArgs e)
        {
            // The null-conditional call skips raising the event when no handler is attached.
            DeviceInfoReady?.Invoke(this, e);
        }

        private void FormDevice_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Widths are saved first. Any exception from StopRunning is swallowed, so the form
            // still closes and the event can still be raised.
            SaveSetting();
            try
            {
                caldelixUsb.StopRunning();
            }
            catch { }

            // Nothing is sent while MID is empty. Otherwise the args copy the three strings as
            // they are at this moment.
            if (caldelixUsb.MID.Length > 0)
            {
                DeviceInfoReadyEventArgs args = new DeviceInfoReadyEventArgs();
                args.MID = caldelixUsb.MID;
                args.UID = caldelixUsb.UID;
                args.FWV = caldelixUsb.FWV;
                OnDeviceInfoReady(args);
            }
        }

        private void tmrLoop_Tick(object sender, EventArgs e)
        {
            // StepReady falls straight through to the search in the same tick, so the first tick
            // already scans.
            if (currentStep == StepReady)
            {
                currentStep = StepPortSearch;
            }

            if (currentStep == StepPortSearch)
            {
                // When no device change is flagged, a tick in this step does nothing, so the
                // search repeats only after WndProc reports a change.
                if (UsbDevChanged)
                {
                    SetMessage(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgScanDevice", "Scanning devices.."));

                    // A missing driver shows the install button and leaves the step at
                    // StepPortSearch. Because the flag is cleared below, the check runs again only
                    // after the next device change.
                    if (caldelixDriver.CheckDriverInstalled(UsbInfo.VID, UsbInfo.PID) == false)
                    {
                        SetMessage(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgInstallDriver", "Please intsall driver."));
                        btnDriver.Visible = true;
                    }
                    else
                    {
                        btnDriver.Visible = false;
                        if (caldelixUsb.Search() == true)
                        {
                            currentStep = StepPortHandshake;
                        }
                        else
                        {
                            currentStep = StepPortSearch;
                        }
                    }

                    // Cleared after every scan, whether it succeeded or not. The return leaves the
                    // handshake for the next tick.
                    UsbDevChanged = false;
                    return;
                }
            }
            else if (currentStep == StepPortHandshake)
            {
                // A failed handshake leaves the step unchanged, so it is retried on every tick.
                SetMessage(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgConnect", "Connecting to the device.."));
                if (caldelixUsb.Handshake() == true)
                {
                    SetProductInfo();
                    // FileListInit runs in this tick and FileListAsync in the next one, one second
                    // apart.
                    currentStep = StepFileListAsync;
                    caldelixUsb.FileListInit();
                }
            }
            else if (currentStep == StepFileListAsync)
            {
                // The step moves to StepFinish before the request starts, so later ticks fall into
                // the final branch and do not request the list again.
                currentStep = StepFinish;
                SetMessage(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgListRetrieving", "Retrieving file list.."));
                caldelixUsb.FileListAsync();
            }
            else
            {
                // Marks the loop as finished, so WndProc stops flagging device changes.
                ProcessComplete = true;
                return;
            }
        }

        /// <summary>
        /// Draws column 0's header as a checkbox whose state lives in the column's Tag.
        /// Convert.ToBoolean returns false for the initial null Tag, and the catch treats any Tag
        /// that cannot be converted as unchecked. Other headers draw normally.
        /// </summary>
        private void listViewFile_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            if (e.ColumnIndex == 0)
            {
                e.DrawBackground();

                bool chk = false;
                try
                {
                    chk = Convert.ToBoolean(e.Header.Tag);

                }
                catch (Exception) { }

                // The checkbox is drawn 4 px in from the header's top-left corner.
                System.Windows.Forms.CheckBoxRenderer.DrawCheckBox(e.Graphics,
                        new System.Drawing.Point(e.Bounds.Left + 4, e.Bounds.Top + 4),
                        chk == true ?
                        System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal :
                        System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            }
            else
            {
                e.DrawDefault = true;
            }
        }

        /// <summary>
        /// OwnerDraw is turned on for the header checkbox, so rows and cells must opt back into
        /// default drawing to appear.
        /// </summary>
        private void listViewFile_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        private void listViewFile_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        private void listViewFile_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Clicking the checkbox column toggles every row. Example: Tag starts null, so the
            // first click reads false, stores true and checks all rows (UpdateFileList already
            // checked them); the next click reads true, stores false and unchecks all rows.
            if (e.Column == 0)
            {
                bool chk = false;
                try
                {
                    chk = Convert.ToBoolean(listViewFile.Columns[e.Column].Tag);

                }
                catch (Exception) { }

                listViewFile.Columns[e.Column].Tag = !chk;

                foreach (ListViewItem item in listViewFile.Items)
                {
                    item.Checked = !chk;
                }

                //refresh checkbox color rendering
                listViewFile.Invalidate();
            }
        }

        private void btnDriver_Click(object sender, EventArgs e)
        {
            // The timer checks the driver again only when UsbDevChanged is next set.
            caldelixDriver.DriverInstall();
        }

        /// <summary>
        /// Checks for the file in DownloadDirectory and returns true for a new file or a Yes
        /// answer, false for No. The prompt is modal, so the transfer chain waits for the user.
        /// </summary>
        private bool isFileOkToDownload(string filename)
        {
            string fullFilename = Path.Combine(DownloadDirectory, filename);
            if (File.Exists(fullFilename))
            {
                var result = MessageBox.Show(
                                WaveMate.Language.UIStrings.GetString("FrmDevice_MsgFileExist", "File already exists.") + Environment.NewLine + fullFilename + Environment.NewLine + Environment.NewLine + WaveMate.Language.UIStrings.GetString("FrmDevice_MsgOverwrite", "Do you want do overwrite?"),
                                WaveMate.Language.UIStrings.GetString("MsgBox_Warning", "Warning"),
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning);

                if (result == System.Windows.Forms.DialogResult.Yes)
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the queue from checked rows in list order and offers the first file that is new,
        /// or that the user agrees to overwrite. Files declined here are dropped with no transfer,
        /// and later files are handled by CaldelixUsb_FileTransferCompleted.
        /// </summary>
        private void btnDownload_Click(object sender, EventArgs e)
        {
            // Nothing is queued when no row is checked.
            if (listViewFile.CheckedItems.Count == 0)
            {
                MessageBox.Show(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgCheckDownload", "Please check files to download."),
                    WaveMate.Language.UIStrings.GetString("MsgBox_Notice", "Notice"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);
                return;
            }

            // Rebuilds the queue in CheckedItems order from the name in SubItems[1]; the transfer
            // code always takes files from the head.
            caldelixUsb.FileTransferLists.Clear();
            foreach (ListViewItem item in listViewFile.CheckedItems)
            {
                caldelixUsb.FileTransferLists.Add(item.SubItems[1].Text);
            }

            // Transfers and the overwrite checks both use DownloadDirectory.
            caldelixUsb.FileTransferPath = DownloadDirectory;

            // Set directly, because a click handler runs on the UI thread.
            lblMessage.Text = WaveMate.Language.UIStrings.GetString("FrmDevice_MsgDownloading", "Downloading files..");

            listViewFile.Enabled = false;
            btnDownload.Enabled = false;

            var firstItem = listViewFile.FindItemWithText(caldelixUsb.FileTransferLists[0]);
            firstItem.Selected = true;
            firstItem.EnsureVisible();
            // Processes pending messages so the selection and the disabled controls repaint before
            // a possible overwrite prompt.
            Application.DoEvents();

            if (isFileOkToDownload(caldelixUsb.FileTransferLists[0]))
            {
                caldelixUsb.FileTransferAsync();
            }
            else
            {
                // For a declined first file, the same skip loop as in
                // CaldelixUsb_FileTransferCompleted picks the next acceptable file or ends the
                // run.
                caldelixUsb.FileTransferLists.RemoveAt(0);
                if (caldelixUsb.FileTransferLists.Count > 0)
                {
                    while (caldelixUsb.FileTransferLists.Count > 0)
                    {
                        var item = listViewFile.FindItemWithText(caldelixUsb.FileTransferLists[0]);
                        item.Selected = true;
                        item.EnsureVisible();

                        if (isFileOkToDownload(caldelixUsb.FileTransferLists[0]))
                        {
                            break;
                        }
                        else
                        {
                            caldelixUsb.FileTransferLists.RemoveAt(0);
                        }
                    }

                    // Every checked file was declined, so nothing is transferred and the controls
                    // are re-enabled at once.
                    if (caldelixUsb.FileTransferLists.Count == 0)
                    {
                        SetMessage(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgDownloadComplete", "File download complete."));
                        listViewFile.Enabled = true;
                        btnDownload.Enabled = true;
                    }
                    else
                    {
                        caldelixUsb.FileTransferAsync();
                    }
                }
                else
                {
                    SetMessage(WaveMate.Language.UIStrings.GetString("FrmDevice_MsgDownloadComplete", "File download complete."));
                    listViewFile.Enabled = true;
                    btnDownload.Enabled = true;
                }
            }
        }
    }
}
