/*
 * WPF user control code-behind whose only work is loading its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace BradeTor
{
    /// <summary>
    /// ucCommLog.xaml 的交互逻辑
    /// </summary>
    public partial class ucCommLog : UserControl
    {
        public ucCommLog()
        {
            // Builds the elements declared in the paired XAML.
            InitializeComponent();
        }
    }
}
