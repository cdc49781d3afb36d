/*
 * Drives the WaveMate main window and its waveform windows through real Windows Forms controls.
 * Each test starts from a fresh temporary folder holding one generated .caldelix file. The
 * constructor writes that file and shows FormMain on the folder, and Open passes a path to
 * OpenWaveform, which returns the child window. Answer responds to message boxes and dialogs, and
 * Until pumps messages while a test waits for folder watching or background work. Several tests
 * reach non-public members by reflection, and tests that change culture, language or environment
 * put them back in finally blocks.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WaveMate;
using WaveMate.Controls;
using Xunit;
using static Tests.WaveMateForms;

namespace Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and main
    /// window, and Dispose tears both down.
    /// </summary>
    public class WaveMateTests : IDisposable
    {
        readonly string folder = TempFolder();
        readonly FormMain main;

        public WaveMateTests()
        {
            File.WriteAllBytes(Path.Combine(folder, "wave.caldelix"), Caldelix());
            main = new FormMain(folder);
            main.Show();
        }

        public void Dispose()
        {
            // Clearing the flag on every open waveform window stops Close from raising the save
            // warning, which nothing would answer at this point.
            foreach (var tdr in main.MdiChildren.OfType<FormTdr>())
                tdr.FileNeedToSave = false;
            main.Close();
            main.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Returns the window for the file, or null when the file is refused, as the bad-file test
        /// expects.
        /// </summary>
        FormTdr Open(string name = "wave.caldelix")
        {
            return main.OpenWaveform(Path.Combine(folder, name));
        }

        [Fact]
        public void CaldelixOpensWithHeaderCursorsAndReturnLoss()
        {
            FormTdr tdr = Open();
            // Opening the same path again returns the window that is already open, so only one
            // child exists.
            Assert.Same(tdr, Open()); // a file already open is activated, not opened twice
            Assert.Single(main.MdiChildren);
            string info = tdr.Controls.Find("wave", true).OfType<TdrFileInfo>().Single().TxtFileInfo.Text;
            Assert.Contains("Model: CALDELIX5000", info);
            Assert.Contains("UID: 1234ABCD", info);
            Assert.Contains("Date: 01/15/2024", info);
            Assert.Equal("0.000m", Find<Label>(tdr, "lblCursor1").Text);
            // The cursors sit at samples 20 and 400, so 380 × 0.25 ns = 95 ns; that time at 66 %
            // of light speed, halved for the round trip, agrees with 9.398 m.
            Assert.Equal("9.398m", Find<Label>(tdr, "lblDistance").Text);
            var returnLoss = Find<TableLayoutPanel>(tdr, "tlpReturnLoss");
            Assert.Equal("0.0", returnLoss.GetControlFromPosition(1, 0).Text);
            Assert.Equal("3.8", returnLoss.GetControlFromPosition(1, 1).Text);

            // a file measured in feet opens in feet
            File.WriteAllBytes(Path.Combine(folder, "feet.caldelix"), Caldelix(unit: 0));
            FormTdr feet = Open("feet.caldelix");
            Assert.True(Find<RadioButton>(feet, "radioBtnFeet").Checked);
            // The same distance in feet, 9.398 / 0.3048, gives 30.835.
            Assert.Equal("30.835ft", Find<Label>(feet, "lblDistance").Text);
        }

        [Fact]
        public void FileWithBadCrcIsRefused()
        {
            byte[] bad = Caldelix();
            // Byte 300 is in the sample data at an even offset from byte 56, so the data CRC
            // covers it, and flipping one bit breaks that check.
            bad[300] ^= 0x01;
            File.WriteAllBytes(Path.Combine(folder, "bad.caldelix"), bad);
            FormTdr tdr = null;
            // A refused file shows one box captioned Error, answered with OK, and opens no window.
            var captions = Answer("OK", () => tdr = Open("bad.caldelix"));
            Assert.Null(tdr);
            Assert.Empty(main.MdiChildren);
            Assert.Equal(new[] { "Error" }, captions);

            // a month out of range, and a .btrx that is no archive, are refused the same way
            File.WriteAllBytes(Path.Combine(folder, "month13.caldelix"), Caldelix(month: 13));
            File.WriteAllText(Path.Combine(folder, "broken.btrx"), "not an archive");
            foreach (string name in new[] { "month13.caldelix", "broken.btrx" })
                Assert.Equal(new[] { "Error" }, Answer("OK", () => tdr = Open(name)));
            Assert.Null(tdr);
            Assert.Empty(main.MdiChildren);
        }

        [Fact]
        public void CursorDistanceFollowsVopAndArrowKeys()
        {
            FormTdr tdr = Open();
            Find<NumericUpDown>(tdr, "numUpDownVop").Value = 33;
            // Halving the VOP from 66 to 33 halves the distance, from 9.398 m to 4.699 m.
            Assert.Equal("4.699m", Find<Label>(tdr, "lblDistance").Text);

            // The non-public key handler is called by reflection with no sender; a Right key moves
            // cursor 1 away from zero.
            typeof(FormTdr).GetMethod("SignalPlot_ArrowKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(tdr, new object[] { null, new PreviewKeyDownEventArgs(Keys.Right) });
            Assert.NotEqual("0.000m", Find<Label>(tdr, "lblCursor1").Text);
        }

        [Fact]
        public void NotesSaveToBtrxAndReopen()
        {
            FormTdr tdr = Open();
            Find<NumericUpDown>(tdr, "numUpDownVop").Value = 70;
            tdr.Controls.Find("wave", true).OfType<TdrFileInfo>().Single().TxtNote.Text = "splice at 9 m";
            // Any change marks both the tab and the main caption with a trailing asterisk.
            Assert.EndsWith(" *", tdr.TabText);
            Assert.Equal("WaveMate - wave.caldelix *", main.Text);

            // Closing with changes asks to save; Cancel keeps the window, and so does Yes with the
            // save dialog cancelled.
            Assert.Equal(new[] { "Warning" }, Answer("Cancel", tdr.Close));
            // Answering Cancel to the warning leaves the window open.
            Assert.False(tdr.IsDisposed);
            // The two captions are the warning and then the save dialog.
            Assert.Equal(2, Answer("Yes", tdr.Close).Count);
            Assert.False(tdr.IsDisposed);

            // saved in feet, under a culture that writes a decimal comma
            Find<NumericUpDown>(tdr, "numUpDownVop").Value = 70.5m;
            Find<RadioButton>(tdr, "radioBtnFeet").Checked = true;
            string btrx = Path.Combine(folder, "wave.btrx");
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // The save runs under German culture, which writes 70,5, and the value must still read
            // back as 70.5; finally restores the culture for later tests.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.True(tdr.SaveFile(btrx));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
            // A successful save clears the changed flag, so the Close below asks nothing.
            Assert.False(tdr.FileNeedToSave);
            string distance = Find<Label>(tdr, "lblDistance").Text;
            tdr.Close();

            FormTdr reopened = Open("wave.btrx");
            Assert.Equal("splice at 9 m", reopened.Controls.Find("wave", true).OfType<TdrFileInfo>().Single().TxtNote.Text);
            Assert.Equal(70.5m, Find<NumericUpDown>(reopened, "numUpDownVop").Value);
            // VOP, unit and note all come back from the .btrx, so the distance text matches the
            // one shown before closing.
            Assert.Equal(distance, Find<Label>(reopened, "lblDistance").Text);
        }

        [Fact]
        public void ExitAsksOnceForEachChangedWindow()
        {
            FormTdr tdr = Open();
            tdr.Controls.Find("wave", true).OfType<TdrFileInfo>().Single().TxtNote.Text = "splice at 9 m";
            // Cancel on the exit warning keeps the main window and its unsaved change.
            Assert.Equal(new[] { "Warning" }, Answer("Cancel", main.Close));
            Assert.False(main.IsDisposed);
            Assert.True(tdr.FileNeedToSave);

            var list = main.Controls.Find("listViewFile", true).OfType<ListView>().Single();
            // This width is expected to be written to settings when the main window closes.
            list.Columns[0].Width = 123;
            // No closes without saving, and the single changed window produces only one warning.
            Assert.Equal(new[] { "Warning" }, Answer("No", main.Close));
            Assert.True(main.IsDisposed);
            Assert.Equal(123, WaveMate.Properties.Settings.Default.F_File_Col0);
        }

        [Fact]
        public void InstallerDownloadsOffTheWindowThread()
        {
            string drive = TempFolder();
            byte[] installer = CaldelixDeviceProcess.Bytes(1 << 20);
            // 99.0.0.0: newer than whatever version the test host reports.
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(drive, "YOUR_SOFTWARE_FOLDER_ID")).FullName, "WaveMate_99.0.0.0.exe"), installer);
            Environment.SetEnvironmentVariable("GOOGLE_DRIVE_DIR", drive);
            try
            {
                // The non-public server field is read by reflection so the test can hook its
                // download progress.
                var server = (TormeFen.CaldelixServer)typeof(FormMain).GetField("caldelixServer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(main);
                bool offWindowThread = false;
                // InvokeRequired is true only when the handler runs on a thread other than the
                // window's.
                server.FileDownloadProgress += (s, e) => offWindowThread = main.InvokeRequired;
                var status = main.Controls.OfType<StatusStrip>().Single().Items[0];
                System.Threading.SynchronizationContext.SetSynchronizationContext(null); // see SyncDeviceTests
                Answer("Yes", () =>
                {
                    // The first item of the last top-level menu starts the update. Answer says Yes
                    // to the prompts, and Until pumps messages for up to 30 seconds while waiting
                    // for the status text.
                    main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Last().DropDownItems[0].PerformClick();
                    Assert.True(Until(() => status.Text.StartsWith("The installer was downloaded."), 30000), status.Text);
                });
                Assert.True(offWindowThread);
                // The installer lands byte for byte in the folder the main window was opened on.
                Assert.Equal(installer, File.ReadAllBytes(Path.Combine(folder, "WaveMate_99.0.0.0.exe")));
            }
            finally
            {
                // Clearing the variable and deleting the folder keep later tests from being
                // offered an update.
                Environment.SetEnvironmentVariable("GOOGLE_DRIVE_DIR", null);
                Directory.Delete(drive, true);
            }
        }

        [Fact]
        public void FileListShowsConfiguredExtensionsAndFollowsTheFolder()
        {
            // Only the configured extensions appear, and new.caldelix is written after the list
            // exists, so the list has to follow changes in the folder.
            File.WriteAllText(Path.Combine(folder, "readme.txt"), "not a waveform");
            File.WriteAllBytes(Path.Combine(folder, "old.btrx"), new byte[1]);
            var list = main.Controls.Find("listViewFile", true).OfType<ListView>().Single();
            File.WriteAllBytes(Path.Combine(folder, "new.caldelix"), Caldelix());
            // Three items, because the text file is left out.
            Assert.True(Until(() => list.Items.Count == 3));
            Assert.Equal(new[] { "new.caldelix", "old.btrx", "wave.caldelix" }, list.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(n => n));

            // Last Modified sorts by time, not by the date's text
            File.SetLastWriteTime(Path.Combine(folder, "old.btrx"), new DateTime(2023, 12, 1));
            File.SetLastWriteTime(Path.Combine(folder, "wave.caldelix"), new DateTime(2024, 1, 5));
            File.SetLastWriteTime(Path.Combine(folder, "new.caldelix"), new DateTime(2024, 2, 1));
            // Waiting until no modified-time cell shows the current year confirms that the list
            // has picked up the new times.
            Assert.True(Until(() => list.Items.Cast<ListViewItem>().All(i => !i.SubItems[1].Text.Contains(DateTime.Now.Year.ToString()))));
            // OnColumnClick is protected, so reflection raises a click on the Last Modified
            // column.
            typeof(ListView).GetMethod("OnColumnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(list, new object[] { new ColumnClickEventArgs(1) });
            var byTime = new[] { "old.btrx", "wave.caldelix", "new.caldelix" };
            var names = list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
            // Either direction is accepted, because the test does not fix whether the first click
            // sorts ascending or descending.
            Assert.True(names.SequenceEqual(byTime) || names.SequenceEqual(Enumerable.Reverse(byTime)), string.Join(", ", names));
        }

        [Fact]
        public void ReportPrintsToPreview()
        {
            FormTdr tdr = Open();
            // CreatePrintDocument2 must run before printDocument2 is used. The preview controller
            // renders pages in memory, so no printer is needed, and at least one page must come
            // out.
            tdr.CreatePrintDocument2();
            var preview = new PreviewPrintController();
            tdr.printDocument2.PrintController = preview;
            tdr.printDocument2.Print();
            Assert.NotEmpty(preview.GetPreviewPageInfo());
        }

        [Fact]
        public void LanguageSwitchRenewsOpenWindowsAndFileList()
        {
            FormTdr tdr = Open();
            var items = main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).ToList();
            var list = main.Controls.Find("listViewFile", true).OfType<ListView>().Single();
            try
            {
                // Language items are found by the culture name in their Tag. Switching renews the
                // labels in the open window, the list columns and the menu.
                items.Single(i => (string)i.Tag == "ko-KR").PerformClick();
                Assert.Equal("미터", Find<RadioButton>(tdr, "radioBtnMeter").Text);
                Assert.Equal("이름", list.Columns[0].Text);
                Assert.Equal("파일(&F)", main.MainMenuStrip.Items[0].Text);
            }
            finally
            {
                // English is restored in finally, so a failed assertion does not leave later tests
                // running in Korean.
                items.Single(i => (string)i.Tag == "en-US").PerformClick();
            }
            Assert.Equal("Meter", Find<RadioButton>(tdr, "radioBtnMeter").Text);
            Assert.Equal("Name", list.Columns[0].Text);
        }

        [Fact]
        public void AboutShowsNameAndVersion()
        {
            // The about box is built without being shown and is disposed after the check.
            using (var about = new FormAbout())
                Assert.Equal("WaveMate v1.0.0.0", Find<Label>(about, "lblProductName").Text);
        }
    }
}
