using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TormeFen;
using Xunit;

namespace Tests {
    // TormeFen.CaldelixServer against a Drive folder made here (the Google.Apis.Drive.v3 stand-in reads GOOGLE_DRIVE_DIR).
    public class CaldelixServerTests : IDisposable {
        /// <summary>
        /// Each test gets its own Drive folder under the temp path, so files from other tests or
        /// earlier runs are never seen, and Dispose deletes the whole tree.
        /// </summary>
        private readonly string drive = Path.Combine(Path.GetTempPath(), "drive-" + Guid.NewGuid().ToString("N"));
        private readonly string sw, fw, downloads;

        public CaldelixServerTests() {
            // Installers and release notes go in sw, firmware images in fw. Each test writes only
            // the files it needs.
            sw = Directory.CreateDirectory(Path.Combine(drive, "YOUR_SOFTWARE_FOLDER_ID")).FullName;
            fw = Directory.CreateDirectory(Path.Combine(drive, "YOUR_FIRMWARE_FOLDER_ID")).FullName;
            downloads = Directory.CreateDirectory(Path.Combine(drive, "downloads")).FullName;
            // This is set process-wide after the folders exist, so Dispose clears it before
            // deleting the tree.
            Environment.SetEnvironmentVariable("GOOGLE_DRIVE_DIR", drive);
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("GOOGLE_DRIVE_DIR", null);
            Directory.Delete(drive, true);
        }

        // UpdateCheck and ReleaseNoteCheck are async void: wait (awaiting, so their continuations can run) up to 10 s.
        private static async Task Until(Func<bool> done) {
            // 200 tries of 50 ms make the 10 s. The check after the loop lets a result that lands
            // on the last delay still pass.
            for (int i = 0; i < 200 && !done(); i++)
                await Task.Delay(50);
            Assert.True(done(), "timed out");
        }

        private static async Task<NewSoftwareEventArgs> CheckSoftware(CaldelixServer server, string version) {
            NewSoftwareEventArgs found = null;
            // The handler is attached before UpdateCheck starts, so an event raised early cannot
            // be missed.
            server.NewSoftwareFound += (s, e) => found = (NewSoftwareEventArgs)e;
            server.UpdateCheck("WaveMate", version);
            await Until(() => found != null);
            return found;
        }

        [Fact]
        public async Task NewerInstallerIsFoundAndDownloadedWhole() {
            // With 100000 bytes the progress below comes as exactly four quarter steps.
            byte[] setup = CaldelixDeviceProcess.Bytes(100000);
            File.WriteAllBytes(Path.Combine(sw, "WaveMate_1.0.0.0.exe"), CaldelixDeviceProcess.Bytes(10));
            File.WriteAllBytes(Path.Combine(sw, "WaveMate_9.0.0.0.exe"), setup);
            File.WriteAllText(Path.Combine(sw, "WaveMate_ReleaseNote.txt"), "notes");
            var server = new CaldelixServer();
            var progress = new List<int>();
            server.FileDownloadProgress += (s, e) => progress.Add(((FileDownloadEventArgs)e).Progress);

            NewSoftwareEventArgs found = await CheckSoftware(server, "1.0.0.0");
            Assert.True(found.Success);
            Assert.Equal("9.0.0.0", found.Version);

            Assert.True(server.DownloadInstaller(downloads));
            Assert.True(server.UpdateSwReady);
            Assert.Equal(new[] { 25, 50, 75, 100 }, progress);
            Assert.Equal(setup, File.ReadAllBytes(Path.Combine(downloads, "WaveMate_9.0.0.0.exe")));
        }

        [Fact]
        public async Task NewerFirmwareIsDownloadedIntoStream() {
            byte[] image = CaldelixDeviceProcess.Bytes(5000);
            File.WriteAllBytes(Path.Combine(fw, "CT-200_1.1.0.0"), CaldelixDeviceProcess.Bytes(10));
            File.WriteAllBytes(Path.Combine(fw, "CT-200_1.2.0.0"), image);
            File.WriteAllBytes(Path.Combine(fw, "CT-300_2.0.0.0"), CaldelixDeviceProcess.Bytes(20));
            var server = new CaldelixServer();

            server.UpdateCheck("", "", "CT-200", "1.0.0.0");
            await Until(() => server.UpdateFwReady);
            Assert.Equal(image, server.UpdateFwStream.ToArray());
        }

        [Fact]
        public async Task ReleaseNoteIsFoundAndSaved() {
            File.WriteAllText(Path.Combine(sw, "WaveMate_ReleaseNote.txt"), "9.0.0.0: faster sync");
            var server = new CaldelixServer();
            bool found = false;
            server.ReleaseNoteFound += (s, e) => found = true;

            // a note file held open by another program is skipped, and the check goes on; the context
            // stands for the window's, where an exception that escapes ends the program
            var window = new RecordingContext();
            System.Threading.SynchronizationContext.SetSynchronizationContext(window);
            // This lock is on the note's file name in the temp folder. FileShare.None makes any
            // other open of that file fail while the lock is held.
            using (new FileStream(Path.Combine(Path.GetTempPath(), "WaveMate_ReleaseNote.txt"), FileMode.Create, FileAccess.Write, FileShare.None)) {
                server.ReleaseNoteCheck("WaveMate", "");
                await Until(() => server.SwReleaseNotePath.Length > 0);
                // This gives a failing continuation time to reach the context before Escaped is
                // checked.
                await Task.Delay(500);
            }
            Assert.Null(window.Escaped);
            // Once the lock is released, the same check has to succeed.
            server.ReleaseNoteCheck("WaveMate", "");
            try {
                await Until(() => found);
                Assert.Equal(1, server.GetUpdateMsgCount());
                // The note's stream is closed just after the event.
                await Until(() => Text(server.SwReleaseNotePath) == "9.0.0.0: faster sync");
            } finally {
                // The note is saved outside the Drive folder, so Dispose would not remove it.
                File.Delete(server.SwReleaseNotePath);
            }
        }

        // Runs posted work on the pool and keeps what it throws.
        private class RecordingContext : System.Threading.SynchronizationContext {
            public Exception Escaped;
            public override void Post(System.Threading.SendOrPostCallback d, object state) {
                System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { d(state); } catch (Exception e) { Escaped = e; } });
            }
        }

        private static string Text(string path) {
            // The server may still hold the note open, so the file is opened with ReadWrite and
            // Delete sharing to keep this read from failing.
            using (var r = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return r.ReadToEnd();
        }

        [Fact]
        public async Task NoDriveFolderGivesNoSuccess() {
            // This folder is never created.
            Environment.SetEnvironmentVariable("GOOGLE_DRIVE_DIR", Path.Combine(drive, "missing"));

            NewSoftwareEventArgs found = await CheckSoftware(new CaldelixServer(), "1.0.0.0");
            Assert.False(found.Success);
            Assert.Null(found.Version);
        }

        [Fact]
        public async Task SameVersionGivesNoVersion() {
            File.WriteAllBytes(Path.Combine(sw, "WaveMate_1.0.0.0.exe"), CaldelixDeviceProcess.Bytes(10));

            NewSoftwareEventArgs found = await CheckSoftware(new CaldelixServer(), "1.0.0.0");
            Assert.True(found.Success);
            Assert.Null(found.Version);
        }

        [Fact]
        public async Task InstallerGoneBeforeDownloadFails() {
            File.WriteAllBytes(Path.Combine(sw, "WaveMate_9.0.0.0.exe"), CaldelixDeviceProcess.Bytes(1000));
            var server = new CaldelixServer();
            bool failed = false;
            server.FileDownloadFail += (s, e) => failed = true;
            await CheckSoftware(server, "1.0.0.0");
            // The newer version has been found, but its file is gone by the time of the download.
            File.Delete(Path.Combine(sw, "WaveMate_9.0.0.0.exe"));

            // The return value is not checked here; the event and the flags carry the result.
            server.DownloadInstaller(downloads);
            Assert.True(failed);
            Assert.True(server.UpdateSwFail);
            Assert.False(server.UpdateSwReady);
        }
    }
}
