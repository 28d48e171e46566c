/*
 * Runs a frequency-offset calibration of one device under test through a shared dongle and a
 * download-port control, and exposes the results as bindable strings and brushes. Start stores the
 * limits, clears old results and opens the dongle port. It then runs Init, GetDUT, ConnectDUT,
 * GetRSSI and Calibration in that order and always disconnects and closes at the end. Each step
 * logs a message numbered by step and prefixed with the port number, in Chinese or English by
 * Language. The RSSI and the offset are checked against inclusive limits, and the outcome is shown
 * as a green or red brush.
 */
using BradeTor;
using CylaTo;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using DongleBoards = WriteLineTest.DongleBoards;

namespace GalmeTec
{
    public class FreqOffsetCal : ViewModeBase
    {
        /// <summary>
        /// Set by Start; GetDUT uses it to put the device into calibration mode and to obtain
        /// DUTMac.
        /// </summary>
        public ucDownloadPort ucDown;
        /// <summary>
        /// Static: all instances share one dongle, so Start opens and closes the same port for
        /// every caller.
        /// </summary>
        public static DongleBoards Dongle = new DongleBoards();
        /// <summary>
        /// Copied from ucDown.ucNO in Start; it prefixes every log line, e.g. 3 gives "3# 1、...".
        /// </summary>
        private int Num = 0;
        /// <summary>
        /// dongleMac is filled by Init and kept after Close, so it persists across Start calls on
        /// this instance. DUTMac is filled by GetDUT, and ConnectDUT reads it only after GetDUT
        /// returned true.
        /// </summary>
        public byte[] dongleMac, DUTMac;
        /// <summary>
        /// rssi holds the last good reading from GetRSSI, and Calibration reads it again. MinRSSI
        /// and MaxRSSI are set on each Start.
        /// </summary>
        public sbyte MinRSSI, MaxRSSI, rssi;
        public int MaxFreqOffset = 0;

        private String _freqOffsetParam;
        public string freqOffsetParam
        {
            get { return _freqOffsetParam; }
            set { this.SetValue(ref _freqOffsetParam, value); }
        }

        private String _freqOffsetValue;
        public string freqOffsetValue
        {
            get { return _freqOffsetValue; }
            set { this.SetValue(ref _freqOffsetValue, value); }
        }
        private String _RSSI;
        public string RSSI
        {
            get { return _RSSI; }
            set { this.SetValue(ref _RSSI, value); }
        }

        private System.Windows.Media.Brush _IsOK_RSSI;
        public System.Windows.Media.Brush IsOK_RSSI
        {
            get { return _IsOK_RSSI; }
            set { this.SetValue(ref _IsOK_RSSI, value); }
        }

        private System.Windows.Media.Brush _IsOK_Value;
        public System.Windows.Media.Brush IsOK_Value
        {
            get { return _IsOK_Value; }
            set { this.SetValue(ref _IsOK_Value, value); }
        }

        /// <summary>
        /// Any value other than "zh-CN" gives English messages. The err 2 and err 3 messages in
        /// ConnectDUT are in Chinese whatever this is set to.
        /// </summary>
        public String Language = "zh-CN";
        public FreqOffsetCal()
        {
        }

        /// <summary>
        /// Messages go to the console only; the bound properties carry the results shown in the
        /// view.
        /// </summary>
        private void Log(String msg)
        {
            Console.WriteLine(msg);
        }
        private bool Init()
        {
            for (int i = 0; i < 3; i++)
            {
                // Up to three tries, with a reset and a 200 ms wait after each failure.
                bool rlt = Dongle.Init(out dongleMac);
                string msg_init = Language == "zh-CN" ? $"{Num}# 1、{(rlt ? "初始化成功" : "初始化失败")}" : $"{Num}# 1、{(rlt ? "Initialized successfully" : "initialization failed")}";
                Log($"{msg_init}");
                if (!rlt)
                {
                    rlt = Dongle.Reset();
                    Task.Delay(200).Wait();
                }
                else { return true; }
            }
            return false;
        }
        private bool GetDUT()
        {
            // Only one try, unlike the steps that follow; a false result stops Start before
            // ConnectDUT.
            bool result = ucDown.StartFreqCal(dongleMac, out DUTMac);
            string msg_getDUT = Language == "zh-CN" ? $"{Num}# 2、{(result ? "进入校准模式成功" : "进入校准模式失败")}" : $"{Num}# 2、{(result ? "Successfully entered calibration mode" : "Failed to enter calibration mode")}";
            Log($"{msg_getDUT}");
            return result;
        }
        private bool ConnectDUT()
        {
            bool rlt = false;
            string msg_conn;
            int err = 0;
            for (int i = 0; i < 3; i++)
            {
                // The first byte of the DUT MAC is skipped before connecting.
                rlt = Dongle.ConnectDUT(DUTMac.Skip(1).ToArray(), out err);
                msg_conn = Language == "zh-CN" ? $"{Num}# 3、{(rlt ? "连接DUT成功" : "连接DUT失败")}" : $"{Num}# 3、{(rlt ? "Successfully connected to DUT" : "Failed to connect to DUT")}";
                // err 2 and 3 replace the message and drop the port number prefix.
                if (err == 2)
                {
                    msg_conn = "3、连接 DUT 无反应从而超时";
                }
                else if (err == 3)
                {
                    msg_conn = "3、异常断开";
                }
                Log($"{msg_conn}");
                // Success needs both a true result and err 0.
                if (rlt && err == 0) return true;
            }
            return false;
        }
        private bool GetRSSI()
        {
            bool rlt = false, isok;
            string msg_rssi;
            for (int i = 0; i < 3; i++)
            {
                // Cleared before each try, so the displayed value stays empty if all three tries
                // fail.
                RSSI = "";
                rlt = Dongle.GetRSSI(out rssi);
                msg_rssi = Language == "zh-CN" ? $"{Num}# 4、{(rlt ? "获取RSSI成功" : "获取RSSI失败")} {(rlt ? "RSSI:" + rssi : "")}" : $"{Num}# 4、{(rlt ? "Successfully obtained RSSI" : "Failed to obtain RSSI")} {(rlt ? "RSSI:" + rssi : "")}";
                Log($"{msg_rssi}");
                if (rlt)
                {
                    RSSI = rssi.ToString();
                    // The limits are inclusive: with min -60 and max -20, -60 passes and -61
                    // fails.
                    IsOK_RSSI = (rssi >= MinRSSI && rssi <= MaxRSSI) ? ucDownloadPort.brushGreen : ucDownloadPort.brushRed;
                    // A 100 ms pause after a good reading, before Start moves on to Calibration.
                    Task.Delay(100).Wait();

                    return true;
                }
            }
            return false;
        }
        private bool Calibration()
        {
            bool rlt = false;
            string msg_cal;
            sbyte param = 0;
            short freqOffset = 0;

            for (int i = 0; i < 3; i++)
            {
                // Up to three tries; the loop exits on the first success.
                rlt = Dongle.StartCalibration(out param, out freqOffset);
                if (rlt)
                {
                    break;
                }
            }
            msg_cal = Language == "zh-CN" ? $"{Num}# 5、{(rlt ? "获取校准参数成功" : "获取校准参数失败")} {(rlt ? "freqOffsetParam:" + param + ", freqOffset:" + freqOffset : "")}" : $"{Num}# 5、{(rlt ? "Successfully obtained calibration parameters" : "Failed to obtain calibration parameters")} {(rlt ? "freqOffsetParam:" + param + ", freqOffset:" + freqOffset : "")}";
            Log($"{msg_cal}");
            if (!rlt)
            {
                return rlt;
            }
            // Set only when StartCalibration succeeded; otherwise freqOffsetParam keeps the "-"
            // that Start wrote.
            freqOffsetParam = param.ToString();
            freqOffsetValue = freqOffset.ToString();
            // The offset passes when its absolute value is within MaxFreqOffset, e.g. max 10
            // accepts -10..10.
            IsOK_Value = (Math.Abs(freqOffset) <= MaxFreqOffset) ? ucDownloadPort.brushGreen : ucDownloadPort.brushRed;
            // Re-evaluated here because the RSSI colour is set again for this result.
            IsOK_RSSI = (rssi >= MinRSSI && rssi <= MaxRSSI) ? ucDownloadPort.brushGreen : ucDownloadPort.brushRed;
            // The overall result needs both limits to pass. A false return here means the dongle
            // answered but a value was out of range.
            if (rssi >= MinRSSI && rssi <= MaxRSSI && Math.Abs(freqOffset) <= MaxFreqOffset)
            {
                string msg = Language == "zh-CN" ? $"{Num}# 校准成功！" : $"{Num}# Calibration Successful！";
                msg_cal = msg + $"FO Param:{freqOffsetParam}, FO:{freqOffsetValue},RSSI:{RSSI}";
                Log($"{msg_cal}");
                return true;
            }
            else
            {
                string msg = Language == "zh-CN" ? $"{Num}# 校准失败！" : $"{Num}# Calibration Failed！";
                msg_cal = msg + $"FO Param:{freqOffsetParam}, FO:{freqOffsetValue},RSSI:{RSSI}";
                Log($"{msg_cal}");
                return false;
            }
        }
        private bool Disconnect()
        {
            bool result = Dongle.Disconnect();
            string msg_disc = Language == "zh-CN" ? $"{Num}# 6、{(result ? "断开校准成功" : "断开校准失败")}" : $"{Num}# 6、{(result ? "Disconnect calibration successful" : "Disconnect calibration failed")}";

            Log($"{msg_disc}");
            return result;
        }
        /// <summary>
        /// Null brushes remove the colour, and empty strings clear the shown values; Start calls
        /// this before each run.
        /// </summary>
        public void Reset()
        {
            freqOffsetParam = "";
            freqOffsetValue = "";
            RSSI = "";
            IsOK_Value = null;
            IsOK_RSSI = null;
        }
        /// <summary>
        /// Returns true only when every step succeeded and both RSSI and offset are within limits.
        /// min_rssi and max_rssi bound the RSSI inclusively, and max_freqoffset bounds the absolute
        /// offset.
        /// </summary>
        public bool Start(ucDownloadPort uc,string sport,sbyte min_rssi, sbyte max_rssi, int max_freqoffset)
        {
            bool rlt = false;
            ucDown = uc;
            Num = ucDown.ucNO;
            MinRSSI = min_rssi;
            MaxRSSI = max_rssi;
            MaxFreqOffset = max_freqoffset;
            Reset();
            // "-" marks a run in progress and remains if the run stops before Calibration fills in
            // a value.
            freqOffsetParam = "-";
            // The port opens at 115200 baud, and a 10 ms wait comes before the first dongle
            // command.
            Dongle.Open(sport, 115200);
            Task.Delay(10).Wait();
            // Init runs only when no dongle MAC is cached, so after one successful Init later runs
            // skip it.
            if ((dongleMac != null) || (Init()))
            {
                // Short-circuit order: each step runs only when the previous one succeeded.
                if (GetDUT() && ConnectDUT() && GetRSSI() && Calibration()) rlt = true;

            }
            // Disconnect and Close always run, whatever the result.
            Disconnect();
            Dongle.Close();
            return rlt;
        }
    }
}
