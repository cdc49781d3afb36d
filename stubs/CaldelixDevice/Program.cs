// Stand-in for the Caldelix TDR cable tester (the device TalvoZo's CaldelixUsb and CaldelixSerial talk to).
// It "plugs in" by writing its PnP key under HKLM\SYSTEM\CurrentControlSet\Enum\USB (Mono's registry) and
// speaks the protocol (TalvoZo.CaldelixProtocol) on a loopback TCP port (usb mode, reached through
// stubs/WinUSBNet) or on a pseudo-terminal linked as /dev/ttyUSBn (serial mode). Its stored files are the
// files of the folder it is given; a received firmware image is kept there as firmware.bin.
// It unplugs (removes key and link) on Ctrl+C, SIGTERM, or, with --stdin, when its standard input closes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Mono.Unix;
using Mono.Unix.Native;
using TalvoZo;

namespace CaldelixDevice
{
    static class Program
    {
        const string Usage = "CaldelixDevice <model> <serial, 8 hex> <firmware a.b.c.d> <VID> <PID> <interface GUID> <product> <folder> [usb|serial] [--driver-missing] [--max-firmware=<bytes>] [--firmware-hangs] [--stdin]";

        static int Main(string[] args)
        {
            // Sets the console up before any thread starts: when type initialisers race, Mono can hand out a
            // writer whose new-line is still null, and Console.WriteLine then throws.
            Console.Out.Flush();
            string[] pos = args.Where(a => !a.StartsWith("--")).ToArray();
            string[] opts = args.Where(a => a.StartsWith("--")).ToArray();
            if (pos.Length < 8 || !Directory.Exists(pos[7]))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            var device = new Device
            {
                Model = pos[0],
                Uid = Convert.ToUInt32(pos[1], 16),
                Firmware = pos[2].Split('.').Select(byte.Parse).ToArray(),
                Folder = pos[7],
                MaxFirmware = opts.Where(o => o.StartsWith("--max-firmware=")).Select(o => long.Parse(o.Substring(15))).DefaultIfEmpty(4 << 20).First(),
                FirmwareHangs = opts.Contains("--firmware-hangs")
            };
            bool serial = pos.Length > 8 && pos[8] == "serial";
            string product = pos[6];
            string instanceKey = string.Format(@"SYSTEM\CurrentControlSet\Enum\USB\VID_{0}&PID_{1}\", pos[3].ToUpperInvariant(), pos[4].ToUpperInvariant()) + product.ToUpperInvariant().Replace(' ', '_') + "_" + device.Uid.ToString("X8");

            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            var stdinClosed = new ManualResetEvent(false);
            if (opts.Contains("--stdin"))
                new Thread(() => { while (Console.In.ReadLine() != null) { } stdinClosed.Set(); }) { IsBackground = true }.Start();
            TcpListener listener = null;
            PtyLink pty = null;
            string where;
            if (serial)
            {
                pty = new PtyLink();
                where = pty.PortName;
                new Thread(() => new Session(device, pty).Run()) { IsBackground = true }.Start();
            }
            else
            {
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                where = listener.LocalEndpoint.ToString();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            Socket s = listener.AcceptSocket();
                            s.NoDelay = true;
                            new Thread(() => { using (s) new Session(device, new TcpLink(s)).Run(); }) { IsBackground = true }.Start();
                        }
                    }
                    catch (SocketException) { } // listener stopped
                }) { IsBackground = true }.Start();
            }

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(instanceKey))
            {
                key.SetValue("DeviceDesc", product);
                key.SetValue("FriendlyName", serial ? product + " (" + where + ")" : product);
                key.SetValue("Status", opts.Contains("--driver-missing") ? "Error" : "OK");
                using (RegistryKey par = key.CreateSubKey("Device Parameters"))
                {
                    par.SetValue("DeviceInterfaceGUIDs", new[] { pos[5] }, RegistryValueKind.MultiString);
                    par.SetValue(serial ? "PortName" : "Endpoint", where);
                    par.Flush();
                }
                key.Flush();
            }
            Console.WriteLine("READY " + where);

            while (!stdinClosed.WaitOne(100) && !signals.Any(signal => signal.IsSet)) { }

            Registry.LocalMachine.DeleteSubKeyTree(instanceKey, false);
            if (listener != null)
                listener.Stop();
            if (pty != null)
                pty.Dispose();
            Console.WriteLine("UNPLUGGED");
            Console.Out.Flush();
            // Ends at once: Mono's shutdown can abort while threads wait in native reads (stdin, pty).
            Syscall._exit(0);
            return 0;
        }
    }

    class Device
    {
        public string Model, Folder;
        public uint Uid;
        public byte[] Firmware;
        public long MaxFirmware;
        public bool FirmwareHangs; // a hung device: the firmware update's size frame gets no answer
        public const string FirmwareFile = "firmware.bin";

        // Names the protocol can carry (26 ASCII bytes), the received firmware image left out.
        public string[] Files()
        {
            return Directory.GetFiles(Folder).Select(Path.GetFileName)
                .Where(n => n != FirmwareFile && n.Length <= 26 && n.All(c => c < 128)).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }
    }

    // A byte stream to the host: Read returns the count, 0 on timeout, -1 when the host is gone.
    interface ILink
    {
        int Read(byte[] buffer, int timeoutMs);
        void Write(byte[] data);
    }

    class TcpLink : ILink
    {
        readonly Socket socket;
        public TcpLink(Socket socket) { this.socket = socket; }

        public int Read(byte[] buffer, int timeoutMs)
        {
            if (!socket.Poll(timeoutMs * 1000, SelectMode.SelectRead))
                return 0;
            int n = socket.Receive(buffer);
            return n > 0 ? n : -1;
        }

        public void Write(byte[] data) { socket.Send(data); }
    }

    // The serial port: a pty whose slave is linked as /dev/ttyUSBn; the device keeps the master.
    class PtyLink : ILink, IDisposable
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;
        [StructLayout(LayoutKind.Sequential)] struct PollFd { public int fd; public short events, revents; }
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string link);
        [DllImport("libc")] static extern int unlink(string path);
        [DllImport("libc")] static extern int poll(ref PollFd fd, uint count, int timeoutMs);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        readonly int master, slave;
        public readonly string PortName;

        public PtyLink()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo-terminal");
            string slavePath = Marshal.PtrToStringAnsi(ptsname(master));
            // Holding the slave open keeps the master readable while no host has the port open.
            slave = open(slavePath, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            for (int n = 0; ; n++)
            {
                PortName = "/dev/ttyUSB" + n;
                if (symlink(slavePath, PortName) == 0)
                    break;
                if (n == 255)
                    throw new IOException("no free /dev/ttyUSBn");
            }
        }

        public int Read(byte[] buffer, int timeoutMs)
        {
            var fd = new PollFd { fd = master, events = POLLIN };
            if (poll(ref fd, 1, timeoutMs) <= 0)
                return 0;
            int n = (int)read(master, buffer, (IntPtr)buffer.Length);
            return n > 0 ? n : -1;
        }

        public void Write(byte[] data)
        {
            for (int done = 0; done < data.Length;)
            {
                byte[] rest = done == 0 ? data : data.Skip(done).ToArray();
                int n = (int)write(master, rest, (IntPtr)rest.Length);
                if (n <= 0)
                    throw new IOException("pty write failed");
                done += n;
            }
        }

        public void Dispose()
        {
            unlink(PortName);
            close(slave);
            close(master);
        }
    }

    // The device's side of the protocol with one host.
    class Session
    {
        const int WAIT = 5000; // ms the device waits for the host's next frame within a job
        readonly Device device;
        readonly ILink link;
        readonly CaldelixProtocol protocol = new CaldelixProtocol();
        readonly List<byte> buffer = new List<byte>();
        readonly Random random = new Random();
        bool remoteControl;

        public Session(Device device, ILink link) { this.device = device; this.link = link; }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte[] msg = Next(1000);
                    if (msg == null || msg.Length != 1)
                        continue;
                    int command = msg[0];
                    if (command == protocol.COMMAND_HANDSHAKE) Handshake();
                    else if (command == protocol.COMMAND_FILELIST) FileList();
                    else if (command == protocol.COMMAND_FILETRANSFER) FileTransfer();
                    else if (command == protocol.COMMAND_SYSTEMUPDATE) SystemUpdate();
                    else if (command == protocol.COMMAND_REMOTECONTROL) RemoteControl();
                    else if (remoteControl) Log("remote key 0x{0:X2}", command);
                }
            }
            catch (Exception e) when (e is EndOfStreamException || e is IOException || e is SocketException || e is ObjectDisposedException) { }
        }

        // The message of the next well-formed frame, or null when none came in time.
        byte[] Next(int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            var chunk = new byte[4096];
            while (true)
            {
                byte[] msg = TakeFrame();
                if (msg != null)
                    return msg;
                int left = timeoutMs - (int)sw.ElapsedMilliseconds;
                if (left <= 0)
                    return null;
                int n = link.Read(chunk, left);
                if (n < 0)
                    throw new EndOfStreamException();
                buffer.AddRange(chunk.Take(n));
            }
        }

        // Drops bytes that cannot start a frame and frames with a bad check byte.
        byte[] TakeFrame()
        {
            while (buffer.Count >= 4)
            {
                if (buffer[0] == protocol.HEADER[0] && buffer[1] == protocol.HEADER[1] && buffer[2] == protocol.HEADER[2])
                {
                    int length = buffer[3];
                    if (buffer.Count < length + 5)
                        return null;
                    if (protocol.VerifyFrame(buffer, 0, -1))
                    {
                        byte[] msg = buffer.GetRange(4, length).ToArray();
                        buffer.RemoveRange(0, length + 5);
                        return msg;
                    }
                }
                buffer.RemoveAt(0);
            }
            return null;
        }

        void Send(params byte[] msg) { link.Write(protocol.MakeFrame(msg, msg.Length)); }

        byte Answer()
        {
            byte[] msg = Next(WAIT);
            return msg != null && msg.Length == 1 ? msg[0] : (byte)0;
        }

        static void Log(string format, params object[] args) { Console.WriteLine(format, args); }

        // Every job opens with a 4-byte challenge; a wrong key gets no answer.
        bool Challenge(string job)
        {
            remoteControl = false;
            var challenge = new byte[4];
            random.NextBytes(challenge);
            Send(challenge);
            byte[] key = Next(WAIT);
            if (key == null || key.Length != 4 || BitConverter.ToUInt32(key, 0) != protocol.GetKey(challenge))
            {
                Log("{0}: wrong key", job);
                return false;
            }
            return true;
        }

        void Handshake()
        {
            if (!Challenge("handshake"))
                return;
            var identity = new byte[24];
            Encoding.ASCII.GetBytes(device.Model.Length > 16 ? device.Model.Substring(0, 16) : device.Model).CopyTo(identity, 0);
            BitConverter.GetBytes(device.Uid).CopyTo(identity, 16);
            device.Firmware.CopyTo(identity, 20);
            Send(identity);
            Log(Answer() == protocol.A_ACK ? "handshake done" : "handshake not acknowledged");
        }

        void FileList()
        {
            if (!Challenge("file list"))
                return;
            string[] names = device.Files();
            Send(BitConverter.GetBytes((uint)names.Length));
            for (int i = 0; i < names.Length; i++)
            {
                if (Answer() != protocol.A_ACK)
                    return;
                var entry = new byte[30];
                BitConverter.GetBytes(i).CopyTo(entry, 0);
                Encoding.ASCII.GetBytes(names[i]).CopyTo(entry, 4);
                Send(entry);
            }
            Answer(); // ACK of the last entry (of the count when there is none)
            Log("file list: {0} files", names.Length);
        }

        void FileTransfer()
        {
            if (!Challenge("file transfer"))
                return;
            byte[] request = Next(WAIT);
            if (request == null || request.Length != 30)
                return;
            string name = Encoding.ASCII.GetString(request, 4, 26).TrimEnd('\0');
            byte[] data = device.Files().Contains(name) ? File.ReadAllBytes(Path.Combine(device.Folder, name)) : new byte[0];
            Send(BitConverter.GetBytes((uint)data.Length));
            if (Answer() != protocol.A_ACK || data.Length == 0)
            {
                Log("file transfer: {0} not sent", name);
                return;
            }
            // Raw chunks of up to 1024 bytes, each led by its index, each after the host's ACK.
            for (int index = 0, offset = 0; offset < data.Length; index++, offset += 1024)
            {
                int count = Math.Min(1024, data.Length - offset);
                var chunk = new byte[count + 4];
                BitConverter.GetBytes(index).CopyTo(chunk, 0);
                Array.Copy(data, offset, chunk, 4, count);
                link.Write(chunk);
                byte answer = Answer();
                if (answer != protocol.A_ACK && (answer != protocol.A_END || offset + count < data.Length))
                {
                    Log("file transfer: {0} stopped by the host", name);
                    return;
                }
            }
            Log("file transfer: {0} sent, {1} bytes", name, data.Length);
        }

        void SystemUpdate()
        {
            if (!Challenge("firmware update"))
                return;
            byte[] sizeMsg = Next(WAIT);
            if (sizeMsg == null || sizeMsg.Length != 4)
                return;
            uint size = BitConverter.ToUInt32(sizeMsg, 0);
            if (device.FirmwareHangs)
            {
                Log("firmware update: {0} bytes not answered", size);
                return;
            }
            if (size == 0 || size > device.MaxFirmware)
            {
                Send(size == 0 ? protocol.A_END : protocol.A_BUSY);
                Log("firmware update: {0} bytes refused", size);
                return;
            }
            Send(protocol.A_ACK);
            var image = new byte[(size + 31) / 32 * 32];
            for (uint index = 0; index * 32 < size; index++)
            {
                byte[] packet = Next(WAIT);
                if (packet == null || packet.Length != 36 || BitConverter.ToUInt32(packet, 0) != index)
                {
                    if (packet != null)
                        Send(protocol.A_END);
                    Log("firmware update: broken off at packet {0}", index);
                    return;
                }
                Array.Copy(packet, 4, image, index * 32, 32);
                if ((index + 1) * 32 >= size) // stored before the last packet is acknowledged
                    File.WriteAllBytes(Path.Combine(device.Folder, Device.FirmwareFile), image.Take((int)size).ToArray());
                Send(protocol.A_ACK);
            }
            Log("firmware update: {0} bytes stored as {1}", size, Device.FirmwareFile);
        }

        void RemoteControl()
        {
            if (!Challenge("remote control"))
                return;
            remoteControl = true;
            Log("remote control: session open");
        }
    }
}
