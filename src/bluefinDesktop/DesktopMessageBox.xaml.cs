/*
 * Modal message window that shows a text with either an OK button or Yes and No buttons, and
 * reports the pressed button through Result. Every button sets DialogResult to true, which closes
 * a window shown with ShowDialog. Callers must therefore read Result to tell the answers apart.
 */
using System.Windows;
using System.Windows.Controls;

namespace bluefinDesktop
{
    /// <summary>
    /// Interaction logic for DesktopMessageBox.xaml
    /// </summary>
    /// 
    public partial class DesktopMessageBox : Window
    {
        public MessageBoxResults Result;
        
        public DesktopMessageBox(string strMessage,int nType = 0)
        {
            // Result stays Unset if the window is closed without pressing a button, for example
            // from its title bar.
            Result = MessageBoxResults.Unset;
            
            InitializeComponent();
            
            Owner = Application.Current.MainWindow;

            textblockMessage.Text = strMessage;

            // nType 0 shows the OK grid and 1 shows the Yes/No grid. Any other value leaves both
            // visibilities as they were.
            switch(nType)
            {
               
                case 0:
                    {
                        GridOKButtons.Visibility = Visibility.Visible;
                        GridYesNoButtons.Visibility = Visibility.Hidden;
                        break;
                    }

                case 1:
                    {
                        GridOKButtons.Visibility = Visibility.Hidden;
                        GridYesNoButtons.Visibility = Visibility.Visible;
                        break;
                    }

                default:
                    break;
            }

        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
          Result = MessageBoxResults.OK;

          this.DialogResult = true;
        }

        private void OnYes(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResults.Yes;

            this.DialogResult = true;
        }

        private void OnNo(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResults.No;
            this.DialogResult = true;
        }
    }
}
