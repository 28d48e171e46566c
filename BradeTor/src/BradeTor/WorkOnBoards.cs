/*
 * Programs one board per Run call over the serial port. omChip builds each command frame.
 * sPort_TxRx sends it and collects the reply until its unescaped length reaches the expected size
 * or a timeout passes, and the matching omChip *_Check method parses the reply. Run chains the
 * steps in a fixed order: reset pulses, handshake and chip identification, watchdog disable, flash
 * unprotect and erase, then the app, user, OTP/eFuse and config writes with CRC read-back, and
 * finally protection and reboot. Early steps fill ROMID, FlashID, FlashSize, IsNewCfgFormat and
 * cfgAddr, which later steps read. File buffers and option flags are static and shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using CylaTo;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using GalmeTec;
using DataGridInfo = WriteLineTest.DataGridInfo;
using ConfigInfo = WriteLineTest.ConfigInfo;

namespace BradeTor
{
    /// <summary>
    /// Holds one serial port and the per-board state of a programming run. The bindable properties
    /// go through the base class SetValue. The many public fields are set by the caller before Run
    /// and read by the step methods, so an instance is reused board after board with its fields
    /// carried over.
    /// </summary>
    public class WorkOnBoards: ViewModeBase
    {
        /// <summary>
        /// sPort_Send sets this to the hex text of each outgoing frame, and the receive methods set
        /// RxLog to the hex text of each reply. Both texts are also written to the log.
        /// </summary>
        public string TxLog
        {
            get { return _TxLog; }
            set { SetValue(ref _TxLog, value); }
        }
        public string RxLog
        {
            get { return _RxLog; }
            set { SetValue(ref _RxLog, value); }
        }
        /// <summary>
        /// ReadInfo packs this big-endian from the chip's ROM ID reply. Other methods compare it
        /// after masking with 0xFFFFF000 or 0xFFFFFF00 to choose per-family commands, layouts and
        /// limits. It must therefore be set before CloseWatchDog and the later steps of Run.
        /// </summary>
        public int ROMID
        {
            get { return _ROMID; }
            set { SetValue(ref _ROMID, value); }
        }
        /// <summary>
        /// ReadInfo packs this like ROMID. flash_unprotect uses its low 24 bits to pick the
        /// status-register layout, and its low byte decides which write path
        /// write_flash_status_register takes.
        /// </summary>
        public int FlashID
        {
            get { return _FlashID; }
            set { SetValue(ref _FlashID, value); }
        }
        /// <summary>
        /// ReadInfo sets this to 1 &lt;&lt; last FlashID byte. Run subtracts 16 KB from it to bound
        /// the user image, and WriteConfigFile uses the same value minus 16 KB as its provisional
        /// config address.
        /// </summary>
        public int FlashSize
        {
            get { return _FlashSize; }
            set { SetValue(ref _FlashSize, value); }
        }
        /// <summary>
        /// Collects every line passed to Log. Open and Run both clear it, so after a run it holds
        /// only that run's lines.
        /// </summary>
        public List<string> lsLog
        {
            get { return _lsLog; }
            set { SetValue(ref _lsLog, value); }
        }

        /// <summary>
        /// Log raises this with each prefixed line, on the thread that called Log. During Run that
        /// is the thread running Run, not the serial event thread.
        /// </summary>
        public event LogInfo OnLog;
        public delegate void LogInfo(string info);
        /// <summary>
        /// ShowProcInfo raises this with OPSTA.RUN, the step message, and CurStep and MaxStep as
        /// the progress value and maximum.
        /// </summary>
        public event OnFlash OnFlashProc;
        public enum OPSTA { INIT, RUN, OK, FAIL };
        public delegate void OnFlash(OPSTA sta, string info, double value, double max); 

        /// <summary>
        /// CheckRevData returns WAIT, OK or FAIL. sPort_RecvEx keeps reading only on WAIT.
        /// </summary>
        public enum REVSTA { INIT, WAIT, OK, FAIL };

        /// <summary>
        /// Open configures and opens this port. The constructor attaches its DataReceived handler
        /// once, and the handler only signals eventRecv.
        /// </summary>
        public SerialPort sPort = new SerialPort();
        /// <summary>
        /// An auto-reset event that links the serial event thread to the receive loops. The handler
        /// sets it, WaitOne in the loops consumes it, and sPort_Send resets it before each write so
        /// no earlier signal survives.
        /// </summary>
        private AutoResetEvent eventRecv = new AutoResetEvent(false);
        /// <summary>
        /// Restarted just before each write and stopped when a receive loop ends. The time shown in
        /// a reply's log line therefore counts from the start of the command, not from the first
        /// byte received.
        /// </summary>
        private Stopwatch swTime = new Stopwatch();
        private byte[] rxdbuff = new byte[0];
        private string _TxLog = string.Empty;
        private string _RxLog = string.Empty;
        /// <summary>
        /// Option switches that Run reads. Being static, they apply to every instance and keep
        /// their values between boards. Run itself clears isJtagSwdLock for three chip families.
        /// </summary>
        public static bool isReadProtect = false;
        public static bool isJtagSwdLock = false;
        public static bool isFreqCalib = false;
        public static bool isSwBoot = false;
        public static bool isMacAddr = false;
        public static bool isEarseFlash = false;
        public static bool isUseExcelMac = false;
        public static bool isReboot = false;
        /// <summary>
        /// Holds the chip ID bytes from the last successful ReadInfo. A failed read leaves it as it
        /// was, and a successful parse that yields no chip ID sets it to null.
        /// </summary>
        public byte[] UID = null;
        public WriteLineTest.flash_device_info userInfo = null;
        /// <summary>
        /// If either confList or nvdsList is non-empty, Run writes the config through
        /// WriteConfigFile_NVDS even when no config table is selected.
        /// </summary>
        public List<ConfigInfo> confList = new List<ConfigInfo>();
        public List<ConfigInfo> nvdsList = new List<ConfigInfo>();
        /// <summary>
        /// When this is empty, WriteConfigFile_NVDS starts from omChip's built-in template. When it
        /// is set, the method patches the cfgData this instance already holds.
        /// </summary>
        public string cfgFileName = string.Empty;
        /// <summary>
        /// When readFileName is non-empty, Run reads readBuffLength bytes starting at readInitAddr
        /// after all writes and protection-free steps, and saves them to that file.
        /// </summary>
        public int readInitAddr = 0;
        public int readBuffLength = 0;
        public string readFileName = string.Empty;
        /// <summary>
        /// Holds six address bytes in the caller's order. The config writers store them reversed,
        /// and ReadBluetoothData compares them reversed. They are copied into a six-byte array, so
        /// an array longer than six bytes makes that copy throw.
        /// </summary>
        public byte[] bluetoothAddrInfo = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        public static bool isAppSelected = false;
        public static string appFileName = string.Empty;
        /// <summary>
        /// OpenFile fills appBuffLength and appBuffCRC16 together with appBuff and appFileName.
        /// They are the size and checksum that Run later hands to ReadCRC16 for the app area.
        /// </summary>
        public static int appBuffLength = 0;
        public static ushort appBuffCRC16 = 0;
        /// <summary>
        /// Holds the address the chip returned for the APP partition in WriteAppFile. ReadCRC16
        /// reads back from it, and Run's user-range check requires userInitAddr to be at or after
        /// appInitAddr plus appBuffLength.
        /// </summary>
        public int appInitAddr = 0;
        /// <summary>
        /// CloseWatchDog resets IsClearedSecurity, IsNewCfgFormat and IsNewVerifyMethod for each
        /// board, then sets them according to the chip family and the unlock outcome.
        /// </summary>
        public bool IsClearedSecurity = false;
        public bool IsNewCfgFormat = false;
        /// <summary>
        /// Checksum and address of the last config image written. Run passes them with
        /// cfgDataLength to ReadCRC16 when the new verify method applies.
        /// </summary>
        public ushort cfgCRC16 = 0;
        public int cfgAddr = 0;
        public static bool isCfgSelected = false;
        public static int cfgDataLength = 0;
        public byte[] cfgData = null;
        /// <summary>
        /// Rows of the selected config table. WriteConfigFile_NVDS uses only rows with IsSelected
        /// set: Section 0 rows go to group A, Section 1 rows to group B, and any other Section
        /// value is ignored.
        /// </summary>
        public static List<DataGridInfo> CfgFileData = null;
        /// <summary>
        /// Offset of the board address inside the config image for the old layout. The config
        /// writers switch it to 8451 for the new layout and never set it back to 8 afterwards.
        /// </summary>
        public int macAddrOffset = 8;
        /// <summary>
        /// When isUserSelected is set, Run writes the user image. OpenFile replaces userFileName
        /// with the name FirmwareFile reports and fills the length and CRC.
        /// </summary>
        public static bool isUserSelected = false;
        public static string userFileName = string.Empty;
        public static int userBuffLength = 0;
        public static ushort userBuffCRC16 = 0;
        /// <summary>
        /// Start of the user image, set by the caller. Run checks it against appInitAddr,
        /// appBuffLength and FlashSize before WriteUserFile writes there.
        /// </summary>
        public static int userInitAddr = 0;
        /// <summary>
        /// OTP/eFuse settings. The caller supplies OTPEfuseBuff with its length and CRC, because
        /// OpenFile loads only the app and user buffers. OTPEfuseOffsetAddr is added to a base
        /// address that Run picks from ROMID.
        /// </summary>
        public static bool isOTPEfuseSelected = false;
        public static string OTPEfuseFileName = string.Empty;
        public static int OTPEfuseBuffLength = 0;
        public static ushort OTPEfuseBuffCRC16 = 0;
        public static int OTPEfuseOffsetAddr = 0;

        private List<string> _lsLog = new List<string>();
        private int _ROMID = 0;
        private int _FlashID = 0;
        private int _FlashSize = 0;
        /// <summary>
        /// The rate both ends currently use. Link sets it after a confirmed switch, and Run
        /// compares it with 115200 at the end to decide whether to switch back.
        /// </summary>
        public int Baudrate = 115200;
        public static byte[] appBuff = null;
        /// <summary>
        /// When true, Run turns chip-side write verify off and instead compares a CRC16 read-back
        /// after each area is written.
        /// </summary>
        public bool IsNewVerifyMethod = false;
        public OPSTA downLoadSta = OPSTA.INIT;

        public static string dbName = "662X.db";
        /// <summary>
        /// ReadInfo sets this to 0 for the families it lists and to 100 for any other identified
        /// chip.
        /// </summary>
        private static int write_mbr = 100;
        /// <summary>
        /// Per-byte cost that WriteBoost sets from the flash clock and the lane count.
        /// </summary>
        private static int time_per_byte = 0;
        /// <summary>
        /// Builds every command frame, parses every reply through its *_Check methods, and holds
        /// the config templates that the config writers patch.
        /// </summary>
        public CylaTo.CylaTo omChip = new CylaTo.CylaTo();
        public static byte[] userBuff = null;
        public static byte[] OTPEfuseBuff = null;
        /// <summary>
        /// Any value other than "zh-CN" selects the English messages.
        /// </summary>
        public static string languageType = "zh-CN";
        public WorkOnBoards()
        {
            // Only the event signal happens on the serial thread. Every read of port data happens
            // in the receive loops on the caller's thread.
            sPort.DataReceived += SPort_DataReceived;
        }

        /// <summary>
        /// The CallerMemberName argument puts the calling method's name in brackets before each
        /// line. A null info is dropped before it is stored or raised.
        /// </summary>
        private void Log(string info, [CallerMemberName] String memberName = "")
        {
            if (info == null) return;
            info = "[" + memberName + "] " + info;
            lsLog.Add(info);            
            OnLog?.Invoke(info);
        }

        private void SPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Only character arrivals wake the receive loops. End-of-file events are ignored.
            if (e.EventType != SerialData.Chars) return;
            eventRecv.Set();
        }

        /// <summary>
        /// Clears the log, closes any open port, then opens the named port at 8N1 and the given
        /// rate. An empty name leaves the port closed. An exception is logged, and the result is
        /// always the port's actual open state.
        /// </summary>
        public bool Open(string portname, int baudrate)
        {
            lsLog.Clear();
            try
            {
                if (sPort.IsOpen)
                {
                    sPort.Close();
                }
                if (!string.IsNullOrEmpty(portname))
                {
                    sPort.PortName = portname;
                    sPort.BaudRate = baudrate;
                    sPort.DataBits = 8;
                    sPort.StopBits = StopBits.One;
                    sPort.Parity = Parity.None;
                    sPort.Open();                    
                }
            }
            catch(Exception e)
            {
                Log("SerialPort Open Error! "+e.Message);
            }

            return sPort.IsOpen;
        }
        /// <summary>
        /// DTR is set to isp and stays there after return. RTS goes low, high, then low in 30 ms
        /// steps, and with the final wait the call blocks for about 160 ms.
        /// </summary>
        public void SetPortMode(bool isp)
        {
            sPort.DtrEnable = isp;
            sPort.RtsEnable = false;
            Thread.Sleep(30);
            sPort.RtsEnable = true;
            Thread.Sleep(30);
            sPort.RtsEnable = false;
            Thread.Sleep(100);
        }
        /// <summary>
        /// Returns true whenever the port ends closed, including when it was never open. A close
        /// exception is logged and gives false.
        /// </summary>
        public bool Close()
        {
            try
            {
                if (sPort.IsOpen)
                {
                    sPort.Close();
                }
                return (!sPort.IsOpen);
            }
            catch (Exception e)
            {
                Log(e.Message);
            }

            return false;
        }
        /// <summary>
        /// Writes one frame and blocks for about as long as it takes on the wire. A closed port or
        /// empty input fails without sending, and an exception is logged and gives false.
        /// </summary>
        public bool sPort_Send(byte[] txd)
        {
            if (!sPort.IsOpen) return false;
            if (txd == null || txd.Length == 0) return false;
            try
            {
                // Expected wire time assumes 10 bits per byte (8 data, 1 start, 1 stop). Example:
                // 1031 bytes at 115200 baud gives about 89.5 ms, and the thread sleeps for
                // whatever part of that the Write call has not already used.
                double serialSendExpTime = 1.0 / sPort.BaudRate * 1000 * 10 * txd.Length;
                Log($">> {DateTime.Now:HH:mm:ss.fff} Len: {txd.Length} Bytes, {serialSendExpTime:f1}ms");
                TxLog = FirmwareFile.BytesToHexStr(txd, " ", 1031);
                Log(TxLog);
                // The input buffer and the receive event are cleared before writing, so a stale
                // reply or an event from the previous command cannot be mistaken for the answer to
                // this one.
                sPort.DiscardInBuffer();
                eventRecv.Reset();
                swTime.Restart();
                sPort.Write(txd, 0, txd.Length);
                serialSendExpTime -= swTime.ElapsedMilliseconds;
                // If Write took longer than the expected wire time, a fixed 5 ms pause is still
                // taken, so a send never returns without some gap before the receive starts.
                if (serialSendExpTime < 0) serialSendExpTime = 5;
                if (serialSendExpTime > 0)
                {
                    Thread.Sleep((int)serialSendExpTime);                    
                }
                return true;
            }
            catch (Exception e)
            {
                Log("SerialPort Send Error! " + e.Message);
            }
            return false;
        }
        public bool sPort_Recv(out byte[] rxd, int rxlen = -1, int timeout = 1000)
        {
            // An rxlen of 0 fails at once here. sPort_TxRx handles the no-reply case before it
            // calls a receive method.
            rxd = null; if (!sPort.IsOpen || rxlen == 0) return false;
            // After the first byte arrives, the overall timeout shrinks to this inter-byte gap.
            // The read ends once the line stays quiet this long. Slow baud rates get a longer gap
            // because each byte takes longer on the wire.
            int rxTimeout = 10;
            if (sPort.BaudRate <= 38400) rxTimeout = 25;
            try
            {
                // sw1 measures the total time since the call and only feeds the log. sw2 measures
                // the current wait and is restarted on each data event.
                Stopwatch sw1 = Stopwatch.StartNew();
                Stopwatch sw2 = Stopwatch.StartNew();
                while (sw2.ElapsedMilliseconds < timeout)
                {
                    // Polls in 1 ms steps, so the byte-count test below also runs between data
                    // events.
                    if (eventRecv.WaitOne(1))
                    {
                        Log($"  Data In .. {sPort.BytesToRead}, {sw1.ElapsedMilliseconds}ms");
                        // From here on, timeout measures silence since the last received chunk
                        // rather than total wait time.
                        timeout = rxTimeout;
                        sw2.Restart();
                    }
                    // With a positive rxlen the loop ends as soon as enough raw bytes are
                    // buffered. Otherwise only the timeout ends it.
                    if (rxlen > 0 && sPort.BytesToRead >= rxlen) break;
                }
                sw2.Stop(); swTime.Stop();                
                // With the default rxlen of -1 this test always passes, so whatever is buffered,
                // including nothing, goes to the read path. An empty buffer then falls through to
                // return false without the timeout log line.
                if (sPort.BytesToRead >= rxlen)
                {
                    // The array is sized from BytesToRead at this moment. Bytes that arrive later
                    // stay in the driver buffer until the next sPort_Send discards them.
                    rxd = new byte[sPort.BytesToRead];
                    sPort.Read(rxd, 0, rxd.Length);
                    if (rxd != null && rxd.Length > 0)
                    {
                        Log($"<< {DateTime.Now:HH:mm:ss.fff} Len: {rxd.Length} Bytes, Time: {swTime.ElapsedMilliseconds}ms");
                        RxLog = FirmwareFile.BytesToHexStr(rxd, " ", 256);
                        Log(RxLog);
                        return true;
                    }
                }
                else
                {
                    string info = languageType == "zh-CN"? "超时无数据返回!": "No data returned after timeout!";
                    Log($"<< {DateTime.Now:HH:mm:ss.fff} {info}, Time: {swTime.ElapsedMilliseconds}ms");
                }
            }
            catch (Exception e)
            {
                Log("SerialPort Recv Error! " + e.Message);
            }
            return false;
        }
        /// <summary>
        /// Drains bytes as they arrive and tests the whole collection after each chunk, so a reply
        /// can end early once it reaches the expected frame length. Every reply this class waits
        /// for passes through here via sPort_TxRx.
        /// </summary>
        public bool sPort_RecvEx(out byte[] rxd, int rxlen = -1, int timeout = 1000)
        {
            rxd = null; if (!sPort.IsOpen || rxlen == 0) return false;
            // This gap is longer than in sPort_Recv because bytes are drained as they arrive, and
            // the gap only decides when an incomplete frame is given up on.
            int rxTimeout = 100;
            if (sPort.BaudRate <= 38400) rxTimeout = 150;
            try
            {
                List<byte> array = new List<byte>();
                Stopwatch sw1 = Stopwatch.StartNew();
                Stopwatch sw2 = Stopwatch.StartNew();
                while (sw2.ElapsedMilliseconds < timeout)
                {
                    // Each pass waits at most 5 ms. Because the gap restarts on each chunk, the
                    // loop ends either after a silence of timeout milliseconds or once
                    // CheckRevData stops returning WAIT.
                    if (eventRecv.WaitOne(5))
                    {
                        // The read takes exactly the count seen here. Bytes arriving during the
                        // read are picked up on a later pass.
                        int RxdLen = sPort.BytesToRead;

                        timeout = rxTimeout;
                        sw2.Restart();
                        if (RxdLen > 0)
                        {
                            byte[] buffer = new byte[RxdLen];
                            sPort.Read(buffer, 0, buffer.Length);
                            array.AddRange(buffer);
                            // Reading stops early as soon as the accumulated bytes, after escape
                            // collapsing, reach or exceed the expected frame length. OK and FAIL
                            // both end the wait, and the caller's check routine judges the
                            // content.
                            if (CheckRevData(array.ToArray(), rxlen) != REVSTA.WAIT) break;
                        }
                    }
                }
                sw2.Stop(); swTime.Stop();
                // Any received bytes count as success here, even a frame shorter than rxlen.
                // Callers must rely on the *_Check parser to reject short or malformed replies.
                if (array.Count > 0)
                {
                    rxd = array.ToArray();
                    if (rxd != null && rxd.Length > 0)
                    {
                        Log($"<< {DateTime.Now:HH:mm:ss.fff} Len: {rxd.Length} Bytes, Time: {swTime.ElapsedMilliseconds}ms");
                        RxLog = FirmwareFile.BytesToHexStr(rxd, " ", 256);
                        Log(RxLog);
                        return true;
                    }
                }
                else
                {
                    string info = languageType == "zh-CN" ? "超时无数据返回!" : "No data returned after timeout!";
                    Log($"<< {DateTime.Now:HH:mm:ss.fff} {info}, Time: {swTime.ElapsedMilliseconds}ms");
                }
            }
            catch (Exception e)
            {
                Log("SerialPort Recv Error! " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Sends a command and waits for its reply through sPort_RecvEx. rxlen is the expected
        /// decoded frame length, for example 8 for the link reply and 12 for most status replies.
        /// timeout is the wait for the first byte; after that the shorter inter-chunk gap applies.
        /// </summary>
        public bool sPort_TxRx(byte[] txd, out byte[] rxd, int rxlen = -1, int timeout = 1000)
        {
            rxd = null; if (!sPort.IsOpen) return false;
            if (txd == null || txd.Length == 0) return false;
            if (!sPort_Send(txd)) return false;
            // rxlen of 0 means fire-and-forget. The call succeeds once the bytes are written and
            // no reply is awaited.
            if (rxlen == 0) return true;

            if(sPort_RecvEx(out rxd, rxlen, timeout))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 检测UART收到的数据内容，是否符合固定数据长度要求；
        /// 协议里增加了转义内容，会增加数据的长度
        /// </summary>
        /// <param name="buff">需要检验的Data Buff</param>
        /// <param name="len"> 每条信息固定长度</param>
        public REVSTA CheckRevData(byte[] buff, int len)
        {
            // The raw length is a lower bound. The escape byte 0x10 is doubled on the wire, so a
            // raw buffer shorter than len can never decode to len bytes.
            if (buff == null || buff.Length < len) return REVSTA.WAIT;

            // Example trace: with len 12, a raw 13-byte buffer holding one 10 10 pair decodes to
            // 12 bytes and gives OK. A 13-byte buffer with no 0x10 pair decodes to 13 bytes and
            // gives FAIL.
            List<byte> array = new List<byte>();
            // cat is true right after a kept 0x10, so the next 0x10 is taken as its escape twin
            // and dropped.
            bool cat = false;
            foreach (byte b in buff)
            {
                // A 0x10 0x10 pair collapses to one 0x10. A third consecutive 0x10 starts a new
                // pair. Example: 10 10 10 decodes to 10 10.
                if (b.Equals(0x10))
                {
                    if (!cat)
                    {
                        cat = true;
                        array.Add(b);
                    }
                    else
                    {
                        cat = false;
                    }
                }
                else
                {
                    cat = false;
                    array.Add(b);
                }
            }
            // Exact decoded length means one complete frame. More than expected is reported as
            // FAIL rather than truncated.
            if (array.Count == len)
            {
                return REVSTA.OK;
            }
            else if (array.Count < len)
            {
                return REVSTA.WAIT;
            }
            else
            {
                return REVSTA.FAIL;
            }
        }

        /// <summary>
        /// Repeats Link's handshake at the current rate, with a 10 ms pause instead of 20 ms and no
        /// rate change. Run calls Link, not this method.
        /// </summary>
        public bool ResetLink()
        {
            // The SLIP sequence is sent with no reply expected, so any partially received frame on
            // the chip side is ended before the link request.
            sPort_Send(omChip.SlipSEQ());
            Thread.Sleep(10);
            byte[] rxd;
            if (sPort_TxRx(omChip.Link(), out rxd, 8, 1000))
            {
                if (omChip.Link_Check(rxd))
                {
                    Log("Link OK!");
                    Thread.Sleep(10);
                    return true;
                }
                else
                {
                    Log("Link Error!");
                }
            }
            return false;
        }

        /// <summary>
        /// Handshakes at the port's current rate, then moves both ends to baudrate if it differs
        /// from 115200. Any missing reply, failed link check or refused rate returns false.
        /// </summary>
        public bool Link(int baudrate)
        {
            sPort_Send(omChip.SlipSEQ());
            Thread.Sleep(20);
            byte[] rxd;
            if (sPort_TxRx(omChip.Link(), out rxd, 8, 1000))
            {
                if (omChip.Link_Check(rxd))
                {
                    Log("Link OK!");
                    Thread.Sleep(2);
                }
                else
                {
                    Log("Link Error!");
                    return false;
                }
            }
            else
            {
                return false;
            }
            // The chip always starts at 115200. The chip is switched first, then the host port,
            // and the link is re-checked at the new speed. If the host port rejects the rate, the
            // chip is asked to go back to 115200 so both ends agree again.
            if(baudrate != 115200)
            {
                // If the chip refuses, the method returns false and both ends stay at the old
                // rate.
                if (!SetBaudrate(baudrate)) return false;
                try
                {
                    // The host port switches only after the chip has confirmed the new rate.
                    // Setting BaudRate on an open port throws for a value the driver does not
                    // accept, and the catch below handles that case.
                    sPort.BaudRate = baudrate;
                    Baudrate = baudrate;
                }
                catch
                {
                    Log("Set Baudrate Error!");
                    // After this recovery the link check below runs at 115200 and can still return
                    // true. Baudrate then keeps its previous value.
                    sPort.BaudRate = 115200;
                    if(!SetBaudrate(115200)) return false;
                }
                Thread.Sleep(1);
                // A successful link exchange at the new rate shows that both sides switched
                // together. A missing or bad reply returns false.
                if (sPort_TxRx(omChip.Link(), out rxd, 8, 1000))
                {
                    if (omChip.Link_Check(rxd))
                    {
                        Log("Link OK!");
                        Thread.Sleep(2);
                        return true;
                    }
                    else
                    {
                        Log("Link Error!");
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Asks the chip to change its rate and expects a 12-byte reply. The host port is not
        /// touched here, so callers set sPort.BaudRate themselves after this succeeds.
        /// </summary>
        public bool SetBaudrate(int baudrate)
        {
            byte[] rxd;
            // The reply carries the rate the chip accepted, and rBaudrate is used only when the
            // parse succeeds.
            if (sPort_TxRx(omChip.Baudrate(baudrate), out rxd, 12, 1000))
            {
                int rBaudrate;
                // The chip must echo back exactly the requested rate. A different echoed value
                // counts as failure even when the reply parses.
                if (omChip.Baudrate_Check(rxd, out rBaudrate) && rBaudrate == baudrate)
                {
                    string info = languageType == "zh-CN" ? "设置波特率成功!" : "Successfully set baud rate!";
                    Log(info);
                    return true;
                }
                else
                {
                    string info = languageType == "zh-CN" ? "设置波特率失败!" : "Failed to set baud rate!";
                    Log(info);
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the chip's ROM, flash and chip IDs with fixed flash parameters and expects a
        /// 32-byte reply. It then fills UID, ROMID, FlashID, FlashSize and write_mbr, all of which
        /// Run needs before CloseWatchDog and flash_unprotect.
        /// </summary>
        public bool ReadInfo()
        {
            byte[] data = omChip.ReadID(FLASH_CS.INNER, FLASH_CLOCK.Hz_8M, FLASH_WIDTH.DOUBLE_LANES, 5, FLASH_OPERATION_PARAM.NORMAL_OPERATION, 0);
            byte[] rxd;
            if (sPort_TxRx(data, out rxd, 32, 1000))
            {
                byte[] romid, flashid, chipid;
                if (omChip.ReadID_Check(rxd, out romid, out flashid, out chipid))
                {
                    string info = languageType == "zh-CN"? "获取芯片信息成功!" : "Successfully obtained chip information!";
                    Log(info);
                    // An ID that comes back null is left out of the log, and its field keeps its
                    // earlier value.
                    if (romid != null) Log("RomID:" + BitConverter.ToString(romid).Replace("-", ""));
                    if (flashid != null) Log("FlashID:" + BitConverter.ToString(flashid).Replace("-", ""));
                    if (chipid != null) Log("ChipID:" + BitConverter.ToString(chipid).Replace("-", ""));
                    UID = chipid;
                    if (romid != null)
                    {
                        // The ID bytes are packed big-endian. Example: 66 21 CC 12 gives ROMID
                        // 0x6621CC12. Later checks mask off the low bits to identify the chip
                        // family.
                        ROMID = (romid[0] << 24) | (romid[1] << 16) | (romid[2] << 8) | romid[3];
                    }
                    if (flashid != null)
                    {
                        // FlashID packs the first four bytes, while FlashSize uses the array's
                        // last byte. With a four-byte ID that last byte is the same flashid[3] in
                        // both.
                        FlashID = (flashid[0] << 24) | (flashid[1] << 16) | (flashid[2] << 8) | flashid[3];
                        // The last FlashID byte is treated as log2 of the flash size. Example:
                        // 0x13 gives 1 << 19 = 524288 bytes. FlashSize drives the config address
                        // and the user-area bound in Run.
                        FlashSize = 1 << (Convert.ToInt32(flashid[flashid.Length - 1]));
                    }
                    if (romid != null)
                    {
                        // write_mbr is static, so the value from the last identified chip carries
                        // over to later boards in the same process.
                        if ((ROMID & 0xFFFFF000) == 0x6621D000 || (ROMID & 0xFFFFF000) == 0x6621E000 || (ROMID & 0xFFFFF000) == 0x6626A000
                            || (ROMID & 0xFFFFFF00) == 0x6621CB00 || (ROMID & 0xFFFFFF00) == 0x6621CC00 || (ROMID & 0xFFFFFF00) == 0x6621F100)
                        {
                            write_mbr = 0;
                        }
                        else
                        {
                            write_mbr = 100;
                        }
                    }
                    return true;
                }
                else
                {
                    string info = languageType == "zh-CN" ? "获取芯片信息失败!" : "Failed to obtain chip information!";
                    Log(info);
                }
            }
            return false;
        }

        /// <summary>
        /// Turns off the chip's watchdog with a command chosen by ROMID family. For the families in
        /// listWDT it also enables the new config layout and CRC verification. Families outside the
        /// three branches return false, and Run stops there.
        /// </summary>
        public bool CloseWatchDog()
        {
            var listWDT = new int[] {
                0x6621F100,
                0x6621CB00,
                0x6621CC00,
                0x6621D100,
                0x6621E100,
                0x6621DF00,
                0x6626A100,
            };
            bool ret = false;
            // The three flags are cleared before the family test, so a chip outside listWDT leaves
            // them false for the rest of the run.
            IsClearedSecurity = false;
            IsNewCfgFormat = false;
            IsNewVerifyMethod = false;
            // The family table is matched on the top 24 bits, so any revision byte in the low 8
            // bits is ignored. Chips in this table also switch to the new config layout and to CRC
            // read-back verification.
            if (Array.IndexOf(listWDT, (int)(ROMID & 0xFFFFFF00)) != -1)
            {
                IsNewCfgFormat = true;
                IsNewVerifyMethod = true;
                byte[] rxd;
                // A 12-byte reply is expected, and DisableWDT_Check returns the chip's status in
                // val.
                if (sPort_TxRx(omChip.DisableWDT(32, 0x400E00E8, 0x6666), out rxd, 12, 1000))
                {
                    int val;
                    ret = omChip.DisableWDT_Check(rxd, out val);
                    // The Chinese message omits the numeric status that the English one prints.
                    string info = languageType == "zh-CN"? "看门狗状态: " : $"Watchdog status: {val}";
                    Log(info);
                    if (ret)
                    {
                        // A status of -1 on these three families is treated as a security lock.
                        // The loop sends Unlock and retries the watchdog disable until it reports
                        // 0, three times at most. Any other Unlock result breaks out, and the
                        // method still returns true.
                        if (val == -1)
                        {
                            // A -1 status starts the unlock loop only for these three families.
                            // The other families in the table return true with no further command.
                            if ((ROMID & 0xFFFFFF00) == 0x6621CC00 || (ROMID & 0xFFFFFF00) == 0x6621E100 || (ROMID & 0xFFFFFF00) == 0x6626A100)
                            {
                                bool again = true;
                                int tries = 0;
                                do
                                {
                                    // Each pass clears ret and val first, so a transfer with no
                                    // reply counts as an unsuccessful try and the loop goes around
                                    // again until three tries are used.
                                    ret = false;
                                    val = 0;
                                    if (sPort_TxRx(omChip.Unlock(), out rxd, 12, 1000))
                                    {
                                        ret = omChip.Unlock_Check(rxd, out val);
                                        if (ret && val == 0)
                                        {
                                            // Set once an unlock succeeds. Run then skips the
                                            // boot-erase check, because the unlock is relied on to
                                            // have cleared the chip.
                                            IsClearedSecurity = true;
                                            ret = false;
                                            val = 0;
                                            // After a successful unlock the same watchdog disable
                                            // is sent again. Only a status of 0 from this repeat
                                            // ends the loop before the third try.
                                            if (sPort_TxRx(omChip.DisableWDT(32, 0x400E00E8, 0x6666), out rxd, 12, 1000))
                                            {
                                                ret = omChip.DisableWDT_Check(rxd, out val);
                                                if (ret && val == 0)
                                                {
                                                    again = false;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                } while (again && ++tries < 3);
                            }
                        }
                        else
                        {
                            info = languageType == "zh-CN"? "关闭看门狗成功!": "Successfully closed the watchdog!";
                            Log(info);
                        }
                        // Any successful parse of the first disable reply returns true here,
                        // whatever status value came back.
                        return true;
                    }
                }

                // Reached only when the first disable reply was missing or did not parse.
                if (!ret)
                {
                    string info = languageType == "zh-CN" ? "关闭看门狗失败!" : "Failed to close the watchdog!";
                    Log(info);
                    return false;
                }
            }
            else if((ROMID & 0xFFFFFF00) == 0x6621C200)
            {
                // eagle - 50
                byte[] rxd;
                // Single-write variant. Success needs a parsed reply with status 0, and anything
                // else falls through to return false.
                if (sPort_TxRx(omChip.DisableWDT(32, 0x400E0024, 0x39096F04), out rxd, 12, 1000))
                {
                    int val;
                    ret = omChip.DisableWDT_Check(rxd, out val);
                    if (ret && val == 0)
                    {
                        return true;
                    }
                }
            }
            else if ((ROMID & 0xFFFFFF00) == 0x66210300)
            {
                // eagle - 401x
                ret = false;
                byte[] rxd;
                if (sPort_TxRx(omChip.DisableWDT(32, 0x400E0024, 0x7900C802), out rxd, 12, 1000))
                {
                    int val;
                    ret = omChip.DisableWDT_Check(rxd, out val);
                    // All three register writes must report 0. A failed transfer leaves ret false
                    // but does not return, so the next write is still attempted.
                    if (!ret || val != 0) return false;
                }
                ret = false;
                if (sPort_TxRx(omChip.DisableWDT(32, 0x400E0034, 0x80003FFF), out rxd, 12, 1000))
                {
                    int val;
                    ret = omChip.DisableWDT_Check(rxd, out val);
                    if (!ret || val != 0) return false;
                }
                ret = false;
                if (sPort_TxRx(omChip.DisableWDT(32, 0x400E0038, 0), out rxd, 12, 1000))
                {
                    int val;
                    ret = omChip.DisableWDT_Check(rxd, out val);
                    if (!ret || val != 0) return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads status registers 1 and 2 and checks the flags that ReadFlashStatus_Check reports.
        /// While either flag is set, it sends WriteFlashInfo and WriteFlashStatus commands and
        /// reads again. A bad parse or a non-zero status returns false at once, and a read that
        /// gets no reply leaves the loop.
        /// </summary>
        public bool ClearFlashWP()
        {
            bool b1 = false, b2 = false;
            while (true)
            {
                // Opcodes 0x05 and 0x35 read status registers 1 and 2. The loop clears protection
                // and re-reads until neither report flag is set.
                byte[] cmd = new byte[8] { 0x05, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                // Both reads use the same ReadFlashStatus parameters and a 16-byte reply. Only the
                // command byte differs.
                byte[] data = omChip.ReadFlashStatus(FLASH_CS.INNER, 0x1, 8, 4, cmd);
                byte[] rxd;
                if (sPort_TxRx(data, out rxd, 16, 1000))
                {
                    int val;
                    if(!omChip.ReadFlashStatus_Check(rxd, cmd, out val, out b1)|| val!= 0)
                    {
                        return false;
                    }
                    string info = languageType == "zh-CN" ? "1.获取Flash状态1成功!" : "1. Successfully obtained Flash status 1!";
                    Log(info);
                }
                else
                {
                    break;
                }

                cmd = new byte[8] { 0x35, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                data = omChip.ReadFlashStatus(FLASH_CS.INNER, 0x1, 8, 4, cmd);
                if (sPort_TxRx(data, out rxd, 16, 1000))
                {
                    int val;
                    if (!omChip.ReadFlashStatus_Check(rxd, cmd, out val, out b2) || val != 0)
                    {
                        return false;
                    }
                    string info = languageType == "zh-CN" ? "1.获取Flash状态2成功!" : "1. Successfully obtained Flash status 2!";
                    Log(info);
                }
                else
                {
                    break;
                }
                // Both flags clear is success; a status read with no reply leads to the failure
                // message and false. Run uses flash_unprotect instead.
                if (!(b1 || b2))
                {
                    return true;
                }
                // A write here that gets no reply does not end the loop. The next pass simply
                // reads the status again.
                if (sPort_TxRx(omChip.WriteFlashInfo(FLASH_CS.INNER, 0x2, 8, 0, null), out rxd, 12, 1000))
                {
                    int val;
                    if (!omChip.WriteFlashInfo_Check(rxd, out val) || val != 0)
                    {
                        return false;
                    }
                    string info = languageType == "zh-CN" ? "2.清除Flash状态成功!" : "2. Successfully cleared Flash status!";
                    Log(info);
                }

                if (sPort_TxRx(omChip.WriteFlashStatus(FLASH_CS.INNER, 0x2, 24, 0, null), out rxd, 12, 1000))
                {
                    int val;
                    if (!omChip.WriteFlashStatus_Check(rxd, out val) || val != 0)
                    {
                        return false;
                    }
                    string info = languageType == "zh-CN" ? "3.写Flash状态寄存器成功!" : "3. Successfully wrote the Flash status register!";
                    Log(info);
                }
            }

            string msg = languageType == "zh-CN" ? "2.获取Flash状态失败!" : "2. Failed to obtain Flash status!";
            Log(msg);
            return false;
        }

        /// <summary>
        /// Sends one erase command and waits up to 35 s for its 12-byte reply, instead of the usual
        /// 1 s. Run calls it only with both arguments 0.
        /// </summary>
        public bool EraseFlash(int addr = 0, int size = 0)
        {
            byte[] rxd;
            if (sPort_TxRx(omChip.EraseFlash(addr, size), out rxd, 12, 35000))
            {
                // The start message is logged only after the reply has already arrived.
                string info = languageType == "zh-CN" ? "开始擦除..." : "Start Erasing...";
                Log(info);
                int val;
                if (omChip.EraseFlash_Check(rxd, out val) && val == 0)
                {
                    info = languageType == "zh-CN" ? "擦除flash成功!" : "Erase flash successful!";
                    Log(info);
                    return true;
                }
                info = languageType == "zh-CN" ? "擦除flash失败!" : "Erasing flash failed!";
                Log(info);
            }
            return false;
        }
        
        /// <summary>
        /// Switches chip-side write verify on or off. Success needs a parsed 12-byte reply with
        /// status 0, and the log text joins an on/off prefix with a result suffix.
        /// </summary>
        public bool SetVerify(VERIFY_SET verStatus)
        {
            byte[] rxd;
            if (sPort_TxRx(omChip.SetVerify(verStatus), out rxd, 12, 1000))
            {
                int val;
                bool result = omChip.SetVerify_Check(rxd, out val);
                string info = "";
                if (verStatus == VERIFY_SET.DISABLE)
                {
                    info = languageType == "zh-CN" ? $"关闭" : "Close ";
                }                    
                else
                {
                    info = languageType == "zh-CN" ? $"开启" : "Open ";
                }
                if (result && val == 0)
                {
                    info += languageType == "zh-CN" ? "烧录校验功能成功!" : "download verification function successful!";
                    Log(info);
                    return true;
                }
                info += languageType == "zh-CN" ? "烧录校验功能失败!" : "Download verification function failed!";
                Log(info);
            }
            return false;
        }
        /// <summary>
        /// Sets the flash clock, lane width and delay on the chip. Run calls it at 8 MHz dual lane
        /// with delay 2 for the 0x6626A000 family and 5 otherwise, and again at 1 MHz single lane
        /// for one family. time_per_byte is updated before sending, whatever the chip replies.
        /// </summary>
        public bool WriteBoost(FLASH_CLOCK flashClock, FLASH_WIDTH width, int delay = 5)
        {
            if(width == FLASH_WIDTH.SINGLE_LANE)
            {
                // time_per_byte is a per-byte cost chosen from clock and lane count: slower clocks
                // and a single lane cost more. For example, 8 MHz dual-lane gives 2.
                if (flashClock < FLASH_CLOCK.Hz_4M) time_per_byte = 12;
                else if (flashClock < FLASH_CLOCK.Hz_8M) time_per_byte = 5;
                else time_per_byte = 3;
            }
            else if(width == FLASH_WIDTH.DOUBLE_LANES)
            {
                if (flashClock < FLASH_CLOCK.Hz_4M) time_per_byte = 6;
                else if (flashClock < FLASH_CLOCK.Hz_8M) time_per_byte = 3;
                else time_per_byte = 2;
            }
            byte[] rxd;
            if (sPort_TxRx(omChip.SetFlashParam(flashClock, width, delay), out rxd, 12, 1000))
            {
                int val;
                string info;
                if (omChip.SetFlashParam_Check(rxd, out val) && val == 0)
                {
                    info = languageType == "zh-CN" ? "设置flash参数成功!" : "Successfully set flash parameters!";
                    Log(info);
                    return true;
                }
                info = languageType == "zh-CN" ? "设置flash参数失败!" : "Failed to set flash parameters!";
                Log(info);
            }
            return false;
        }

        /// <summary>
        /// Loads the file into the static appBuff through OpenFile, asks the chip for an APP
        /// partition of appBuffLength bytes, then writes the image in 1024-byte chunks from the
        /// returned address. The first failing step returns false, and later chunks stay unwritten.
        /// </summary>
        public bool WriteAppFile(string FilePath)
        {
            int AppInitAddr = 0;
            // APP必然写到Flash的最开始，而User区紧接其后
            if (!OpenFile(FilePath, true))
            {                
                return false;
            }
            byte[] bRx;
            if (sPort_TxRx(omChip.WritePartData(PART_TYPE.APP, 0, appBuffLength), out bRx, 12, 1000))
            {
                // The chip answers the partition request with the address where data must go. Zero
                // or negative is treated as refusal. Later chunks and the CRC read-back use this
                // returned address.
                if(omChip.WritePartData_Check(bRx, out AppInitAddr) && AppInitAddr > 0)
                {
                    this.appInitAddr = AppInitAddr;
                    string info = languageType == "zh-CN" ? "写App文件大小数据成功!" : "Successfully wrote App file size data!";
                    Log(info);
                }
                else
                {
                    string info = languageType == "zh-CN" ? "写App文件大小数据失败!" : "Failed to write App file size data!";
                    Log(info);
                    return false;
                }
            }
            else
            {
                return false;
            }
            
            // appBuff is the buffer OpenFile has just filled. The partition request above already
            // used its length.
            if(appBuff == null) return false;
            // Data is sent in 1024-byte chunks with a shorter final chunk. Example: 2500 bytes
            // gives lastLen 452 and iCount 3 (1024, 1024, 452). An empty buffer sends nothing and
            // still returns true.
            int lastLen = appBuffLength % 1024;
            int iCount = appBuffLength / 1024 + ((lastLen > 0) ? 1 : 0);

            for (int i = 0; i < iCount; i++)
            {
                // Chunk i goes to the returned address plus i * 1024. Example: with a returned
                // 0x2000, chunk 2 goes to 0x2800.
                int Addr = AppInitAddr + i * 1024;
                int dataLen = 1024;
                // Each chunk advances the progress by one step, matching the page count from
                // CalcPages.
                ShowProcInfo(languageType == "zh-CN" ? $"正在写入...{i}" : $"Writing ...{i}");
                byte[] buff;
                if (lastLen > 0 && (i == iCount - 1))
                {
                    dataLen = lastLen;
                    buff = new byte[lastLen];
                    Array.Copy(appBuff, i * 1024, buff, 0, lastLen);
                }
                else
                {
                    buff = new byte[1024];
                    Array.Copy(appBuff, i * 1024, buff, 0, 1024);
                }
                byte[] tx = omChip.WriteData(Addr, dataLen, buff);
                if (sPort_TxRx(tx, out bRx, 12, 1000))
                {
                    int val;
                    // The chip must confirm it wrote exactly dataLen bytes. Anything else aborts
                    // the whole image.
                    if (omChip.WriteData_Check(bRx, out val) && val == dataLen)
                    {
                        string info = languageType == "zh-CN" ? $"{i} 写App数据成功!" : $"{i} Successfully wrote app data!";
                        Log(info);
                    }
                    else
                    {
                        string info = languageType == "zh-CN" ? $"{i} 写App数据失败!" : $"{i} Failed to write app data!";
                        Log(info);
                        return false;
                    }
                }
                else
                {
                    string info = languageType == "zh-CN" ? $"{i} 写App数据失败!" : $"{i} Failed to write app data!";
                    Log(info);
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Loads the user file into the static userBuff through OpenFile and writes it in 1024-byte
        /// chunks. The chip must confirm each chunk with its exact length.
        /// </summary>
        public bool WriteUserFile(string FilePath)
        {
            // User data goes to the caller-set userInitAddr, with no partition request. Run checks
            // beforehand that this range sits after the app and below the top 16 KB of flash.
            int userStartAddr = userInitAddr;
            if (!OpenFile(FilePath, false))
            {
                return false;
            }
                        
            if (userBuff == null) return false;
            int lastLen = userBuffLength % 1024;
            int iCount = userBuffLength / 1024 + ((lastLen > 0) ? 1 : 0);

            for (int i = 0; i < iCount; i++)
            {
                // Example: with userInitAddr 0x20000 and a 1500-byte file, chunk 0 takes 1024
                // bytes at 0x20000 and chunk 1 takes 476 bytes at 0x20400.
                int Addr = userStartAddr + i * 1024;
                int dataLen = 1024;
                ShowProcInfo(languageType == "zh-CN"? $"正在写入...{i}": $"Writing ...{i}");
                byte[] buff;
                if (lastLen > 0 && (i == iCount - 1))
                {
                    dataLen = lastLen;
                    buff = new byte[lastLen];
                    Array.Copy(userBuff, i * 1024, buff, 0, lastLen);
                }
                else
                {
                    buff = new byte[1024];
                    Array.Copy(userBuff, i * 1024, buff, 0, 1024);
                }
                byte[] tx = omChip.WriteData(Addr, dataLen, buff);
                byte[] rxd;
                if (sPort_TxRx(tx, out rxd, 12, 1000))
                {
                    int val;
                    if (omChip.WriteData_Check(rxd, out val) && val == dataLen)
                    {
                        string info = languageType == "zh-CN"? $"{i} 写User数据成功!": $"{i} Successfully wrote User data!";
                        Log(info);
                    }
                    else
                    {
                        string info = languageType == "zh-CN" ? $"{i} 写User数据失败!" : $"{i} Failed to write User data!";
                        Log(info);
                        return false;
                    }
                }
                else
                {
                    string info = languageType == "zh-CN" ? $"{i} 写User数据失败!" : $"{i} Failed to write User data!";
                    Log(info);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes OTPEfuseBuff, which the caller must have loaded, from startAddr in 1024-byte
        /// chunks, with the same per-chunk length confirmation as the other writers. Unlike them,
        /// it neither opens a file nor asks the chip for a partition.
        /// </summary>
        public bool WriteOTPEfuseFile(string filePath, int startAddr)
        {
            int userStartAddr = startAddr;
            // A null buffer returns false before any traffic.
            if (OTPEfuseBuff == null) return false;
            int lastLen = OTPEfuseBuffLength % 1024;
            int iCount = OTPEfuseBuffLength / 1024 + ((lastLen > 0) ? 1 : 0);

            for (int i = 0; i < iCount; i++)
            {
                int Addr = userStartAddr + i * 1024;
                int dataLen = 1024;
                ShowProcInfo(languageType == "zh-CN" ? $"正在写入...{i}" : $"Writing ...{i}");
                byte[] buff;
                if (lastLen > 0 && (i == iCount - 1))
                {
                    dataLen = lastLen;
                    buff = new byte[lastLen];
                    Array.Copy(OTPEfuseBuff, i * 1024, buff, 0, lastLen);
                }
                else
                {
                    buff = new byte[1024];
                    Array.Copy(OTPEfuseBuff, i * 1024, buff, 0, 1024);
                }
                byte[] tx = omChip.WriteData(Addr, dataLen, buff);
                byte[] rxd;
                if (sPort_TxRx(tx, out rxd, 12, 1000))
                {
                    int val;
                    if (omChip.WriteData_Check(rxd, out val) && val == dataLen)
                    {
                        string info = languageType == "zh-CN" ? $"{i} 写OTP/Efuse数据成功!" : $"{i} Successfully wrote OTP/Efuse data!";
                        Log(info);
                    }
                    else
                    {
                        string info = languageType == "zh-CN" ? $"{i} 写OTP/Efuse数据失败!" : $"{i} Failed to write OTP/Efuse data!";
                        Log(info);
                        return false;
                    }
                }
                else
                {
                    string info = languageType == "zh-CN" ? $"{i} 写OTP/Efuse数据失败!" : $"{i} Failed to write OTP/Efuse data!";
                    Log(info);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes omChip's config template with only the board address patched in. Run uses this
        /// when no table or tag list is given but isMacAddr is set. The method leaves cfgAddr,
        /// cfgCRC16 and macAddrOffset set for Run's CRC and address read-backs.
        /// </summary>
        public bool WriteConfigFile()
        {
            if (IsNewCfgFormat)
            {
                cfgData = omChip.new_cfg_data_buff;
                // The new layout moves the address field to this fixed offset, and the value
                // persists in this instance for the later read-back.
                macAddrOffset = 8451;
            }
            else
                cfgData = omChip.cfg_data_buff;
            cfgDataLength = cfgData.Length;
            // This provisional address (the last 16 KB of flash) is replaced by the address the
            // chip returns for the CFG partition.
            cfgAddr = FlashSize - 0x4000;

            byte[] newMac = new byte[6];
            Array.Copy(bluetoothAddrInfo, 0, newMac, 0, bluetoothAddrInfo.Length);
            // The address is stored byte-reversed. Example: 11 22 33 44 55 66 is written as 66 55
            // 44 33 22 11. ReadBluetoothData compares it the same way.
            Array.Reverse(newMac);

            // The address lands at macAddrOffset, which is 8 for the old layout and 8451 for the
            // new one.
            Array.Copy(newMac, 0, cfgData, macAddrOffset, newMac.Length);
            // The CRC is taken after the address is patched in, so verification covers the
            // board-specific bytes.
            cfgCRC16 = omChip.CRC16_CCITT(cfgData);

            byte[] rxData;
            // The partition request carries the full image length. A returned address of zero or
            // less aborts before any data is sent.
            if (sPort_TxRx(omChip.WritePartData(PART_TYPE.CFG, 0, cfgData.Length), out rxData, 12, 1000))
            {
                int ret;
                if (omChip.WritePartData_Check(rxData, out ret) && ret > 0)
                {
                    cfgAddr = ret;
                    string info = languageType == "zh-CN" ? "写CFG文件大小数据成功!" : "Successfully wrote Cfg file size data!";
                    Log(info);
                }
                else
                {
                    string info = languageType == "zh-CN" ? "写CFG文件大小数据失败!" : "Failed to write Cfg file size data!";
                    Log(info);
                    return false;
                }
            }
            else
            {
                return false;
            }

            if (cfgData == null) return false;
            // Example: a 9000-byte image gives lastLen 808 and iCount 9, so eight full chunks are
            // followed by one of 808 bytes.
            int lastLen = cfgData.Length % 1024;
            int iCount = cfgData.Length / 1024 + ((lastLen > 0) ? 1 : 0);

            for (int i = 0; i < iCount; i++)
            {
                int Addr = cfgAddr + i * 1024;
                int dataLen = 1024;
                byte[] buff;
                if (lastLen > 0 && (i == iCount - 1))
                {
                    dataLen = lastLen;
                    buff = new byte[lastLen];
                    Array.Copy(cfgData, i * 1024, buff, 0, lastLen);
                }
                else
                {
                    buff = new byte[1024];
                    Array.Copy(cfgData, i * 1024, buff, 0, 1024);
                }
                ShowProcInfo(languageType == "zh-CN"? $"正在写入Cfg...{i}" : $"Writing...{i}");
                if (sPort_TxRx(omChip.WriteData(Addr, dataLen, buff), out rxData, 12, 1000))
                {
                    int ret;
                    if (omChip.WriteData_Check(rxData, out ret) && ret == dataLen)
                    {
                        string info = languageType == "zh-CN"? $"{i}写CFG数据成功!": $"{i}. Write CFG data successfully!";
                        Log(info);
                    }
                    else
                    {
                        string info = languageType == "zh-CN" ? $"{i}写CFG数据失败!" : $"{i}. Failed to write CFG data!";
                        Log(info);
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the config image from the selected table rows and the two tag lists, in the
        /// layout chosen by IsNewCfgFormat, then writes it to the CFG partition the same way
        /// WriteConfigFile does. Group A holds section 0 tags packed back to back; group B holds
        /// section 1 entries.
        /// </summary>
        public bool WriteConfigFile_NVDS()
        {
            byte[] rxData;
            if (IsNewCfgFormat)
            {
                if (string.IsNullOrEmpty(cfgFileName)) cfgData = omChip.new_cfg_data_buff;
                macAddrOffset = 8451;

                // Group A records begin 256 bytes past offset 8192 (256 * 32). Group B entries
                // each take their own 256-byte slot, starting at slot 1 from offset 0.
                int groupAStartAddr = 256 * 32;

                int groupBStartAddr = 0;
                List<byte> groupABuff = new List<byte>();
                int indexB = 0;

                // Table rows are handled before confList and nvdsList, so in group A the table's
                // tags come first, in table order.
                if (CfgFileData != null && CfgFileData.Count > 0)
                {
                    for (int i = 0; i < CfgFileData.Count; i++)
                    {
                        if (CfgFileData[i].IsSelected)
                        {
                            // Conv converts the row's Value according to its Type. A null result
                            // skips the row entirely.
                            object cfgValue = DataGridInfo.Conv(CfgFileData[i].Type, CfgFileData[i].Value);
                            if (cfgValue == null) continue;
                            if (CfgFileData[i].Section == 0)
                            {
                                if (CfgFileData[i].Type == WriteLineTest.TYPE.BD_ADDR)
                                {
                                    // With isMacAddr set, the board address replaces the row's own
                                    // value.
                                    if (isMacAddr)
                                    {
                                        byte[] newMac = new byte[6];
                                        Array.Copy(bluetoothAddrInfo, 0, newMac, 0, bluetoothAddrInfo.Length);
                                        Array.Reverse(newMac);
                                        groupABuff.AddRange(GalmeTec.FentaNixNVDS.GenTagNvds(CfgFileData[i].Tag, newMac));
                                    }
                                    else
                                    {
                                        Array convValue = cfgValue as Array;
                                        byte[] newTxPower = new byte[6];
                                        // Shorter values are zero-padded to 6 bytes and then
                                        // reversed like the address. A value longer than 6 bytes
                                        // makes the Array.Copy throw.
                                        if (convValue != null) Array.Copy(convValue, 0, newTxPower, 0, convValue.Length);
                                        Array.Reverse(newTxPower);
                                        groupABuff.AddRange(GalmeTec.FentaNixNVDS.GenTagNvds(CfgFileData[i].Tag, newTxPower));
                                    }
                                }
                                else
                                {
                                    groupABuff.AddRange(GalmeTec.FentaNixNVDS.GenTagNvds(CfgFileData[i].Tag, cfgValue));
                                }
                            }
                            else if (CfgFileData[i].Section == 1)
                            {
                                // Every section-1 entry is generated with item index 1. Only its
                                // slot position, set by indexB, separates entries.
                                uint itemIndex = 1;
                                List<byte> newBuff = GalmeTec.FentaNixNVDS.GenTagUser(CfgFileData[i].Tag, itemIndex, cfgValue);
                                if (newBuff == null) continue;
                                indexB += 1;
                                // indexB counts from 1, so the first section-1 entry starts at
                                // byte 256, the second at 512, and so on. Slot 0 keeps the
                                // template's bytes.
                                Array.Copy(newBuff.ToArray(), 0, cfgData, groupBStartAddr + 256 * indexB, newBuff.ToArray().Length);
                            }
                        }
                    }
                }
                // Tags of the command line: confList as section 0, nvdsList as section 1.
                foreach (ConfigInfo conf in confList)
                {
                    // Unlike table rows, list values go straight to the tag generators without
                    // DataGridInfo.Conv.
                    groupABuff.AddRange(GalmeTec.FentaNixNVDS.GenTagNvds(conf.Tag, conf.Value));
                }
                foreach (ConfigInfo conf in nvdsList)
                {
                    List<byte> newBuff = GalmeTec.FentaNixNVDS.GenTagUser(conf.Tag, 1, conf.Value);
                    if (newBuff == null) continue;
                    indexB += 1;
                    Array.Copy(newBuff.ToArray(), 0, cfgData, groupBStartAddr + 256 * indexB, newBuff.Count);
                }
                if (groupABuff != null && groupABuff.Count > 0)
                {
                    byte[] groupADatas = groupABuff.ToArray();
                    // Example: group A starts at 8192 + 256 = 8448, so a 20-byte run of tags fills
                    // offsets 8448 to 8467.
                    Array.Copy(groupADatas, 0, cfgData, groupAStartAddr + 256, groupADatas.Length);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(cfgFileName)) cfgData = omChip.cfg_data_buff;
                // Old layout: section 0 tags are packed from offset 4 and section 1 tags from
                // offset 4 + 0x1000. Each group overwrites the template in place.
                int AddrA = 4, AddrB = 4 + 0x1000;
                List<byte> buffA = new List<byte>();
                List<byte> buffB = new List<byte>();
                if (CfgFileData != null && CfgFileData.Count > 0)
                {
                    for (int i = 0; i < CfgFileData.Count; i++)
                    {
                        if (CfgFileData[i].IsSelected)
                        {
                            object cfgValue = DataGridInfo.Conv(CfgFileData[i].Type, CfgFileData[i].Value);
                            if (cfgValue == null) continue;
                            if (CfgFileData[i].Section == 0)
                            {
                                // Unlike the new layout, a BD_ADDR row without isMacAddr keeps its
                                // converted value as it is, with no reversal.
                                if ((CfgFileData[i].Type == WriteLineTest.TYPE.BD_ADDR) && isMacAddr)
                                {
                                    byte[] newMac = new byte[6];
                                    Array.Copy(bluetoothAddrInfo, 0, newMac, 0, bluetoothAddrInfo.Length);
                                    Array.Reverse(newMac);
                                    buffA.AddRange(GalmeTec.FentaNixNVDS.GenTagOld(CfgFileData[i].Tag, newMac));
                                }
                                else
                                {
                                    buffA.AddRange(GalmeTec.FentaNixNVDS.GenTagOld(CfgFileData[i].Tag, cfgValue));
                                }
                            }
                            else if (CfgFileData[i].Section == 1)
                            {
                                // In the old layout, section 1 rows also go through GenTagOld and
                                // are packed back to back instead of into slots.
                                buffB.AddRange(GalmeTec.FentaNixNVDS.GenTagOld(CfgFileData[i].Tag, cfgValue));
                            }
                        }
                    }
                }
                // Tags of the command line: confList as section 0, nvdsList as section 1.
                foreach (ConfigInfo conf in confList)
                {
                    buffA.AddRange(GalmeTec.FentaNixNVDS.GenTagOld(conf.Tag, conf.Value));
                }
                foreach (ConfigInfo conf in nvdsList)
                {
                    buffB.AddRange(GalmeTec.FentaNixNVDS.GenTagOld(conf.Tag, conf.Value));
                }

                if (buffA != null && buffA.Count > 0)
                {
                    byte[] datas = buffA.ToArray();
                    // Example: a 30-byte group A covers offsets 4 to 33, and group B starts at
                    // offset 4100.
                    Array.Copy(datas, 0, cfgData, AddrA, datas.Length);
                }
                if (buffB != null && buffB.Count > 0)
                {
                    byte[] datas = buffB.ToArray();
                    Array.Copy(datas, 0, cfgData, AddrB, datas.Length);
                }
            }
            // Run later passes cfgDataLength to ReadCRC16 as the length to checksum.
            cfgDataLength = cfgData.Length;
            // The template buffers from omChip are patched in place, so values from a previous
            // board remain in them unless overwritten.
            cfgCRC16 = omChip.CRC16_CCITT(cfgData);

            if (sPort_TxRx(omChip.WritePartData(PART_TYPE.CFG, 0, cfgData.Length), out rxData, 12, 1000))
            {
                int ret;
                // The address the chip returns replaces cfgAddr, and every chunk and the later CRC
                // read-back use that address.
                if (omChip.WritePartData_Check(rxData, out ret) && ret > 0)
                {
                    cfgAddr = ret;
                    string info = languageType == "zh-CN" ? "写Cfg文件大小数据成功!" : "Successfully wrote Cfg file size data!";
                    Log(info);
                }
                else
                {
                    string info = languageType == "zh-CN" ? "写Cfg文件大小数据失败!" : "Failed to write Cfg file size data!";
                    Log(info);
                    return false;
                }
            }
            else
            {
                return false;
            }

            if (cfgData == null) return false;
            int lastLen = cfgData.Length % 1024;
            int iCount = cfgData.Length / 1024 + ((lastLen > 0) ? 1 : 0);

            for (int i = 0; i < iCount; i++)
            {
                int Addr = cfgAddr + i * 1024;
                int dataLen = 1024;
                byte[] buff;
                if (lastLen > 0 && (i == iCount - 1))
                {
                    dataLen = lastLen;
                    buff = new byte[lastLen];
                    Array.Copy(cfgData, i * 1024, buff, 0, lastLen);
                }
                else
                {
                    buff = new byte[1024];
                    Array.Copy(cfgData, i * 1024, buff, 0, 1024);
                }
                ShowProcInfo(languageType == "zh-CN"? $"正在写入...{i}": $"Writing...{i}");
                if (sPort_TxRx(omChip.WriteData(Addr, dataLen, buff), out rxData, 12, 1000))
                {
                    int ret;
                    if (omChip.WriteData_Check(rxData, out ret) && ret == dataLen)
                    {
                        string info = languageType == "zh-CN"? $"{i}写Cfg数据成功!" : $"{i} Write Cfg data successfully!";
                        Log(info);
                    }
                    else
                    {
                        string info = languageType == "zh-CN" ? $"{i}写CFG数据失败!" : $"{i} Failed to write Cfg data!";
                        Log(info);
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Asks the chip for the CRC16 of size bytes at addr and compares it with the host-side
        /// value. Run allows 10 s for the app area and 2 s for the others.
        /// </summary>
        public bool ReadCRC16(int addr, int size, int crc16, int timeout = 2000)
        {
            byte[] Rx;
            if (sPort_TxRx(omChip.ReadCRC16(addr, size), out Rx, 12, timeout))
            {
                int val;
                if (omChip.ReadCRC16_Check(Rx, out val) && val == crc16)
                {
                    string info = languageType == "zh-CN"? "读取烧录数据CRC成功!" : "Successfully read burning data CRC!";
                    Log(info);
                    return true;
                }
                else
                {
                    // The English message omits the file and chip CRC values that the Chinese one
                    // shows.
                    string info = languageType == "zh-CN" ? $"读取烧录数据CRC失败! file:0x{crc16:x8}, chip:0x{val:x8}" : "Failed to read burning data CRC!";
                    Log(info);
                }
            }
            return false;
        }

        /// <summary>
        /// Asks the chip where the APP partition is and how large it is, then reads it back in
        /// 1024-byte requests. The range comes from the chip's reply rather than from the
        /// arguments.
        /// </summary>
        public bool ReadData(int addr, int cmdSize)
        {
            int init_addr = 0;
            int buffSize = 0;
            byte[] rxd;
            // The partition query expects a 16-byte reply. The reported address and size must both
            // be positive.
            if (sPort_TxRx(omChip.ReadPartData(PART_TYPE.APP), out rxd, 16, 1000))
            {
                if (omChip.ReadPartData_Check(rxd, out init_addr, out buffSize) && init_addr > 0 && buffSize > 0)
                {
                    string info = languageType == "zh-CN"? $"读App文件大小数据成功! Addr:{init_addr:X8}, Size:{buffSize:X8}": $"Successfully read App file size data! Addr:{init_addr:X8}, Size:{buffSize:X8}";
                    Log(info);
                }
                else
                {
                    string info = languageType == "zh-CN" ? "读App文件大小数据失败!" : "Failed to read App file size data!";
                    Log(info);
                    return false;
                }
            }
            else
            {
                return false;
            }
            // Example: a reported size of 3000 gives three requests, at the partition address plus
            // 0, 1024 and 2048. Each request asks for a full 1024 bytes, the last one included.
            int lastLen = buffSize % 1024;
            int iCount = buffSize / 1024 + ((lastLen > 0) ? 1 : 0);
            for (int i = 0; i < iCount; i++)
            {
                ShowProcInfo(languageType == "zh-CN" ? $"正在读取Bin...{i}" : $"Reading...{i}");
                // Each read expects 1036 bytes, which is the 1024-byte payload plus a 12-byte
                // frame. The data is only length-checked, not compared with the file.
                if (sPort_TxRx(omChip.ReadData(init_addr + i * 1024, 1024), out rxd, 1036, 1000))
                {
                    int rLen;
                    byte[] buff;
                    if (omChip.ReadData_Check(rxd, out rLen, out buff) && 1024 == rLen && buff != null && (buff.Length >= 1024))
                    {
                        string info = languageType == "zh-CN"? $"{i} 读取App成功!" : $"{i} Successfully read app!";
                        Log(info);
                    }
                    else
                    {
                        string info = languageType == "zh-CN" ? $"{i} 读取App失败!" : $"{i} Failed to read app!";
                        Log(info);
                        return false;
                    }
                }
                else
                {
                    string info = languageType == "zh-CN"? $"{i} 读取App数据失败!" : $"{i} Failed to read app data!";
                    Log(info);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the target OTP/eFuse range in chunks and reports through isAllZero whether all of
        /// it is still blank. It returns false for a read failure or a size mismatch, and true
        /// otherwise.
        /// </summary>
        public bool ReadOTPEfuseData(int addr, int buffSize, out bool isAllZero)
        {
            int lastLen = buffSize % 1024;
            int iCount = buffSize / 1024 + ((lastLen > 0) ? 1 : 0);
            // isAllZero starts false, so every early return before a fully blank pass reports
            // false.
            isAllZero = false;
            // The read length must match the loaded file exactly. An empty or mismatched buffer
            // fails before any traffic.
            if (OTPEfuseBuff == null || OTPEfuseBuff.Length != buffSize || buffSize == 0)
            {
                return false;
            }
            string info;
            // Addresses below 0x70000000 are OTP, which is blank at 0xFF. Addresses at or above it
            // are eFuse, which is blank at 0.
            bool IsOTPArea = addr < 0x70000000;
            for (int i = 0; i < iCount; i++)
            {
                int dataLen = 1024;
                isAllZero = false;
                info = languageType == "zh-CN" ? $"正在读取...{i}" : $"Reading...{i}";
                ShowProcInfo(info);
                if (lastLen > 0 && (i == iCount - 1))
                {
                    dataLen = lastLen;
                }
                byte[] rxd;
                // Each reply is expected as 12 framing bytes plus dataLen data bytes, as in
                // ReadBluetoothData and Run's read-out loop.
                if (sPort_TxRx(omChip.ReadData(addr + i * 1024, dataLen), out rxd, 12 + dataLen, 1000))
                {
                    int rLen;
                    byte[] buff;
                    if (omChip.ReadData_Check(rxd, out rLen, out buff) && dataLen == rLen && buff != null && (buff.Length >= dataLen))
                    {
                        if (!IsOTPArea)
                        {
                            // efuse区域，读回来要求全为0
                            if (buff.Any(b => b != 0))
                            {
                                isAllZero = false;
                                info = languageType == "zh-CN" ? $"{i} Efuse区域内容不全为0!" : $"{i} Efuse area content is not all 0!";
                                Log(info);
                                // A non-blank area returns true with isAllZero false. The caller
                                // treats this as already programmed, separate from a read failure.
                                return true;
                            }
                        }
                        else
                        {
                            // otp区域，读回来要求全为0xFF
                            if (buff.Any(b => b != 0xFF))
                            {
                                isAllZero = false;
                                info = languageType == "zh-CN" ? $"{i} OTP区域内容不全为0xFF!" : $"{i} OTP area content is not all 0xFF!";
                                Log(info);
                                return true;
                            }
                        }
                        // isAllZero becomes true after each blank chunk and is cleared at the
                        // start of the next, so it ends true only when every chunk read back
                        // blank.
                        isAllZero = true;
                        info = languageType == "zh-CN" ? $"{i} 读取OTP/Efuse成功!" : $"{i} Successfully read OTP/Efuse!";
                        Log(info);
                    }
                    else
                    {
                        info = languageType == "zh-CN" ? $"{i} 读取OTP/Efuse失败!" : $"{i} Failed to read OTP/Efuse!";
                        Log(info);
                        return false;
                    }
                }
                else
                {
                    info = languageType == "zh-CN" ? $"{i} 读取OTP/Efuse失败!" : $"{i} Failed to read OTP/Efuse!";
                    Log(info);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads cmdSize bytes at addr and compares the first six with bluetoothAddrInfo in
        /// reverse. Run calls it with 6 at cfgAddr plus macAddrOffset after the MAC-only config
        /// write.
        /// </summary>
        public bool ReadBluetoothData(int addr, int cmdSize)
        {
            byte[] Rx;
            if (sPort_TxRx(omChip.ReadData(addr, cmdSize), out Rx, 12 + cmdSize, 1000))
            {
                int dataLenRX;
                byte[] readBack;
                // The parse must report exactly cmdSize bytes and return at least six data bytes
                // before the comparison runs.
                if (omChip.ReadData_Check(Rx, out dataLenRX, out readBack) && cmdSize == dataLenRX && readBack != null && (readBack.Length >= 6))
                {
                    string info;
                    int m = bluetoothAddrInfo.Length;
                    for (int j = 0; j < m; j++)
                    {
                        // The chip holds the address reversed. Byte j read back must equal byte 5
                        // - j of bluetoothAddrInfo.
                        if (bluetoothAddrInfo[m - 1 - j] != readBack[j])
                        {
                            info = languageType == "zh-CN" ? "蓝牙地址设置失败!" : "Bluetooth address set failed!";
                            Log(info);
                            return false;
                        }
                    }
                    info = languageType == "zh-CN" ? "蓝牙地址设置成功!" : "Successfully set Bluetooth address!";
                    Log(info);
                    return true;
                }
                else
                {
                    string info = languageType == "zh-CN" ? "蓝牙地址设置失败!" : "Bluetooth address set failed!";
                    Log(info);
                }
            }
            return false;
        }

        /// <summary>
        /// Locks the debug port. Success needs a parsed 12-byte reply with status 0, and Run calls
        /// this only when isJtagSwdLock is still set after its family check.
        /// </summary>
        public bool CloseJtagSwd()
        {
            byte[] Rx;
            if (sPort_TxRx(omChip.CloseJTAGSWD(), out Rx, 12, 1000))
            {
                int ret;
                if (omChip.CloseJTAGSWD_Check(Rx, out ret) && ret == 0)
                {
                    string info = languageType == "zh-CN"? "关闭JTAG/SWD调试端口成功!" : "Successfully closed JTAG/SWD debugging port!";
                    Log(info);
                    return true;
                }
                else
                {
                    string info = languageType == "zh-CN" ? "关闭JTAG/SWD调试端口失败!" : "Failed to close JTAG/SWD debugging port!";
                    Log(info);
                }
            }
            return false;
        }

        /// <summary>
        /// Enables read protection. When both are requested, Run sends this before the debug-port
        /// lock.
        /// </summary>
        public bool SetReadPro()
        {
            byte[] Rx;
            if (sPort_TxRx(omChip.SetReadPro(), out Rx, 12, 1000))
            {
                int ret;
                if (omChip.SetReadPro_Check(Rx, out ret) && ret == 0)
                {
                    string info = languageType == "zh-CN"? "使能读保护成功!" : "Read protection enabled successfully!";
                    Log(info);
                    return true;
                }
                else
                {
                    string info = languageType == "zh-CN" ? "使能读保护失败!" : "Read protection enable failed!";
                    Log(info);
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the reboot command and expects status 0. After a successful reboot Run waits 1 s
        /// and does not switch the baud rate back.
        /// </summary>
        public bool Reboot()
        {
            byte[] Rx;
            if (sPort_TxRx(omChip.Reboot(1), out Rx, 12, 1000))
            {
                int ret;
                if (omChip.Reboot_Check(Rx, out ret) && ret == 0)
                {
                    string info = languageType == "zh-CN" ? "Reboot成功!" : "Reboot successfully!";
                    Log(info);
                    return true;
                }
                else
                {
                    string info = languageType == "zh-CN" ? "Reboot失败!" : "Reboot failed!";
                    Log(info);
                }
            }
            return false;
        }

        /// <summary>
        /// Builds its frame here instead of through omChip, and checks a fixed 17-byte reply by
        /// hand. It returns 0 with the 11 payload bytes, -1 when no reply arrives, and -2 to -6 for
        /// the first check that fails.
        /// </summary>
        public int EnterCalibrationMode(byte[] sendData, out byte[] revData)
        {
            revData = new byte[0];
            List<byte> buff = new List<byte>();
            buff.Add(0xFF);
            buff.Add(0x08);
            buff.AddRange(new byte[] { 0x09, 0x00 });
            // The payload is appended unchanged, so the frame is 5 bytes longer than sendData.
            // Example: payload 01 02 gives FF 08 09 00 01 02 13, because those six bytes sum to
            // 0x113.
            buff.AddRange(sendData);
            // The trailing checksum is the low byte of the sum of all preceding bytes, including
            // the 0xFF header.
            buff.Add((byte)buff.Sum(x => x));

            byte[] sendCmd = buff.ToArray();
            // The reply must be exactly 17 raw bytes: header EE 08 00, a two-byte length field, 11
            // payload bytes and a checksum.
            if (sPort_TxRx(sendCmd, out byte[] rxd, 17, 1000))
            {
                if ( rxd == null
                    || rxd.Length != 17)
                    return -2;
                // The checksum is the low byte of the sum of bytes 0 to 15, compared with byte 16.
                ulong sum = 0;
                for (int i = 0; i < rxd.Length - 1; i++) sum += rxd[i];
                if ((byte)(sum) != rxd[16])
                    return -3;
                if (rxd[0] != 0xEE)
                    return -4;
                if (rxd[1] != 0x08)
                    return -5;
                if (rxd[2] != 0x00)
                    return -6;
                // The reply length field is little-endian and must equal 11. This matches the 11
                // payload bytes copied from offset 5. This check and the rxd[2] check both return
                // -6.
                if ((short)(rxd[4] << 8 | rxd[3]) != 0x0B)
                    return -6;

                revData = new byte[11];
                Array.Copy(rxd, 5, revData, 0, revData.Length);

                return 0;
            }
            else return -1;
        }

        /// <summary>
        /// Loads a firmware file into the static app or user buffer, together with its length,
        /// stored name and a CRC16 from omChip.CRC16_CCITT. A null buffer from FirmwareFile leaves
        /// every field unchanged and returns false.
        /// </summary>
        public bool OpenFile(string filename, bool isAppFile = true)
        {
            uint crc = 0;
            string newfilename = string.Empty;
            byte[] buff = null;
            if(File.Exists(filename))
            {
                // An existing path is read directly. Otherwise the name goes to FirmwareFile.Open,
                // and the name it reports back replaces the stored file name.
                buff = FirmwareFile.ReadFile(filename, ref crc, ref newfilename);
            }
            else
                buff = FirmwareFile.Open(filename, ref crc, ref newfilename);
            if (buff != null)
            {
                if (isAppFile)
                {
                    appBuff = buff;
                    appBuffLength = buff.Length;
                    appFileName = newfilename;
                    appBuffCRC16 = omChip.CRC16_CCITT(appBuff);
                    return true;
                }
                else
                {
                    userBuff = buff;
                    userBuffLength = buff.Length;
                    userFileName = newfilename;
                    userBuffCRC16 = omChip.CRC16_CCITT(userBuff);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts the 1024-byte chunks of the selected app and user files, from their sizes on
        /// disk, plus those of the current config template, to size the progress maximum.
        /// </summary>
        private int CalcPages()
        {
            int pages = 0;
            if(isAppSelected && File.Exists(appFileName))
            {
                FileInfo fileInfo = new FileInfo(appFileName);
                if(fileInfo != null)
                {
                    // Page counts round each file up to whole 1024-byte chunks, matching the write
                    // loops, so the progress bar maximum tracks the number of chunk messages.
                    pages = (int)(fileInfo.Length / 1024 + ((fileInfo.Length % 1024) > 0 ? 1 : 0));
                }
            }
            if (isUserSelected && File.Exists(userFileName))
            {
                FileInfo fileInfo = new FileInfo(userFileName);
                if (fileInfo != null)
                {
                    pages += (int)(fileInfo.Length / 1024 + ((fileInfo.Length % 1024) > 0 ? 1 : 0));
                }
            }
            // IsNewCfgFormat is still from the previous board when Run computes this, because
            // CloseWatchDog resets it later.
            int cfgLen = IsNewCfgFormat? omChip.new_cfg_data_buff.Length: omChip.cfg_data_buff.Length;
            pages += (cfgLen / 1024 + ((cfgLen % 1024) > 0 ? 1 : 0));
            return pages;
        }
         
        /// <summary>
        /// Progress counters for ShowProcInfo. Run sets MaxStep to 14 plus CalcPages and resets
        /// CurStep before its first step.
        /// </summary>
        private int MaxStep = 0;
        private int CurStep = 0;
        private void ShowProcInfo(string msg, int step = -1)
        {
            OnFlashProc?.Invoke(OPSTA.RUN, msg, CurStep, MaxStep);
            // CurStep increases on every call. Assigning step has no effect beyond this method.
            if (CurStep++ >= MaxStep) step = MaxStep;
        }

        private const bool IoHi = false, IoLo = true;
        /// <summary>
        /// Runs the whole programming sequence for the attached board and needs the port already
        /// open. It returns an empty string on success, or the message of the first step that
        /// failed. Steps whose flags are not set are skipped.
        /// </summary>
        public string Run(int baudrate)
        {
            bool ret = false;
            string msg = string.Empty;
            // Example: a 2500-byte app adds 3 pages, so with no user file and an N-page config
            // template MaxStep is 17 + N.
            MaxStep = 14 + CalcPages();
            CurStep = 0;
            lsLog.Clear();
            // A closed port fails before any progress is reported.
            if(!sPort.IsOpen)
            {
                // Both language branches carry the Chinese text.
                msg = languageType == "zh-CN" ? "串口打开失败！" : "串口打开失败！";
                return msg;
            }
            if(isSwBoot)
            {
                // DTR selects the boot mode, then an RTS pulse of 30 ms resets the chip. The final
                // 100 ms wait lets the ROM start before the handshake.
                SetPortMode(true);
            }
            else
            {
                SetPortMode(false);
            }

            // The handshake runs at the port's current rate, then moves both ends to baudrate when
            // that differs from 115200.
            ret = Link(baudrate);
            // 握手失败
            if (ret)
            {
                msg = languageType == "zh-CN" ? "握手成功！" : "Handshake successful!";
            }
            else
            {
                msg = languageType == "zh-CN" ? "握手失败！" : "Handshake failed!";
            }
            ShowProcInfo(msg);
            if (!ret)
            {                
                return msg;
            }

            // ROMID, FlashID and FlashSize read here drive the watchdog branch, flash unprotect,
            // the OTP/eFuse limits and the user-range check.
            ret = ReadInfo();
            if (ret)
            {
                msg = languageType == "zh-CN" ? "获取芯片信息成功！" : "Successfully obtained chip information!";
            }
            else
            {
                msg = languageType == "zh-CN" ? "获取芯片信息失败！" : "Failed to obtain chip information!";
            }
            ShowProcInfo(msg);
            if (!ret)
            {                
                return msg;
            }

            // 关闭看门狗
            ret = CloseWatchDog();
            if (ret)
            {
                msg = languageType == "zh-CN" ? "关闭看门狗成功！" : "Successfully closed the watchdog!";
            }
            else
            {
                msg = languageType == "zh-CN" ? "关闭看门狗失败！" : "Failed to closed the watchdog!";
            }
            ShowProcInfo(msg);
            if (!ret)
            {                
                return msg;
            }

            // This runs after ReadInfo, because FlashID selects the status-register layout and
            // protect bits.
            ret = flash_unprotect(FlashID);
            msg = languageType == "zh-CN" ? "清除写保护状态" : "Clear Write Protect Status";
            ShowProcInfo(msg);
            if (!ret)
            {                
                return msg;
            }

            // 状态寄存器没有写或校验不过，擦除
            bool is_erased = false;
            // When security was just cleared by unlock, the boot-erase probe is skipped. Otherwise
            // a reported erased-boot flag forces a full erase, and the optional erase below is
            // then not repeated.
            if (!IsClearedSecurity)
            {
                byte[] rxd;
                // A failed status read here only changes the message. The run continues unless the
                // reply asks for an erase and that erase then fails.
                if (sPort_TxRx(omChip.ReadFlashInfoEx(FLASH_CS.INNER, 1, 40, 0x10, null), out rxd, 12 + 0x10, 1000))
                {
                    int ret2;
                    bool is_boot_erased;
                    ret = omChip.ReadFlashInfoEx_Check(rxd, out ret2, out is_boot_erased);
                    if (!ret || ret2 != 0)
                    {
                        msg = languageType == "zh-CN" ? "写flash状态寄存器失败！" : "Failed to write flash status register!";
                    }
                    else
                    {
                        msg = languageType == "zh-CN" ? "写flash状态寄存器成功！" : "Successfully wrote the flash status register!";
                    }
                    ShowProcInfo(msg, 1);
                    if (is_boot_erased)
                    {
                        ret = EraseFlash(0, 0);
                        if (ret)
                        {
                            msg = languageType == "zh-CN" ? "擦除flash成功！" : "Erase flash successfully!";
                        }
                        else
                        {
                            msg = languageType == "zh-CN" ? "擦除flash失败！" : "Erasing flash failed!";
                        }
                        ShowProcInfo(msg);
                        if (!ret)
                        {                            
                            return msg;
                        }
                        if (ret) is_erased = true;
                    }
                }
            }

            // 写校验
            VERIFY_SET vs = IsNewVerifyMethod ? VERIFY_SET.DISABLE : VERIFY_SET.ENABLE;
            ret = SetVerify(vs);
            if (ret)
            {
                msg = languageType == "zh-CN" ? "写校验成功！" : "Write verification successfully!";
            }
            else
            {
                msg = languageType == "zh-CN" ? "写校验失败！" : "Write verification failed!";
            }
            ShowProcInfo(msg);
            if (!ret)
            {                
                return msg;
            }

            if (isEarseFlash && !is_erased)
            {
                ret = EraseFlash(0, 0);
                if (ret)
                {
                    msg = languageType == "zh-CN" ? "擦除flash成功！" : "Erase flash successfully!";
                }
                else
                {
                    msg = languageType == "zh-CN" ? "擦除flash失败！" : "Erasing flash failed!";
                }
                ShowProcInfo(msg);
                if (!ret)
                {
                    return msg;
                }
            }
            if ((ROMID & 0xFFFFF000) == 0x6626A000)
            {
                ret = WriteBoost(FLASH_CLOCK.Hz_8M, FLASH_WIDTH.DOUBLE_LANES, 2);
            }
            else
            {
                ret = WriteBoost(FLASH_CLOCK.Hz_8M, FLASH_WIDTH.DOUBLE_LANES, 5);
            }
            if (ret)
            {
                msg = languageType == "zh-CN" ? "写引导成功！" : "Write guide successfully!";
            }
            else
            {
                msg = languageType == "zh-CN" ? "写引导失败！" : "Write boot failed!";
            }
            ShowProcInfo(msg);
            if (!ret)
            {                
                return msg;
            }

            if (isAppSelected)
            {
                // WriteAppFile reloads the file named by appFileName on each run, so appBuff, its
                // length and its CRC reflect the file on disk at this moment.
                ret = WriteAppFile(appFileName);
                if (ret)
                {
                    msg = languageType == "zh-CN" ? "写App文件成功！" : "Successfully wrote App file!";
                }
                else
                {
                    msg = languageType == "zh-CN" ? "写App文件失败！" : "Failed to write App file!";
                }
                ShowProcInfo(msg);
                if (!ret)
                {                    
                    return msg;
                }
                if (IsNewVerifyMethod)
                {
                    // chip CRC get val == appBuffCRC16
                    ret = ReadCRC16(appInitAddr, appBuffLength, appBuffCRC16, 10000);
                    if (ret)
                    {
                        msg = languageType == "zh-CN" ? "App校验CRC成功！" : "App successfully verified CRC!";
                    }
                    else
                    {
                        msg = languageType == "zh-CN" ? "App校验CRC失败！" : "App file verification CRC failed!";
                    }
                    ShowProcInfo(msg);
                    if (!ret)
                    {                        
                        return msg;
                    }
                }
            }

            if (isUserSelected)
            {
                // Each optional area begins with a 20 ms pause.
                Task.Delay(20).Wait();
                // The user range must fit below the last 16 KB of flash (the config area) and must
                // not overlap the app just written. appInitAddr and appBuffLength may still hold
                // values from an earlier app.
                if(userInitAddr + userBuffLength > FlashSize - 0x1000*4 || userInitAddr < appInitAddr + appBuffLength)
                {
                    string subMsg = languageType == "zh-CN" ? "User文件起始地址错误！" : "The starting address of the User file is incorrect!";
                    msg = subMsg + $"userInitAddr:0x{userInitAddr:X8}, userBuffLength:0x{userBuffLength:X8}, FlashSize:0x{FlashSize:X8}";
                    ShowProcInfo(msg);
                    return msg;
                }
                ret = WriteUserFile(userFileName);
                if (ret)
                {
                    msg = languageType == "zh-CN" ? "写User文件成功！" : "Successfully wrote User file!";
                }
                else
                {
                    msg = languageType == "zh-CN" ? "写User文件失败！" : "Failed to write User file!";
                }
                ShowProcInfo(msg);
                if (!ret)
                {                    
                    return msg;
                }
                if (IsNewVerifyMethod)
                {
                    ret = ReadCRC16(userInitAddr, userBuffLength, userBuffCRC16, 2000);
                    if (ret)
                    {
                        msg = languageType == "zh-CN" ? "User校验CRC成功！" : "User successfully verified CRC!";
                    }
                    else
                    {
                        msg = languageType == "zh-CN" ? "User校验CRC失败！" : "User file verification CRC failed!";
                    }
                    ShowProcInfo(msg);
                    if (!ret)
                    {                        
                        return msg;
                    }
                }
            }

            // OTP/eFuse is programmed only on families that have such an area, and only after the
            // target range reads back blank.
            if (isOTPEfuseSelected)
            {
                Task.Delay(20).Wait();
                // 先读回查看是否已经烧录，以sums/ff为准
                int SIZE = 0;
                int OTP_EFUSE_BASE = 0;
                int CHIP_FREQ_CODE_SIZE = 0;
                if ((ROMID & 0xFFFFF000) == 0x6621D000)
                {
                    if ((ROMID & 0xFFFFFF00) == 0x6621DF00)
                    {
                        SIZE = 24 * 1024;
                    }
                    else
                    {
                        SIZE = 16 * 1024;
                    }
                    // The last CHIP_FREQ_CODE_SIZE bytes are held back from the usable space.
                    OTP_EFUSE_BASE = 0x60000000;
                    CHIP_FREQ_CODE_SIZE = 32;
                    // The 4-byte length rule applies only to this family. Failing it returns
                    // without a progress step.
                    if (OTPEfuseBuffLength % 0x4 != 0)
                    {
                        msg = languageType == "zh-CN" ? "OTP文件长度不是4的整数倍!" : "The length of OTP file is not a multiple of 4!";
                        return msg;
                    }
                }
                else if ((ROMID & 0xFFFFFF00) == 0x6621E100 || (ROMID & 0xFFFFFF00) == 0x6626A100)
                {
                    // A 32-byte area at 0x70000000. ReadOTPEfuseData treats it as eFuse because
                    // its address is not below 0x70000000.
                    SIZE = 32;
                    OTP_EFUSE_BASE = 0x70000000;
                    CHIP_FREQ_CODE_SIZE = 16;
                }
                else
                {
                    msg = languageType == "zh-CN" ? "芯片(0x" + ROMID.ToString("X8") + ")不包含OTP/Efuse区域" : "The chip (0x" + ROMID.ToString("X8") + ") does not have OTP/Efuse area";
                    ShowProcInfo(msg);
                    return msg;
                }
                // Example: the 16 KB case leaves 16384 - 32 = 16352 usable bytes, and the 32-byte
                // case leaves 32 - 16 = 16. An offset of 0 with a 17-byte file is rejected in the
                // second case.
                SIZE -= CHIP_FREQ_CODE_SIZE;
                // OTP/Efuse，起始地址+文件大小不能大于Efuse size
                if ((OTPEfuseOffsetAddr + OTPEfuseBuffLength) > SIZE)
                {
                    string subMsg = languageType == "zh-CN" ? "OTP/Efuse文件起始地址错误！" : "The starting address of the OTP/Efuse file is incorrect!";
                    msg = subMsg + $"OTPEfuseOffsetAddr:0x{OTPEfuseOffsetAddr:X8}, FileLength:0x{OTPEfuseBuffLength:X8}, OtpEfuseSize:0x{SIZE:X8}";
                    ShowProcInfo(msg);
                    return msg;
                }
                // ReadOTPEfuseData needs OTPEfuseBuff to be exactly OTPEfuseBuffLength bytes long,
                // or it fails before reading anything.
                ret = ReadOTPEfuseData(OTP_EFUSE_BASE + OTPEfuseOffsetAddr, OTPEfuseBuffLength, out var value);
                if (ret)
                {
                    if (value)
                    {
                        msg = languageType == "zh-CN" ? "读OTP/Efuse区域成功！" : "Successfully read OTP/Efuse file!";
                    }
                    else
                    {
                        msg = languageType == "zh-CN" ? "OTP/Efuse区域已经写入数据!" : "OTP/Efuse area has been written data!";
                    }
                }
                else
                {
                    msg = languageType == "zh-CN" ? "读OTP/Efuse区域失败！" : "Failed to read OTP/Efuse area!";
                }
                ShowProcInfo(msg);
                // Programming continues only when the target range reads back fully blank. An area
                // that was already written stops the run, so it is never written twice.
                if (!(ret && value))
                {
                    return msg;
                }
                ret = WriteOTPEfuseFile(OTPEfuseFileName, OTP_EFUSE_BASE + OTPEfuseOffsetAddr);
                if (ret)
                {
                    msg = languageType == "zh-CN" ? "写OTP/Efuse文件成功！" : "Successfully wrote OTP/Efuse file!";
                }
                else
                {
                    msg = languageType == "zh-CN" ? "写OTP/Efuse文件失败！" : "Failed to write OTP/Efuse file!";
                }
                ShowProcInfo(msg);
                if (!ret)
                {
                    return msg;
                }
                if (IsNewVerifyMethod)
                {
                    // The CRC read-back covers the same base-plus-offset range that was just
                    // written.
                    ret = ReadCRC16(OTP_EFUSE_BASE + OTPEfuseOffsetAddr, OTPEfuseBuffLength, OTPEfuseBuffCRC16, 2000);
                    if (ret)
                    {
                        msg = languageType == "zh-CN" ? "OTP/Efuse校验CRC成功！" : "OTP/Efuse successfully verified CRC!";
                    }
                    else
                    {
                        msg = languageType == "zh-CN" ? "OTP/Efuse校验CRC失败！" : "OTP/Efuse file verification CRC failed!";
                    }
                    ShowProcInfo(msg);
                    if (!ret)
                    {
                        return msg;
                    }
                }
            }

            // A non-empty confList or nvdsList also selects this path when isCfgSelected is false.
            if (isCfgSelected || confList.Count > 0 || nvdsList.Count > 0)
            {
                Task.Delay(20).Wait();
                // A selected config table takes priority. The MAC-only template write and its
                // address read-back run only when no table is selected.
                ret = WriteConfigFile_NVDS();
                if (ret)
                {
                    msg = languageType == "zh-CN" ? "写Cfg文件成功！" : "Successfully wrote Cfg file!";
                }
                else
                {
                    msg = languageType == "zh-CN" ? "写Cfg文件失败！" : "Failed to write Cfg file!";
                }
                ShowProcInfo(msg);
                if (!ret)
                {
                    return msg;
                }
                if (IsNewVerifyMethod)
                {
                    ret = ReadCRC16(cfgAddr, cfgDataLength, cfgCRC16, 2000);
                    if (ret)
                    {
                        msg = languageType == "zh-CN" ? "Cfg校验CRC成功！" : "Cfg successfully verified CRC!";
                    }
                    else
                    {
                        msg = languageType == "zh-CN" ? "Cfg校验CRC失败！" : "Cfg file verification CRC failed!";
                    }
                    ShowProcInfo(msg);
                    if (!ret)
                    {
                        return msg;
                    }
                }
            }
            else if (isMacAddr)
            {
                Task.Delay(20).Wait();
                // WriteConfigFile leaves cfgAddr and macAddrOffset set for the address read-back
                // below.
                ret = WriteConfigFile();
                if (ret)
                {
                    msg = languageType == "zh-CN" ? "写Cfg文件成功！" : "Successfully wrote Cfg file!";
                }
                else
                {
                    msg = languageType == "zh-CN" ? "写Cfg文件失败！" : "Failed to write Cfg file!";
                }
                ShowProcInfo(msg);
                if (!ret)
                {                    
                    return msg;
                }
                if (IsNewVerifyMethod)
                {
                    Task.Delay(20).Wait();
                    ret = ReadCRC16(cfgAddr, cfgDataLength, cfgCRC16, 2000);
                    if (ret)
                    {
                        msg = languageType == "zh-CN" ? "Cfg校验CRC成功！" : "Cfg successfully verified CRC!";
                    }
                    else
                    {
                        msg = languageType == "zh-CN" ? "Cfg校验CRC失败！" : "Cfg file verification CRC failed!";
                    }
                    ShowProcInfo(msg);
                    if (!ret)
                    {                        
                        return msg;
                    }
                }

                // On this family the flash is dropped to 1 MHz single-lane before the address
                // read-back.
                if ((ROMID & 0xFFFFFF00) == 0x6621D100)
                {
                    ret = WriteBoost(FLASH_CLOCK.Hz_1M, FLASH_WIDTH.SINGLE_LANE, 5);
                    if (ret)
                    {
                        msg = languageType == "zh-CN" ? "写引导成功！" : "Write guide successful!";
                    }
                    else
                    {
                        msg = languageType == "zh-CN" ? "写引导失败！" : "Write boot failed!";
                    }
                    ShowProcInfo(msg);
                    if (!ret)
                    {
                        return msg;
                    }
                }
                // 蓝牙地址读回
                ret = ReadBluetoothData(macAddrOffset + cfgAddr, 6);
                if (ret)
                {
                    msg = languageType == "zh-CN" ? "读蓝牙地址位置的数据成功！" : "Successfully read data for Bluetooth address location!";
                }
                else
                {
                    msg = languageType == "zh-CN" ? "读蓝牙地址位置的数据失败！" : "Failed to read data for Bluetooth address location!";
                }
                ShowProcInfo(msg);
                if (!ret)
                {                    
                    return msg;
                }
            }

            // -read: readBuffLength bytes from readInitAddr go to readFileName.
            if (!string.IsNullOrEmpty(readFileName))
            {
                // Example: readBuffLength 2500 reads 1024, 1024 and 452 bytes. A zero or negative
                // length reads nothing and writes an empty file.
                List<byte> readBuff = new List<byte>();
                for (int addr = readInitAddr; addr < readInitAddr + readBuffLength; addr += 1024)
                {
                    int len = Math.Min(1024, readInitAddr + readBuffLength - addr);
                    ShowProcInfo(languageType == "zh-CN" ? $"正在读取...{addr:X8}" : $"Reading...{addr:X8}");
                    // Each chunk must arrive with exactly the requested length. The first short or
                    // missing chunk ends the run, and nothing is saved to the file.
                    if (!sPort_TxRx(omChip.ReadData(addr, len), out byte[] rxd, 12 + len, 1000) || !omChip.ReadData_Check(rxd, out int rLen, out byte[] buff) || rLen != len)
                    {
                        msg = languageType == "zh-CN" ? "读数据失败！" : "Failed to read data!";
                        ShowProcInfo(msg);
                        return msg;
                    }
                    readBuff.AddRange(buff);
                }
                // File.WriteAllBytes replaces any existing file with the same name.
                File.WriteAllBytes(readFileName, readBuff.ToArray());
            }

            // 读写保护
            if (isReadProtect && isJtagSwdLock)
            {
                // These three families get read protection only. The debug-port lock request is
                // cleared for them, and the flag is static, so it stays cleared for later boards
                // too.
                if ((ROMID & 0xFFFFFF00) == 0x6621CC00 || (ROMID & 0xFFFFFF00) == 0x6621E100 || (ROMID & 0xFFFFFF00) == 0x6626A100)
                    isJtagSwdLock = false;
            }
            bool again = true;
            // The loop body always runs exactly once, because again is set false at the end.
            do
            {
                if (isReadProtect)
                {
                    ret = SetReadPro();
                    if (ret)
                    {
                        msg = languageType == "zh-CN" ? "使能读保护成功！" : "Read protection enabled successfully!";
                    }
                    else
                    {
                        msg = languageType == "zh-CN" ? "使能读保护失败！" : "Read protection enable failed!";
                    }
                    ShowProcInfo(msg);
                    if (!ret)
                    {                    
                        return msg;
                    }
                }
                if (isJtagSwdLock)
                {
                    ret = CloseJtagSwd();
                    if (ret)
                    {
                        msg = languageType == "zh-CN" ? "关闭JTAG/SWD调试端口成功！" : "Successfully closed JTAG/SWD debugging port!";
                    }
                    else
                    {
                        msg = languageType == "zh-CN" ? "关闭JTAG/SWD调试端口失败！" : "Failed to close JTAG/SWD debugging port!";
                    }
                    ShowProcInfo(msg);
                    if (!ret)
                    {                        
                        return msg;
                    }
                }
                again = false;
            } while (again);

            // reboot
            if (isFreqCalib || isReboot)
            {
                // A successful reboot is followed by a 1 s wait before the run finishes, and a
                // failed one ends the run with its message.
                ret = Reboot();
                if (ret)
                {
                    msg = languageType == "zh-CN" ? "Reboot成功！" : "Reboot successfully!";
                    ShowProcInfo(msg);
                    Task.Delay(1000).Wait();
                }
                else
                {
                    msg = languageType == "zh-CN" ? "Reboot失败！" : "Reboot Failed!";
                    ShowProcInfo(msg);
                    return msg;
                }
            }
            else
            {
                // Without a reboot, the chip is returned to 115200 so the next handshake starts at
                // the ROM default. A failure here is logged but does not fail the run.
                if (Baudrate != 115200)
                {
                    // 恢复成默认的115200波特率
                    ret = SetBaudrate(115200);
                    if (ret)
                    {
                        msg = languageType == "zh-CN" ? "设置芯片通讯波特率成功！" : "Successfully set chip communication baud rate!";
                        try
                        {
                            // If the host port cannot switch after the chip has, the error is only
                            // logged, and the run still ends with an empty result.
                            sPort.BaudRate = 115200;
                            Baudrate = 115200;
                        }
                        catch
                        {
                            Log("Set Baudrate Error!");
                        }
                    }
                    else
                    {
                        msg = languageType == "zh-CN" ? "设置芯片通讯波特率失败！" : "Failed to set chip communication baud rate!";
                    }
                }
            }

            // Progress is forced to its maximum, since skipped steps leave CurStep short of
            // MaxStep.
            CurStep = MaxStep;
            // An empty string signals success to the caller. Any non-empty return is the failing
            // step's message.
            msg = string.Empty;
            return msg;
        }

        /// <summary>
        /// Maps a flash ID to its status-register count and protect mask. Example: ID 0x00C84019
        /// gives 3 registers and mask 0x27C. ID 0x00C86414 gives 1 register and mask 0x20 | 0x1C =
        /// 0x3C.
        /// </summary>
        private int getFlashSRFormat(int flash_id, out ushort bpxMask)
        {//Flash Memory Manufacturers ID Code

            int srCount = 0;
            ushort bmp = 0, bmp_2 = 0;
            string sr_fmt_str = "Status Register format: \n";

            // Only the low 24 bits of the JEDEC ID select the layout. Unlisted parts get the
            // two-register default with protect mask 0x427C.
            switch (flash_id & 0x00FFFFFF)
            {// 3bytes Device Identification
                case 0x00854411:
                case 0x00854412:
                    sr_fmt_str += "SRP | BP4 | BP3 | BP2 | BP1 | BP0 | WEL | WIP";
                    srCount = 1;
                    bmp = 0x7C;//BP4/BP3/BP2/BP1/BP0
                    break;
                case 0x00C84019:
                    sr_fmt_str += "HOLD/RST | DRV1 | DRV0 | ADP | EE  | PE   | DC1 | DC0\n";
                    sr_fmt_str += "   SUS1  | SRP1 |  LB3 | LB2 | LB1 | SUS2 | QE  | ADS\n ";
                    sr_fmt_str += "   SRP0  | BP4  |  BP3 | BP2 | BP1 | BP0  | WEL | WIP";
                    srCount = 3;
                    bmp = 0x27C;
                    break;
                case 0x00C86414:
                    sr_fmt_str += "SRP | LB | CMP | BP2 | BP1 | BP0 | WEL | WIP";
                    srCount = 1;
                    bmp_2 = 0x20;
                    bmp = 0x1C;//BP2/BP1/BP0
                    break;
                default:
                    sr_fmt_str += "SUS1 | CMP | LB3 | LB2 | LB1 | SUS2 | QE  | SRP1\n";
                    sr_fmt_str += "SRP0 | BP4 | BP3 | BP2 | BP1 | BP0  | WEL | WIP";
                    srCount = 2;
                    bmp_2 = 0x4200;
                    bmp = 0x7C;//BP4/BP3/BP2/BP1/BP0
                    break;
            }
            // The mask holds the block-protect bits, plus CMP and related bits of the second
            // register where the layout has them. The returned count is the number of status
            // registers to read.
            bpxMask = (ushort)(bmp_2 | bmp);
            return srCount;
        }

        /// <summary>
        /// Reads up to three status registers with opcodes 0x05, 0x35 and 0x15, stopping after
        /// SR_Count of them, and packs them low to high into flash_sr. A missing or bad reply
        /// returns false. Any SR_Count other than 1 or 2 reads all three.
        /// </summary>
        private bool read_flash_status_register(int SR_Count, out uint flash_sr)
        {
            flash_sr = 0;
            byte[] cmd = new byte[8] { 0x05, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] data = omChip.ReadFlashStatus(FLASH_CS.INNER, 0x1, 8, 4, cmd);
            byte[] rxd;
            if (sPort_TxRx(data, out rxd, 16, 1000))
            {
                int val;
                byte buff;
                if (!omChip.ReadFlashStatus_CheckEx(rxd, cmd, out val, out buff) || val != 0)
                {
                    return false;
                }
                Log("1.获取Flash状态1成功!");
                flash_sr = buff;
                if (SR_Count == 1) return true;
            }
            else
                return false;

            cmd = new byte[8] { 0x35, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            data = omChip.ReadFlashStatus(FLASH_CS.INNER, 0x1, 8, 4, cmd);
            if (sPort_TxRx(data, out rxd, 16, 1000))
            {
                int val;
                byte buff;
                if (!omChip.ReadFlashStatus_CheckEx(rxd, cmd, out val, out buff) || val != 0)
                {
                    return false;
                }
                Log("1.获取Flash状态2成功!");
                // Registers are packed low to high. Example: SR1 0x1C and SR2 0x02 give 0x021C.
                flash_sr |= (uint)(buff << 8);
                if (SR_Count == 2) return true;
            }
            else
                return false;

            cmd = new byte[8] { 0x15, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            data = omChip.ReadFlashStatus(FLASH_CS.INNER, 0x1, 8, 4, cmd);
            if (sPort_TxRx(data, out rxd, 16, 1000))
            {
                int val;
                byte buff;
                if (!omChip.ReadFlashStatus_CheckEx(rxd, cmd, out val, out buff) || val != 0)
                {
                    return false;
                }
                Log("1.获取Flash状态3成功!");
                flash_sr |= (uint)(buff << 16);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes sr back to the flash status registers, then polls register 1 until its two low
        /// bits clear. Parts whose ID ends in 0x19 take three separate writes, and other parts take
        /// a single write of one or two bytes.
        /// </summary>
        private bool write_flash_status_register(int flash_id, uint sr)
        {
            int maxtime = 0;
            byte[] rxd;
            byte[] cmd = new byte[8];
            // Parts whose ID ends in 0x19 take one write command per register (0x01, 0x31, 0x11).
            // Each write is preceded by a write-enable and followed by a busy poll.
            if ((flash_id & 0xFF) == 0x19)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (i == 0)
                    {
                        cmd[0] = 0x01;
                        cmd[1] = (byte)(sr & 0xff);
                    }
                    else if (i == 1)
                    {
                        cmd[0] = 0x31;
                        cmd[1] = (byte)((sr & 0xff00) >> 8);
                    }
                    else if (i == 2)
                    {
                        cmd[0] = 0x11;
                        cmd[1] = (byte)((sr & 0xff0000) >> 16);
                    }

                    // The same WriteFlashInfo command comes before every status write, and its
                    // reply must show status 0 or the method returns false.
                    if (sPort_TxRx(omChip.WriteFlashInfo(FLASH_CS.INNER, 0x2, 8, 0, null), out rxd, 12, 1000))
                    {
                        int val;
                        if (!omChip.WriteFlashInfo_Check(rxd, out val) || val != 0)
                        {
                            return false;
                        }
                        Log("2.清除Flash状态成功!");
                    }
                    else
                    {
                        return false;
                    }

                    if (sPort_TxRx(omChip.WriteFlashStatus(FLASH_CS.INNER, 0x2, 16, 0, cmd), out rxd, 12, 1000))
                    {
                        int val;
                        if (!omChip.WriteFlashStatus_Check(rxd, out val) || val != 0)
                        {
                            return false;
                        }
                        Log("3.写Flash状态寄存器成功!");
                    }
                    else
                    {
                        return false;
                    }

                    // Each poll costs one count of maxtime. A bad parse or a busy status waits 20
                    // ms first, and a transfer with no reply costs a count without waiting. Three
                    // counts without an idle status return false.
                    maxtime = 3;
                    while (maxtime > 0)
                    {
                        if (sPort_TxRx(omChip.ReadFlashStatus(FLASH_CS.INNER, 0x1, 8, 4, new byte[8] { 0x05, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }), out rxd, 16, 1000))
                        {
                            int val;
                            byte buff;
                            if (!omChip.ReadFlashStatus_CheckEx(rxd, new byte[8] { 0x05, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, out val, out buff) || val != 0)
                            {
                                maxtime--;
                                Task.Delay(20).Wait();
                                continue;
                            }
                            // While WEL or WIP is still set, the poll waits and repeats, three times
                            // at most.
                            if ((buff & 0x03) != 0)//WEL||WIP
                            {
                                maxtime--;
                                Task.Delay(20).Wait();
                                continue;
                            }
                            else
                            {
                                Log("1.获取Flash状态1成功!");
                            }

                            // 0xFF marks success, so the check after the loop passes and the next
                            // register is written.
                            maxtime = 0xFF;
                            break;
                        }
                        maxtime--;
                    }
                    if (maxtime <= 0)
                    {
                        return false;
                    }
                }
            }
            else
            {
                // Here srCount is 1 or 2, because the only three-register entry in
                // getFlashSRFormat ends in 0x19 and takes the branch above.
                var srCount = getFlashSRFormat(flash_id, out ushort bmp);
                byte stsaddr = 0x10;
                cmd[0] = 0x01;
                cmd[1] = (byte)(sr & 0xff);
                if (srCount == 2)
                {
                    // Two-register parts get both bytes in one 0x01 command, with a longer length
                    // field.
                    stsaddr = 0x18;
                    cmd[2] = (byte)((sr & 0xff00) >> 8);
                }
                if (sPort_TxRx(omChip.WriteFlashInfo(FLASH_CS.INNER, 0x2, 8, 0, null), out rxd, 12, 1000))
                {
                    int val;
                    if(!omChip.WriteFlashInfo_Check(rxd, out val)|| val != 0)
                    {
                        return false;
                    }
                    Log("2.清除Flash状态成功!");
                }
                else
                {
                    return false;
                }

                if (sPort_TxRx(omChip.WriteFlashStatus(FLASH_CS.INNER, 0x2, stsaddr, 0, cmd), out rxd, 12, 1000))
                {                    
                    int val;
                    if (!omChip.WriteFlashStatus_Check(rxd, out val) || val != 0)
                    {
                        return false;
                    }
                    Log("3.写Flash状态寄存器成功!");
                }
                else
                {
                    return false;
                }

                maxtime = 3;
                while (maxtime > 0)
                {
                    if (sPort_TxRx(omChip.ReadFlashStatus(FLASH_CS.INNER, 0x1, 8, 4, new byte[8] { 0x05, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }), out rxd, 16, 1000))
                    {
                        int val;
                        byte buff;
                        if (!omChip.ReadFlashStatus_CheckEx(rxd, new byte[8] { 0x05, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, out val, out buff) || val != 0)
                        {
                            maxtime--;
                            Task.Delay(20).Wait();
                            continue;
                        }
                        // An idle status returns from inside the loop, so the check after the loop
                        // is reached only once maxtime has run out.
                        if ((buff & 0x03) == 0)
                        {
                            Log("1.获取Flash状态1成功!");
                            maxtime = 0xFF;
                            return true;
                        }
                        else
                        {
                            maxtime--;
                            Task.Delay(20).Wait();
                            continue;
                        }
                    }
                    maxtime--;
                }
                if (maxtime <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Clears the block-protect bits of the flash status registers for the given flash ID.
        /// Example: with the default mask 0x427C, a read of 0x021C gives 0x021C &amp; ~0x427C =
        /// 0x0000 to write back, followed by a re-read to confirm.
        /// </summary>
        private bool flash_unprotect(int flash_id)
        {
            // Collect status from chip here

            //根据历史,flash application note:
            //1)全Flash写入保护时SRP0=0;SRP1=1,
            //status指示第二个status reg,该reg没有BPX
            int srCount = getFlashSRFormat(flash_id, out ushort bmp);

            if (!read_flash_status_register(srCount, out uint sr))
            {
                return false;
            }

            // Writing back only happens if protect bits are set. All other status bits are kept,
            // and a re-read must show the protect bits clear.
            if ((sr & bmp) != 0)
            {
                if (!write_flash_status_register(flash_id, sr & ~(uint)bmp))
                {
                    return false;
                }

                if (!read_flash_status_register(srCount, out sr))
                {
                    return false;
                }

                if ((sr & bmp) != 0)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
