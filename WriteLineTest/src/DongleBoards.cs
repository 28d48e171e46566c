/*
 * Drives a serial-attached board through fixed binary command frames. Each public command method
 * builds a frame, sends it with sPort_Send, then collects the reply through sPort_RecvEx or
 * sPort_Recv_Cal and checks it byte by byte. Every request shown starts with 0xFF and every
 * accepted reply with 0xEE, then a command byte, and the last byte is the low byte of the sum of
 * all earlier bytes. The DataReceived handler only signals eventRecv; the reads themselves happen
 * on the calling thread inside the receive loops. swTime is shared: sPort_Send restarts it and the
 * receive methods stop it, so logged times span from write start to the end of reception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;

namespace WriteLineTest
{
    public class DongleBoards : ViewModeBase
    {
        // 接收数据
        #region 数据
        public delegate void LogInfo(string info);
        /// <summary>
        /// Raised with every line Log formats, after that line has been appended to lsLog.
        /// </summary>
        public event LogInfo? OnLog;                 // Log输出
        public SerialPort sPort = new SerialPort();
        /// <summary>
        /// Static, so it sets the language of the timeout message for every instance; only the
        /// exact value "zh-CN" selects the Chinese text, and any other value gives English.
        /// </summary>
        static public string languageType = "zh-CN";

        /// <summary>
        /// Auto-reset: each Set releases one WaitOne in a receive loop and then clears itself;
        /// sPort_Send resets it before writing, so a signal left over from earlier traffic cannot
        /// end the next wait early.
        /// </summary>
        AutoResetEvent eventRecv = new AutoResetEvent(false);
        /// <summary>
        /// Restarted just before each write and stopped after the reply loop, so it measures one
        /// request/response round trip across two methods.
        /// </summary>
        private Stopwatch swTime = new Stopwatch();

        private byte[] rxdbuff = new byte[] { };
        private string _TxLog = string.Empty;
        public string TxLog { get => _TxLog; set => SetValue(ref _TxLog, value); }

        private string _RxLog = string.Empty;
        public string RxLog { get => _RxLog; set => SetValue(ref _RxLog, value); }

        private List<string> _lsLog = new List<string>();
        public List<string> lsLog { get => _lsLog; set => SetValue(ref _lsLog, value); }

        #endregion

        #region 构造函数
        public DongleBoards()
        {
            // Subscribing once in the constructor keeps the handler on the same SerialPort object
            // across repeated Open and Close calls.
            sPort.DataReceived += SPort_DataReceived;
        }

        /// <summary>
        /// Null messages are dropped; others become "[Caller] HH:mm:ss.fff text", with the caller
        /// name supplied through CallerMemberName, for example "[Reset] 14:03:07.125 ...".
        /// </summary>
        private void Log(string? info, [CallerMemberName] string memberName = "")
        {
            if(info == null)
            {
                return;
            }

            info = $"[{memberName}] {DateTime.Now.ToString("HH:mm:ss.fff")} {info}";

            lsLog.Add(info);
            this.OnLog?.Invoke(info);
        }

        /// <summary>
        /// Runs on a thread owned by the serial port, not the caller; it reads nothing itself and
        /// only wakes the receive loop, and Eof notifications are ignored so only character
        /// arrivals count.
        /// </summary>
        private void SPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (e.EventType != SerialData.Chars)
            {
                return;
            }

            eventRecv.Set();
        }
        #endregion

        /// <summary>
        /// 打开端口
        /// </summary>
        /// <returns></returns>
        public bool Open(string portname, int baudrate)
        {
            // Cleared on every Open, so the list only holds lines from the current session.
            lsLog.Clear();
            try
            {
                // Closing first lets the same object be reopened with a different port or baud
                // rate; an empty port name leaves it closed and Open returns false.
                if (sPort.IsOpen)
                {
                    sPort.Close();
                }
                if (!string.IsNullOrEmpty(portname))
                {
                    sPort.PortName = portname;
                    sPort.BaudRate = baudrate;
                    // 8 data bits, one stop bit and no parity make ten bits on the wire per byte
                    // with the start bit, the figure sPort_Send uses to estimate transfer time.
                    sPort.DataBits = 8;
                    sPort.StopBits = StopBits.One;
                    sPort.Parity = Parity.None;
                    sPort.Open();
                }
            }
            catch (Exception ex)
            {
                Log("SerialPort Open Error! " + ex.Message);
            }
            // Exceptions are only logged, so this return value is the sole sign of whether the
            // port actually opened.
            return sPort.IsOpen;
        }


        /// <summary>
        /// 关闭端口
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            try
            {
                if (sPort.IsOpen)
                {
                    sPort.Close();
                }
                // Also returns true when the port was already closed.
                return !sPort.IsOpen;
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="txd"></param>
        /// <returns></returns>
        public bool sPort_Send(byte[] txd)
        {
            if (!sPort.IsOpen)
            {
                return false;
            }
            if (txd == null || txd.Length == 0)
            {
                return false;
            }
            try
            {
                // Worked example: at 115200 baud, 20 bytes take 10 / 115200 * 1000 * 20 ≈ 1.7 ms.
                double time = (1.0 / sPort.BaudRate * 1000.0 * 10) * txd.Length;        // 计算 传输txd.Length字节 所需要的时间（单位ms）

                Log($">> Len: {txd.Length} Bytes, {time:f1}ms");
                TxLog = FirmwareFile.BytesToHexStr(txd, " ", 1031);
                Log(TxLog);

                // Stale input is discarded and the event reset before writing, so the receive loop
                // that follows sees only bytes that arrive after this request.
                sPort.DiscardInBuffer();
                eventRecv.Reset();
                swTime.Restart();
                sPort.Write(txd, 0, txd.Length);

                // Time already spent inside Write is subtracted so the sleep covers only what
                // remains; if Write took longer than the estimate, the method still waits 5 ms.
                // The int cast truncates, so a remainder below 1 ms sleeps 0 ms.
                time -= swTime.ElapsedMilliseconds;
                if (time < 0)
                {
                    time = 5;
                }
                if (time > 0)
                {
                    Thread.Sleep((int)(time ));
                }

                return true;
            }
            catch (Exception ex)
            {
                Log("SerialPort Send Error! " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Collects the reply in chunks of whatever BytesToRead reports each time the event fires,
        /// polling every 5 ms. sw1 restarts on every signal, so timeout limits the silence between
        /// chunks rather than the whole exchange. The loop stops once at least rxlen bytes are
        /// held; with the default -1 that test is true after the first non-empty chunk. The result
        /// can exceed rxlen when a chunk overshoots, and rxlen 0 returns false at once.
        /// </summary>
        public bool sPort_Recv_Cal(out byte[]? rxd, int rxlen = -1, int timeout = 1000)
        {
            rxd = null;
            if (!sPort.IsOpen || rxlen == 0)
            {
                return false;
            }
            try
            {
                List<byte> rxdbuff = new List<byte>(); ;

                Stopwatch sw = Stopwatch.StartNew();
                Stopwatch sw1 = Stopwatch.StartNew();
                while (sw1.ElapsedMilliseconds < timeout)
                {
                    bool b = eventRecv.WaitOne(5);  // 多线程接收数据
                    if (b == true)
                    {
                        // A signal with nothing to read still restarts the silence timer and the
                        // loop keeps waiting.
                        int readBytes = sPort.BytesToRead;
                        sw1.Restart();
                        if (readBytes > 0)
                        {
                            byte[] buff = new byte[readBytes];
                            sPort.Read(buff, 0, buff.Length);
                            rxdbuff.AddRange(buff);
                            if (rxdbuff.ToArray().Length >= rxlen)
                            {
                                break;
                            }
                        }
                    }
                }
                sw1.Stop();
                swTime.Stop();

                // An empty buffer means the timeout ran out with nothing received; that case is
                // logged as a timeout and the method returns false with rxd null.
                if (rxdbuff.Count > 0)
                {
                    rxd = rxdbuff.ToArray();
                    if (rxd != null && rxd.Length > 0)
                    {
                        Log($"<< Len: {rxd.Length} Bytes, Time: {swTime.ElapsedMilliseconds}ms");
                        RxLog = FirmwareFile.BytesToHexStr(rxd, " ", 256);
                        Log(RxLog);

                        return true;
                    }
                }
                else
                {
                    string? info1 = languageType == "zh-CN" ? "超时无数据返回!" : "No data returned after timeout!";
                    Log($"<< {info1}, Time: {swTime.ElapsedMilliseconds}ms");
                }
            }
            catch (Exception ex)
            {
                Log("SerialPort Recv Error! " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// 多次收发数据
        /// </summary>
        /// <param name="rxd"></param>
        /// <param name="rxlen"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool sPort_RecvEx(out byte[]? rxd, int rxlen = -1, int timeout = 1000)
        {
            rxd = null;
            if (!sPort.IsOpen || rxlen == 0)
            {
                return false;
            }

            // Silence limit used once the first data has arrived: 100 ms, or 150 ms at 38400 baud
            // and below, where each byte takes longer on the wire.
            int timeout1 = 100;        // 超时值
            if (sPort.BaudRate <= 38400)
            {
                timeout1 = 150;
            }
            try
            {
                List<byte> rxdbuff = new List<byte>();
                Stopwatch sw = Stopwatch.StartNew();
                Stopwatch sw1 = Stopwatch.StartNew();

                while (sw1.ElapsedMilliseconds < timeout)
                {
                    bool b = eventRecv.WaitOne(5);  // 多线程接收数据
                    if (b == true)
                    {
                        int readBytes = sPort.BytesToRead;
                        // From the first signal on, the caller's timeout is replaced, so it only
                        // limits the wait for the reply to start. Example: timeout 2000 at 115200
                        // baud waits up to 2000 ms for the first bytes, then ends after 100 ms of
                        // silence or once rxlen bytes are held.
                        timeout = timeout1;
                        sw1.Restart();
                        if (readBytes > 0)
                        {
                            byte[] buff = new byte[readBytes];
                            sPort.Read(buff, 0, buff.Length);
                            rxdbuff.AddRange(buff);
                            if (rxdbuff.ToArray().Length >= rxlen)
                            {
                                break;
                            }
                        }
                    }
                }
                sw1.Stop();
                swTime.Stop();

                if (rxdbuff.Count > 0)
                {
                    rxd = rxdbuff.ToArray();
                    if (rxd != null && rxd.Length > 0)
                    {
                        Log($"<< Len: {rxd.Length} Bytes, Time: {swTime.ElapsedMilliseconds}ms");
                        RxLog = FirmwareFile.BytesToHexStr(rxd, " ", 256);
                        Log(RxLog);

                        return true;
                    }
                }
                else
                {
                    string? info1 = languageType == "zh-CN" ? "超时无数据返回!" : "No data returned after timeout!";
                    Log($"<< {info1}, Time: {swTime.ElapsedMilliseconds}ms");
                }
            }
            catch (Exception ex)
            {
                Log("SerialPort Recv Error! " + ex.Message);
            }

            return false;
        }


        /// <summary>
        /// Send followed by sPort_RecvEx. rxlen 0 returns true right after a successful send,
        /// whereas passing 0 straight to a receive method would fail. Every command except
        /// StartCalibration goes through here.
        /// </summary>
        public bool sPort_TxRx(byte[] txd, out byte[]? rxd, int rxlen = -1, int timeout = 1000)   // rxlen=0表示发完就立即返回，不需要等待返回数据
        {
            rxd = null;
            if (!sPort.IsOpen)
            {
                return false;
            }
            if (txd == null || txd.Length == 0)
            {
                return false;
            }

            if (!sPort_Send(txd))
            {
                return false;
            }

            if (rxlen == 0)         // 0字节表示的是发送命令过后，直接返回，不需要等待
            {
                return true;
            }

            if (sPort_RecvEx(out rxd, rxlen, timeout))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same as sPort_TxRx, but receives through sPort_Recv_Cal, where the full timeout keeps
        /// applying between chunks, so a reply split by pauses of up to timeout is still gathered;
        /// StartCalibration is its only caller.
        /// </summary>
        public bool sPort_TxRx_Cal(byte[] txd, out byte[]? rxd, int rxlen = -1, int timeout = 1000)   // rxlen=0表示发完就立即返回，不需要等待返回数据
        {
            rxd = null;
            if (!sPort.IsOpen)
            {
                return false;
            }
            if (txd == null || txd.Length == 0)
            {
                return false;
            }

            if (!sPort_Send(txd))
            {
                return false;
            }

            if (rxlen == 0)         // 0字节表示的是发送命令过后，直接返回，不需要等待
            {
                return true;
            }

            if (sPort_Recv_Cal(out rxd, rxlen, timeout))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only an exact 6-byte reply counts as success; a receive that returns more or fewer bytes
        /// fails the comparison.
        /// </summary>
        public bool Reset()
        {
            byte[] txd =
            {
                0xFF, 0x02, 0x00, 0x00,
                0x01,
            };

            if (sPort_TxRx(txd, out var rxd, 6, 1000))
            {
                if (rxd != null && rxd.SequenceEqual(new byte[] { 0xEE, 0x02, 0x00, 0x00, 0x00, 0xF0 }))
                {
                    Log("复位成功!");
                    return true;
                }
                else
                {
                    Log("复位失败!");
                }
            }
            return false;
        }

        public bool Init(out byte[]? data)
        {
            data = null;
            byte[] txd =
            {
                0xFF, 0x00, 0x00, 0x00,

                0xFF,
            };

            // rxlen 15 stops the loop once 15 bytes are held, but a larger final chunk makes the
            // array longer, and the Length == 15 test then rejects it.
            if (sPort_TxRx(txd, out var rxd, 15, 1000))
            {
                if (rxd != null && rxd.Length == 15)
                {
                    // The reply's length field must be 9, and those 9 payload bytes, starting at
                    // offset 5, are returned to the caller for EnterCalibrationMode.
                    if (rxd[0] == 0xEE && rxd[1] == 0x00 && rxd[2] == 0x00 && (UInt16)(rxd[4] << 8 | rxd[3]) == 0x0009 && CheckSum(rxd))
                    {
                        data = new byte[9];
                        // Copies payload bytes 5 through 13; byte 14 is the checksum already
                        // verified.
                        Array.Copy(rxd, 5, data, 0, 9);
                        Log("初始化成功!");
                        return true;
                    }
                    Log("初始化失败!");
                }
                else
                {
                    Log("初始化失败!");
                }
            }
            return false;
        }


        /// <summary>
        /// The frame is the 4-byte header, the caller's data unchanged, and a GetSum byte over
        /// both; a null data throws ArgumentNullException from AddRange. Two reply forms return
        /// true: status 0 with length 0 sets sta to 0, and status 1 with length 1 sets sta to the
        /// payload byte rxd[5]. A true result alone does not show which case occurred, so callers
        /// need sta, which stays -1 on every false return.
        /// </summary>
        public bool ConnectDUT(byte[] data, out int sta)
        {
            sta = -1;
            List<byte> txd = new List<byte>();

            txd.AddRange(
            new byte[]
            {
                0xFF, 0x01, 0x0A, 0x00,
            });
            txd.AddRange(data);

            txd.Add(GetSum(txd.ToArray()));

            if (sPort_TxRx(txd.ToArray(), out var rxd, 6, 2000))
            {
                if (rxd != null && rxd.Length >= 6)
                {
                    if (rxd[0] == 0xEE && rxd[1] == 0x01 && CheckSum(rxd))
                    {
                        if (rxd[2] == 0x00 && (UInt16)(rxd[4] << 8 | rxd[3]) == 0x0000)
                        {
                            sta = 0;
                            Log("连接DUT成功!");
                            return true;
                        }
                        else if (rxd[2] == 0x01 && (UInt16)(rxd[4] << 8 | rxd[3]) == 0x0001)
                        {
                            sta = rxd[5];

                            // Values other than 1, 2 or 3 are returned in sta without a log line.
                            switch (sta)
                            {
                                case 1:
                                    Log("Dongle已经处于连接状态!");
                                    break;
                                case 2:
                                    Log("Dongle连接DUT无反应从而超时!");
                                    break;
                                case 3:
                                    Log("Dongle异常断开!");
                                    break;
                                default:
                                    break;
                            }

                            return true;
                        }
                    }
                    else
                    {
                        Log("连接DUT失败!");
                    }
                }
                else
                {
                    Log("连接DUT失败!");
                }
            }
            return false;
        }

        /// <summary>
        /// The reply must be exactly 7 bytes with length field 1; rxd[5] holds the value read as
        /// signed, and rssi stays 0 on any failure.
        /// </summary>
        public bool GetRSSI(out sbyte rssi)
        {
            rssi = 0;
            byte[] txd =
            {
                0xFF, 0x03, 0x00, 0x00,

                0x02,
            };

            if (sPort_TxRx(txd, out var rxd, 7, 2000))
            {
                if (rxd != null && rxd.Length == 7)
                {
                    if (rxd[0] == 0xEE && rxd[1] == 0x03 && CheckSum(rxd) && rxd[2] == 0x00 && (UInt16)(rxd[4] << 8 | rxd[3]) == 0x0001)
                    {
                        rssi = GetSbyte(rxd[5]);
                        Log("获取RSSI成功! RSSI:" + rssi.ToString());
                        return true;
                    }
                    Log("获取RSSI失败!");
                }
                else
                {
                    Log("获取RSSI失败!");
                }
            }
            return false;
        }


        /// <summary>
        /// Expects two frames back to back in one reply: a fixed 6-byte frame that must match
        /// CalibrationRspHead exactly, then a 9-byte result frame. Both out values stay 0 on
        /// failure.
        /// </summary>
        public bool StartCalibration(out sbyte FreqOffsetParam, out short FreqOffset)
        {
            byte[] CalibrationRspHead = { 0xEE, 0x04, 0x00, 0x00, 0x00, 0xF2 };
            FreqOffsetParam = 0;
            FreqOffset = 0;
            byte[] txd =
            {
                0xFF, 0x04, 0x00, 0x00,

                0x03,
            };

            if (sPort_TxRx_Cal(txd, out var rxd, 15, 2000))
            {
                if (rxd != null && rxd.Length >= 15)
                {
                    if (CalibrationRspHead.SequenceEqual(rxd.Take(6).ToArray()))
                    {
                        // b is everything after the first frame; CheckSum treats the last byte of
                        // b as the checksum, so a reply longer than 15 bytes makes it check a
                        // later byte instead of b[8].
                        byte[] b = rxd.Skip(6).ToArray();

                        if (b[0] == 0xEE && b[1] == 0x04 && CheckSum(b) && b[2] == 0x00 && (UInt16)(b[4] << 8 | b[3]) == 0x0003)
                        {
                            // 打印频偏参数值 以及 频偏值
                            FreqOffsetParam = GetSbyte(b[5]);
                            // Little-endian signed value: b[6] is the low byte and b[7] the high.
                            // Example: 0x3C, 0x00 gives 60; 0xC4, 0xFF gives 0xFFC4, which as a
                            // short is -60.
                            FreqOffset = (short)(b[7] << 8 | b[6]);
                            Log("校准成功! 频偏参数:" + FreqOffsetParam.ToString() + " 频偏值:" + FreqOffset.ToString());

                            return true;
                        }
                        Log("1、开始校准失败!");
                    }
                    else
                    {
                        Log("2、开始校准失败!");
                    }
                }
                else
                {
                    Log("开始校准失败!");
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts either of two exact 7-byte replies; anything else, including a matching prefix
        /// followed by extra bytes, logs failure.
        /// </summary>
        public bool Disconnect()
        {
            byte[] txd =
            {
                0xFF, 0x05, 0x01, 0x00,
                0x15,
                0x1A,
            };

            // Both accepted replies are 7 bytes long.
            if (sPort_TxRx(txd, out var rxd, 7, 1000))
            {
                if (rxd != null)
                {
                    if (rxd.SequenceEqual(new byte[] { 0xEE, 0x05, 0x00, 0x01, 0x00, 0x16, 0x0A })
                        || rxd.SequenceEqual(new byte[] { 0xEE, 0x01, 0x1, 0x01, 0x00, 0x03, 0xF4 }))
                    {
                        Log("断开校准成功!");
                        return true;
                    }
                }
                Log("断开校准失败!");
            }
            return false;
        }


        /// <summary>
        /// 累加校验
        /// </summary>
        /// <param name="data">至少两个字符 表示数据长度 + 1个字符校验码 至少两个字符</param>
        /// <returns></returns>
        private bool CheckSum(byte[] data)
        {
            // Arrays shorter than 2 fail because they cannot hold data plus a checksum; otherwise
            // the sum of every byte except the last, cut to 8 bits, must equal the last byte.
            if (data == null || data.Length < 2)
            {
                return false;
            }

            // The 64-bit accumulator cannot overflow for any frame size used here; only its low 8
            // bits are compared, which is the same as summing modulo 256.
            UInt64 sum = 0;

            for (int i = 0; i < data.Length - 1; i++)
            {
                sum += data[i];
            }

            if ((byte)sum == data[data.Length - 1])
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Low byte of the plain sum, the value CheckSum expects as the last byte. Example: 0xFF +
        /// 0x02 + 0x00 + 0x00 = 0x101, giving 0x01.
        /// </summary>
        private byte GetSum(byte[] data)
        {
            UInt64 sum = 0;

            for (int i = 0; i < data.Length; i++)
            {
                sum += data[i];
            }

            return (byte)sum;
        }

        /// <summary>
        /// Two's-complement reinterpretation: 0x80 to 0xFF map to -128 to -1. Example: 0xB0 is 176,
        /// and 176 - 256 gives -80.
        /// </summary>
        private sbyte GetSbyte(byte val)
        {
            if (val > 0x7F)
            {
                return (sbyte)(val - 0x100);
            }
            else
            {
                return (sbyte)val;
            }
        }
    }
}
