/*
 * Serves as a modal WPF dialog in which each button stores a numeric code for the chosen manual
 * operation in nAction and then closes the window by setting DialogResult to true, so the caller
 * reads nAction after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace bluefinDesktop
{
    /// <summary>
    /// Interaction logic for ManualTools.xaml
    /// </summary>
    public partial class ManualTools : Window
    {
        /// <summary>
        /// Stays 0 when the window closes without any button being used.
        /// </summary>
        public int nAction = 0;
            public ManualTools()
            {
                InitializeComponent();
            }

            private void OnManualExtractDetails(object sender, RoutedEventArgs e)
            {
                nAction = 1;
                // Setting DialogResult closes the window and only works when it was opened with
                // ShowDialog.
                this.DialogResult = true;
            }

            private void OnManualProgramDetails(object sender, RoutedEventArgs e)
            {
                nAction = 2;
                this.DialogResult = true;
            }

            private void OnManualReadBluefin(object sender, RoutedEventArgs e)
            {
                // Read-all and extended together give 3, 5, 6 or 7. An indeterminate (null)
                // checkbox is not equal to false, so it counts as checked.
                if (checkBoxReadAll.IsChecked == false) // 28 mar 19 - read various combinations:
                {
                    if (checkBoxExtended.IsChecked == false)
                        nAction = 3;
                    else
                        nAction = 6;
                }
                else
                {
                    if (checkBoxExtended.IsChecked == false)
                        nAction = 5;
                    else
                        nAction = 7;
                }

                this.DialogResult = true;
            }

            private void OnManualProgramBluefin(object sender, RoutedEventArgs e)
            {
                nAction = 4;
                this.DialogResult = true;
            }
        }
}
