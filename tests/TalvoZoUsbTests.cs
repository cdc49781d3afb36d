// TalvoZo's CaldelixUsb jobs against the device stand-in (through the WinUSBNet stand-in).
using System;
using System.IO;
using System.Threading;
using TalvoZo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit never runs test classes that share this collection name at the same time, so only one
    /// of them talks to the device at once.
    /// </summary>
    [Collection("Caldelix device")]
    public class TalvoZoUsbTests : IClassFixture<UsbDeviceFixture>, IDisposable
    {
        /// <summary>
        /// Shared by every test in the class through IClassFixture; it supplies the product ID, the
        /// device's folder, its UID and the lines the device logs.
        /// </summary>
        readonly UsbDeviceFixture device;
        /// <summary>
        /// Each test gets its own connection object, which is searched in the constructor and
        /// stopped in Dispose.
        /// </summary>
        readonly CaldelixUsb usb = new CaldelixUsb(CaldelixDeviceProcess.Prefix, CaldelixDeviceProcess.Vid, UsbDeviceFixture.UsbPid, CaldelixDeviceProcess.Guid);
        /// <summary>
        /// A fresh GUID keeps each test's download folder apart, and Dispose deletes it with
        /// everything in it.
        /// </summary>
        readonly string downloads = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "caldelix-dl-" + Guid.NewGuid().ToString("N"))).FullName;

        public TalvoZoUsbTests(UsbDeviceFixture device)
        {
            this.device = device;
            // Every test depends on the device being found, so a failed search fails the test
            // here.
            Assert.True(usb.Search());
        }

        public void Dispose()
        {
            // Stopping comes before the folder is deleted, so no transfer is still writing into
            // it; it also releases the device.
            usb.StopRunning();
            Directory.Delete(downloads, true);
        }

        [Fact]
        public void SearchMatchesVidPidAndProduct()
        {
            // Only the product ID differs from the device's, and the search must not match.
            var otherPid = new CaldelixUsb(CaldelixDeviceProcess.Prefix, CaldelixDeviceProcess.Vid, "7E59", CaldelixDeviceProcess.Guid);
            Assert.False(otherPid.Search());
            otherPid.StopRunning();
            // Here only the product string differs.
            var otherProduct = new CaldelixUsb("BRIVO", CaldelixDeviceProcess.Vid, UsbDeviceFixture.UsbPid, CaldelixDeviceProcess.Guid);
            Assert.False(otherProduct.Search());
            otherProduct.StopRunning();
        }

        [Fact]
        public void HandshakeReadsIdentity()
        {
            // Poll keeps evaluating Handshake until it reports true, after which the identity
            // fields are compared with the device's values.
            Assert.True(CaldelixDeviceProcess.Poll(usb.Handshake));
            Assert.Equal(CaldelixDeviceProcess.Model, usb.MID);
            Assert.Equal(device.Uid, usb.UID);
            Assert.Equal(CaldelixDeviceProcess.Firmware, usb.FWV);
        }

        [Fact]
        public void FileListNamesTheStoredFiles()
        {
            byte code = 0;
            int progress = 0;
            usb.FileListProgress += (s, e) => progress = ((ProgressEventArgs)e).Progress;
            usb.FileListCompleted += (s, e) => code = ((CompleteEventArgs)e).Code;
            // A zero code means the completed handler has not run yet, so the condition waits for
            // both the done flag and the event.
            Assert.True(CaldelixDeviceProcess.Poll(() => usb.FileList() && code != 0)); // the completed event follows the done flag
            Assert.Equal(usb.DC_SUCCESS, code);
            Assert.Equal(100, progress);
            Assert.Equal(new[] { "big.caldelix", "wave1.caldelix" }, usb.FileLists);
        }

        /// <summary>
        /// Adds handlers, starts the transfer of the one named file and waits up to 30 seconds for
        /// the completed event, returning its arguments.
        /// </summary>
        CompleteEventArgs Download(string name, Action onProgress = null)
        {
            CompleteEventArgs result = null;
            var done = new ManualResetEvent(false);
            usb.FileTransferProgress += (s, e) => onProgress?.Invoke();
            usb.FileTransferCompleted += (s, e) => { result = (CompleteEventArgs)e; done.Set(); };
            usb.FileTransferLists.Clear();
            usb.FileTransferLists.Add(name);
            usb.FileTransferPath = downloads;
            usb.FileTransferAsync();
            Assert.True(done.WaitOne(30000));
            return result;
        }

        [Fact]
        public void FileTransferDownloadsTheFile()
        {
            int progressEvents = 0;
            usb.FileTransferStop(); // a stop meant for an earlier transfer does not end this one
            Assert.Equal(usb.DC_SUCCESS, Download("wave1.caldelix", () => progressEvents++).Code);
            // The 3000-byte file arrives in chunks of at most 1024 bytes, 1024 + 1024 + 952, with
            // one progress event for each.
            Assert.Equal(3, progressEvents); // 1024 + 1024 + 952 bytes
            Assert.Equal(File.ReadAllBytes(Path.Combine(device.Folder, "wave1.caldelix")), File.ReadAllBytes(Path.Combine(downloads, "wave1.caldelix")));
        }

        [Fact]
        public void FileTransferOfAFileTheDeviceDoesNotHoldFails()
        {
            // A name the device does not hold ends with DC_FAIL and leaves no partial file.
            Assert.Equal(usb.DC_FAIL, Download("missing.caldelix").Code);
            Assert.False(File.Exists(Path.Combine(downloads, "missing.caldelix")));
            Assert.Equal(usb.DC_FAIL, Download("a-name-longer-than-26-chars.caldelix").Code); // the protocol's name field has 26 bytes
        }

        [Fact]
        public void SystemUpdateWritesTheImage()
        {
            // 1000 = 31 × 32 + 8, so the packets hold 32 bytes each.
            byte[] image = CaldelixDeviceProcess.Bytes(1000); // 31 full packets and one of 8 bytes
            int progress = 0;
            usb.SystemUpdateProgress += (s, e) => progress = ((ProgressEventArgs)e).Progress;
            // An empty path together with a byte array makes the array the image.
            Assert.True(usb.SystemUpdateSet("", image));
            Assert.True(CaldelixDeviceProcess.Poll(usb.SystemUpdate));
            Assert.Equal(usb.DC_SUCCESS, usb.SystemUpdateCode);
            Assert.Equal(100, progress);
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(device.Folder, "firmware.bin")));
        }

        [Fact]
        public void SystemUpdateOfAnImageTheDeviceRefusesIsDenied()
        {
            string file = Path.Combine(downloads, "too-big.bin");
            File.WriteAllBytes(file, CaldelixDeviceProcess.Bytes(4097)); // the stand-in takes 4096 bytes at most
            // One byte over the limit, written to a file so that the path form is exercised.
            Assert.True(usb.SystemUpdateSet(file, null));
            Assert.True(CaldelixDeviceProcess.Poll(usb.SystemUpdate));
            Assert.Equal(usb.DC_DENY, usb.SystemUpdateCode);
            // bytes given next replace the file given before
            byte[] image = CaldelixDeviceProcess.Bytes(100);
            Assert.True(usb.SystemUpdateSet("", image));
            Assert.True(CaldelixDeviceProcess.Poll(usb.SystemUpdate));
            Assert.Equal(usb.DC_SUCCESS, usb.SystemUpdateCode);
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(device.Folder, "firmware.bin")));
            // a file that is gone fails the update
            Assert.True(usb.SystemUpdateSet(Path.Combine(downloads, "gone.bin"), null));
            Assert.True(CaldelixDeviceProcess.Poll(usb.SystemUpdate));
            Assert.Equal(usb.DC_FAIL, usb.SystemUpdateCode);
        }

        [Fact]
        public void SystemUpdateEndsWhenTheDeviceDoesNotAnswer()
        {
            // A separate device process with its own product ID, started with an option to stop
            // answering during the update.
            using (var hung = new CaldelixDeviceProcess("7E54", "usb", "--firmware-hangs"))
            {
                var other = new CaldelixUsb(CaldelixDeviceProcess.Prefix, CaldelixDeviceProcess.Vid, hung.Pid, CaldelixDeviceProcess.Guid);
                Assert.True(other.Search());
                Assert.True(other.SystemUpdateSet("", CaldelixDeviceProcess.Bytes(100)));
                // The update must end within 10 seconds instead of hanging, with
                // SystemUpdateFrameError set.
                Assert.True(CaldelixDeviceProcess.Poll(other.SystemUpdate, 10000));
                Assert.True(other.SystemUpdateFrameError);
                other.StopRunning();
            }
        }

        [Fact]
        public void RemoteControlSendsTheKey()
        {
            Assert.True(usb.RemoteControl(0x41));
            Assert.True(device.WaitForLine("remote key 0x41", 10000));
        }

        [Fact]
        public void StopRunningEndsATransferAndFreesTheDevice()
        {
            var started = new ManualResetEvent(false);
            CompleteEventArgs result = null;
            // The first progress event shows the transfer is under way, so the stop lands
            // mid-transfer.
            usb.FileTransferProgress += (s, e) => started.Set();
            usb.FileTransferCompleted += (s, e) => result = (CompleteEventArgs)e;
            usb.FileTransferLists.Add("big.caldelix");
            usb.FileTransferPath = downloads;
            usb.FileTransferAsync();
            Assert.True(started.WaitOne(10000));
            usb.StopRunning();
            Assert.True(CaldelixDeviceProcess.Poll(() => result != null, 10000));
            Assert.Equal(usb.DC_FAIL, result.Code);
            // Send returns 0 once StopRunning has released the device.
            Assert.Equal(0, usb.Send(new CaldelixProtocol().MakeFrame(new byte[] { 0x10 }, 1)));
        }

        [Fact]
        public void StopRunningDuringAFirmwareUpdateIsNoSuccess()
        {
            var started = new ManualResetEvent(false);
            // Only the first progress event sleeps half a second, which keeps the update running
            // while StopRunning executes; WaitOne(0) checks the event without blocking.
            usb.SystemUpdateProgress += (s, e) => { if (!started.WaitOne(0)) { started.Set(); Thread.Sleep(500); } };
            Assert.True(usb.SystemUpdateSet("", CaldelixDeviceProcess.Bytes(4096)));
            usb.SystemUpdate();
            Assert.True(started.WaitOne(10000));
            usb.StopRunning();
            Assert.NotEqual(usb.DC_SUCCESS, usb.SystemUpdateCode);
        }
    }
}
