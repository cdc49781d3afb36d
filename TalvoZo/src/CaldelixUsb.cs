/*
 * Drives one WinUSB device through a framed request/reply protocol whose frames CaldelixProtocol
 * builds and checks. Search picks the device by interface GUID, VID, PID and product-name prefix.
 * Send writes frames to the OUT pipe, and DataReceive or DataReceiveRaw read the IN pipe with a
 * 1.5 s limit per read and leave the result in FrameMsg. Each command (handshake, system update,
 * file list, file transfer, remote control) runs as a worker on its own thread or task: it sends
 * the command byte, answers a 4-byte challenge with a key from GetKey, then runs its own exchange.
 * Callers poll the public start methods or listen to the events, and read results from public
 * fields. All workers share one receive buffer and FrameMsg, and StopRunning flags and joins the
 * threads before it disposes the device.
 */
using MadWizard.WinUSBNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;
using System.Management;
using System.Diagnostics;
using System.IO;

namespace TalvoZo
{
    /// <summary>
    /// Search must succeed before any command. While usbInterface is null, Send returns 0 and both
    /// receive methods return false, so every worker stops at its first send.
    /// </summary>
    public class CaldelixUsb
    {
        // PRIVATE MEMBER VARIABLES
        //
        // USB Device Constants
        private string ProductPrefix = string.Empty;
        /// <summary>
        /// Each wait for a reply frame is measured by a Stopwatch against this many milliseconds.
        /// The check runs only between reads, and one read can block up to 1500 ms, so a wait can
        /// last up to about 4.5 s before it gives up.
        /// </summary>
        private const int FRAME_TIMEOUT = 3000;
        /// <summary>
        /// Vid and Pid are compared as text with the descriptor IDs formatted by "X4". They must
        /// therefore be four uppercase hex digits: a VID of 0x1A2B matches only "1A2B", not "1a2b"
        /// or "0x1A2B".
        /// </summary>
        private string Vid = string.Empty;
        private string Pid = string.Empty;
        private string Guid = string.Empty;
        // USB Device Serial Number (VC Key)
        public string MID = string.Empty;
        /// <summary>
        /// Filled by HandshakeWorker from bytes 16..19 of the 24-byte identity reply, read with
        /// BitConverter and printed as eight hex digits. On a little-endian machine the bytes 01 00
        /// 00 00 give "00000001".
        /// </summary>
        public string UID = string.Empty;
        public string FWV = string.Empty;
        // Usb Device Status flags
        public bool SystemUpdateFrameError = false;
        // USB Device Variable
        private MadWizard.WinUSBNet.USBDevice usbDevice;
        /// <summary>
        /// Set only by Search when a matching interface is found. Its pipes are used by Send
        /// (OutPipe) and ReadAsync (InPipe).
        /// </summary>
        private MadWizard.WinUSBNet.USBInterface usbInterface;
        // Read buffers
        private const int MAX_PACKET_SIZE = 1030;
        /// <summary>
        /// Target of every single IN-pipe read, reused across reads. After a read, only the first
        /// cntBytesRead bytes are valid and the rest are leftovers.
        /// </summary>
        private byte[] Received = new byte[MAX_PACKET_SIZE];
        /// <summary>
        /// Each instance keeps its own buffer. Leftover bytes from one worker can be seen by the
        /// next DataReceive call.
        /// </summary>
        private List<byte> ReceiveBuffer = new List<byte>();
        /// <summary>
        /// Holds the payload of the last verified frame after DataReceive, or the raw accumulated
        /// bytes after DataReceiveRaw. Workers read their answers from it right after a receive
        /// method returns true.
        /// </summary>
        private List<byte> FrameMsg = new List<byte>();
        /// <summary>
        /// Signalled by ReadCompleted when a pending read finishes, so ReadAsync can wait on it
        /// with a timeout.
        /// </summary>
        private ManualResetEvent ReadTimeoutObject = new ManualResetEvent(false);
        // USB Device Protocol
        private CaldelixProtocol caldelixProtocol = null;
        // Thread about Command Request
        private Thread HandshakeThread = null;
        /// <summary>
        /// Each command has one thread slot. A new thread is started only when the slot is empty or
        /// its old thread has ended, so a repeated request while a worker runs does not start a
        /// second one.
        /// </summary>
        private Thread SystemUpdateThread = null;
        private Thread FileListThread = null;
        private Thread RemoteControlThread = null;
        /// <summary>
        /// Checked by the frame scan loop in DataReceive, which stops scanning when it is true.
        /// </summary>
        private bool DataReceiveThreadExit = false;
        /// <summary>
        /// StopRunning sets these flags before it joins the matching thread. Workers check them
        /// only after a receive attempt fails, so a worker notices a stop request at its next read
        /// timeout at the latest.
        /// </summary>
        private bool HandshakeThreadExit = false;
        private bool SystemUpdateThreadExit = false;
        private bool FileListThreadExit = false;
        private bool RemoteControlThreadExit = false;
        // FileTransfer
        private System.Threading.CancellationTokenSource FileTransferCanceller;

        // USB Device message length
        private int TargetMsgLength = 0;
        // Handshake Status Flags
        private bool isHandshaking = false;
        /// <summary>
        /// Once true, Handshake returns true at once and does not start another worker.
        /// </summary>
        private bool HandshakeComplete = false;
        // SystemUpdate Command
        private byte[] SystemUpdateFileData = null;
        /// <summary>
        /// When non-empty, the update worker reads the size and the bytes from this file itself.
        /// SystemUpdateFileData is used only when it is empty.
        /// </summary>
        private string SystemUpdateFilename = string.Empty;
        // SystemUpdate Status Flags
        public bool isSystemUpdating = false;
        /// <summary>
        /// SystemUpdate returns true once this is set. SystemUpdateWorker sets it as soon as it
        /// starts, and SystemUpdateSet clears it.
        /// </summary>
        private bool SystemUpdateComplete = false;
        /// <summary>
        /// Result codes stored in SystemUpdateCode, FileListCode, FileTransferCode and
        /// CompleteEventArgs.Code. DC_NONE means no result yet, DC_FAIL covers protocol and file
        /// errors, and DC_DENY is used when the device answers BUSY or sends an all-ones count or
        /// size.
        /// </summary>
        public readonly byte DC_NONE = 0;
        public readonly byte DC_SUCCESS = 1;
        public readonly byte DC_FAIL = 2;
        public readonly byte DC_DENY = 3;
        /// <summary>
        /// Stays DC_NONE when an update ends through a send failure, a timeout or a stop request.
        /// In those cases only SystemUpdateFrameError (for the first two) tells the outcome.
        /// </summary>
        public byte SystemUpdateCode = 0;
        // FileLists
        public bool isFileListing = false;
        /// <summary>
        /// Set for every finished run, including failures, so once FileList returns true the caller
        /// must look at FileListCode to learn the result.
        /// </summary>
        private bool FileListComplete = false;
        public byte FileListCode = 0;
        /// <summary>
        /// Cleared and refilled in the order the device sends the entries.
        /// </summary>
        public List<string> FileLists = new List<string>(); // 업데이트 파일 리스트
        // FileTransfer
        public bool isFileTransfering = false;
        /// <summary>
        /// Set by FileTransferStop and cleared by FileTransferInit at the start of
        /// FileTransferAsync. The worker checks it before each chunk and while waiting for data.
        /// </summary>
        private bool FileTransferExit = false;
        public byte FileTransferCode = 0;
        /// <summary>
        /// Only element 0 is requested, and it must be 1 to 26 characters long. Whether the list
        /// has exactly one element decides if the last chunk is answered with A_END or with A_ACK.
        /// </summary>
        public List<string> FileTransferLists = new List<string>(); // 업데이트 파일 리스트
        /// <summary>
        /// Destination folder for received files. When it is empty, files go to the current
        /// directory, and IsWithinFolder checks against that directory instead.
        /// </summary>
        public string FileTransferPath = string.Empty;
        // RemoteControl
        public bool RemoteControlAvailable = false;
        /// <summary>
        /// True only while RemoteControlWorker is doing the command and key exchange. RemoteControl
        /// returns false during that time.
        /// </summary>
        private bool isRemotecontrolling = false;
        private bool RemoteControlComplete = false;
        /// <summary>
        /// Forces the next RemoteControl call to open a new session. RemoteControlReset sets it,
        /// and a successful session opening clears it.
        /// </summary>
        private bool RemoteControlRefresh = false;
        /// <summary>
        /// Restarted only when a session opens, not on each key. Keys sent 0, 1000 and 2999 ms
        /// after opening go straight out, while a key at 3000 ms or later opens a new session
        /// first.
        /// </summary>
        private Stopwatch RemoteControlTime = new Stopwatch();
        /// <summary>
        /// Key held for the worker to send once the session is open. A value of 0x00 is never sent
        /// this way.
        /// </summary>
        private byte RemoteControlKey = 0x00;

        /// <summary>
        /// Events run on the worker thread or thread-pool task that runs the command, not on the
        /// caller's thread. SystemUpdateFinish fires once at the end of every SystemUpdateWorker
        /// run, on success and on failure, with null EventArgs.
        /// </summary>
        public event EventHandler SystemUpdateFinish; // 📡 SystemUpdate 이벤트 플래그 등록
        public event EventHandler SystemUpdateProgress;
        public event EventHandler FileListProgress;
        /// <summary>
        /// FileListCompleted fires through FileListErrorFlag on every ending except a stop request.
        /// A stopped run returns without raising it.
        /// </summary>
        public event EventHandler FileListCompleted;
        public event EventHandler FileTransferProgress;
        /// <summary>
        /// FileTransferCompleted fires once on every ending of FileTransferWorker, a stop request
        /// included, with the result in Code.
        /// </summary>
        public event EventHandler FileTransferCompleted;

        // Initialize Constructor
        public CaldelixUsb(string prefix, string vid, string pid, string guid)
        {
            ProductPrefix = prefix;
            Vid = vid;
            Pid = pid;
            Guid = guid;
            // The protocol object is shared by every worker for building frames, checking frames
            // and computing challenge keys.
            caldelixProtocol = new CaldelixProtocol();
            TargetMsgLength = caldelixProtocol.MIN_FRAME_LENGTH;
        }

        // USB Device Release
        public void RemoveDevice()
        {
            // Releases the WinUSB handle. A later Search opens a fresh device object.
            if (usbDevice != null)
                usbDevice.Dispose();
        }

        // Stop All Threads
        public void StopRunning()
        {
            // The four worker threads are flagged and joined first, so none is inside a read when
            // the device is disposed. The file transfer runs as a task, so it is only flagged and
            // cancelled, not waited for. Its worker watches FileTransferExit rather than the
            // token.
            if (HandshakeThread != null && HandshakeThread.IsAlive)
            {
                HandshakeThreadExit = true;
                // Join has no timeout. A worker blocked in ReadAsync comes back within about 1.5 s
                // and then sees its flag.
                HandshakeThread.Join();
            }
            if (SystemUpdateThread != null && SystemUpdateThread.IsAlive)
            {
                SystemUpdateThreadExit = true;
                SystemUpdateThread.Join();
            }
            if (FileListThread != null && FileListThread.IsAlive)
            {
                FileListThreadExit = true;
                FileListThread.Join();
            }
            if (RemoteControlThread != null && RemoteControlThread.IsAlive)
            {
                RemoteControlThreadExit = true;
                RemoteControlThread.Join();
            }
            FileTransferStop();
            if(FileTransferCanceller != null)
            {
                FileTransferCanceller.Cancel();
            }
            RemoveDevice();
        }

        // USB Device 검색
        public bool Search()
        {
            try
            {
                if (usbDevice != null)
                    usbDevice.Dispose();
                usbInterface = null;
                // Lists only devices that expose the given interface GUID. Every candidate is then
                // opened and checked against VID, PID and product name.
                MadWizard.WinUSBNet.USBDeviceInfo[] devices = MadWizard.WinUSBNet.USBDevice.GetDevices(Guid);
                if (devices != null)
                {
                    if (devices.Length > 0)
                    {
                        foreach (MadWizard.WinUSBNet.USBDeviceInfo info in devices)
                        {
                            // Each candidate replaces usbDevice, and one that does not match is
                            // disposed. If nothing matches, usbInterface stays null.
                            usbDevice = new MadWizard.WinUSBNet.USBDevice(info);
                            if (usbDevice != null && usbDevice.Interfaces.Count() > 0)
                            {
                                foreach (MadWizard.WinUSBNet.USBInterface _usbInterface in usbDevice.Interfaces)
                                {
                                    if (_usbInterface.Device.Descriptor.VID.ToString("X4").CompareTo(Vid) == 0)
                                    {
                                        // Contains is used for the product string, so an empty
                                        // ProductPrefix matches any product name.
                                        if (_usbInterface.Device.Descriptor.PID.ToString("X4").CompareTo(Pid) == 0 && _usbInterface.Device.Descriptor.Product.Contains(ProductPrefix))
                                        {
                                            usbInterface = _usbInterface;
                                            // Returns with usbDevice left open, because
                                            // usbInterface belongs to it and every later Send and
                                            // read goes through it.
                                            return true;
                                        }
                                    }
                                }
                            }
                            usbDevice.Dispose();
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // Any failure during listing, opening or reading descriptors counts as not found.
                return false;
            }
            return false;
        }

        // 바이너리 데이터 송신 메서드
        public int Send(byte[] frame)
        {
            // Returns frame.Length when the whole frame was written, and 0 when there is no
            // interface or the write throws. Every caller treats any value other than frame.Length
            // as a send failure.
            try{
                if (usbInterface == null)
                    return 0;
                usbInterface.OutPipe.Write(frame, 0, frame.Length);
            }
            catch
            {
                return 0;
            }
            return frame.Length;
        }

        private void DataReceiveInit(int targetLength)
        {
        }

        /// <summary>
        /// Makes one read of up to 1030 bytes and appends the valid bytes to ReceiveBuffer. It then
        /// scans start positions from the last place a minimal frame could begin back toward 0,
        /// asking VerifyFrame at each. The scan runs from the end, so the newest complete frame in
        /// the buffer is taken first. The method returns true only when that payload has exactly
        /// targetLength bytes. A failed read or any exception gives false, and the bytes already
        /// buffered stay for the next call.
        /// </summary>
        private bool DataReceive(int targetLength, int crc = -1)
        {
            if (usbInterface == null)
                return false;
            try
            {
                int cntBytesRead = ReadAsync(Received, 0, Received.Length);

                if (cntBytesRead < 1)
                {
                    return false;
                }
                // Copies the whole buffer and trims it to the bytes actually read. A 10-byte read
                // turns the 1030-element list into 10 elements.
                List<byte> buff = Received.ToList();
                buff.RemoveRange(cntBytesRead, Received.Length - cntBytesRead);
                ReceiveBuffer.AddRange(buff);
                if (ReceiveBuffer.Count >= caldelixProtocol.MIN_FRAME_LENGTH)
                {
                    // The first index tried is the last one where MIN_FRAME_LENGTH bytes still
                    // fit. A shorter buffer is not scanned at all and waits for more data.
                    for (int FrameIdx = ReceiveBuffer.Count - caldelixProtocol.MIN_FRAME_LENGTH; FrameIdx >= 0 && DataReceiveThreadExit == false; FrameIdx--)
                    {
                        if (caldelixProtocol.VerifyFrame(ReceiveBuffer, FrameIdx, crc) == true)
                        {
                            // The byte at offset 3 gives the payload length, and the payload
                            // starts at offset 4.
                            FrameMsg = ReceiveBuffer.GetRange(FrameIdx + 4, ReceiveBuffer[FrameIdx + 3]);
                            // Removes everything up to the end of the verified frame, including
                            // bytes in front of it. For a frame at index 2 with length byte 4, the
                            // payload is indexes 6..9, and 2+4+5 = 11 bytes (indexes 0..10) are
                            // removed. A frame of the wrong length is consumed this way too, and
                            // the loop goes on over the shortened buffer.
                            ReceiveBuffer.RemoveRange(0, FrameIdx + FrameMsg.Count + 5);
                            if (FrameMsg.Count == targetLength)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private void DataReceiveRawInit(int targetLength)
        {
            // Starts the raw collection from an empty list. ReceiveBuffer is left untouched.
            FrameMsg = new List<byte>();
        }

        /// <summary>
        /// Applies no framing. Each read is appended to FrameMsg until it holds at least
        /// targetLength bytes, so it can end with extra bytes. With a target of 1028 and reads of
        /// 512 bytes each, it returns true after three reads holding 1536 bytes.
        /// </summary>
        private bool DataReceiveRaw(int targetLength)
        {
            if (usbInterface == null)
                return false;
            try
            {
                int cntBytesRead = ReadAsync(Received, 0, Received.Length);

                if (cntBytesRead < 1)
                {
                    return false;
                }
                List<byte> buff = Received.ToList();
                buff.RemoveRange(cntBytesRead, Received.Length - cntBytesRead);
                FrameMsg.AddRange(buff);
                if (FrameMsg.Count >= targetLength)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Starts an asynchronous read into the buffer and waits up to 1500 ms for ReadCompleted to
        /// signal. On completion, EndRead gives the byte count. On timeout, the pipe is aborted and
        /// EndRead closes the pending operation. Both the timeout and any exception give -1, which
        /// the callers treat as no data.
        /// </summary>
        private int ReadAsync(byte[] buffer, int offset, int length)
        {
            // Reset comes before BeginRead so that a signal left from an earlier read cannot end
            // this wait early.
            ReadTimeoutObject.Reset();

            IAsyncResult iResult = usbInterface.InPipe.BeginRead(buffer, 0, length, new AsyncCallback(ReadCompleted), null);

            try{
                if (ReadTimeoutObject.WaitOne(1500, false))
                {
                    return usbInterface.InPipe.EndRead(iResult);
                }
                else
                {
                    usbInterface.InPipe.Abort();
                    usbInterface.InPipe.EndRead(iResult);
                }
            }
            catch
            {
            }
            return -1;
        }

        private void ReadCompleted(IAsyncResult iResult)
        {
            // Runs when the read finishes and only wakes the waiting ReadAsync. The byte count is
            // collected there through EndRead.
            ReadTimeoutObject.Set();
        }

        private void SetMsgCapture(int target)
        {
            TargetMsgLength = target;
        }

        // Handshake 메서드
        public bool Handshake()
        {
            // This is a polling API. The first call starts the worker and returns false, and later
            // calls return false until the handshake has finished. After a failed run, the next
            // call starts a new worker.
            if (isHandshaking)
                return false;
            if (!HandshakeComplete)
            {
                if (HandshakeThread == null || (HandshakeThread != null && !HandshakeThread.IsAlive))
                {
                    HandshakeThread = new Thread(HandshakeWorker);
                    HandshakeThread.Start();
                }
                return false;
            }
            return true;
        }
        // 핸드쉐이크 스레드워커
        private void HandshakeWorker()
        {
            isHandshaking = true;
            HandshakeComplete = false;
            Stopwatch stopWatch = new Stopwatch();
            byte[] frame = caldelixProtocol.MakeFrame(new byte[] { (byte)caldelixProtocol.COMMAND_HANDSHAKE }, 1); // MCU로 핸드쉐이킹 신호 송신
            if (Send(frame) != frame.Length)
            {
                isHandshaking = false;
                return;
            }
            stopWatch.Start();
            DataReceiveInit(4);
            while(!DataReceive(4))
            {
                if (HandshakeThreadExit == true)
                {
                    return;
                }
                if (stopWatch.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    isHandshaking = false;
                    return;
                }
            }
            // 수신데이터 검사(SRC의 CRC 키값 생성 및 회신)
            UInt32 key = caldelixProtocol.GetKey(FrameMsg.ToArray());
            // The key goes out in machine byte order through BitConverter, as a 4-byte payload.
            frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(key), 4);
            if (Send(frame) != frame.Length)
            {
                isHandshaking = false;
                return;
            }
            stopWatch.Restart();
            DataReceiveInit(24);
            while(!DataReceive(24))
            {
                if (HandshakeThreadExit == true)
                {
                    return;
                }
                if (stopWatch.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    isHandshaking = false;
                    return;
                }
            }
            byte[] buff = FrameMsg.GetRange(0, 16).ToArray();

            // NUL padding is removed before trimming. A 16-byte field such as "AB12" followed by
            // twelve zero bytes gives "AB12".
            MID = ASCIIEncoding.ASCII.GetString(buff).Replace("\0", string.Empty).Trim();
            buff = FrameMsg.GetRange(16, 4).ToArray();
            UID = string.Format("{0:X8}", BitConverter.ToUInt32(buff, 0));
            buff = FrameMsg.GetRange(20, 4).ToArray();
            FWV = string.Join(".", buff);
            frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_ACK }, 1);
            if (Send(frame) != frame.Length)
            {
                isHandshaking = false;
                return;
            }
            stopWatch.Stop();
            HandshakeComplete = true;
            isHandshaking = false;
        }

        // 펌웨어 업데이트 함수
        public bool SystemUpdateSet(string filename, byte[] filedata)
        {
            // An empty filename means the in-memory data is used, and a filename set before is
            // dropped. A non-empty filename wins, and filedata is ignored. filename must not be null.
            if (filename.Length == 0) // 파일 네임을 별도로 지정해 주었을 경우
            {
                if (filedata == null || filedata.Length == 0) // 파일 데이터가 없다면
                    return false;
                else
                {
                    SystemUpdateFileData = filedata;
                    SystemUpdateFilename = string.Empty;
                }
            }
            else
                SystemUpdateFilename = filename; // 펌웨어 업데이트 파일 경로 설정
            isSystemUpdating = false;
            SystemUpdateComplete = false;
            SystemUpdateCode = DC_NONE;
            SystemUpdateFrameError = false;
            return true;
        }
        protected virtual void OnSystemUpdateProgress(ProgressEventArgs e) // 파일 업데이트 상태 피드백
        {
            if (SystemUpdateProgress != null)
                SystemUpdateProgress(this, e);
        }
        protected virtual void OnSystemUpdateFinish(EventArgs e) // 파일 업데이트 상태 피드백
        {
            if (SystemUpdateFinish != null)
                SystemUpdateFinish(this, e);
        }
        /// <summary>
        /// This is a polling method like Handshake. The worker thread runs at AboveNormal priority,
        /// and the result is read from SystemUpdateCode and SystemUpdateFrameError or taken from
        /// the finish event.
        /// </summary>
        public bool SystemUpdate()
        {
            if (isSystemUpdating)
                return false;
            if (!SystemUpdateComplete)
            {
                if (SystemUpdateThread == null || (SystemUpdateThread != null && !SystemUpdateThread.IsAlive))
                {
                    SystemUpdateThread = new Thread(SystemUpdateWorker);
                    SystemUpdateThread.Priority = ThreadPriority.AboveNormal;
                    SystemUpdateThread.Start();
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// After the challenge and key, the worker sends the 4-byte file size and waits for a
        /// one-byte reply. It then streams 32-byte chunks, each framed with its 4-byte index, and
        /// waits for a reply after each one. A_NOACK resends the same chunk, A_END gives DC_FAIL
        /// and A_BUSY gives DC_DENY. Every path ends at _exit, which clears isSystemUpdating and
        /// raises SystemUpdateFinish.
        /// </summary>
        private void SystemUpdateWorker()
        {
            isSystemUpdating = true;
            SystemUpdateComplete = true;
            Stopwatch stopWatch = new Stopwatch();
            byte[] frame = caldelixProtocol.MakeFrame(new byte[] { (byte)caldelixProtocol.COMMAND_SYSTEMUPDATE }, 1); // MCU로 핸드쉐이킹 신호 송신
            if (Send(frame) != frame.Length)
            {
                SystemUpdateFrameError = true;
                goto _exit;
            }
            stopWatch.Start();
            DataReceiveInit(4);
            while(!DataReceive(4))
            {
                if (SystemUpdateThreadExit == true)
                    goto _exit;
                if (stopWatch.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    SystemUpdateFrameError = true;
                    goto _exit;
                }
            }
            // 수신데이터 검사(SRC의 CRC 키값 생성 및 회신)
            UInt32 key = caldelixProtocol.GetKey(FrameMsg.ToArray());
            frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(key), 4);
            if (Send(frame) != frame.Length)
            {
                SystemUpdateFrameError = true;
                goto _exit;
            }
            System.Threading.Thread.Sleep(100);
            UInt32 targetFileSize = 0;
            if (SystemUpdateFilename.Length > 0)
            {
                FileInfo fi = new FileInfo(SystemUpdateFilename);
                // A missing or unreadable file, or one of 4 GiB or more, ends the update as DC_FAIL.
                try
                {
                    targetFileSize = Convert.ToUInt32(fi.Length);
                }
                catch
                {
                    SystemUpdateCode = DC_FAIL;
                    goto _exit;
                }
            }
            else
            {
                targetFileSize = Convert.ToUInt32(SystemUpdateFileData.Length);
            }
            frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(targetFileSize), 4);
            if (Send(frame) != frame.Length)
            {
                SystemUpdateFrameError = true;
                goto _exit;
            }
            stopWatch.Restart();
            DataReceiveInit(1);
            // This wait for the size acknowledgement ends on exit, on timeout or on any 1-byte frame.
            while(!DataReceive(1))
            {
                if (SystemUpdateThreadExit == true)
                    goto _exit;
                if (stopWatch.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    SystemUpdateFrameError = true;
                    goto _exit;
                }
            }
            // A reply other than A_ACK, A_END or A_BUSY falls through here, and the transfer goes
            // on as if it had been acknowledged.
            if (FrameMsg[0] != caldelixProtocol.A_ACK)
            {
                if (FrameMsg[0] == caldelixProtocol.A_END)
                {
                    SystemUpdateCode = DC_FAIL;
                    goto _exit;
                }
                else if (FrameMsg[0] == caldelixProtocol.A_BUSY)
                {
                    SystemUpdateCode = DC_DENY;
                    goto _exit;
                }
            }
            byte[] updateFile;
            if (SystemUpdateFilename.Length > 0) // Filename을 지정해준 경우 스스로 파일을 로드해야 한다.
            {
                try
                {
                    updateFile = File.ReadAllBytes(SystemUpdateFilename);
                }
                catch
                {
                    SystemUpdateCode = DC_FAIL;
                    goto _exit;
                }
            }
            else // 파일 데이터를 직접 지정해 준 경우.
            {
                updateFile = SystemUpdateFileData;
            }

            // Compares the loaded bytes against the size already sent. A file that changed size
            // between the two reads ends the update as DC_FAIL.
            if (updateFile == null || updateFile.Length != targetFileSize)
            {
                SystemUpdateCode = DC_FAIL;
                goto _exit;
            }
            /* 펌웨어 업데이트를 위한 코드 */
            UInt32 chunkIndex = 0;
            // Every data frame carries a full 32-byte field, and Array.Clear zero-pads the last
            // one. A 100-byte file goes out as chunks of 32, 32, 32 and 4 bytes, with the last
            // frame also holding 28 zero bytes.
            UInt32 Length = 32;
            UInt32 chunkLength = 0;
            UInt32 LeftByte = targetFileSize;
            byte[] Data = new byte[Length];
            ProgressEventArgs pe = new ProgressEventArgs();
            // Leaving the loop on exit skips DC_SUCCESS below.
            while (LeftByte > 0 && SystemUpdateThreadExit == false)
            {
                Array.Clear(Data, 0, Data.Length);
                if ((targetFileSize - (chunkIndex * Length)) >= Length)
                {
                    chunkLength = Length;
                }
                else
                {
                    chunkLength = targetFileSize - (chunkIndex * Length);
                }
                Array.Copy(updateFile, chunkIndex * Length, Data, 0, chunkLength);
                frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(chunkIndex), 4, Data, (byte)Length);
                if (Send(frame) != frame.Length)
                {
                    SystemUpdateFrameError = true;
                    goto _exit;
                }
                // Waits until the chunk is acknowledged. A reply byte outside the four known ones
                // makes it wait for another reply without resending.
                while (SystemUpdateThreadExit == false)
                {
                    stopWatch.Restart();
                    DataReceiveInit(1);
                    while(!DataReceive(1))
                    {
                        if (SystemUpdateThreadExit == true)
                            goto _exit;
                        if (stopWatch.ElapsedMilliseconds > FRAME_TIMEOUT)
                        {
                            SystemUpdateFrameError = true;
                            goto _exit;
                        }
                    }
                    if (FrameMsg[0] == caldelixProtocol.A_ACK)
                    {
                        break;
                    }
                    else if (FrameMsg[0] == caldelixProtocol.A_END)
                    {
                        SystemUpdateCode = DC_FAIL;
                        goto _exit;
                    }
                    else if (FrameMsg[0] == caldelixProtocol.A_BUSY)
                    {
                        SystemUpdateCode = DC_DENY;
                        goto _exit;
                    }
                    else if (FrameMsg[0] == caldelixProtocol.A_NOACK)
                    {
                        // frame still holds the current chunk, so A_NOACK retransmits the same
                        // index and data.
                        if (Send(frame) != frame.Length)
                        {
                            SystemUpdateFrameError = true;
                            goto _exit;
                        }
                    }
                };
                LeftByte -= chunkLength;
                chunkIndex++;
                // 100L keeps the multiplication from overflowing for large files. For a 100-byte
                // file, after the first chunk 32 bytes are done, so progress is 100*32/100 = 32.
                pe.Progress = (int)(100L * (targetFileSize - LeftByte) / targetFileSize);
                OnSystemUpdateProgress(pe);
            }
            // A stop request ends the chunk loop early. The jump skips DC_SUCCESS, so the code
            // stays DC_NONE.
            if (SystemUpdateThreadExit == true)
                goto _exit;
            SystemUpdateCode = DC_SUCCESS; 
            /* 펌웨어 업데이트를 위한 코드 */
        _exit:
            isSystemUpdating = false;
            OnSystemUpdateFinish(null);
        }

        // 업데이트 파일 리스트 업데이트 및 취득 함수
        protected virtual void OnFileListProgress(ProgressEventArgs e) // 업데이트 파일 리스트 상태 피드백
        {
            if (FileListProgress != null)
                FileListProgress(this, e);
        }
        protected virtual void OnFileListCompleted(CompleteEventArgs e) // 업데이트 파일 리스트 상태 피드백
        {
            if (FileListCompleted != null)
                FileListCompleted(this, e);
        }
        /// <summary>
        /// This is a polling method like Handshake. Because FileListErrorFlag marks every result as
        /// complete, FileListInit must be called before a new listing can start.
        /// </summary>
        public bool FileList()
        {
            if (isFileListing)
                return false;
            if (!FileListComplete)
            {
                if (FileListThread == null || (FileListThread != null && !FileListThread.IsAlive))
                {
                    FileListThread = new Thread(FileListWorker);
                    FileListThread.Start();
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Runs the same worker on the thread pool. FileListThread is not set, so FileList and
        /// StopRunning do not see this run.
        /// </summary>
        public async void FileListAsync()
        {
            await Task.Run(() => { FileListWorker(); });
        }
        public void FileListInit()
        {
            // Clears the sticky completion state so that FileList will start a new worker.
            isFileListing = false;
            FileListComplete = false;
            FileListCode = DC_NONE;
        }
        /// <summary>
        /// Single exit point for finished listings. It records the code, marks the run complete
        /// even on failure, clears the busy flag and raises FileListCompleted.
        /// </summary>
        private void FileListErrorFlag(byte code)
        {
            FileListCode = code;
            FileListComplete = true;
            isFileListing = false;
            OnFileListCompleted(new CompleteEventArgs { Code = code });
        }
        private void FileListCompleteFlag()
        {
            FileListErrorFlag(DC_SUCCESS);
        }
        /// <summary>
        /// After the challenge and key, the worker reads a 4-byte entry count and acknowledges it.
        /// It then reads that many 30-byte entries, each a 4-byte index plus a 26-byte zero-padded
        /// ASCII name, and acknowledges each one.
        /// </summary>
        private void FileListWorker()
        {
            isFileListing = true;
            FileListComplete = false;
            Stopwatch stopWatch = new Stopwatch();
            byte[] frame = caldelixProtocol.MakeFrame(new byte[] { (byte)caldelixProtocol.COMMAND_FILELIST }, 1); // MCU로 핸드쉐이킹 신호 송신
            if (Send(frame) != frame.Length)
            {
                FileListErrorFlag(DC_FAIL);
                return;
            }
            stopWatch.Start();
            DataReceiveInit(4);
            while(!DataReceive(4))
            {
                if (FileListThreadExit == true)
                {
                    return;
                }
                if (stopWatch.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    FileListErrorFlag(DC_FAIL);
                    return;
                }
            }
            UInt32 key = caldelixProtocol.GetKey(FrameMsg.ToArray());
            frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(key), 4);

            if (Send(frame) != frame.Length)
            {
                FileListErrorFlag(DC_FAIL);
                return;
            }
            stopWatch.Restart();
            DataReceiveInit(4);
            while(!DataReceive(4))
            {
                if (FileListThreadExit == true)
                {
                    return;
                }
                if (stopWatch.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    FileListErrorFlag(DC_FAIL);
                    return;
                }
            }
            UInt32 TotalFileLists = BitConverter.ToUInt32(FrameMsg.ToArray(), 0);
            frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_ACK }, 1);
            if (Send(frame) != frame.Length)
            {
                FileListErrorFlag(DC_FAIL);
                return;
            }
            if (TotalFileLists == 0) // 업데이트 파일이 없는 경우
            {
                FileListCompleteFlag();
                return;
            }
            else if (TotalFileLists == UInt32.MaxValue) // 파일 송수신이 거부된 경우
            {
                FileListErrorFlag(DC_DENY);
                return;
            }
            UInt32 FileListIndex = 0;
            string filename = string.Empty;
            FileLists.Clear();
            ProgressEventArgs pe = new ProgressEventArgs();
            while (FileListIndex < TotalFileLists && FileListThreadExit == false)
            {
                stopWatch.Restart();
                DataReceiveInit(30);
                while(!DataReceive(30))
                {
                    if (FileListThreadExit == true)
                    {
                        return;
                    }
                    if (stopWatch.ElapsedMilliseconds > FRAME_TIMEOUT)
                    {
                        FileListErrorFlag(DC_FAIL);
                        return;
                    }
                }
                // Entries must arrive in order starting at 0. A mismatch sends A_END and ends the
                // listing as DC_FAIL.
                if (FileListIndex != BitConverter.ToUInt32(FrameMsg.GetRange(0, 4).ToArray(), 0))
                {
                    frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_END }, 1);
                    Send(frame);
                    FileListErrorFlag(DC_FAIL);
                    return;
                }
                filename = ASCIIEncoding.ASCII.GetString(FrameMsg.GetRange(4, 26).ToArray()).Replace("\0", string.Empty).Trim();
                FileLists.Add(filename);
                // frame still holds the A_ACK frame built after the count, so this is the
                // per-entry acknowledgement.
                if (Send(frame) != frame.Length)
                {
                    FileListErrorFlag(DC_FAIL);
                    return;
                }
                FileListIndex++;
                // Integer division gives 33, 66 and 100 for three entries.
                pe.Progress = (int)(100 * FileListIndex) / (int)TotalFileLists;
                OnFileListProgress(pe);
            }
            FileListCompleteFlag();
        }

        // 파일 전송 관리 함수
        // FileTransfer 파일 전송 상태 피드백 메서드
        protected virtual void OnFileTransferProgress(ProgressEventArgs e)
        {
            if (FileTransferProgress != null)
                FileTransferProgress(this, e);
        }
        // 파일전송 상태 핼스 체크(취소 / 실패 / 타임아웃)
        protected virtual void OnFileTransferCompleted(CompleteEventArgs e)
        {
            if (FileTransferCompleted != null)
                FileTransferCompleted(this, e);
        }
        /// <summary>
        /// Resets the status before each run so that a result from an earlier transfer does not
        /// carry over.
        /// </summary>
        private void FileTransferInit()
        {
            isFileTransfering = false;
            FileTransferExit = false;
            FileTransferCode = DC_NONE;
        }
        /// <summary>
        /// Unlike the file-list version, this sets no completion flag. Callers learn the end from
        /// isFileTransfering going false or from FileTransferCompleted.
        /// </summary>
        private void FileTransferErrorFlag(byte code)
        {
            FileTransferCode = code;
            isFileTransfering = false;
            OnFileTransferCompleted(new CompleteEventArgs { Code = code });
        }
        private void FileTransferCompleteFlag()
        {
            FileTransferErrorFlag(DC_SUCCESS);
        }
        // 파일 전송 중지
        public void FileTransferStop()
        {
            FileTransferExit = true;
        }
        // FileTransfer 사용자 호출 메서드
        public async void FileTransferAsync()
        {
            FileTransferInit();

            FileTransferCanceller = new System.Threading.CancellationTokenSource();

            await Task.Run(() => { FileTransferWorker(); }, FileTransferCanceller.Token);
        }
        /// <summary>
        /// After the challenge and key, the worker sends index 0 with the 26-byte name and reads
        /// back a 4-byte size, where 0 fails and all-ones is a refusal. It acknowledges the size,
        /// then receives raw chunks of up to 1024 data bytes, each led by a 4-byte index, answering
        /// each and writing the data to disk.
        /// </summary>
        private void FileTransferWorker()
        {
            isFileTransfering = true;
            // The name must be 1 to 26 characters long, so it fits the fixed name field.
            if (FileTransferLists.Count == 0 || FileTransferLists[0].Length == 0 || FileTransferLists[0].Length > 26)
            {
                FileTransferErrorFlag(DC_FAIL);
                return;
            }
            Stopwatch stopWatch = new Stopwatch();
            byte[] frame = caldelixProtocol.MakeFrame(new byte[] { (byte)caldelixProtocol.COMMAND_FILETRANSFER }, 1); // MCU로 핸드쉐이킹 신호 송신
            if (Send(frame) != frame.Length)
            {
                FileTransferErrorFlag(DC_FAIL);
                return;
            }
            stopWatch.Start();
            DataReceiveInit(4);
            while(!DataReceive(4))
            {
                if (FileTransferExit == true || stopWatch.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    FileTransferErrorFlag(DC_FAIL);
                    return;
                }
            }
            // 수신데이터 검사(SRC의 CRC 키값 생성 및 회신)
            UInt32 key = caldelixProtocol.GetKey(FrameMsg.ToArray());
            frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(key), 4);
            if (Send(frame) != frame.Length)
            {
                FileTransferErrorFlag(DC_FAIL);
                return;
            }
            System.Threading.Thread.Sleep(100);
            byte[] filename = new byte[26];
            // The name is copied into a fixed 26-byte, zero-padded field. Longer names failed above.
            System.Array.Copy(ASCIIEncoding.ASCII.GetBytes(FileTransferLists[0]), filename, FileTransferLists[0].Length);
            // The index field is 0 here. BitConverter.GetBytes(0) on an int gives four zero bytes.
            frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(0), 4, filename, filename.Length);
            if (Send(frame) != frame.Length)
            {
                FileTransferErrorFlag(DC_FAIL);
                return;
            }
            stopWatch.Restart();
            DataReceiveInit(4);
            while(!DataReceive(4))
            {
                if (FileTransferExit == true  || stopWatch.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    FileTransferErrorFlag(DC_FAIL);
                    return;
                }
            }
            UInt32 targetFileSize = BitConverter.ToUInt32(FrameMsg.ToArray(), 0);
            if (targetFileSize == 0)
            {
                frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_END }, 1);
                Send(frame);
                FileTransferErrorFlag(DC_FAIL);
                return;
            }
            else if (targetFileSize == UInt32.MaxValue)
            {
                frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_END }, 1);
                if (Send(frame) != frame.Length)
                {
                    FileTransferErrorFlag(DC_FAIL);
                    return;
                }
                FileTransferErrorFlag(DC_DENY);
                return;
            }
            frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_ACK }, 1);
            if (Send(frame) != frame.Length)
            {
                FileTransferErrorFlag(DC_FAIL);
                return;
            }
            /* 파일 전송 */
            UInt32 chunkIndex = 0;
            UInt32 LeftByte = targetFileSize;
            // Create file
            string TransferPath = string.Empty;
            if (FileTransferPath.Length > 0)
                TransferPath = Path.Combine(FileTransferPath, FileTransferLists[0]);
            else
                TransferPath = FileTransferLists[0];
            // Rejects names that would land outside the destination folder. With FileTransferPath
            // "C:\in", a name of "..\x" resolves to "C:\x" and fails, and a rooted name also fails
            // because Path.Combine returns the name itself.
            if (!IsWithinFolder(FileTransferPath, TransferPath))
            {
                frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_END }, 1);
                Send(frame);
                FileTransferErrorFlag(DC_FAIL);
                return;
            }
            ProgressEventArgs pe = new ProgressEventArgs();
            // Each raw read waits for chunkLength + 4 bytes, the index plus the data. A 2500-byte
            // file arrives as 1024, 1024 and 452 data bytes, so the reads wait for 1028, 1028 and
            // 456 bytes.
            int ByteToRead = 1024;
            try{
                // FileMode.Create replaces any existing file. The file exists before the first
                // chunk arrives, so a failed transfer leaves a partial file behind.
                using (FileStream fs = new FileStream(TransferPath, FileMode.Create, FileAccess.Write))
                {
                    // Receive File
                    int chunkLength = 0;
                    while (LeftByte > 0)
                    {
                        if (FileTransferExit)
                        {
                            FileTransferErrorFlag(DC_FAIL);
                            return;
                        }
                        if (LeftByte > ByteToRead)
                        {
                            chunkLength = ByteToRead;
                        }
                        else
                        {
                            chunkLength = (int)LeftByte;
                        }
                        stopWatch.Restart();
                        DataReceiveRawInit(chunkLength + 4);
                        while (!DataReceiveRaw(chunkLength + 4))
                        {
                            if (FileTransferExit == true  || stopWatch.ElapsedMilliseconds > FRAME_TIMEOUT)
                            {
                                FileTransferErrorFlag(DC_FAIL);
                                return;
                            }
                        }
                        // LeftByte is reduced before the index check, so a mismatching chunk still
                        // counts, but the transfer then stops.
                        LeftByte -= (uint)chunkLength;
                        // The first 4 raw bytes must equal the expected chunk index. Chunks are
                        // numbered from 0 and must arrive in order.
                        if (chunkIndex != BitConverter.ToUInt32(FrameMsg.GetRange(0, 4).ToArray(), 0))
                        {
                            frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_END }, 1);
                            Send(frame);
                            FileTransferErrorFlag(DC_FAIL);
                            return;
                        }
                        // After the last chunk of a one-name list, the device gets A_END instead
                        // of an acknowledgement. With more names in the list, the last chunk is
                        // acknowledged like the others.
                        if (FileTransferExit == true || ((LeftByte == 0) && (FileTransferLists.Count == 1)))
                        {
                            frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_END }, 1);
                            if (Send(frame) != frame.Length)
                            {
                                FileTransferErrorFlag(DC_FAIL);
                                return;
                            }
                            if (FileTransferExit == true)
                            {
                                FileTransferErrorFlag(DC_FAIL);
                                return;
                            }
                        }
                        else
                        {
                            // frame still holds the A_ACK frame built after the size, so this
                            // acknowledges the chunk.
                            if (Send(frame) != frame.Length)
                            {
                                FileTransferErrorFlag(DC_FAIL);
                                return;
                            }
                        }
                        if (chunkLength > 0)
                        {
                            // Writes only the chunkLength data bytes after the index. Any extra bytes read
                            // into FrameMsg are dropped.
                            fs.Write(FrameMsg.GetRange(4, chunkLength).ToArray(), 0, chunkLength);
                        }
                        chunkIndex++;
                        // 100L keeps the multiplication from overflowing. For the 2500-byte
                        // example, after the first chunk progress is 100*1024/2500 = 40.
                        pe.Progress = (int)(100L * (targetFileSize - LeftByte) / targetFileSize);
                        OnFileTransferProgress(pe);
                    }
                }
            }
            catch
            {
                // File creation or write errors, and a short FrameMsg in GetRange, all end as
                // DC_FAIL. The using block closes the file first.
                FileTransferErrorFlag(DC_FAIL);
                return;
            }
            FileTransferCompleteFlag();
        }
        // 저장 경로가 기준 폴더(미지정 시 현재 폴더) 안에 있는지 확인
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            try
            {
                string root = Path.GetFullPath(baseFolder.Length > 0 ? baseFolder : ".");
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        // 원격 조종 기능
        // 888888888888888888888888888888888888888888888888888888
        // Application will send key to USB Device
        // Input Parameter : Key(Defined Value, from 'protocol.h'
        // Return Value : Result of request.
        // 888888888888888888888888888888888888888888888888888888
        public bool RemoteControl(byte key)
        {
            if (isRemotecontrolling)
                return false;
            if (RemoteControlRefresh || 
                !RemoteControlComplete || 
                (RemoteControlComplete && RemoteControlTime.ElapsedMilliseconds >= FRAME_TIMEOUT))
            {
                if (RemoteControlThread == null || (RemoteControlThread != null && !RemoteControlThread.IsAlive))
                {
                    // The key is stored before Start, so the worker sends it. A key of 0 is not
                    // sent after the session opens.
                    RemoteControlKey = key;
                    RemoteControlThread = new Thread(RemoteControlWorker);
                    RemoteControlThread.Start();
                }
                return true;
            }
            return RemoteControlSend(key);
        }

        /// <summary>
        /// Sends the remote-control command and answers the 4-byte challenge with its key, without
        /// waiting for any further reply. It then restarts the session timer, marks the session
        /// open and sends the stored key.
        /// </summary>
        private void RemoteControlWorker()
        {
            isRemotecontrolling = true;
            RemoteControlComplete = false;
            RemoteControlAvailable = false;
            Stopwatch stopWatch = new Stopwatch();
            byte[] frame = caldelixProtocol.MakeFrame(new byte[] { (byte)caldelixProtocol.COMMAND_REMOTECONTROL }, 1); // MCU로 핸드쉐이킹 신호 송신
            if (Send(frame) != frame.Length)
            {
                isRemotecontrolling = false;
                return;
            }
            stopWatch.Start();
            DataReceiveInit(4);
            while(!DataReceive(4))
            {
                if (RemoteControlThreadExit == true)
                {
                    return;
                }
                if (stopWatch.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    isRemotecontrolling = false;
                    return;
                }
            }
            // 수신 데이터 검사(SRC의 CRC 키값 생성 및 회신)
            UInt32 key = caldelixProtocol.GetKey(FrameMsg.ToArray());
            frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(key), 4);
            if (Send(frame) != frame.Length)
            {
                isRemotecontrolling = false;
                return;
            }
            RemoteControlTime.Restart();
            RemoteControlComplete = true;
            isRemotecontrolling = false;
            RemoteControlRefresh = false;
            RemoteControlAvailable = true;
            if (RemoteControlKey > 0x00)
                RemoteControlSend(RemoteControlKey);
        }
        /// <summary>
        /// Sends the key code as a one-byte frame. It returns true only when the whole frame was
        /// written.
        /// </summary>
        private bool RemoteControlSend(byte key)
        {
            byte[] frame = caldelixProtocol.MakeFrame(new byte[] { key }, 1);
            if (Send(frame) != frame.Length)
            {
                return false;
            }
            return true;
        }
        private void RemoteControlReset()
        {
            // Makes the next RemoteControl call open a new session even if the timer has not run
            // out.
            RemoteControlRefresh = true;
        }
    }
}
