/*
 * Keeps the device clock in step with plain-text time servers on Windows CE. Each server is
 * reached over TCP (port 13 by default), its reply is read once and parsed against a per-server
 * format string, and the result is passed to SetLocalTime or SetSystemTime. All settings and the
 * server list live under an HKLM key and are written back as soon as a control changes. A
 * one-second timer or the Sync button calls mySyncThread, which disables the controls and runs
 * myTimeSync on a worker thread; the worker reports to the UI through the shared Message field and
 * synchronous Invoke calls. boThreadRunning guards against overlapping syncs, and boLicensed, set
 * by the licence check in frmMain_Activated, gates every path that starts a sync.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Net;
using System.Windows.Forms;
using EvveRix.Registration;
using EvveRix.TimeZone;
using EvveRix.Sound;

namespace mTimeSync
{
	/// <summary>
	/// The main window, which holds all of the application's state; it is also the entry point
	/// through the static Main.
	/// </summary>
	public class frmMain : System.Windows.Forms.Form
	{
		/// <summary>
		/// The licence check compares this text, ignoring case, with the start of the unhashed
		/// registration string, over myApp.Length characters.
		/// </summary>
		public const string myApp = "TimeSync2";
		/// <summary>
		/// This is the window title as well, so FindWindow uses it to find the running instance and
		/// its window handle.
		/// </summary>
		public const string myAppName = "TimeSync";

		/// <summary>
		/// This HKLM subkey holds every option and the numbered server values TimeServerN,
		/// TimeServerStringN and TimeServerPortN, together with their count in TimeServers.
		/// </summary>
		public const string stAppKey = "\\Software\\EvveRix.co.uk\\mTimeSync";
		/// <summary>
		/// The "Default" value of this HKCR key holds the hashed date of first use, which the
		/// trial-period check reads.
		/// </summary>
		public const string stRegKey = "\\CLSID\\{A8B219A0-8C93-4a42-9F59-841C8A687EAE}\\InprocServer32";

        /// <summary>
        /// Shell folder IDs for SHGetSpecialFolderPath; this form passes only CSIDL_STARTUP, to
        /// find the startup shortcut.
        /// </summary>
        public const uint CSIDL_PROGRAMS			= 0x0002;
        public const uint CSIDL_PERSONAL			= 0x0005;
        public const uint CSIDL_FAVOURITES			= 0x0006;
        public const uint CSIDL_STARTUP				= 0x0007;
        public const uint CSIDL_RECENT				= 0x0008;
        public const uint CSIDL_STARTMENU			= 0x000b;
        public const uint CSIDL_DESKTOPDIRECTORY	= 0x0010;
        public const uint CSIDL_FONTS				= 0x0014;
        public const uint CSIDL_APPLICATIONDATA     = 0x001a;
		public const uint CSIDL_WINDOWS = 0x0024;
		public const uint CSIDL_PROGRAMFILES = 0x0026;
 
		/// <summary>
		/// The show command that ShowWindow receives wherever this form minimizes its own window.
		/// </summary>
		public const int SW_MINIMIZE = 6;

		/// <summary>
		/// Set in frmMain_Load to the assembly's location; CeRunAppAtTime and its cancel form use
		/// it as the program to wake.
		/// </summary>
		public String stAppPath;
		public String stAppDir;

		/// <summary>
		/// Opened only when the "l" switch is given and null otherwise, so every exit path checks
		/// it before closing.
		/// </summary>
		public System.IO.StreamWriter swLogFile;

		private EvveRix.NotifyIcon.NotifyIcon myNotifyIcon;
		private EvveRix.Registry.Registry myRegistry;
		private EvveRix.Registration.Registration myRegistration;
		private EvveRix.TimeZone.TimeZoneEx myTimeZone;

		/// <summary>
		/// Number of extra attempts per server; the inner loop of myTimeSync runs inRetries + 1
		/// times, so 0 still means one attempt.
		/// </summary>
		public int inRetries;
		public int inNoAutoSync;
		/// <summary>
		/// Interval between syncs in minutes; each next-sync time is the last attempt time plus
		/// this value.
		/// </summary>
		public int inSyncEvery;
		public int inAllowClose;
		public int inNoMinimize;
		public int inNoDial;
		public int inDisableAudio;
		public int inDoNotWake;
		/// <summary>
		/// When 1, the parsed server time goes to SetLocalTime; otherwise it goes to SetSystemTime
		/// and is taken as UTC.
		/// </summary>
		public int inSetLocalTime;
		/// <summary>
		/// Count of servers in the registry; it also sets the upper bound of the server loop in
		/// myTimeSync and the slot that Add uses.
		/// </summary>
		public int inTimeServers;
		public int inDoNotMoveDown;
		/// <summary>
		/// Attempt counter of the worker's inner loop; only myTimeSync writes it.
		/// </summary>
		public int inRetry;
		public DateTime daLastAttemptedSync;
		/// <summary>
		/// Timer_Tick starts a sync once the current time reaches this value; until it is set it
		/// stays DateTime.MinValue, which is already due.
		/// </summary>
		public DateTime daNextSync;
		/// <summary>
		/// Hashed date of first use, read from HKCR; it is empty on first run.
		/// </summary>
		public string stDate;
		public string stRegistration;
		public int inDisableRegistration;
		public int inDisableExit;
		public int inDisableAbout;
		public int inDisableServers;
		public int inDisableOptions;
		public string stSwitch;
		/// <summary>
		/// True while a sync worker or the licence block of frmMain_Activated runs; Timer_Tick, the
		/// Sync button and the exit switch all wait for it to be false.
		/// </summary>
		public bool boThreadRunning;
		/// <summary>
		/// Set after any successful sync and never cleared; mySetTimeZone reads it after its own
		/// sync.
		/// </summary>
		public bool boSynced = false;
		public bool boLicensed;

		internal System.Windows.Forms.MainMenu MainMenu;
		internal System.Windows.Forms.Timer Timer;
		internal System.Windows.Forms.MenuItem mnuHelp;
		internal System.Windows.Forms.MenuItem mnuHelpAbout;
		private System.Windows.Forms.MenuItem mnuTools;
		internal System.Windows.Forms.MenuItem mnuToolsExit;
		private System.Windows.Forms.MenuItem mnuToolsRegistration;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem mnuToolsSync;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.TabControl myTabControl;
		internal System.Windows.Forms.Label label1;
		private System.Windows.Forms.CheckBox chkMinimize;
		private System.Windows.Forms.CheckBox chkAllowClose;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label lblLastSync;
		private System.Windows.Forms.Label lblNextSync;
		private System.Windows.Forms.ProgressBar myProgressBar;
		private System.Windows.Forms.ListBox myListBox;
		private System.Windows.Forms.CheckBox chkDisableAudio;
		internal Microsoft.WindowsCE.Forms.InputPanel myInputPanel;
		private System.Windows.Forms.CheckBox checkBox1;
		private System.Windows.Forms.CheckBox chkWakeDevice;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.PictureBox pictureBox3;
		private System.Windows.Forms.MenuItem mnuHelpHelp;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.Panel panelLblSync;
		private System.Windows.Forms.Panel panelAdvancedOptions;
		private System.Windows.Forms.Panel panelButtonsLowerLine;
		private System.Windows.Forms.Panel panelButtons;
		private System.Windows.Forms.Panel panelButtonsUpperLine;
		private System.Windows.Forms.Label lblDays;
		private System.Windows.Forms.Label lblRegistered;
		private System.Windows.Forms.Label lblStatus;
		internal System.Windows.Forms.Button btnStopSync;
		internal System.Windows.Forms.Button btnSyncNow;
		private System.Windows.Forms.Panel panelServerButtons;
		private System.Windows.Forms.Button btnDown;
		private System.Windows.Forms.Button btnTest;
		private System.Windows.Forms.CheckBox chkMoveDown;
		private System.Windows.Forms.Button btnUp;
		private System.Windows.Forms.Button btnEdit;
		private System.Windows.Forms.Button btnDelete;
		private System.Windows.Forms.Button btnAdd;
		private System.Windows.Forms.TabPage tabStatus;
		private System.Windows.Forms.TabPage tabServers;
		private System.Windows.Forms.TabPage tabOptions;
		private System.Windows.Forms.TabPage tabSync;
		internal System.Windows.Forms.ComboBox cmbSyncEvery;
		internal System.Windows.Forms.ComboBox cmbRetries;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Panel panelSyncOptions;
		private System.Windows.Forms.CheckBox chkStartSyncing;
		private System.Windows.Forms.CheckBox chkDialIfNotConnected;
		internal System.Windows.Forms.Label lblSyncEvery;
		internal System.Windows.Forms.Label lblRetries;
		private System.Windows.Forms.MenuItem mnuToolsStop;
		/// <summary>
		/// The command-line switches "m", "x", "n", "l" and "z" set these flags in the constructor.
		/// </summary>
		private bool boMinimise = false;
		private bool boExit = false;
		private bool boSyncNow = false;
		private bool boLogging = false;
		/// <summary>
		/// Set by the "z" switch; while it stays true, Timer_Tick does not act on the "x" exit
		/// switch.
		/// </summary>
		private bool boSetTimeZone = false;
		private int inTZOffset = 0;
		/// <summary>
		/// Only Timer_Tick sets this, so only scheduled syncs minimize the window when they finish;
		/// myTimeSync clears it after each run.
		/// </summary>
		public bool boMinAfterSync = false;
                /// <summary>
                /// Single mailbox from the worker to the UI: each updater reads it during a
                /// synchronous Invoke, so the worker must assign it immediately before each Invoke.
                /// </summary>
                public String Message = " ";
        
        // SystemTime Structure stores a date and time, 
        // in individual members for years, months, day, hour, 
        // minute, second, and millisecond. 32-bit alignment.
        public struct SystemTime
        {
	        /// <summary>
	        /// The field order and the ushort width match the native SYSTEMTIME layout, because the
	        /// struct goes by ref to the clock and wake-up calls.
	        /// </summary>
	        public ushort wYear;
	        public ushort wMonth;
	        public ushort wDayOfWeek;
	        public ushort wDay;
	        public ushort wHour;
	        public ushort wMinute;
	        public ushort wSecond;
	        public ushort wMilliseconds;
        }
            
		/// <summary>
		/// Set by the Stop button on the UI thread; the worker checks it only between its connect,
		/// read and parse phases, so a connect already running still finishes.
		/// </summary>
		public bool boStopSync = false;

		/// <summary>
		/// Switch example: for {"z","-5","n"}, "z" sets boSetTimeZone, "-5" is parsed as the offset
		/// and skipped, and "n" sets boSyncNow.
		/// </summary>
		public frmMain(string[] stArgArray)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			if (stArgArray.Length > 0) {
				for (int inItemCount = 0; inItemCount <= stArgArray.Length - 1; inItemCount++) {
					switch (stArgArray[inItemCount]) {
						case "m":
							boMinimise = true;
							break;
						case "n":
							boSyncNow = true;
							break;
						case "x":
							boExit = true;
							break;
						case "l":
							boLogging = true;
							break;
						case "z":
							boSetTimeZone = true;
							// The next argument is taken as the offset only if it exists and is
							// longer than one character; a lone "5" is not consumed and falls
							// through as an unknown switch.
							if (inItemCount < stArgArray.Length - 1) {
								if (stArgArray[inItemCount + 1].Length > 1) {										
									try {
										inTZOffset = Convert.ToInt32(stArgArray[inItemCount + 1]);
									}
									catch
									{
										// An offset that does not parse becomes 0, but the
										// argument is still skipped.
										inTZOffset = 0;
									}
									inItemCount++;
								}
							}
							break;
					}
				}
			}

            // These helpers are created after InitializeComponent, and before Load runs, which
            // uses all of them.
            myNotifyIcon = new EvveRix.NotifyIcon.NotifyIcon();
            myRegistry = new EvveRix.Registry.Registry();
            myRegistration = new EvveRix.Registration.Registration();
            myTimeZone = new EvveRix.TimeZone.TimeZoneEx();

			// Tapping the tray icon shows the hidden window again.
			myNotifyIcon.Click += new EventHandler(myNotifyIcon_Click);

        }
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}
		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmMain));
			this.mnuHelp = new System.Windows.Forms.MenuItem();
			this.mnuHelpAbout = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.mnuHelpHelp = new System.Windows.Forms.MenuItem();
			this.mnuToolsExit = new System.Windows.Forms.MenuItem();
			this.MainMenu = new System.Windows.Forms.MainMenu();
			this.mnuTools = new System.Windows.Forms.MenuItem();
			this.mnuToolsSync = new System.Windows.Forms.MenuItem();
			this.mnuToolsStop = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.mnuToolsRegistration = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.myInputPanel = new Microsoft.WindowsCE.Forms.InputPanel();
			this.Timer = new System.Windows.Forms.Timer();
			this.myTabControl = new System.Windows.Forms.TabControl();
			this.tabStatus = new System.Windows.Forms.TabPage();
			this.panelButtonsUpperLine = new System.Windows.Forms.Panel();
			this.panelLblSync = new System.Windows.Forms.Panel();
			this.lblStatus = new System.Windows.Forms.Label();
			this.panelButtonsLowerLine = new System.Windows.Forms.Panel();
			this.lblDays = new System.Windows.Forms.Label();
			this.lblRegistered = new System.Windows.Forms.Label();
			this.lblNextSync = new System.Windows.Forms.Label();
			this.lblLastSync = new System.Windows.Forms.Label();
			this.myProgressBar = new System.Windows.Forms.ProgressBar();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.pictureBox3 = new System.Windows.Forms.PictureBox();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.panelButtons = new System.Windows.Forms.Panel();
			this.btnStopSync = new System.Windows.Forms.Button();
			this.btnSyncNow = new System.Windows.Forms.Button();
			this.tabServers = new System.Windows.Forms.TabPage();
			this.panelServerButtons = new System.Windows.Forms.Panel();
			this.btnDown = new System.Windows.Forms.Button();
			this.btnTest = new System.Windows.Forms.Button();
			this.chkMoveDown = new System.Windows.Forms.CheckBox();
			this.btnUp = new System.Windows.Forms.Button();
			this.btnEdit = new System.Windows.Forms.Button();
			this.btnDelete = new System.Windows.Forms.Button();
			this.btnAdd = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.myListBox = new System.Windows.Forms.ListBox();
			this.tabSync = new System.Windows.Forms.TabPage();
			this.cmbSyncEvery = new System.Windows.Forms.ComboBox();
			this.lblSyncEvery = new System.Windows.Forms.Label();
			this.lblRetries = new System.Windows.Forms.Label();
			this.cmbRetries = new System.Windows.Forms.ComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.panelSyncOptions = new System.Windows.Forms.Panel();
			this.chkStartSyncing = new System.Windows.Forms.CheckBox();
			this.chkDialIfNotConnected = new System.Windows.Forms.CheckBox();
			this.tabOptions = new System.Windows.Forms.TabPage();
			this.chkWakeDevice = new System.Windows.Forms.CheckBox();
			this.panelAdvancedOptions = new System.Windows.Forms.Panel();
			this.label3 = new System.Windows.Forms.Label();
			this.chkDisableAudio = new System.Windows.Forms.CheckBox();
			this.chkMinimize = new System.Windows.Forms.CheckBox();
			this.chkAllowClose = new System.Windows.Forms.CheckBox();
			this.checkBox1 = new System.Windows.Forms.CheckBox();

			// 
			// mnuHelp
			// 
			this.mnuHelp.MenuItems.Add(this.mnuHelpAbout);
			this.mnuHelp.MenuItems.Add(this.menuItem3);
			this.mnuHelp.MenuItems.Add(this.mnuHelpHelp);
			this.mnuHelp.Text = "&Help";
			// 
			// mnuHelpAbout
			// 
			this.mnuHelpAbout.Text = "&About TimeSync...";
			this.mnuHelpAbout.Click += new System.EventHandler(this.mnuHelpAbout_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Text = "-";
			// 
			// mnuHelpHelp
			// 
			this.mnuHelpHelp.Text = "Index...";
			this.mnuHelpHelp.Click += new System.EventHandler(this.mnuHelpHelp_Click);
			// 
			// mnuToolsExit
			// 
			this.mnuToolsExit.Text = "E&xit";
			this.mnuToolsExit.Click += new System.EventHandler(this.mnuToolsExit_Click);
			// 
			// MainMenu
			// 
			this.MainMenu.MenuItems.Add(this.mnuTools);
			this.MainMenu.MenuItems.Add(this.mnuHelp);
			// 
			// mnuTools
			// 
			this.mnuTools.MenuItems.Add(this.mnuToolsSync);
			this.mnuTools.MenuItems.Add(this.mnuToolsStop);
			this.mnuTools.MenuItems.Add(this.menuItem2);
			this.mnuTools.MenuItems.Add(this.mnuToolsRegistration);
			this.mnuTools.MenuItems.Add(this.menuItem1);
			this.mnuTools.MenuItems.Add(this.mnuToolsExit);
			this.mnuTools.Text = "&Tools";
			// 
			// mnuToolsSync
			// 
			this.mnuToolsSync.Text = "&Sync!";
			this.mnuToolsSync.Click += new System.EventHandler(this.btnSyncNow_Click);
			// 
			// mnuToolsStop
			// 
			this.mnuToolsStop.Enabled = false;
			this.mnuToolsStop.Text = "Stop";
			this.mnuToolsStop.Click += new System.EventHandler(this.btnStopSync_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "-";
			// 
			// mnuToolsRegistration
			// 
			this.mnuToolsRegistration.Text = "&Registration...";
			this.mnuToolsRegistration.Click += new System.EventHandler(this.mnuToolsRegistration_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "-";
			// 
			// Timer
			// 
			this.Timer.Enabled = true;
			this.Timer.Interval = 1000;
			this.Timer.Tick += new System.EventHandler(this.Timer_Tick);
			// 
			// myTabControl
			// 
			this.myTabControl.Controls.Add(this.tabStatus);
			this.myTabControl.Controls.Add(this.tabServers);
			this.myTabControl.Controls.Add(this.tabSync);
			this.myTabControl.Controls.Add(this.tabOptions);
			this.myTabControl.SelectedIndex = 0;
			this.myTabControl.Size = new System.Drawing.Size(314, 270);
			// 
			// tabStatus
			// 
			this.tabStatus.Controls.Add(this.panelButtonsUpperLine);
			this.tabStatus.Controls.Add(this.panelLblSync);
			this.tabStatus.Controls.Add(this.panelButtonsLowerLine);
			this.tabStatus.Controls.Add(this.lblDays);
			this.tabStatus.Controls.Add(this.lblRegistered);
			this.tabStatus.Controls.Add(this.lblNextSync);
			this.tabStatus.Controls.Add(this.lblLastSync);
			this.tabStatus.Controls.Add(this.myProgressBar);
			this.tabStatus.Controls.Add(this.panelButtons);
			this.tabStatus.Controls.Add(this.pictureBox3);
			this.tabStatus.Controls.Add(this.pictureBox2);
			this.tabStatus.Controls.Add(this.pictureBox1);
			this.tabStatus.Location = new System.Drawing.Point(4, 4);
			this.tabStatus.Size = new System.Drawing.Size(306, 244);
			this.tabStatus.Text = "Status";

			//
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Size = new System.Drawing.Size(320, 93);

			// 
			// panelButtonsUpperLine
			// 
			this.panelButtonsUpperLine.BackColor = System.Drawing.Color.Black;
			this.panelButtonsUpperLine.Location = new System.Drawing.Point(0, 93);
			this.panelButtonsUpperLine.Size = new System.Drawing.Size(320, 1);
			// 
			// panelLblSync
			// 
			this.panelLblSync.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(248)), ((System.Byte)(248)), ((System.Byte)(248)));
			this.panelLblSync.Controls.Add(this.lblStatus);
			this.panelLblSync.Location = new System.Drawing.Point(4, 30);
			this.panelLblSync.Size = new System.Drawing.Size(100, 16);
			// 
			// lblStatus
			// 
			this.lblStatus.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.lblStatus.Size = new System.Drawing.Size(102, 16);
			this.lblStatus.Text = "Not Synchronized";
			// 
			// panelButtonsLowerLine
			// 
			this.panelButtonsLowerLine.BackColor = System.Drawing.Color.Black;
			this.panelButtonsLowerLine.Location = new System.Drawing.Point(0, 118);
			this.panelButtonsLowerLine.Size = new System.Drawing.Size(320, 1);
			// 
			// lblDays
			// 
			this.lblDays.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
			this.lblDays.Location = new System.Drawing.Point(4, 220);
			this.lblDays.Size = new System.Drawing.Size(232, 17);
			this.lblDays.Text = "Trial time remaining: 0 days";
			// 
			// lblRegistered
			// 
			this.lblRegistered.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
			this.lblRegistered.Location = new System.Drawing.Point(4, 204);
			this.lblRegistered.Size = new System.Drawing.Size(232, 17);
			this.lblRegistered.Text = "This software is Unregistered";
			// 
			// lblNextSync
			// 
			this.lblNextSync.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblNextSync.Location = new System.Drawing.Point(4, 144);
			this.lblNextSync.Size = new System.Drawing.Size(232, 16);
			this.lblNextSync.Text = "Next Sync: not scheduled";
			// 
			// lblLastSync
			// 
			this.lblLastSync.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblLastSync.Location = new System.Drawing.Point(4, 128);
			this.lblLastSync.Size = new System.Drawing.Size(232, 16);
			this.lblLastSync.Text = "Last Sync: never";
			// 
			// myProgressBar
			// 
			this.myProgressBar.Location = new System.Drawing.Point(4, 160);
			this.myProgressBar.Size = new System.Drawing.Size(232, 24);
			this.myProgressBar.Value = 75;
			this.myProgressBar.Visible = false;

			// 
			// pictureBox3
			// 
			this.pictureBox3.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox3.Image")));
			this.pictureBox3.Size = new System.Drawing.Size(320, 93);
			this.pictureBox3.Visible = false;

			// 
			// pictureBox2
			// 
			this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
			this.pictureBox2.Size = new System.Drawing.Size(320, 93);
			this.pictureBox2.Visible = false;
			// 
			// panelButtons
			// 
			this.panelButtons.BackColor = System.Drawing.SystemColors.Control;
			this.panelButtons.Controls.Add(this.btnStopSync);
			this.panelButtons.Controls.Add(this.btnSyncNow);
			this.panelButtons.Location = new System.Drawing.Point(0, 94);
			this.panelButtons.Size = new System.Drawing.Size(320, 24);
			// 
			// btnStopSync
			// 
			this.btnStopSync.Enabled = false;
			this.btnStopSync.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.btnStopSync.Location = new System.Drawing.Point(58, 1);
			this.btnStopSync.Size = new System.Drawing.Size(56, 22);
			this.btnStopSync.Text = "Stop";
			this.btnStopSync.Click += new System.EventHandler(this.btnStopSync_Click);
			// 
			// btnSyncNow
			// 
			this.btnSyncNow.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.btnSyncNow.Location = new System.Drawing.Point(1, 1);
			this.btnSyncNow.Size = new System.Drawing.Size(56, 22);
			this.btnSyncNow.Text = "Sync!";
			this.btnSyncNow.Click += new System.EventHandler(this.btnSyncNow_Click);
			// 
			// tabServers
			// 
			this.tabServers.Controls.Add(this.panelServerButtons);
			this.tabServers.Controls.Add(this.label1);
			this.tabServers.Controls.Add(this.myListBox);
			this.tabServers.Location = new System.Drawing.Point(4, 4);
			this.tabServers.Size = new System.Drawing.Size(306, 244);
			this.tabServers.Text = "Servers";
			// 
			// panelServerButtons
			// 
			this.panelServerButtons.Controls.Add(this.btnDown);
			this.panelServerButtons.Controls.Add(this.btnTest);
			this.panelServerButtons.Controls.Add(this.chkMoveDown);
			this.panelServerButtons.Controls.Add(this.btnUp);
			this.panelServerButtons.Controls.Add(this.btnEdit);
			this.panelServerButtons.Controls.Add(this.btnDelete);
			this.panelServerButtons.Controls.Add(this.btnAdd);
			this.panelServerButtons.Location = new System.Drawing.Point(4, 176);
			this.panelServerButtons.Size = new System.Drawing.Size(232, 56);
			// 
			// btnDown
			// 
			this.btnDown.Enabled = false;
			this.btnDown.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnDown.Location = new System.Drawing.Point(188, 27);
			this.btnDown.Size = new System.Drawing.Size(44, 24);
			this.btnDown.Text = "Down";
			this.btnDown.Click += new System.EventHandler(this.btnDown_Click);
			// 
			// btnTest
			// 
			this.btnTest.Enabled = false;
			this.btnTest.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnTest.Location = new System.Drawing.Point(141, 0);
			this.btnTest.Size = new System.Drawing.Size(44, 24);
			this.btnTest.Text = "Test";
			this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
			// 
			// chkMoveDown
			// 
			this.chkMoveDown.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.chkMoveDown.Location = new System.Drawing.Point(0, 31);
			this.chkMoveDown.Size = new System.Drawing.Size(186, 16);
			this.chkMoveDown.Text = "Move server down on failed sync";
			this.chkMoveDown.CheckStateChanged += new System.EventHandler(this.chkMoveDown_CheckStateChanged);
			// 
			// btnUp
			// 
			this.btnUp.Enabled = false;
			this.btnUp.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnUp.Location = new System.Drawing.Point(188, 0);
			this.btnUp.Size = new System.Drawing.Size(44, 24);
			this.btnUp.Text = "Up";
			this.btnUp.Click += new System.EventHandler(this.btnUp_Click);
			// 
			// btnEdit
			// 
			this.btnEdit.Enabled = false;
			this.btnEdit.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnEdit.Location = new System.Drawing.Point(94, 0);
			this.btnEdit.Size = new System.Drawing.Size(44, 24);
			this.btnEdit.Text = "Edit";
			this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
			// 
			// btnDelete
			// 
			this.btnDelete.Enabled = false;
			this.btnDelete.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnDelete.Location = new System.Drawing.Point(47, 0);
			this.btnDelete.Size = new System.Drawing.Size(44, 24);
			this.btnDelete.Text = "Delete";
			this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
			// 
			// btnAdd
			// 
			this.btnAdd.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnAdd.Size = new System.Drawing.Size(44, 24);
			this.btnAdd.Text = "Add";
			this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.label1.Location = new System.Drawing.Point(4, 6);
			this.label1.Size = new System.Drawing.Size(108, 16);
			this.label1.Text = "Time Servers";
			// 
			// myListBox
			// 
			this.myListBox.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.myListBox.Location = new System.Drawing.Point(4, 24);
			this.myListBox.Size = new System.Drawing.Size(232, 145);
			this.myListBox.SelectedIndexChanged += new System.EventHandler(this.myListBox_SelectedIndexChanged);
			// 
			// tabSync
			// 
			this.tabSync.Controls.Add(this.cmbSyncEvery);
			this.tabSync.Controls.Add(this.lblSyncEvery);
			this.tabSync.Controls.Add(this.lblRetries);
			this.tabSync.Controls.Add(this.cmbRetries);
			this.tabSync.Controls.Add(this.label4);
			this.tabSync.Controls.Add(this.panelSyncOptions);
			this.tabSync.Controls.Add(this.chkStartSyncing);
			this.tabSync.Controls.Add(this.chkDialIfNotConnected);
			this.tabSync.Location = new System.Drawing.Point(4, 4);
			this.tabSync.Size = new System.Drawing.Size(306, 244);
			this.tabSync.Text = "Sync";
			// 
			// cmbSyncEvery
			// 
			this.cmbSyncEvery.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.cmbSyncEvery.Items.Add("15 mins");
			this.cmbSyncEvery.Items.Add("30 mins");
			this.cmbSyncEvery.Items.Add("45 mins");
			this.cmbSyncEvery.Items.Add("60 mins");
			this.cmbSyncEvery.Items.Add("90 mins");
			this.cmbSyncEvery.Items.Add("120 mins");
			this.cmbSyncEvery.Location = new System.Drawing.Point(25, 64);
			this.cmbSyncEvery.Size = new System.Drawing.Size(64, 21);
			this.cmbSyncEvery.SelectedIndexChanged += new System.EventHandler(this.cmbSyncEvery_SelectedIndexChanged);
			// 
			// lblSyncEvery
			// 
			this.lblSyncEvery.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblSyncEvery.Location = new System.Drawing.Point(25, 48);
			this.lblSyncEvery.Size = new System.Drawing.Size(64, 17);
			this.lblSyncEvery.Text = "Sync every:";
			// 
			// lblRetries
			// 
			this.lblRetries.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblRetries.Location = new System.Drawing.Point(97, 48);
			this.lblRetries.Size = new System.Drawing.Size(48, 16);
			this.lblRetries.Text = "Retries:";
			// 
			// cmbRetries
			// 
			this.cmbRetries.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.cmbRetries.Items.Add("0");
			this.cmbRetries.Items.Add("1");
			this.cmbRetries.Items.Add("2");
			this.cmbRetries.Items.Add("3");
			this.cmbRetries.Items.Add("4");
			this.cmbRetries.Items.Add("5");
			this.cmbRetries.Items.Add("6");
			this.cmbRetries.Items.Add("7");
			this.cmbRetries.Items.Add("8");
			this.cmbRetries.Items.Add("9");
			this.cmbRetries.Location = new System.Drawing.Point(97, 64);
			this.cmbRetries.Size = new System.Drawing.Size(40, 21);
			this.cmbRetries.SelectedIndexChanged += new System.EventHandler(this.cmbRetries_SelectedIndexChanged);
			// 
			// label4
			// 
			this.label4.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.label4.Location = new System.Drawing.Point(4, 6);
			this.label4.Size = new System.Drawing.Size(216, 16);
			this.label4.Text = "Sync Options";
			// 
			// panelSyncOptions
			// 
			this.panelSyncOptions.BackColor = System.Drawing.Color.Black;
			this.panelSyncOptions.Location = new System.Drawing.Point(0, 24);
			this.panelSyncOptions.Size = new System.Drawing.Size(320, 1);
			// 
			// chkStartSyncing
			// 
			this.chkStartSyncing.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.chkStartSyncing.Location = new System.Drawing.Point(6, 32);
			this.chkStartSyncing.Size = new System.Drawing.Size(176, 16);
			this.chkStartSyncing.Text = "Automatically synchronize time";
			this.chkStartSyncing.CheckStateChanged += new System.EventHandler(this.chkStartSyncing_CheckStateChanged);
			// 
			// chkDialIfNotConnected
			// 
			this.chkDialIfNotConnected.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.chkDialIfNotConnected.Location = new System.Drawing.Point(6, 88);
			this.chkDialIfNotConnected.Size = new System.Drawing.Size(216, 16);
			this.chkDialIfNotConnected.Text = "Dial if not connected";
			this.chkDialIfNotConnected.CheckStateChanged += new System.EventHandler(this.chkDialIfNotConnected_CheckStateChanged);
			// 
			// tabOptions
			// 
			this.tabOptions.Controls.Add(this.chkWakeDevice);
			this.tabOptions.Controls.Add(this.panelAdvancedOptions);
			this.tabOptions.Controls.Add(this.label3);
			this.tabOptions.Controls.Add(this.chkDisableAudio);
			this.tabOptions.Controls.Add(this.chkMinimize);
			this.tabOptions.Controls.Add(this.chkAllowClose);
			this.tabOptions.Controls.Add(this.checkBox1);
			this.tabOptions.Location = new System.Drawing.Point(4, 4);
			this.tabOptions.Size = new System.Drawing.Size(306, 244);
			this.tabOptions.Text = "Options";
			// 
			// chkWakeDevice
			// 
			this.chkWakeDevice.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.chkWakeDevice.Location = new System.Drawing.Point(6, 32);
			this.chkWakeDevice.Size = new System.Drawing.Size(216, 16);
			this.chkWakeDevice.Text = "Synchronize while device is sleeping";
			this.chkWakeDevice.CheckStateChanged += new System.EventHandler(this.chkWakeDevice_CheckStateChanged);
			// 
			// panelAdvancedOptions
			// 
			this.panelAdvancedOptions.BackColor = System.Drawing.Color.Black;
			this.panelAdvancedOptions.Location = new System.Drawing.Point(0, 24);
			this.panelAdvancedOptions.Size = new System.Drawing.Size(320, 1);
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.label3.Location = new System.Drawing.Point(4, 6);
			this.label3.Size = new System.Drawing.Size(216, 16);
			this.label3.Text = "Advanced Options";
			// 
			// chkDisableAudio
			// 
			this.chkDisableAudio.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.chkDisableAudio.Location = new System.Drawing.Point(6, 52);
			this.chkDisableAudio.Size = new System.Drawing.Size(216, 16);
			this.chkDisableAudio.Text = "Disable audio notifications";
			this.chkDisableAudio.CheckStateChanged += new System.EventHandler(this.chkDisableAudio_CheckStateChanged);
			// 
			// chkMinimize
			// 
			this.chkMinimize.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.chkMinimize.Location = new System.Drawing.Point(6, 92);
			this.chkMinimize.Size = new System.Drawing.Size(216, 16);
			this.chkMinimize.Text = "Minimize program on start-up";
			this.chkMinimize.CheckStateChanged += new System.EventHandler(this.chkMinimize_CheckStateChanged);
			// 
			// chkAllowClose
			// 
			this.chkAllowClose.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.chkAllowClose.Location = new System.Drawing.Point(6, 72);
			this.chkAllowClose.Size = new System.Drawing.Size(224, 16);
			this.chkAllowClose.Text = "Allow operating system to close program";
			this.chkAllowClose.CheckStateChanged += new System.EventHandler(this.chkAllowClose_CheckStateChanged);
			// 
			// checkBox1
			// 
			this.checkBox1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.checkBox1.Location = new System.Drawing.Point(384, 496);
			this.checkBox1.Size = new System.Drawing.Size(224, 16);
			this.checkBox1.Text = "Allow operating system to close program";
			// 
			// frmMain
			// 
			this.ClientSize = new System.Drawing.Size(314, 265);
			this.Controls.Add(this.myTabControl);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
			this.Menu = this.MainMenu;
			this.Text = myAppName;
			this.Resize += new System.EventHandler(this.frmMain_Resize);
			this.FormClosing += new FormClosingEventHandler(this.frmMain_Closing);
			this.Load += new System.EventHandler(this.frmMain_Load);
			this.Activated += new System.EventHandler(this.frmMain_Activated);
		}
		#endregion

		/// <summary>
		/// Allows one instance: if a window titled myAppName already exists, it is brought to the
		/// front and these arguments are dropped.
		/// </summary>
		static void Main(string[] stArgArray)
		{
			IntPtr myIntPtr = FindWindow(null, myAppName);
			// A zero handle means no such window exists, so this process becomes the running
			// instance.
			if (myIntPtr.ToInt32() == 0) {
				try {
					Application.Run(new frmMain(stArgArray));
				} catch (Exception ex) {
					// Any exception that escapes the message loop ends the program after this
					// message box.
					MessageBox.Show(ex.Message, myAppName);
				}
			} else {
				SetForegroundWindow(myIntPtr);
			}
		}

		/// <summary>
		/// Passed as a class, so it marshals by reference and the native call fills its handles and
		/// IDs.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class ProcessInfo
		{
			public IntPtr hProcess;
			public IntPtr hThread;
			public int ProcessId;
			public int ThreadId;
		}
		
		[DllImport("CoreDll.DLL", SetLastError = true)]
		private static extern int CreateProcess( string imageName, string cmdLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, int boolInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, IntPtr lpszCurrentDir, byte[] si, ProcessInfo pi ); 

		/// <summary>
		/// Wraps the native call: a null pi is replaced, a zeroed 128-byte buffer stands in for the
		/// startup info, and a nonzero native result becomes true.
		/// </summary>
		public static bool CreateProcess( string ExeName, string CmdLine, ProcessInfo pi )
		{
			if ( pi == null ) pi = new ProcessInfo();
			byte[] si = new byte[ 128 ];	// hack job: assume default constructor works for mem alloc
			return CreateProcess( ExeName, CmdLine, IntPtr.Zero, IntPtr.Zero, 0, 0, IntPtr.Zero, IntPtr.Zero, si, pi ) != 0;
		}
		
		[DllImport("CoreDll.dll")]
		private static extern int GetLastError();

		[DllImport("CoreDll.dll")]
		private static extern int WaitForSingleObject(System.IntPtr Handle, int Wait);
		
		[DllImport("coredll.dll")]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("CoreDll")]
		public static extern bool ShowWindow( IntPtr hwnd, int nCmdShow );

		[DllImport("coredll.dll")]
		internal static extern int SetForegroundWindow(IntPtr hWnd);
		
		/// <summary>
		/// SetLocalTime takes the fields as local time; SetSystemTime below takes them as UTC.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern uint SetLocalTime(ref SystemTime lpSystemTime);

		[DllImport("coredll.dll")]
		public static extern uint SetSystemTime(ref SystemTime lpSystemTime);

		/// <summary>
		/// Fills lpszPath with the path of the folder named by nFolder.
		/// </summary>
		[DllImport("coredll.dll", SetLastError = true)]
		public static extern int SHGetSpecialFolderPath(
			int hwndOwner, StringBuilder lpszPath, uint nFolder, int fCreate);

		/// <summary>
		/// Asks the OS to start the named program at the given time, which also wakes a sleeping
		/// device.
		/// </summary>
		[DllImport("coredll", SetLastError = true)]
		private static extern bool CeRunAppAtTime(string pwszAppName , ref SystemTime lpSystemTime);
		
		/// <summary>
		/// The same entry point, declared with a byte array so that null can be passed; a null time
		/// cancels the pending run for the program.
		/// </summary>
		[DllImport("coredll", EntryPoint = "CeRunAppAtTime", SetLastError = true)]  
		private static extern bool CeRunAppAtTimeCancel(string pwszAppName , byte[] lpTime);
		
		[DllImport("coredll", EntryPoint = "SetTimeZoneInformation", SetLastError = true)]  
		internal static extern bool SetTimeZoneInformationCE(TimeZoneInfo tzi);
		
		// TimeZoneInformation Structure
		public struct TimeZoneInfo
		{
			public long Bias;
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst=32)] 
			public string StandardName;
			public SystemTime StandardDate;
			public long StandardBias;
			[MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst=32)] 
            public string DaylightName;
			public SystemTime DaylightDate;
			public long DaylightBias;
		}
		
		/// <summary>
		/// Schedules a wake-up at da with the seconds set to zero, so 14:37:52 becomes 14:37:00;
		/// the result of the native call is not checked.
		/// </summary>
		private void mySetWakeUp (DateTime da)
		{
			SystemTime syst = new SystemTime();
			
			syst.wYear = Convert.ToUInt16(da.Year);
			syst.wMonth = Convert.ToUInt16(da.Month);
			// DayOfWeek converts through its enum value, Sunday being 0, which matches the
			// SYSTEMTIME numbering.
			syst.wDayOfWeek = Convert.ToUInt16(da.DayOfWeek);
			syst.wDay = Convert.ToUInt16(da.Day);
			syst.wHour = Convert.ToUInt16(da.Hour);
			syst.wMinute = Convert.ToUInt16(da.Minute);
			syst.wSecond = 0;
			syst.wMilliseconds = 0;
			
			CeRunAppAtTime(stAppPath, ref syst);
		}

		/// <summary>
		/// Finds its own window by title before making it visible, then brings it to the front.
		/// </summary>
		private void myNotifyIcon_Click( object sender, EventArgs e ) {
			IntPtr myIntPtr = FindWindow(null, myAppName);
			this.Visible = true;
			SetForegroundWindow(myIntPtr);

		}

		/// <summary>
		/// Runs on every activation, and is also called from Load and after Up and Down to rebuild
		/// the list. The licence block is skipped while boThreadRunning is set, so it never runs
		/// alongside a sync worker or inside itself.
		/// </summary>
		private void frmMain_Activated(object sender, System.EventArgs e)
		{
			myInputPanel.Enabled = false;
			if (!boThreadRunning) {
				boThreadRunning = true;
				boLicensed = false;

				// If the HKCR key is missing it is created and stDate is left empty, which sends
				// the trial check below to its first-run branch; CloseKey gets the handle even
				// when it is 0.
				UInt32 inHKCR = myRegistry.OpenKey("HKCR", stRegKey);
				if (inHKCR != 0) {
					stDate = myRegistry.ReadString(inHKCR, "Default");
				} else {
					myRegistry.CreateKey("HKCR", stRegKey);
					stDate = "";
				}
				myRegistry.CloseKey(inHKCR);
			
				inHKCR = myRegistry.OpenKey("HKLM", stAppKey);
				if (inHKCR != 0) {
					stRegistration = myRegistry.ReadString(inHKCR, "Registration");
					inTimeServers = myRegistry.ReadDWord(inHKCR, "TimeServers");
					// List entries read "host (port)"; the index in the list plus 1 gives the
					// registry slot number.
					myListBox.Items.Clear();
					if (inTimeServers > 0) {
						for (int inVar = 1; inVar <= inTimeServers; inVar++) {
							string stServer = myRegistry.ReadString(inHKCR, "TimeServer" + Convert.ToString(inVar));
							int inPort = myRegistry.ReadDWord(inHKCR, "TimeServerPort" + Convert.ToString(inVar));
							myListBox.Items.Add(stServer + " (" + inPort.ToString() + ")");
						}
					}
				}
				myRegistry.CloseKey(inHKCR);
				
				// A registration counts only if it unhashes to text that starts with myApp; an
				// exception from UnHash leaves the software unregistered.
				if (stRegistration != "") {
					try {
						string sHash = myRegistration.UnHash(stRegistration);
						int j = string.Compare(myApp, 0, sHash, 0, myApp.Length, true, System.Globalization.CultureInfo.InvariantCulture);
						if (j == 0) {
							lblRegistered.Text = "This software is Registered";
							// Hiding these labels also selects the taller banner in frmMain_Resize
							// when the window is short.
							lblRegistered.Visible = false;
							lblDays.Visible = false;
							btnSyncNow.Enabled = true;
							mnuToolsSync.Enabled = true;
							boLicensed = true;
						} else {
							lblRegistered.Text = "This software is Unregistered";
						}
					} catch {
						lblRegistered.Text = "This software is Unregistered";
					}
				}

				// Trial example: a stored date 10 days back shows 5 days and stays licensed; 15
				// days back shows 0 days but still syncs; 16 days back disables syncing.
				if (!boLicensed) {
					try {
						lblRegistered.Visible = true;
						lblDays.Visible = true;

						if (stDate != "") {
							string sDate = myRegistration.UnHash(stDate);
							DateTime d1 = Convert.ToDateTime(sDate);
							// Formatting and reparsing today's date gives midnight parsed in the
							// same culture as the stored date, so the difference counts whole
							// days.
							DateTime d2 = Convert.ToDateTime(DateTime.Today.ToShortDateString());
							TimeSpan ts = d2.Subtract(d1);
							if (ts.Days > 15) {
								lblDays.Text = "Trial time remaining: 0 days";
								btnSyncNow.Enabled = false;
								mnuToolsSync.Enabled = false;
								boLicensed = false;
							} else {
								lblDays.Text = "Trial time remaining: " + Convert.ToString(15 - ts.Days) + " days";
								boLicensed = true;
							}
						} else {
							// First run: today's date is hashed and stored, and the trial starts.
							// If the key cannot be opened, nothing is stored and this branch runs
							// again on the next activation.
							string sDate, hDate;
							sDate = DateTime.Today.ToShortDateString();
							hDate = myRegistration.Hash(sDate);
							
							inHKCR = 0;
							inHKCR = myRegistry.OpenKey("HKCR", stRegKey);
							boLicensed = true;
							if (inHKCR != 0) {
								myRegistry.WriteString(inHKCR, "Default", "REG_SZ", hDate);
								myRegistry.CloseKey(inHKCR);
							}
						}
					} catch {
						lblDays.Text = "Trial time remaining: 0 days";
						btnSyncNow.Enabled = false;
						mnuToolsSync.Enabled = false;
						boLicensed = false;
					}
				}
				// Label visibility may have changed, and the layout depends on it.
				this.frmMain_Resize(null, null);
				boThreadRunning = false;
			}
			// Runs on every activation, even during a sync, so the server buttons follow the
			// current selection.
			if(myListBox.SelectedIndex >= 0)
			{
				btnDelete.Enabled = true;
				btnDown.Enabled = true;
				btnEdit.Enabled = true;
				btnTest.Enabled = true;
				btnUp.Enabled = true;
			} else {
				btnDelete.Enabled = false;
				btnDown.Enabled = false;
				btnEdit.Enabled = false;
				btnTest.Enabled = false;
				btnUp.Enabled = false;
			}
			

		}

		/// <summary>
		/// The designer sets this to fire every 1000 ms on the UI thread. A scheduled sync starts
		/// only when no sync is running, the software is licensed, daNextSync has passed and
		/// automatic sync is checked.
		/// </summary>
		private void Timer_Tick(object sender, System.EventArgs e)
		{
			Application.DoEvents();
			if ((!boThreadRunning) && (boLicensed) && (DateTime.Now >= daNextSync) && (chkStartSyncing.Checked)) {
				boMinAfterSync = true;
				mySyncThread();
			}
			// The "x" switch exits only when no sync is running and no time-zone change is
			// pending, so "n x" first runs its sync; the teardown matches mnuToolsExit_Click.
			if ((!boThreadRunning) && (boExit) && (!boSetTimeZone)) {
				CeRunAppAtTimeCancel(stAppPath, null);
				myNotifyIcon.Remove();
				if (swLogFile != null) {
					swLogFile.Close();
				}
				Application.Exit();
			} 
		}

		/// <summary>
		/// The Sync menu item uses this handler too; both are disabled during a sync and in an
		/// expired trial.
		/// </summary>
		private void btnSyncNow_Click(object sender, System.EventArgs e)
		{
			if (!boThreadRunning && boLicensed) {
				mySyncThread();
			}
		}

		/// <summary>
		/// Cancels the pending wake-up and removes the tray icon before exiting, so neither
		/// outlives the process.
		/// </summary>
		private void mnuToolsExit_Click(object sender, System.EventArgs e)
		{
			CeRunAppAtTimeCancel(stAppPath, null);
			myNotifyIcon.Remove();
			if (swLogFile != null) {
				swLogFile.Close();
			}
			Application.Exit();
		}

		/// <summary>
		/// Opens without blocking; the main form stays usable.
		/// </summary>
		private void mnuToolsRegistration_Click(object sender, System.EventArgs e)
		{
			Form fm = new mTimeSync.frmRegistration();
			fm.Show();			
		}

		private void mnuHelpAbout_Click(object sender, System.EventArgs e)
		{
			Form fm = new mTimeSync.frmAbout();
			fm.Show();
		}

		/// <summary>
		/// Registered as a FormClosing handler, so the cast always holds. Other closes are
		/// cancelled and only hide the window unless AllowClose is 1; then the full teardown runs,
		/// and the close that Application.Exit causes passes the first check.
		/// </summary>
		private void frmMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Application.Exit closes the form as well: let it
			if (((FormClosingEventArgs) e).CloseReason == CloseReason.ApplicationExitCall) {
				return;
			}
			e.Cancel = true;
			this.Visible = false;
			if (Convert.ToBoolean(inAllowClose)) {
				CeRunAppAtTimeCancel(stAppPath, null);
				myNotifyIcon.Remove();
				if (swLogFile != null) {
					swLogFile.Close();
				}
				Application.Exit();
			}
		}


		/// <summary>
		/// Order matters: logging, tray icon, stAppPath, settings into controls, minimize, then the
		/// licence check. Assigning Checked raises CheckStateChanged when the state changes, so
		/// some handlers run here and write the values back to the registry.
		/// </summary>
		private void frmMain_Load(object sender, System.EventArgs e)
		{

			// Set filename to hard-coded path and filename. If logging is enabled store the log file to that location.
			// Checks if the file already exist and delete if so.
			if (boLogging)
			{
				// The log file sits beside the executable and is deleted on each start, so it
				// covers only this run.
				String fileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "logfile.txt");
				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}
				swLogFile = new System.IO.StreamWriter(fileName);
				swLogFile.WriteLine(DateTime.Now.ToString() + @": Starting logging...");
			}
			string stTitleLogo = System.Environment.OSVersion.Version.ToString();
			// OS versions whose string starts with 3 or 4 get the light grey of panelLblSync
			// behind the status label; any other version gets white.
			if (stTitleLogo.StartsWith("3") || stTitleLogo.StartsWith("4")) {
				try {
					lblStatus.BackColor = Color.FromArgb(248, 248, 248);
				} catch {}
			}
			else
			{
				try {
					lblStatus.BackColor = Color.White;
				} catch {}
			}
			
			boThreadRunning = false;

			// Add TimeSync system tray icon
			myNotifyIcon.Add();
			if (boLogging)
			{
				swLogFile.WriteLine(DateTime.Now.ToString() + @": Icon added");
			}
			
			// This must be set before the LastSync block below, which may call mySetWakeUp with
			// this path.
			stAppPath = Assembly.GetExecutingAssembly().Location;

			// Retrieve registry values
			if (boLogging)
			{
				swLogFile.WriteLine(DateTime.Now.ToString() + @": Opening registry key...");
			}
			UInt32 inKey = 0;
			inKey = myRegistry.OpenKey("HKLM", stAppKey);
			if (boLogging)
			{
				swLogFile.WriteLine(DateTime.Now.ToString() + @": Registry key opened");
			}
			if (inKey != 0) {
				
				// NoAutoSync
				inNoAutoSync = myRegistry.ReadDWord(inKey, "NoAutoSync");
				if (inNoAutoSync == 1) {
					chkStartSyncing.Checked = false;
				} else {
					chkStartSyncing.Checked = true;
				}
				
				// DoNotWake, before SyncEvery and LastSync schedule the wake-up
				inDoNotWake = myRegistry.ReadDWord(inKey, "DoNotWake");

				// SyncEvery
				inSyncEvery = myRegistry.ReadDWord(inKey, "SyncEvery");
				// A missing SyncEvery reads as 0 and becomes 60, which gives the text "60 mins",
				// one of the list entries.
				if (inSyncEvery == 0) {
					inSyncEvery = 60;
				}
				cmbSyncEvery.Text = inSyncEvery.ToString() + " mins";
				// LastSync
				string stLastSync = myRegistry.ReadString(inKey, "LastSync");
				// Example: a last sync at 10:00 with a 45-minute interval gives 10:45 as the next
				// sync. With no LastSync the next sync is now, so the first tick syncs if
				// auto-sync is on and the software is licensed.
				if (stLastSync.Length > 0) {
					daLastAttemptedSync = Convert.ToDateTime(stLastSync);
					daNextSync = daLastAttemptedSync.AddMinutes(inSyncEvery);
					if (inDoNotWake==0) {
						mySetWakeUp(daNextSync);
					}
					lblLastSync.Text = "Last Sync: " + stLastSync;
				} else {
					daNextSync = DateTime.Now;
				}
				
				// Retries
				inRetries = myRegistry.ReadDWord(inKey, "Retries");
				// A missing Retries reads as 0, giving one attempt per server.
				cmbRetries.Text = inRetries.ToString();
				
				// SetLocalTime
				inSetLocalTime = myRegistry.ReadDWord(inKey, "SetLocalTime");
				
				// NoDial
				inNoDial = myRegistry.ReadDWord(inKey, "NoDial");
				if (inNoDial == 1) {
					chkDialIfNotConnected.Checked = false;
				} else {
					chkDialIfNotConnected.Checked = true;
				}
				
				// DoNotWake
				if (inDoNotWake == 1) {
					chkWakeDevice.Checked = false;
				} else {
					chkWakeDevice.Checked = true;
				}
				
				// DisableAudio
				inDisableAudio = myRegistry.ReadDWord(inKey, "DisableAudio");
				if (inDisableAudio == 1) {
					chkDisableAudio.Checked = true;
				} else {
					chkDisableAudio.Checked = false;
				}
				
				// AllowClose
				inAllowClose = myRegistry.ReadDWord(inKey, "AllowClose");
				if (inAllowClose == 1) {
					chkAllowClose.Checked = true;
				} else {
					chkAllowClose.Checked = false;
				}
				
				// NoMinimize
				inNoMinimize = myRegistry.ReadDWord(inKey, "NoMinimize");
				// Besides the checkbox, this setting rewrites the startup shortcut so that it does
				// or does not pass the "m" switch.
				if (inNoMinimize == 1) {
					chkMinimize.Checked = false;
					myDisableMinimize();
				} else {
					chkMinimize.Checked = true;
					myEnableMinimize();
				}

				// FirstRun
				int inFirstRun = myRegistry.ReadDWord(inKey, "FirstRun");
				// FirstRun 0 seeds four default servers, all on port 13. DWORD values go in as
				// one-character strings whose code is the number, the form every REG_DWORD write
				// in this form uses.
				if (inFirstRun == 0)
				{
					// Create default value entries
					myRegistry.WriteString(inKey, "TimeServers", "REG_DWORD", Convert.ToString(Convert.ToChar(4)));
					myRegistry.WriteString(inKey, "TimeServer1", "REG_SZ","time.nist.gov");
					myRegistry.WriteString(inKey, "TimeServerString1", "REG_SZ",".......yy-MM-dd HH:mm:ss");
					myRegistry.WriteString(inKey, "TimeServerPort1", "REG_DWORD",Convert.ToString(Convert.ToChar(13)));
					myRegistry.WriteString(inKey, "TimeServer2", "REG_SZ","utcnist.colorado.edu");
					myRegistry.WriteString(inKey, "TimeServerString2", "REG_SZ",".......yy-MM-dd HH:mm:ss");
					myRegistry.WriteString(inKey, "TimeServerPort2", "REG_DWORD",Convert.ToString(Convert.ToChar(13)));
					myRegistry.WriteString(inKey, "TimeServer3", "REG_SZ","time-nw.nist.gov");
					myRegistry.WriteString(inKey, "TimeServerString3", "REG_SZ",".......yy-MM-dd HH:mm:ss");
					myRegistry.WriteString(inKey, "TimeServerPort3", "REG_DWORD",Convert.ToString(Convert.ToChar(13)));
					myRegistry.WriteString(inKey, "TimeServer4", "REG_SZ","nist1.datum.com");
					myRegistry.WriteString(inKey, "TimeServerString4", "REG_SZ",".......yy-MM-dd HH:mm:ss");
					myRegistry.WriteString(inKey, "TimeServerPort4", "REG_DWORD",Convert.ToString(Convert.ToChar(13)));
					myRegistry.WriteString(inKey, "FirstRun", "REG_DWORD",Convert.ToString(Convert.ToChar(1)));
				}
				
				// DoNotMoveDown
				inDoNotMoveDown = myRegistry.ReadDWord(inKey, "DoNotMoveDown");
				if (inDoNotMoveDown == 1) {
					chkMoveDown.Checked = false;
				} else {
					chkMoveDown.Checked = true;
				}
				
				// TimeServers
				inTimeServers = myRegistry.ReadDWord(inKey, "TimeServers");
				
				// Populate time servers list and counter				
				myListBox.Items.Clear();
				if (inTimeServers > 0) {
					for (int inVar = 1; inVar <= inTimeServers; inVar++) {
						string stServer = myRegistry.ReadString(inKey, "TimeServer" + Convert.ToString(inVar));
						int inPort = myRegistry.ReadDWord(inKey, "TimeServerPort" + Convert.ToString(inVar));
						myListBox.Items.Add(stServer + " (" + inPort.ToString() + ")");
					}
				}
				
				// DisableAbout
				inDisableAbout = myRegistry.ReadDWord(inKey, "DisableAbout");
				if (inDisableAbout == 1) {
					mnuHelpAbout.Enabled = false;
				} else {
					mnuHelpAbout.Enabled = true;
				}
				
				// DisableRegistration
				inDisableRegistration = myRegistry.ReadDWord(inKey, "DisableRegistration");
				if (inDisableRegistration == 1) {
					mnuToolsRegistration.Enabled = false;
				} else {
					mnuToolsRegistration.Enabled = true;
				}
				
				// DisableExit
				inDisableExit = myRegistry.ReadDWord(inKey, "DisableExit");
				if (inDisableExit == 1) {
					mnuToolsExit.Enabled = false;
				} else {
					mnuToolsExit.Enabled = true;
				}
			
				// DisableServers
				inDisableServers = myRegistry.ReadDWord(inKey, "DisableServers");
				if (inDisableServers == 1) {
					tabServers.Enabled = false;
				} else {
					tabServers.Enabled = true;
				}
				
				// DisableSyncOptions
				inDisableOptions = myRegistry.ReadDWord(inKey, "DisableSyncOptions");
				if (inDisableOptions == 1) {
					tabSync.Enabled = false;
				} else {
					tabSync.Enabled = true;
				}
				
				// DisableAdvancedOptions
				inDisableOptions = myRegistry.ReadDWord(inKey, "DisableAdvancedOptions");
				if (inDisableOptions == 1) {
					tabOptions.Enabled = false;
				} else {
					tabOptions.Enabled = true;
				}
				
				// Close key to conserve resources
				myRegistry.CloseKey(inKey);
				if (boLogging)
				{
					swLogFile.WriteLine(DateTime.Now.ToString() + @": Registry key closed");
				}
			
			}
	
			// Shows DateTime.MinValue when the settings key was missing and daNextSync was never
			// set.
			lblNextSync.Text = "Next Sync: " + daNextSync.ToShortDateString() + " " + daNextSync.ToShortTimeString();

			// Minimize program
			IntPtr myIntPtr;
			// Minimizes through the native window handle, found by title.
			if (boMinimise) {
				try {
					if (boLogging) {
						swLogFile.WriteLine(DateTime.Now.ToString() + @": Minimizing...");
					}
					myIntPtr = FindWindow(null, myAppName);
					ShowWindow(myIntPtr, SW_MINIMIZE);
					if (boLogging) {
						swLogFile.WriteLine(DateTime.Now.ToString() + @": Minimized");
					}					
				} catch {}
			}
					
			// The licence check, so that the switches below see its answer
			frmMain_Activated(null, null);
			// Only a licensed run acts on the "z" switch; mySetTimeZone starts a sync of its own.
			if (boLicensed && boSetTimeZone) {
				mySetTimeZone(inTZOffset, -60, "", "");
			}
	
			// If mySetTimeZone already started a sync, the "n" switch does not start a second one.
			if (!boThreadRunning)
			{
				if ((boLicensed) && (boSyncNow)) {
					mySyncThread();
					boSyncNow = false;
				}
			}
		}

		/// <summary>
		/// Plays sync_ok.wav from the executable's folder.
		/// </summary>
		private void mySoundSync()
		{
			string stWFLocation = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "sync_ok.wav");
			EvveRix.Sound.Sound s = new EvveRix.Sound.Sound(stWFLocation);
			s.Play();
			stWFLocation = null;
			s = null;
		}

		/// <summary>
		/// Plays sync_fail.wav from the executable's folder.
		/// </summary>
		private void mySoundFail()
		{
			string stWFLocation = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "sync_fail.wav");
			EvveRix.Sound.Sound s = new EvveRix.Sound.Sound(stWFLocation);
			s.Play();
			stWFLocation = null;
			s = null;
		}

		/// <summary>
		/// This and the updaters below run on the UI thread through Invoke and read the Message the
		/// worker set just before.
		/// </summary>
		private void mySyncUpdate(object sender, EventArgs e)
		{
			lblStatus.Text = Message;
		}
		private void mySyncPic1(object sender, EventArgs e)
		{
			pictureBox1.Visible = true;
			pictureBox2.Visible = false;
			pictureBox3.Visible = false;
		}
		private void mySyncPic2(object sender, EventArgs e)
		{
			pictureBox1.Visible = false;
			pictureBox2.Visible = true;
			pictureBox3.Visible = false;
		}
		private void mySyncPic3(object sender, EventArgs e)
		{
			pictureBox1.Visible = false;
			pictureBox2.Visible = false;
			pictureBox3.Visible = true;
		}
		/// <summary>
		/// Message must hold an integer here; the worker sends "25", "50" and "100" for connect,
		/// read and set.
		/// </summary>
		public void myProgressBarUpdate(object sender, EventArgs e)
		{
			myProgressBar.Value = Convert.ToInt32(Message);
		}
		private void myLastSyncUpdate(object sender, EventArgs e)
		{
			lblLastSync.Text = Message;
		}
		private void myNextSyncUpdate(object sender, EventArgs e)
		{
			lblNextSync.Text = Message;
		}
		/// <summary>
		/// Rebuilds the list from the registry after the worker has moved a server; the list
		/// entries are formatted as in Load.
		/// </summary>
		private void myListBoxRefresher(object sender, EventArgs e)
		{
			uint myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
			if (myRegKey != 0)
			{
				inTimeServers = myRegistry.ReadDWord(myRegKey, "TimeServers");
				myListBox.Items.Clear();
				if (inTimeServers > 0)
				{
					for (int i = 1; i <= inTimeServers; i++)
					{
						string temp = myRegistry.ReadString(myRegKey, "TimeServer" + i.ToString());
						int p = myRegistry.ReadDWord(myRegKey, "TimeServerPort" + i.ToString());
						myListBox.Items.Add(temp + " (" + p.ToString() + ")");
					}
				}
			}
			myRegistry.CloseKey(myRegKey);
		}
		public void myMinimizer(object sender, EventArgs e)
		{
			IntPtr myIntPtr = FindWindow(null, myAppName);
			ShowWindow(myIntPtr, SW_MINIMIZE);
		}
		/// <summary>
		/// Runs on the worker thread. The outer loop walks server slots 1..inTimeServers and the
		/// inner loop makes inRetries + 1 attempts, each with connect, read, then parse-and-set
		/// phases. UI changes go through Invoke, and boStopSync is checked before each phase.
		/// </summary>
		private void myTimeSync()
		{
			boThreadRunning = true;

			int pingTime = 1000;
			
			TcpClient tcpCli = new TcpClient();
			Byte[] readbuff = new Byte[64];
			bool boConnected = false;
			bool boTimeRead = false;
			bool boSyncDone = false;
			string stString = "";
			int i = 0;
			int inRemoved = 0;
			string stServer = "";
			string stTimeString = "";
			System.Int32 inPort = 0;
			
			// Starts at 1 to match the 1-based registry value names.
			i = 1;
			while (i <= inTimeServers) {
				inRetry = 0;
				while (inRetry <= inRetries) {
					boConnected = false;
					boTimeRead = false;
					stString = "";
					
					UInt32 myKey = 0;
					myKey = myRegistry.OpenKey("HKLM", stAppKey);
					if (myKey != 0) {
						// Failed servers are moved to the bottom, so slots shift up. Example: with
						// A,B,C, if A fails the list becomes B,C,A and inRemoved is 1, so i = 2
						// reads slot 1, which is B.
						stServer = myRegistry.ReadString(myKey, "TimeServer" + Convert.ToString(i - inRemoved));
						// Empty or missing values fall back to the seeded default host, format and
						// port 13.
						if (stServer=="") {
							stServer = "time.nist.gov";
						}
						stTimeString = myRegistry.ReadString(myKey, "TimeServerString" + Convert.ToString(i - inRemoved));
						if (stTimeString == "") {
							stTimeString = ".......yy-MM-dd HH:mm:ss";
						}
						inPort = myRegistry.ReadDWord(myKey, "TimeServerPort" + Convert.ToString(i - inRemoved));
						if (inPort == 0) {
							inPort = 13;
						}
						myRegistry.CloseKey(myKey);
					}
					
					if (!boStopSync) {
						try {
							Message = "Synchronizing...";
							lblStatus.Invoke(new EventHandler(mySyncUpdate));
							Message = "Connect: " + stServer + " (" + Convert.ToString(inRetry + 1) + ")";
							lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
							Message = "25";
							myProgressBar.Invoke(new EventHandler(myProgressBarUpdate));
							// Recorded before connecting, so a stopped or failed run also
							// schedules the next sync from this attempt.
							daLastAttemptedSync = DateTime.Now;
							// Only when inNoDial is 0 does a web request with a 10 ms timeout go
							// out first; its response and any exception are ignored.
							if (inNoDial == 0) {
								HttpWebRequest ourRequest = (HttpWebRequest) WebRequest.Create("http://www.timesync.example");
								ourRequest.Timeout = 10; // milliseconds
								try
								{
									HttpWebResponse ourResponse = (HttpWebResponse) ourRequest.GetResponse();
									ourResponse.Close();
								} catch {}
							}
							// A new client for each attempt, because every path closes the
							// previous one.
							tcpCli = new TcpClient();
							tcpCli.Connect(stServer, inPort);
							boConnected = true;
						} catch {
							boConnected = false;
							tcpCli.Close();
							Message = "Failed: " + stServer + " (" + Convert.ToString(inRetry + 1) + ")...";
							lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
						}
					} else {
						// After Stop, each phase reschedules the next sync and wake-up and skips
						// the network work, so the remaining loop passes finish quickly.
						daNextSync = daLastAttemptedSync.AddMinutes(inSyncEvery);
						Message = @"Next Sync: " + daNextSync.ToShortDateString() + @" " + daNextSync.ToShortTimeString();
						lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
						if (inDoNotWake == 0) {
							mySetWakeUp(daNextSync);
						}						
					}
					
					if (!boStopSync) {
						if (boConnected) {
							try {
								Message = "Connecting: " + stServer + " (" + Convert.ToString(inRetry + 1) + ")";
								lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
								Message = "50";
								myProgressBar.Invoke(new EventHandler(myProgressBarUpdate));
								NetworkStream ns = tcpCli.GetStream();
								// One Read of up to 64 bytes; all 64 buffer bytes are decoded, but
								// the parse below looks only at positions the format string
								// covers.
								ns.Read(readbuff, 0, 64);
								stString = System.Text.Encoding.ASCII.GetString(readbuff, 0, 64);
								tcpCli.Close();
								boTimeRead = true;
							} catch {
								boTimeRead = false;
								tcpCli.Close();
								Message = "Failed: " + stServer + " (" + Convert.ToString(inRetry + 1) + ")...";
								lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
							}
						}
					} else {
						daNextSync = daLastAttemptedSync.AddMinutes(inSyncEvery);
						Message = @"Next Sync: " + daNextSync.ToShortDateString() + @" " + daNextSync.ToShortTimeString();
						lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
						if (inDoNotWake == 0) {
							mySetWakeUp(daNextSync);
						}						
					}
					
					if (!boStopSync) {
					
						if(boTimeRead) {
							try {
								string stFormatChar = "";
								string digits = "";
								string stFormat = "";

								// Skip the characters marked with '.' in the format string and pad blanks with zeros
								for (int inLength = stTimeString.Length, i2 = 0; i2 != inLength; i2++) {
									stFormatChar = stTimeString.Substring(i2, 1);
									if (stFormatChar != ".") {
										if ((stString.Substring(i2, 1) == " ") && (stFormatChar != " ")) {
											digits = digits + "0";
										} else {
											digits = digits + stString.Substring(i2, 1);
										}
										stFormat = stFormat + stTimeString.Substring(i2, 1);
									}
								}
								
								// Parses with a culture built from the current culture's name.
								CultureInfo dtc = new CultureInfo(Convert.ToString(System.Globalization.CultureInfo.CurrentCulture));
	                            System.DateTime dt = System.DateTime.ParseExact(digits, stFormat, dtc);
								
								SystemTime st = new SystemTime();
								
								st.wYear = Convert.ToUInt16(dt.Year);
								st.wMonth = Convert.ToUInt16(dt.Month);
								st.wDayOfWeek = Convert.ToUInt16(dt.DayOfWeek);
								st.wDay = Convert.ToUInt16(dt.Day);
								st.wHour = Convert.ToUInt16(dt.Hour);
								st.wMinute = Convert.ToUInt16(dt.Minute);
								st.wSecond = Convert.ToUInt16(dt.Second);
								st.wMilliseconds = 0;
								
								// Neither native call's return value is checked.
								if (inSetLocalTime == 1)
								{
									SetLocalTime(ref st);
								} else {
									SetSystemTime(ref st);
								}
								// Read after the clock has been set, so it shows the new time.
								Message = @"Last Sync: " + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToShortTimeString();
								lblLastSync.Invoke(new EventHandler(myLastSyncUpdate));
								Message = "100";
								myProgressBar.Invoke(new EventHandler(myProgressBarUpdate));
								daLastAttemptedSync = DateTime.Now;
								daNextSync = daLastAttemptedSync.AddMinutes(inSyncEvery);
	
								Message = @"Next Sync: " + daNextSync.ToShortDateString() + @" " + daNextSync.ToShortTimeString();
								lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
								if (inDoNotWake == 0) {
									mySetWakeUp(daNextSync);
								}
	
								// Success ends both loops: inRetry and i are set to their limits,
								// and the increments that follow push them past.
								inRetry = inRetries;
								i = inTimeServers;
								boSyncDone = true;
							} catch {
								// A parse or conversion failure counts as a failed attempt, and
								// the next one follows.
								Message = "Failed to set time. Check NTP String Format.";
								lblLastSync.Invoke(new EventHandler(myLastSyncUpdate));
							}
							// Waits one second between attempts, but only after a reply was read;
							// a failed connect retries at once, and after a success inRetry equals
							// inRetries, so there is no wait.
							if (inRetry != inRetries) {
								Thread.Sleep(pingTime);
							}
						}
					} else {
						daNextSync = daLastAttemptedSync.AddMinutes(inSyncEvery);
						Message = @"Next Sync: " + daNextSync.ToShortDateString() + @" " + daNextSync.ToShortTimeString();
						lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
						if (inDoNotWake == 0) {
							mySetWakeUp(daNextSync);
						}						
					}
					
					inRetry = inRetry + 1;
				}
				// When every attempt on a server failed, DoNotMoveDown is 0 and no stop was
				// requested, the first entry is moved to the bottom on the UI thread. Selecting
				// each index from 0 to Count-2 and calling btnDown_Click swaps neighbouring
				// registry slots one by one.
				if(!boSyncDone && (inDoNotMoveDown == 0) && (!boStopSync)) {
					// The list and its buttons belong to the form's thread
					myListBox.Invoke(new EventHandler(delegate {
						for(int iInner = 1; iInner <= myListBox.Items.Count - 1; iInner++) {
							myListBox.SelectedIndex = iInner - 1;
							btnDown_Click(null, null);
						}
					}));
					inRemoved++;
					// The list is rebuilt from the registry after the moves, and inRemoved already
					// counts this server.
					myListBox.Invoke(new EventHandler(myListBoxRefresher));
				}
				i = i + 1;
			}
	
			if (boSyncDone) {
				boSynced = true;
				Message = "Synchronized";
				lblStatus.Invoke(new EventHandler(mySyncUpdate));
				this.Invoke(new EventHandler(mySyncPic3));
				if (inDisableAudio == 0) {
					mySoundSync();
				}
				Message = @"Last Sync: " + daLastAttemptedSync.ToShortDateString() + @" " + daLastAttemptedSync.ToShortTimeString();
				lblLastSync.Invoke(new EventHandler(myLastSyncUpdate));
				UInt32 myRegKey = 0;
				myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
				if (myRegKey != 0)
				{
					// Written as short date and short time, the form Load and cmbSyncEvery read
					// back with Convert.ToDateTime.
					myRegistry.WriteString(myRegKey, "LastSync","REG_SZ",daLastAttemptedSync.ToShortDateString() + @" " + daLastAttemptedSync.ToShortTimeString());
					myRegistry.CloseKey(myRegKey);
				}
			} else {
				Message = "Not Synchronized";
				lblStatus.Invoke(new EventHandler(mySyncUpdate));
				this.Invoke(new EventHandler(mySyncPic1));
				if (inDisableAudio == 0) {
					mySoundFail();
				}
				// On failure, the next try is one interval after the last attempt, not after the
				// last success.
				daNextSync = daLastAttemptedSync.AddMinutes(inSyncEvery);
				Message = @"Next Sync: " + daNextSync.ToShortDateString() + @" " + daNextSync.ToShortTimeString();
				lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
				if (inDoNotWake == 0) {
					mySetWakeUp(daNextSync);
				}
			}

			if (boLicensed) { 
				// Skipped when unlicensed, which leaves the controls disabled.
				this.Invoke(new EventHandler(myReEnableControls));
			}

			// When boSyncNow is still set and nothing has synced yet, the "x" exit request is
			// dropped and the window stays open.
			if(boSyncNow & !boSynced) {
				boExit = false;
			}

			// Only scheduled syncs minimize afterwards, because only Timer_Tick sets
			// boMinAfterSync.
			if (boMinAfterSync) {
				this.Invoke(new EventHandler(myMinimizer));
			}
			boMinAfterSync = false;
			// Cleared last, after the synchronous Invokes above have finished, so the next tick
			// cannot start a sync while this one still updates the UI.
			boThreadRunning = false;
		}
		/// <summary>
		/// Undoes myDisableControls, but Exit stays off when DisableExit is 1, and the
		/// selection-dependent server buttons come back only if an entry is selected.
		/// </summary>
		private void myReEnableControls(object sender, EventArgs e)
		{
			if (boLicensed) {
				btnSyncNow.Enabled = true;
				mnuToolsSync.Enabled = true;
				btnStopSync.Enabled = false;
				mnuToolsStop.Enabled = false;
				mnuToolsExit.Enabled = inDisableExit != 1;
				myProgressBar.Visible = false;
				chkMoveDown.Enabled = true;
				myListBox.Enabled = true;
				btnAdd.Enabled = true;
				if (myListBox.SelectedIndex >= 0)
				{
					btnDelete.Enabled = true;
					btnEdit.Enabled = true;
					btnTest.Enabled = true;
					btnUp.Enabled = true;
					btnDown.Enabled = true;
				}
				chkWakeDevice.Enabled = true;
				chkDialIfNotConnected.Enabled = true;
				chkDisableAudio.Enabled = true;
				chkStartSyncing.Enabled = true;
				cmbSyncEvery.Enabled = true;
				cmbRetries.Enabled = true;
				chkAllowClose.Enabled = true;
				chkMinimize.Enabled = true;
			}
		}

		/// <summary>
		/// Runs on the UI thread before the worker starts; the settings and server-list controls
		/// stay disabled while the worker reads the fields and registry values they would change.
		/// </summary>
		private void myDisableControls()
		{
			btnSyncNow.Enabled = false;
			mnuToolsSync.Enabled = false;
			btnStopSync.Enabled = true;
			mnuToolsStop.Enabled = true;
			lblStatus.Text = "Synchronizing...";
			mySyncPic2(null, null);
			myProgressBar.Value = 0;
			myProgressBar.Visible = true;
			mnuToolsExit.Enabled = false;
			chkMoveDown.Enabled = false;
			myListBox.Enabled = false;
			btnAdd.Enabled = false;
			btnDelete.Enabled = false;
			btnEdit.Enabled = false;
			btnTest.Enabled = false;
			btnUp.Enabled = false;
			btnDown.Enabled = false;
			chkWakeDevice.Enabled = false;
			chkDialIfNotConnected.Enabled = false;
			chkDisableAudio.Enabled = false;
			chkStartSyncing.Enabled = false;
			cmbSyncEvery.Enabled = false;
			cmbRetries.Enabled = false;
			chkAllowClose.Enabled = false;
			chkMinimize.Enabled = false;
		}

		/// <summary>
		/// boThreadRunning is set here, before the thread starts, so the next timer tick or click
		/// cannot start a second worker.
		/// </summary>
		private void mySyncThread()
		{
			boThreadRunning = true;
			boStopSync = false;
			myDisableControls();
			Thread myThread;
			myThread = new Thread(new ThreadStart(myTimeSync));
			myThread.Start();
		}

		/// <summary>
		/// Reads mTimeSync.lnk in the Startup folder as text and, if its line does not end in "m",
		/// rewrites it as "length#command" with the "m" switch. Example: a quoted path "\A.exe" (8
		/// characters) plus " m" gives 10#"\A.exe" m. A missing file or any error is ignored.
		/// </summary>
		private void myEnableMinimize()
		{
			try {
				StringBuilder sb = new StringBuilder();
				SHGetSpecialFolderPath(0, sb, CSIDL_STARTUP, 0);					
				string delinkname = sb.ToString() + @"\mTimeSync.lnk";
				StreamReader delinkfile = new StreamReader(delinkname);
				string linktarget = delinkfile.ReadLine();
				delinkfile.Close();
				if (!linktarget.EndsWith(@"m")) {
					string newlink = "\"" + Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\" " + "m";
					newlink = Convert.ToString(newlink.Length) + "#" + newlink;
					File.Delete(delinkname);
					StreamWriter newlinkfile = new StreamWriter(delinkname, false);
					newlinkfile.Write(newlink);
					newlinkfile.Close();				
				}
			} catch {}				
		}

		/// <summary>
		/// The reverse of myEnableMinimize: a trailing "m" is removed, so the same example becomes
		/// 8#"\A.exe".
		/// </summary>
		private void myDisableMinimize()
		{
			try {
				StringBuilder sb = new StringBuilder();
				SHGetSpecialFolderPath(0, sb, CSIDL_STARTUP, 0);					
				string delinkname = sb.ToString() + @"\mTimeSync.lnk";
				StreamReader delinkfile = new StreamReader(delinkname);
				string linktarget = delinkfile.ReadLine();
				delinkfile.Close();
				if (linktarget.EndsWith(@"m")) {
					string newlink = "\"" + Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\"";
					newlink = Convert.ToString(newlink.Length) + "#" + newlink;
					File.Delete(delinkname);
					StreamWriter newlinkfile = new StreamWriter(delinkname, false);
					newlinkfile.Write(newlink);
					newlinkfile.Close();				
				}
			} catch {}				
		}

		/// <summary>
		/// Timer_Tick reads this checkbox directly, so unchecking it stops scheduled syncs at once;
		/// the interval and retry controls follow its state.
		/// </summary>
		private void chkStartSyncing_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (chkStartSyncing.Checked) 
			{
				inNoAutoSync = 0;
				lblSyncEvery.Enabled = true;
				cmbSyncEvery.Enabled = true;
				lblRetries.Enabled = true;
				cmbRetries.Enabled = true;
			} 
			else 
			{
				inNoAutoSync = 1;
				lblSyncEvery.Enabled = false;
				cmbSyncEvery.Enabled = false;
				lblRetries.Enabled = false;
				cmbRetries.Enabled = false;
			}

			UInt32 myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
			
			if (myRegKey !=0) 
			{
				// Passed as a one-character string whose code is the DWORD value.
				string temp = Convert.ToString(Convert.ToChar(inNoAutoSync));
				myRegistry.WriteString(myRegKey, "NoAutoSync", "REG_DWORD", temp);
			}
			myRegistry.CloseKey(myRegKey);
		}

		/// <summary>
		/// Only raises the flag; the worker reaches its next phase check and then reschedules from
		/// daLastAttemptedSync, replacing the daNextSync set here.
		/// </summary>
		private void btnStopSync_Click(object sender, System.EventArgs e)
		{
			boStopSync = true; 
			daNextSync = DateTime.Now.AddMinutes(inSyncEvery);
			btnStopSync.Enabled = false;
			mnuToolsStop.Enabled = false;
			lblNextSync.Text = "Cancelling...";
		}
		
		/// <summary>
		/// Enables all entry buttons on any selection change, including a change made from code.
		/// </summary>
		private void myListBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			btnDelete.Enabled = true;
			btnEdit.Enabled = true;
			btnTest.Enabled = true;
			btnUp.Enabled = true;
			btnDown.Enabled = true;
		}

		/// <summary>
		/// Opens the server editor on slot count+1, a new slot; the list is rebuilt by
		/// frmMain_Activated when this form is activated again.
		/// </summary>
		private void btnAdd_Click(object sender, System.EventArgs e)
		{
			int selectedindex = inTimeServers + 1;
			Form fm = new mTimeSync.frmServer(selectedindex);
			fm.Show();
		}

		/// <summary>
		/// Deletes a slot by shifting later slots down one by one. Example: deleting slot 2 of 4
		/// copies 3 into 2, then 4 into 3, and clears the source each time; the count becomes 3.
		/// Deleting the last slot only clears it.
		/// </summary>
		private void btnDelete_Click(object sender, System.EventArgs e)
		{
			int selectedindex = myListBox.SelectedIndex + 1;
			string messagetext = "Delete '" + myListBox.Text + "'?";
			MessageBoxButtons messagebuttons = MessageBoxButtons.YesNo;
			DialogResult formresult = MessageBox.Show(messagetext, myAppName, messagebuttons, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
			if (formresult == DialogResult.Yes) 
			{
				UInt32 myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
				if (selectedindex == inTimeServers)
				{
					myRegistry.WriteString(myRegKey, "TimeServer" + Convert.ToString(selectedindex), "REG_SZ", "");
					myRegistry.WriteString(myRegKey, "TimeServerString" + Convert.ToString(selectedindex), "REG_SZ", "");
					myRegistry.WriteString(myRegKey, "TimeServerPort" + Convert.ToString(selectedindex), "REG_DWORD", "");
				} 
				else  
				{
					for(int i = selectedindex ; i <= inTimeServers - 1; i++)
					{
						myRegistry.WriteString(myRegKey, "TimeServer" + i.ToString(), "REG_SZ", myRegistry.ReadString(myRegKey, "TimeServer" + Convert.ToString(i + 1)));
						myRegistry.WriteString(myRegKey, "TimeServerString" + i.ToString(), "REG_SZ", myRegistry.ReadString(myRegKey, "TimeServerString" + Convert.ToString(i + 1)));
						// Ports are read as numbers and written back as one-character strings,
						// like every DWORD write here.
						myRegistry.WriteString(myRegKey, "TimeServerPort" + i.ToString(), "REG_DWORD", Convert.ToString(Convert.ToChar(myRegistry.ReadDWord(myRegKey, "TimeServerPort" + Convert.ToString(i + 1)))));
						myRegistry.WriteString(myRegKey, "TimeServer" + Convert.ToString(i + 1), "REG_SZ", "");
						myRegistry.WriteString(myRegKey, "TimeServerString" + Convert.ToString(i + 1), "REG_SZ", "");
						myRegistry.WriteString(myRegKey, "TimeServerPort" + Convert.ToString(i + 1), "REG_DWORD", "");
					}
				}
				inTimeServers = inTimeServers - 1;
				if (myRegKey != 0)
				{
					string temp = Convert.ToString(Convert.ToChar(inTimeServers));
					myRegistry.WriteString(myRegKey, "TimeServers","REG_DWORD", temp);
				}
				
				// The list is rebuilt from the registry so its indexes match the renumbered slots
				// again.
				myListBox.Items.Clear();
				if (inTimeServers > 0) {
					for (int i = 1; i <= inTimeServers; i++) {
						string temp = myRegistry.ReadString(myRegKey, "TimeServer" + i.ToString());
						int p = myRegistry.ReadDWord(myRegKey, "TimeServerPort" + i.ToString());
						myListBox.Items.Add(temp + " (" + p.ToString() + ")");
					}
				}
				myRegistry.CloseKey(myRegKey);
			}	
			myListBox.Focus();

		}

		private void btnEdit_Click(object sender, System.EventArgs e)
		{
			int selectedindex = myListBox.SelectedIndex + 1;
			Form fm = new mTimeSync.frmServer(selectedindex);
			fm.Show();
		}

		/// <summary>
		/// Runs on the UI thread and blocks it while it connects and reads. It shows the raw reply
		/// so that a format string can be written for it; the settings come from the selected slot.
		/// </summary>
		private void btnTest_Click(object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;

			int selectedindex = myListBox.SelectedIndex + 1;
			string stServer = "";
			int inPort = 0;
						
			UInt32 myKey = myRegistry.OpenKey("HKLM", stAppKey);
			if (myKey != 0)
			{
				stServer = myRegistry.ReadString(myKey, "TimeServer" + Convert.ToString(selectedindex));
				inPort = myRegistry.ReadDWord(myKey, "TimeServerPort" + Convert.ToString(selectedindex));
			}
			myRegistry.CloseKey(myKey);

			if (inNoDial == 0)
			{
				HttpWebRequest ourRequest = (HttpWebRequest) WebRequest.Create("http://www.timesync.example");
				ourRequest.Timeout = 10; // milliseconds
				try
				{
					HttpWebResponse ourResponse = (HttpWebResponse) ourRequest.GetResponse();
					ourResponse.Close();
				} catch {}
			}

			TcpClient tcpCli = new TcpClient();
			Byte[] readbuff = new Byte[64];
			bool boConnected = false;
			string stString = "";
			string stChar;

			try {
				tcpCli.Connect(stServer, inPort);
				boConnected = true;
			} catch {
				boConnected = false;
				tcpCli.Close();
				MessageBox.Show("Failed to connect: " + stServer, myAppName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}
            
			if(boConnected) {
				try {
					NetworkStream ns = tcpCli.GetStream();
					ns.Read(readbuff, 0, 64);
					stString = System.Text.Encoding.ASCII.GetString(readbuff, 0, 64);
					tcpCli.Close();

					// Remove unprintable characters
					stChar = "";
					for(int i = stString.Length, i2 = 0; i2 != i; i2++) {
						stChar = stString.Substring(i2, 1);
						// Any character outside '!' to 'z' in ordinal order, such as space,
						// control characters, zero bytes or '~', becomes a space; Replace changes
						// every copy of that character.
						if(string.CompareOrdinal(stChar, "!") < 0 || string.CompareOrdinal(stChar, "z") > 0) {
							stString = stString.Replace(stString.Substring(i2,1), " ");
						}
					}
					// An empty trim array trims trailing white space, which removes the padding
					// made from the zero-filled tail.
					stString = stString.TrimEnd(new char[0]);
					MessageBox.Show("NTP stream: '" + stString + "'", myAppName, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
				} catch {
					tcpCli.Close();
					MessageBox.Show("Failed to read NTP stream.", myAppName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				}
			}
			Cursor.Current = Cursors.Default;
		}

		/// <summary>
		/// Swaps registry slots selected+1 and selected, both 1-based. Example: index 2 swaps slots
		/// 3 and 2, and the selection moves to index 1 once frmMain_Activated has rebuilt the list.
		/// </summary>
		private void btnUp_Click(object sender, System.EventArgs e)
		{
			if (myListBox.SelectedIndex > 0)
			{
				UInt32 myKey = myRegistry.OpenKey("HKLM", stAppKey);
				int i=0;
				int iOld=0;
				if (myKey != 0)
				{
					i = myListBox.SelectedIndex + 1;
					string stServer = myRegistry.ReadString(myKey, "TimeServer" + i.ToString());
					string stTimeString = myRegistry.ReadString(myKey, "TimeServerString" + i.ToString());
					int inPort = myRegistry.ReadDWord(myKey, "TimeServerPort" + i.ToString());
					
					iOld = myListBox.SelectedIndex;
					string stServerOld = myRegistry.ReadString(myKey, "TimeServer" + iOld.ToString());
					string stTimeStringOld = myRegistry.ReadString(myKey, "TimeServerString" + iOld.ToString());
					int inPortOld = myRegistry.ReadDWord(myKey, "TimeServerPort" + iOld.ToString());
					
					myRegistry.WriteString(myKey, "TimeServerPort" + iOld.ToString(), "REG_DWORD", Convert.ToString(Convert.ToChar(inPort)));
					myRegistry.WriteString(myKey, "TimeServer" + iOld.ToString(), "REG_SZ", stServer);
					myRegistry.WriteString(myKey, "TimeServerString" + iOld, "REG_SZ", stTimeString);
					
					myRegistry.WriteString(myKey, "TimeServerPort" + i.ToString(), "REG_DWORD", Convert.ToString(Convert.ToChar(inPortOld)));
					myRegistry.WriteString(myKey, "TimeServer" + i.ToString(), "REG_SZ", stServerOld);
					myRegistry.WriteString(myKey, "TimeServerString" + i.ToString(), "REG_SZ", stTimeStringOld);
				} 
				myRegistry.CloseKey(myKey);
			
				// Rebuilds the list from the registry; while a sync runs this refreshes only the
				// buttons.
				frmMain_Activated(null, null);
				myListBox.SelectedIndex = iOld - 1;
			}	
		}

		/// <summary>
		/// Swaps slots selected+1 and selected+2 and moves the selection down one. The worker's
		/// move-down loop relies on this to carry the first entry to the end.
		/// </summary>
		private void btnDown_Click(object sender, System.EventArgs e)
		{
			if (myListBox.SelectedIndex + 1 < myListBox.Items.Count) {
				UInt32 myKey = myRegistry.OpenKey("HKLM", stAppKey);

				int i=0;
				int iOld=0;
				if (myKey != 0) {
					i = myListBox.SelectedIndex + 1;
					string stServer = myRegistry.ReadString(myKey, "TimeServer" + i.ToString());
					string stTimeString = myRegistry.ReadString(myKey, "TimeServerString" + i.ToString());
					int inPort = myRegistry.ReadDWord(myKey, "TimeServerPort" + i.ToString());
					
					iOld = myListBox.SelectedIndex + 2;
					string stServerOld = myRegistry.ReadString(myKey, "TimeServer" + iOld.ToString());
					string stTimeStringOld = myRegistry.ReadString(myKey, "TimeServerString" + iOld.ToString());
					int inPortOld = myRegistry.ReadDWord(myKey, "TimeServerPort" + iOld.ToString());
					
					myRegistry.WriteString(myKey, "TimeServerPort" + iOld.ToString(), "REG_DWORD", Convert.ToString(Convert.ToChar(inPort)));
					myRegistry.WriteString(myKey, "TimeServer" + iOld.ToString(), "REG_SZ", stServer);
					myRegistry.WriteString(myKey, "TimeServerString" + iOld, "REG_SZ", stTimeString);
					
					myRegistry.WriteString(myKey, "TimeServerPort" + i.ToString(), "REG_DWORD", Convert.ToString(Convert.ToChar(inPortOld)));
					myRegistry.WriteString(myKey, "TimeServer" + i.ToString(), "REG_SZ", stServerOld);
					myRegistry.WriteString(myKey, "TimeServerString" + i.ToString(), "REG_SZ", stTimeStringOld);
				}			
				myRegistry.CloseKey(myKey);
			
				frmMain_Activated(null, null);
				myListBox.SelectedIndex = iOld - 1;
			}
		}

		/// <summary>
		/// Persists NoDial; myTimeSync and btnTest_Click read inNoDial before connecting.
		/// </summary>
		private void chkDialIfNotConnected_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (chkDialIfNotConnected.Checked) 
			{
				inNoDial = 0;
			} 
			else 
			{
				inNoDial = 1;
			}

			UInt32 myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
			
			if (myRegKey !=0) 
			{
				string temp = Convert.ToString(Convert.ToChar(inNoDial));
				myRegistry.WriteString(myRegKey, "NoDial", "REG_DWORD", temp);
			}
			myRegistry.CloseKey(myRegKey);
		}

		/// <summary>
		/// Persists DisableAudio, which decides whether myTimeSync plays its sounds.
		/// </summary>
		private void chkDisableAudio_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (chkDisableAudio.Checked) 
			{
				inDisableAudio = 1;
			} 
			else 
			{
				inDisableAudio = 0;
			}

			UInt32 myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
			
			if (myRegKey !=0) 
			{
				string temp = Convert.ToString(Convert.ToChar(inDisableAudio));
				myRegistry.WriteString(myRegKey, "DisableAudio", "REG_DWORD", temp);
			}
			myRegistry.CloseKey(myRegKey);
		}

		/// <summary>
		/// Persists AllowClose, which frmMain_Closing reads to choose between hiding the window and
		/// exiting.
		/// </summary>
		private void chkAllowClose_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (chkAllowClose.Checked) 
			{
				inAllowClose = 1;
			} 
			else 
			{
				inAllowClose = 0;
			}

			UInt32 myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
			
			if (myRegKey !=0) 
			{
				string temp = Convert.ToString(Convert.ToChar(inAllowClose));
				myRegistry.WriteString(myRegKey, "AllowClose", "REG_DWORD", temp);
			}
			myRegistry.CloseKey(myRegKey);
		}
		
		/// <summary>
		/// Rewrites the startup shortcut first, then stores NoMinimize as 0 or 1.
		/// </summary>
		private void chkMinimize_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (chkMinimize.Checked) 
			{
				myEnableMinimize();
				UInt32 myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
				if (myRegKey !=0) 
				{
					string sValue = Convert.ToString(Convert.ToChar(0));
					myRegistry.WriteString(myRegKey, "NoMinimize", "REG_DWORD", sValue);
				}
				myRegistry.CloseKey(myRegKey);
			} 
			else 
			{
				myDisableMinimize();
				UInt32 myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
				if (myRegKey != 0) 
				{
					string temp = Convert.ToString(Convert.ToChar(1));
					myRegistry.WriteString(myRegKey, "NoMinimize", "REG_DWORD", temp);
				}
				myRegistry.CloseKey(myRegKey);
			}
		}
		
		/// <summary>
		/// Removes the 5-character " mins" suffix, so "90 mins" gives 90. The next sync is then
		/// recomputed from the stored LastSync and the wake-up is rescheduled.
		/// </summary>
		private void cmbSyncEvery_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			UInt32 myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
			if (myRegKey !=0) 
			{
				inSyncEvery = Convert.ToInt32(cmbSyncEvery.Text.Substring(0, cmbSyncEvery.Text.Length - 5));
				string temp = Convert.ToString(Convert.ToChar(inSyncEvery));
				myRegistry.WriteString(myRegKey, "SyncEvery", "REG_DWORD", temp);
				
				// LastSync
				string stLastSync = myRegistry.ReadString(myRegKey, "LastSync");
				if (stLastSync.Length > 0) {
					daLastAttemptedSync = Convert.ToDateTime(stLastSync);
					daNextSync = daLastAttemptedSync.AddMinutes(inSyncEvery);
					lblLastSync.Text = "Last Sync: " + stLastSync;
					if (inDoNotWake==0) {
						mySetWakeUp(daNextSync);
					}
				} else {
					// Without a stored LastSync, the next sync is due immediately.
					daNextSync = DateTime.Now;
				}
				lblNextSync.Text = "Next Sync: " + daNextSync.ToShortDateString() + " " + daNextSync.ToShortTimeString();
			}
			myRegistry.CloseKey(myRegKey);
		}
		
		/// <summary>
		/// The list holds 0 to 9, so the text always parses.
		/// </summary>
		private void cmbRetries_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			UInt32 myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
			if (myRegKey !=0) {
				inRetries = Convert.ToInt32(cmbRetries.Text);
				string temp = Convert.ToString(Convert.ToChar(inRetries));
				myRegistry.WriteString(myRegKey, "Retries", "REG_DWORD", temp);
			}
			myRegistry.CloseKey(myRegKey);
		}
		
		/// <summary>
		/// Checking schedules a wake-up at the current daNextSync; unchecking cancels any pending
		/// one. Both store DoNotWake.
		/// </summary>
		private void chkWakeDevice_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (chkWakeDevice.Checked) {
				inDoNotWake = 0;
				mySetWakeUp(daNextSync);
				UInt32 myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
				if (myRegKey !=0) {
					string temp = Convert.ToString(Convert.ToChar(inDoNotWake));
					myRegistry.WriteString(myRegKey, "DoNotWake", "REG_DWORD", temp);
				}
				myRegistry.CloseKey(myRegKey);
			} else {
				inDoNotWake = 1;
				CeRunAppAtTimeCancel(stAppPath, null);
				UInt32 myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
				if (myRegKey != 0) {
					string temp = Convert.ToString(Convert.ToChar(inDoNotWake));
					myRegistry.WriteString(myRegKey, "DoNotWake", "REG_DWORD", temp);
				}
				myRegistry.CloseKey(myRegKey);
			}
		}
		
		/// <summary>
		/// Persists DoNotMoveDown, which myTimeSync reads after a server fails.
		/// </summary>
		private void chkMoveDown_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (chkMoveDown.Checked)
			{
				inDoNotMoveDown = 0;
				UInt32 myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
				if (myRegKey !=0) {
					string temp = Convert.ToString(Convert.ToChar(inDoNotMoveDown));
					myRegistry.WriteString(myRegKey, "DoNotMoveDown", "REG_DWORD", temp);
				}
				myRegistry.CloseKey(myRegKey);
			} else {
				inDoNotMoveDown = 1;
				UInt32 myRegKey = myRegistry.OpenKey("HKLM", stAppKey);
				if (myRegKey != 0) {
					string temp = Convert.ToString(Convert.ToChar(inDoNotMoveDown));
					myRegistry.WriteString(myRegKey, "DoNotMoveDown", "REG_DWORD", temp);
				}
				myRegistry.CloseKey(myRegKey);
			} 
		}

		/// <summary>
		/// Opens the help file at its contents anchor in the device help viewer; the result of
		/// CreateProcess is not checked.
		/// </summary>
		private void mnuHelpHelp_Click(object sender, System.EventArgs e)
		{
			ProcessInfo myPi = new ProcessInfo();
			CreateProcess("\\windows\\peghelp.exe", @"\windows\timesync.htm#main_contents", myPi);
		}

		/// <summary>
		/// Stretches the tab control to the client area and keeps the 320-px banners right-aligned.
		/// A height of 240 or more uses the full layout; a shorter window uses a 47-px banner if
		/// the licence labels show, and a 79-px banner if they are hidden.
		/// </summary>
		private void frmMain_Resize(object sender, System.EventArgs e)
		{
			myTabControl.Size = new Size (this.ClientRectangle.Width, this.ClientRectangle.Height);

			pictureBox1.Left = this.ClientRectangle.Width - 320;
			pictureBox2.Left = this.ClientRectangle.Width - 320;
			pictureBox3.Left = this.ClientRectangle.Width - 320;
			panelButtonsUpperLine.Width = this.ClientRectangle.Width;
			panelButtons.Width = this.ClientRectangle.Width;
			panelButtonsLowerLine.Width = this.ClientRectangle.Width;
			myProgressBar.Width = this.ClientRectangle.Width - 8;
			myListBox.Width = this.ClientRectangle.Width - 8;  
			panelAdvancedOptions.Width = this.ClientRectangle.Width;
			panelSyncOptions.Width = this.ClientRectangle.Width;

			if (this.ClientRectangle.Height < 240)
			{
				if(lblRegistered.Visible)
				{
					pictureBox1.Height = 47;
					pictureBox2.Height = 47;
					pictureBox3.Height = 47;
					panelButtonsUpperLine.Location = new Point(0, 47);
					panelButtons.Location = new Point(0, 48);
					panelButtonsLowerLine.Location = new Point(0, 72);
					lblLastSync.Location = new Point(4, 80);
					lblNextSync.Location = new Point(4, 96);
					myProgressBar.Location = new Point(4, 112);
					myProgressBar.Height = 16;
					lblRegistered.Location = new Point(4, 128);
					lblDays.Location = new Point(4, 144);
					myListBox.Height = 67;
					panelServerButtons.Location = new Point(4, 96);
				} else {
					pictureBox1.Height = 79;
					pictureBox2.Height = 79;
					pictureBox3.Height = 79;
					panelButtonsUpperLine.Location = new Point(0, 79);
					panelButtons.Location = new Point(0, 80);
					panelButtonsLowerLine.Location = new Point(0, 104);
					lblLastSync.Location = new Point(4, 112);
					lblNextSync.Location = new Point(4, 128);
					myProgressBar.Location = new Point(4, 144);
					myProgressBar.Height = 16;
					lblRegistered.Location = new Point(4, 160);
					lblDays.Location = new Point(4, 176);
					myListBox.Height = 67;
					panelServerButtons.Location = new Point(4, 96);
				}
			}  else {
				pictureBox1.Height = 93;
				pictureBox2.Height = 93;
				pictureBox3.Height = 93;
				panelButtonsUpperLine.Location = new Point(0, 93);
				panelButtons.Location = new Point(0, 94);
				panelButtonsLowerLine.Location = new Point(0, 118);
				lblLastSync.Location = new Point(4, 128);
				lblNextSync.Location = new Point(4, 144);
				myProgressBar.Location = new Point(4, 160);
				myProgressBar.Height = 24;
				lblRegistered.Location = new Point(4, 204);
				lblDays.Location = new Point(4, 220);
				myListBox.Height = 145;
				panelServerButtons.Location = new Point(4, 176);
			}
		}

		/// <summary>
		/// Starts a sync, then waits on a modal box for the user; the zone is changed only if a
		/// sync has succeeded and the date is before a fixed expiry. The offset is in hours: "-5"
		/// gives Bias 300 minutes, and -60 gives DaylightBias 60.
		/// </summary>
		private void mySetTimeZone(int inBias, int inDaylightBias, string stDisplayName, string stStandardName)
		{
			mySyncThread();
			MessageBox.Show("Wait for the background Sync to complete then click OK to change timezone...", "TimeSync Demo");
			if (boSynced) {
				DateTime dtExpiry = new DateTime(2006, 1, 14, 0, 0, 0, 0);
				if (DateTime.Now < dtExpiry) {
					EvveRix.TimeZone.TimeZoneInformation myTZ = new EvveRix.TimeZone.TimeZoneInformation();
					myTZ.Bias = -(inBias * 60);
					myTZ.DaylightBias = -inDaylightBias;
					myTZ.DisplayName = stDisplayName;
					myTZ.StandardName = stStandardName;
					
					EvveRix.TimeZone.TimeZoneEx.SetTimeZoneInformation(myTZ);
					
					// Clearing this lets Timer_Tick act on "x"; if the change does not happen, the
					// exit switch is never honoured.
					boSetTimeZone = false;
					
					MessageBox.Show("TimeZone changed!", myAppName);
				} else {
					MessageBox.Show("Error: Demo has expired!", myAppName);
				}
			} else {
				MessageBox.Show("Error: Sync not completed!", myAppName);
			}
		}
	}
}
