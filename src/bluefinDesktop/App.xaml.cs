using System.Reflection;
using System.Windows;

namespace bluefinDesktop
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        // Shown in the main window's title.
        public string m_strVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
