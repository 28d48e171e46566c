/*
 * Represents one serial download slot: it owns a board and a calibration object, shows their
 * progress, and reports to its host through events. StartDownload checks the slot's address, opens
 * the port at 115200 and runs Board.Run on a foreground thread. When that ends, the result is
 * packed into a UCInformation on the UI thread and raised through OnDownLoadEnd. StartFreqCal
 * reopens the same port for calibration. Progress from worker threads reaches the controls through
 * the Dispatcher.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.IO.Ports;

using CylaTo;
using GalmeTec;
using UCInformation = WriteLineTest.UCInformation;

namespace BradeTor
{
    /// <summary>
    /// ucDownloadPort.xaml 的交互逻辑
    /// </summary>
    public partial class ucDownloadPort : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// 1-based slot number set by SetNO. The host uses it to index its lists, and every event
        /// carries it.
        /// </summary>
        public int ucNO = 0;
        bool LastOpenSta = false;
        /// <summary>
        /// Rate passed to Board.Run. StartDownload and StartFreqCal open the port itself at 115200.
        /// </summary>
        public int baudrate = 0;
        /// <summary>
        /// True while the slot is busy. The host's batch timer waits until every slot has cleared
        /// it.
        /// </summary>
        public bool IsLockUI = false;
        public static LinearGradientBrush brushRed;
        public static LinearGradientBrush brushGreen;
        public static LinearGradientBrush brushBlue;
        public static LinearGradientBrush brushGray;
        /// <summary>
        /// The slot's board. The host reads and writes its address, status and serial port
        /// directly.
        /// </summary>
        public WorkOnBoards Board = new WorkOnBoards();
        public FreqOffsetCal FreqCal = new FreqOffsetCal();
        public string curPort = string.Empty;
        public string languageType = "zh-CN";
        /// <summary>
        /// Copied from the window's lock by the host. While it is set, the port box stays disabled.
        /// </summary>
        public bool isLock = true;
        public ucDownloadPort()
        {
            InitializeComponent();

            // The brushes are static, so the first slot created loads them from its resources and
            // every later slot reuses them.
            if (brushRed == null) brushRed = (LinearGradientBrush)this.Resources["ProgBarRed"];
            if (brushGreen == null) brushGreen = (LinearGradientBrush)this.Resources["ProgBarGreen"];
            if (brushBlue == null) brushBlue = (LinearGradientBrush)this.Resources["ProgBarBlue"];
            if (brushGray == null) brushGray = (LinearGradientBrush)this.Resources["ProgBarGray"];

            // Board progress may arrive on the download thread, so Board_OnFlashProc marshals it
            // to the UI thread.
            Board.OnFlashProc += Board_OnFlashProc;
            btnLog.Visibility = Visibility.Visible;
            this.txbMacAddr.Visibility = Visibility.Collapsed;
        }

        public delegate void GetNewMacAddr(int Num);
        public event GetNewMacAddr OnGetNewMacAddr;
        public delegate void DownLoadEnd(int Num, UCInformation info);
        public event DownLoadEnd OnDownLoadEnd;
        public delegate void PortChanged(int Num, string portName);
        public event PortChanged OnPortChanged;
        public delegate void SaveLog(string info, string filesName = "");
        public event SaveLog OnSaveLog;
        public delegate void ShowLog(string info);
        public event ShowLog OnShowLog;
        public void SetNO(int number) 
        {
            // Besides the label, SetNO sets the calibration language and binds the calibration
            // grid to FreqCal, so its values appear once calibration fills them.
            ucNO = number;
            labNo.Content = languageType == "zh-CN"?(number.ToString() + "# 端口"):(number.ToString() + "# Port");
            FreqCal.Language = languageType;
            this.grdFreq.DataContext = this.FreqCal;
        }
        public void Log(string info) 
        {
            // Sends the text to the host's shared log list, not to the board's own log.
            if (OnShowLog != null)
            {
                OnShowLog(info);
            }
        }
        public void Board_OnFlashProc(WorkOnBoards.OPSTA sta, string info, double value, double max)
        {
            try
            {
                // The update is invoked synchronously, so the bar shows each step in order. Any
                // exception is ignored.
                this.Dispatcher.Invoke(() =>
                {
                    LinearGradientBrush brush = brushBlue;
                    if (sta == WorkOnBoards.OPSTA.OK)
                    {
                        brush = brushGreen;
                    }
                    else if (sta == WorkOnBoards.OPSTA.FAIL)
                    {
                        brush = brushRed;
                    }

                    if (sta == WorkOnBoards.OPSTA.FAIL)
                    {
                        txbStatus.Text = info;
                    }
                    else
                    {
                        // Steps that are not failures show a percentage: value 50 of max 200 shows
                        // 25.0%.
                        txbStatus.Text = info + $"  {(value / max) * 100:f1}%";
                    }
                    prbStatus.Value = value;
                    prbStatus.Maximum = max;
                    prbStatus.Foreground = brush;
                } );
            }
            catch (Exception)
            {

            }

        }
        private void cboPorts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made before the control has loaded, such as the first RefreshPort
            // from Init, are not reported.
            if (!this.IsLoaded)
            {
                return;
            }
            if (cboPorts.SelectedValue is string port)
            {
                curPort = port;
                if (OnPortChanged != null)
                {
                    OnPortChanged(ucNO, port);
                }
            }
        }

        private void btnLog_Click(object sender, RoutedEventArgs e)
        {
            // Shows the board's own send and receive log in an owned, non-modal window.
            ucCommLog uc = new ucCommLog();
            uc.lsbLog.ItemsSource = this.Board.lsLog;
            var win = new Window
            {
                Title = languageType == "zh-CN"? ((ucNO.ToString()) + "# " + curPort + " 收发日志"):((ucNO.ToString()) + "# " + curPort + " Rx And Tx Logs"),
                Owner = Window.GetWindow(this),
            };
            win.Content = uc;
            win.Width = 400;
            win.Height = 500;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            win.Show();
        }
        bool isSingleDownload = false;//用于标记当前下载是普通下载,触发更新mac地址
        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            // A manual click in MAC mode asks the host for a fresh address first. A batch start
            // skips this, because the host has already assigned one.
            if (WorkOnBoards.isMacAddr)
            {
                isSingleDownload = true;
            }
            StartDownload();
        }
        public void StartDownload()
        {
            string port = cboPorts.SelectedItem as string;
            // Without a port or a rate, the slot only clears IsLockUI, so the batch does not wait
            // for it.
            if (port == null || baudrate <= 0)
            {
                IsLockUI = false;
                return;
            }
            if (WorkOnBoards.isMacAddr)
            {
                if (isSingleDownload)//mac地址模式下，单独下载更新新地址
                {
                    isSingleDownload = false;
                    OnGetNewMacAddr?.Invoke(ucNO);
                }
                // Six zero bytes mean the host had no free address. The slot fails without
                // starting a download and without raising OnDownLoadEnd, so no counter changes.
                if (Board.bluetoothAddrInfo.SequenceEqual(new byte[6]))
                {
                    string msg = languageType == "zh-CN" ? "已无可用mac地址" : "No available MAC address";
                    Board_OnFlashProc(WorkOnBoards.OPSTA.FAIL, msg, 100, 100);
                    if (Board.sPort.IsOpen)
                    {
                        Board.Close();
                    }
                    this.IsLockUI = false;
                    this.cboPorts.IsEnabled = !(Board.sPort.IsOpen || isLock);
                    this.btnDownload.IsEnabled = !Board.sPort.IsOpen;
                    this.txbMacAddr.Text = FirmwareFile.BytesToHexStr(Board.bluetoothAddrInfo, ":", 16);
                    msg = ((ucNO).ToString()) + "#:" + port + " " + "MAC:"+FirmwareFile.BytesToHexStr(Board.bluetoothAddrInfo, ":", 16) +" "+ msg;
                    Log(msg);
                    this.OnSaveLog?.Invoke(msg);
                    return;
                }
            }
            else
            {
                Board.bluetoothAddrInfo = new byte[6] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
            }
            this.txbMacAddr.Text = FirmwareFile.BytesToHexStr(Board.bluetoothAddrInfo, ":", 16);
            var info = ((ucNO.ToString()) + "#:" + port + " " + "MAC:" + FirmwareFile.BytesToHexStr(Board.bluetoothAddrInfo, ":", 16) + " " + (languageType == "zh-CN" ? "开始下载！" : "Start downloading!"));
            Log(info);
            this.OnSaveLog?.Invoke(info);

            // A call while the port is open closes it, and the IsOpen check after FreqCal.Reset
            // then returns without starting a download.
            if (Board.sPort.IsOpen)
            {
                Board.Close();
            }
            else
            {
                // The port is opened at 115200, and the configured rate goes to Board.Run.
                if (!Board.Open(port, 115200))
                {
                    string msg = languageType == "zh-CN" ? (ucNO + "#:" + port + " 串口打开失败！") : (ucNO + "#:" + port + " Serial port opening failed!");
                    Log(msg);
                    OnSaveLog?.Invoke(msg);
                    msg = languageType == "zh-CN" ? "串口打开失败!" : "Serial port opening failed!";
                    Board_OnFlashProc(WorkOnBoards.OPSTA.FAIL, msg, 100, 100);
                    // An open failure marks the slot FAIL directly. No result is queued, so the
                    // counters and the database stay as they were.
                    Board.downLoadSta = WorkOnBoards.OPSTA.FAIL;
                    IsLockUI = false;
                    return;
                }
            }
            FreqCal.Reset();
            this.btnDownload.IsEnabled = !Board.sPort.IsOpen;
            this.cboPorts.IsEnabled = !(Board.sPort.IsOpen || isLock);
            LastOpenSta = Board.sPort.IsOpen;
            if (!Board.sPort.IsOpen)
            {
                return;
            }
            ParameterizedThreadStart pts = new ParameterizedThreadStart(ThreadDownload);
            // A foreground thread keeps the process alive until the download ends.
            Thread thrd = new Thread(pts) { IsBackground = false };
            thrd.Start(port);

        }

        /// <summary>
        /// Reopens the slot's port, runs EnterCalibrationMode and closes the port again. Returns
        /// true only when that call returns 0 with data. The controls are updated through the
        /// Dispatcher, so the method can run off the UI thread.
        /// </summary>
        public bool StartFreqCal(byte[] data, out byte[] DUTData)
        {
            DUTData = null;
            var port = this.curPort;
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
                string msg = languageType == "zh-CN" ? (ucNO + "#:" + port + " 串口打开失败！") : (ucNO + "#:" + port + " Serial port opening failed!");
                Log(msg);
                msg = languageType == "zh-CN" ? "串口打开失败!" : "Serial port opening failed!";
                Board_OnFlashProc(WorkOnBoards.OPSTA.FAIL, msg, 100, 100);
                Board.downLoadSta = WorkOnBoards.OPSTA.FAIL;
                IsLockUI = false;
                return false;
            }

            this.Dispatcher.Invoke(() =>
            {
                this.btnDownload.IsEnabled = !Board.sPort.IsOpen;
                this.cboPorts.IsEnabled = !(Board.sPort.IsOpen || isLock);
                LastOpenSta = Board.sPort.IsOpen;
            });
            if (!Board.sPort.IsOpen)
                return false;
            var res = Board.EnterCalibrationMode(data, out DUTData);
            Board.Close();
            this.Dispatcher.Invoke(() =>
            {
                this.IsLockUI = false;
                this.cboPorts.IsEnabled = !(Board.sPort.IsOpen || isLock);
                this.btnDownload.IsEnabled = !Board.sPort.IsOpen;
            });
                
            if(res != 0 || DUTData == null)
            {
                return false;
            }
            return true;
        }
        private void ThreadDownload(object obj)
        {
            string portname = (string)obj;
            Stopwatch sw = Stopwatch.StartNew();
            // RUN stops btnDownload_Click in the host from restarting this slot in a new batch.
            Board.downLoadSta = WorkOnBoards.OPSTA.RUN;
            var res = Board.Run(baudrate);
            sw.Stop();
            Board.Close();

            // The result is built and reported on the UI thread. The host queues it and records it
            // on a later tick.
            this.Dispatcher.Invoke(() =>
            {
                this.IsLockUI = false;
                this.cboPorts.IsEnabled = !(Board.sPort.IsOpen || isLock);
                this.btnDownload.IsEnabled = !Board.sPort.IsOpen;
                UCInformation info = new UCInformation();
                info.MacAddr = Board.bluetoothAddrInfo;
                info.IsSetMacAddr = WorkOnBoards.isMacAddr;
                info.No = ucNO;
                // An empty string from Run means success and gives Status OK; any other value,
                // including null, is a failure with Status FAIL.
                if (res == string.Empty)
                {
                    info.LogMsg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": " + ucNO + "#:" + portname + " " + "蓝牙地址:" + FirmwareFile.BytesToHexStr(Board.bluetoothAddrInfo, ":", 16) + " " + "下载成功！";
                    info.Status = (int)WorkOnBoards.OPSTA.OK;
                    // The elapsed time is shown to one decimal: 12340 ms shows 12.3sec.
                    info.ProcMsg = $"下载成功！{sw.ElapsedMilliseconds / 1000.0:f1}sec";
                    this.txbMacAddr.Text = FirmwareFile.BytesToHexStr(Board.bluetoothAddrInfo, ":", 16);
                }
                else
                {
                    info.LogMsg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": " + ucNO + "#:" + portname + " " + "蓝牙地址:" + FirmwareFile.BytesToHexStr(Board.bluetoothAddrInfo, ":", 16) + " " + "下载失败！" + res;
                    info.ProcMsg = res == null ? "" : res;
                    info.Status = (int)WorkOnBoards.OPSTA.FAIL;
                }
                OnDownLoadEnd?.Invoke(ucNO, info);
            });
        }
        public void RefreshPort(string[] lsPorts, string selPort)
        {
            // A null list clears the choices and returns, leaving curPort as it was.
            cboPorts.ItemsSource = lsPorts;
            if (lsPorts == null) return;
            cboPorts.SelectedItem = selPort;
            curPort = selPort;
            Board.Baudrate = 115200;
        }
        public void ShowInfo(int portstate, string macaddr, int downprocess, int downstate)
        {
            this.txbMacAddr.Text = macaddr;
            this.prbStatus.Value = downprocess;
            // downstate 1 labels the button OK and 2 labels it FAIL. Any other value leaves its
            // text.
            if (downstate == 1)
                this.btnDownload.Content = "OK";
            else if (downstate == 2)
                this.btnDownload.Content = "FAIL";
        }
        public void ShowMacAddr(bool show)
        {
            if (show)
                this.txbMacAddr.Visibility = Visibility.Visible;
            else
                this.txbMacAddr.Visibility = Visibility.Collapsed;
        }
        public void ShowFreqOffset(bool show)
        {
            if (show)
            {
                this.txbFreqOffsetParam.Visibility = Visibility.Visible;
                this.txbFreqOffset.Visibility = Visibility.Visible;
                this.txbRSSI.Visibility = Visibility.Visible;
            }
            else
            {
                this.txbFreqOffsetParam.Visibility = Visibility.Collapsed;
                this.txbFreqOffset.Visibility = Visibility.Collapsed;
                this.txbRSSI.Visibility = Visibility.Collapsed;

            }
        }
        public void showHeader(bool show)
        {
            // Reads the shared WorkOnBoards flags, so callers must update them first. The host
            // passes true only for the first slot.
            if (show)
            {
                lab1.Visibility = Visibility.Visible;
                lab3.Visibility = Visibility.Visible;

                if (WorkOnBoards.isMacAddr)
                    lab2.Visibility = Visibility.Visible;
                else
                    lab2.Visibility = Visibility.Collapsed;

                if (WorkOnBoards.isFreqCalib)
                {
                    lab6.Visibility = Visibility.Visible;
                    lab7.Visibility = Visibility.Visible;
                    lab8.Visibility = Visibility.Visible;
                }
                else
                {
                    lab6.Visibility = Visibility.Collapsed;
                    lab7.Visibility = Visibility.Collapsed;
                    lab8.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                lab1.Visibility = Visibility.Collapsed;
                lab2.Visibility = Visibility.Collapsed;
                lab3.Visibility = Visibility.Collapsed;
                lab6.Visibility = Visibility.Collapsed;
                lab7.Visibility = Visibility.Collapsed;
                lab8.Visibility = Visibility.Collapsed;
            }

        }

        private void btnPort_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds the list from the system ports directly, without the host's filtering of
            // other slots' ports.
            btnRefreshPort_Click(cboPorts, null);
        }
        /// <summary>
        /// 刷新端口事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnRefreshPort_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // The list is this slot's ItemsSource (RefreshPort sets it too), so it is replaced, not
                // edited item by item.
                cboPorts.ItemsSource = null;
                string[] portNames = SerialPort.GetPortNames();
                // With no ports at all, the list stays empty.
                if (portNames == null || portNames.Length == 0)
                {
                    return;
                }
                Array.Sort(portNames);
                cboPorts.ItemsSource = portNames;
                if (curPort != null)
                {
                    if (portNames.Contains(curPort))
                    {
                        cboPorts.SelectedItem = curPort;
                    }
                }
            }));
        }

        private void btnClearMac_Click(object sender, RoutedEventArgs e)
        {
            // Puts the slot back to INIT. In MAC mode the address becomes zero, so a new one is
            // assigned on the next start; otherwise it becomes all 0xFF.
            Board.downLoadSta = WorkOnBoards.OPSTA.INIT;
            Board.bluetoothAddrInfo = WorkOnBoards.isMacAddr ? new byte[6] : new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
            txbMacAddr.Text = FirmwareFile.BytesToHexStr(Board.bluetoothAddrInfo, ":");
        }
    }
}
