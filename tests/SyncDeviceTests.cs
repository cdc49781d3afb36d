using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WaveMate;
using Xunit;
using static Tests.WaveMateForms;

namespace Tests
{
    // Sync Device and the main window's firmware update, against the device stand-in with WaveMate's identity.
    [Collection("Caldelix device")]
    public class SyncDeviceTests : IDisposable
    {
        readonly string folder = TempFolder();
        /// <summary>
        /// The two files have different contents, so downloading one in place of the other would
        /// show.
        /// </summary>
        readonly byte[] wave = Caldelix(), wave2 = Caldelix(0x0BADF00D);

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        CaldelixDeviceProcess Plug(params string[] options)
        {
            // The device is plugged with WaveMate's PID and GUID so that FormDevice finds it.
            var device = new CaldelixDeviceProcess(UsbInfo.PID, UsbInfo.GUID, "usb", options);
            // The tester names its files by date and time.
            foreach (string file in Directory.GetFiles(device.Folder))
                File.Delete(file);
            // The date column is read from these names.
            File.WriteAllBytes(Path.Combine(device.Folder, "20240115_143005.caldelix"), wave);
            File.WriteAllBytes(Path.Combine(device.Folder, "20240115_144510.caldelix"), wave2);
            return device;
        }

        static ListView ListOf(FormDevice form, int count)
        {
            var list = Find<ListView>(form, "listViewFile");
            // The message label goes into the failure text, showing how far the scan got.
            Assert.True(Until(() => list.Items.Count == count, 20000), Find<Label>(form, "lblMessage").Text);
            return list;
        }

        [Fact]
        public void SyncListsDatesDownloadsCheckedFilesAndReportsTheDevice()
        {
            using (var device = Plug())
            using (var form = new FormDevice(folder))
            {
                DeviceInfoReadyEventArgs info = null;
                form.DeviceInfoReady += (s, e) => info = (DeviceInfoReadyEventArgs)e;
                form.Show();
                var list = ListOf(form, 2);
                var item = list.Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == "20240115_143005.caldelix");
                // Only the date part is compared, through ToShortDateString so it matches the
                // culture's format.
                Assert.Equal(new DateTime(2024, 1, 15, 14, 30, 5).ToShortDateString(), item.SubItems[2].Text.Split(' ')[0]);

                // Both files are checked, so both are downloaded.
                Find<Button>(form, "btnDownload").PerformClick();
                Assert.True(Until(() => Find<Label>(form, "lblMessage").Text == "File download complete.", 20000));
                Assert.Equal(wave, File.ReadAllBytes(Path.Combine(folder, "20240115_143005.caldelix")));
                Assert.Equal(wave2, File.ReadAllBytes(Path.Combine(folder, "20240115_144510.caldelix")));

                // info is read after Close, and DeviceInfoReady has been raised by then.
                form.Close();
                Assert.Equal(CaldelixDeviceProcess.Model, info.MID);
                Assert.Equal(device.Uid, info.UID);
                Assert.Equal(CaldelixDeviceProcess.Firmware, info.FWV);
            }
        }

        [Fact]
        public void TransferOfAFileTheDeviceNoLongerHoldsFails()
        {
            using (var device = Plug())
            using (var form = new FormDevice(folder))
            {
                form.Show();
                var list = ListOf(form, 2);
                // The second file is unchecked and the first deleted from the device, so the one
                // file to transfer is missing there.
                list.Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == "20240115_144510.caldelix").Checked = false;
                File.Delete(Path.Combine(device.Folder, "20240115_143005.caldelix"));
                Find<Button>(form, "btnDownload").PerformClick();
                // This text must match the form's message exactly.
                Assert.True(Until(() => Find<Label>(form, "lblMessage").Text == "File transer failed..", 20000));
                form.Close();
            }
        }

        [Fact]
        public void NoDeviceListsNothing()
        {
            using (var form = new FormDevice(folder))
            {
                form.Show();
                Assert.True(Until(() => Find<Label>(form, "lblMessage").Text == "Scanning devices.."));
                // This is only a 2.5 s wait, so a late scan result would have time to show.
                Until(() => false, 2500);
                Assert.Empty(Find<ListView>(form, "listViewFile").Items);
                // With no device there is no missing driver to report.
                Assert.False(Find<Button>(form, "btnDriver").Visible);
                form.Close();
            }
        }

        [Fact]
        public void MissingDriverIsInstalledThenTheDeviceIsFound()
        {
            // an installer that cannot be started gives its error, and the install ends
            string cwd = Environment.CurrentDirectory;
            // With the test folder as working directory, the installer cannot be started. The
            // finally block restores the original for later tests.
            Environment.CurrentDirectory = folder;
            try
            {
                System.Threading.Tasks.Task<int> install = null;
                // Answer clicks OK on each message box and returns their captions. Only one box,
                // "Error", is expected.
                Assert.Equal(new[] { "Error" }, Answer("OK", () => install = new TormeFen.CaldelixDriver().DriverInstall()));
                Assert.True(install.Wait(5000));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }

            using (var device = Plug("--driver-missing"))
            {
                using (var form = new FormDevice(folder))
                {
                    form.Show();
                    var driver = Find<Button>(form, "btnDriver");
                    Assert.True(Until(() => driver.Visible && Find<Label>(form, "lblMessage").Text == "Please intsall driver."));
                    driver.PerformClick();
                    Assert.True(Until(() => new TormeFen.CaldelixDriver().CheckDriverInstalled(UsbInfo.VID, UsbInfo.PID), 20000));
                    form.Close();
                }
                // A new form after the install has to find the device and list both files.
                using (var form = new FormDevice(folder))
                {
                    form.Show();
                    ListOf(form, 2);
                    form.Close();
                }
            }
        }

        [Fact]
        public void MainWindowWritesNewerFirmwareFromDriveToTheDevice()
        {
            string drive = TempFolder();
            byte[] image = CaldelixDeviceProcess.Bytes(3000);
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(drive, "YOUR_FIRMWARE_FOLDER_ID")).FullName, CaldelixDeviceProcess.Model + "_1.5.0.0"), image);
            Environment.SetEnvironmentVariable("GOOGLE_DRIVE_DIR", drive);
            try
            {
                using (var device = Plug())
                using (var main = new FormMain(folder))
                {
                    main.Show();
                    var status = main.Controls.OfType<StatusStrip>().Single().Items[0];
                    var info = new DeviceInfoReadyEventArgs { MID = CaldelixDeviceProcess.Model, UID = device.Uid, FWV = CaldelixDeviceProcess.Firmware };
                    // xunit runs each test on a pool thread, and Mono's WinForms context posts to the thread that made the
                    // process's first control: UpdateCheck's awaits continue on the pool instead, as FormMain's handlers allow.
                    System.Threading.SynchronizationContext.SetSynchronizationContext(null);
                    var captions = Answer("Yes", () =>
                    {
                        // The handler is private, so it is invoked through reflection with the
                        // identity FormDevice would report.
                        typeof(FormMain).GetMethod("FormDevice_DeviceInfoReady", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(main, new object[] { null, info });
                        Assert.True(Until(() => status.Text == "The device firmware was updated.", 30000), status.Text);
                    });
                    // Two Notice boxes are expected, and both are answered Yes.
                    Assert.Equal(new[] { "Notice", "Notice" }, captions);
                    Assert.Equal(image, File.ReadAllBytes(Path.Combine(device.Folder, "firmware.bin")));
                    main.Close();
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("GOOGLE_DRIVE_DIR", null);
                Directory.Delete(drive, true);
            }
        }
    }
}
