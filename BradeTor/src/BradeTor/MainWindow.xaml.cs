/*
 * Runs a multi-port serial download station. The window restores settings from the registry and a
 * saved config, builds one ucDownloadPort slot per port, and copies the settings into the static
 * WorkOnBoards fields that every board shares. A bit mask, SetFlag, records which settings are
 * valid and decides whether the download buttons are enabled. A batch reserves one Bluetooth
 * address per slot in lsAddr, taken from a hex range or an Excel sheet and checked against SQLite.
 * Finished slots queue results that a 100 ms UI timer stores and counts. Successful slots may then
 * be queued for calibration, which runs for one slot at a time on a pool thread.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using MiniExcelLibs;
using ValriTia_Multi.Code;
using GalmeTec;
using WriteLineTest;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace BradeTor
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 变量
        /// <summary>
        /// Holds the machine's serial port names. PortNames feeds every slot's list, the dongle
        /// list and the test window in RefreshPorts. WndProc calls GetAllPorts before RefreshPorts
        /// when a device change arrives.
        /// </summary>
        SerialPortManagement? PortMgr;
        /// <summary>
        /// One control per configured port, in slot order, so entry i is slot number i + 1. Init
        /// rebuilds the list, and every handler that receives a 1-based slot number indexes it with
        /// that number minus one.
        /// </summary>
        List<ucDownloadPort>? ucDowns;
        /// <summary>
        /// Persisted settings. MainWindow_Loaded replaces this default instance with the one read
        /// from cfgfile, and MainWindow_Closed saves it back. Most handlers return at once while it
        /// is null.
        /// </summary>
        SystemParam? SysCfg;
        /// <summary>
        /// Latest test window opened by btnCmdTest_Click. RefreshPorts passes it the full port list
        /// once it exists and has curPort set.
        /// </summary>
        WindowTest? WinTest;
        /// <summary>
        /// Polls for the end of a batch. btnDownload_Click starts it and Timer_Elapsed stops it
        /// once every slot is idle. Its Elapsed event runs on a pool thread, so the handler posts
        /// its work to the UI thread.
        /// </summary>
        System.Timers.Timer timer;
        /// <summary>
        /// Runs on the UI thread every 100 ms and takes at most one slot number from queuePort per
        /// tick for calibration.
        /// </summary>
        DispatcherTimer timerDongle = new DispatcherTimer();

        /// <summary>
        /// Choices for the baud-rate box. A saved rate that is not in this list falls back to index
        /// 3, which is 115200.
        /// </summary>
        public int[] BaudrateArray = { 9600, 38400, 57600, 115200, 128000, 256000, 460800, 921600, 1000000, 2000000 };
        /// <summary>
        /// Port chosen by each slot, indexed by slot number minus one. RefreshPorts removes these
        /// names from the other slots' lists, so two slots cannot be offered the same port.
        /// </summary>
        string[] portArray = new string[] { };
        /// <summary>
        /// File name of the address database. btnClearDB_Click looks for it under the Data folder
        /// when archiving, and Init hands it to WorkOnBoards.
        /// </summary>
        readonly string dbName = "662X.db";
        SQLiteHelper sqliteHelper = new SQLiteHelper("662X.db");
        /// <summary>
        /// File name of the loaded sheet, without its folder. It names the sheet's table of used
        /// addresses, and in sheet mode it also names the counter key and the log folder. Two
        /// sheets with the same name in different folders therefore share all three.
        /// </summary>
        string ExcelFileName = string.Empty;
        string languageType = "";
        /// <summary>
        /// Unlock password read from the registry under regConfigKey. While it is empty,
        /// btnUnlock_Click refuses to unlock and asks for a password to be set.
        /// </summary>
        public string password = string.Empty;
        /// <summary>
        /// Starts true. MainWindow_Loaded also runs btnLock_Click, so the settings stay disabled
        /// until the password is entered.
        /// </summary>
        public bool isLock = true;
        readonly string regConfigKey = "BradeTor_NVDS";
        /// <summary>
        /// Counters for the current key, which is the sheet name or DownloadQty. ReadQty refreshes
        /// them from the registry before they are shown or added to.
        /// </summary>
        DownLoadInformation dlInfo = new DownLoadInformation();
        /// <summary>
        /// Rows of the loaded sheet that are still free. Rows whose address is already in the
        /// sheet's table are dropped when the sheet loads, and SaveInfo removes a row once its
        /// address has been stored.
        /// </summary>
        List<List<object>> excelList = new List<List<object>>();
        /// <summary>
        /// Column descriptions read from the sheet. The first entry with Tag 1 marks the address
        /// column, and No is matched against each cell's position in its row.
        /// </summary>
        List<ExcelHeader> excelHeader = new List<ExcelHeader>();
        /// <summary>
        /// 1-based slot numbers waiting for calibration. Only the UI thread changes it, because
        /// FreqOffsetCal re-queues through the Dispatcher.
        /// </summary>
        Queue<int> queuePort = new Queue<int>();
        /// <summary>
        /// Set while one calibration is running. TimerDongle_Tick starts no other calibration until
        /// FreqOffsetCal clears it again.
        /// </summary>
        bool IsCalFreqOffset = false;  //频偏校准状态
        bool isDownLoadsEnd = false;   //多口下载状态
        /// <summary>
        /// Results reported by Uc_OnDownLoadEnd. TimerDownloadEnd_Tick handles one per tick, so
        /// database writes and counter updates happen in arrival order on the UI thread.
        /// </summary>
        Queue<UCInformation> queueDownloadEnd = new Queue<UCInformation>();
        DispatcherTimer timerDownloadEnd = new DispatcherTimer();

        // 监听Window的系统消息  
        private const int WM_DEVICECHANGE = 0x219;
        /// <summary>
        /// Set for the whole of btnClearDB_Click, and cleared on each of its exits. A second call
        /// made while it is set returns at once.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// Bit0:App
        /// Bit1:BaudRate
        /// Bit2:StartAddr
        /// Bit3:EndAddr
        /// Bit4:是否产生地址
        /// Bit5:计量程序,当前使用MAC Excel文件
        /// Bit6:频偏值是否正常
        /// Bit7:
        /// </summary>
        byte SetFlag = 0;
        //记录已分配的蓝牙地址
        HashSet<UInt64> lsAddr = new HashSet<ulong>();
        /// <summary>
        /// Slots whose calibration has already failed once in the current batch. btnDownload_Click
        /// replaces the list at the start of each batch, and a slot already in it is not queued
        /// again, so each slot gets at most one retry per batch.
        /// </summary>
        private List<int> failedFOList = new List<int>();
        #endregion
        #region Windows窗体消息
        /// <summary>
        /// 构造函数
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Version? curVer = Assembly.GetExecutingAssembly().GetName().Version;
            if (curVer != null)
            {
                this.Title += $" Rev{curVer.Major}.{curVer.Minor}.{curVer.Build}-Beta";
            }
            // The thread culture picks the UI language: zh-CN selects Chinese and any other
            // culture selects English. chkLanguage_Click is then run by hand so the matching
            // resource dictionary is loaded.
            if (Thread.CurrentThread.CurrentCulture.Name == "zh-CN")
            {
                languageType = "zh-CN";
                chkCN.IsChecked = true;
                chkUS.IsChecked = false;
                if (chkCN != null)
                    chkLanguage_Click(chkCN, null);
            }
            else
            {
                languageType = "en-US";
                chkCN.IsChecked = false;
                chkUS.IsChecked = true;
                if (chkUS != null)
                    chkLanguage_Click(chkUS, null);
            }
            // SetUILang returns before setting the shared language while ucDowns is still null,
            // and it is null here, so WorkOnBoards receives the language directly.
            WorkOnBoards.languageType = languageType;
            SysCfg = new SystemParam();
            PortMgr = new SerialPortManagement();
            ucDowns = new List<ucDownloadPort>();
            // The items are ints, which lets cboBaudrate_SelectionChanged cast SelectedItem
            // straight to int.
            cboBaudrate.ItemsSource = BaudrateArray;
            // Loaded does everything that needs SysCfg read from disk or the slot controls built.
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
            // SetUILang sets this text again on every language change.
            sbiUsbStatus.Content = languageType == "zh-CN" ? "支持芯片类型：HS6621A3/HS6621CA2/OM6621D1/OM6621CB1/OM6621CC2/OM6621PA1/OM6621E1/OM6626A1" : "Supported chip types：HS6621A3/HS6621CA2/OM6621D1/OM6621CB1/OM6621CC2/OM6621PA1/OM6621E1/OM6626A1";
        }

        /// <summary>
        /// 窗体加载方法
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            #region 窗体参数
            // The position is saved as "left,top,width,height,state", and the default is used when
            // nothing is stored. Any part that does not parse becomes 0, because TryParse leaves 0
            // in its out value.
            string reg = RegConfig.Read<string>(regConfigKey, "WindowPos", "0,0,1000,600,Normal");
            if (!string.IsNullOrEmpty(reg))
            {
                string[] l = reg.Split(',');
                if (l.Length >= 4)
                {
                    double left;
                    double.TryParse(l[0], out left);
                    // A left or top farther away than the work area's size, such as -3000 on a
                    // 1920-wide work area, is reset to 0 so that the window opens on screen. Width
                    // and height are applied as read.
                    if (Math.Abs(left) > SystemParameters.WorkArea.Width)
                    {
                        left = 0;
                    }
                    double top;
                    double.TryParse(l[1], out top);
                    if (Math.Abs(top) > SystemParameters.WorkArea.Height)
                    {
                        top = 0;
                    }
                    double width;
                    double.TryParse(l[2], out width);
                    double height;
                    double.TryParse(l[3], out height);
                    Left = left;
                    Top = top;
                    Width = width;
                    Height = height;
                    // The state is matched by substring, so a saved "Maximized" maximizes the
                    // window. Any other state keeps the restored bounds.
                    if (reg.Contains("Max"))
                    {
                        WindowState = WindowState.Maximized;
                    }
                }
            }
            reg = RegConfig.Read<string>(regConfigKey, "Password", "");
            if (!string.IsNullOrEmpty(reg))
            {
                password = reg;
            }
            #endregion
            if (SysCfg != null)
            {
                // The file's settings replace the defaults only when the read returns an object.
                // When it returns null, the default instance is kept.
                SystemParam? sysParam = AppSettings.Read<SystemParam>(SysCfg.cfgfile, true);
                if (sysParam != null)
                {
                    SysCfg = sysParam;
                }
                // Setting SelectedIndex raises cboBaudrate_SelectionChanged, which writes the
                // chosen rate back into SysCfg. An unknown saved rate therefore becomes 115200 in
                // the settings as well.
                int index = Array.IndexOf(BaudrateArray, SysCfg.Baudrate);
                if (index == -1)
                {
                    cboBaudrate.SelectedIndex = 3;
                }
                else
                {
                    cboBaudrate.SelectedIndex = index;
                }
                // Init and SaveInfo index UCInform directly, so a config file without it gets an
                // empty list.
                if (SysCfg.UCInform == null)
                {
                    SysCfg.UCInform = new List<UCInformation>();
                }
                //Excel
                if (SysCfg.ExcelFileName != null)
                {
                    // A saved file is reloaded only if it still exists. A missing file has its
                    // name cleared (and for the firmware files also its buffer), so no stale data
                    // can reach a download.
                    if (File.Exists(SysCfg.ExcelFileName))
                    {
                        txbExcelPath.Text = SysCfg.ExcelFileName;
                        txbExcelPath.ToolTip = SysCfg.ExcelFileName;
                        // Loading the sheet also re-filters its rows against the sheet's table and
                        // sets bit 5 of SetFlag.
                        OpenExcelFile(SysCfg.ExcelFileName);
                    }
                    else
                    {
                        SysCfg.ExcelFileName = null;
                        txbExcelPath.Text = SysCfg.ExcelFileName;
                        txbExcelPath.ToolTip = SysCfg.ExcelFileName;
                    }
                }
                //app
                if (SysCfg.AppFileName != null)
                {
                    if (File.Exists(SysCfg.AppFileName))
                    {
                        txbAppFilePath.Text = SysCfg.AppFileName;
                        txbAppFilePath.ToolTip = SysCfg.AppFileName;
                        // Re-reading the file recomputes the buffer, length and CRC, and pushes
                        // them to WorkOnBoards through CheckSingleCondition.
                        OpenFile(SysCfg.AppFileName, FILE_TYPE.APP);
                    }
                    else
                    {
                        SysCfg.AppFileName = null;
                        SysCfg.AppFileBuff = null;
                        txbAppFilePath.Text = SysCfg.AppFileName;
                        txbAppFilePath.ToolTip = SysCfg.AppFileName;
                    }
                }
                chkAppFilePath.IsChecked = SysCfg.IsAppSelected;
                //Cfg
                if (SysCfg.CfgFileName != null)
                {
                    if (File.Exists(SysCfg.CfgFileName))
                    {
                        txbCfgFliePath.Text = SysCfg.CfgFileName;
                        txbCfgFliePath.ToolTip = SysCfg.CfgFileName;
                        OpenFile(SysCfg.CfgFileName, FILE_TYPE.CFG);
                    }
                    else
                    {
                        SysCfg.CfgFileName = null;
                        SysCfg.CfgFileData = null;
                        txbCfgFliePath.Text = SysCfg.CfgFileName;
                        txbCfgFliePath.ToolTip = SysCfg.CfgFileName;
                    }
                }
                chkCfgFilePath.IsChecked = SysCfg.IsCfgSelected;
                if (SysCfg.UserFileName != null)
                {
                    if (File.Exists(SysCfg.UserFileName))
                    {
                        txbUserFliePath.Text = SysCfg.UserFileName;
                        txbUserFliePath.ToolTip = SysCfg.UserFileName;
                        OpenFile(SysCfg.UserFileName, FILE_TYPE.USER);
                    }
                    else
                    {
                        SysCfg.UserFileName = null;
                        SysCfg.UserFileBuff = null;
                        txbUserFliePath.Text = SysCfg.UserFileName;
                        txbUserFliePath.ToolTip = SysCfg.UserFileName;
                    }
                }
                chkUserFilePath.IsChecked = SysCfg.IsUserSelected;
                if (SysCfg.UserStartAddr != null)
                {
                    txbUserFlieAddr.Text = SysCfg.UserStartAddr;
                }
                if (SysCfg.OTPEfuseFileName != null)
                {
                    if (File.Exists(SysCfg.OTPEfuseFileName))
                    {
                        txbOTPEfuseFilePath.Text = SysCfg.OTPEfuseFileName;
                        txbOTPEfuseFilePath.ToolTip = SysCfg.OTPEfuseFileName;
                        OpenFile(SysCfg.OTPEfuseFileName, FILE_TYPE.OTP_EFUSE);
                    }
                    else
                    {
                        SysCfg.OTPEfuseFileName = null;
                        SysCfg.OTPEfuseFileBuff = null;
                        txbOTPEfuseFilePath.Text = SysCfg.OTPEfuseFileName;
                        txbOTPEfuseFilePath.ToolTip = SysCfg.OTPEfuseFileName;
                    }
                }
                chkOTPEfuseFilePath.IsChecked = SysCfg.IsOTPEfuseSelected;
                if (SysCfg.OTPEfuseOffsetAddr != null)
                {
                    txbOTPEfuseOffsetAddr.Text = SysCfg.OTPEfuseOffsetAddr;
                }
                if (SysCfg.BlueToothStartAddr != null)
                {
                    // Addresses are stored as six bytes and are turned into text with a colon
                    // separator for the boxes.
                    txbBtStartAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(SysCfg.BlueToothStartAddr, ":");
                }
                if (SysCfg.BlueToothEndAddr != null)
                {
                    txbBtEndAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(SysCfg.BlueToothEndAddr, ":");
                }
                if (SysCfg.BlueToothCurrAddr != null)
                {
                    txbBtCurrAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(SysCfg.BlueToothCurrAddr, ":");
                }
                txbBtStartAddr.IsEnabled = (bool)chkMacAddr.IsChecked;
                txbBtEndAddr.IsEnabled = (bool)chkMacAddr.IsChecked;
                // The radio buttons and the visible panel follow the saved address source: the
                // range panel when the sheet is not used, and the sheet panel otherwise.
                if (!SysCfg.IsUseExcelMac)
                {
                    radCommType.IsChecked = true;
                    gridComm.Visibility = Visibility.Visible;
                    gridExcel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    radExcelType.IsChecked = true;
                    gridComm.Visibility = Visibility.Collapsed;
                    gridExcel.Visibility = Visibility.Visible;
                }
                // Setting IsChecked from code does not raise the Click handlers, so the matching
                // WorkOnBoards flags are not set here. Init copies them from SysCfg afterwards.
                txbCtlNum.Text = SysCfg.PortNum.ToString();
                chkJTAGSWD.IsChecked = SysCfg.IsJTAGSWD;
                chkReadProtect.IsChecked = SysCfg.IsReadProtec;
                chkFreqCalib.IsChecked = SysCfg.IsFreqCalib;
                chkMacAddr.IsChecked = SysCfg.IsMacAddr;
                chkEarse.IsChecked = SysCfg.IsEarseFlash;
                chkSwBoot.IsChecked = SysCfg.IsSwBoot;
                txbFreqOffset.Text = SysCfg.FreqOffset.ToString();
                txbMinRSSI.Text = SysCfg.MinRSSI.ToString();
                txbMaxRSSI.Text = SysCfg.MaxRSSI.ToString();
                stpFreqOffset.Visibility = SysCfg.IsFreqCalib ? Visibility.Visible : Visibility.Collapsed;

                // ReadQty needs IsMacAddr, IsUseExcelMac and the Excel file name, all restored
                // above. Init then builds the ports from the restored settings, with a blank entry
                // per port when fewer were saved (a first start saved none).
                ReadQty();
                Init(SysCfg.PortNum, SysCfg.UCInform.Count < SysCfg.PortNum);
                // Running the lock handler leaves every setting disabled until the password is
                // entered.
                btnLock_Click(btnLock, null);
                //MAC地址区域是否允许修改
                gridMacAddr.IsEnabled = !isLock;
            }
            if (timer == null)
            {
                // The timer is created once. With a 1 ms interval, the end-of-batch check is
                // posted to the UI thread almost continuously while it runs.
                timer = new System.Timers.Timer
                {
                    Interval = 1
                };
                timer.Elapsed += Timer_Elapsed;
            }
            // Both 100 ms UI timers run for the life of the window and return at once while their
            // queues are empty.
            timerDongle.Tick += TimerDongle_Tick;
            timerDongle.Interval = new TimeSpan(0, 0, 0, 0, 100);
            timerDongle.Start();
            timerDownloadEnd.Tick += TimerDownloadEnd_Tick;
            timerDownloadEnd.Interval = new TimeSpan(0, 0, 0, 0, 100);
            timerDownloadEnd.Start();
        }

        /// <summary>
        /// Window关闭事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            // The position is not saved while the window is minimized, so the last value saved
            // from a normal or maximized state is kept.
            if (WindowState != WindowState.Minimized)
            {
                // The values are rounded to whole pixels, for example "120,80,1000,600,Normal",
                // which is the form MainWindow_Loaded parses.
                RegConfig.Write(regConfigKey, "WindowPos", $"{Left:0},{Top:0},{ActualWidth:0},{ActualHeight:0},{WindowState.ToString()}");
            }
            if (SysCfg != null)
            {
                if (SysCfg.UCInform != null)
                {
                    // Each slot's port, address, MAC flag and status are written in slot order, so
                    // Init can restore them, including the address shown for a failed slot.
                    SysCfg.UCInform.Clear();
                    if (ucDowns != null)
                    {
                        foreach (var item in ucDowns)
                        {
                            UCInformation inf = new UCInformation
                            {
                                Port = item.curPort == null ? "" : item.curPort,
                                MacAddr = item.Board.bluetoothAddrInfo,
                                IsSetMacAddr = WorkOnBoards.isMacAddr,
                                Status = (int)item.Board.downLoadSta
                            };
                            SysCfg.UCInform.Add(inf);
                        }
                    }
                }
                AppSettings.Save(SysCfg.cfgfile, SysCfg, true);
            }
            timer?.Stop();
            sqliteHelper.Close();
        }

        /// <summary>
        /// 监听Window消息HOOK
        /// </summary>
        /// <param name="e"></param>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook needs the native window handle, which exists from this point on. After
            // that, WndProc sees every message sent to the window.
            if (PresentationSource.FromVisual(this) is HwndSource hWndSource)
            {
                hWndSource.AddHook(new HwndSourceHook(WndProc));
            }
        }
        /// <summary>
        /// 窗体消息
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <param name="handled"></param>
        /// <returns></returns>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_DEVICECHANGE arrives when devices, such as USB serial adapters, are added or
            // removed. The port list is re-read and every slot's list is rebuilt on the UI thread.
            if (msg == WM_DEVICECHANGE)
            {
                this.Dispatcher.Invoke(() =>
                {
                    PortMgr?.GetAllPorts();
                    RefreshPorts();
                });
            }
            // Returning zero without setting handled leaves the message to normal processing.
            return IntPtr.Zero;
        }
        #endregion
        #region UI事件
        /// <summary>
        /// 重新配置端口数量
        /// </summary>
        /// <param name="ports"></param>
        private void Init(int ports, bool reset)
        {
            // The slots can be built only after MainWindow_Loaded has created both SysCfg and the
            // list. Until then the call does nothing.
            if (SysCfg == null || ucDowns == null)
            {
                return;
            }
            //清除串口信息
            portArray = new string[ports];
            SysCfg.PortNum = ports;
            stpPorts.Children.Clear();
            ucDowns.Clear();
            // Blank entries are appended, not inserted, so slots with a saved entry keep it.
            // Example: with 4 saved entries, Init(6, true) leaves 10 entries; slots 1 to 4 read
            // entries 0 to 3, and slots 5 and 6 read the blanks at 4 and 5.
            if (reset)
            {
                for (int i = 0; i < ports; i++)
                {
                    SysCfg.UCInform.Add(new UCInformation());
                }
            }
            // These static settings are shared by every board, so they are copied from SysCfg
            // here, before any slot can start.
            WorkOnBoards.dbName = dbName;
            WorkOnBoards.languageType = languageType;
            //共享变量
            WorkOnBoards.appBuff = SysCfg.AppFileBuff;
            WorkOnBoards.appBuffLength = SysCfg.AppFileLength;
            WorkOnBoards.appFileName = SysCfg.AppFileName != null ? SysCfg.AppFileName : "";
            WorkOnBoards.appBuffCRC16 = (UInt16)SysCfg.AppFileCRC16;
            WorkOnBoards.userBuff = SysCfg.UserFileBuff;
            WorkOnBoards.userBuffLength = SysCfg.UserFileLength;
            WorkOnBoards.userFileName = SysCfg.UserFileName != null ? SysCfg.UserFileName : "";
            WorkOnBoards.userBuffCRC16 = (UInt16)SysCfg.UserFileCRC16;
            // Convert.ToInt32 with base 16 accepts the 0x prefix, so "0x00012000" gives 73728. A
            // null address gives 0.
            WorkOnBoards.userInitAddr = Convert.ToInt32(SysCfg.UserStartAddr, 16);
            WorkOnBoards.isMacAddr = SysCfg.IsMacAddr;
            WorkOnBoards.isEarseFlash = SysCfg.IsEarseFlash;
            WorkOnBoards.isJtagSwdLock = SysCfg.IsJTAGSWD;
            WorkOnBoards.isReadProtect = SysCfg.IsReadProtec;
            WorkOnBoards.isUseExcelMac = SysCfg.IsUseExcelMac;
            WorkOnBoards.isFreqCalib = SysCfg.IsFreqCalib;           //是否需要频偏校准
            WorkOnBoards.isSwBoot = SysCfg.IsSwBoot;

            for (int i = 0; i < ports; i++)
            {
                ucDownloadPort ucDown = new ucDownloadPort
                {
                    Margin = new Thickness(2, 2, 15, 2)
                };
                // Only slots with a saved entry get their port, address and status back. The
                // others keep the control's defaults.
                if (i < SysCfg.UCInform.Count)
                {
                    if (SysCfg.UCInform[i].Port != null)
                    {
                        if (SysCfg.UCInform[i].Port?.Length > 0)
                        {
                            portArray[i] = SysCfg.UCInform[i].Port == null ? "" : SysCfg.UCInform[i].Port;
                        }
                    }
                    ucDown.curPort = SysCfg.UCInform[i].Port == null ? "" : SysCfg.UCInform[i].Port;
                    // A missing address becomes all 0xFF, the value used when MAC assignment is
                    // off.
                    ucDown.Board.bluetoothAddrInfo = SysCfg.UCInform[i].MacAddr == null ? new byte[6] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff } : SysCfg.UCInform[i].MacAddr;
                    // Each saved entry overwrites the shared MAC flag, so each slot's address box
                    // follows its own saved flag. CheckSingleCondition(Other) at the end sets the
                    // flag back from SysCfg.IsMacAddr.
                    WorkOnBoards.isMacAddr = SysCfg.UCInform[i].IsSetMacAddr;
                    ucDown.Board.downLoadSta = (WorkOnBoards.OPSTA)SysCfg.UCInform[i].Status;
                    // A slot that failed with MAC assignment keeps showing the address it tried.
                    // btnDownload_Click may give it the same address again for the retry.
                    if (ucDown.Board.downLoadSta == WorkOnBoards.OPSTA.FAIL && WorkOnBoards.isMacAddr)
                    {
                        ucDown.txbMacAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(ucDown.Board.bluetoothAddrInfo, ":");
                    }
                }
                ucDown.languageType = languageType;
                // SetNO must run after languageType is set, because the label text depends on it.
                ucDown.SetNO(i + 1);
                ucDown.baudrate = SysCfg.Baudrate;
                ucDown.ShowMacAddr(WorkOnBoards.isMacAddr);
                ucDown.ShowFreqOffset(WorkOnBoards.isFreqCalib);
                // Only the first slot shows the column headers.
                ucDown.showHeader(i == 0);
                // The slot raises these events from its own code. OnDownLoadEnd is raised on the
                // UI thread and only queues the result.
                ucDown.OnDownLoadEnd += Uc_OnDownLoadEnd;
                ucDown.OnPortChanged += Uc_OnPortChanged;
                ucDown.OnGetNewMacAddr += Uc_OnGetNewMacAddr;
                ucDown.OnSaveLog += Uc_OnSaveLog;
                ucDown.OnShowLog += Uc_OnShowLog;
                stpPorts.Children.Add(ucDown);
                ucDowns.Add(ucDown);
            }
            // The port lists can be built only now that portArray holds every slot's choice.
            RefreshPorts();
            // Other re-checks the MAC, calibration and address bits, so the download buttons of
            // the new slots start enabled or disabled to match the settings.
            CheckSingleCondition(UI_CONFIG.Other, 1);
        }

        /// <summary>
        /// 刷新端口事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnRefreshPort_Click(object sender, RoutedEventArgs e)
        {
            RefreshPorts();
        }

        /// <summary>
        /// 测试窗口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCmdTest_Click(object sender, RoutedEventArgs e)
        {
            // Each click creates a new non-modal window. WinTest keeps only the latest one, which
            // is the one RefreshPorts updates.
            WinTest = new WindowTest
            {
                Owner = this
            };
            if (PortMgr != null && PortMgr.PortNames != null)
            {
                WinTest.RefreshPort(PortMgr.PortNames, "");
            }
            WinTest.Show();
        }

        /// <summary>
        /// 修改端口数量
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txbCtlNum_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// 配置界面数量
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnConfigCtl_Click(object sender, RoutedEventArgs e)
        {
            if (txbCtlNum.Text.Length == 0)
            {
                return;
            }
            // The text is trimmed and upper-cased, so "om::24" and "OM::24" both create 24 slots
            // without the [1, 16] limit. A plain number must be in range, unless it equals the
            // current count, which rebuilds the same number of slots.
            string str = txbCtlNum.Text.Trim().ToUpper();
            if (str.Contains("OM::"))
            {
                if (int.TryParse(str.Replace("OM::", ""), out int num))
                {
                    Init(num, true);
                }
            }
            else
            {
                if (int.TryParse(str.Replace("OM::", ""), out int num))
                {
                    if (num == SysCfg?.PortNum)
                    {
                        Init(num, true);
                    }
                    else
                    {
                        if (num <= 16 && num >= 1)
                        {
                            Init(num, true);
                        }
                        else
                        {
                            if (languageType == "zh-CN")
                            {
                                MessageBox.Show("端口数量取值范围[1, 16]", "提示");
                            }
                            else
                            {
                                MessageBox.Show("Range of port quantity values [1, 16]", "Prompt");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 点击事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn))
            {
                return;
            }
            // The handler dispatches by control name, so the XAML names must match these strings.
            string name = btn.Name;
            switch (name)
            {
                case "btnSelectAppFile":
                    OpenFile("", FILE_TYPE.APP);
                    break;
                case "btnSelectCfgFlie":
                    OpenFile("", FILE_TYPE.CFG);
                    break;
                case "btnSelectUserFlie":
                    OpenFile("", FILE_TYPE.USER);
                    break;
                case "btnSelectExcelFlie":
                    {
                        // A newly loaded sheet starts a new address pool. Reservations are
                        // dropped, and every slot returns to INIT with a zero address when MAC
                        // assignment is on, or all 0xFF when it is off.
                        if (OpenExcelFile(""))
                        {
                            if (SysCfg != null)
                            {
                                lsAddr.Clear();
                                for (int l = 0; l < ucDowns?.Count; l++)
                                {
                                    ucDowns[l].Board.downLoadSta = WorkOnBoards.OPSTA.INIT;
                                    ucDowns[l].Board.bluetoothAddrInfo = SysCfg.IsMacAddr ? new byte[6] : new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                                    ucDowns[l].txbMacAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(ucDowns[l].Board.bluetoothAddrInfo, ":");
                                }
                            }
                        }
                    }
                    break;
                case "btnSelectOTPEfuseFile":
                    OpenFile("", FILE_TYPE.OTP_EFUSE);
                    break;
            }
        }

        /// <summary>
        /// NVDS 参数配置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnNVDS_Click(object sender, RoutedEventArgs e)
        {
            ucNVDS uc = new ucNVDS();
            if (languageType == "zh-CN")
            {
                uc.btnAdd.Content = "添加";
                uc.btnDelete.Content = "删除";
                uc.btnSave.Content = "保存";
                uc.btnRead.Content = "读取";
            }
            else
            {
                uc.btnAdd.Content = "Add";
                uc.btnDelete.Content = "Delete";
                uc.btnSave.Content = "Save";
                uc.btnRead.Content = "Read";
            }
            Window win = new Window()
            {
                Title = languageType == "zh-CN" ? "配置 NVDS" : "NVDS Setting",
                Owner = this,
                Content = uc,
                Width = 500,
                Height = 300,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
            };
            // The dialog is modal. After it closes, the selected cfg file is read again, so
            // SysCfg.CfgFileData matches the file on disk.
            win.ShowDialog();
            if (SysCfg != null)
            {
                if (SysCfg.CfgFileName != null)
                {
                    OpenFile(SysCfg.CfgFileName, FILE_TYPE.CFG);
                }
            }
        }

        /// <summary>
        /// 用户参数起始地址改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txbUserFlieStartAddr_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox txb)
            {
                if (SysCfg != null)
                {
                    // Accepts a hex value with a 0x prefix, at most ten characters, so at most
                    // eight hex digits; 0x00012000 is accepted. Only a valid text is stored in
                    // SysCfg and applied through the UserFile check.
                    Regex regex1 = new Regex("0x[0-9A-Fa-f]+$", RegexOptions.IgnoreCase);
                    bool b = regex1.IsMatch(txb.Text.Trim());
                    if (b && txb.Text.Trim().Length > 10)
                    {
                        b = false;
                    }
                    txb.Foreground = b ? new SolidColorBrush(Colors.Green) : new SolidColorBrush(Colors.Red);
                    if (b) SysCfg.UserStartAddr = txb.Text.Trim();
                    CheckSingleCondition(UI_CONFIG.UserFile, b ? 1 : 0);
                    return;
                }
            }
            CheckSingleCondition(UI_CONFIG.UserFileStartAddr, 0);
        }

        /// <summary>
        /// OTP/Efuse起始地址改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txbOTPEfuseFilePathAddr_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox txb)
            {
                if (SysCfg != null)
                {
                    // This is the same check as for the user start address. A 0x hex value of at
                    // most ten characters turns green and is stored, and
                    // CheckSingleCondition(OTPEfuseFile) converts it with base 16 for
                    // WorkOnBoards.
                    Regex regex1 = new Regex("0x[0-9A-Fa-f]+$", RegexOptions.IgnoreCase);
                    bool b = regex1.IsMatch(txb.Text.Trim());
                    if (b && txb.Text.Trim().Length > 10)
                    {
                        b = false;
                    }
                    txb.Foreground = b ? new SolidColorBrush(Colors.Green) : new SolidColorBrush(Colors.Red);
                    if (b) SysCfg.OTPEfuseOffsetAddr = txb.Text.Trim();
                    CheckSingleCondition(UI_CONFIG.OTPEfuseFile, b ? 1 : 0);
                    return;
                }
            }
            CheckSingleCondition(UI_CONFIG.OTPEfuseFile, 0);
        }

        /// <summary>
        /// 复选框选择改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBox_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox chk))
            {
                return;
            }
            if (SysCfg == null)
            {
                return;
            }
            // Each case stores the box's state in SysCfg and then calls CheckSingleCondition,
            // which copies the value to WorkOnBoards and recomputes the download buttons.
            string name = chk.Name;
            switch (name)
            {
                case "chkSwBoot":
                    {
                        // The warning defaults to No. Answering No unchecks the box before its
                        // state is stored, so SysCfg keeps false.
                        if (chk.IsChecked == true)
                        {
                            if (MessageBox.Show(languageType == "zh-CN" ? "勾选此项将会启动软件boot功能！是否继续选中此项？" : "Checking this option will activate the software boot function! Do you want to continue selecting this item?", languageType == "zh-CN" ? "提示" : "Prompt", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
                            {
                                chk.IsChecked = false;
                            }
                        }
                        SysCfg.IsSwBoot = (bool)chk.IsChecked;
                        // Software boot has no CheckSingleCondition case, so the shared flag is
                        // set directly here.
                        WorkOnBoards.isSwBoot = SysCfg.IsSwBoot;
                    }
                    break;
                case "chkJTAGSWD":
                    {
                        if (chk.IsChecked == true)
                        {
                            if (MessageBox.Show(languageType == "zh-CN" ? "如果app文件具有写保护功能，勾选此项会导致二次烧录失败！是否继续选中此项？" : "If the app file has write protection function, checking this option will result in a second burning failure! Do you want to continue selecting this item?", languageType == "zh-CN" ? "提示" : "Prompt", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
                            {
                                chk.IsChecked = false;
                            }
                        }
                        SysCfg.IsJTAGSWD = (bool)chk.IsChecked;
                        CheckSingleCondition(UI_CONFIG.JtagSWD, (bool)chk.IsChecked ? 1 : 0);
                    }
                    break;
                case "chkReadProtect":
                    {
                        if (chk.IsChecked == true)
                        {
                            if (MessageBox.Show(languageType == "zh-CN" ? "如果app文件具有写保护功能，勾选此项会导致二次烧录失败！是否继续选中此项？" : "If the app file has write protection function, checking this option will result in a second burning failure! Do you want to continue selecting this item?", languageType == "zh-CN" ? "提示" : "Prompt", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
                            {
                                chk.IsChecked = false;
                            }
                        }
                        SysCfg.IsReadProtec = (bool)chk.IsChecked;
                        CheckSingleCondition(UI_CONFIG.ReadProtect, (bool)chk.IsChecked ? 1 : 0);
                    }
                    break;
                case "chkFreqCalib":
                    SysCfg.IsFreqCalib = (bool)chk.IsChecked;
                    stpFreqOffset.Visibility = SysCfg.IsFreqCalib ? Visibility.Visible : Visibility.Collapsed;
                    // TextChanged must run before showHeader, because through
                    // CheckSingleCondition(FreqCalib) it copies IsFreqCalib into
                    // WorkOnBoards.isFreqCalib, which showHeader reads. RefreshPorts then removes
                    // the dongle port from, or returns it to, the slot lists.
                    TextChanged(new object(), null);
                    RefreshPorts();
                    if (ucDowns != null)
                    {
                        for (int i = 0; i < ucDowns.Count; i++)
                        {
                            ucDowns[i].showHeader(i == 0);
                            ucDowns[i].ShowFreqOffset(SysCfg.IsFreqCalib);
                        }
                    }
                    break;
                case "chkEarse":
                    SysCfg.IsEarseFlash = (bool)chk.IsChecked;
                    CheckSingleCondition(UI_CONFIG.EarseFlash, (bool)chk.IsChecked ? 1 : 0);
                    break;
                case "chkMacAddr":
                    bool isMac = (bool)chk.IsChecked;
                    // The slots are reset only on a real change, because the reset discards every
                    // slot's status and address.
                    if (SysCfg.IsMacAddr != isMac)
                    {
                        SysCfg.IsMacAddr = isMac;
                        // The shared flag is set before showHeader below, which reads it to decide
                        // whether the address column header is shown.
                        WorkOnBoards.isMacAddr = isMac;
                        //改变蓝牙控件显示与否
                        for (int i = 0; i < ucDowns?.Count; i++)
                        {
                            ucDowns[i].showHeader(i == 0);
                            ucDowns[i].txbMacAddr.Visibility = SysCfg.IsMacAddr ? Visibility.Visible : Visibility.Collapsed;
                            ucDowns[i].Board.downLoadSta = WorkOnBoards.OPSTA.INIT;
                            // With MAC on, a zero address marks a slot that still needs one.
                            // StartDownload refuses a zero address unless a new one is fetched
                            // first.
                            ucDowns[i].Board.bluetoothAddrInfo = SysCfg.IsMacAddr ? new byte[6] : new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                            ucDowns[i].txbMacAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(ucDowns[i].Board.bluetoothAddrInfo, ":");
                        }
                    }
                    CheckSingleCondition(UI_CONFIG.MacAddr, (bool)chk.IsChecked ? 1 : 0);
                    // The button is forced on here, but txb_TextChanged below re-checks both
                    // address boxes and sets the buttons from SetFlag again.
                    btnDownload.IsEnabled = true;
                    txbBtStartAddr.IsEnabled = (bool)chk.IsChecked;
                    txbBtEndAddr.IsEnabled = (bool)chk.IsChecked;
                    // Both address boxes are re-validated, so bits 2 and 3 match the new mode.
                    txb_TextChanged(new object(), null);
                    ShowMacAddr(SysCfg.IsMacAddr);
                    // ShowMacAddr does not touch this grid, so its enabled state follows the
                    // password lock.
                    gridMacAddr.IsEnabled = !isLock;
                    break;
                case "chkAppFilePath":
                    SysCfg.IsAppSelected = (bool)chk.IsChecked;
                    CheckSingleCondition(UI_CONFIG.AppFile, (bool)chk.IsChecked ? 1 : 0);
                    break;
                case "chkOTPEfuseFilePath":
                    SysCfg.IsOTPEfuseSelected = (bool)chk.IsChecked;
                    CheckSingleCondition(UI_CONFIG.OTPEfuseFile, (bool)chk.IsChecked ? 1 : 0);
                    break;
                case "chkCfgFilePath":
                    SysCfg.IsCfgSelected = (bool)chk.IsChecked;
                    CheckSingleCondition(UI_CONFIG.CfgFile, (bool)chk.IsChecked ? 1 : 0);
                    break;
                case "chkUserFilePath":
                    SysCfg.IsUserSelected = (bool)chk.IsChecked;
                    CheckSingleCondition(UI_CONFIG.UserFile, (bool)chk.IsChecked ? 1 : 0);
                    break;

            }
        }

        /// <summary>
        /// 选择串口波特率
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cboBaudrate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SysCfg == null)
            {
                return;
            }
            // ItemsSource is the int array, so SelectedItem is an int. The Baudrate case copies
            // the rate to every slot and sets bit 1.
            SysCfg.Baudrate = (int)cboBaudrate.SelectedItem;
            CheckSingleCondition(UI_CONFIG.Baudrate, 1);
        }

        /// <summary>
        /// 内容改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txb_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Code also calls this with null arguments. The guard covers calls made before both
            // address boxes exist.
            if (txbBtStartAddr == null || txbBtEndAddr == null)
            {
                return;
            }
            // The pattern requires six hex pairs joined by ':' or '/', such as
            // "C0:11:22:33:44:55". An all-zero address is refused below.
            Regex reg = new Regex(@"^([0-9a-fA-F]{2})(([/:][0-9a-fA-F]{2}){5})$", RegexOptions.IgnoreCase);
            TextBox[] txbs = new TextBox[] { txbBtStartAddr, txbBtEndAddr };
            for (int i = 0; i < txbs.Length; i++)
            {
                var tag = txbs[i].Name;
                bool sta = false;
                string str = txbs[i].Text.Trim();
                bool isHexString = reg.IsMatch(str);
                if (str == "00:00:00:00:00:00" || !isHexString)
                {
                    txbs[i].Foreground = new SolidColorBrush(Colors.Red);
                    sta = false;
                }
                else
                {
                    // Both boxes are checked against each other on every call, so a valid start
                    // address still turns red while the end is invalid or not above it.
                    // CompBluetoothAddress also stores changed bounds in SysCfg.
                    if (CompBluetoothAddress())
                    {
                        txbs[i].Foreground = new SolidColorBrush(Colors.Green);
                        sta = true;
                    }
                    else
                    {
                        txbs[i].Foreground = new SolidColorBrush(Colors.Red);
                        sta = false;
                    }
                }
                // The box's Name picks the bit: 2 for the start address and 3 for the end address.
                if (tag == "txbBtStartAddr")
                {
                    CheckSingleCondition(UI_CONFIG.BlueToothStartAddr, sta ? 1 : 0);
                }
                else
                {
                    CheckSingleCondition(UI_CONFIG.BlueToothEndAddr, sta ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// 清空输出
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClearOutput_Click(object sender, RoutedEventArgs e)
        {
            lsbLog.Items.Clear();
        }

        /// <summary>
        /// 开始下载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            // When settings are missing, they are listed and the method returns before anything is
            // locked or reserved.
            if (!CheckSettingCondition())
            {
                return;
            }

            // A new batch gives every slot a fresh calibration retry.
            failedFOList = new List<int>();
            // The settings stay disabled until Timer_Elapsed sees every slot idle and calls
            // LockUI(true).
            LockUI(false);

            timer?.Start();
            isDownLoadsEnd = true;
            //快速获取地址
            if (ucDowns == null || SysCfg == null)
            {
                return;
            }
            // First pass: every slot that has a port and is not running gets its address before
            // any download starts. Each reservation goes into lsAddr before the next slot asks, so
            // no two slots get the same address.
            for (int i = 0; i < ucDowns.Count; i++)
            {
                if (string.IsNullOrEmpty(ucDowns[i].cboPorts.SelectedItem as string) || ucDowns[i].Board.downLoadSta == WorkOnBoards.OPSTA.RUN)
                {
                    continue;
                }
                else
                {
                    if (SysCfg.IsMacAddr)
                    {
                        // A failed slot keeps its last address when that address is not in the
                        // database and no other slot holds it. In that case the address is
                        // reserved again and the slot retries with it; otherwise the slot takes a
                        // new address.
                        if (ucDowns[i].Board.downLoadSta == WorkOnBoards.OPSTA.FAIL)
                        {
                            ulong add = SystemBluetoothAddress.ToValue(ucDowns[i].Board.bluetoothAddrInfo);
                            if (!GetBTAddr(add))
                            {
                                if (!lsAddr.Contains(add))
                                {
                                    lsAddr.Add(add);
                                    continue;
                                }
                            }
                        }
                        // When no address is free, the slot gets six zero bytes, which
                        // StartDownload reports as "no MAC address available".
                        byte[]? newAdrr = GetNewMacAddr();
                        if (newAdrr != null)
                        {
                            ucDowns[i].Board.bluetoothAddrInfo = newAdrr;
                        }
                        else
                        {
                            ucDowns[i].Board.bluetoothAddrInfo = new byte[6];
                        }
                    }
                    else
                    {
                        // With MAC assignment off, every slot writes all 0xFF.
                        ucDowns[i].Board.bluetoothAddrInfo = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                    }
                }
            }
            // Second pass: IsLockUI marks the slot busy for Timer_Elapsed before its download
            // thread starts.
            for (int i = 0; i < ucDowns.Count; i++)
            {
                if (string.IsNullOrEmpty(ucDowns[i].cboPorts.SelectedItem as string) || ucDowns[i].Board.downLoadSta == WorkOnBoards.OPSTA.RUN)
                {
                    continue;
                }
                ucDowns[i].IsLockUI = true;
                ucDowns[i].StartDownload();
            }
        }

        /// <summary>
        /// 图标点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void imgLogo_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Process.Start("explorer", "https://www.chipvendor.example/cn");
        }

        /// <summary>
        /// 设置EARSE选项显示隐藏
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void imgLogo_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Each right-click on the logo toggles whether the erase checkbox is shown.
            if (chkEarse.Visibility == Visibility.Collapsed)
            {
                chkEarse.Visibility = Visibility.Visible;
            }
            else
            {
                chkEarse.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 选择头语言
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkLanguage_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox chk))
            {
                return;
            }
            // chkCN and chkUS act as a pair. Checking one unchecks the other, and unchecking one
            // checks the other, so exactly one language is chosen.
            if (chk.Name == "chkCN")
            {
                if ((bool)chk.IsChecked)
                {
                    chkUS.IsChecked = false;
                    languageType = "zh-CN";
                }
                else
                {
                    chkUS.IsChecked = true;
                    languageType = "en-US";
                }
            }
            else if (chk.Name == "chkUS")
            {
                if ((bool)chk.IsChecked)
                {
                    chkCN.IsChecked = false;
                    languageType = "en-US";
                }
                else
                {
                    chkCN.IsChecked = true;
                    languageType = "zh-CN";
                }
            }
            if (languageType != null)
            {
                ResourceDictionary? languageDictionary = null;
                try
                {
                    // The Style/zh-CN.xaml or Style/en-US.xaml dictionary is loaded from the
                    // application's resources. If loading fails, the error is shown and the
                    // current texts stay.
                    languageDictionary = Application.LoadComponent(
                        new Uri("Style/" + languageType + ".xaml", UriKind.Relative)) as ResourceDictionary;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                if (languageDictionary != null)
                {
                    // All merged dictionaries are cleared first, so only the chosen language
                    // dictionary stays merged into the window's resources.
                    if (Resources.MergedDictionaries.Count > 0) Resources.MergedDictionaries.Clear();
                    Resources.MergedDictionaries.Add(languageDictionary);
                    SetUILang();
                }
            }
        }

        /// <summary>
        /// 锁定
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnLock_Click(object sender, RoutedEventArgs e)
        {
            isLock = true;
            PassWordLockUI();
        }

        /// <summary>
        /// 解锁
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnUnlock_Click(object sender, RoutedEventArgs e)
        {
            // Unlocking needs a stored password. CodeVerify returns true only when the typed text
            // matches it exactly.
            if (password != string.Empty && password.Length > 0)
            {
                if (CodeVerify(password, languageType == "zh-CN" ? "解锁密码" : "Enter password to unlock"))
                {
                    isLock = false;
                    PassWordLockUI();
                }
            }
            else
            {
                if (languageType == "zh-CN")
                {
                    MessageBox.Show("请设置密码！", "操作提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show("Please set a password!", "Operation tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// 设置密码
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSetPassWord_Click(object sender, RoutedEventArgs e)
        {
            bool sta = true;
            // The registry is read again, so the dialog works with the password that is actually
            // stored.
            string str = RegConfig.Read<string>(regConfigKey, "Password", "");
            if (!string.IsNullOrEmpty(str))
            {
                password = str;
            }
            ucPassword passWord = new ucPassword();
            // sta selects the mode. With a stored password, the dialog is the taller change form
            // and NewPassword is saved; without one, it is the set form and Password is saved.
            if (password != null && password.Length > 0)
            {
                passWord.Password = password;
                sta = true;
            }
            else
            {
                sta = false;
            }
            passWord.Init(sta);
            if (languageType == "zh-CN")
            {
                passWord.labPassWord.Content = "密码:";
                passWord.labOldPassWord.Content = "旧密码:";
                passWord.labNewPassWord.Content = "新密码:";
                passWord.labNewPassWord1.Content = "再次输入新密码:";
                passWord.btnOK.Content = "确定";
                passWord.btnCancel.Content = "取消";
                Window win = new Window
                {
                    Title = sta ? "修改密码" : "设置密码",
                    Owner = this,
                    Content = passWord,
                    Width = 350,
                    Height = sta ? 200 : 150,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                };
                // The password is saved only when the dialog returns true and IsCancel is not set.
                // Both the field and the registry value are updated.
                if ((bool)win.ShowDialog())
                {
                    if (passWord != null)
                    {
                        if (passWord.IsCancel)
                        {
                            return;
                        }
                        if (sta)
                        {
                            password = passWord.NewPassword;
                            RegConfig.Write(regConfigKey, "Password", passWord.NewPassword);
                        }
                        else
                        {
                            password = passWord.Password;
                            RegConfig.Write(regConfigKey, "Password", passWord.Password);
                        }
                    }
                }
            }
            else
            {
                // Same flow as the Chinese branch, with English texts.
                passWord.labPassWord.Content = "Password:";
                passWord.labOldPassWord.Content = "Old Password:";
                passWord.labNewPassWord.Content = "New Password:";
                passWord.labNewPassWord1.Content = "New Password:";
                passWord.btnOK.Content = "OK";
                passWord.btnCancel.Content = "Cancel";
                Window win = new Window
                {
                    Title = sta ? "Modify password" : "Set password",
                    Owner = this,
                    Content = passWord,
                    Width = 350,
                    Height = sta ? 200 : 150,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                };
                if ((bool)win.ShowDialog())
                {
                    if (passWord != null)
                    {
                        if (passWord.IsCancel)
                        {
                            return;
                        }
                        if (sta)
                        {
                            password = passWord.NewPassword;
                            RegConfig.Write(regConfigKey, "Password", passWord.NewPassword);
                        }
                        else
                        {
                            password = passWord.Password;
                            RegConfig.Write(regConfigKey, "Password", passWord.Password);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 清除数据库
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClearDB_Click(object sender, RoutedEventArgs e)
        {
            // Returns at once while a previous call is still running.
            if (isBusy)
            {
                return;
            }
            isBusy = true;
            if (languageType == "zh-CN")
            {
                MessageBoxResult result;
                // In range mode, the warning also says that the address range will change, because
                // the start is moved below.
                if (SysCfg != null && !SysCfg.IsUseExcelMac)
                {
                    result = MessageBox.Show("此操作将删除数据库并,修改蓝牙地址段，是否继续？", "操作提示", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                }
                else
                {
                    result = MessageBox.Show("此操作将删除数据库，是否继续？", "操作提示", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                }
                if (result == MessageBoxResult.No)
                {
                    isBusy = false;
                    return;
                }
            }
            else
            {
                MessageBoxResult result;
                if (SysCfg != null && !SysCfg.IsUseExcelMac)
                {
                    result = MessageBox.Show("This operation will delete the database and modify the Bluetooth address range. Do you want to continue?", "Operation tips", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                }
                else
                {
                    result = MessageBox.Show("This operation will delete the database. Do you want to continue?", "Operation tips", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                }
                if (result == MessageBoxResult.No)
                {
                    isBusy = false;
                    return;
                }
            }
            // The connection is closed so that the file can be moved. The old database stays under
            // Data, renamed with the current time in yyyyMMdd_HHmmss form in front of its name.
            sqliteHelper.Close();
            string dbPath = AppDomain.CurrentDomain.BaseDirectory + "\\Data";
            if (!Directory.Exists(dbPath))
            {
                Directory.CreateDirectory(dbPath);
            }
            string srcDB = dbPath + "\\" + dbName;
            string desDB = dbPath + "\\" + $"{DateTime.Now.ToString("yyyyMMdd_HHmmss ")} {dbName}";
            File.Move(srcDB, desDB);
            // The database is reopened by the same name, which now no longer refers to the
            // archived file.
            sqliteHelper = new SQLiteHelper("662X.db");
            // The record of used addresses has been archived, so the range start and the current
            // address both move to the address after the current one, and addresses already handed
            // out are not offered again. Example: current ...:10 with end ...:20 gives start and
            // current ...:11.
            if (SysCfg != null && !SysCfg.IsUseExcelMac)
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (SysCfg != null)
                    {
                        if (SysCfg.BlueToothStartAddr?.Length == 6)
                        {
                            if (SysCfg.BlueToothEndAddr?.Length == 6)
                            {
                                if (SysCfg.BlueToothCurrAddr?.Length == 6)
                                {
                                    UInt64 startAddr = SystemBluetoothAddress.ToValue(SysCfg.BlueToothStartAddr);
                                    UInt64 addr = SystemBluetoothAddress.ToValue(SysCfg.BlueToothCurrAddr);
                                    UInt64 endaddr = SystemBluetoothAddress.ToValue(SysCfg.BlueToothEndAddr);
                                    addr++;
                                    // When the next address would reach the end, or the range is
                                    // empty, a warning is shown and the boxes are re-validated.
                                    // The range is left as it was, and the answer to the warning
                                    // is not used.
                                    if (startAddr >= endaddr || addr >= endaddr)
                                    {
                                        MessageBoxResult result;
                                        if (languageType == "zh-CN")
                                        {
                                            result = MessageBox.Show("已无可用mac地址，请重新配置，否则将会出现重复地址！", "操作提示", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
                                        }
                                        else
                                        {
                                            result = MessageBox.Show("No more available MAC addresses, please reconfigure, otherwise duplicate addresses will appear!", "Operation tips", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
                                        }
                                        txb_TextChanged(new object(), null);
                                        isBusy = false;
                                        return;
                                    }

                                    // With the little-endian BitConverter, this keeps the low six
                                    // bytes of the value, most significant first: 0x112233445566
                                    // becomes 11 22 33 44 55 66.
                                    var newAddr = BitConverter.GetBytes(addr).Take(6).Reverse().ToArray();
                                    SysCfg.BlueToothCurrAddr = newAddr;
                                    SysCfg.BlueToothStartAddr = newAddr;
                                    txbBtCurrAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(SysCfg.BlueToothCurrAddr, ":");
                                    txbBtStartAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(SysCfg.BlueToothStartAddr, ":");
                                }
                            }
                        }
                    }
                });
            }
            isBusy = false;
        }

        /// <summary>
        /// 单选框改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void radioButtonType_Click(object sender, RoutedEventArgs e)
        {
            RadioButton? radBtn = (RadioButton)sender;
            if (radBtn == null || SysCfg == null)
            {
                return;
            }
            switch (radBtn.Name)
            {
                case "radCommType":
                    gridComm.Visibility = Visibility.Visible;
                    gridExcel.Visibility = Visibility.Collapsed;
                    break;
                case "radExcelType":
                    gridComm.Visibility = Visibility.Collapsed;
                    gridExcel.Visibility = Visibility.Visible;
                    break;
            }
            // Sheet mode follows the Excel radio button. Switching sources drops the reservations
            // and resets every slot, because they belong to the previous source.
            bool sta = (bool)radExcelType.IsChecked;
            if (sta != SysCfg.IsUseExcelMac)
            {
                lsAddr.Clear();
                for (int l = 0; l < ucDowns?.Count; l++)
                {
                    ucDowns[l].Board.downLoadSta = WorkOnBoards.OPSTA.INIT;
                    ucDowns[l].Board.bluetoothAddrInfo = SysCfg.IsMacAddr ? new byte[6] : new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                    ucDowns[l].txbMacAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(ucDowns[l].Board.bluetoothAddrInfo, ":");
                }
            }
            SysCfg.IsUseExcelMac = sta;
            // Reloading the sheet re-filters its rows against the sheet's table and sets bit 5.
            if (SysCfg.IsMacAddr && SysCfg.IsUseExcelMac)
            {
                if (SysCfg.ExcelFileName != null && SysCfg.ExcelFileName.Length > 0)
                {
                    OpenExcelFile(SysCfg.ExcelFileName);
                }
            }
            // The counters shown switch to the sheet's key or to DownloadQty, to match the new
            // mode.
            ReadQty();
            CheckSingleCondition(UI_CONFIG.MacAddr, SysCfg.IsMacAddr ? 1 : 0);
        }
        /// <summary>
        /// 选择Dongle
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cboDonglePort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A Num of -1 tells Uc_OnPortChanged that no slot changed, so only the lists are
            // rebuilt. RefreshPorts then removes this dongle port from the slot lists while
            // calibration is on.
            var selectPort = cboDonglePort.SelectedValue as string;
            if (selectPort != null)
            {
                if (SysCfg != null)
                {
                    cboDonglePort.SelectedItem = selectPort.ToString();
                    SysCfg.DonglePort = selectPort;
                    Uc_OnPortChanged(-1, selectPort);
                }
            }
            // The calibration fields are re-validated, because an empty dongle port clears bit 6.
            TextChanged(new object(), null);
        }
        /// <summary>
        /// 参数改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SysCfg == null)
            {
                return;
            }
            // b collects any invalid field. It decides bit 6 only while calibration is checked;
            // otherwise bit 6 is set regardless. Only values that parse are written to SysCfg, so
            // an invalid field keeps the last valid value there.
            bool b = false;
            //频偏校准参数
            if (Int16.TryParse(txbFreqOffset.Text, out Int16 freqOffset))
            {
                SysCfg.FreqOffset = freqOffset;
                txbFreqOffset.Foreground = new SolidColorBrush(Colors.Green);
            }
            else
            {
                txbFreqOffset.Foreground = new SolidColorBrush(Colors.Red);
                b = true;
            }
            // The RSSI limits must fit an sbyte, -128 to 127, so "-60" is accepted and "200" turns
            // the box red.
            if (sbyte.TryParse(txbMinRSSI.Text, out sbyte minRSSI))
            {
                SysCfg.MinRSSI = minRSSI;
                txbMinRSSI.Foreground = new SolidColorBrush(Colors.Green);
            }
            else
            {
                txbMinRSSI.Foreground = new SolidColorBrush(Colors.Red);
                b = true;
            }
            if (sbyte.TryParse(txbMaxRSSI.Text, out sbyte maxRSSI))
            {
                SysCfg.MaxRSSI = maxRSSI;
                txbMaxRSSI.Foreground = new SolidColorBrush(Colors.Green);
            }
            else
            {
                txbMaxRSSI.Foreground = new SolidColorBrush(Colors.Red);
                b = true;
            }

            // An empty dongle choice, either in SysCfg or in the box, also counts as invalid.
            if (SysCfg.DonglePort.Trim().Length == 0 || cboDonglePort.Text.Trim().Length == 0)
            {
                b = true;
            }
            if ((bool)chkFreqCalib.IsChecked)
            {
                CheckSingleCondition(UI_CONFIG.FreqCalib, b ? 0 : 1);
            }
            else
            {
                CheckSingleCondition(UI_CONFIG.FreqCalib, 1);
            }
        }

        //检查所有端口是否下载结束
        private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // The timer fires on a pool thread, so all work is posted to the UI thread. With a 1
            // ms interval, several posts can be queued before the timer stops.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                int count = 0;
                if (ucDowns != null)
                {
                    foreach (var item in ucDowns)
                    {
                        // A slot clears IsLockUI when its download ends or fails, and each idle
                        // slot gets its own button back at once.
                        if (!item.IsLockUI)
                        {
                            item.btnDownload.IsEnabled = true;
                            count++;
                        }
                    }
                    // When every slot is idle the batch is over: the settings are unlocked, the
                    // slot states are copied into UCInform in the same form as on close, and the
                    // timer stops.
                    if (count == ucDowns.Count)
                    {
                        isDownLoadsEnd = true;
                        LockUI(true);
                        if (SysCfg != null)
                        {
                            if (SysCfg.UCInform != null)
                            {
                                SysCfg.UCInform.Clear();
                                foreach (var item in ucDowns)
                                {
                                    UCInformation inf = new UCInformation()
                                    {
                                        Port = item.curPort == null ? "" : item.curPort,
                                        MacAddr = item.Board.bluetoothAddrInfo,
                                        IsSetMacAddr = WorkOnBoards.isMacAddr,
                                        Status = (int)item.Board.downLoadSta
                                    };
                                    SysCfg.UCInform.Add(inf);
                                }
                            }
                        }
                        timer?.Stop();
                    }
                }
            }), null);
        }
        #endregion
        #region 串口传递给界面的数据
        /// <summary>
        /// Starts at most one calibration per 100 ms tick, and none while IsCalFreqOffset is set;
        /// the tick sets it before the work starts on a pool thread, so the UI stays responsive.
        /// </summary>
        private void TimerDongle_Tick(object? sender, EventArgs e)
        {
            if (queuePort.Count == 0 || IsCalFreqOffset)
            {
                return;
            }
            int num = queuePort.Dequeue();
            IsCalFreqOffset = true;
            Task task = new Task(() => { FreqOffsetCal(num); });
            task.Start();
        }
        /// <summary>
        /// Takes one download result per 100 ms tick, with or without MAC assignment, and handles
        /// it on the UI thread, so results never run in parallel with each other or the UI.
        /// </summary>
        private void TimerDownloadEnd_Tick(object? sender, EventArgs e)
        {
            if (SysCfg == null)
            {
                return;
            }
            if (queueDownloadEnd.Count == 0)
            {
                return;
            }
            SaveInfo(queueDownloadEnd.Dequeue());
        }
        /// <summary>
        /// Handles one finished download taken from queueDownloadEnd. info.No is 1-based. For the
        /// counters, Status OK counts as success and Status FAIL as failure.
        /// </summary>
        private void SaveInfo(UCInformation info)
        {
            // A slot number beyond the current slot count is dropped. info.No minus one indexes
            // both ucDowns and UCInform.
            if (SysCfg == null || ucDowns == null || ucDowns.Count < info.No)
            {
                return;
            }
            ucDownloadPort up = ucDowns[info.No - 1];
            // Address bookkeeping happens only for results produced in MAC mode.
            if (info.IsSetMacAddr)
            {
                // The entry holds this same info object, so a later change to its status also
                // shows through the entry.
                SysCfg.UCInform[up.ucNO - 1] = info;
                UInt64 curAddr = SystemBluetoothAddress.ToValue(info.MacAddr);
                // The reservation ends here. A stored address is found through the database from
                // now on, and a failed address is free again for this slot's retry or for another
                // slot.
                if (lsAddr.Contains(curAddr))
                {
                    lsAddr.Remove(curAddr);
                }
                if (info.Status == (int)WorkOnBoards.OPSTA.OK)
                {
                    //存入数据库
                    if (!SetBTAddr(info.MacAddr))
                    {
                        // A database failure turns a reported success into FAIL. This includes a
                        // second insert of the same address, which the Addr primary key refuses.
                        info.Status = (int)WorkOnBoards.OPSTA.FAIL;
                        info.ProcMsg = "保存到数据库失败";
                        info.LogMsg = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}: {up.ucNO}#:{up.curPort} 蓝牙地址:{ CylaTo.FirmwareFile.BytesToHexStr(up.Board.bluetoothAddrInfo, ":")} 下载失败！保存到数据库失败";
                    }
                    else
                    {
                        // SaveInfo runs on the UI thread from the timer tick, so this Invoke runs
                        // inline. Its return only leaves the lambda.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            UInt64 curAddr = SystemBluetoothAddress.ToValue(info.MacAddr);
                            //从Excel记录中移除已使用的地址
                            if (SysCfg.IsUseExcelMac)
                            {
                                if (excelHeader == null || excelList.Count == 0)
                                {
                                    return;
                                }
                                int index = -1;
                                for (int k = 0; k < excelHeader.Count; k++)
                                {
                                    if (excelHeader[k].Tag == 1)
                                    {
                                        index = k;
                                        break;
                                    }
                                }
                                if (index >= 0)
                                {
                                    for (int k = 0; k < excelList.Count; k++)
                                    {
                                        // A sheet row is matched by its first UInt64 cell, which
                                        // holds the parsed address. Only the first matching row is
                                        // removed.
                                        if (curAddr == excelList[k].OfType<UInt64>().FirstOrDefault())
                                        {
                                            excelList.RemoveAt(k);
                                            break;
                                        }
                                    }
                                }
                            }
                        }));
                    }
                }
            }
            // Every result adds one to the total, and one to failed or to successful according to
            // its status. WriteQty stores the counters per key in the registry.
            WriteQty(1, info.Status == (int)WorkOnBoards.OPSTA.FAIL ? 1 : 0, info.Status == (int)WorkOnBoards.OPSTA.OK ? 1 : 0);
            up.Board.downLoadSta = (WorkOnBoards.OPSTA)info.Status;
            // The slot shows its final status at 100 percent, green for OK and red for FAIL.
            up.Board_OnFlashProc((WorkOnBoards.OPSTA)info.Status, info.ProcMsg, 100, 100);
            Uc_OnSaveLog(info.LogMsg);
            Uc_OnShowLog(info.LogMsg);
            //如果此端口的下载成功，并且需要频偏校准，添加到下载校准队列
            if (info.Status == (int)WorkOnBoards.OPSTA.OK && SysCfg.IsFreqCalib)
            {
                // Only successful slots are calibrated, one at a time, through queuePort.
                queuePort.Enqueue(up.ucNO);
            }
            if (info.IsSetMacAddr)
            {
                SysCfg.UCInform[up.ucNO - 1] = info;
            }
        }
        private void Uc_OnDownLoadEnd(int Num, UCInformation info)
        {
            // The slot raises this on the UI thread. The result is queued for
            // TimerDownloadEnd_Tick rather than handled here.
            if (SysCfg == null || Num > SysCfg.UCInform.Count)
            {
                return;
            }
            queueDownloadEnd.Enqueue(info);
        }
        private void Uc_OnPortChanged(int Num, string portName)
        {
            // Num is the 1-based slot number. The dongle box passes -1, which refreshes the lists
            // without recording a slot port.
            if (Num >= 0)
            {
                portArray[Num - 1] = portName;
            }
            RefreshPorts();
        }
        private void Uc_OnGetNewMacAddr(int Num)
        {
            // A slot raises this before a single download in MAC mode. The rule is the same as in
            // btnDownload_Click: a failed slot keeps an address that is still free; otherwise it
            // takes the next one, or six zero bytes when none is left.
            if (ucDowns == null || ucDowns.Count < Num)
            {
                return;
            }
            if (ucDowns[Num - 1].Board.downLoadSta == WorkOnBoards.OPSTA.FAIL)
            {
                UInt64 add = SystemBluetoothAddress.ToValue(ucDowns[Num - 1].Board.bluetoothAddrInfo);
                if (!GetBTAddr(add))
                {
                    if (!lsAddr.Contains(add))
                    {
                        lsAddr.Add(add);
                        return;
                    }
                }
            }
            byte[]? newAdrr = GetNewMacAddr();
            if (newAdrr != null)
            {
                ucDowns[Num - 1].Board.bluetoothAddrInfo = newAdrr;
            }
            else
            {
                ucDowns[Num - 1].Board.bluetoothAddrInfo = new byte[6];
            }
        }

        private void Uc_OnShowLog(string info)
        {
            // Workers call this from other threads, so the list is changed on the UI thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Limits that do not parse, or a max that is not above min, fall back to 50 and
                // 10.
                int max = 0;
                int min = 0;
                if (!int.TryParse(txbMinLog.Text, out min) || !int.TryParse(txbMaxLog.Text, out max) || max <= min)
                {
                    max = 50;
                    min = 10;
                }
                // Going past max trims the oldest lines down to min. With 51 lines and limits 50
                // and 10, 41 lines are removed, and the new line makes 11.
                if (lsbLog.Items.Count > max)
                {
                    int count = lsbLog.Items.Count - min;
                    for (int i = 0; i < count; i++)
                    {
                        lsbLog.Items.RemoveAt(0);
                    }
                }
                lsbLog.Items.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": " + info);
            }));
        }
        private void Uc_OnSaveLog(string str, string FilesName = "")
        {
            if (str == null || str.Length == 0 || SysCfg == null)
            {
                return;
            }
            // Logs go to Log\Other\ unless MAC addresses come from a sheet. In that mode they go
            // to a folder named after the given file name, or after the loaded sheet's name when
            // no name is given.
            string path = string.Empty;
            path = AppDomain.CurrentDomain.BaseDirectory + "\\Log\\Other\\";
            if (FilesName != null && FilesName.Length > 0)
            {
                if (SysCfg.IsMacAddr && SysCfg.IsUseExcelMac)
                {
                    path = AppDomain.CurrentDomain.BaseDirectory + "\\Log\\" + Path.GetFileName(FilesName) + "\\";
                }
            }
            else
            {
                if (SysCfg.IsMacAddr && SysCfg.IsUseExcelMac && ExcelFileName != null && ExcelFileName.Length > 0)
                {
                    path = AppDomain.CurrentDomain.BaseDirectory + "\\Log\\" + Path.GetFileName(ExcelFileName) + "\\";
                }
            }
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // There is one file per day, named yyyyMMdd.txt, opened for append for each line. The
            // using block closes it even when writing fails.
            using (StreamWriter sw = new StreamWriter(path + DateTime.Now.ToString("yyyyMMdd") + ".txt", true))
            {
                sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": " + str);
                sw.Close();
            }
        }
        #endregion
        #region 函数方法
        /// <summary>
        /// 刷新端口
        /// </summary>
        private void RefreshPorts()
        {
            // Returns until the port list, the slots and SysCfg all exist.
            if (PortMgr == null || ucDowns == null || PortMgr.PortNames == null)
            {
                return;
            }
            string[]? portNames = PortMgr.PortNames;
            if (portNames == null || SysCfg == null)
            {
                return;
            }
            //各个端口修改时候刷新
            foreach (var item in ucDowns)
            {
                // Each slot sees the system ports, minus those chosen by other slots, minus the
                // dongle port while calibration is on, plus an empty entry for no port. Example:
                // ports COM3, COM4 and COM5, with slot 1 on COM3 and slot 2 on COM4, give slot 1
                // the list COM3, COM5 and the empty entry.
                List<string> list = new List<string>(portNames);
                for (int j = 0; j < portArray.Length; j++)
                {
                    if (item.curPort != portArray[j] && list.Contains(portArray[j]))
                    {
                        list.Remove(portArray[j]);
                    }
                }
                if (SysCfg.IsFreqCalib && list.Contains(SysCfg.DonglePort))
                {
                    list.Remove(SysCfg.DonglePort);
                }
                list.Add("");
                string[] ports = list.ToArray();
                item.RefreshPort(ports, item.curPort);
            }
            //参数配置的Dongle
            List<string> lstDongle = new List<string>(portNames);
            // The dongle list drops every port a slot has chosen, except the dongle's own port.
            for (int j = 0; j < portArray.Length; j++)
            {
                if (SysCfg.DonglePort != portArray[j] && lstDongle.Contains(portArray[j]))
                {
                    lstDongle.Remove(portArray[j]);
                }
            }
            lstDongle.Add("");
            cboDonglePort.ItemsSource = lstDongle.ToArray();
            //配置了Dongle端口，不让其他口选
            if (lstDongle.Contains(SysCfg.DonglePort))
            {
                // The saved dongle port is selected again only while it is still in the list.
                cboDonglePort.SelectedItem = SysCfg.DonglePort;
            }
            // The test window gets the full list, without the slot filtering.
            if (WinTest != null && WinTest.curPort != null)
            {
                WinTest?.RefreshPort(portNames, WinTest.curPort);
            }
        }
        /// <summary>
        /// 设置mac地址是否显示
        /// </summary>
        /// <param name="show">是否显示</param>
        private void ShowMacAddr(bool show)
        {
            bool isReset = false;
            if (ucDowns == null || SysCfg == null)
            {
                return;
            }
            // Each slot's address box is shown or hidden to match the MAC setting.
            for (int i = 0; i < ucDowns.Count; i++)
            {
                ucDowns[i].ShowMacAddr(show);
                if (isReset)
                {
                    if (SysCfg.IsMacAddr)
                    {
                        if (i < SysCfg.UCInform.Count)
                        {
                            ucDowns[i].Board.downLoadSta = (WorkOnBoards.OPSTA)SysCfg.UCInform[i].Status;
                        }
                        else
                        {
                            ucDowns[i].Board.downLoadSta = WorkOnBoards.OPSTA.INIT;
                        }
                    }
                    else
                    {
                        ucDowns[i].Board.downLoadSta = WorkOnBoards.OPSTA.INIT;
                    }
                }
            }
        }

        /// <summary>
        /// 下载完成应答方法
        /// </summary>
        /// <param name="flag"></param>
        private void LockUI(bool flag)
        {
            // flag is false at the start of a batch and true when Timer_Elapsed sees all slots
            // idle. The download and unlock buttons follow flag in every case.
            btnDownload.IsEnabled = flag;
            btnUnlock.IsEnabled = flag;
            // While the password lock is on, the settings stay disabled whichever way flag goes.
            if (isLock)
            {
                txbAppFilePath.IsEnabled = false;
                btnSelectAppFile.IsEnabled = false;
                cboBaudrate.IsEnabled = false;
                chkJTAGSWD.IsEnabled = false;
                chkReadProtect.IsEnabled = false;
                chkFreqCalib.IsEnabled = false;
                chkMacAddr.IsEnabled = false;
                chkEarse.IsEnabled = false;
                chkSwBoot.IsEnabled = false;
                txbCtlNum.IsEnabled = false;
                btnConfigCtl.IsEnabled = false;

                menuLanguage.IsEnabled = false;
                btnNVDS.IsEnabled = false;
                btnClearDB.IsEnabled = false;
                chkAppFilePath.IsEnabled = false;
                chkCfgFilePath.IsEnabled = false;
                chkUserFilePath.IsEnabled = false;
                chkOTPEfuseFilePath.IsEnabled = false;
                txbCfgFliePath.IsEnabled = false;
                txbUserFliePath.IsEnabled = false;
                txbOTPEfuseFilePath.IsEnabled = false;
                txbUserFlieAddr.IsEnabled = false;
                txbOTPEfuseOffsetAddr.IsEnabled = false;
                btnSelectCfgFlie.IsEnabled = false;
                btnSelectUserFlie.IsEnabled = false;
                btnSelectOTPEfuseFile.IsEnabled = false;

                txbBtStartAddr.IsEnabled = false;
                txbBtEndAddr.IsEnabled = false;
                gridMacAddr.IsEnabled = false;
                txbFreqOffset.IsEnabled = false;
                txbMinRSSI.IsEnabled = false;
                txbMaxRSSI.IsEnabled = false;
                cboDonglePort.IsEnabled = false;
                return;
            }
            txbAppFilePath.IsEnabled = flag;
            btnSelectAppFile.IsEnabled = flag;
            cboBaudrate.IsEnabled = flag;
            chkJTAGSWD.IsEnabled = flag;
            chkReadProtect.IsEnabled = flag;
            chkFreqCalib.IsEnabled = flag;
            chkMacAddr.IsEnabled = flag;
            chkEarse.IsEnabled = flag;
            chkSwBoot.IsEnabled = flag;
            txbCtlNum.IsEnabled = flag;
            btnConfigCtl.IsEnabled = flag;

            menuLanguage.IsEnabled = flag;
            menuConfig.IsEnabled = flag;

            chkAppFilePath.IsEnabled = flag;
            chkCfgFilePath.IsEnabled = flag;
            chkUserFilePath.IsEnabled = flag;
            chkOTPEfuseFilePath.IsEnabled = flag;
            txbCfgFliePath.IsEnabled = flag;
            txbUserFliePath.IsEnabled = flag;
            txbOTPEfuseFilePath.IsEnabled = flag;
            txbUserFlieAddr.IsEnabled = flag;
            txbOTPEfuseOffsetAddr.IsEnabled = flag;
            btnSelectCfgFlie.IsEnabled = flag;
            btnSelectUserFlie.IsEnabled = flag;
            btnSelectOTPEfuseFile.IsEnabled = flag;

            txbFreqOffset.IsEnabled = flag;
            txbMinRSSI.IsEnabled = flag;
            txbMaxRSSI.IsEnabled = flag;
            cboDonglePort.IsEnabled = flag;
            // The address range controls follow the MAC checkbox rather than flag.
            if ((bool)chkMacAddr.IsChecked)
            {
                gridMacAddr.IsEnabled = true;
                txbBtStartAddr.IsEnabled = true;
                txbBtEndAddr.IsEnabled = true;
            }
            else
            {
                gridMacAddr.IsEnabled = false;
                txbBtStartAddr.IsEnabled = false;
                txbBtEndAddr.IsEnabled = false;

            }
        }

        /// <summary>
        /// 检查单项设置并刷新下载按钮状态
        /// </summary>
        /// <param name="uiConfig"></param>
        /// <param name="sta"></param>
        private void CheckSingleCondition(UI_CONFIG uiConfig, int sta)
        {
            // Returns until both the slots and SysCfg exist.
            if (ucDowns == null || SysCfg == null)
            {
                return;
            }
            // Each case first copies the related SysCfg values into the shared WorkOnBoards
            // fields, and the cases with a bit then record sta in SetFlag. The Cfg, user, OTP,
            // JTAG, read-protect and erase cases only copy values.
            switch (uiConfig)
            {
                case UI_CONFIG.AppFile:
                    WorkOnBoards.isAppSelected = SysCfg.IsAppSelected;
                    WorkOnBoards.appBuff = SysCfg.AppFileBuff;
                    WorkOnBoards.appBuffLength = SysCfg.AppFileLength;
                    WorkOnBoards.appFileName = SysCfg.AppFileName != null ? SysCfg.AppFileName : "";
                    WorkOnBoards.appBuffCRC16 = (UInt16)SysCfg.AppFileCRC16;
                    SetFlag = SetBit(SetFlag, 0, sta);
                    break;
                case UI_CONFIG.CfgFile:
                    WorkOnBoards.isCfgSelected = SysCfg.IsCfgSelected;
                    WorkOnBoards.CfgFileData = SysCfg.CfgFileData;
                    break;
                case UI_CONFIG.UserFile:
                    WorkOnBoards.isUserSelected = SysCfg.IsUserSelected;
                    WorkOnBoards.userBuff = SysCfg.UserFileBuff;
                    WorkOnBoards.userBuffLength = SysCfg.UserFileLength;
                    WorkOnBoards.userFileName = SysCfg.UserFileName != null ? SysCfg.UserFileName : "";
                    WorkOnBoards.userBuffCRC16 = (UInt16)SysCfg.UserFileCRC16;
                    WorkOnBoards.userInitAddr = Convert.ToInt32(SysCfg.UserStartAddr, 16);
                    break;
                case UI_CONFIG.OTPEfuseFile:
                    WorkOnBoards.isOTPEfuseSelected = SysCfg.IsOTPEfuseSelected;
                    WorkOnBoards.OTPEfuseBuff = SysCfg.OTPEfuseFileBuff;
                    WorkOnBoards.OTPEfuseBuffLength = SysCfg.OTPEfuseFileLength;
                    WorkOnBoards.OTPEfuseFileName = SysCfg.OTPEfuseFileName != null ? SysCfg.OTPEfuseFileName : "";
                    WorkOnBoards.OTPEfuseBuffCRC16 = (UInt16)SysCfg.OTPEfuseFileCRC16;
                    WorkOnBoards.OTPEfuseOffsetAddr = Convert.ToInt32(SysCfg.OTPEfuseOffsetAddr, 16);
                    break;
                case UI_CONFIG.Baudrate:
                    foreach (var item in ucDowns)
                    {
                        item.baudrate = SysCfg.Baudrate;
                    }
                    SetFlag = SetBit(SetFlag, 1, sta);
                    break;
                case UI_CONFIG.BlueToothStartAddr:
                    SetFlag = SetBit(SetFlag, 2, sta);
                    break;
                case UI_CONFIG.BlueToothEndAddr:
                    SetFlag = SetBit(SetFlag, 3, sta);
                    break;
                case UI_CONFIG.MacAddr:
                    WorkOnBoards.isMacAddr = SysCfg.IsMacAddr;
                    SetFlag = SetBit(SetFlag, 4, sta);
                    break;
                case UI_CONFIG.UseExcelMac:
                    WorkOnBoards.isUseExcelMac = SysCfg.IsUseExcelMac;
                    SetFlag = SetBit(SetFlag, 5, sta);
                    break;
                case UI_CONFIG.JtagSWD:
                    WorkOnBoards.isJtagSwdLock = SysCfg.IsJTAGSWD;
                    break;
                case UI_CONFIG.ReadProtect:
                    WorkOnBoards.isReadProtect = SysCfg.IsReadProtec;
                    break;
                case UI_CONFIG.FreqCalib:
                    WorkOnBoards.isFreqCalib = SysCfg.IsFreqCalib;
                    SetFlag = SetBit(SetFlag, 6, sta);
                    break;
                case UI_CONFIG.EarseFlash:
                    WorkOnBoards.isEarseFlash = SysCfg.IsEarseFlash;
                    break;
                // Other re-runs the MAC, calibration and address checks. Each nested call also
                // re-evaluates the buttons, and this call's own evaluation runs last.
                case UI_CONFIG.Other:
                    CheckSingleCondition(UI_CONFIG.MacAddr, SysCfg.IsMacAddr ? 1 : 0);
                    TextChanged(new object(), null);
                    txb_TextChanged(new object(), null);
                    break;
                default:
                    break;
            }
            //改变单个小口下载情况
            bool sta1 = false;
            // The buttons are enabled when all seven bits are set, or when the bits the current
            // mode needs are set: sheet mode needs 0x33 (app, baud, MAC, sheet), range mode needs
            // 0x1F (app, baud, both bounds, MAC), and no MAC needs 0x03 (app, baud). Example: MAC
            // off with app, baud and valid calibration gives 0x43; 0x43 & 0x03 is 0x03, so the
            // buttons are enabled.
            if (SetFlag == 0x7F)
            {
                sta1 = true;
            }
            if (SysCfg.IsMacAddr && SysCfg.IsUseExcelMac)
            {
                if ((SetFlag & 0x33) == 0x33)
                {
                    sta1 = true;
                }
            }
            else if (SysCfg.IsMacAddr && !SysCfg.IsUseExcelMac)
            {
                if ((SetFlag & 0x1F) == 0x1F)
                {
                    sta1 = true;
                }
            }
            else
            {
                if ((SetFlag & 0x03) == 0x03)
                {
                    sta1 = true;
                }
            }
            // Bit 6 is required in every mode. TextChanged sets it unless calibration is on with
            // an invalid field or no dongle.
            if ((SetFlag & 0x40) != 0x40)
            {
                sta1 = false;
            }
            // A selected user, OTP or cfg file must also have its data loaded, whatever the bits
            // say.
            if (SysCfg.IsUserSelected)
            {
                if (SysCfg.UserFileBuff == null)
                {
                    sta1 = false;
                }
            }
            if (SysCfg.IsOTPEfuseSelected)
            {
                if (SysCfg.OTPEfuseFileBuff == null)
                {
                    sta1 = false;
                }
            }
            if (SysCfg.IsCfgSelected)
            {
                if (SysCfg.CfgFileData == null)
                {
                    sta1 = false;
                }
            }
            if (sta1)
            {
                foreach (var item in ucDowns)
                {
                    item.btnDownload.IsEnabled = true;
                }
                btnDownload.IsEnabled = true;
            }
            else
            {
                foreach (var item in ucDowns)
                {
                    item.btnDownload.IsEnabled = false;
                }
                btnDownload.IsEnabled = false;
            }
            // The slots' address boxes are kept in step with the MAC setting after every check.
            ShowMacAddr(SysCfg.IsMacAddr);
        }

        /// <summary>
        ///                         检查下载条件
        /// </summary>
        /// <returns></returns>
        private bool CheckSettingCondition()
        {
            // Unlike CheckSingleCondition, this runs only when a batch starts, and it explains
            // what is missing in a message box.
            bool zn = languageType == "zh-CN";
            string Msg = string.Empty;
            // Problems are numbered in order. With no app file and a baud rate of 0, the message
            // lists "1、No download file selected" and then "2、No serial port baud rate selected".
            int index = 1;
            string str = string.Empty;

            if (SysCfg == null)
            {
                return false;
            }
            if (SysCfg.AppFileName == null)
            {
                str = zn ? "未选择烧录文件\r\n" : "No download file selected\r\n";
                Msg += $"{index++}、" + str;
            }
            if (SysCfg.Baudrate == 0)
            {
                str = zn ? "未选择串口波特率\r\n" : "No serial port baud rate selected\r\n";
                Msg += $"{index++}、" + str;
            }
            if (SysCfg.IsMacAddr)
            {
                if (SysCfg.IsUseExcelMac)
                {
                    // Only an empty name is caught here. The header and row checks below catch a
                    // sheet that did not load.
                    if (SysCfg.ExcelFileName == string.Empty)
                    {
                        str = zn ? "未选择Excel文件\r\n" : "No Excel file selected\r\n";
                        Msg += $"{index++}、" + str;
                    }
                    else
                    {
                        if (excelHeader == null || excelHeader.Count == 0)
                        {
                            str = zn ? "Excel文件表头错误\r\n" : "Excel file header error\r\n";
                            Msg += $"{index++}、" + str;
                        }
                        if (excelList.Count == 0)
                        {
                            str = zn ? "Excel文件无可用记录\r\n" : "Excel file has no available records\r\n";
                            Msg += $"{index++}、" + str;
                        }
                    }
                }
                else
                {
                    // In range mode only the length of each bound is checked here.
                    // CompBluetoothAddress checks their order when they are typed.
                    if (SysCfg.BlueToothStartAddr == null || SysCfg.BlueToothStartAddr.Length != 6)
                    {
                        str = zn ? "蓝牙起始地址不正确\r\n" : "Bluetooth start address error\r\n";
                        Msg += $"{index++}、" + str;
                    }
                    if (SysCfg.BlueToothEndAddr == null || SysCfg.BlueToothEndAddr.Length != 6)
                    {
                        str = zn ? "蓝牙结束地址不正确\r\n" : "Bluetooth end address error\r\n";
                        Msg += $"{index++}、" + str;
                    }
                }
            }
            if (Msg != string.Empty)
            {
                str = zn ? "下载提示：" : "Download prompt:";
                MessageBox.Show(Msg, str);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 对比蓝牙地址
        /// </summary>
        /// <returns></returns>
        private bool CompBluetoothAddress()
        {
            // Both boxes are parsed with HexStrToBytes, and anything that does not give six bytes
            // is rejected.
            byte[]? btStart = CylaTo.FirmwareFile.HexStrToBytes(txbBtStartAddr.Text);
            byte[]? btEnd = CylaTo.FirmwareFile.HexStrToBytes(txbBtEndAddr.Text);
            if (btStart == null)
            {
                return false;
            }
            if (btEnd == null)
            {
                return false;
            }
            if (btStart.Length != 6)
            {
                return false;
            }
            if (btEnd.Length != 6)
            {
                return false;
            }
            // Reversing the bytes and padding with two zeros makes a little-endian UInt64 whose
            // first byte is the most significant: 11:22:33:44:55:66 gives 0x112233445566.
            List<byte> list = new List<byte>();
            list.AddRange(btStart.Reverse().ToArray());
            list.Add(0x00);
            list.Add(0x00);
            UInt64 start = BitConverter.ToUInt64(list.ToArray(), 0);

            list.Clear();
            list.AddRange(btEnd.Reverse().ToArray());
            list.Add(0x00);
            list.Add(0x00);
            UInt64 end = BitConverter.ToUInt64(list.ToArray(), 0);
            // The end must be strictly above the start.
            if (start >= end)
            {
                return false;
            }
            bool startChanged = false, endChanged = false;
            if (SysCfg != null)
            {
                if (SysCfg.BlueToothStartAddr == null || !SysCfg.BlueToothStartAddr.SequenceEqual(btStart))
                {
                    SysCfg.BlueToothStartAddr = btStart;
                    startChanged = true;
                }
                if (SysCfg.BlueToothEndAddr == null || !SysCfg.BlueToothEndAddr.SequenceEqual(btEnd))
                {
                    SysCfg.BlueToothEndAddr = btEnd;
                    endChanged = true;
                }
                // A changed range restarts allocation from its start and resets every slot to
                // INIT.
                if (startChanged || endChanged)
                {
                    SysCfg.BlueToothCurrAddr = btStart;
                    txbBtCurrAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(SysCfg.BlueToothCurrAddr, ":");
                    for (int i = 0; i < ucDowns?.Count; i++)
                    {
                        ucDowns[i].Board.downLoadSta = WorkOnBoards.OPSTA.INIT;
                    }
                }
            }
            // Checked after a new range has reset the current address to its start.
            UInt64 curr = SystemBluetoothAddress.ToValue(SysCfg?.BlueToothCurrAddr);
            // The current address must be below the end, so a fully used range turns both boxes
            // red.
            if (curr >= end)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 得到蓝牙地址
        /// </summary>
        /// <returns></returns>
        public byte[]? GetNewMacAddr()
        {
            // Returns the next address for one slot and reserves it in lsAddr. It is null when
            // none is left.
            if (SysCfg == null)
            {
                return null;
            }
            //以Exce的为准
            if (SysCfg.IsUseExcelMac)
            {
                // Sheet mode: rows are tried in sheet order, and the first address that is neither
                // in the sheet's table nor reserved is reserved and returned. A value of 0 means
                // the row has no parsed address, and it is skipped.
                if (excelList == null || excelList.Count == 0)
                {
                    return null;
                }
                if (excelHeader == null)
                {
                    return null;
                }
                int columnIndex = -1;
                for (int i = 0; i < excelHeader.Count; i++)
                {
                    if (excelHeader[i].Tag == 1)
                    {
                        columnIndex = i;
                        break;
                    }
                }
                // Without an address column, no address can be given.
                if (columnIndex == -1)
                {
                    return null;
                }
                for (int i = 0; i < excelList.Count; i++)
                {
                    UInt64 newaddr = excelList[i].OfType<UInt64>().FirstOrDefault();
                    if (newaddr != 0)
                    {
                        if (!GetBTAddr(newaddr))
                        {
                            if (!lsAddr.Contains(newaddr))
                            {
                                lsAddr.Add(newaddr);
                                // The byte order matches the range case: the low six bytes, most
                                // significant first.
                                return BitConverter.GetBytes(newaddr).Take(6).Reverse().ToArray();
                            }
                        }
                    }
                }
                return null;
            }
            if (SysCfg.BlueToothStartAddr?.Length != 6)
            {
                return null;
            }
            if (SysCfg.BlueToothEndAddr?.Length != 6)
            {
                return null;
            }
            if (SysCfg.BlueToothCurrAddr?.Length != 6)
            {
                return null;
            }
            // Range mode walks from the current address up to the end, including the end.
            UInt64 start = SystemBluetoothAddress.ToValue(SysCfg.BlueToothStartAddr);
            UInt64 curAddr = SystemBluetoothAddress.ToValue(SysCfg.BlueToothCurrAddr);
            UInt64 end = SystemBluetoothAddress.ToValue(SysCfg.BlueToothEndAddr);

            if (start >= end)
            {
                return null;
            }
            for (UInt64 i = curAddr; i <= end; i++)
            {
                byte[] newAddr = BitConverter.GetBytes(i);
                byte[] newMACAddr = newAddr.Take(6).Reverse().ToArray();
                // Stored addresses are skipped, and the current address moves over them, so later
                // calls start further on.
                if (GetBTAddr(i))
                {
                    // Invoke runs inline on the UI thread, which is where btnDownload_Click and
                    // the slot's events call from.
                    this.Dispatcher.Invoke(() =>
                    {
                        SysCfg.BlueToothCurrAddr = newMACAddr;
                        txbBtCurrAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(SysCfg.BlueToothCurrAddr, ":");
                    });
                    continue;
                }
                else
                {
                    // An address reserved by another slot is skipped in the same way.
                    if (lsAddr.Contains(i))
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            SysCfg.BlueToothCurrAddr = newMACAddr;
                            txbBtCurrAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(SysCfg.BlueToothCurrAddr, ":");
                        });
                    }
                    else
                    {
                        // The current address is left on the address handed out, not after it. The
                        // next call finds that address reserved or stored and moves on. Example:
                        // with current ...:10 stored and ...:11 free, the call returns ...:11 and
                        // leaves current at ...:11.
                        lsAddr.Add(i);
                        this.Dispatcher.Invoke(() =>
                        {
                            SysCfg.BlueToothCurrAddr = newMACAddr;
                            txbBtCurrAddr.Text = CylaTo.FirmwareFile.BytesToHexStr(SysCfg.BlueToothCurrAddr, ":");
                        });
                        return newMACAddr;
                    }
                }
            }
            // Null once every address up to the end is stored or reserved.
            return null;
        }

        /// <summary>
        /// 转义表名中的单引号
        /// </summary>
        /// <param name="name">表名</param>
        /// <returns></returns>
        private static string EscapeTableName(string name)
        {
            // Single quotes are doubled so the name stays one quoted SQL name: a'b.xlsx becomes
            // a''b.xlsx inside '...'.
            return name.Replace("'", "''");
        }

        /// <summary>
        /// 存储蓝牙地址
        /// </summary>
        /// <param name="addr">存储的蓝牙地址</param>
        /// <returns></returns>
        public bool SetBTAddr(byte[]? addr)
        {
            // Only six-byte addresses are stored.
            if (addr == null || addr.Length != 6)
            {
                return false;
            }
            UInt64 curAddr = SystemBluetoothAddress.ToValue(addr);
            string str = string.Empty;
            //使用Excel地址时存入对应的表
            if (SysCfg != null && SysCfg.IsUseExcelMac && ExcelFileName != string.Empty)
            {
                //确保表存在
                str = $"CREATE TABLE IF NOT EXISTS '" + EscapeTableName(ExcelFileName) + $"' (Addr INTEGER PRIMARY KEY NOT NULL, Time String);";
                // In sheet mode, used addresses go to a table named after the sheet file, created
                // on first use. A failure here is logged and shown, but the insert is still tried.
                if (!sqliteHelper.ExecuteNonQuery(str))
                {
                    Uc_OnSaveLog(str, ExcelFileName);
                    Uc_OnShowLog(str);
                    MessageBox.Show(str, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                //Excel存储的实在Excel的表中
                str = $"insert into '{EscapeTableName(ExcelFileName)}'(Addr, Time) values({curAddr}, '{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}');";
            }
            else
            {
                //1.判断表是否存在
                if (sqliteHelper.TableExists("MacAddrTable"))
                {
                    // Range mode uses MacAddrTable. A table that lacks the Time column gets it
                    // added before the insert.
                    List<string>? lstFields = sqliteHelper.GetFields("MacAddrTable");
                    if (lstFields != null)
                    {
                        if (!lstFields.Contains("Time"))
                        {
                            str = "ALTER TABLE MacAddrTable ADD Time TEXT";
                            if (!sqliteHelper.ExecuteNonQuery(str))
                            {
                                Uc_OnSaveLog(str);
                                Uc_OnShowLog(str);
                                MessageBox.Show(str, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
                else
                {
                    str = $"CREATE TABLE IF NOT EXISTS MacAddrTable (Addr INTEGER PRIMARY KEY NOT NULL, Time String);";
                    if (!sqliteHelper.ExecuteNonQuery(str))
                    {
                        Uc_OnSaveLog(str);
                        Uc_OnShowLog(str);
                        MessageBox.Show(str, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                //2.插入记录及当前时间
                str = $"insert into MacAddrTable(Addr, Time) values({curAddr}, '{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}');";
            }
            // Returns whether the insert ran. A duplicate address makes the statement fail on the
            // Addr primary key, and the failure is logged under the sheet's name or the default
            // folder, then shown.
            bool sta = sqliteHelper.ExecuteNonQuery(str);
            if (!sta)
            {
                if (SysCfg != null && SysCfg.IsUseExcelMac && ExcelFileName != string.Empty)
                {
                    Uc_OnSaveLog(str, ExcelFileName);
                }
                else
                {
                    Uc_OnSaveLog(str, "");
                }
                Uc_OnShowLog(str);
                MessageBox.Show(str, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return sta;
        }

        /// <summary>
        /// 判断地址是否重复
        /// </summary>
        /// <param name="curAddr">当前地址</param>
        /// <returns>true存在；false不存在</returns>
        public bool GetBTAddr(UInt64 curAddr)
        {
            // The table choice and schema steps are the same as in SetBTAddr, so the lookup runs
            // against a table that has already been created and upgraded.
            string str = string.Empty;
            //使用Excel地址时查询对应的表
            if (SysCfg != null && SysCfg.IsUseExcelMac && ExcelFileName != string.Empty)
            {
                //确保表存在
                str = "CREATE TABLE IF NOT EXISTS '" + EscapeTableName(ExcelFileName) + "' (Addr INTEGER PRIMARY KEY NOT NULL, Time String);";
                if (!sqliteHelper.ExecuteNonQuery(str))
                {
                    Uc_OnSaveLog(str, ExcelFileName);
                    Uc_OnShowLog(str);
                    MessageBox.Show(str, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                str = $"select Addr from '{EscapeTableName(ExcelFileName)}' where Addr = {curAddr} ;";
            }
            else
            {
                if (sqliteHelper.TableExists("MacAddrTable"))
                {
                    List<string>? lstFields = sqliteHelper.GetFields("MacAddrTable");
                    if (lstFields != null)
                    {
                        if (!lstFields.Contains("Time"))
                        {
                            str = "ALTER TABLE MacAddrTable ADD Time TEXT";
                            if (!sqliteHelper.ExecuteNonQuery(str))
                            {
                                Uc_OnSaveLog(str);
                                Uc_OnShowLog(str);
                                MessageBox.Show(str, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
                else
                {
                    str = $"CREATE TABLE IF NOT EXISTS MacAddrTable (Addr INTEGER PRIMARY KEY NOT NULL, Time String);";
                    if (!sqliteHelper.ExecuteNonQuery(str))
                    {
                        Uc_OnSaveLog(str);
                        Uc_OnShowLog(str);
                        MessageBox.Show(str, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                str = $"select Addr from MacAddrTable where Addr = {curAddr} ;";
            }
            // Found means a returned row with a non-zero Addr. An address of 0 therefore reads as
            // not stored.
            long id = 0;
            SqliteDataReader reader = sqliteHelper.ExecuteReader(str);
            while (reader.Read())
            {
                id = reader.GetInt64(0);
            }
            reader.Close();
            return id != 0;
        }

        /// <summary>
        /// 得到所有存储记录
        /// </summary>
        /// <returns></returns>
        public List<UInt64>? GetAllInfo()
        {
            // Reads every address stored for the loaded sheet. When there are none, the result is
            // null rather than an empty list, and OpenExcelFile then keeps every row.
            List<UInt64> lstAddr = new List<UInt64>();
            string str = "select Addr from '" + EscapeTableName(ExcelFileName) + "';";
            SqliteDataReader reader = sqliteHelper.ExecuteReader(str);
            while (reader.Read())
            {
                lstAddr.Add((UInt64)reader.GetInt64(0));
            }
            reader.Close();
            if (lstAddr.Count <= 0)
            {
                return null;
            }
            return lstAddr;
        }

        /// <summary>
        ///  管理所有控件状态
        /// </summary>
        private void PassWordLockUI()
        {
            // The settings are enabled exactly when the lock is off.
            bool sta = !isLock;
            cboBaudrate.IsEnabled = sta;
            chkJTAGSWD.IsEnabled = sta;
            chkReadProtect.IsEnabled = sta;
            chkFreqCalib.IsEnabled = sta;
            chkMacAddr.IsEnabled = sta;
            chkEarse.IsEnabled = sta;
            chkSwBoot.IsEnabled = sta;
            txbCtlNum.IsEnabled = sta;
            btnConfigCtl.IsEnabled = sta;

            menuLanguage.IsEnabled = sta;
            btnNVDS.IsEnabled = sta;
            btnClearDB.IsEnabled = sta;
            chkAppFilePath.IsEnabled = sta;
            chkCfgFilePath.IsEnabled = sta;
            chkUserFilePath.IsEnabled = sta;
            chkOTPEfuseFilePath.IsEnabled = sta;
            btnSelectAppFile.IsEnabled = sta;
            btnSelectCfgFlie.IsEnabled = sta;
            btnSelectUserFlie.IsEnabled = sta;
            btnSelectOTPEfuseFile.IsEnabled = sta;

            txbBtStartAddr.IsEnabled = sta;
            txbBtEndAddr.IsEnabled = sta;
            txbUserFlieAddr.IsEnabled = sta;
            txbOTPEfuseOffsetAddr.IsEnabled = sta;
            gridMacAddr.IsEnabled = sta;
            txbFreqOffset.IsEnabled = sta;
            txbMinRSSI.IsEnabled = sta;
            txbMaxRSSI.IsEnabled = sta;
            cboDonglePort.IsEnabled = sta;
            if (ucDowns == null)
            {
                return;
            }
            for (int i = 0; i < ucDowns.Count; i++)
            {
                ucDowns[i].isLock = isLock;
                ucDowns[i].btnLog.IsEnabled = sta;
                // A slot's port box stays disabled while its port is open or the window is locked.
                ucDowns[i].cboPorts.IsEnabled = !(ucDowns[i].Board.sPort.IsOpen || ucDowns[i].isLock);
            }
        }

        #endregion Method
        /// <summary>
        /// The key is the sheet name when MAC addresses come from a sheet, and DownloadQty
        /// otherwise, so each sheet keeps its own counts.
        /// </summary>
        private void ReadQty()
        {
            //是否在Excel中
            if ((SysCfg != null && SysCfg.IsMacAddr) && (SysCfg != null && SysCfg.IsUseExcelMac) && ExcelFileName != string.Empty)
            {
                dlInfo.FileName = ExcelFileName;
            }
            else
            {
                dlInfo.FileName = "DownloadQty";
            }
            // Counts are stored as "total,failed,success", with "0,0,0" as the default. A part
            // that does not parse counts as 0, and a value without exactly three parts leaves the
            // previous counts.
            string str = RegConfig.Read<string>(regConfigKey, dlInfo.FileName, "0,0,0");
            if (str != null)
            {
                List<string> lst = str.Split(',').ToList();
                if (lst.Count == 3)
                {
                    int value = 0;
                    int.TryParse(lst[0], out value);
                    dlInfo.TotalQty = value;
                    int.TryParse(lst[1], out value);
                    dlInfo.FailedQty = value;
                    int.TryParse(lst[2], out value);
                    dlInfo.SuccessedQty = value;
                }
            }
            // Invoke lets this run from any thread, and it runs inline on the UI thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                sbiQtyStatus.Content = $"{dlInfo.FileName}: [TotalQty:{dlInfo.TotalQty},FailedQty:{dlInfo.FailedQty},SuccessedQty:{dlInfo.SuccessedQty}]";
                txbRequestMacQty.Text = $"Total:{dlInfo.TotalQty}，Failed:{dlInfo.FailedQty}，Successed:{dlInfo.SuccessedQty}";
            }));
        }
        /// <summary>
        /// Adds to the stored counters and shows the new totals. SaveInfo calls it once per result.
        /// </summary>
        private void WriteQty(int totalAdd, int failedAdd, int successedAdd)
        {
            //是否在Excel中
            if ((SysCfg != null && SysCfg.IsMacAddr) && (SysCfg != null && SysCfg.IsUseExcelMac) && ExcelFileName != string.Empty)
            {
                dlInfo.FileName = ExcelFileName;
            }
            else
            {
                dlInfo.FileName = "DownloadQty";
            }
            // The stored counts are re-read before adding, so the registry value is the base:
            // "10,2,8" plus one failure becomes "11,3,8".
            ReadQty();
            dlInfo.TotalQty += totalAdd;
            dlInfo.FailedQty += failedAdd;
            dlInfo.SuccessedQty += successedAdd;
            RegConfig.Write(regConfigKey, dlInfo.FileName, $"{dlInfo.TotalQty},{dlInfo.FailedQty},{dlInfo.SuccessedQty}");
            this.Dispatcher.Invoke(new Action(() =>
            {
                sbiQtyStatus.Content = $"{dlInfo.FileName}: [TotalQty:{dlInfo.TotalQty},FailedQty:{dlInfo.FailedQty},SuccessedQty:{dlInfo.SuccessedQty}]";
                txbRequestMacQty.Text = $"Total:{dlInfo.TotalQty}，Failed:{dlInfo.FailedQty}，Successed:{dlInfo.SuccessedQty}";
            }));
        }
        private void FreqOffsetCal(int Num)
        {
            // This runs on a pool thread started by TimerDongle_Tick. Each exit clears
            // IsCalFreqOffset, so the next queued slot can start.
            if (SysCfg == null || ucDowns == null || ucDowns.Count < Num)
            {
                IsCalFreqOffset = false;
                return;
            }
            ucDownloadPort ucDown = ucDowns[Num - 1];
            IsCalFreqOffset = true;
            // IsLockUI keeps the slot marked busy during calibration.
            ucDown.IsLockUI = true;
            string msg = string.Empty;
            msg = languageType == "zh-CN" ? $"{Num}# 开始频偏校准..." : $"{Num}# Start frequency offset calibration...";
            ucDown.Log(msg);
            Uc_OnSaveLog(msg);
            // Calibration uses the dongle port, the RSSI limits and the offset as they are in
            // SysCfg at this moment.
            bool sta = ucDown.FreqCal.Start(ucDown, SysCfg.DonglePort, SysCfg.MinRSSI, SysCfg.MaxRSSI, SysCfg.FreqOffset);
            if (sta)
            {
                if (failedFOList.Contains(Num))
                {
                    failedFOList.Remove(Num);
                }
                msg = languageType == "zh-CN" ? $"{Num}# 频偏校准成功!" : $"{Num}# Frequency offset calibration successful!";
            }
            else
            {
                msg = languageType == "zh-CN" ? $"{Num}# 频偏校准失败!" : $"{Num}# Frequency offset calibration failed!";
            }
            msg += $"FO Param:{ucDown.FreqCal.freqOffsetParam},FO:{ucDown.FreqCal.freqOffsetValue},RSSI:{ucDown.FreqCal.RSSI}";
            ucDown.Log(msg);
            Uc_OnSaveLog(msg);
            //如果失败，重新尝试二次
            if (!sta)
            {
                // Only a failure without a measured offset or RSSI is retried, and only once per
                // batch. The slot goes into failedFOList and back into queuePort through the UI
                // thread.
                if (ucDown.FreqCal.freqOffsetValue.Length == 0 || ucDown.FreqCal.RSSI.Length == 0)
                {
                    if (!failedFOList.Contains(Num))
                    {
                        failedFOList.Add(Num);
                        this.Dispatcher.Invoke(() => queuePort.Enqueue(Num));
                    }
                }
            }

            // Clearing the two flags ends this calibration, so the next tick can start another.
            ucDown.IsLockUI = false;
            IsCalFreqOffset = false;
        }
        /// <summary>
        /// 设置界面语言
        /// </summary>
        private void SetUILang()
        {
            bool zn = languageType == "zh-CN";
            Version? curVer = Assembly.GetExecutingAssembly().GetName().Version;
            if (curVer != null)
            {
                this.Title = zn ? $"串口批量烧录工具-NVDS Rev{curVer}-Beta" : $"Serial Port Batch Download Tool (NVDS) Rev{curVer}-Beta";
            }
            sbiUsbStatus.Content = zn ? "支持芯片类型：HS6621A3/HS6621CA2/OM6621D1/OM6621CB1/OM6621CC2/OM6621PA1/OM6621E1/OM6626A1" : "Supported chip types：HS6621A3/HS6621CA2/OM6621D1/OM6621CB1/OM6621CC2/OM6621PA1/OM6621E1/OM6626A1";
            // While ucDowns is null, before Init, the slots are labelled later by Init.
            if (ucDowns == null)
            {
                return;
            }
            WorkOnBoards.languageType = languageType;
            // SetNO rebuilds each slot's label in the new language.
            for (int i = 0; i < ucDowns.Count; i++)
            {
                ucDowns[i].languageType = languageType;
                ucDowns[i].SetNO(i + 1);
            }
        }

        /// <summary>
        /// 设置某个bit为1或0
        /// </summary>
        /// <param name="testb">字节</param>
        /// <param name="index">bit索引号</param>
        /// <param name="bitvalue">bit值</param>
        /// <returns>新的字节</returns>
        public Byte SetBit(Byte testb, int index, int bitvalue)
        {
            // Index 0 to 7 selects the mask 1 << index. A bitvalue of 1 sets the bit, and any
            // other value clears it; any other index returns the byte unchanged. Example:
            // SetBit(0x03, 6, 1) gives 0x43, and SetBit(0x43, 0, 0) gives 0x42.
            byte b = testb;
            //设置B中一个位
            if (bitvalue == 1)
            {
                switch (index)
                {
                    case 0: return b = (byte)(b | 0x01);
                    case 1: return b = (byte)(b | 0x02);
                    case 2: return b = (byte)(b | 0x04);
                    case 3: return b = (byte)(b | 0x08);
                    case 4: return b = (byte)(b | 0x10);
                    case 5: return b = (byte)(b | 0x20);
                    case 6: return b = (byte)(b | 0x40);
                    case 7: return b = (byte)(b | 0x80);
                    default: return b;
                }
            }
            else
            {
                switch (index)
                {
                    case 0: return b = (byte)(b & ~0x01);
                    case 1: return b = (byte)(b & ~0x02);
                    case 2: return b = (byte)(b & ~0x04);
                    case 3: return b = (byte)(b & ~0x08);
                    case 4: return b = (byte)(b & ~0x10);
                    case 5: return b = (byte)(b & ~0x20);
                    case 6: return b = (byte)(b & ~0x40);
                    case 7: return b = (byte)(b & ~0x80);
                    default: return b;
                }
            }
        }

        #region FILE FUNCTION
        /// <summary>
        /// Loads an app, user or OTP/eFuse image into SysCfg with its length and CRC16, or the
        /// table data of a cfg file. An empty name goes through FirmwareFile.Open or, for cfg,
        /// through a file dialog.
        /// </summary>
        private void OpenFile(string filename, FILE_TYPE type = FILE_TYPE.APP)
        {
            UInt32 fileLength = 0;
            string fullPath = string.Empty;
            switch (type)
            {
                case FILE_TYPE.APP:
                    byte[]? buff;
                    // An existing path is read directly. Otherwise FirmwareFile.Open receives the
                    // name, and its returned buffer decides success.
                    if (File.Exists(filename))
                    {
                        buff = CylaTo.FirmwareFile.ReadFile(filename, ref fileLength, ref fullPath);
                    }
                    else
                    {
                        buff = CylaTo.FirmwareFile.Open(filename, ref fileLength, ref fullPath);
                    }
                    if (buff != null)
                    {
                        txbAppFilePath.Text = fullPath;
                        txbAppFilePath.ToolTip = fullPath;
                        if (SysCfg == null)
                        {
                            return;
                        }
                        SysCfg.AppFileName = fullPath;
                        SysCfg.AppFileBuff = buff;
                        SysCfg.AppFileLength = buff.Length;
                        CylaTo.CylaTo cylaTo = new CylaTo.CylaTo();
                        // The CRC16 over the whole buffer reaches WorkOnBoards together with the
                        // buffer through CheckSingleCondition.
                        SysCfg.AppFileCRC16 = cylaTo.CRC16_CCITT(buff);
                        CheckSingleCondition(UI_CONFIG.AppFile, 1);
                        string str = languageType == "zh-CN" ? "加载App文件成功。" : "Successfully loaded App file.";
                        Uc_OnShowLog(str);
                        Uc_OnSaveLog(str);
                    }
                    else
                    {
                        // A failed load clears the name, buffer, length and CRC, and clears bit 0,
                        // which disables downloads.
                        txbAppFilePath.Text = "";
                        txbAppFilePath.ToolTip = "";
                        if (SysCfg == null)
                        {
                            return;
                        }
                        SysCfg.AppFileName = null;
                        SysCfg.AppFileBuff = null;
                        SysCfg.AppFileLength = 0;
                        SysCfg.AppFileCRC16 = 0;
                        CheckSingleCondition(UI_CONFIG.AppFile, 0);
                        string str = languageType == "zh-CN" ? "加载App文件失败。" : "Failed to load App file.";
                        Uc_OnShowLog(str);
                        Uc_OnSaveLog(str);
                    }
                    break;
                case FILE_TYPE.USER:
                    {
                        if (File.Exists(filename))
                        {
                            buff = CylaTo.FirmwareFile.ReadFile(filename, ref fileLength, ref fullPath);
                        }
                        else
                        {
                            buff = CylaTo.FirmwareFile.Open(filename, ref fileLength, ref fullPath);
                        }
                        if (buff != null)
                        {
                            txbUserFliePath.Text = fullPath;
                            txbUserFliePath.ToolTip = fullPath;
                            if (SysCfg == null)
                            {
                                return;
                            }
                            SysCfg.UserFileName = fullPath;
                            SysCfg.UserFileBuff = buff;
                            SysCfg.UserFileLength = buff.Length;
                            CylaTo.CylaTo cylaTo = new CylaTo.CylaTo();
                            SysCfg.UserFileCRC16 = cylaTo.CRC16_CCITT(buff);
                            CheckSingleCondition(UI_CONFIG.UserFile, 1);
                            string str = languageType == "zh-CN" ? "加载User文件成功。" : "Successfully loaded User file.";
                            Uc_OnShowLog(str);
                            Uc_OnSaveLog(str);
                        }
                        else
                        {
                            txbUserFliePath.Text = "";
                            txbUserFliePath.ToolTip = string.Empty;
                            if (SysCfg == null)
                            {
                                return;
                            }
                            SysCfg.UserFileName = null;
                            SysCfg.UserFileBuff = null;
                            SysCfg.UserFileLength = 0;
                            SysCfg.UserFileCRC16 = 0;
                            // The user file has no SetFlag bit. A selected user file without a
                            // buffer disables downloads through the extra check in
                            // CheckSingleCondition.
                            CheckSingleCondition(UI_CONFIG.UserFile, 0);
                            string str = languageType == "zh-CN" ? "加载User文件失败。" : "Failed to load User file.";
                            Uc_OnShowLog(str);
                            Uc_OnSaveLog(str);
                        }
                    }
                    break;
                case FILE_TYPE.OTP_EFUSE:
                    {
                        if (File.Exists(filename))
                        {
                            buff = CylaTo.FirmwareFile.ReadFile(filename, ref fileLength, ref fullPath);
                        }
                        else
                        {
                            buff = CylaTo.FirmwareFile.Open(filename, ref fileLength, ref fullPath);
                        }
                        if (buff != null)
                        {
                            txbOTPEfuseFilePath.Text = fullPath;
                            txbOTPEfuseFilePath.ToolTip = fullPath;
                            if (SysCfg == null)
                            {
                                return;
                            }
                            SysCfg.OTPEfuseFileName = fullPath;
                            SysCfg.OTPEfuseFileBuff = buff;
                            SysCfg.OTPEfuseFileLength = buff.Length;
                            CylaTo.CylaTo cylaTo = new CylaTo.CylaTo();
                            SysCfg.OTPEfuseFileCRC16 = cylaTo.CRC16_CCITT(buff);
                            CheckSingleCondition(UI_CONFIG.OTPEfuseFile, 1);
                            string str = languageType == "zh-CN" ? "加载OTP/Efuse文件成功。" : "Successfully loaded OTP/Efuse file.";
                            Uc_OnShowLog(str);
                            Uc_OnSaveLog(str);
                        }
                        else
                        {
                            txbOTPEfuseFilePath.Text = "";
                            txbOTPEfuseFilePath.ToolTip = string.Empty;
                            if (SysCfg == null)
                            {
                                return;
                            }
                            SysCfg.OTPEfuseFileName = null;
                            SysCfg.OTPEfuseFileBuff = null;
                            SysCfg.OTPEfuseFileLength = 0;
                            SysCfg.OTPEfuseFileCRC16 = 0;
                            CheckSingleCondition(UI_CONFIG.OTPEfuseFile, 0);
                            string str = languageType == "zh-CN" ? "加载OTP/Efuse文件失败。" : "Failed to load OTP/Efuse file.";
                            Uc_OnShowLog(str);
                            Uc_OnSaveLog(str);
                        }
                    }
                    break;
                case FILE_TYPE.CFG:
                    {
                        // A missing cfg path opens a dialog in the application folder. Cancelling
                        // it leaves the current cfg data as it was.
                        if (!File.Exists(filename))
                        {
                            OpenFileDialog OpenFile = new OpenFileDialog
                            {
                                Filter = "Firmware Files|*.cfg",
                                InitialDirectory = AppDomain.CurrentDomain.BaseDirectory
                            };
                            if (!(bool)OpenFile.ShowDialog())
                            {
                                return;
                            }
                            if (!File.Exists(OpenFile.FileName))
                            {
                                return;
                            }
                            filename = OpenFile.FileName;
                        }
                        // The cfg file is read as a list of DataGridInfo through AppSettings, and
                        // ToList gives SysCfg its own copy of the list.
                        List<DataGridInfo>? cfgDataList = AppSettings.Read<List<DataGridInfo>>(filename);
                        if (cfgDataList != null)
                        {
                            string str = string.Empty;
                            List<DataGridInfo>? cfgData = cfgDataList.ToList();
                            if (cfgData == null || SysCfg == null)
                            {
                                if (cfgData == null)
                                {
                                    str += languageType == "zh-CN" ? "Cfg文件为空。" : "Cfg is empty.";
                                }
                                if (SysCfg != null)
                                {
                                    SysCfg.CfgFileData = null;
                                    SysCfg.CfgFileName = "";
                                }
                                else
                                {
                                    str += languageType == "zh-CN" ? "SysCfg为空。" : "SysCfg is empty.";
                                }
                                txbCfgFliePath.Text = "";
                                Uc_OnShowLog(str);
                                Uc_OnSaveLog(str);
                                return;
                            }
                            txbCfgFliePath.Text = filename;
                            txbCfgFliePath.ToolTip = filename;
                            SysCfg.CfgFileData = cfgData;
                            SysCfg.CfgFileName = filename;
                            CheckSingleCondition(UI_CONFIG.CfgFile, 1);
                            str = languageType == "zh-CN" ? "加载Cfg文件成功。" : "Successfully loaded Cfg file.";
                            Uc_OnShowLog(str);
                            Uc_OnSaveLog(str);
                        }
                        else
                        {
                            // An unreadable cfg file clears the data and the name, which disables
                            // downloads while the cfg box is checked.
                            if (SysCfg != null)
                            {
                                SysCfg.CfgFileData = null;
                                SysCfg.CfgFileName = "";
                                txbCfgFliePath.Text = "";
                                txbCfgFliePath.ToolTip = string.Empty;
                                CheckSingleCondition(UI_CONFIG.CfgFile, 0);
                                string str = languageType == "zh-CN" ? "加载Cfg文件失败。" : "Failed to load Cfg file.";
                                Uc_OnShowLog(str);
                                Uc_OnSaveLog(str);
                            }
                            else
                            {
                                string str = languageType == "zh-CN" ? "SysCfg为空。" : "SysCfg is empty.";
                                Uc_OnShowLog(str);
                                Uc_OnSaveLog(str);
                            }
                        }
                    }
                    break;
            }
        }
        #endregion
        #region 解锁密码验证
        /// <summary>
        /// 解决密码
        /// </summary>
        /// <param name="code">密码</param>
        /// <param name="title">标题</param>
        /// <returns></returns>
        public bool CodeVerify(string code, string title)
        {
            // Builds a small modal dialog in code. The result is true only if CheckCode set
            // DialogResult; closing the window gives false.
            Window win = new Window
            {
                Title = title,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            win.Loaded += Win_Loaded;

            return (bool)win.ShowDialog();

            //窗口加载密码输入框
            void Win_Loaded(object s, RoutedEventArgs e)
            {
                // The controls are created when the dialog has loaded, and they capture win and
                // code for the checks below.
                PasswordBox txb = new PasswordBox
                {
                    Password = "",
                    Margin = new Thickness(5),
                    MinWidth = 100,
                    Height = 25,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                };
                Button btn = new Button
                {
                    Content = "确定",
                    Margin = new Thickness(5),
                    Width = 60,
                    Height = 25,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                };
                StackPanel sp = new StackPanel
                {
                    Margin = new Thickness(50, 20, 50, 20),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                sp.Children.Add(txb);
                sp.Children.Add(btn);
                win.Content = sp;
                txb.Focus();
                btn.Click += (sender, args) =>
                {
                    CheckCode();
                };
                txb.KeyDown += txb_KeyDown;

                //检查密码
                void txb_KeyDown(object sender, KeyEventArgs args)
                {
                    if (args.Key == Key.Enter)
                    {
                        CheckCode();
                    }
                }

                //检查密码
                void CheckCode()
                {
                    // The comparison with the stored password is exact and case-sensitive. A wrong
                    // entry is selected for retyping, and the dialog stays open.
                    if (txb.Password.Equals(code))
                    {
                        win.DialogResult = true;
                    }
                    else
                    {
                        txb.SelectAll();
                        txb.Focus();
                    }
                }
            }
        }
        #endregion 

        #region Excel方法
        /// <summary>
        /// 加载Excel文件
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private bool OpenExcelFile(string filename)
        {
            // Returns true when the sheet loaded and its free rows are in excelList.
            if (SysCfg == null)
            {
                return false;
            }
            bool zn = languageType == "zh-CN";
            // An existing path skips the dialog, as when restoring at start. An empty or missing
            // name opens it.
            if (!File.Exists(filename))
            {
                OpenFileDialog openFile = new OpenFileDialog
                {
                    Filter = "Excel file |*.xlsx;*.xls;*.csv"
                };
                if (!(bool)openFile.ShowDialog())
                {
                    return false;
                }
                filename = openFile.FileName;
            }
            // The headers come from OMExcel.GetHeader. MiniExcel reads the rows with the first row
            // as the header, each row as a name-to-value dictionary.
            excelHeader = OMExcel.GetHeader(filename);
            List<List<Object>> tmpExList = new List<List<Object>>();
            //取出去重后的行
            var array = MiniExcel.Query(filename, true, null, ExcelType.UNKNOWN, "A1", null).DistinctBy(row => string.Join("\t", ((IDictionary<string, object>)row).Values)).ToList();
            // Rows with identical cell values are dropped, by joining each row's values with tabs,
            // so two equal rows count once. An empty result fails the load.
            if (array != null && array.Count > 0)
            {
                if (excelHeader != null && excelHeader.Count > 0)
                {
                    var fullPath = new FileInfo(filename);
                    ExcelFileName = fullPath.Name;
                    // The full path, the modification time and the size are written to the sheet's
                    // log.
                    Uc_OnSaveLog((zn ? "文件路径：" : "File path: ") + fullPath.FullName, fullPath.Name);
                    Uc_OnSaveLog($"{(zn ? "文件修改时间：" : "File modification time: ")}{fullPath.LastWriteTime}", fullPath.Name);
                    Uc_OnSaveLog($"{(zn ? "文件大小：" : "File size: ")}{fullPath.Length}", fullPath.Name);
                    string str0 = $"{(zn ? "Excel文件去重后行数: " : "Number of Excel file lines: ")}{array.Count}。";
                    Uc_OnShowLog(str0 + ExcelFileName);
                    Uc_OnSaveLog(str0, ExcelFileName);

                    #region 在数据库创建一个新表
                    // Each sheet has its own table of used addresses, created here if missing.
                    if (ExcelFileName != null && ExcelFileName.Length > 0)
                    {
                        string str = $"CREATE TABLE IF NOT EXISTS '" + EscapeTableName(ExcelFileName) + $"' (Addr INTEGER PRIMARY KEY NOT NULL, Time String);";
                        if (!sqliteHelper.ExecuteNonQuery(str))
                        {
                            MessageBox.Show(str, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        string str = zn ? "加载Excel文件失败。" : "Failed to load Excel file.";
                        Uc_OnShowLog(str);
                        Uc_OnSaveLog(str);
                        return false;
                    }
                    #endregion
                    // SysCfg keeps the full path so that the sheet reloads at start.
                    SysCfg.ExcelFileName = filename;
                    txbExcelPath.Text = filename;
                    txbExcelPath.ToolTip = filename;
                    foreach (var item in array)
                    {
                        List<Object> lsTemp = new List<Object>();
                        if (item != null)
                        {
                            // t is the cell's 0-based position in the row. It picks the column
                            // type from the header entry with the same No, and a column without
                            // such an entry is read as a number.
                            int t = -1;
                            foreach (KeyValuePair<string, object> item1 in (IDictionary<string, object>)item)
                            {
                                t++;
                                ExcelHeader.TYPE type = ExcelHeader.TYPE.NUMNER;
                                for (int i = 0; i < excelHeader.Count; i++)
                                {
                                    if (excelHeader[i].No == t)
                                    {
                                        type = excelHeader[i].Type;
                                        break;
                                    }
                                }
                                // A null cell is skipped, but an empty text ends the row, so the
                                // later cells of that row are not read.
                                if (item1.Value != null)
                                {
                                    string? str = Convert.ToString(item1.Value);
                                    if (str == null)
                                    {
                                        break;
                                    }
                                    if (str.Length == 0)
                                    {
                                        break;
                                    }
                                    // Spaces are removed before parsing, so "C0 11 22 33 44 55"
                                    // reads as "C01122334455".
                                    str = str.Replace(" ", "");
                                    switch (type)
                                    {
                                        case ExcelHeader.TYPE.BD_ADDR:
                                            {
                                                // A numeric cell is formatted as at least twelve
                                                // decimal digits, which are then read as hex: the
                                                // number 112233445566 gives the bytes 11 22 33 44 55
                                                // 66.
                                                if (item1.Value.GetType().Equals(typeof(double)))
                                                {
                                                    if (!double.TryParse(str, out double h))
                                                    {
                                                        continue;
                                                    }
                                                    str = ((UInt64)h).ToString("000000000000");
                                                }
                                                byte[] addr = new byte[6];
                                                // Any value that is not hex or does not give exactly
                                                // six bytes is skipped.
                                                if (Convert.FromHexString(str, addr, out _, out int len) != System.Buffers.OperationStatus.Done || len != 6)
                                                {
                                                    continue;
                                                }
                                                // The bytes are reversed before conversion. The
                                                // value stored here is the one GetNewMacAddr and
                                                // SaveInfo later find with OfType<UInt64>.
                                                lsTemp.Add(SystemBluetoothAddress.ToValue(addr.Reverse().ToArray()));
                                                continue;
                                            }
                                        case ExcelHeader.TYPE.NUMNER:
                                            {
                                                if (!int.TryParse(str, out int h))
                                                {
                                                    continue;
                                                }
                                                lsTemp.Add(h);
                                                continue;
                                            }
                                        case ExcelHeader.TYPE.ARRAY:
                                            {
                                                // An even-length hex text becomes a byte array of
                                                // half its length. Text that is not hex is skipped.
                                                byte[] addr = new byte[str.Length / 2];
                                                if (Convert.FromHexString(str, addr, out _, out _) != System.Buffers.OperationStatus.Done)
                                                {
                                                    continue;
                                                }
                                                lsTemp.Add(addr);
                                                continue;
                                            }
                                        case ExcelHeader.TYPE.BOOLEAN:
                                            {
                                                // Only texts that bool.TryParse accepts, such as
                                                // true or False, are kept.
                                                if (!bool.TryParse(str, out bool h))
                                                {
                                                    continue;
                                                }
                                                lsTemp.Add(h);
                                                continue;
                                            }
                                        case ExcelHeader.TYPE.STRING:
                                            // Keeps the original cell value, spaces included.
                                            lsTemp.Add(((string)item1.Value));
                                            continue;
                                        default:
                                            continue;
                                    }
                                }
                            }
                        }
                        // Every row adds an entry, even one whose cells were all skipped.
                        tmpExList.Add(lsTemp);
                    }
                    if (excelList == null || excelList.Count == 0)
                    {
                        excelList?.Clear();
                    }
                    // Rows whose address is already in the sheet's table are left out, so a reload
                    // after a restart continues where the sheet left off.
                    var hsAddrData = GetAllInfo();
                    if (hsAddrData == null)
                    {
                        excelList = tmpExList;
                    }
                    else
                    {
                        if (excelList != null && excelList.Count > 0)
                        {
                            excelList.Clear();
                        }
                        int macAddrIndexColumn = -1;
                        for (int i = 0; i < excelHeader.Count; i++)
                        {
                            if (excelHeader[i].Tag == 1)
                            {
                                macAddrIndexColumn = i;
                                break;
                            }
                        }
                        // With stored addresses but no address column, the load fails and
                        // excelList is left empty.
                        if (macAddrIndexColumn == -1)
                        {
                            str0 = zn ? "Excel文件中不存在蓝牙地址" : "Bluetooth address not present in Excel file";
                            MessageBox.Show(str0, zn ? "提示" : "Prompt", MessageBoxButton.OK);
                            return false;
                        }
                        excelList = new List<List<object>>();
                        for (int i = 0; i < tmpExList.Count; i++)
                        {
                            // A row without an address yields 0 from FirstOrDefault, and it is
                            // kept unless 0 is stored.
                            if (!hsAddrData.Contains(tmpExList[i].OfType<UInt64>().FirstOrDefault()))
                            {
                                excelList.Add(tmpExList[i]);
                            }
                        }
                    }
                    str0 = zn ? "加载Excel文件成功,剩余可用记录:" : "Successfully loaded Excel file, remaining available lines:";
                    str0 += $"{excelList?.Count}。";
                    Uc_OnShowLog(str0);
                    Uc_OnSaveLog(str0, ExcelFileName);
                    // Sets bit 5, which sheet mode needs before downloads are enabled.
                    CheckSingleCondition(UI_CONFIG.UseExcelMac, 1);
                }
                else
                {
                    string str = zn ? "加载Excel文件失败。" : "Failed to load Excel file.";
                    if (str == null)
                    {
                        str = "";
                    }
                    Uc_OnShowLog(str);
                    Uc_OnSaveLog(str);
                    // A sheet without a header clears bit 5.
                    CheckSingleCondition(UI_CONFIG.UseExcelMac, 0);
                    return false;
                }
            }
            else
            {
                string str = zn ? "加载Excel文件失败。" : "Failed to load Excel file.";
                if (str == null)
                {
                    str = "";
                }
                Uc_OnShowLog(str);
                Uc_OnSaveLog(str);
                CheckSingleCondition(UI_CONFIG.UseExcelMac, 0);
                return false;
            }
            return true;
        }
        #endregion
    }
}
