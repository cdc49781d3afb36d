/*
 * Finds a serial-attached device's COM port through the Windows registry, opens it at 921600 baud,
 * and runs a handshake, firmware upload, file listing and file download as background workers.
 * Each worker starts the same way: it sends a one-byte command frame, waits up to FRAME_TIMEOUT
 * for a 4-byte reply, and answers with the key that CaldelixProtocol.GetKey derives from that
 * reply. The operation-specific steps follow. Replies are gathered by polling DataReceive, which
 * scans ReceiveBuffer for a verified frame and leaves its payload in the shared FrameMsg field for
 * the worker to read. Callers either poll the public entry methods and status fields, or subscribe
 * to progress and completion events that are raised on the worker's thread.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace TalvoZo
{
    public class CaldelixSerial
    {
        /// <summary>
        /// Milliseconds allowed for a single reply. Every wait restarts its stopwatch first, so the
        /// limit applies to each step, not to a whole operation.
        /// </summary>
        const int FRAME_TIMEOUT = 3000;
        /// <summary>
        /// Set when a firmware-update frame cannot be sent or a reply times out. SystemUpdateCode,
        /// in contrast, carries the device's verdict or a file problem. SystemUpdateSet clears
        /// both.
        /// </summary>
        public bool SystemUpdateFrameError = false;

        /// <summary>
        /// These events are invoked synchronously from the worker that reports progress or
        /// completion, so handlers run on that worker's thread, not the caller's.
        /// </summary>
        public event EventHandler SystemUpdateProgress;
        public event EventHandler FileListProgress;
        public event EventHandler FileListCompleted;
        public event EventHandler FileTransferProgress;
        public event EventHandler FileTransferCompleted;

        /// <summary>
        /// Used only by Search: Vid and Pid build the hardware-id pattern, and ProductPrefix must
        /// appear in the device instance key name.
        /// </summary>
        private string ProductPrefix = string.Empty;
        private string Vid = string.Empty;
        private string Pid = string.Empty;
        /// <summary>
        /// Filled from the 24-byte device-information reply in the second handshake step.
        /// </summary>
        public string MID = string.Empty;
        public string UID = string.Empty;
        public string FWV = string.Empty;

        private SerialPort serialPort;
        private CaldelixProtocol caldelixProtocol;
        /// <summary>
        /// Stored by Open, so that Send can reopen the same port and IsOpen can check whether that
        /// port is still present.
        /// </summary>
        private string serialPortName = string.Empty;

        private Thread HandshakeThread;
        private Thread SystemUpdateThread;
        private Thread FileListThread;

        /// <summary>
        /// StopRunning sets the handshake, update and list flags. Each worker polls its own flag
        /// inside its reply-wait loops and returns when it sees it.
        /// </summary>
        private bool DataReceiveThreadExit = false;
        private bool HandshakeThreadExit = false;
        private bool SystemUpdateThreadExit = false;
        private bool FileListThreadExit = false;

        /// <summary>
        /// Together with TargetMsgLength, this drives DataReceiveWorker. Once a payload of
        /// TargetMsgLength bytes has been captured, scanning stops until SetMsgCapture re-arms it.
        /// </summary>
        private bool MsgCaptured = false;
        private int TargetMsgLength = 0;
        /// <summary>
        /// Holds the payload of the last accepted reply, or the raw bytes from DataReceiveRaw.
        /// Workers read it right after a receive loop succeeds, before the next receive replaces
        /// it.
        /// </summary>
        private List<byte> FrameMsg = new List<byte>();
        /// <summary>
        /// isHandshaking is true while HandshakeWorker runs. HandShakeComplete becomes true only
        /// after all three handshake steps succeed.
        /// </summary>
        private bool isHandshaking = false;
        private bool HandShakeComplete = false;
        /// <summary>
        /// Set by SystemUpdateSet. When SystemUpdateFilename is non-empty the worker reads that
        /// file; otherwise it uploads SystemUpdateFileData.
        /// </summary>
        private string SystemUpdateFilename = string.Empty;
        private byte[] SystemUpdateFileData = null;
        public bool isSystemUpdating = false;
        private bool SystemUpdateComplete = false;

        /// <summary>
        /// DC_NONE has no initializer, so it is 0, the "no result yet" value written by the reset
        /// methods. DC_DENY is reported when the device answers busy or returns UInt32.MaxValue as
        /// a count or size.
        /// </summary>
        public readonly byte DC_NONE;
        public readonly byte DC_SUCCESS = 1;
        public readonly byte DC_FAIL = 2;
        public readonly byte DC_DENY = 3;

        public byte SystemUpdateCode = 0;
        public bool isFileListing = false;
        private bool FileListComplete = false;
        public byte FileListCode = 0;
        /// <summary>
        /// Filled by FileListWorker, in the order the device sends entries, with names taken from
        /// their 26-byte name fields.
        /// </summary>
        public List<string> FileLists = new List<string>();
        public bool isFileTransfering = false;
        /// <summary>
        /// Only FileTransferLists[0] is downloaded. FileTransferPath, when non-empty, is the folder
        /// the file is written into.
        /// </summary>
        public List<string> FileTransferLists = new List<string>();
        public string FileTransferPath = string.Empty;
        /// <summary>
        /// Set by FileTransferStop and cleared by FileTransferInit.
        /// </summary>
        private bool FileTransferExit = false;
        public byte FileTransferCode = 0;

        /// <summary>
        /// BTRsys™ 1 Interface Library 생성자
        /// </summary>
        /// <param name="prefix">프로덕트 이름</param>
        /// <param name="vid">VID</param>
        /// <param name="pid">PID</param>
        public CaldelixSerial(string prefix, string vid, string pid)
        {
            ProductPrefix = prefix;
            Vid = vid;
            Pid = pid;

            // ReadTimeout only bounds a blocking Read; the receive methods read just the bytes
            // already counted in BytesToRead. WriteTimeout makes Write throw after 500 ms, which
            // Send turns into a 0 result.
            serialPort = new SerialPort();
            serialPort.BaudRate = 921600;
            serialPort.ReadTimeout = 100;
            serialPort.WriteTimeout = 500;

            caldelixProtocol = new CaldelixProtocol();

            // DataReceiveWorker compares captured payload lengths against this value;
            // SetMsgCapture changes it later.
            TargetMsgLength = caldelixProtocol.MIN_FRAME_LENGTH; // setting for handshake
        }
        /// <summary>
        /// BTRsys™ 1 Interface Library 종료
        /// </summary>
        /// 
        public void StopRunning()
        {
            // thread 종료
            if (HandshakeThread != null && HandshakeThread.IsAlive == true)
            {
                // Join blocks until the worker notices its flag in a wait loop and returns, so the
                // port is closed only after the tracked workers have stopped.
                HandshakeThreadExit = true;
                HandshakeThread.Join();
            }

            if (SystemUpdateThread != null && SystemUpdateThread.IsAlive == true)
            {
                SystemUpdateThreadExit = true;
                SystemUpdateThread.Join();
            }

            if (FileListThread != null && FileListThread.IsAlive == true)
            {
                FileListThreadExit = true;
                FileListThread.Join();
            }

            if (serialPort != null && serialPort.IsOpen == true)
            {
                Close();
            }
        }
        /// <summary>
        /// 시리얼포트 검색
        /// </summary>
        /// <returns>검색된 시리얼포트이름 리스트</returns>
        public List<string> Search()
        {
            // Anchored at the key start and case-insensitive. The unescaped '.' matches any one
            // character, so with vid "1234" and pid "5678" a key named "VID_1234&PID_5678"
            // matches.
            var vidPidRegex = new Regex(string.Format("^VID_{0}.PID_{1}", this.Vid, this.Pid), RegexOptions.IgnoreCase);  //검색을 위한 프로덕트 식별 Regex 준비

            List<string> ports = new List<string>();

            // 레지스트리에서 장비식별과 시리얼포트확인, 기존 연결된 포트는 비교목록에서 제외
            try
            {
                // COM Port 객체를 관리하는 레지스트리인 Enum 인식
                RegistryKey rk1 = Microsoft.Win32.Registry.LocalMachine;
                // The walk goes three levels down under Enum: bus keys, then device keys named by
                // hardware id, then instance keys whose Device Parameters hold PortName.
                RegistryKey rk2 = rk1.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");

                // Enum 하위 키를 순회
                foreach (string keyOne in rk2.GetSubKeyNames())
                {
                    RegistryKey rk3 = rk2.OpenSubKey(keyOne);

                    // 1단계 하위 키를 순회
                    foreach (string keyTwo in rk3.GetSubKeyNames())
                    {
                        // 정규식과 매칭되는 키 패스 탐색
                        if (vidPidRegex.Match(keyTwo).Success)
                        {
                            var rk4 = rk3.OpenSubKey(keyTwo);

                            // 2단계 하위 키를 순회
                            foreach (var keyThr in rk4.GetSubKeyNames())
                            {
                                // The instance key name only has to contain ProductPrefix
                                // somewhere, compared case-insensitively.
                                if (keyThr.IndexOf(this.ProductPrefix, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // The null-conditional chain skips instances that lack Device
                                    // Parameters or a PortName value, instead of throwing.
                                    var rk5 = rk4.OpenSubKey(keyThr)?.OpenSubKey("Device Parameters");
                                    var name = (string)rk5?.GetValue("PortName");
                                    // A port name left in the registry by a device that is not
                                    // currently attached is dropped, because it must also appear
                                    // in GetPortNames.
                                    if (!string.IsNullOrEmpty(name) && (System.IO.Ports.SerialPort.GetPortNames()).Contains(name))
                                    {
                                        ports.Add(name);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            // Any registry exception, for example a denied key, ends the walk early and returns
            // the ports found so far. An empty list means no matching device was found.
            return ports;
        }
        /// <summary>
        /// 시리얼포트 연결
        /// </summary>
        /// <param name="port">연결할 시리얼포트이름</param>
        /// <returns>시리얼포트 연결 성공여부</returns>
        public bool Open(string port)
        {
            try
            {
                // An empty name returns false without touching the port. A null name throws here,
                // is caught, and also gives false.
                if (port.Length == 0)
                {
                    return false;
                }

                // The name is stored before the open attempt, so a later Send retries this name
                // even if opening failed.
                serialPortName = port;
                serialPort.PortName = serialPortName;
                // Setting PortName on a port that is already open, or opening it twice, throws;
                // the catch then returns false.
                serialPort.Open();
            }
            catch
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// 시리얼포트 연결 상태 확인
        /// </summary>
        /// <returns>연결 여부</returns>
        public bool IsOpen()
        {
            try
            {
                // An empty serialPortName means Open was never given a name, so there is no port
                // to check.
                if (serialPortName.Length > 0)
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort"))
                    {
                        string[] portnames = SerialPort.GetPortNames();
                        var ports = searcher.Get().Cast<ManagementBaseObject>().ToList();
                        // The join keeps only names reported both by GetPortNames and by WMI's
                        // Win32_SerialPort DeviceID. A port missing from either list makes the
                        // method return false, whatever serialPort.IsOpen says.
                        var presentPortNames = (from n in portnames
                                                join p in ports on n equals p["DeviceID"].ToString()
                                                select n).ToArray();

                        // 검색된 포트목록에 연결상태를 확인해야하는 포트가 있는지 확인
                        if (presentPortNames.Contains(serialPortName))
                        {
                            return serialPort.IsOpen;
                        }
                    }
                }

                return false;
            }
            catch
            {
                // Failures of the WMI query are reported as "not open" rather than thrown.
                return false;
            }
        }
        /// <summary>
        /// 시리얼포트 닫기
        /// </summary>
        /// <returns>시리얼포트 닫기 성공여부</returns>
        public bool Close()
        {
            try
            {
                // The discard calls throw when the port is not open, so calling Close on a closed
                // port returns false.
                serialPort.DiscardOutBuffer();
                serialPort.DiscardInBuffer();
                serialPort.Close();
            }
            catch
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// 데이터 전송
        /// </summary>
        /// <param name="frame">전송할 데이터</param>
        /// <returns>전송된 바이트 개수</returns>
        public int Send(byte[] frame)
        {
            try
            {
                // 현재 시리얼포트 상태 열림이 아닐 경우 기존 포트정보로 시리얼포트 열기 시도
                if (!serialPort.IsOpen)
                {
                    // Reopens using the last name given to Open. If no name was ever set, Open
                    // fails and nothing is written.
                    if (Open(this.serialPortName) == false)
                    {
                        return 0;   // 시리얼포트를 열지 못하면 전송 실패
                    }
                }
                serialPort.Write(frame, 0, frame.Length);

            }
            catch
            {
                return 0;
            }

            // Workers treat any result other than frame.Length as a send failure. 0 covers a
            // failed reopen, a write timeout, and a null frame, whose exception is caught.
            return frame.Length;
        }

        /// <summary>
        /// Each CaldelixSerial instance keeps its own received bytes.
        /// </summary>
        List<byte> ReceiveBuffer = new List<byte>();
        /// <summary>
        /// Continuous reader that runs until DataReceiveThreadExit is set. It appends incoming
        /// bytes to ReceiveBuffer and, while not yet captured, looks for a verified frame whose
        /// payload length equals TargetMsgLength.
        /// </summary>
        private void DataReceiveWorker()
        {
            while (!DataReceiveThreadExit)
            {
                if (serialPort.IsOpen && serialPort.BytesToRead != 0)
                {
                    try
                    {
                        byte[] temp = new byte[serialPort.BytesToRead];
                        serialPort.Read(temp, 0, temp.Length);
                        ReceiveBuffer.AddRange(temp);

                        if (!MsgCaptured && ReceiveBuffer.Count >= caldelixProtocol.MIN_FRAME_LENGTH)
                        {
                            // The scan runs backwards from the last offset where a minimum-length
                            // frame still fits, so the newest complete frame is tried first.
                            for (int i = ReceiveBuffer.Count - caldelixProtocol.MIN_FRAME_LENGTH; i >= 0 && !DataReceiveThreadExit; i--)
                            {
                                if (caldelixProtocol.VerifyFrame(ReceiveBuffer, i, -1))
                                {
                                    // Frame layout as used here: the byte at i+3 is the payload
                                    // length, the payload starts at i+4, and framing adds 5 bytes
                                    // in all. A frame at i=2 with length 4 yields payload bytes
                                    // 6–9, and 11 bytes are removed.
                                    FrameMsg = ReceiveBuffer.GetRange(i + 4, ReceiveBuffer[i + 3]);

                                    // 포멧오버 신호감지된 앞부분 버리기
                                    ReceiveBuffer.RemoveRange(0, i + FrameMsg.Count + 5);

                                    // A verified frame of any other length is still removed along
                                    // with everything before it, and scanning continues toward
                                    // earlier offsets.
                                    if (FrameMsg.Count == TargetMsgLength)
                                    {
                                        // 해당 명령어 메시지 수신시 thread 종료
                                        MsgCaptured = true;
                                        break;
                                    }
                                }
                            }

                        }
                    }
                    catch { }
                    Thread.Sleep(1);
                }
            }
        }
        /// <summary>
        /// Makes one non-blocking attempt: it returns false when no new bytes arrived or no
        /// matching frame was found, so callers loop on it under their own timeout. crc is passed
        /// straight to VerifyFrame.
        /// </summary>
        private bool DataReceive(int targetLength, int crc=-1)
        {
            if (!serialPort.IsOpen) {
                return false;
            }
            if (serialPort.BytesToRead == 0)
            {
                return false;
            }
            try {
                byte[] temp = new byte[serialPort.BytesToRead];
                serialPort.Read(temp, 0, temp.Length);
                ReceiveBuffer.AddRange(temp);
                // ReceiveBuffer keeps its bytes between calls, so a frame split across two reads
                // is completed on a later call.
                if (ReceiveBuffer.Count >= caldelixProtocol.MIN_FRAME_LENGTH) {
                    for (int i = ReceiveBuffer.Count - caldelixProtocol.MIN_FRAME_LENGTH; i >= 0 && !DataReceiveThreadExit; i--) {
                        if (caldelixProtocol.VerifyFrame(ReceiveBuffer, i, crc)) {
                            // For example, a verified frame at i=3 with a length byte of 1 gives
                            // FrameMsg = ReceiveBuffer[4], and RemoveRange drops indexes 0–8,
                            // including stray bytes before the frame.
                            FrameMsg = ReceiveBuffer.GetRange(i + 4, ReceiveBuffer[i + 3]);

                            // 포멧오버 신호감지된 앞부분 버리기
                            ReceiveBuffer.RemoveRange(0, i + FrameMsg.Count + 5);
                            // A reply whose payload size differs from targetLength is consumed and
                            // discarded. Each wait therefore expects the device to answer with
                            // exactly the payload size given here.
                            if (FrameMsg.Count == targetLength) {
                                return true;
                            }
                        }
                    }
                }
            } catch { }
            return false;
        }

        /// <summary>
        /// Skips frame verification and ReceiveBuffer entirely. It waits until at least
        /// targetLength bytes are pending, then moves every pending byte into FrameMsg in one read.
        /// </summary>
        private bool DataReceiveRaw(int targetLength) {
            if (!serialPort.IsOpen) {
                return false;
            }
            if (serialPort.BytesToRead < targetLength)
            {
                return false;
            }
            try {
                byte[] temp = new byte[serialPort.BytesToRead];
                serialPort.Read(temp, 0, temp.Length);
                FrameMsg = temp.ToList();
                return true;
            } catch { }
            return false;
        }

        /// <summary>
        /// Re-arms DataReceiveWorker to capture the next payload of the given length.
        /// </summary>
        private void SetMsgCapture(int target)
        {
            MsgCaptured = false;
            TargetMsgLength = target;
        }

        /// <summary>
        /// A polling entry point. The first call starts HandshakeWorker and returns false. Calls
        /// return false while it runs; after a failed attempt the next call starts a new one. Once
        /// the handshake has succeeded, every call returns true without talking to the device.
        /// </summary>
        public bool Handshake()
        {
            if (isHandshaking) {
                return false;
            }

            if (HandShakeComplete == false) {
                if (HandshakeThread == null || HandshakeThread.IsAlive == false) {
                    HandshakeThread = new Thread(HandshakeWorker);
                    HandshakeThread.Start();
                }
                return false;
            } else {
                return true;
            }
        }

        private void HandshakeWorker() 
        {
            // Cleared at the start, so HandShakeComplete only becomes true again if this run
            // reaches its end.
            isHandshaking = true;
            HandShakeComplete = false;

            Stopwatch sw = new Stopwatch();

            // 핸드셰이크 1단계 명령
            // 명령요청
            byte[] frame = caldelixProtocol.MakeFrame(new byte[] { (byte)caldelixProtocol.COMMAND_HANDSHAKE }, 1);
            // Step 1: the one-byte handshake command. The device answers with a 4-byte payload,
            // from which GetKey derives the answer sent in step 2.
            if (Send(frame) != frame.Length)
            {
                isHandshaking = false;
                return;
            }
            sw.Start();
            // Polls DataReceive until a 4-byte payload arrives, a stop is requested, or
            // FRAME_TIMEOUT passes. A timeout clears isHandshaking, so the next Handshake call can
            // retry.
            while (!DataReceive(4))
            {
                if (HandshakeThreadExit)
                {
                    return;
                }
                if (sw.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    isHandshaking = false;
                    return;
                }
            }

            uint key = caldelixProtocol.GetKey(FrameMsg.ToArray());

            // 핸드셰이크 2단계 명령
            // 응답요청
            frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(key), 4);
            // The key goes out as 4 bytes in the machine's byte order, as produced by
            // BitConverter.
            if (Send(frame) != frame.Length)
            {
                isHandshaking = false;
                return;
            }
            sw.Restart();
            // Expects a 24-byte payload: bytes 0–15 hold the MID text, 16–19 hold UID, and 20–23
            // hold FWV.
            while (!DataReceive(24))
            {
                if (HandshakeThreadExit)
                {
                    return;
                }
                if (sw.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    isHandshaking = false;
                    return;
                }
            }

            // 디바이스정보 저장
            byte[] msg = FrameMsg.GetRange(0, 16).ToArray();
            // Padding NULs are removed before trimming, so a 16-byte field holding "AB" followed
            // by 14 zeros becomes "AB".
            MID = System.Text.Encoding.ASCII.GetString(msg).Replace("\0", string.Empty).Trim();

            msg = FrameMsg.GetRange(16, 4).ToArray();
            // On a little-endian machine, bytes 78 56 34 12 give the value 0x12345678, which is
            // formatted as "12345678".
            UID = string.Format("{0:X8}", BitConverter.ToUInt32(msg, 0));

            msg = FrameMsg.GetRange(20, 4).ToArray();
            FWV = string.Join<byte>(".", msg);

            // 핸드셰이크 3단계 명령
            // ACK
            frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_ACK }, 1);
            // Step 3 acknowledges the device information. If this send fails, MID, UID and FWV are
            // already filled in but HandShakeComplete stays false.
            if (Send(frame) != frame.Length)
            {
                isHandshaking = false;
                return;
            }

            sw.Stop();

            HandShakeComplete = true;
            isHandshaking = false;
        }

        /// <summary>
        /// A non-empty filename takes precedence and the file is read from disk during the update.
        /// filedata is stored only when filename is empty, and then it must be non-empty and
        /// replaces a filename set before. Each call also resets the status so SystemUpdate can
        /// start again.
        /// </summary>
        public bool SystemUpdateSet(string filename, byte[] filedata)
        {
            // A null filename throws here instead of returning false.
            if (filename.Length == 0)
            {
                if (filedata == null || filedata.Length == 0)
                {
                    return false;
                } else
                {
                    SystemUpdateFileData = filedata;
                    SystemUpdateFilename = string.Empty;
                }
            } else
            {
                SystemUpdateFilename = filename;
            }

            isSystemUpdating = false;
            SystemUpdateComplete = false;
            SystemUpdateCode = DC_NONE;
            SystemUpdateFrameError = false;

            return true;
        }

        protected virtual void OnSystemUpdateProgress(ProgressEventArgs e)
        {
            // Runs subscribers on the update worker's thread, once after each acknowledged packet.
            if (SystemUpdateProgress != null) SystemUpdateProgress(this, e);
        }

        /// <summary>
        /// A polling entry point like Handshake. Because the worker sets SystemUpdateComplete as
        /// soon as it starts, this returns true once that worker is no longer running, whatever the
        /// outcome. Read SystemUpdateCode and SystemUpdateFrameError for the result, and call
        /// SystemUpdateSet before starting another update.
        /// </summary>
        public bool SystemUpdate()
        {
            if(isSystemUpdating)
            {
                return false;
            }

            if(SystemUpdateComplete == false) 
            { 
                if (SystemUpdateThread == null || SystemUpdateThread.IsAlive == false)
                {
                    SystemUpdateThread = new Thread(SystemUpdateWorker);
                    SystemUpdateThread.Priority = ThreadPriority.AboveNormal;    // 스레드 우선순위는 높게
                    SystemUpdateThread.Start();
                }
                return false;
            } else
            {
                return true;
            }
        }

        private void SystemUpdateWorker()
        {
            isSystemUpdating = true;
            // Marked complete up front, so a failed run is not restarted by the next SystemUpdate
            // call.
            SystemUpdateComplete = true;

            Stopwatch sw = new Stopwatch();

            // 펌웨어 업데이트
            // 요청
            byte[] frame = caldelixProtocol.MakeFrame(new byte[] { (byte)caldelixProtocol.COMMAND_SYSTEMUPDATE }, 1);
            // Opens the update with the same command, 4-byte reply and key exchange as the
            // handshake.
            if (Send(frame) != frame.Length)
            {
                SystemUpdateFrameError = true;
                isSystemUpdating = false;
                return;
            }
            sw.Start();
            while (!DataReceive(4))
            {
                if (SystemUpdateThreadExit)
                {
                    return;
                }
                if (sw.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    SystemUpdateFrameError = true;
                    isSystemUpdating = false;
                    return;
                }
            }

            // 응답
            uint key = caldelixProtocol.GetKey(FrameMsg.ToArray());
            frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(key), 4);
            if (Send(frame) != frame.Length)
            {
                SystemUpdateFrameError = true;
                isSystemUpdating = false;
                return;
            }
            // No reply to the key is awaited; the worker pauses 100 ms before sending the file
            // size.
            Thread.Sleep(100);

            // 펌웨어 파일전송
            // 파일정보 전송
            uint fileSize = 0;
            // The size comes from the file on disk when a filename was set, and otherwise from the
            // stored array.
            if (SystemUpdateFilename.Length > 0)
            {
                FileInfo fi = new FileInfo(SystemUpdateFilename);
                // A missing or unreadable file, or one larger than UInt32.MaxValue bytes (the size
                // is sent to the device as 4 bytes), ends the update as DC_FAIL.
                try
                {
                    fileSize = Convert.ToUInt32(fi.Length);
                }
                catch
                {
                    SystemUpdateCode = DC_FAIL;
                    isSystemUpdating = false;
                    return;
                }
            }
            else
            {
                fileSize = Convert.ToUInt32(SystemUpdateFileData.Length);
            }

            // Announces the size as 4 bytes. The device answers with a single status byte.
            frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(fileSize), 4);
            
            if (Send(frame) != frame.Length)
            {
                SystemUpdateFrameError = true;
                isSystemUpdating = false;
                return;
            }
            sw.Restart();
            while (!DataReceive(1))
            {
                if (SystemUpdateThreadExit)
                {
                    return;
                }
                if (sw.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    SystemUpdateFrameError = true;
                    isSystemUpdating = false;
                    return;
                }
            }

            // 수신결과 확인
            if (FrameMsg[0] != caldelixProtocol.A_ACK)
            {
                if (FrameMsg[0] == caldelixProtocol.A_END)
                {
                    SystemUpdateCode = DC_FAIL;
                    isSystemUpdating = false;
                    return;
                }
                if (FrameMsg[0] == caldelixProtocol.A_BUSY)
                {
                    // 디바이스 이상상태
                    SystemUpdateCode = DC_DENY;
                    isSystemUpdating = false;
                    return;
                }
            }

            // 파일로드
            byte[] updateFile;
            // The file is read again here, after its size was already sent to the device.
            if (SystemUpdateFilename.Length > 0)
            {
                try
                {
                    updateFile = File.ReadAllBytes(SystemUpdateFilename);
                }
                catch
                {
                    SystemUpdateCode = DC_FAIL;
                    isSystemUpdating = false;
                    return;
                }
            } else
            {
                updateFile = SystemUpdateFileData;
            }
            
            // The data must match the announced size exactly. For example, a file that changed
            // length since the size step ends the update as DC_FAIL before any packet is sent.
            if (updateFile == null || updateFile.Length != fileSize)
            {
                SystemUpdateCode = DC_FAIL;
                isSystemUpdating = false;
                return;
            }

            // 파일전송
            uint packetCounter = 0;
            // Each packet carries 32 data bytes, preceded by a 4-byte packet counter.
            uint msgSize = 32;
            uint copyLength = 0;
            uint remainingLength = fileSize;
            byte[] msg = new byte[msgSize];
            ProgressEventArgs e = new ProgressEventArgs();

            Stopwatch sw2 = Stopwatch.StartNew();
            while (remainingLength > 0 && !SystemUpdateThreadExit)
            {
                // Clearing the buffer zero-pads the final short chunk, so every frame carries the
                // full 32 bytes.
                Array.Clear(msg, 0, msg.Length);
                // For fileSize 70: packets 0 and 1 copy 32 bytes each, and packet 2 copies 70 − 64
                // = 6 bytes followed by 26 zeros.
                if ((fileSize - (packetCounter * msgSize)) >= msgSize)
                {
                    copyLength = msgSize;
                }
                else
                {
                    copyLength = fileSize - (packetCounter * msgSize);
                }

                Array.Copy(updateFile, packetCounter * msgSize, msg, 0L, copyLength);
                frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(packetCounter), 4, msg, (byte)msgSize);
                if (Send(frame) != frame.Length)
                {
                    SystemUpdateFrameError = true;
                    isSystemUpdating = false;
                    return;
                }
                // Waits for this packet's verdict, restarting the FRAME_TIMEOUT stopwatch for each
                // reply.
                while (!SystemUpdateThreadExit)
                {
                    sw.Restart();
                    while (!DataReceive(1))
                    {
                        if (SystemUpdateThreadExit)
                        {
                            return;
                        }
                        if (sw.ElapsedMilliseconds > FRAME_TIMEOUT)
                        {
                            SystemUpdateFrameError = true;
                            isSystemUpdating = false;
                            return;
                        }
                        
                    }

                    // 수신결과 확인
                    if (FrameMsg[0] == caldelixProtocol.A_ACK)
                    {
                        break;
                    }
                    else if (FrameMsg[0] == caldelixProtocol.A_END)
                    {
                        SystemUpdateCode = DC_FAIL;
                        isSystemUpdating = false;
                        return;
                    }
                    else if (FrameMsg[0] == caldelixProtocol.A_BUSY)
                    {
                        // 디바이스 이상상태
                        SystemUpdateCode = DC_DENY;
                        isSystemUpdating = false;
                        return;
                    }
                    else if (FrameMsg[0] == caldelixProtocol.A_NOACK)
                    {
                        // NOACK resends the same packet and waits again. Any other byte is
                        // ignored, and the worker waits for another reply.
                        if (Send(frame) != frame.Length)
                        {
                            SystemUpdateFrameError = true;
                            isSystemUpdating = false;
                            return;
                        }
                    }
                }

                remainingLength -= copyLength;
                packetCounter++;
                // The 100L operand makes the product a long, so it does not overflow for large
                // files. For fileSize 70, the progress values are 45, 91 and 100.
                e.Progress = (int)(100L * (fileSize - remainingLength) / fileSize);
                OnSystemUpdateProgress(e);
            }
            // A stop request ends the worker here without writing SystemUpdateCode.
            if (SystemUpdateThreadExit)
            {
                return;
            }
            sw2.Stop();
            Debug.WriteLine("firmware update spend {0}ms", sw2.Elapsed.TotalMilliseconds);
            // Reached only after every packet was acknowledged.
            SystemUpdateCode = DC_SUCCESS;
            isSystemUpdating = false;
        }

        protected virtual void OnFileListProgress(ProgressEventArgs e)
        {
            if (FileListProgress != null) FileListProgress(this, e);
        }
        protected virtual void OnFileListCompleted(CompleteEventArgs e)
        {
            if (FileListCompleted != null) FileListCompleted(this, e);
        }

        /// <summary>
        /// A polling entry point like Handshake. After any run ends, successful or not,
        /// FileListComplete is true, so this keeps returning true until FileListInit resets it;
        /// FileListCode holds the outcome.
        /// </summary>
        public bool FileList()
        {
            if (isFileListing)
            {
                return false;
            }

            if (FileListComplete == false)
            {
                if (FileListThread == null || FileListThread.IsAlive == false)
                {
                    FileListThread = new Thread(FileListWorker);
                    FileListThread.Start();
                }
                return false;
            } else
            {
                return true;
            }
        }
        /// <summary>
        /// Runs the worker on the thread pool. It skips the isFileListing check and is not tracked
        /// in FileListThread, so StopRunning does not join it. Completion is reported only through
        /// FileListCompleted.
        /// </summary>
        public async void FileListAsync()
        {
            await Task.Run(() => { FileListWorker(); });
        }
        /// <summary>
        /// Resets the flags so the next FileList call starts a new listing.
        /// </summary>
        public void FileListInit()
        {
            isFileListing = false;
            FileListComplete = false;
            FileListCode = DC_NONE;
        }
        /// <summary>
        /// Also used for success through FileListCompleteFlag. It records the code, ends the
        /// listing state, and raises FileListCompleted.
        /// </summary>
        private void FileListErrorFlag(byte code)
        {
            FileListCode = code;
            FileListComplete = true;
            isFileListing = false;
            OnFileListCompleted(new CompleteEventArgs() { Code = code });
        }
        private void FileListCompleteFlag()
        {
            FileListErrorFlag(DC_SUCCESS);
        }
        private void FileListWorker()
        {
            isFileListing = true;
            FileListComplete = false;
            Stopwatch sw = new Stopwatch();

            // 파일리스트 생성요청
            byte[] frame = caldelixProtocol.MakeFrame(new byte[] { (byte)caldelixProtocol.COMMAND_FILELIST }, 1);
            if (Send(frame) != frame.Length)
            {
                // 전송 실패
                FileListErrorFlag(DC_FAIL);
                return;
            }
            sw.Start();
            // The first 4-byte reply is the key input, as in the handshake.
            while (!DataReceive(4))
            {
                if (FileListThreadExit)
                {
                    // 강제종료
                    return;
                }
                if (sw.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    // 응답없음
                    FileListErrorFlag(DC_FAIL);
                    return;
                }
            }

            // 파일리스트 응답
            uint key = caldelixProtocol.GetKey(FrameMsg.ToArray());
            frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(key), 4);
            if (Send(frame) != frame.Length)
            {
                // 전송 실패
                FileListErrorFlag(DC_FAIL);
                return;
            }
            sw.Restart();
            // The second 4-byte reply is the number of files.
            while (!DataReceive(4))
            {
                if (FileListThreadExit)
                {
                    // 강제종료
                    return;
                }
                if (sw.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    // 응답없음
                    FileListErrorFlag(DC_FAIL);
                    return;
                }
            }

            // 파일개수 체크
            uint fileCounter = BitConverter.ToUInt32(FrameMsg.ToArray(), 0);
            // The count is acknowledged before it is checked, so the device receives ACK even when
            // the count is 0 or UInt32.MaxValue.
            frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_ACK }, 1);
            if (Send(frame) != frame.Length)
            {
                // 전송 실패
                FileListErrorFlag(DC_FAIL);
                return;
            }
            // A count of 0 completes as DC_SUCCESS with no entries received. UInt32.MaxValue is
            // treated as a device fault and reported as DC_DENY.
            if (fileCounter == 0)
            {
                // 파일 없음
                FileListCompleteFlag();
                return;
            } else if (fileCounter == UInt32.MaxValue)
            {
                // 디바이스 이상상태
                FileListErrorFlag(DC_DENY);
                return;
            } else
            {
                uint targetFile = 0;
                string filename = string.Empty;
                // Cleared only once entries are about to arrive, then filled in arrival order.
                FileLists.Clear();
                ProgressEventArgs e = new ProgressEventArgs();
                Stopwatch sw2 = Stopwatch.StartNew();
                while (targetFile < fileCounter && !FileListThreadExit)
                {
                    sw.Restart();
                    // Each entry is a 30-byte payload: a 4-byte entry index, then a 26-byte name
                    // field.
                    while (!DataReceive(30))
                    {
                        if (FileListThreadExit)
                        {
                            // 강제종료
                            return;
                        }
                        if (sw.ElapsedMilliseconds > FRAME_TIMEOUT)
                        {
                            // 응답없음
                            FileListErrorFlag(DC_FAIL);
                            return;
                        }
                    }

                    // 파일목록 보내지는지 체크
                    if (targetFile != BitConverter.ToUInt32(FrameMsg.GetRange(0, 4).ToArray(), 0))
                    {
                        // 타겟 파일번호 불일치
                        frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_END }, 1);
                        // An entry whose index differs from the expected one makes the worker send
                        // END and report DC_FAIL. A failed END send is also DC_FAIL.
                        if (Send(frame) != frame.Length)
                        {
                            FileListErrorFlag(DC_FAIL);
                            return;
                        }
                        FileListErrorFlag(DC_FAIL);
                        return;
                    }
                    // Bytes 4–29 are decoded as ASCII, and padding NULs and surrounding whitespace
                    // are stripped.
                    filename = System.Text.Encoding.ASCII.GetString(FrameMsg.GetRange(4, 26).ToArray()).Replace("\0", string.Empty).Trim();
                    FileLists.Add(filename);
                    // Each ACK asks the device for the next entry.
                    frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_ACK }, 1);
                    if (Send(frame) != frame.Length)
                    {
                        FileListErrorFlag(DC_FAIL);
                        return;
                    }
                    targetFile++;
                    // Integer division truncates, so for 3 files the progress values are 33, 66
                    // and 100.
                    e.Progress = (int)(100 * targetFile) / (int)fileCounter;
                    OnFileListProgress(e);
                }
                sw2.Stop();
                Debug.WriteLine("file counter {0} spend {1}ms", fileCounter, sw2.Elapsed.TotalMilliseconds);
                FileListCompleteFlag();
            }
        }

        protected virtual void OnFileTransferProgress(ProgressEventArgs e)
        {
            if (FileTransferProgress != null) FileTransferProgress(this, e);
        }
        protected virtual void OnFileTransferCompleted(CompleteEventArgs e)
        {
            if (FileTransferCompleted != null) FileTransferCompleted(this, e);
        }
        /// <summary>
        /// Called by FileTransferAsync before each run. This also drops a stop request made before
        /// the transfer started.
        /// </summary>
        private void FileTransferInit()
        {
            isFileTransfering = false;
            FileTransferExit = false;
            FileTransferCode = DC_NONE;
        }
        /// <summary>
        /// Also used for success. Unlike the listing, there is no completion flag;
        /// isFileTransfering returning to false marks the end, and FileTransferCode holds the
        /// result.
        /// </summary>
        private void FileTransferErrorFlag(byte code)
        {
            FileTransferCode = code;
            isFileTransfering = false;
            OnFileTransferCompleted(new CompleteEventArgs() { Code = code });
        }
        private void FileTransferCompleteFlag()
        {
            FileTransferErrorFlag(DC_SUCCESS);
        }

        /// <summary>
        /// The worker sees this during its command and size waits, and after each received chunk,
        /// where it answers END and reports DC_FAIL.
        /// </summary>
        public void FileTransferStop()
        {
            FileTransferExit = true;
        }
        public async void FileTransferAsync()
        {
            FileTransferInit();
            await Task.Run(() => { FileTransferWorker(); });
        }
        private void FileTransferWorker()
        {
            // Stays true until FileTransferErrorFlag runs, which happens on every exit path of
            // this worker.
            isFileTransfering = true;

            // Only the first name in FileTransferLists is requested in one run, and it must fit the
            // 26-byte name field.
            if (FileTransferLists.Count == 0 || FileTransferLists[0].Length == 0 || FileTransferLists[0].Length > 26)
            {
                // 예외사항
                FileTransferErrorFlag(DC_FAIL);
                return;
            }

            Stopwatch sw = new Stopwatch();

            // 파일전송 요청메시지 전송
            byte[] frame = caldelixProtocol.MakeFrame(new byte[] { (byte)caldelixProtocol.COMMAND_FILETRANSFER }, 1);
            // Opens the transfer with the same command, 4-byte reply and key exchange as the other
            // operations.
            if (Send(frame) != frame.Length)
            {
                // 전송 실패
                FileTransferErrorFlag(DC_FAIL);
                return;
            }
            sw.Start();
            while (!DataReceive(4))
            {
                if (FileTransferExit)
                {
                    // 강제종료
                    FileTransferErrorFlag(DC_FAIL);
                    return;
                }
                if (sw.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    // 응답없음
                    FileTransferErrorFlag(DC_FAIL);
                    return;
                }
            }

            // 응답 메시지 전송
            uint key = caldelixProtocol.GetKey(FrameMsg.ToArray());
            frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(key), 4);
            if (Send(frame) != frame.Length)
            {
                // 전송 실패
                FileTransferErrorFlag(DC_FAIL);
                return;
            }
            // No reply to the key is awaited; the worker pauses 100 ms before sending the file
            // request.
            Thread.Sleep(100);

            // 파일전송 시작
            byte[] nameField = new byte[26];
            // The name is copied into a zero-filled 26-byte field, so a shorter name is padded
            // with zeros.
            Array.Copy(Encoding.ASCII.GetBytes(FileTransferLists[0]), nameField, FileTransferLists[0].Length);
            // The request payload is a 4-byte index of 0 followed by the 26-byte name field.
            frame = caldelixProtocol.MakeFrame(BitConverter.GetBytes(0), 4, nameField, nameField.Length);
            if (Send(frame) != frame.Length)
            {
                FileTransferErrorFlag(DC_FAIL);
                return;
            }
            sw.Restart();
            // The reply is the file size in 4 bytes.
            while (!DataReceive(4))
            {
                if (FileTransferExit)
                {
                    // 강제종료
                    FileTransferErrorFlag(DC_FAIL);
                    return;
                }
                if (sw.ElapsedMilliseconds > FRAME_TIMEOUT)
                {
                    // 응답없음
                    FileTransferErrorFlag(DC_FAIL);
                    return;
                }
            }

            uint fileSize = BitConverter.ToUInt32(FrameMsg.ToArray(), 0);
            // A size of 0 or UInt32.MaxValue is refused with END and reported as DC_FAIL or
            // DC_DENY respectively. Any other size is acknowledged and the chunks follow.
            if (fileSize == 0)
            {
                // 파일사이즈 0 오류
                frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_END }, 1);
                if (Send(frame) != frame.Length)
                {
                    FileTransferErrorFlag(DC_FAIL);
                    return;
                }
                FileTransferErrorFlag(DC_FAIL);
                return;
            } else if (fileSize == UInt32.MaxValue)
            {
                // 디바이스 이상상태
                frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_END }, 1);
                if (Send(frame) != frame.Length)
                {
                    FileTransferErrorFlag(DC_FAIL);
                    return;
                }
                FileTransferErrorFlag(DC_DENY);
                return;
            } else
            {
                frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_ACK }, 1);
                if (Send(frame) != frame.Length)
                {
                    // 전송 실패
                    FileTransferErrorFlag(DC_FAIL);
                    return;
                }
            }

            uint packetCounter = 0;
            uint remainingLength = fileSize;
            string fileName;
            if (FileTransferPath.Length > 0)
            {
                // Joined with a backslash, so FileTransferPath "C:\\out" and name "a.bin" give
                // "C:\\out\\a.bin".
                fileName = FileTransferPath + "\\" + FileTransferLists[0];
            } else
            {
                fileName = FileTransferLists[0];
            }
            ProgressEventArgs e = new ProgressEventArgs();
            Stopwatch sw2 = Stopwatch.StartNew();
            // Data arrives in chunks of at most 1024 bytes. For a 2500-byte file the chunks are
            // 1024, 1024 and 452, so the raw waits need 1028, 1028 and 456 bytes.
            int maxChunkSize = 1024;

            try
            {
                // FileMode.Create overwrites an existing file of the same name. If the transfer
                // fails, the bytes written so far stay in the file.
                using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    int msgLen = 0;
                    while (remainingLength > 0)
                    {
                        if (remainingLength > maxChunkSize)
                        {
                            msgLen = maxChunkSize;
                        }
                        else
                        {
                            msgLen = (int)remainingLength;
                        }

                        sw.Restart();
                        // Each chunk is read raw as a 4-byte packet counter followed by the data.
                        // This wait ends only when the data arrives or FRAME_TIMEOUT passes.
                        while (!DataReceiveRaw(msgLen + 4))
                        {
                            if (sw.ElapsedMilliseconds > FRAME_TIMEOUT)
                            {
                                // 응답없음
                                FileTransferErrorFlag(DC_FAIL);
                                return;
                            }
                        }
                        remainingLength -= (uint)msgLen;

                        // 수신확인
                        if (packetCounter != BitConverter.ToUInt32(FrameMsg.GetRange(0, 4).ToArray(), 0))
                        {
                            // 예외적인 오류코드
                            frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_END }, 1);
                            // A chunk carrying an unexpected counter is answered with END and
                            // reported as DC_FAIL, without being written.
                            if (Send(frame) != frame.Length)
                            {
                                FileTransferErrorFlag(DC_FAIL);
                                return;
                            }
                            FileTransferErrorFlag(DC_FAIL);

                            return;
                        }
                        // END answers a stop request, or the last chunk when only one name is
                        // listed. Otherwise, frame still holds the one-byte ACK built after the
                        // size check, and resending it requests the next chunk.
                        if(FileTransferExit || (remainingLength == 0 && FileTransferLists.Count == 1))
                        {
                            frame = caldelixProtocol.MakeFrame(new byte[] { caldelixProtocol.A_END }, 1);
                            if (Send(frame) != frame.Length)
                            {
                                FileTransferErrorFlag(DC_FAIL);
                                return;
                            }
                            // On a stop request the current chunk is not written. The last chunk,
                            // by contrast, falls through and is written.
                            if (FileTransferExit)
                            {
                                // 강제종료
                                FileTransferErrorFlag(DC_FAIL);
                                return;
                            }
                        } else
                        {
                            // 패킷번호 일치하면 ACK로 다음 파일 정보 요구
                            if (Send(frame) != frame.Length)
                            {
                                FileTransferErrorFlag(DC_FAIL);
                                return;
                            }
                        }
                        if (msgLen > 0)
                        {
                            // The data starts after the 4-byte counter. If fewer than msgLen data
                            // bytes arrived, GetRange throws and the catch below reports DC_FAIL.
                            fs.Write(FrameMsg.GetRange(4, msgLen).ToArray(), 0, msgLen);
                        }
                        packetCounter++;
                        // The 100L operand keeps the product from overflowing. For 2500 bytes, the
                        // progress values are 40, 81 and 100.
                        e.Progress = (int)(100L * (fileSize - remainingLength) / fileSize);
                        OnFileTransferProgress(e);
                    }
                }
            } catch
            {
                // Covers failures to create or write the file, as well as a short chunk.
                FileTransferErrorFlag(DC_FAIL);
                return;
            }
            sw2.Stop();
            Debug.WriteLine("file transfer spend {0}ms", sw2.Elapsed.TotalMilliseconds);
            // Reached only after every chunk has been received, answered and written.
            FileTransferCompleteFlag();
        }
    }
}
