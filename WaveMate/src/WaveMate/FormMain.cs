/*
 * An MDI main window that embeds the file list on the left and opens each waveform path as at most
 * one FormTdr child. It enables save and print menus from the active child's state. It runs the
 * device sync dialog and checks a server for software and firmware updates, and with the user's
 * consent it pushes a downloaded firmware image to the device over USB on a worker task. Server
 * event handlers reach the controls only through BeginInvoke. InstallerRequested and
 * FirmwareOffered decide which download completion gets acted on.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WaveMate.Language;
using WaveMate.Properties;

namespace WaveMate
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// The page the reports are laid out on: A4 in hundredths of an inch, and its margins.
        /// </summary>
        public static Size PrintDocumentSize = new Size(827, 1169);
        /// <summary>
        /// Margins take left, right, top and bottom in hundredths of an inch: 0.5 in at the sides
        /// and 0.6 in at the top and bottom. PrepareReport applies them to each report.
        /// </summary>
        public static Margins PrintDocumentMargin = new Margins(50, 50, 60, 60);

        private FormFileList fileList;
        private string FileListDirectory;
        private TormeFen.CaldelixServer caldelixServer;
        private DeviceInfoReadyEventArgs deviceInfo;
        /// <summary>
        /// Starts true, so firmware download completions are ignored until a device sync clears it.
        /// It is set again at the first prompt, so each sync offers firmware at most once.
        /// </summary>
        private bool FirmwareOffered = true;
        /// <summary>
        /// Set only after the user accepts a new version and picks a folder; cleared on completion
        /// or failure. While it is false, both the installer branch and the failure handler do
        /// nothing.
        /// </summary>
        private bool InstallerRequested = false;
        private string InstallerDirectory = string.Empty;

        public FormMain(string folder = "")
        {
            InitializeComponent();

            // An empty folder argument falls back to FormFileList.DefaultDirectoryPath.
            FileListDirectory = folder.Length > 0 ? folder : FormFileList.DefaultDirectoryPath;
            fileList = new FormFileList(FormFileList.PcFileList, FileListDirectory);
            // TopLevel false lets the list form be hosted as a child control in panelFileList,
            // borderless and filling the panel.
            fileList.TopLevel = false;
            fileList.FormBorderStyle = FormBorderStyle.None;
            fileList.Dock = DockStyle.Fill;
            fileList.FileTryToOpen += FileList_FileTryToOpen;
            panelFileList.Controls.Add(fileList);
            fileList.ChangeLocalization();
            fileList.Show();

            caldelixServer = new TormeFen.CaldelixServer();
            caldelixServer.NewSoftwareFound += (s, e) => BeginInvoke((Action)(() => CaldelixServer_NewSoftwareFound((TormeFen.NewSoftwareEventArgs)e)));
            caldelixServer.ReleaseNoteFound += (s, e) => BeginInvoke((Action)SetReleaseNotesText);
            caldelixServer.FileDownloadProgress += (s, e) => BeginInvoke((Action)(() => SetProgress(((TormeFen.FileDownloadEventArgs)e).Progress)));
            caldelixServer.FileDownloadComplete += (s, e) => BeginInvoke((Action)(() => CaldelixServer_FileDownloadComplete((TormeFen.FileDownloadEventArgs)e)));
            caldelixServer.FileDownloadFail += (s, e) => BeginInvoke((Action)(() => CaldelixServer_FileDownloadFail()));

            ChangeLocalization();
            // No child is active yet, so this disables every save and print item and leaves the
            // plain title.
            ManageSaveControls(false);
        }

        #region Waveform windows

        private void FileList_FileTryToOpen(object sender, EventArgs e)
        {
            foreach (string name in ((FileTryToOpenEventArgs)e).files)
            {
                // Each name from the list is resolved against the folder currently shown.
                OpenWaveform(Path.Combine(FileListDirectory, name));
            }
        }

        public FormTdr OpenWaveform(string path)
        {
            // A file already open is activated, not opened twice.
            FormTdr tdr = MdiChildren.OfType<FormTdr>().FirstOrDefault(f => f.Name == path);
            // A child's Name holds its full path, and the match is an exact string comparison with
            // path.
            if (tdr != null)
            {
                tdr.Activate();
                return tdr;
            }
            // FormTdr disposes itself and shows its own error when the file is bad.
            tdr = new FormTdr(path);
            // Returns null so that callers can tell no window was opened.
            if (tdr.IsDisposed)
                return null;
            tdr.MdiParent = this;
            tdr.Show();
            return tdr;
        }

        public void ManageSaveControls(bool save)
        {
            FormTdr tdr = ActiveMdiChild as FormTdr;
            // Save needs an active FormTdr and save true. Save As, Print and Preview need only an
            // active FormTdr.
            menuFileSave.Enabled = tdr != null && save;
            menuFileSaveAs.Enabled = menuFilePrint.Enabled = menuFilePrintPreview.Enabled = tdr != null;
            // The title names the active waveform window, with its " *" while it has changes.
            Text = tdr != null ? "WaveMate - " + tdr.TabText : "WaveMate";
        }

        private void FormMain_MdiChildActivate(object sender, EventArgs e)
        {
            FormTdr tdr = ActiveMdiChild as FormTdr;
            // Switching windows recomputes the menus and title from the newly active child's
            // FileNeedToSave; with no FormTdr active, all items are disabled.
            ManageSaveControls(tdr != null && tdr.FileNeedToSave);
        }

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The framework has already asked each waveform window (CloseReason.MdiFormClosing);
            // a cancel there arrives here as e.Cancel and keeps the program open.
            if (!e.Cancel)
                fileList.SaveSetting();
        }

        #endregion

        #region File menu

        private void menuFileOpenFolder_Click(object sender, EventArgs e)
        {
            using (var fbd = new FolderBrowserDialog { SelectedPath = FileListDirectory })
            {
                if (fbd.ShowDialog(this) == DialogResult.OK)
                {
                    // The chosen folder also becomes the start folder for later dialogs and for
                    // device sync.
                    FileListDirectory = fbd.SelectedPath;
                    fileList.UpdateFileList(FileListDirectory);
                }
            }
        }

        private void menuFileOpen_Click(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog { Filter = "Caldelix Data Files(*.caldelix;*.btrx)|*.caldelix;*.btrx", InitialDirectory = FileListDirectory, Multiselect = true })
            {
                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    // Every selected path goes through OpenWaveform, so files already open are
                    // activated and a bad file does not stop the rest.
                    foreach (string path in ofd.FileNames)
                        OpenWaveform(path);
                }
            }
        }

        /// <summary>
        /// Does nothing when no FormTdr is active.
        /// </summary>
        private void menuFileSave_Click(object sender, EventArgs e)
        {
            (ActiveMdiChild as FormTdr)?.ReadyForSaveFile();
        }

        private void menuFileSaveAs_Click(object sender, EventArgs e)
        {
            FormTdr tdr = ActiveMdiChild as FormTdr;
            if (tdr == null)
                return;
            // Save As always targets .btrx in the current file's folder, for example "a.caldelix"
            // becomes "a.btrx".
            using (var sfd = new SaveFileDialog { Filter = "Caldelix Data Files(*.btrx)|*.btrx", InitialDirectory = Path.GetDirectoryName(tdr.Name), FileName = Path.ChangeExtension(Path.GetFileName(tdr.Name), ".btrx") })
            {
                // Cancelling does nothing; a false result from SaveFile shows an error naming the
                // chosen path.
                if (sfd.ShowDialog(this) == DialogResult.OK && !tdr.SaveFile(sfd.FileName))
                {
                    MessageBox.Show(UIStrings.GetString("FrmTdr_MsgSaveFailed", "File save failed.") + Environment.NewLine + sfd.FileName, UIStrings.GetString("MsgBox_Error", "Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Rebuilds the active child's printDocument2 on every call, then sets its name and
        /// margins. It returns null with no FormTdr, which both print handlers treat as nothing to
        /// do.
        /// </summary>
        private PrintDocument PrepareReport()
        {
            FormTdr tdr = ActiveMdiChild as FormTdr;
            if (tdr == null)
                return null;
            tdr.CreatePrintDocument2();
            tdr.printDocument2.DocumentName = tdr.Text;
            tdr.printDocument2.DefaultPageSettings.Margins = PrintDocumentMargin;
            return tdr.printDocument2;
        }

        private void menuFilePrint_Click(object sender, EventArgs e)
        {
            PrintDocument doc = PrepareReport();
            if (doc == null)
                return;
            using (var pd = new PrintDialog { Document = doc, UseEXDialog = true })
            {
                // Printing starts only after OK, and any exception it throws becomes an error box.
                if (pd.ShowDialog(this) == DialogResult.OK)
                    ShowPrintError(() => doc.Print());
            }
        }

        private void menuFilePrintPreview_Click(object sender, EventArgs e)
        {
            PrintDocument doc = PrepareReport();
            if (doc == null)
                return;
            using (var ppd = new PrintPreviewDialog { Document = doc, Width = 900, Height = 1000 })
            {
                // The preview is wrapped the same way as printing.
                ShowPrintError(() => ppd.ShowDialog(this));
            }
        }

        /// <summary>
        /// Runs the action and turns any exception into an error box with its message; nothing is
        /// rethrown.
        /// </summary>
        private void ShowPrintError(Action print)
        {
            try
            {
                print();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, UIStrings.GetString("MsgBox_Error", "Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void menuFileExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        #endregion

        #region Device

        private void menuDeviceSync_Click(object sender, EventArgs e)
        {
            using (var device = new FormDevice(FileListDirectory))
            {
                // The handler is attached before ShowDialog, so device info raised while the
                // dialog is open is captured.
                device.DeviceInfoReady += FormDevice_DeviceInfoReady;
                device.ShowDialog(this);
            }
        }

        private void FormDevice_DeviceInfoReady(object sender, EventArgs e)
        {
            // The stored info feeds the status bar now and again after each language change.
            deviceInfo = (DeviceInfoReadyEventArgs)e;
            FormatDeviceInfo();
            // Clearing the flag before UpdateCheck lets the next firmware completion prompt once.
            // The check passes empty software fields with the device's MID and FWV.
            FirmwareOffered = false;
            caldelixServer.UpdateCheck("", "", deviceInfo.MID, deviceInfo.FWV);
        }

        private void FormatDeviceInfo()
        {
            statusDevice.Text = string.Format("{0}: {1}  {2}: {3}  {4}: {5}",
                UIStrings.GetString("FrmMain_Model"), deviceInfo.MID,
                UIStrings.GetString("FrmMain_Serial"), deviceInfo.UID,
                UIStrings.GetString("FrmMain_Firmware"), deviceInfo.FWV);
        }

        private void FirmwareUpdate(byte[] image)
        {
            SetStatus(UIStrings.GetString("FrmMain_MsgFwUpdating"));
            SetProgress(0);
            // The whole update runs on a pool thread; progress and the final message are
            // marshalled back with BeginInvoke.
            Task.Run(() =>
            {
                // A separate CaldelixUsb built from UsbInfo serves only this update and is stopped
                // afterwards.
                var usb = new TalvoZo.CaldelixUsb(UsbInfo.PREFIX, UsbInfo.VID, UsbInfo.PID, UsbInfo.GUID);
                usb.SystemUpdateProgress += (s, e) => BeginInvoke((Action)(() => SetProgress(((TalvoZo.ProgressEventArgs)e).Progress)));
                bool ok = false;
                if (usb.Search())
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    // The handshake is retried every 100 ms; the elapsed-time test on the next
                    // line decides whether it finished inside 10 s.
                    while (!usb.Handshake() && sw.ElapsedMilliseconds < 10000)
                        Thread.Sleep(100);
                    // The image bytes are passed with an empty path. If the handshake ran out of
                    // time or the set fails, ok stays false.
                    if (sw.ElapsedMilliseconds < 10000 && usb.SystemUpdateSet("", image))
                    {
                        // Polls every 100 ms until SystemUpdate reports that it has finished.
                        while (!usb.SystemUpdate())
                            Thread.Sleep(100);
                        // Success needs DC_SUCCESS and no frame error.
                        ok = usb.SystemUpdateCode == usb.DC_SUCCESS && !usb.SystemUpdateFrameError;
                    }
                }
                // Called whether or not the device was found or updated.
                usb.StopRunning();
                BeginInvoke((Action)(() =>
                {
                    statusProgress.Visible = false;
                    string msg = UIStrings.GetString(ok ? "FrmMain_MsgFwUpdateDone" : "FrmMain_MsgFwUpdateFailed");
                    SetStatus(msg);
                    MessageBox.Show(this, msg, UIStrings.GetString(ok ? "MsgBox_Notice" : "MsgBox_Error", ok ? "Notice" : "Error"), MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                }));
            });
        }

        #endregion

        #region Updates

        private void menuHelpCheckUpdates_Click(object sender, EventArgs e)
        {
            SetStatus(UIStrings.GetString("FrmMain_MsgUpdateChecking"));
            // Two requests: the version check is answered through NewSoftwareFound and the note
            // check through ReleaseNoteFound.
            caldelixServer.UpdateCheck("WaveMate", Application.ProductVersion);
            caldelixServer.ReleaseNoteCheck("WaveMate", "");
        }

        private void CaldelixServer_NewSoftwareFound(TormeFen.NewSoftwareEventArgs e)
        {
            SetStatus(string.Empty);
            // Three outcomes: a failed check shows an error, an empty Version means up to date,
            // and anything else offers the new version.
            if (!e.Success)
            {
                MessageBox.Show(this, UIStrings.GetString("FrmMain_MsgUpdateError"), UIStrings.GetString("MsgBox_Error", "Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (string.IsNullOrEmpty(e.Version))
            {
                MessageBox.Show(this, UIStrings.GetString("FrmMain_MsgUpToDate"), UIStrings.GetString("MsgBox_Notice", "Notice"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, string.Format(UIStrings.GetString("FrmMain_MsgNewVersion"), e.Version), UIStrings.GetString("MsgBox_Notice", "Notice"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            using (var fbd = new FolderBrowserDialog { SelectedPath = FileListDirectory })
            {
                // Cancelling here leaves InstallerRequested false, so no download starts.
                if (fbd.ShowDialog(this) != DialogResult.OK)
                    return;
                InstallerDirectory = fbd.SelectedPath;
            }
            // Set before the download starts so that its completion or failure handler acts.
            InstallerRequested = true;
            SetProgress(0);
            // The download runs off the UI thread, so the progress bar follows it.
            string folder = InstallerDirectory;
            // A false result from DownloadInstaller goes to the same failure handler as the
            // FileDownloadFail event. Because that handler clears InstallerRequested, a second
            // failure report is ignored.
            Task.Run(() =>
            {
                if (!caldelixServer.DownloadInstaller(folder))
                    BeginInvoke((Action)CaldelixServer_FileDownloadFail);
            });
        }

        private void CaldelixServer_FileDownloadComplete(TormeFen.FileDownloadEventArgs e)
        {
            // The installer branch comes first. The firmware branch applies only with no installer
            // pending and no firmware offered since the last sync.
            if (caldelixServer.UpdateSwReady && InstallerRequested)
            {
                InstallerRequested = false;
                statusProgress.Visible = false;
                string msg = UIStrings.GetString("FrmMain_MsgDownloaded") + Environment.NewLine + Path.Combine(InstallerDirectory, e.Name);
                // The status bar gets the message on one line by replacing line breaks with
                // spaces.
                SetStatus(msg.Replace(Environment.NewLine, " "));
                MessageBox.Show(this, msg, UIStrings.GetString("MsgBox_Notice", "Notice"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (caldelixServer.UpdateFwReady && !FirmwareOffered)
            {
                FirmwareOffered = true;
                if (MessageBox.Show(this, string.Format(UIStrings.GetString("FrmMain_MsgFwUpdate"), e.Name), UIStrings.GetString("MsgBox_Notice", "Notice"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    FirmwareUpdate(caldelixServer.UpdateFwStream.ToArray());
            }
        }

        private void CaldelixServer_FileDownloadFail()
        {
            // Only a requested installer download reports failure; other failures stay silent.
            if (!InstallerRequested)
                return;
            InstallerRequested = false;
            statusProgress.Visible = false;
            SetStatus(UIStrings.GetString("FrmMain_MsgDownloadFailed"));
            MessageBox.Show(this, UIStrings.GetString("FrmMain_MsgDownloadFailed"), UIStrings.GetString("MsgBox_Error", "Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void menuHelpReleaseNotes_Click(object sender, EventArgs e)
        {
            string text = string.Empty;
            foreach (string path in new[] { caldelixServer.SwReleaseNotePath, caldelixServer.FwReleaseNotePath })
            {
                // Software and firmware notes are each included only if the path is non-empty and
                // the file exists, and each is followed by a line break.
                if (path.Length > 0 && File.Exists(path))
                    text += File.ReadAllText(path) + Environment.NewLine;
            }
            if (text.Length == 0)
                text = UIStrings.GetString("FrmMain_MsgNoReleaseNote");
            // The caption strips "&" mnemonic markers from the menu text.
            MessageBox.Show(this, text, UIStrings.GetString("Menu_Help_ReleaseNotes").Replace("&", ""), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void menuHelpAbout_Click(object sender, EventArgs e)
        {
            using (var about = new FormAbout())
            {
                about.ShowDialog(this);
            }
        }

        #endregion

        #region Status and localization

        private void SetStatus(string text)
        {
            statusLabel.Text = text;
        }

        private void SetProgress(int progress)
        {
            statusProgress.Visible = true;
            // Clamps to the bar's default range 0 to 100, because a Value outside Minimum to
            // Maximum throws: 105 becomes 100 and -3 becomes 0. It also shows the bar, and the
            // finish handlers hide it again.
            statusProgress.Value = Math.Max(0, Math.Min(100, progress));
        }

        // The release notes item carries the count of release notes found.
        private void SetReleaseNotesText()
        {
            // Rebuilt from the base text each time so the count is never appended twice. Two notes
            // give "... (2)".
            menuHelpReleaseNotes.Text = UIStrings.GetString("Menu_Help_ReleaseNotes");
            int notes = caldelixServer.GetUpdateMsgCount();
            if (notes > 0)
                menuHelpReleaseNotes.Text += " (" + notes + ")";
        }

        private void menuLanguage_Click(object sender, EventArgs e)
        {
            // The Tag holds the culture name. It is saved, then the main window, the file list and
            // every waveform window are relabelled.
            Settings.Default.Localization = (string)((ToolStripMenuItem)sender).Tag;
            Settings.Default.Save();
            ChangeLocalization();
            fileList.ChangeLocalization();
            foreach (FormTdr tdr in MdiChildren.OfType<FormTdr>())
                tdr.ChangeLocalization();
        }

        private void ChangeLocalization()
        {
            menuFile.Text = UIStrings.GetString("Menu_File");
            menuFileOpenFolder.Text = UIStrings.GetString("Menu_File_OpenFolder");
            menuFileOpen.Text = UIStrings.GetString("Menu_File_Open");
            menuFileSave.Text = UIStrings.GetString("Menu_File_Save");
            menuFileSaveAs.Text = UIStrings.GetString("Menu_File_SaveAs");
            menuFilePrint.Text = UIStrings.GetString("Menu_File_Print");
            menuFilePrintPreview.Text = UIStrings.GetString("Menu_File_PrintPreview");
            menuFileExit.Text = UIStrings.GetString("Menu_File_Exit");
            menuDevice.Text = UIStrings.GetString("Menu_Device");
            menuDeviceSync.Text = UIStrings.GetString("Menu_Device_SyncDevice");
            menuLanguage.Text = UIStrings.GetString("Menu_Language");
            menuHelp.Text = UIStrings.GetString("Menu_Help");
            menuHelpCheckUpdates.Text = UIStrings.GetString("Menu_Help_CheckUpdates");
            SetReleaseNotesText();
            menuHelpAbout.Text = UIStrings.GetString("Menu_Help_AboutWaveMate");
            // The check marks follow the saved setting; a value matching neither Tag leaves both
            // unchecked.
            menuLanguageEnglish.Checked = Settings.Default.Localization == (string)menuLanguageEnglish.Tag;
            menuLanguageKorean.Checked = Settings.Default.Localization == (string)menuLanguageKorean.Tag;
            // Every language change resets the status text, replacing any message shown there.
            statusLabel.Text = UIStrings.GetString("FrmMain_Ready");
            // The device area shows the "no device" text until a sync has supplied info.
            if (deviceInfo == null)
                statusDevice.Text = UIStrings.GetString("FrmDevice_NoDevice", "[No Device]");
            else
                FormatDeviceInfo();
        }

        #endregion
    }
}
