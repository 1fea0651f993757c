/*
 * Dialog that lists remaps by title and shows the selected entry's description. When the program
 * button is pressed, it returns the chosen position in nRemapIndex.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace bluefinDesktop
{
    /// <summary>
    /// Interaction logic for MultiMaps.xaml
    /// </summary>
    public partial class MultiMaps : Window
    {
        private List<RemapData> m_listRemaps;
        /// <summary>
        /// Stays -1 until the program button is pressed, and is also -1 then if no entry is
        /// selected.
        /// </summary>
        public int nRemapIndex = -1;
        
        
        public MultiMaps(List<RemapData> listRemaps)
        {
            InitializeComponent();

            m_listRemaps = listRemaps;

            // Titles are added in list order, so a list box index is also an index into
            // m_listRemaps.
            for (int i = 0; i < listRemaps.Count; i++)
            {
                listBoxRemaps.Items.Add(listRemaps[i].strTitle);
            }
        }

        private void OnSelect(object sender, SelectionChangedEventArgs e)
        {
            // A deselected list gives index -1, which shows no description.
            textBlockDescription.Text = (listBoxRemaps.SelectedIndex >= 0) ? m_listRemaps[listBoxRemaps.SelectedIndex].strDescription : "";
        }

        private void OnProgramBluefin(object sender, RoutedEventArgs e)
        {
            nRemapIndex = listBoxRemaps.SelectedIndex;
            this.DialogResult = true;
        }
    }
}
