/*
 * Runs one serial-port board operation (get ID, erase, download or read, chosen by cmdEvent) or a
 * calibration exchange for a numbered slot, and reports progress and results through events.
 * StartDownload checks the port and baud rate, reopens the port, logs the action and hands off to
 * a foreground thread running ThreadDownload, which calls Board.Run, closes the port and raises
 * OnDownLoadEnd, OnShowLog and OnSaveLog. Board's flash callback is turned into percentage log
 * lines. StartFreqCal instead runs on the caller's thread and returns the bytes read back.
 */
using Microsoft.Win32;
using System;
using BradeTor;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading;
using System.IO;
using System.IO.Ports;
using Newtonsoft.Json;

namespace WriteLineTest
{
    public class ucDownloadPort : UserControl
    {
        public int ucNO;
        public WorkOnBoards Board = new WorkOnBoards();
        public FreqOffsetCal FreqCal = new FreqOffsetCal();
        public string curPort = string.Empty;
        public string languageType = "zh-CN";
        public bool isLock = true;
        bool LastOpenSta;
        public int baudrate;
        public bool IsLockUI;
        /// <summary>
        /// Static brushes are shared by every instance and filled from Resources by the first
        /// constructor that finds each key.
        /// </summary>
        public static LinearGradientBrush brushRed;
        public static LinearGradientBrush brushGreen;
        public static LinearGradientBrush brushBlue;
        public static LinearGradientBrush brushGray;
        public CmdEvent cmdEvent;

        public ucDownloadPort()
        {
            if (brushRed == null)
            {
                brushRed = (LinearGradientBrush)this.Resources["ProgBarRed"];
            }
            if (brushGreen == null)
            {
                brushGreen = (LinearGradientBrush)this.Resources["ProgBarGreen"];
            }
            if (brushBlue == null)
            {
                brushBlue = (LinearGradientBrush)this.Resources["ProgBarBlue"];
            }
            if (brushGray == null)
            {
                brushGray = (LinearGradientBrush)this.Resources["ProgBarGray"];
            }
            Board.OnFlashProc += new WorkOnBoards.OnFlash(Board_OnFlashProc);
        }

        void Board_OnFlashProc(WorkOnBoards.OPSTA sta, string info, double value, double max)
        {
            // Clamps progress so the percentage stops at 100, e.g. value 120 with max 100 logs
            // "progress: 100.0%".
            value = value > max ? max : value;
            // RUN logs only the percentage; other states prefix the info text, e.g. FAIL with
            // 100/100 logs the failure text then " progress: 100.0%".
            if (sta == WorkOnBoards.OPSTA.RUN)
            {
                Log(string.Format("progress: {0:f1}%",(value / max) * 100.0d));
            }
            else
            {
                Log(info + string.Format(" progress: {0:f1}%", (value / max) * 100.0d));
            }
        }

        public delegate void DownLoadEnd(int Num, UCInformation info);
        public event DownLoadEnd OnDownLoadEnd;
        public delegate void PortChanged(int Num, string portName);
        public event PortChanged OnPortChanged;
        public delegate void GetNewMacAddr(int Num);
        public event GetNewMacAddr OnGetNewMacAddr;
        public delegate void SaveLog(string info, string filesName = "");
        public event SaveLog OnSaveLog;
        public delegate void ShowLog(string info);
        public event ShowLog OnShowLog;

        /// <summary>
        /// Also copies languageType into FreqCal, so set languageType before calling this.
        /// </summary>
        public void SetNO(int number)
        {
            ucNO = number;
            FreqCal.Language = languageType;
        }

        /// <summary>
        /// Forwards only to OnShowLog; with no subscriber the message is dropped.
        /// </summary>
        public void Log(string info)
        {
            if (OnShowLog != null)
            {
                OnShowLog(info);
            }
        }

        public void StartDownload()
        {
            string port = curPort;
            // Port names shorter than 3 characters, e.g. "" or "CO", are rejected; clearing
            // IsLockUI releases the UI.
            if (port.Length < 3 || baudrate <= 0)
            {
                IsLockUI = false;
                return;
            }
            // Closes any open handle first so Open always starts from a fresh port.
            if (Board.sPort.IsOpen)
            {
                Board.Close();
            }
            // The port opens at a fixed 115200; the baudrate field is only passed to Board.Run
            // later.
            if (!Board.Open(port, 115200))
            {
                string str = languageType == "zh-CN" ? $"{ucNO}#:{port} 串口打开失败！" : $"{ucNO}#:{port} Serial port opening failed!";
                Log(str);
                OnSaveLog?.Invoke(str);
                str = languageType == "zh-CN" ? "串口打开失败!" : "Serial port opening failed!";
                Board_OnFlashProc(WorkOnBoards.OPSTA.FAIL, str, 100,100);
                Board.downLoadSta = WorkOnBoards.OPSTA.FAIL;
                IsLockUI = false;
                return;
            }

            // Calibration state is reset before each operation.
            FreqCal.Reset();
            LastOpenSta = Board.sPort.IsOpen;
            if (!Board.sPort.IsOpen)
            {
                return;
            }
            string log = port+" ";
            switch (cmdEvent)
            {
                case CmdEvent.GETID:
                    log += languageType == "zh-CN" ? "获取ID！" : "Get ID...";
                    break;
                case CmdEvent.ERASE:
                    log += languageType == "zh-CN" ? "开始擦除！" : "Start erase...";
                    break;
                case CmdEvent.DOWNLOAD:
                    log += languageType == "zh-CN" ? "开始下载！" : "Start downloading!";
                    break;
                case CmdEvent.READ:
                    log += languageType == "zh-CN" ? "开始读数据！" : "Start reading Data!";
                    break;
            }
            Log(log);
            
            OnSaveLog?.Invoke(log);
            // A foreground thread keeps the process alive until the operation ends; every event
            // from ThreadDownload fires on this worker thread, so UI subscribers must marshal.
            Thread thread = new Thread(new ParameterizedThreadStart(ThreadDownload))
            {
                IsBackground = false
            };
            thread.Start(port);
        }

        public bool StartFreqCal(byte[] data, out byte[] DUTData)
        {
            DUTData = null;
            string port = curPort;
            // Unlike StartDownload, only a null or empty port name is rejected here.
            if (string.IsNullOrEmpty(port) || baudrate <= 0)
            {
                IsLockUI = false;
                return false;
            }
            if (Board.sPort.IsOpen)
            {
                Board.Close();
            }
            if (!Board.Open(port, 115200))
            {
                // On this failure path OnSaveLog is not raised, only the on-screen log.
                string str = languageType == "zh-CN" ? $"{ucNO}#:{port} 串口打开失败！" : $"{ucNO}#:{port} Serial port opening failed!";
                Log(str);
                str = languageType == "zh-CN" ? "串口打开失败!" : "Serial port opening failed!";
                Board_OnFlashProc(WorkOnBoards.OPSTA.FAIL, str, 100, 100);
                Board.downLoadSta = WorkOnBoards.OPSTA.FAIL;
                IsLockUI = false;
                return false;
            }
            this.Dispatcher.Invoke(new Action(delegate ()
            {
                LastOpenSta = Board.sPort.IsOpen;
            }));
            if (!Board.sPort.IsOpen)
            {
                return false;
            }
            Stopwatch watch = Stopwatch.StartNew();
            int ret = Board.EnterCalibrationMode(data, out DUTData);
            watch.Stop();
            // The port is closed after calibration whatever the result.
            Board.Close();
            this.Dispatcher.Invoke(new Action(delegate ()
            {
                IsLockUI = false;
            }));
            // Success needs both a zero return code and non-null DUTData.
            if (!(ret == 0 && DUTData != null))
            {
                return false;
            }
            return true;
        }

        private void ThreadDownload(object obj)
        {
            string port = (string)obj;
            string str = string.Empty;
            // Status is RUN while Board.Run executes, then set at the end from Run's result.
            Board.downLoadSta = WorkOnBoards.OPSTA.RUN;
            Stopwatch watch = Stopwatch.StartNew();
            // An empty string means success; any other text is the error message shown.
            string ret = Board.Run(baudrate);
            watch.Stop();
            Board.Close();
            // Cleared on the worker thread without the Dispatcher.
            IsLockUI = false;
            // Only Status is filled in before the result is passed to OnDownLoadEnd.
            UCInformation info = new UCInformation();
            str = port + " ";
            Board.downLoadSta = ret == string.Empty ? WorkOnBoards.OPSTA.OK : WorkOnBoards.OPSTA.FAIL;
            info.Status = (int)Board.downLoadSta;
            switch (cmdEvent)
            {
                case CmdEvent.GETID:
                    // X8 pads to eight hex digits, e.g. ROMID 0x1A2B prints as 0x00001A2B.
                    str += ret == string.Empty ? $" ROMID:0x{Board.ROMID:X8}, FlashSize:0x{Board.FlashSize:X8}, UID:{FirmwareFile.BytesToHexStr(Board.UID, " ", 16)}" : ret;
                    break;
                case CmdEvent.ERASE:
                    str += ret == string.Empty ? $" Erase successfully! " : $"Erase failed! "+ret;
                    break;
                case CmdEvent.DOWNLOAD:
                    str += ret == string.Empty ? $" Download successfully!  ROMID:0x{Board.ROMID:X8}, FlashSize:0x{Board.FlashSize:X8}, UID:{FirmwareFile.BytesToHexStr(Board.UID, " ", 16)}" : $"Download failed! "+ret;
                    break;
                case CmdEvent.READ:
                    str += ret == string.Empty ? $" Reading data successfully!  Path:"+Board.readFileName+" " : $"Reading data failed! " + ret;
                    break;
            }
            
            // OnDownLoadEnd fires before the log lines are shown or saved.
            OnDownLoadEnd?.Invoke(ucNO, info);
            Log(str);
            OnSaveLog?.Invoke(str);
            // On success the message gets elapsed seconds, e.g. 2350 ms gives " 2.4sec"; a null
            // ret counts as failure and shows an empty message.
            Board_OnFlashProc(Board.downLoadSta, ret == string.Empty ? str + $" {watch.ElapsedMilliseconds / 1000.0:f1}sec" : ret ?? "", 100, 100);
            GC.Collect();
        }
        
    }
}
