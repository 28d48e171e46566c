using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace WriteLineTest
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The window closes as soon as it is shown, which ends the application; a download runs
            // on in its foreground thread.
            Loaded += (s, e) => this.Close();
        }
    }
}
