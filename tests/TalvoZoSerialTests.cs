// TalvoZo's CaldelixSerial against the device stand-in's serial mode (a pty linked as /dev/ttyUSBn).
// Mono's SerialPort opens a pty only with stubs/serial-shim preloaded (LD_PRELOAD), and the download
// path joined with "\" needs MONO_IOMAP=all: the test command sets both.
using System;
using System.IO;
using System.Threading;
using TalvoZo;
using Xunit;

namespace Tests
{
    [Collection("Caldelix device")]
    public class TalvoZoSerialTests : IDisposable
    {
        /// <summary>
        /// No other test device uses this PID. 7E53, used below, has no device at all.
        /// </summary>
        const string SerialPid = "7E52";
        readonly CaldelixDeviceProcess device = new CaldelixDeviceProcess(SerialPid, "serial");
        readonly CaldelixSerial serial = new CaldelixSerial(CaldelixDeviceProcess.Prefix, CaldelixDeviceProcess.Vid, SerialPid);

        public void Dispose()
        {
            // The port is stopped before its device goes away.
            serial.StopRunning();
            device.Dispose();
        }

        [Fact]
        public void SearchFindsOnlyThePortOfItsVidPid()
        {
            Assert.Contains(device.Where, serial.Search());
            Assert.DoesNotContain(device.Where, new CaldelixSerial(CaldelixDeviceProcess.Prefix, CaldelixDeviceProcess.Vid, "7E53").Search());
        }

        [Fact]
        public void OpenIsOpenClose()
        {
            Assert.True(serial.Open(device.Where));
            Assert.True(serial.IsOpen());
            Assert.True(serial.Close());
            Assert.False(serial.IsOpen());
        }

        [Fact]
        public void HandshakeAndDownloadOverThePort()
        {
            Assert.True(serial.Open(device.Where));
            // Poll repeats Handshake until it returns true.
            Assert.True(CaldelixDeviceProcess.Poll(serial.Handshake));
            Assert.Equal(device.Uid, serial.UID);
            string downloads = Path.Combine(device.Folder, "downloads");
            Directory.CreateDirectory(downloads);
            var done = new AutoResetEvent(false);
            serial.FileTransferCompleted += (s, e) => done.Set();
            // FileTransferPath is not set yet on this first run.
            serial.FileTransferLists.Add("a-name-longer-than-26-chars.caldelix"); // the protocol's name field has 26 bytes
            serial.FileTransferAsync();
            Assert.True(done.WaitOne(30000));
            Assert.Equal(serial.DC_FAIL, serial.FileTransferCode);
            serial.FileTransferLists[0] = "wave1.caldelix";
            serial.FileTransferPath = downloads;
            // The stop comes before FileTransferAsync, so the second run must still succeed.
            serial.FileTransferStop(); // a stop meant for an earlier transfer does not end this one
            serial.FileTransferAsync();
            Assert.True(done.WaitOne(30000));
            Assert.Equal(serial.DC_SUCCESS, serial.FileTransferCode);
            Assert.Equal(File.ReadAllBytes(Path.Combine(device.Folder, "wave1.caldelix")), File.ReadAllBytes(Path.Combine(downloads, "wave1.caldelix")));
        }

        [Fact]
        public void SystemUpdateOverThePort()
        {
            // with no port the update ends at once, as a frame error
            Assert.True(serial.SystemUpdateSet(Path.Combine(device.Folder, "wave1.caldelix"), null));
            // The port is not open yet.
            Assert.True(CaldelixDeviceProcess.Poll(serial.SystemUpdate, 5000));
            Assert.True(serial.SystemUpdateFrameError);
            // bytes given next replace the file given before
            Assert.True(serial.Open(device.Where));
            byte[] image = CaldelixDeviceProcess.Bytes(1000);
            // An empty path with bytes sends the bytes.
            Assert.True(serial.SystemUpdateSet("", image));
            Assert.True(CaldelixDeviceProcess.Poll(serial.SystemUpdate));
            Assert.Equal(serial.DC_SUCCESS, serial.SystemUpdateCode);
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(device.Folder, "firmware.bin")));
            // a stop while the packets go out is no success
            var started = new ManualResetEvent(false);
            // The first progress event holds the sender for 500 ms, so StopRunning arrives while
            // packets are still going out.
            serial.SystemUpdateProgress += (s, e) => { if (!started.WaitOne(0)) { started.Set(); Thread.Sleep(500); } };
            Assert.True(serial.SystemUpdateSet("", CaldelixDeviceProcess.Bytes(4096)));
            serial.SystemUpdate();
            Assert.True(started.WaitOne(10000));
            serial.StopRunning();
            Assert.NotEqual(serial.DC_SUCCESS, serial.SystemUpdateCode);
        }

        [Fact]
        public void SystemUpdateEndsWhenTheDeviceDoesNotAnswer()
        {
            using (var hung = new CaldelixDeviceProcess("7E55", "serial", "--firmware-hangs"))
            {
                var other = new CaldelixSerial(CaldelixDeviceProcess.Prefix, CaldelixDeviceProcess.Vid, hung.Pid);
                Assert.True(other.Open(hung.Where));
                Assert.True(other.SystemUpdateSet("", CaldelixDeviceProcess.Bytes(100)));
                Assert.True(CaldelixDeviceProcess.Poll(other.SystemUpdate, 10000));
                Assert.True(other.SystemUpdateFrameError);
                other.StopRunning();
            }
        }

        [Fact]
        public void IsOpenIsFalseOnceTheDeviceIsGone()
        {
            Assert.True(serial.Open(device.Where));
            Assert.True(serial.IsOpen());
            // Unplug removes the port, and IsOpen must notice this without a Close.
            device.Unplug();
            Assert.False(serial.IsOpen());
        }
    }
}
