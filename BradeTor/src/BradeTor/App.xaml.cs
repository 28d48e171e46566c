using System.Windows;

namespace BradeTor
{
    public partial class App : Application
    {
    }
}
