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
            // Closing here shuts the window as soon as it is constructed.
            this.Close();
        }
    }
}
