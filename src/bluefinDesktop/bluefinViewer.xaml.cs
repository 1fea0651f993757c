using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using bluefinControl;

namespace bluefinDesktop
{
    /// <summary>
    /// Interaction logic for bluefinViewer.xaml
    /// </summary>
    public partial class bluefinViewer : UserControl
    {
        // Settings, filled by MainWindow
        string m_strSerialPortIdentifier = "";
        public string SerialPortIdentifier
        {
            get { return m_strSerialPortIdentifier; }
            set { m_strSerialPortIdentifier = value; }
        }

        string m_strHostAddress = "";
        public string HostAddress
        {
            get { return m_strHostAddress; }
            set { m_strHostAddress = value; }
        }

        string m_strLastBluefin = "";
        public string LastBluefin
        {
            get { return m_strLastBluefin; }
            set { m_strLastBluefin = value; }
        }

        int m_nSpacing = 100;
        public int Spacing
        {
            get { return m_nSpacing; }
            set { m_nSpacing = value; }
        }

        bool m_bDetailsChanged;
        public bool DetailsChanged
        {
            get { return m_bDetailsChanged; }
            set { m_bDetailsChanged = value; }
        }

        // The controller pumps this viewer's dispatcher while it waits, and reports through
        // UpdateStatus.
        private bluefinController m_Controller;

        public bluefinViewer()
        {
            InitializeComponent();

            m_Controller = new bluefinController(this);
        }

        /// <summary>
        /// Shows one view and hides the other, saving the entered details first when asked.
        /// </summary>
        public void SetView(eBluefinViews eView, bool bSaveDetails)
        {
            if (bSaveDetails == true)
            {
                SaveDetails();
            }

            panelEnterDetails.Visibility = (eView == eBluefinViews.EnterDetails) ? Visibility.Visible : Visibility.Hidden;
            panelConnection.Visibility = (eView == eBluefinViews.Connection) ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Writes the details under the names MainWindow reads, and shows them as MainWindow
        /// composes them: empty address lines after the first are left out.
        /// </summary>
        private void SaveDetails()
        {
            RegistryKey regSubKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\SELSANIA\Bluefin Desktop");

            regSubKey.SetValue("Customer Name", textboxName.Text);
            textblockName.Text = textboxName.Text;

            string[] arrAddress = textboxAddress.Text.Replace("\r", "").Split('\n');
            for (int i = 0; i < 4; i++)
            {
                string strLine = (i < arrAddress.Length) ? arrAddress[i] : "";
                regSubKey.SetValue("Customer Address" + (i + 1), strLine);
                if (i == 0)
                    textblockAddress.Text = strLine;
                else if (strLine != "")
                    textblockAddress.Text += "\n" + strLine;
            }
            regSubKey.SetValue("Customer Postcode", textboxPostcode.Text);
            textblockAddress.Text += "\n" + textboxPostcode.Text;

            regSubKey.SetValue("Customer Email", textboxEmail.Text);
            textblockEmail.Text = textboxEmail.Text;
            regSubKey.SetValue("Customer Mobile", textboxMobile.Text);
            textblockMobile.Text = textboxMobile.Text;

            regSubKey.SetValue("Car Details", textboxMakeModel.Text);
            regSubKey.SetValue("Car Transmission", comboboxTransmission.SelectedIndex.ToString());
            textblockVehicleDetails.Text = textboxMakeModel.Text;
            switch (comboboxTransmission.SelectedIndex)
            {
            case 1:
                textblockVehicleDetails.Text += "\nManual Transmission";
                break;
            case 2:
                textblockVehicleDetails.Text += "\nAutomatic Transmission";
                break;
            }

            regSubKey.SetValue("Details Changed", "1");
            regSubKey.Close();
            DetailsChanged = true;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // MainWindow takes an empty name as no details at all, so the view stays.
            if (textboxName.Text == "")
            {
                DesktopMessageBox dlgError = new DesktopMessageBox("Please enter your name.", 0);
                dlgError.ShowDialog();
                return;
            }

            SetView(eBluefinViews.Connection, true);
        }

        private void OnEditDetails(object sender, RoutedEventArgs e)
        {
            SetView(eBluefinViews.EnterDetails, false);
        }

        /// <summary>
        /// Opens the bluefin's port and runs the steps every device job needs first. Returns
        /// "SUCCESS" with the port open, or the first other answer with the port closed.
        /// </summary>
        private string Connect()
        {
            // The identifier is a port name, or part of the caption of the device, such as
            // "USB Serial Port - bluefin (COM4)".
            string strPortName = SerialPortIdentifier;
            if (!SerialPort.GetPortNames().Contains(SerialPortIdentifier))
            {
                ManagementObjectSearcher mosPorts = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");
                foreach (ManagementObject port in mosPorts.Get())
                {
                    object objCaption = port.GetPropertyValue("Caption");
                    if (objCaption != null && objCaption.ToString().Contains(SerialPortIdentifier))
                    {
                        Match matchPort = Regex.Match(objCaption.ToString(), @"COM\d+");
                        if (matchPort.Success)
                        {
                            strPortName = matchPort.Value;
                            break;
                        }
                    }
                }
            }

            string strResult = m_Controller.InitialisePort(strPortName, 115200, Parity.None, StopBits.One, 8, Handshake.None, Spacing);
            if (strResult == "CONNECTED")
                strResult = m_Controller.SayHello(progressBluefin, 0, 10, textProgress, textConnection);
            if (strResult == "CONNECTED")
                strResult = m_Controller.DoSecurity(progressBluefin, 10, 20, textProgress, textConnection);
            if (strResult == "PASSED")
                strResult = m_Controller.GetDetails(progressBluefin, 20, 30, textProgress, textConnection);
            if (strResult != "SUCCESS")
            {
                m_Controller.ClosePort();
                return strResult;
            }

            LastBluefin = m_Controller.BluefinInformation.strSerialNumber;
            textConnection.Text = LastBluefin;
            RegistryKey regSubKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\SELSANIA\Bluefin Desktop");
            regSubKey.SetValue("Last bluefin", LastBluefin);
            regSubKey.Close();

            return strResult;
        }

        public string ManualReadEEPROM()
        {
            return ReadToFile(true, 0, 1024);
        }

        public string ManualReadBluefin(int nStart, int nEnd)
        {
            return ReadToFile(false, nStart, nEnd);
        }

        public string ManualProgramEEPROM()
        {
            return ProgramFromFile(true);
        }

        public string ManualProgramBluefin()
        {
            return ProgramFromFile(false);
        }

        /// <summary>
        /// Asks for the file first, so a cancel touches neither the bluefin nor any file, then
        /// reads the details (EEPROM) or the flash into a new container.
        /// </summary>
        private string ReadToFile(bool bEEPROM, int nStart, int nEnd)
        {
            SaveFileDialog dlgSave = new SaveFileDialog();
            dlgSave.Filter = "bluefin files (*.vsf)|*.vsf";
            if (dlgSave.ShowDialog() != true)
                return "SUCCESS";

            string strResult = Connect();
            if (strResult != "SUCCESS")
                return strResult;

            byte[] arrData;
            if (bEEPROM == true)
                strResult = m_Controller.ReadEEPROM(nStart, nEnd, out arrData, progressBluefin, 30, 100, textProgress, textConnection);
            else
                strResult = m_Controller.ReadFlash(nStart, nEnd, out arrData, progressBluefin, 30, 100, textProgress, textConnection);
            m_Controller.ClosePort();

            if (strResult == "SUCCESS")
            {
                VspireFileFormat vsfFile = new VspireFileFormat();
                vsfFile.SetData(arrData);
                vsfFile.SetFileType(vsfFile.GetFileType() | (bEEPROM ? FileTags.BLUEFIN_EEPROM : FileTags.BLUEFIN));
                vsfFile.SetAppType(AppType.BLUEFIN);
                vsfFile.SetBluefinSerial(m_Controller.BluefinInformation.strSerialNumber);
                vsfFile.CreateFile(dlgSave.FileName);
            }
            return strResult;
        }

        /// <summary>
        /// Asks for a container and loads it. Returns null when the user cancels, with strResult
        /// "SUCCESS", or when the file is refused, with strResult saying why.
        /// </summary>
        private VspireFileFormat OpenFile(out string strResult)
        {
            strResult = "SUCCESS";

            OpenFileDialog dlgOpen = new OpenFileDialog();
            dlgOpen.Filter = "bluefin files (*.vsf)|*.vsf";
            if (dlgOpen.ShowDialog() != true)
                return null;

            VspireFileFormat vsfFile = new VspireFileFormat();
            try
            {
                vsfFile.ProcessRawData(File.ReadAllBytes(dlgOpen.FileName));
            }
            catch (VSFFException ex)
            {
                strResult = ex.GetMessage();
                return null;
            }
            return vsfFile;
        }

        /// <summary>
        /// The details go to EEPROM address 0, the flash data to the location the file names.
        /// </summary>
        private string ProgramFromFile(bool bEEPROM)
        {
            string strResult;
            VspireFileFormat vsfFile = OpenFile(out strResult);
            if (vsfFile == null)
                return strResult;

            return ProgramBluefin(bEEPROM, bEEPROM ? 0 : (int)vsfFile.GetBluefinLocation(), vsfFile.GetData());
        }

        private string ProgramBluefin(bool bEEPROM, int nLocation, byte[] arrData)
        {
            string strResult = Connect();
            if (strResult != "SUCCESS")
                return strResult;

            if (bEEPROM == true)
                strResult = m_Controller.ProgramEEPROM(nLocation, nLocation + arrData.Length, arrData, progressBluefin, 30, 100, textProgress, textConnection);
            else
                strResult = m_Controller.ProgramFlash(nLocation, nLocation + arrData.Length, arrData, progressBluefin, 30, 100, textProgress, textConnection);
            m_Controller.ClosePort();

            return strResult;
        }

        /// <summary>
        /// Programs one map, picked by the user, from the files embedded in a multi-map file.
        /// </summary>
        public void ProgramMultifile()
        {
            string strResult;
            VspireFileFormat vsfFile = OpenFile(out strResult);
            if (vsfFile != null)
            {
                // Embedded files are numbered from 1, and the first missing number ends the list.
                List<RemapData> listRemaps = new List<RemapData>();
                for (uint i = 1; vsfFile.GetDataFromIndex(i, false) != null; i++)
                {
                    RemapData remap = new RemapData();
                    remap.strTitle = vsfFile.GetFileTitle(i);
                    remap.strDescription = vsfFile.GetFileDescription(i);
                    remap.nLocation = vsfFile.GetBluefinLocation(i);
                    remap.bIsDatabase = vsfFile.IsDatabaseSection(i);
                    remap.arrData = vsfFile.GetData(i);
                    listRemaps.Add(remap);
                }

                if (listRemaps.Count == 0)
                {
                    strResult = "This file holds no maps.";
                }
                else
                {
                    MultiMaps dlgMaps = new MultiMaps(listRemaps);
                    dlgMaps.Owner = Window.GetWindow(this);
                    if (dlgMaps.ShowDialog() == true && dlgMaps.nRemapIndex >= 0)
                    {
                        RemapData remap = listRemaps[dlgMaps.nRemapIndex];
                        strResult = ProgramBluefin(false, (int)remap.nLocation, remap.arrData);
                    }
                }
            }

            if (strResult != "SUCCESS")
            {
                DesktopMessageBox dlgError = new DesktopMessageBox(strResult, 0);
                dlgError.ShowDialog();
            }
        }

        /// <summary>
        /// Status lines from the controller, such as a block that had to be programmed again.
        /// </summary>
        public void UpdateStatus(string strStatus, int nCode)
        {
            textConnection.Text = strStatus + " (" + nCode + ")";
        }
    }
}
