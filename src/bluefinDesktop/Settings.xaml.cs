using System.Windows;
using Microsoft.Win32;

namespace bluefinDesktop
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        public string IPAddress { get; private set; }
        public string BluefinPort { get; private set; }
        public int Spacing { get; private set; }

        public Settings(string strIPAddress, string strBluefinPort, int nSpacing)
        {
            InitializeComponent();

            textboxHostAddress.Text = strIPAddress;
            textboxBluefinPort.Text = strBluefinPort;
            // Fast is a spacing of 1 ms, Standard one of 100 ms.
            comboboxCommsSpeed.SelectedIndex = (nSpacing >= 100) ? 1 : 0;
        }

        /// <summary>
        /// Saves under the names MainWindow reads at start. Cancel closes the dialog through
        /// IsCancel and saves nothing.
        /// </summary>
        private void OnOK(object sender, RoutedEventArgs e)
        {
            IPAddress = textboxHostAddress.Text;
            BluefinPort = textboxBluefinPort.Text;
            Spacing = (comboboxCommsSpeed.SelectedIndex == 1) ? 100 : 1;

            RegistryKey regSubKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\SELSANIA\Bluefin Desktop");
            regSubKey.SetValue("Host Address", IPAddress);
            regSubKey.SetValue("SerialPortID", BluefinPort);
            regSubKey.SetValue("Spacing", Spacing);
            regSubKey.Close();

            this.DialogResult = true;
        }
    }
}
