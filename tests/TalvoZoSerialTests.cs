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
        const string SerialPid = "7E52";
        readonly CaldelixDeviceProcess device = new CaldelixDeviceProcess(SerialPid, "serial");
        readonly CaldelixSerial serial = new CaldelixSerial(CaldelixDeviceProcess.Prefix, CaldelixDeviceProcess.Vid, SerialPid);

        public void Dispose()
        {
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
            Assert.True(CaldelixDeviceProcess.Poll(serial.Handshake));
            Assert.Equal(device.Uid, serial.UID);
            string downloads = Path.Combine(device.Folder, "downloads");
            Directory.CreateDirectory(downloads);
            var done = new ManualResetEvent(false);
            serial.FileTransferCompleted += (s, e) => done.Set();
            serial.FileTransferLists.Add("wave1.caldelix");
            serial.FileTransferPath = downloads;
            serial.FileTransferAsync();
            Assert.True(done.WaitOne(30000));
            Assert.Equal(serial.DC_SUCCESS, serial.FileTransferCode);
            Assert.Equal(File.ReadAllBytes(Path.Combine(device.Folder, "wave1.caldelix")), File.ReadAllBytes(Path.Combine(downloads, "wave1.caldelix")));
        }

        [Fact]
        public void IsOpenIsFalseOnceTheDeviceIsGone()
        {
            Assert.True(serial.Open(device.Where));
            Assert.True(serial.IsOpen());
            device.Unplug();
            Assert.False(serial.IsOpen());
        }
    }
}
