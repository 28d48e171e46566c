using Microsoft.VisualBasic;
using ValriTia_Multi.Code;
using GalmeTec;
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BradeTor
{
    /// <summary>
    /// ucDownloadPort.xaml 的交互逻辑
    /// </summary>
    public partial class ucDownloadPort : UserControl
    {
        #region 变量
        /// <summary>
        /// Board performs the download on this slot's serial port.
        /// </summary>
        public WorkOnBoards Board = new WorkOnBoards();
        public int ucNO = 0;
        public int baudrate = 0;
        public string? curPort { get; set; }
        public string languageType = "";
        public bool isLock = false;
        #endregion
        #region 函数
        /// <summary>
        /// 构造函数
        /// </summary>
        public ucDownloadPort()
        {
            InitializeComponent();
            Board.Init();
            Board.OnFlashProc += Board_OnFlashProc;
            FreqCal.OnLogHander += FreqCal_OnLogHander;
            // Board and this control use the same calibrator instance.
            Board.FreqCal = FreqCal;
        }
        /// <summary>
        /// 设置序号
        /// </summary>
        /// <param name="ucNo"></param>
        public void SetNO(int ucNo)
        {
            ucNO = ucNo;
            lab.Content = ucNo;
            if (languageType == "zh-CN")
            {
                labPort.Text = $"{ucNo}#:";
                btnLog.Content = "日志";
                btnDownload.Content = "开始";
            }
            else
            {
                labPort.Text = $"{ucNo}#:";
                btnLog.Content = "Log";
                btnDownload.Content = "Start";
            }

        }
        /// <summary>
        /// 控制地址是否显示;地址显示需要修改界面尺寸和内容尺寸
        /// </summary>
        /// <param name="show"></param>
        public void ShowMacAddr(bool show)
        {
            if (show)
            {
                // With GridUnitType.Auto the number is ignored and the column sizes to its
                // content. Collapsing txbMacAddr is what actually hides the column.
                gridPort.ColumnDefinitions[3].Width = new GridLength(130, GridUnitType.Auto);
                txbMacAddr.Visibility = Visibility.Visible;
            }
            else
            {
                gridPort.ColumnDefinitions[3].Width = new GridLength(0, GridUnitType.Auto);
                txbMacAddr.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// 是否显示频偏校准参数
        /// </summary>
        /// <param name="show"></param>
        public void ShowFreqOffset(bool show)
        {
            // Sets an absolute height. showHeader adjusts the height relative to this value, so it
            // must run afterwards for the 21.5 to count.
            if (show)
            {
                this.Height = 147;
                gridPort.Visibility = Visibility.Collapsed;
                gridFreqCal.Visibility = Visibility.Visible;
                TextChanged(new object(), null);
            }
            else
            {
                this.Height = 50;
                gridPort.Visibility = Visibility.Visible;
                gridFreqCal.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 第二次显示表头
        /// </summary>
        /// <param name="isShow">是否显示表头</param>
        public void showHeader(bool isShow)
        {
            if (isShow)
            {
                gridPort.RowDefinitions[0].Height = new GridLength(20, GridUnitType.Auto);
                gridPort.UpdateLayout();
                // Each call that shows the header adds 21.5. Hiding subtracts only when the row
                // height differs from zero Auto.
                this.Height += 21.5;
            }
            else
            {
                if (gridPort.RowDefinitions[0].Height != new GridLength(0, GridUnitType.Auto))
                {
                    gridPort.RowDefinitions[0].Height = new GridLength(0, GridUnitType.Auto);
                    gridPort.UpdateLayout();
                    this.Height -= 21.5;
                }
            }
        }
        /// <summary>
        /// 刷新端口
        /// </summary>
        /// <param name="ports">当前可用端口</param>
        /// <param name="curPortName">当前端口</param>
        public void RefreshPort(string[] ports, string curPortName)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (cboPorts.Items.Count > 0)
                {
                    cboPorts.Items.Clear();
                }
                // Sorts the caller's array in place, and the empty entry sorts first.
                Array.Sort(ports);
                foreach (string s in ports)
                {
                    cboPorts.Items.Add(s);
                }
                cboPorts.SelectedItem = curPortName;
            }));
        }
        #endregion
        #region 事件
        public delegate void DownLoadEnd(int Num, UCInformation info);
        public event DownLoadEnd? OnDownLoadEnd;

        public delegate void PortChanged(int Num, string portName);
        public event PortChanged? OnPortChanged;

        public delegate void GetNewMacAddr(int Num);
        public event GetNewMacAddr? OnGetNewMacAddr;

        public delegate void SaveLog(string path, string FilesName = "");
        public event SaveLog? OnSaveLog;

        public delegate void ShowLog(string str);
        public event ShowLog? OnShowLog;
        #endregion
        #region 控件事件
        /// <summary>
        /// 选择口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cboPorts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reports -1, so the main window refreshes the lists without recording a slot. A null
            // selection, as when the list is cleared, changes nothing. An empty entry is reported,
            // but curPort keeps its previous value.
            string portName = (string)cboPorts.SelectedItem;
            if (portName == null)
            {
                if (curPort != null)
                {
                    portName = curPort;
                }
            }
            else
            {
                if (portName.Length != 0)
                {
                    OnPortChanged?.Invoke(-1, portName);
                    curPort = (string)cboPorts.SelectedItem;
                    return;
                }
                else
                {
                    OnPortChanged?.Invoke(-1, portName);
                }
            }
        }
        /// <summary>
        /// 按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                if (btn.Name == "btnDownload")
                {
                    StartDownload();
                }
                else if (btn.Name == "btnLog")
                {
                    Log(string.Empty);
                }
            }
        }
        #endregion
        #region WorkOnBoard传递过来的事件
        /// <summary>
        /// WorkOnBoard传递过来的事件
        /// </summary>
        /// <param name="OPSta">操作状态</param>
        /// <param name="ProcMsg">字符串信息</param>
        /// <param name="ProcVal">当前值</param>
        /// <param name="MaxCount">最大值</param>
        public void Board_OnFlashProc(WorkOnBoards.OPSTA OPSta, string ProcMsg, double ProcVal, double MaxCount)
        {
            // Called from the board's worker thread, so UI work is posted to the dispatcher. Only
            // INIT, RUN, OK and FAIL are handled; other states are ignored.
            try
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (OPSta == WorkOnBoards.OPSTA.INIT || OPSta == WorkOnBoards.OPSTA.RUN)
                    {
                        btnDownload.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2F7CD3"));
                        bdProgress.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2F7CD3"));
                    }
                    else if (OPSta == WorkOnBoards.OPSTA.OK)
                    {
                        btnDownload.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF05B937"));
                        bdProgress.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF05B937"));
                    }
                    else if (OPSta == WorkOnBoards.OPSTA.FAIL)
                    {
                        btnDownload.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE70909"));
                        bdProgress.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE70909"));
                    }
                    else
                    {
                        return;
                    }
                    btnDownload.Content = ProcMsg;
                    // Any state other than RUN closes the port. INIT only resets the display. OK
                    // and FAIL are logged and reported through OnDownLoadEnd, whose status and
                    // address SaveInfo then records.
                    if (OPSta != WorkOnBoards.OPSTA.RUN)
                    {
                        Board.Disconnect();
                        cboPorts.IsEnabled = (!Board.sPort.IsOpen && !IsLockUI) ? true : false;
                        if (OPSta != WorkOnBoards.OPSTA.INIT)
                        {
                            ProcMsg = string.Format("{0}#{1}端口({2}):{3}", ucNO, curPort, OPSta, ProcMsg);
                            Log(ProcMsg, OPSta != WorkOnBoards.OPSTA.OK);
                            OnSaveLog?.Invoke(ProcMsg);
                            OnShowLog?.Invoke(ProcMsg);
                            // When the message contains the end-of-address-sync text, the address
                            // that was written is also logged and shown.
                            if (ProcMsg.Contains("同步地址结束"))
                            {
                                if (languageType == "zh-CN")
                                {
                                    ProcMsg = string.Format("【已用的第{0}个蓝牙地址：{1}】", ucNO, CylaTo.FirmwareFile.BytesToHexStr(Board.bluetoothAddrInfo, ":"));
                                }
                                else
                                {
                                    ProcMsg = string.Format("【The {0} Bluetooth address: {1}】", ucNO, CylaTo.FirmwareFile.BytesToHexStr(Board.bluetoothAddrInfo, ":"));
                                }
                                txbMacAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(Board.bluetoothAddrInfo, ":");
                                Log(ProcMsg);
                                OnSaveLog?.Invoke(ProcMsg);
                                OnShowLog?.Invoke(ProcMsg);
                            }
                            OnDownLoadEnd?.Invoke(ucNO, new UCInformation { Port = curPort, No = ucNO, MacAddr = Board.bluetoothAddrInfo, Status = (int)OPSta, LogMsg = ProcMsg, ProcMsg = btnDownload.Content.ToString(), IsSetMacAddr = WorkOnBoards.isMacAddr });
                        }
                        // Clearing IsLockUI lets the main window's polling timer see this port as
                        // finished.
                        IsLockUI = false;
                    }
                }));
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region 函数方法
        /// <summary>
        /// A false CheckCondition result means the port can start. Otherwise the same result is
        /// turned into a failure message and the port is shown as failed without starting. The
        /// address is requested before the task starts so Board.Start sees it.
        /// </summary>
        public void StartDownload()
        {
            if ((!((bool)Board.mySerialPort.CheckCondition())))
            {
                if (WorkOnBoards.isMacAddr)
                {
                    OnGetNewMacAddr?.Invoke(ucNO);
                }
                IsLockUI = true;
                Task task = new Task(() => { Board.Start(curPort, baudrate); });
                task.Start();
            }
            else
            {
                WorkOnBoards.GetFailInfo(Board.mySerialPort.CheckCondition(), 0, 0, out string str, out CylaTo.FLASH_RESULT type);
                Board.mySerialPort.proMsg = str;
                Board_OnFlashProc(WorkOnBoards.OPSTA.FAIL, str, 1, 1);
                Log(Board.mySerialPort.proMsg, true);
            }
        }
        #endregion

        #region 日志事件
        public delegate void UpdateStatus(string msg);
        /// <summary>
        /// 更新界面
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public delegate Task UpdateStatusEventHandler(string info);
        /// <summary>
        /// 日志更新界面
        /// </summary>
        public event UpdateStatusEventHandler? UpdateEventHander;
        #endregion

        #region 日志方法
        /// <summary>
        /// 写入日志
        /// </summary>
        /// <param name="Msg"></param>
        /// <param name="bError"></param>
        public void Log(string Msg, bool bError = false)
        {
            Board.Log(Msg, bError);
            UpdateEventHander?.Invoke(Msg);
        }
        #endregion

        #region 频偏校准
        bool IsFreqCalProc = false;
        public FrequencyCalibration FreqCal = new FrequencyCalibration();
        private void FreqCal_OnLogHander(string msg)
        {
            //写日志
            UpdateEventHander?.Invoke(msg);
            //保存日志
            OnSaveLog?.Invoke(msg);
        }
        public bool IsLockUI { get; set; }

        #region 频偏控件事件

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            // Raised only while the calibration controls are visible and no calibration is
            // running. The slot number is read from the label.
            if (!IsFreqCalProc && gridFreqCal.Visibility == Visibility.Visible)
            {
                int num = 0;
                int.TryParse(lab.Content.ToString(), out num);
                OnRefreshFreqCalData?.Invoke(num);
            }
        }
        public delegate void RefreshFreqCalData(int Num);
        public event RefreshFreqCalData? OnRefreshFreqCalData;
        #endregion
        #endregion

        private void btnPort_Click(object sender, RoutedEventArgs e)
        {
            btnRefreshPort_Click(cboPorts, null);
        }
        /// <summary>
        /// 刷新端口事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnRefreshPort_Click(object sender, RoutedEventArgs e)
        {
            // Lists every system port, unlike RefreshPort, which leaves out ports held by other
            // slots. The current port stays selected only while it is still present.
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (cboPorts.Items.Count > 0)
                {
                    cboPorts.Items.Clear();
                }
                string[] portNames = SerialPort.GetPortNames();
                if (portNames == null || portNames.Length == 0)
                {
                    return;
                }
                Array.Sort(portNames);
                foreach (string s in portNames)
                {
                    cboPorts.Items.Add(s);
                }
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
            // Resetting the state and address stops a failed port from reusing its old address on
            // the next start.
            Board.downLoadSta = WorkOnBoards.OPSTA.INIT;
            Board.bluetoothAddrInfo = WorkOnBoards.isMacAddr ? new byte[6] : new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
            txbMacAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(Board.bluetoothAddrInfo, ":");
        }
    }
}
