// Starts the device stand-in (stubs/CaldelixDevice) for TalvoZo's tests, with a folder of stored files,
// and unplugs it (closes its stdin: it removes its PnP key and /dev link) on Dispose.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // Tests that plug devices into the shared registry run one at a time.
    [CollectionDefinition("Caldelix device")]
    public class CaldelixDeviceCollection { }

    /// <summary>
    /// Each instance writes two files into its own temporary folder, starts the device process
    /// under mono, blocks until it prints a READY line and keeps the rest of that line in Where; a
    /// constructor that throws leaves nothing to Dispose, so it cleans up itself.
    /// </summary>
    public class CaldelixDeviceProcess : IDisposable
    {
        public const string Prefix = "CALDELIX", Vid = "0B6A", Guid = "{7E570000-0000-4000-8000-00000000CA1D}";
        public const string Model = "TDR-2000", Firmware = "1.4.0.9";
        /// <summary>
        /// Next(0x1000000, int.MaxValue) returns 0x1000000 to 0x7FFFFFFE, so "X8" always gives
        /// exactly eight hex digits, for example 01000000 at the low end.
        /// </summary>
        public readonly string Pid, Uid = new Random().Next(0x1000000, int.MaxValue).ToString("X8");
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "caldelix-" + System.Guid.NewGuid().ToString("N"))).FullName;
        public readonly string Where; // endpoint (usb) or port name (serial)
        readonly Process process;
        /// <summary>
        /// Filled on the process's output thread and read by WaitForLine and the constructor, so
        /// every access locks it.
        /// </summary>
        readonly List<string> output = new List<string>();

        public CaldelixDeviceProcess(string pid, string mode, params string[] options) : this(pid, Guid, mode, options)
        {
        }

        public CaldelixDeviceProcess(string pid, string guid, string mode, string[] options)
        {
            Pid = pid;
            // 2 << 20 is 2,097,152 bytes, far larger than the 3000-byte file.
            File.WriteAllBytes(Path.Combine(Folder, "wave1.caldelix"), Bytes(3000));
            File.WriteAllBytes(Path.Combine(Folder, "big.caldelix"), Bytes(2 << 20));
            // tests/bin/<configuration>/net48 -> stubs/CaldelixDevice/bin/<configuration>/net48
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            // BaseDirectory ends in '/', so trimming it makes bin the net48 folder itself; four
            // Parent steps then reach the folder above tests.
            string exe = Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, "stubs", "CaldelixDevice", "bin", bin.Parent.Name, bin.Name, "CaldelixDevice.exe");
            // The order of these arguments is positional and must match what the device process
            // reads.
            var args = new[] { Model, Uid, Firmware, Vid, pid, guid, "CALDELIX TDR", Folder, mode, "--stdin" }.Concat(options);
            process = new Process
            {
                StartInfo = new ProcessStartInfo("mono", string.Join(" ", args.Select(a => "\"" + a + "\"").Prepend("\"" + exe + "\"")))
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true }
            };
            // A null Data marks the end of the stream and is not stored.
            process.OutputDataReceived += (s, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
            process.Start();
            // Must follow Start, or no output events are raised.
            process.BeginOutputReadLine();
            // Dispose never runs when the constructor throws, so the process and folder are
            // removed here.
            if (!WaitForLine("READY "))
            {
                process.Kill();
                Directory.Delete(Folder, true);
                throw new TimeoutException("device stand-in did not start: " + exe);
            }
            // Substring(6) drops "READY ", so "READY /dev/ttyACM0" leaves "/dev/ttyACM0".
            lock (output) Where = output.First(l => l.StartsWith("READY ")).Substring(6);
        }

        public static byte[] Bytes(int count)
        {
            var b = new byte[count];
            // Seeding with count makes files of the same size identical on every run.
            new Random(count).NextBytes(b);
            return b;
        }

        public bool WaitForLine(string start, int timeoutMs = 20000)
        {
            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < timeoutMs; Thread.Sleep(20))
                lock (output)
                    if (output.Any(l => l.StartsWith(start)))
                        return true;
            return false;
        }

        // Polls a TalvoZo call (Handshake, FileList, SystemUpdate ...) until it reports done.
        public static bool Poll(Func<bool> call, int timeoutMs = 20000)
        {
            // The call runs before any timeout check, so it runs at least once, and false is
            // returned only after a failed call past the limit.
            for (var sw = Stopwatch.StartNew(); !call(); Thread.Sleep(20))
                if (sw.ElapsedMilliseconds > timeoutMs)
                    return false;
            return true;
        }

        public void Unplug()
        {
            // A second call, from Dispose after an explicit Unplug, stops here.
            if (process.HasExited)
                return;
            // Closing stdin is the unplug signal the device process waits for.
            process.StandardInput.Close();
            if (!process.WaitForExit(15000))
            {
                process.Kill(); // no unplugging then: the link goes here, the key below
                if (Where.StartsWith("/dev/"))
                    File.Delete(Where);
            }
            // After Kill the process is waited on without a limit.
            process.WaitForExit();
            // the hardware key of this test-only VID/PID, with what the device left under it
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Enum\USB\VID_" + Vid + "&PID_" + Pid, false);
        }

        public void Dispose()
        {
            // Unplug reads process state, so it must come before process.Dispose, and the folder
            // goes last, once nothing holds its files.
            Unplug();
            process.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    public class UsbDeviceFixture : CaldelixDeviceProcess
    {
        public const string UsbPid = "7E51";
        public UsbDeviceFixture() : base(UsbPid, "usb", "--max-firmware=4096") { }
    }
}
