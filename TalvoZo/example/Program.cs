// TalvoZo example: finds a Caldelix TDR tester over USB (CaldelixUsb) or a serial port (CaldelixSerial),
// reads its identity and file list, downloads one file, updates its firmware and (USB) sends one remote key.
// Usage: TalvoZoExample [usb|serial] <file to download> <download folder> <firmware file>
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using TalvoZo;

namespace TalvoZoExample
{
    /// <summary>
    /// Runs one fixed sequence against either transport: search, handshake, file list, one download
    /// and a firmware update. The USB path then sends one remote key and the serial path closes the
    /// port. The exit code is 0 on success, 1 from Fail at the first failed step, and 2 for a usage
    /// error.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// These identifiers are passed unchanged to the TalvoZo constructors; CaldelixSerial takes
        /// no Guid.
        /// </summary>
        const string Prefix = "CALDELIX", Vid = "0B6A", Pid = "BEC0", Guid = "{CAFE0425-F681-48DC-B93F-9744DFEF7F39}";

        static int Main(string[] args)
        {
            // Only an exact "serial" selects the serial path. "usb", any other word or no
            // arguments give USB. A first argument that is neither word is kept as the file name,
            // so "a.caldelix out fw.bin" runs USB with those three.
            bool serial = args.Length > 0 && args[0] == "serial";
            if (args.Length > 0 && (args[0] == "serial" || args[0] == "usb"))
                args = args.Skip(1).ToArray();
            // Three arguments must remain after the transport word is removed; any extra ones are
            // ignored.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: TalvoZoExample [usb|serial] <file to download> <download folder> <firmware file>");
                return 2;
            }
            return serial ? RunSerial(args[0], args[1], args[2]) : RunUsb(args[0], args[1], args[2]);
        }

        // Polls a TalvoZo call that starts a worker and reports true once it is done.
        static bool Poll(Func<bool> call, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            // The call is always made at least once, even with timeoutMs 0. The deadline is
            // checked only after a false result, so a call that returns true just past the
            // deadline still counts as success.
            while (!call())
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Prints only when progress crosses into another 25% band from the previous report. For
        /// example, 20 then 26 prints (band 0 to band 1), 26 then 40 does not, and 99 then 100
        /// prints (band 3 to band 4). last is passed by ref so the captured local keeps the
        /// previous value between events.
        /// </summary>
        static void PrintProgress(string what, int progress, ref int last)
        {
            if (progress / 25 != last / 25)
                Console.WriteLine("{0}: {1}%", what, progress);
            last = progress;
        }

        static int RunUsb(string name, string folder, string firmware)
        {
            // The device is created before the try, so StopRunning in the finally runs on every
            // exit after this point, including each early Fail return.
            var usb = new CaldelixUsb(Prefix, Vid, Pid, Guid);
            try
            {
                if (!usb.Search())
                    return Fail("no device found");
                Console.WriteLine("device found");
                if (!Poll(usb.Handshake, 10000))
                    return Fail("handshake failed");
                Console.WriteLine("MID {0}, UID {1}, FWV {2}", usb.MID, usb.UID, usb.FWV);

                // Success needs both a finished listing and FileListCode equal to DC_SUCCESS. On a
                // timeout the code is never read.
                if (!Poll(usb.FileList, 30000) || usb.FileListCode != usb.DC_SUCCESS)
                    return Fail("file list failed");
                Console.WriteLine("files: " + string.Join(", ", usb.FileLists));

                // The download is waited on through its completion event rather than polled. Both
                // handlers are attached before FileTransferAsync starts, so an early completion is
                // not missed; WaitOne allows up to 60 s.
                var transferred = new ManualResetEvent(false);
                int last = 0;
                usb.FileTransferProgress += (s, e) => PrintProgress("download", ((ProgressEventArgs)e).Progress, ref last);
                usb.FileTransferCompleted += (s, e) => transferred.Set();
                // Only the one file named on the command line is requested, and it is saved under
                // folder.
                usb.FileTransferLists.Add(name);
                usb.FileTransferPath = folder;
                usb.FileTransferAsync();
                if (!transferred.WaitOne(60000) || usb.FileTransferCode != usb.DC_SUCCESS)
                    return Fail("download of " + name + " failed, code " + usb.FileTransferCode);
                Console.WriteLine("downloaded {0} into {1}", name, folder);

                // last is reset so the update's bands are counted from 0, not from where the
                // download stopped.
                last = 0;
                usb.SystemUpdateProgress += (s, e) => PrintProgress("firmware update", ((ProgressEventArgs)e).Progress, ref last);
                // The firmware is given here as a path with a null image; the update is then
                // polled for up to 120 s.
                usb.SystemUpdateSet(firmware, null);
                if (!Poll(usb.SystemUpdate, 120000) || usb.SystemUpdateCode != usb.DC_SUCCESS)
                    return Fail("firmware update failed, code " + usb.SystemUpdateCode);
                Console.WriteLine("firmware updated from " + firmware);

                // After sending the key code, the program waits up to 10 s for
                // RemoteControlAvailable to become true.
                usb.RemoteControl(0x31);
                if (!Poll(() => usb.RemoteControlAvailable, 10000))
                    return Fail("remote control failed");
                Console.WriteLine("remote key 0x31 sent");
                return 0;
            }
            finally
            {
                usb.StopRunning();
            }
        }

        static int RunSerial(string name, string folder, string firmware)
        {
            // Search returns candidate port names, and only the first one is opened.
            var port = new CaldelixSerial(Prefix, Vid, Pid);
            var found = port.Search();
            if (found.Count == 0)
                return Fail("no device port found");
            if (!port.Open(found[0]))
                return Fail("cannot open " + found[0]);
            try
            {
                Console.WriteLine("opened {0}, IsOpen {1}", found[0], port.IsOpen());
                if (!Poll(port.Handshake, 10000))
                    return Fail("handshake failed");
                Console.WriteLine("MID {0}, UID {1}, FWV {2}", port.MID, port.UID, port.FWV);

                if (!Poll(port.FileList, 30000) || port.FileListCode != port.DC_SUCCESS)
                    return Fail("file list failed");
                Console.WriteLine("files: " + string.Join(", ", port.FileLists));

                var transferred = new ManualResetEvent(false);
                int last = 0;
                port.FileTransferProgress += (s, e) => PrintProgress("download", ((ProgressEventArgs)e).Progress, ref last);
                port.FileTransferCompleted += (s, e) => transferred.Set();
                port.FileTransferLists.Add(name);
                port.FileTransferPath = folder;
                port.FileTransferAsync();
                if (!transferred.WaitOne(60000) || port.FileTransferCode != port.DC_SUCCESS)
                    return Fail("download of " + name + " failed, code " + port.FileTransferCode);
                Console.WriteLine("downloaded {0} into {1}", name, folder);

                last = 0;
                port.SystemUpdateProgress += (s, e) => PrintProgress("firmware update", ((ProgressEventArgs)e).Progress, ref last);
                port.SystemUpdateSet(firmware, null);
                if (!Poll(port.SystemUpdate, 120000) || port.SystemUpdateCode != port.DC_SUCCESS)
                    return Fail("firmware update failed, code " + port.SystemUpdateCode);
                Console.WriteLine("firmware updated from " + firmware);
                Console.WriteLine("IsOpen {0}", port.IsOpen());
                // The serial path closes the port explicitly and prints IsOpen before and after.
                // StopRunning still runs in the finally, including on failure returns that never
                // reach Close.
                port.Close();
                Console.WriteLine("closed, IsOpen {0}", port.IsOpen());
                return 0;
            }
            finally
            {
                port.StopRunning();
            }
        }

        /// <summary>
        /// Writes to standard output, unlike the usage text, and returns 1 so each caller can write
        /// return Fail(...).
        /// </summary>
        static int Fail(string message)
        {
            Console.WriteLine("error: " + message);
            return 1;
        }
    }
}
