/*
 * Runs one frequency-offset calibration of a device under test through a dongle on a serial port,
 * and exposes the results as bound strings and pass/fail brushes. Start stores the limits, clears
 * the display, opens the port and runs the steps in a fixed order: dongle init, entering
 * calibration mode, connecting, reading RSSI and calibrating. The && chain stops at the first step
 * that fails. Disconnect and Close run whatever the outcome. Each step writes a numbered line to
 * the console in Chinese or English, depending on Language.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Windows;
using System.Windows.Media;

namespace WriteLineTest {
    public class FreqOffsetCal : ViewModeBase {
        int Num;
        public ucDownloadPort ucDown;
        public byte[] dongleMac;
        public byte[] DUTMac;
        /// <summary>
        /// Dongle is static, so every instance drives the same board. Each Start opens it and
        /// closes it again before returning.
        /// </summary>
        public static DongleBoards Dongle = new DongleBoards();

        /// <summary>
        /// rssi keeps the last reading from GetRSSI, and Calibration reuses it for the final pass
        /// check.
        /// </summary>
        public sbyte MinRSSI, MaxRSSI, rssi;
        public int MaxFreqOffset;

        private string _freqOffsetParam;
        public string freqOffsetParam {
            get { return _freqOffsetParam; }
            set {
                base.SetValue(ref _freqOffsetParam, value, nameof(freqOffsetParam));
            }
        }
        private string _freqOffsetValue;
        public string freqOffsetValue {
            get { return _freqOffsetValue; }
            set {
                base.SetValue(ref _freqOffsetValue, value, nameof(freqOffsetValue));
            }
        }

        private string _RSSI;
        public string RSSI {
            get { return _RSSI; }
            set {
                base.SetValue(ref _RSSI, value, nameof(RSSI));
            }
        }
        private Brush _IsOK_RSSI;
        public Brush IsOK_RSSI {
            get { return _IsOK_RSSI; }
            set {
                base.SetValue(ref _IsOK_RSSI, value, nameof(IsOK_RSSI));
            }
        }

        private Brush _IsOK_Value;
        public Brush IsOK_Value {
            get { return _IsOK_Value; }
            set {
                base.SetValue(ref _IsOK_Value, value, nameof(IsOK_Value));
            }
        }

        public string Language = "zh-CN";

        void Log(string msg) {
            Console.WriteLine(msg);
        }
        /// <summary>
        /// Makes up to three attempts. After each failure it resets the dongle and waits 200 ms;
        /// the loop continues whatever Reset returns.
        /// </summary>
        bool Init() {
            for (int i = 0; i < 3; i++) {
                bool b = Dongle.Init(out dongleMac);
                string Message = Language == "zh-CN" ? $"{Num}# 1、{(b ? "初始化成功" : "初始化失败")}" : $"{Num}# 1、{(b ? "Initialized successfully" : "initialization failed")}";
                Log(Message);
                if (!b) {
                    b = Dongle.Reset();
                    Task.Delay(200).Wait();
                }
                else {
                    return true;
                }
            }
            return false;
        }
        bool GetDUT() {
            // dongleMac from Init is passed to the download port, which fills DUTMac.
            bool ok = ucDown.StartFreqCal(dongleMac, out DUTMac);
            string Message = Language == "zh-CN" ? $"{Num}# 2、{(ok ? "进入校准模式成功" : "进入校准模式失败")}" : $"{Num}# 2、{(ok ? "Successfully entered calibration mode" : "Failed to enter calibration mode")}";
            Log(Message);
            return ok;
        }
        bool ConnectDUT() {
            bool ok = false;
            string msg = "";
            int status = 0;
            for (int i = 0; i < 3; i++) {
                // The first byte of DUTMac is skipped before connecting. An attempt counts as
                // success only when ok is true and status is 0; status 2 or 3 replaces the log
                // line with a fixed message.
                ok = Dongle.ConnectDUT(DUTMac.Skip(1).ToArray(), out status);
                msg = Language == "zh-CN" ? $"{Num}# 3、{(ok ? "连接DUT成功" : "连接DUT失败")}" : $"{Num}# 3、{(ok ? "Successfully connected to DUT" : "Failed to connect to DUT")}";
                if (status == 2) msg = "3、连接 DUT 无反应从而超时";
                if (status == 3) msg = "3、异常断开";
                Log(msg);
                if (ok && status == 0) return true;
            }
            return false;
        }
        bool GetRSSI() {
            bool ok = false;
            string msg = "";
            for (int i = 0; i < 3; i++) {
                // RSSI is cleared on each attempt, so after three failed reads it stays empty.
                RSSI = "";
                ok = Dongle.GetRSSI(out rssi);
                msg = Language == "zh-CN" ? $"{Num}# 4、{(ok ? "获取RSSI成功" : "获取RSSI失败")} {(ok ? "RSSI:" + rssi : "")}" : $"{Num}# 4、{(ok ? "Successfully obtained RSSI" : "Failed to obtain RSSI")} {(ok ? "RSSI:" + rssi : "")}";
                Log(msg);
                if (ok) {
                    RSSI = rssi.ToString();
                    // The limits are inclusive: with a range of -60..-20, a reading of -45 gives
                    // green and -70 gives red. An out-of-range reading still returns true here,
                    // and Calibration applies the range again.
                    IsOK_RSSI = rssi >= MinRSSI && rssi <= MaxRSSI ? ucDownloadPort.brushGreen : ucDownloadPort.brushRed;
                    Task.Delay(100).Wait();
                    return true;
                }
            }
            return false;
        }
        bool Calibration() {
            bool ok = false;
            string msg = "";
            sbyte param = 0;
            short offset = 0;
            // Up to three attempts, stopping at the first success; the outcome is logged once
            // after the loop.
            for (int i = 0; i < 3; i++) {
                ok = Dongle.StartCalibration(out param, out offset);
                if (ok) break;
            }
            msg = Language == "zh-CN" ? $"{Num}# 5、{(ok ? "获取校准参数成功" : "获取校准参数失败")} {(ok ? "freqOffsetParam:" + param + ", freqOffset:" + offset : "")}" : $"{Num}# 5、{(ok ? "Successfully obtained calibration parameters" : "Failed to obtain calibration parameters")} {(ok ? "freqOffsetParam:" + param + ", freqOffset:" + offset : "")}";
            Log(msg);
            if (!ok) return false;
            freqOffsetParam = param.ToString();
            freqOffsetValue = offset.ToString();
            // The offset passes when its absolute value is within MaxFreqOffset: with a limit of
            // 10, -8 gives green and 12 gives red. Overall success needs both this and the RSSI
            // range.
            IsOK_Value = Math.Abs(offset) <= MaxFreqOffset ? ucDownloadPort.brushGreen : ucDownloadPort.brushRed;
            IsOK_RSSI = rssi >= MinRSSI && rssi <= MaxRSSI ? ucDownloadPort.brushGreen : ucDownloadPort.brushRed;
            if (rssi >= MinRSSI && rssi <= MaxRSSI && Math.Abs(offset) <= MaxFreqOffset) {
                msg = (Language == "zh-CN" ? $"{Num}# 校准成功！" : $"{Num}# Calibration Successful！") + $"FO Param:{freqOffsetParam}, FO:{freqOffsetValue},RSSI:{RSSI}";
                Log(msg);
                return true;
            }
            else {
                msg = (Language == "zh-CN" ? $"{Num}# 校准失败！" : $"{Num}# Calibration Failed！") + $"FO Param:{freqOffsetParam}, FO:{freqOffsetValue},RSSI:{RSSI}";
                Log(msg);
                return false;
            }

        }

        bool Disconnect() {
            bool ok = Dongle.Disconnect();
            string Message = Language == "zh-CN" ? $"{Num}# 6、{(ok ? "断开校准成功" : "断开校准失败")}" : $"{Num}# 6、{(ok ? "Disconnect calibration successful" : "Disconnect calibration failed")}";
            Log(Message);
            return ok;
        }

        /// <summary>
        /// Clears the displayed values; null brushes leave the indicators uncoloured.
        /// </summary>
        public void Reset() {
            freqOffsetParam = "";
            freqOffsetValue = "";
            RSSI = "";
            IsOK_Value = null;
            IsOK_RSSI = null;
        }
        public bool Start(ucDownloadPort uc, string sport, sbyte min_rssi, sbyte max_rssi, int max_freqoffset) {
            bool result = false;
            ucDown = uc;
            Num = ucDown.ucNO;
            MinRSSI = min_rssi;
            MaxRSSI = max_rssi;
            MaxFreqOffset = max_freqoffset;

            Reset();
            // The parameter shows "-" until Calibration writes the measured value.
            freqOffsetParam = "-";
            // The port opens at 115200 baud, with a 10 ms pause before the first command.
            Dongle.Open(sport, 115200);
            Task.Delay(10).Wait();
            // Once dongleMac has been set by an earlier run on this instance, Init is skipped.
            if (dongleMac != null || Init()) {
                if (GetDUT() && ConnectDUT() && GetRSSI() && Calibration()) {
                    result = true;
                }
            }
            // Disconnect is attempted even after an earlier step failed, and its result does not
            // affect the returned value.
            Disconnect();
            Dongle.Close();
            return result;
        }
    }
}
