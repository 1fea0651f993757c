/*
 * Loads customer, vehicle and connection settings from a per-user registry key when the main
 * window is built, writes defaults back for missing ones, and pushes every value into the embedded
 * bluefin view. It then scans the installed system drivers through WMI and picks the view's
 * starting page. After that, the Tools, Settings and Multifiles buttons hand their work to that
 * view. The canvas mouse-up handlers set CurrentView and rerun UpdateVisualLayout, which sizes the
 * view and shows or hides the buttons for that view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Management;
using System.Reflection;
using Microsoft.Win32;

namespace bluefinDesktop
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
	{
		// Current View
		eMainViews	nCurrentView;
		/// <summary>
		/// Read by UpdateVisualLayout to decide which buttons are visible; the canvas mouse-up
		/// handlers set it before each relayout.
		/// </summary>
		internal eMainViews CurrentView
		{
			get { return nCurrentView; }
			set { nCurrentView = value; }
		}

		// Settings
		string		m_strIPAddress = "";
		/// <summary>
		/// Serial port identifier handed to the view; the constructor fills it from "SerialPortID",
		/// or from the default it writes back.
		/// </summary>
		string		m_strBluefinPortName = "";
		/// <summary>
		/// The 100 only survives if registry access fails before the Spacing read; otherwise the
		/// stored value or 1 replaces it.
		/// </summary>
		int			m_nSpacing = 100;
		string		m_strLastBluefin = "";
		int			m_nLanguage = 1;
		/// <summary>
		/// Set true only when the driver scan finds both required drivers.
		/// </summary>
		bool		m_bDriversInstalled;

		// Other
		bool		m_bShowTermsAndConds;

		#region Constructor
		public MainWindow()
		{
			// Must run first, because the viewBluefin controls used below are created by it.
			InitializeComponent();

			App app = (App)Application.Current;
			Title = "bluefin Desktop " + app.m_strVersion;
			
			// Initialise
			CurrentView		= eMainViews.bluefin;
			// The start page is the details form until a stored customer name is found.
			eBluefinViews	eView = eBluefinViews.EnterDetails;

			// Get settings
			try
			{
				// Get
				RegistryKey	regKey = Registry.CurrentUser;
				// Opened writable because defaults are written back below; if the key is missing
				// it is created, so later GetValue calls return null instead of failing on a null
				// key.
				RegistryKey	regSubKey = regKey.OpenSubKey("SOFTWARE\\SELSANIA\\Bluefin Desktop", true);
				if (regSubKey == null)
					regSubKey = regKey.CreateSubKey(@"SOFTWARE\SELSANIA\Bluefin Desktop");
				
				// Details
				string strName = (string)regSubKey.GetValue("Customer Name");
				string strAdd1 = (string)regSubKey.GetValue("Customer Address1");
				string strAdd2 = (string)regSubKey.GetValue("Customer Address2");
				string strAdd3 = (string)regSubKey.GetValue("Customer Address3");
				string strAdd4 = (string)regSubKey.GetValue("Customer Address4");
				string strPostcode = (string)regSubKey.GetValue("Customer Postcode");
				string strEmail = (string)regSubKey.GetValue("Customer Email");
				string strMobile = (string)regSubKey.GetValue("Customer Mobile");
				string strVehicle = (string)regSubKey.GetValue("Car Details");
				// Convert.ToInt32 turns a null string into 0, so a missing value selects index 0
				// and adds no transmission suffix; 1 adds Manual and 2 adds Automatic.
				int nTransmission = Convert.ToInt32( (string)regSubKey.GetValue("Car Transmission") );
				if (strName != "" && strName != null)
					eView = eBluefinViews.Connection;
				viewBluefin.textboxName.Text = strName;
				viewBluefin.textblockName.Text = strName;
				viewBluefin.textboxAddress.Text = strAdd1;
				viewBluefin.textblockAddress.Text = strAdd1;
				if (strAdd2 != "" && strAdd2 != null)
				{
					viewBluefin.textboxAddress.Text += "\n" + strAdd2;
					viewBluefin.textblockAddress.Text += "\n" + strAdd2;
				}
				if (strAdd3 != "" && strAdd3 != null)
				{
					viewBluefin.textboxAddress.Text += "\n" + strAdd3;
					viewBluefin.textblockAddress.Text += "\n" + strAdd3;
				}
				if (strAdd4 != "" && strAdd4 != null)
				{
					viewBluefin.textboxAddress.Text += "\n" + strAdd4;
					viewBluefin.textblockAddress.Text += "\n" + strAdd4;
				}
				viewBluefin.textboxPostcode.Text = strPostcode;
				// The postcode goes into its own textbox in the form, but in the summary it is
				// always appended to the address block.
				viewBluefin.textblockAddress.Text += "\n" + strPostcode;
				viewBluefin.textboxEmail.Text = strEmail;
				viewBluefin.textblockEmail.Text = strEmail;
				viewBluefin.textboxMobile.Text = strMobile;
				viewBluefin.textblockMobile.Text = strMobile;
				viewBluefin.textboxMakeModel.Text = strVehicle;
				viewBluefin.textblockVehicleDetails.Text = strVehicle;
				viewBluefin.comboboxTransmission.SelectedIndex = nTransmission;
				switch (nTransmission)
				{
				case 1:
					viewBluefin.textblockVehicleDetails.Text += "\nManual Transmission";
					break;
				case 2:
					viewBluefin.textblockVehicleDetails.Text += "\nAutomatic Transmission";
					break;
				}

				// Serial Port
				m_strBluefinPortName = (string)regSubKey.GetValue("SerialPortID");
				// A missing or empty port ID is replaced by the default, and the default is saved
				// so it persists.
				if (m_strBluefinPortName == "" || m_strBluefinPortName == null)
				{
					regSubKey.SetValue("SerialPortID", "bluefin");
					m_strBluefinPortName = "bluefin";
				}
				viewBluefin.SerialPortIdentifier = m_strBluefinPortName;
			
				// Check if we have the necessary drivers
				bool bBluefinDriver = false;
				bool bVCPDriver = false;
				m_bDriversInstalled = false;
				// Lists all system drivers; each result object is disposed after it has been
				// checked.
				ManagementObjectSearcher mosDrivers = new ManagementObjectSearcher("SELECT * FROM Win32_SystemDriver");
				ManagementObjectCollection colDrivers = mosDrivers.Get();
				foreach (ManagementObject driver in colDrivers)
				{
					if (driver.GetPropertyValue("Name") != null &&
						!String.IsNullOrEmpty(driver.GetPropertyValue("Name").ToString()))
					{
						// Device Driver
						string strDriverName = driver.GetPropertyValue("Name").ToString();

						// Interface Driver
						if (strDriverName.Contains("FTDIBUS") &&
							!String.IsNullOrEmpty(driver.GetPropertyValue("Description").ToString()))
						{
							// For the bus driver the name is replaced by its Description, so the
							// driver check reads the description text, and the virtual COM port
							// test that follows then sees that description instead of the name.
							strDriverName = driver.GetPropertyValue("Description").ToString();
							if (strDriverName.Contains("Selsania bluefin Driver"))
								bBluefinDriver = true;
						}

						// Virtual COM Port Driver
						if (strDriverName.Contains("FTSER2K"))
							bVCPDriver = true;
					}
					driver.Dispose();
				}
				colDrivers.Dispose();
				mosDrivers.Dispose();
				if (bBluefinDriver == true && bVCPDriver == true)
				{
					// The warning canvas is hidden only when both drivers were found; otherwise it
					// keeps its visibility from the layout.
					viewBluefin.canvasDriverWarning.Visibility = Visibility.Hidden;
					m_bDriversInstalled = true;
				}

				// Host Address
				m_strIPAddress = (string)regSubKey.GetValue("Host Address");
				// A missing or empty host address, or one particular stored value, is replaced by
				// the default and saved.
				if (m_strIPAddress == "" || m_strIPAddress == null || m_strIPAddress == "203.0.113.1")
				{
					regSubKey.SetValue("Host Address", "203.0.113.2");
					m_strIPAddress = "203.0.113.2";
				}
				viewBluefin.HostAddress = m_strIPAddress;

				// Edit Spacing
				int? val = (int?)regSubKey.GetValue("Spacing");
				// Spacing is read as a nullable int; when it is absent, 1 is stored and used.
				if (val == null)
				{
					regSubKey.SetValue("Spacing", 1);
					val = 1;
				}
				m_nSpacing = (int)val;
				viewBluefin.Spacing = m_nSpacing;

				// Last used Bluefin
				m_strLastBluefin = (string)regSubKey.GetValue("Last bluefin");
				// A missing last-used value is stored as an empty string, so the value exists on
				// the next start.
				if (m_strLastBluefin == "" || m_strLastBluefin == null)
				{
					regSubKey.SetValue("Last Bluefin", "");
					m_strLastBluefin = "";
				}
				viewBluefin.LastBluefin = m_strLastBluefin;

				// Details Changed?
				string strDetails = (string)regSubKey.GetValue("Details Changed");
				// A missing flag defaults to "1", which makes DetailsChanged true; any other
				// stored string gives false.
				if (strDetails == null)
				{
					regSubKey.SetValue("Details Changed", "1");
					strDetails = "1";
				}
				viewBluefin.DetailsChanged = strDetails == "1";
			}
			catch (System.Security.SecurityException ex)
			{
				// Only these three exception types are caught. A failure partway skips the rest of
				// the settings, yet SetView below still runs; if it happens before the name check,
				// the start page stays EnterDetails.
				MessageBox.Show(ex.Message);
			}
			catch (System.ArgumentException ex)
			{
				MessageBox.Show(ex.Message);
			}
			catch (UnauthorizedAccessException ex)
			{
				MessageBox.Show(ex.Message);
			}

			// Set Bluefin View
			viewBluefin.SetView(eView, false);
        }
		#endregion

		#region Routines
		/// <summary>
		/// Resize
		/// </summary>
		public void UpdateVisualLayout()
		{
			int nMainWidth = (int)gridMain.ActualWidth;
			// ActualWidth is 0 before the first layout pass, so nothing is sized until the window
			// has real dimensions.
			if (nMainWidth > 0)
			{
				int nCanvasHeight = (int)canvasBluefin.ActualHeight;
				int nCanvasWidth = (int)canvasBluefin.ActualWidth;
				viewBluefin.Height = nCanvasHeight;
				// Keeps a 35-pixel margin; a main grid 800 wide gives a view 765 wide.
				viewBluefin.Width = nMainWidth - 35;
				switch(this.CurrentView)
				{
				// Any other view leaves the button visibility as it was.
				default:
					break;
				case eMainViews.bluefin:
					buttonTools.Visibility = Visibility.Visible;
					buttonSettings.Visibility = Visibility.Visible;
					buttonMultifiles.Visibility = Visibility.Visible;
					break;
				// The Help and News views hide all three buttons.
				case eMainViews.Help:
					buttonTools.Visibility = Visibility.Hidden;
					buttonSettings.Visibility = Visibility.Hidden;
					buttonMultifiles.Visibility = Visibility.Hidden;
					break;
				case eMainViews.News:
					buttonTools.Visibility = Visibility.Hidden;
					buttonSettings.Visibility = Visibility.Hidden;
					buttonMultifiles.Visibility = Visibility.Hidden;
					break;
				}
			}
		}

		void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Every resize reapplies the view size and button visibility.
			UpdateVisualLayout();
		}

		private void OnBluefinCanvasMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.CurrentView = eMainViews.bluefin;
			UpdateVisualLayout();
		}

		private void OnHelpCanvasMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.CurrentView = eMainViews.Help;
			UpdateVisualLayout();
		}

		private void OnNewsCanvasMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.CurrentView = eMainViews.News;
			UpdateVisualLayout();
		}

        /// <summary>
        /// Disable embedded scripting error because IE9 is dozey
        /// </summary>
        /// <param name="wb"></param>
        /// <param name="Hide"></param>
        void HideScriptErrors(WebBrowser wb, bool Hide)
        {
            // Gets the non-public field that holds the underlying COM browser and sets its Silent
            // property by late binding; it returns quietly if the field is missing or the browser
            // is not created yet.
            FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fiComWebBrowser == null) return;
            object objComWebBrowser = fiComWebBrowser.GetValue(wb);
            if (objComWebBrowser == null) return;
            objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { Hide });
        }

		/// <summary>
		/// Show manual tools
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnTools(object sender, RoutedEventArgs e)
		{
			// Tools Dialog
			ManualTools dlgTools = new ManualTools();
			dlgTools.Owner = this;
			bool? result = dlgTools.ShowDialog();
			// The chosen action runs only when the dialog is accepted.
			if (result == true)
			{
				// The actions return "SUCCESS" when they succeed, and any other string is shown as
				// an error. An nAction value not listed below keeps "SUCCESS", so nothing is
				// shown.
				string strError = "SUCCESS";
				switch (dlgTools.nAction)
				{
				case 1:
					strError = viewBluefin.ManualReadEEPROM();
					break;
				case 2:
					strError = viewBluefin.ManualProgramEEPROM();
					break;
				case 3:
					// The read actions all start at 0; their second argument is 0x200000
					// (2,097,152), 0x400000 (4,194,304) for actions 5 and 6, or 0x800000
					// (8,388,608) for action 7.
					strError = viewBluefin.ManualReadBluefin(0,0x200000);
					break;
				case 4:
					strError = viewBluefin.ManualProgramBluefin();
					break;
				case 5:
					strError = viewBluefin.ManualReadBluefin(0,0x400000);
					break;
				case 6:
					strError = viewBluefin.ManualReadBluefin(0,0x400000);
					break;
				case 7:
					strError = viewBluefin.ManualReadBluefin(0,0x800000);
					break;
				}
				if (strError != "SUCCESS")
				{
					DesktopMessageBox dlgError = new DesktopMessageBox(strError,0);
					dlgError.ShowDialog();
				}
			}
		}

		/// <summary>
		/// Settings
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnSettings(object sender, RoutedEventArgs e)
		{
			// Settings dialog
            Settings dlgSettings = new Settings(m_strIPAddress, m_strBluefinPortName, m_nSpacing);
			// The dialog opens with the current values; on OK the new values are copied into the
			// fields and pushed to the view. This handler writes nothing to the registry.
			dlgSettings.Owner = this;
			bool? result = dlgSettings.ShowDialog();
			if (result == true)
			{
				m_strIPAddress = dlgSettings.IPAddress;
				m_strBluefinPortName = dlgSettings.BluefinPort;
				m_nSpacing = dlgSettings.Spacing;
				viewBluefin.HostAddress = m_strIPAddress;
				viewBluefin.SerialPortIdentifier = m_strBluefinPortName;
				viewBluefin.Spacing = m_nSpacing;
			}
		}

		/// <summary>
		/// Program Multifile
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnMultifiles(object sender, RoutedEventArgs e)
		{
			// All multifile work happens inside the view.
			viewBluefin.ProgramMultifile();
		}

		/// <summary>
		/// Show English Version
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnSelectLanguageEnglish(object sender, RoutedEventArgs e)
		{
			// Only stores the language code: 1 here for English, 2 in the German handler.
			m_nLanguage = 1;
		}

		/// <summary>
		/// Show German Version
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnSelectLanguageGerman(object sender, RoutedEventArgs e)
		{
			m_nLanguage = 2;
		}

		/// <summary>
		/// Toggle the terms and conditions flag
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnToggleTermsAndConds(object sender, RoutedEventArgs e)
		{
			// Toggle
			m_bShowTermsAndConds = !m_bShowTermsAndConds;
			// The flag flips on every call.
			if (m_bShowTermsAndConds == true)
				return;
		}
		#endregion
	}
}
