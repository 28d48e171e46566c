/*
 * Test window that drives a WorkOnBoards instance over a serial port. The constructor fills the
 * baud-rate list, binds the window to Board and routes Board's log lines into a list box through
 * the dispatcher. The Open button toggles the port and remembers the resulting state, and
 * RefreshPort uses that state to reopen the port after the port list is rebuilt. The protocol
 * buttons run their Board call on a thread-pool task and colour the button green or red by the
 * bool it returns.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CylaTo;

namespace BradeTor
{
    /// <summary>
    /// WindowTest.xaml 的交互逻辑
    /// </summary>
    public partial class WindowTest : Window
    {
        public string curPort;
        /// <summary>
        /// Set after each open or close click from the real port state, and read by RefreshPort to
        /// decide whether to reopen.
        /// </summary>
        private bool LastOpenSta;

        public WorkOnBoards Board = new WorkOnBoards();

        public WindowTest()
        {
            this.InitializeComponent();
            cboBaudrate.ItemsSource = new int[] { 9600, 115200, 256000, 921600 };
            // Index 1 selects 115200.
            cboBaudrate.SelectedIndex = 1;
            DataContext = Board;
            // Log is the single handler for Board's log lines and the only writer to lsbLog apart
            // from btnCls_Click.
            Board.OnLog += new WorkOnBoards.LogInfo(Log);
        }

        public void RefreshPort(string[] lsPorts, string selPort)
        {
            this.cboPorts.ItemsSource = lsPorts;
            // A null list empties the combo box and returns before curPort or the selection
            // changes.
            if (lsPorts == null) return;
            this.cboPorts.SelectedItem = selPort;
            curPort = selPort;
            // Reopens only if the port was open before, is closed now and selPort is still in the
            // new list; a port still open stays open.
            if (LastOpenSta && cboPorts.SelectedItem != null && !Board.sPort.IsOpen)
            {
                // The port is closed at this point, so the handler takes its Open branch; the null
                // event args are not read.
                btnOpen_Click(this.btnOpen, null);
            }
        }

        private void Log(string info)
        {
            // Board methods also run inside Task.Run, so adding to lsbLog goes through
            // Dispatcher.Invoke.
            this.Dispatcher.Invoke(() =>
            {
                lsbLog.Items.Add(info);
            });
        }

        private void cboPorts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection events raised before the window has loaded.
            if (!IsLoaded) return;
            if (cboPorts.SelectedValue is string newPort)
            {
                curPort = newPort;
            }
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            if (cboPorts.SelectedItem is not string port) return;
            // If the baud text does not parse, the click does nothing, and this also blocks
            // closing an open port.
            if (!int.TryParse(cboBaudrate.Text, out int baudrate)) return;
            
            if (Board.sPort.IsOpen)
            {
                Board.Close();
            }
            else
            {
                Board.Open(port, baudrate);
            }
            
            // The buttons read sPort.IsOpen after the call, so an Open that leaves the port closed
            // shows "Open" and keeps the port list enabled.
            btnOpen.Content = Board.sPort.IsOpen ? "Close" : "Open";
            cboPorts.IsEnabled = !Board.sPort.IsOpen;
            btnSend.IsEnabled = Board.sPort.IsOpen;
            LastOpenSta = Board.sPort.IsOpen;
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            string hexText = txbSend.Text;
            if (hexText != null)
            {
                // The text is treated as hex; an empty box still goes through the conversion and
                // the send. The reply is read and shown in the RX box and the log.
                byte[] sbuf = FirmwareFile.HexStrToBytes(hexText);
                // This call runs synchronously on the UI thread, unlike the task-based buttons,
                // and its out value is discarded.
                Board.sPort_TxRx(sbuf, out _);
            }
        }

        private void btnCls_Click(object sender, RoutedEventArgs e)
        {
            // Clears Board's text logs and log list as well as the list box.
            Board.TxLog = string.Empty;
            Board.RxLog = string.Empty;
            Board.lsLog.Clear();
            lsbLog.Items.Clear();
        }

        private async void btnLink_Click(object sender, RoutedEventArgs e)
        {
            // Disabled so a second click cannot start another link reset while one is running;
            // re-enabled once the awaited task ends.
            btnLink.IsEnabled = false;
            await Task.Run(() =>
            {
                var sta = Board.ResetLink();
                // The brush is set on a control owned by the UI thread, so it goes through the
                // dispatcher.
                Dispatcher.Invoke(() =>
                {
                    btnLink.Foreground = sta ? Brushes.Green : Brushes.Red;
                });
            });
            btnLink.IsEnabled = true;
        }

        private async void btnReadID_Click(object sender, RoutedEventArgs e)
        {
            btnReadID.IsEnabled = false;
            await Task.Run(() =>
            {
                var sta = Board.ReadInfo();
                Dispatcher.Invoke(() =>
                {
                    btnReadID.Foreground = sta ? Brushes.Green : Brushes.Red;
                });
            });
            btnReadID.IsEnabled = true;
        }

        private async void btnBaud_Click(object sender, RoutedEventArgs e)
        {
            btnBaud.IsEnabled = false;
            // When parsing fails, baudrate stays 0 and SetBaudrate(0) is still called.
            _ = int.TryParse(cboBaudrate.Text, out int baudrate);
            await Task.Run(() =>
            {
                var sta = Board.SetBaudrate(baudrate);
                Dispatcher.Invoke(() =>
                {
                    btnBaud.Foreground = sta ? Brushes.Green : Brushes.Red;
                });
            });
            btnBaud.IsEnabled = true;
        }

        private async void btnFlashInfo_Click(object sender, RoutedEventArgs e)
        {
            await Task.Run(() =>
            {
                // Always passes 115200 whatever the combo box shows; this handler neither disables
                // its button nor shows a result.
                Board.Run(115200);
            });
        }

        private void btnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            if (Board.OpenFile(string.Empty, true))
            {
                // Shows the static WorkOnBoards.appFileName only when OpenFile returns true.
                this.txbFilePathName.Text = WorkOnBoards.appFileName;
            }
        }

        private async void btnReadFlash_Click(object sender, RoutedEventArgs e)
        {
            await Task.Run(() =>
            {
                // Passes 0 and Board.FlashSize; the button is not disabled while the read runs.
                var sta = Board.ReadData(0, Board.FlashSize);
                Dispatcher.Invoke(() =>
                {
                    btnReadFlash.Foreground = sta ? Brushes.Green : Brushes.Red;
                });
            });
        }
    }
}
