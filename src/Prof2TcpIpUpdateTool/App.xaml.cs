using System.Windows;

namespace Prof2TcpIpUpdateTool
{
    /// <summary>
    ///   App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
