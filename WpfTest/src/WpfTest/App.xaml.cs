using System.Windows;

namespace WpfTest;

public partial class App : Application
{
}
